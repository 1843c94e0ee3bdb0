/*
 * Reads two reference values from sensors and writes zero angles, display mode and wired-device
 * status to them, choosing for each device type which command, if any, to send. Most operations
 * come in three parts. A _Command method sends one slot's command while that slot is still to do,
 * and a _Response callback stores the reply and marks the slot done. A driver opens a
 * slots-by-devices pending list, resends outstanding commands each cycle and polls the first
 * device's port until every slot is done or the total span runs out. Multi-byte values travel one
 * byte per slot through each device's cNumberBuilder, so for those commands the slot index is also
 * the byte index. The zero-angle drivers finish with WriteMinilevelNTCommonEEPROM on a
 * Levelmeter2000 port, or after a completed pending list when any device is a MinilevelNT.
 */
using System.Threading;
using System.Collections.Generic;

namespace Calsaria
{
    internal partial class WelroNiaSampler
    {
        public void ReadRefTemp20_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.Cube_AxisX:
                case WelroNiaDeviceType.Cube_AxisY:
                case WelroNiaDeviceType.Cube_AxisZ:
                case WelroNiaDeviceType.ZeroPlus:
                case WelroNiaDeviceType.MinilevelNT:
                case WelroNiaDeviceType.ClinoPlus:
                    // The command word puts 0x9E plus the slot index in the second byte: slot 0
                    // sends 0x9E00 and slot 1 sends 0x9F00. The boolean is true only for a
                    // device's first slot.
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                        nPendingIndex == 0 ? true : false,
                        2, (0x009E + nPendingIndex) << 8, 0, null);
                    break;
                default:
                    // Device types without this value are marked done at once; otherwise
                    // PendingListDone could never become true and the driver would only return
                    // through its total timeout.
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Callback passed to SendCommand for ReadRefTemp20 slots; it receives the reply for one
        /// slot together with that slot's pending and device indices.
        /// </summary>
        public void ReadRefTemp20_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            // A reply for a slot that is already done is ignored, so a repeated answer to a resent
            // command cannot overwrite the stored byte.
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // The device comes from cResponseData at the same slot and device indices, not
                // from a device list, since the callback gets no list.
                WelroNiaDevice chDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.Cube_AxisX:
                case WelroNiaDeviceType.Cube_AxisY:
                case WelroNiaDeviceType.Cube_AxisZ:
                case WelroNiaDeviceType.ZeroPlus:
                case WelroNiaDeviceType.MinilevelNT:
                case WelroNiaDeviceType.ClinoPlus:
                    // Only the low byte of nInputData is used, and it is placed at position
                    // nPendingIndex. nRefTemp20 takes whatever PutByteToUInt16 returns after each
                    // byte, so it can hold a partial value until both bytes have arrived.
                    chDevice.nRefTemp20 = chDevice.cNumberBuilder.PutByteToUInt16(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF));
                    // fOperationCompleted reports whether UInt16Built sees the number as finished.
                    // Callers should read nRefTemp20 only when this flag is true.
                    chDevice.fOperationCompleted = chDevice.cNumberBuilder.UInt16Built();
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Reads nRefTemp20 from every device and returns true when all slots are done, or false
        /// once nTotalExecTimeSpan has elapsed. Results and per-device completion are left on the
        /// devices.
        /// </summary>
        public bool ReadRefTemp20(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTimeElapsed;
            long nCycleTimeElapsed;
            int nDevice;
            int nPadding;

            if (aDevices.Count > 0)
            {
                // Only the first device's port is cleared and later polled, so every device in the
                // list is expected to answer on that port.
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                // An empty list counts as success, and no pending list is opened.
                return true;
            }

            // Two slots per device match the two bytes of the 16-bit value.
            OpenPendingList(2, aDevices.Count);

            for(i = 0; i < aDevices.Count; i++)
            {
                // A fresh number builder per run keeps bytes from an earlier read out of this
                // result, and the completion flag starts false so an unanswered device stays
                // marked incomplete.
                aDevices[i].nRefTemp20 = 0;
                aDevices[i].cNumberBuilder = new WelroNiaNumberBuilder();
                aDevices[i].fOperationCompleted = false;
            }

            // The total timeout is measured from here, before the first commands are sent.
            nTimeElapsed = WelroNiaTimer.DateTimeNow();
            for(;;)
            {
                // Done is checked before the timeout, so a list that finished during the last
                // polling cycle still reports success.
                if (PendingListDone())
                {
                    return true;
                }
                // On timeout the pending list is closed before returning false, and the devices
                // keep whatever bytes had arrived.
                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeElapsed))
                {
                    ClosePendingList();
                    return false;
                }

                // Every round offers every slot again, but only slots that are still to do
                // actually send, so unanswered requests are retried once per cycle.
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    for(nPadding = 0; nPadding < 2; nPadding++)
                    {
                        ReadRefTemp20_Command(nPadding, nDevice, aDevices, new ProcessResponse_(ReadRefTemp20_Response));
                    }
                }

                // Starts the per-cycle timer. When it expires, the inner loop breaks and the outer
                // loop checks completion, checks the total timeout and resends.
                nCycleTimeElapsed = WelroNiaTimer.DateTimeNow();
                for(;;)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleTimeElapsed)) break;
                    // Receives and dispatches replies to the registered _Response callbacks, and
                    // returns true as soon as the pending list is complete.
                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;
                    // Padding commands are sent only when the cycle span differs from the total
                    // span, so a caller that passes equal spans gets a single send with plain
                    // polling.
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan) SendPaddingCommands(aDevices[0]);
                    // Sleeping between polls keeps this loop from spinning; nSleepValue sets the
                    // polling interval.
                    Thread.Sleep(nSleepValue);
                }
            }
        }

        /// <summary>
        /// Requests one of four bytes of nRefCelsius20, with the byte chosen by nPendingIndex (0 to
        /// 3), for the same device types as the 16-bit reference read.
        /// </summary>
        public void ReadRefCelsius20_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.Cube_AxisX:
                case WelroNiaDeviceType.Cube_AxisY:
                case WelroNiaDeviceType.Cube_AxisZ:
                case WelroNiaDeviceType.ZeroPlus:
                case WelroNiaDeviceType.MinilevelNT:
                case WelroNiaDeviceType.ClinoPlus:
                    // Slot k sends (0x48 + k) << 8, so the four slots send 0x4800, 0x4900, 0x4A00
                    // and 0x4B00.
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                        nPendingIndex == 0 ? true : false,
                        2, (0x0048 + nPendingIndex) << 8, 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Assembles nRefCelsius20 one byte per reply through the device's number builder, then
        /// limits the finished value to a fixed band.
        /// </summary>
        public void ReadRefCelsius20_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice chDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.Cube_AxisX:
                case WelroNiaDeviceType.Cube_AxisY:
                case WelroNiaDeviceType.Cube_AxisZ:
                case WelroNiaDeviceType.ZeroPlus:
                case WelroNiaDeviceType.MinilevelNT:
                case WelroNiaDeviceType.ClinoPlus:
                    // PutByteToSingle receives the low byte of the reply at position
                    // nPendingIndex, and the assignment stores the builder's current value. The
                    // value is partial until SingleBuilt returns true.
                    chDevice.nRefCelsius20 = chDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), false);
                    chDevice.fOperationCompleted = chDevice.cNumberBuilder.SingleBuilt(false);
                    if (chDevice.fOperationCompleted)
                    {
                        // A finished value outside 15 to 25 inclusive is replaced by 20. For
                        // example, 27.3 or 14.9 becomes 20, while exactly 15 or 25 is kept because
                        // the comparisons are strict.
                        if (chDevice.nRefCelsius20 < 15 || chDevice.nRefCelsius20 > 25)
                        {
                            chDevice.nRefCelsius20 = 20;
                        }
                    }
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Same driver shape as ReadRefTemp20, but it uses four slots per device for the four bytes
        /// of a single-precision value and resets nRefCelsius20 to 0.0.
        /// </summary>
        public bool ReadRefCelsius20(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTimeElapsed;
            long nCycleTimeElapsed;
            int nDevice;
            int nPadding;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return true;
            }

            // Four slots per device correspond to the four bytes that PutByteToSingle collects.
            OpenPendingList(4, aDevices.Count);

            for(i = 0; i < aDevices.Count; i++)
            {
                aDevices[i].nRefCelsius20 = 0.0d;
                aDevices[i].cNumberBuilder = new WelroNiaNumberBuilder();
                aDevices[i].fOperationCompleted = false;
            }

            nTimeElapsed = WelroNiaTimer.DateTimeNow();
            for(;;)
            {
                if (PendingListDone())
                {
                    return true;
                }
                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeElapsed))
                {
                    ClosePendingList();
                    return false;
                }

                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    for(nPadding = 0; nPadding < 4; nPadding++)
                    {
                        ReadRefCelsius20_Command(nPadding, nDevice, aDevices, new ProcessResponse_(ReadRefCelsius20_Response));
                    }
                }

                nCycleTimeElapsed = WelroNiaTimer.DateTimeNow();
                for(;;)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleTimeElapsed)) break;
                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan) SendPaddingCommands(aDevices[0]);
                    Thread.Sleep(nSleepValue);
                }
            }
        }

        /// <summary>
        /// Sends a single command only to MinilevelNT devices; every other type is marked done so
        /// that mixed lists can still complete.
        /// </summary>
        public void WriteMinilevelNTCommonEEPROM_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.MinilevelNT:
                    // The command word is (200 << 8) | 0x08, which is 0xC808, and it takes no
                    // device data.
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                        nPendingIndex == 0 ? true : false,
                        12, (200 << 8) | 0x08, 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Both branches only mark the slot done, so any reply to the command counts as success and
        /// its content is not checked.
        /// </summary>
        public void WriteMinilevelNTCommonEEPROM_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice chDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch (chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.MinilevelNT:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs one attempt of the MinilevelNT common command with a single slot per device. It
        /// returns true after completion plus a fixed wait, or false on total timeout.
        /// </summary>
        public bool WriteMinilevelNTCommonEEPROM_(
            List<WelroNiaDevice> aDevices,
            long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nTimeElapsed;
            long nCycleTimeElapsed;
            int nDevice;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return true;
            }

            // One slot per device is enough because the command carries no multi-byte data.
            OpenPendingList(1, aDevices.Count);

            nTimeElapsed = WelroNiaTimer.DateTimeNow();
            for(;;)
            {
                if (PendingListDone())
                {
                    // After completion the thread busy-waits, without sleeping, until 20000000
                    // timer units have passed since this moment, so the device has time after the
                    // command before anything else is sent.
                    nTimeElapsed = WelroNiaTimer.DateTimeNow();
                    while(!WelroNiaTimer.DelayExpiredSince(20000000, nTimeElapsed));
                    return true;
                }
                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeElapsed))
                {
                    ClosePendingList();
                    return false;
                }

                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    // Only slot 0 exists, so the _Command method is called with pending index 0
                    // for each device.
                    WriteMinilevelNTCommonEEPROM_Command(0, nDevice, aDevices, new ProcessResponse_(WriteMinilevelNTCommonEEPROM_Response));
                }

                nCycleTimeElapsed = WelroNiaTimer.DateTimeNow();
                for(;;)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleTimeElapsed)) break;
                    // Completion seen during polling takes the same fixed wait as completion seen
                    // at the top of the outer loop, so both success paths delay equally.
                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                    {
                        nTimeElapsed = WelroNiaTimer.DateTimeNow();
                        while(!WelroNiaTimer.DelayExpiredSince(20000000, nTimeElapsed));
                        return true;
                    }
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan) SendPaddingCommands(aDevices[0]);
                    Thread.Sleep(nSleepValue);
                }
            }
        }

        /// <summary>
        /// Repeats the single-attempt driver until it succeeds, and gives up with false once
        /// 200000000 timer units have passed since the first attempt began.
        /// </summary>
        public bool WriteMinilevelNTCommonEEPROM(
            List<WelroNiaDevice> aDevices,
            long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nTimeElapsed;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return true;
            }

            // The overall limit starts before the first attempt. It is checked only between
            // attempts, so a run can exceed it by up to one attempt's nTotalExecTimeSpan.
            nTimeElapsed = WelroNiaTimer.DateTimeNow();
            for(;;)
            {
                // Each attempt clears the queues and opens a new pending list itself, so nothing
                // from a failed attempt carries into the next one.
                if (WriteMinilevelNTCommonEEPROM_(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan)) return true;
                if (WelroNiaTimer.DelayExpiredSince(200000000, nTimeElapsed)) return false;
            }
        }

        /// <summary>
        /// Sends a device's absolute zero angle in one of two formats. Types from
        /// calsariaCLINO_3D_AxisX through BlueLEVEL send one 32-bit word from slot 0 only.
        /// ZeroPlus, MinilevelNT and ClinoPlus send one builder byte per slot across four slots.
        /// </summary>
        public void WriteAbsZeroAngle_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueLEVEL:
                    // Slots 1 to 3 are marked done without sending for these types, because the
                    // whole value fits in the single slot-0 word.
                    if (nPendingIndex == 0)
                    {
                        // The angle is scaled by 2^24 to a fixed-point integer, masked to 28 bits
                        // and combined with 0x90000000; & binds tighter than |. For example, 0.5
                        // gives 8388608 = 0x00800000 and the word 0x90800000, and -0.5 gives
                        // 0xFF800000, masked to 0x0F800000, and the word 0x9F800000. The unchecked
                        // context is needed because 0x90000000 does not fit in an int.
                        unchecked
                        {
                            SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                                nPendingIndex == 0 ? true : false,
                                13, (int)(chDevice.nAbsZeroAngle * 16777216.0) & 0x0FFFFFFF | unchecked((int)0x90000000), 0, null);
                        }
                    }
                    else
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                    }
                    break;
                case WelroNiaDeviceType.ZeroPlus:
                case WelroNiaDeviceType.MinilevelNT:
                case WelroNiaDeviceType.ClinoPlus:
                        // Slot k sends ((2 + k) << 8) | byte k of the builder. For example, slot 1
                        // with byte 0x3F sends 0x033F. The driver must have filled cNumberBuilder
                        // from nAbsZeroAngle before this runs.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                            nPendingIndex == 0 ? true : false,
                            12, ((2 + nPendingIndex) << 8) | chDevice.cNumberBuilder.GetByte(nPendingIndex), 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Both branches only mark the slot done, so any reply acknowledges the write and its
        /// content is not checked.
        /// </summary>
        public void WriteAbsZeroAngle_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice chDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueLEVEL:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Writes nAbsZeroAngle to every device once. A Levelmeter2000 port takes a byte-wise path
        /// through WriteEepromByte; other ports use the pending-list protocol. In some cases the
        /// write is followed by the MinilevelNT common command.
        /// </summary>
        public bool WriteAbsZeroAngle_(
            List<WelroNiaDevice> aDevices,
            long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTimeElapsed;
            long nCycleTimeElapsed;
            int nDevice;
            int nPadding;
            bool fLevelmeter;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return true;
            }

            // The message type of the first device's port decides the path for the whole list.
            if (aDevices[0].cPort.eMsgType == WelroNiaMsgType.Levelmeter2000)
            {
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    WelroNiaDevice chDevice = aDevices[nDevice];
                    // cSensorsEntry.nEntry is reset to 0 for each device before its bytes are
                    // written.
                    chDevice.cSensorsEntry.nEntry = 0;
                    // The builder is created from the angle, so GetByte(i) returns the angle's
                    // i-th byte for the loop below.
                    chDevice.cNumberBuilder = new WelroNiaNumberBuilder(chDevice.nAbsZeroAngle);
                    // The completion flag starts true and is cleared only if a byte cannot be
                    // written; WriteAbsZeroAngle reads this flag later.
                    chDevice.fOperationCompleted = true;
                    for(i = 0; i < 4; i++)
                    {
                        // Byte i goes to address 2 + i, the same numbers that the pending-list
                        // path puts in the command's second byte.
                        chDevice.nReadWriteEeprom_EepromAddress = 2 + i;
                        chDevice.nReadWriteEeprom_EepromData = chDevice.cNumberBuilder.GetByte(i);
                        // Each byte is tried up to ten times, and each try uses one message time
                        // of the device's port as both its cycle and total span.
                        for(nPadding = 0; nPadding < 10; nPadding++)
                        {
                            if (WriteEepromByte(WelroNiaSampler.aDevices(chDevice), chDevice.cPort.OneMessageLocalTime(), chDevice.cPort.OneMessageLocalTime())) break;
                        }
                        // nPadding reaches 10 only when no try broke out of the loop, so this test
                        // detects that all ten writes failed.
                        if (nPadding == 10)
                        {
                            chDevice.fOperationCompleted = false;
                        }
                    }
                }
                fLevelmeter = false;
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    if (aDevices[nDevice].cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
                    {
                        fLevelmeter = true;
                    }
                }
                // On this port type the common command always follows, whatever the device types.
                // Its result is the return value, and byte-write failures show only in
                // fOperationCompleted.
                return WriteMinilevelNTCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
            }
            else
            {
                // Four slots per device cover the four builder bytes. Types that send one 32-bit
                // word have slots 1 to 3 marked done by the command method.
                OpenPendingList(4, aDevices.Count);

                fLevelmeter = false;
                // fLevelmeter records whether any device is a MinilevelNT, which decides whether
                // the common command runs after completion.
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    aDevices[nDevice].cNumberBuilder = new WelroNiaNumberBuilder(aDevices[nDevice].nAbsZeroAngle);
                    if (aDevices[nDevice].cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
                    {
                        fLevelmeter = true;
                    }
                }

                nTimeElapsed = WelroNiaTimer.DateTimeNow();
                for(;;)
                {
                    if (PendingListDone())
                    {
                        // The common command runs only after every slot is done. The timeout path
                        // below returns false without it.
                        if (fLevelmeter)
                        {
                            return WriteMinilevelNTCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
                        }
                        else
                        {
                            return true;
                        }
                    }
                    // Unlike the Levelmeter2000 path, this path does not touch
                    // fOperationCompleted, so callers must take success from the return value or a
                    // later read.
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeElapsed))
                    {
                        ClosePendingList();
                        return false;
                    }

                    for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                    {
                        for(nPadding = 0; nPadding < 4; nPadding++)
                        {
                            WriteAbsZeroAngle_Command(nPadding, nDevice, aDevices, new ProcessResponse_(WriteAbsZeroAngle_Response));
                        }
                    }

                    nCycleTimeElapsed = WelroNiaTimer.DateTimeNow();
                    for(;;)
                    {
                        if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleTimeElapsed)) break;
                        // Completion found while polling leads to the same choice as completion at
                        // the top of the loop.
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                        {
                            if (fLevelmeter)
                            {
                                return WriteMinilevelNTCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
                            }
                            else
                            {
                                return true;
                            }
                        }
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan) SendPaddingCommands(aDevices[0]);
                        Thread.Sleep(nSleepValue);
                    }
                }
            }
        }

        /// <summary>
        /// Writes nAbsZeroAngle up to five times, reading it back after each write, and stops once
        /// every device completed and matches the requested value within 5e-07. The outcome is left
        /// in each device's fOperationCompleted.
        /// </summary>
        public bool WriteAbsZeroAngle(
            List<WelroNiaDevice> aDevices,
            long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int nDevice;
            int nWrite;
            // Keeps the requested angles, because the read-back can replace nAbsZeroAngle with the
            // value found on the device.
            double[] nZeroAngle = new double[aDevices.Count];

            for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
            {
                nZeroAngle[nDevice] = aDevices[nDevice].nAbsZeroAngle;
            }

            // The return values of the write and the read are not checked. Success is judged only
            // from fOperationCompleted and the read-back angles.
            for (nWrite = 0; nWrite < 5; nWrite++)
            {
                WriteAbsZeroAngle_(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
                ReadAbsZeroAngle(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

                bool fReadWriteSuccessful = true;
                // A single device with fOperationCompleted false makes the whole attempt fail, and
                // the tolerance check is skipped.
                for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    fReadWriteSuccessful &= aDevices[nDevice].fOperationCompleted;
                }
                if (fReadWriteSuccessful)
                {
                    for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
                    {
                        // The difference between the read-back and requested angle is made
                        // absolute before the comparison. For example, a request of 1.0 and a
                        // read-back of 0.9999996 give 4e-07, which passes.
                        double nZeroAngleError = aDevices[nDevice].nAbsZeroAngle - nZeroAngle[nDevice];

                        if (nZeroAngleError < 0)
                        {
                            nZeroAngleError = -nZeroAngleError;
                        }
                        // A device outside the tolerance is marked incomplete so that callers can
                        // see which device failed after the last attempt.
                        if ((nZeroAngleError > 5e-07))
                        {
                            fReadWriteSuccessful = false;
                            aDevices[nDevice].fOperationCompleted = false;
                        }
                    }
                }
                if (fReadWriteSuccessful)
                {
                    break;
                }
            }

            // Puts back the requested angles, so callers see the values they asked for whatever
            // was read back; only fOperationCompleted reflects the result.
            for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
            {
                aDevices[nDevice].nAbsZeroAngle = nZeroAngle[nDevice];
            }

            // Returns true whatever the outcome, so callers must check fOperationCompleted on each
            // device.
            return true;
        }

        /// <summary>
        /// Same scheme as WriteAbsZeroAngle_Command, but it sends nRelZeroAngle.
        /// </summary>
        public void WriteRelZeroAngle_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueLEVEL:
                    if (nPendingIndex == 0)
                    {
                        unchecked
                        {
                            // Scaling and masking match the absolute write, combined with
                            // 0xA0000000 instead. For example, 0.25 gives 0x00400000 and the word
                            // 0xA0400000.
                            SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                                nPendingIndex == 0 ? true : false,
                                13, (int)(chDevice.nRelZeroAngle * 16777216.0) & 0x0FFFFFFF | unchecked((int)0xA0000000), 0, null);
                        }
                    }
                    else
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                    }
                    break;
                case WelroNiaDeviceType.ZeroPlus:
                case WelroNiaDeviceType.MinilevelNT:
                case WelroNiaDeviceType.ClinoPlus:
                    // Slot k sends ((6 + k) << 8) | byte k, so the four slots carry 0x06 to 0x09
                    // in the second byte.
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                        nPendingIndex == 0 ? true : false,
                        12, ((6 + nPendingIndex) << 8) | chDevice.cNumberBuilder.GetByte(nPendingIndex), 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Both branches only mark the slot done; any reply counts as acknowledgement.
        /// </summary>
        public void WriteRelZeroAngle_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice chDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueLEVEL:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Same two paths as WriteAbsZeroAngle_, using nRelZeroAngle and addresses 6 to 9. It also
        /// decides afterwards whether the common command runs.
        /// </summary>
        public bool WriteRelZeroAngle_(
            List<WelroNiaDevice> aDevices,
            long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTimeElapsed;
            long nCycleTimeElapsed;
            int nDevice;
            int nPadding;
            bool fLevelmeter;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return true;
            }

            if (aDevices[0].cPort.eMsgType == WelroNiaMsgType.Levelmeter2000)
            {
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    WelroNiaDevice chDevice = aDevices[nDevice];
                    chDevice.cSensorsEntry.nEntry = 0;
                    chDevice.cNumberBuilder = new WelroNiaNumberBuilder(chDevice.nRelZeroAngle);
                    chDevice.fOperationCompleted = true;
                    for(i = 0; i < 4; i++)
                    {
                        // Byte i goes to address 6 + i, matching the second byte of the
                        // pending-list commands for these device types.
                        chDevice.nReadWriteEeprom_EepromAddress = 6 + i;
                        chDevice.nReadWriteEeprom_EepromData = chDevice.cNumberBuilder.GetByte(i);
                        for(nPadding = 0; nPadding < 10; nPadding++)
                        {
                            if (WriteEepromByte(WelroNiaSampler.aDevices(chDevice), chDevice.cPort.OneMessageLocalTime(), chDevice.cPort.OneMessageLocalTime())) break;
                        }
                        if (nPadding == 10)
                        {
                            chDevice.fOperationCompleted = false;
                        }
                    }
                }
                fLevelmeter = false;
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    if (aDevices[nDevice].cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
                    {
                        fLevelmeter = true;
                    }
                }
                // As in the absolute write, this port type always ends with the common command and
                // returns its result.
                return WriteMinilevelNTCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
            }
            else
            {
                // The list was already checked as non-empty and the queues cleared above, so this
                // branch always clears the queues again and continues.
                if (aDevices.Count > 0)
                {
                    aDevices[0].cPort.ClearQueues();
                }
                else
                {
                    return true;
                }

                OpenPendingList(4, aDevices.Count);

                fLevelmeter = false;
                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    // The builder is created from the relative angle so that the command method
                    // can send its bytes by slot index.
                    aDevices[nDevice].cNumberBuilder = new WelroNiaNumberBuilder(aDevices[nDevice].nRelZeroAngle);
                    if (aDevices[nDevice].cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
                    {
                        fLevelmeter = true;
                    }
                }

                nTimeElapsed = WelroNiaTimer.DateTimeNow();
                for(;;)
                {
                    if (PendingListDone())
                    {
                        if (fLevelmeter)
                        {
                            // The common command runs only when some device is a MinilevelNT and
                            // every slot finished before the total timeout.
                            return WriteMinilevelNTCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
                        }
                        else
                        {
                            return true;
                        }
                    }
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeElapsed))
                    {
                        ClosePendingList();
                        return false;
                    }

                    for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                    {
                        for(nPadding = 0; nPadding < 4; nPadding++)
                        {
                            WriteRelZeroAngle_Command(nPadding, nDevice, aDevices, new ProcessResponse_(WriteRelZeroAngle_Response));
                        }
                    }

                    nCycleTimeElapsed = WelroNiaTimer.DateTimeNow();
                    for(;;)
                    {
                        if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleTimeElapsed)) break;
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                        {
                            if (fLevelmeter)
                            {
                                return WriteMinilevelNTCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
                            }
                            else
                            {
                                return true;
                            }
                        }
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan) SendPaddingCommands(aDevices[0]);
                        Thread.Sleep(nSleepValue);
                    }
                }
            }
        }

        /// <summary>
        /// Same write-and-verify loop as WriteAbsZeroAngle, applied to nRelZeroAngle through
        /// WriteRelZeroAngle_ and ReadRelZeroAngle.
        /// </summary>
        public bool WriteRelZeroAngle(
            List<WelroNiaDevice> aDevices,
            long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int nDevice;
            int nWrite;
            double[] nZeroAngle = new double[aDevices.Count];

            for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
            {
                nZeroAngle[nDevice] = aDevices[nDevice].nRelZeroAngle;
            }

            // At most five write-then-read rounds; the loop stops at the first round in which
            // every device is complete and within 5e-07.
            for (nWrite = 0; nWrite < 5; nWrite++)
            {
                WriteRelZeroAngle_(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
                ReadRelZeroAngle(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

                bool fReadWriteSuccessful = true;
                for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    fReadWriteSuccessful &= aDevices[nDevice].fOperationCompleted;
                }
                if (fReadWriteSuccessful)
                {
                    for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
                    {
                        // The read-back relative angle is compared with the saved request; any
                        // difference larger than 5e-07 marks that device incomplete.
                        double nZeroAngleError = aDevices[nDevice].nRelZeroAngle - nZeroAngle[nDevice];

                        if (nZeroAngleError < 0)
                        {
                            nZeroAngleError = -nZeroAngleError;
                        }
                        if ((nZeroAngleError > 5e-07))
                        {
                            fReadWriteSuccessful = false;
                            aDevices[nDevice].fOperationCompleted = false;
                        }
                    }
                }
                if (fReadWriteSuccessful)
                {
                    break;
                }
            }

            // The requested relative angles are restored on every device before returning, so any
            // read-back value is not left in nRelZeroAngle.
            for (nDevice = 0; nDevice < aDevices.Count; nDevice++)
            {
                aDevices[nDevice].nRelZeroAngle = nZeroAngle[nDevice];
            }

            return true;
        }

        /// <summary>
        /// Sends the display mode to devices from calsariaCLINO_3D_AxisX through BlueLEVEL as a
        /// single word; other types are marked done.
        /// </summary>
        public void WriteDisplayMode_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            int nData;
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueLEVEL:
                    // fRelative selects the low bit: true sends 0xD0000001 and false sends
                    // 0xD0000000.
                    if (chDevice.fRelative)
                    {
                        nData = 0x01;
                    }
                    else
                    {
                        nData = 0x00;
                    }
                    // The word is sent with 13 as the third argument, as in the 32-bit zero-angle
                    // writes to these types.
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                        nPendingIndex == 0 ? true : false,
                        13, nData | unchecked((int)0xD0000000), 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Any reply marks the slot done, and nothing from the reply is stored.
        /// </summary>
        public void WriteDisplayMode_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice chDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueLEVEL:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the one-slot display-mode write for all devices with the usual cycle and total
        /// timeouts. It returns true when all slots are done and false on timeout.
        /// </summary>
        public bool WriteDisplayMode(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nTimeElapsed;
            long nCycleTimeElapsed;
            int nDevice;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return true;
            }

            // One slot per device, because the mode fits in a single command.
            OpenPendingList(1, aDevices.Count);

            nTimeElapsed = WelroNiaTimer.DateTimeNow();
            for(;;)
            {
                if (PendingListDone())
                {
                    return true;
                }
                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeElapsed))
                {
                    ClosePendingList();
                    return false;
                }

                for(nDevice = 0; nDevice < aDevices.Count; nDevice++)
                {
                    // Only slot 0 is offered each cycle; devices that are already done send
                    // nothing.
                    WriteDisplayMode_Command(0, nDevice, aDevices, new ProcessResponse_(WriteDisplayMode_Response));
                }

                nCycleTimeElapsed = WelroNiaTimer.DateTimeNow();
                for(;;)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleTimeElapsed)) break;
                    // Completion found while polling returns at once, without waiting for the
                    // cycle timer to expire.
                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan) SendPaddingCommands(aDevices[0]);
                    Thread.Sleep(nSleepValue);
                }
            }
        }

        /// <summary>
        /// Sends the wired-device status to BlueMETER, BlueTC and BlueMETER_SIGMA devices and marks
        /// every other type done. The caller supplies pResponseProc and runs the pending-list loop.
        /// </summary>
        public void UpdateWiredDeviceStatus_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, bool fDisableAddressResolution, ProcessResponse_ pResponseProc)
        {
            int nData;
            WelroNiaDevice chDevice = aDevices[nDevicesIndex];
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch(chDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    // fDisableAddressResolution sets the low bit, so the value sent is 0x300001
                    // when it is true and 0x300000 when it is false.
                    if (fDisableAddressResolution)
                    {
                        nData = 0x01;
                    }
                    else
                    {
                        nData = 0x00;
                    }
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null,
                        nPendingIndex == 0 ? true : false,
                        14, 0x300000 + nData, 0, null);
                    break;
                // calsariaCLINO_3D_AxisX shares the default branch, so it is marked done without
                // sending, like every other type not listed above.
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                default:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                }
            }
        }
    }
}
