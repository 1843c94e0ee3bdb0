/*
 * Runs request/reply exchanges that write measuring mode, gate time and synchronisation to
 * devices, and read their absolute and relative zero angles, display mode, display unit and raw
 * angle. Most operations come as a set of three methods. A _Command method either sends a protocol
 * command for one pending slot of one device or marks that slot done. A _Response callback finds
 * the device in cResponseData, stores the decoded value on it and marks the slot done. A driver
 * opens a pending list, offers the commands in timed cycles and polls the first device's port
 * until the list is done or the total span runs out. Some device types get multi-byte values one
 * byte per pending slot through the device's cNumberBuilder, while Levelmeter2000 ports read zero
 * angles straight from EEPROM without the pending list.
 */
using System.Collections.Generic;
using System.Threading;

namespace Calsaria
{
    partial class WelroNiaSampler
    {
        public void WriteMessMode_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // cResponseData is indexed like the pending list, by slot and device; its entry is
                // cast to WelroNiaDevice here only to learn which device type replied.
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cWelroNiaDevice.cSensorsEntry.eType)
                {
                    // Both branches only mark the slot done. Any reply from the device counts as
                    // acknowledgement, and nothing is read from cWelroNiaMsg.
                    case WelroNiaDeviceType.BlueMETER:
                    case WelroNiaDeviceType.BlueMETER_SIGMA:
                        {
                            SetDone(nPendingIndex, nDevicesIndex);
                            break;
                        }
                    default:
                        {
                            SetDone(nPendingIndex, nDevicesIndex);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Returns true at once for an empty list, or as soon as every device's slot is done, and
        /// false when nTotalExecTimeSpan runs out first. Within that budget the commands are
        /// offered again after every nCycleExecTimeSpan, so a cycle span of 200 with a total of
        /// 1000 allows roughly five send rounds.
        /// </summary>
        public bool WriteMessMode (List <WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nTimeout;

            if (aDevices.Count > 0)
            {
                // Replies for every device are later read from aDevices[0].cPort only, and that
                // port's queued data is discarded before the pending list opens.
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                // An empty list counts as success and no pending list is opened.
                return (true);
            }

            // One pending slot per device, since a mode write needs only a single reply.
            OpenPendingList(1, aDevices.Count);

            // Start of the total budget; it is taken once and never reset between cycles.
            nTimeout = WelroNiaTimer.DateTimeNow();

            do
            {
                // Checked before each new send round, which also ends the loop when the command
                // methods closed every slot without sending anything.
                if (PendingListDone() == true)
                {
                    return (true);
                }

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
                {
                    // The pending list is closed only on this timeout path, before failure is
                    // reported.
                    ClosePendingList();
                    return (false);
                }

                for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                {
                    WriteMessMode_Command(0, nDevicesIndex, aDevices, WriteMessMode_Response);
                }

                // Start of this cycle; the inner loop polls until nCycleExecTimeSpan has elapsed
                // from here and then falls back to the outer loop for another send round.
                long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

                do
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
                    {
                        break;
                    }

                    // A true result from the shared port's receive step ends the whole operation
                    // with success, without waiting for the cycle to finish.
                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                    {
                        return (true);
                    }

                    // Padding commands go out only when the cycle span differs from the total
                    // span; with equal spans the first cycle uses up the whole budget.
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                    {
                        SendPaddingCommands(aDevices[0]);
                    }

                    // nSleepValue paces the polling between receive attempts.
                    Thread.Sleep(nSleepValue);
                }
                while (true);
            }
            while (true);
        }

        // WriteGateTime
        
        public void WriteGateTime_Command(int nPendingIndex, int nDevicesIndex, List <WelroNiaDevice> aDevices, long nSamplingTimeSpan, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // Only ZeroPlus and the three Cube axes receive a gate-time write; every other
                // type is marked done without a message so it cannot keep the list open.
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    {
                        // The parameter is nSamplingTimeSpan / 20000 - 1 in integer division:
                        // 100000 gives 5 - 1 = 4, 30000 gives 1 - 1 = 0, and any span below 20000
                        // gives -1. The boolean argument is true only for slot 0, which is the
                        // only slot this driver uses.
                        SendCommand(nPendingIndex, 
                                    nDevicesIndex, 
                                    aDevices, 
                                    pResponseProc,
                                    null,
                                    (nPendingIndex == 0) ? true : false,
                                    10,     // Write
                                    (int)((nSamplingTimeSpan / 20000) - 1),
                                    0,
                                    null); // Write Gate Time
                        
                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// As with the mode write, the reply's contents are ignored; its arrival alone completes
        /// the slot, whatever the device type.
        /// </summary>
        public void WriteGateTime_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cWelroNiaDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same timed cycle scheme as WriteMessMode, with nSamplingTimeSpan handed to every
        /// command; devices other than ZeroPlus and Cube axes finish in the first round without any
        /// traffic.
        /// </summary>
        public bool WriteGateTime(List <WelroNiaDevice> aDevices, long nSamplingTimeSpan, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nTimeout;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return (true);
            }

            // One slot per device; the command method closes the slots of types that get no write
            // during the first round.
            OpenPendingList(1, aDevices.Count);

            nTimeout = WelroNiaTimer.DateTimeNow();

            do
            {
                if (PendingListDone() == true)
                {
                    return (true);
                }

                // Failure is reported only after the full nTotalExecTimeSpan has passed since the
                // operation began, not per cycle.
                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
                {
                    ClosePendingList();
                    return (false);
                }

                for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                {
                    // Each call passes WriteGateTime_Response, so replies for these slots are
                    // handled by the gate-time callback.
                    WriteGateTime_Command(0, nDevicesIndex, aDevices, nSamplingTimeSpan, WriteGateTime_Response);
                }

                long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

                do
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
                    {
                        break;
                    }

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                    {
                        return (true);
                    }

                    // Same padding rule as the other drivers: a single-cycle budget sends no
                    // padding.
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                    {
                        SendPaddingCommands(aDevices[0]);
                    }

                    Thread.Sleep(nSleepValue);
                }
                while (true);
            }
            while (true);
        }

        // WriteSynch

        public void WriteSynch_Command(int nPendingIndex, int nDevicesIndex, List <WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    {
                        // Uses SendCommandWithSubAddress instead of SendCommand, with 0 before the
                        // command code 9 and 0 for both values after it. The boolean is again true
                        // only for slot 0.
                        SendCommandWithSubAddress(nPendingIndex, 
                                                  nDevicesIndex, 
                                                  aDevices, 
                                                  pResponseProc,
                                                  null,
                                                  (nPendingIndex == 0) ? true : false,
                                                  0,
                                                  9,     // SetSynchro 1.0
                                                  0,
                                                  0,
                                                  null); // Write Synch
                        
                        break;
                    }
                    // Types outside ZeroPlus and the Cube axes are closed here without sending.
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Acknowledgement only: for ZeroPlus, the Cube axes and any other type the slot is simply
        /// marked done, and nothing in the reply is read.
        /// </summary>
        public void WriteSynch_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cWelroNiaDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the gate-time write, synchronisation is sent to a single device per round: the
        /// first ZeroPlus or Cube axis in list order. If the list holds no such device, every slot
        /// is closed in the first round and the list completes without traffic.
        /// </summary>
        public bool WriteSynch(List <WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nTimeout;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return (true);
            }

            // One slot per device even though only one device is addressed; the rest are closed by
            // SetDone in the loop below.
            OpenPendingList(1, aDevices.Count);

            nTimeout = WelroNiaTimer.DateTimeNow();

            do
            {
                if (PendingListDone() == true)
                {
                    return (true);
                }

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
                {
                    ClosePendingList();
                    return (false);
                }

                for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                {
                    // Devices are checked in list order, and any non-matching device met before
                    // the first match is closed by the SetDone after this block.
                    if ((aDevices[nDevicesIndex].cSensorsEntry.eType == WelroNiaDeviceType.ZeroPlus) ||
                        (aDevices[nDevicesIndex].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisX) ||
                        (aDevices[nDevicesIndex].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisY) ||
                        (aDevices[nDevicesIndex].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisZ))
                    {
                        // Only the first ZeroPlus or Cube device in the list is sent the command
                        // in each cycle. Every other device is marked done, so the list completes
                        // with that one reply.
                        WriteSynch_Command(0, nDevicesIndex, aDevices, WriteGateTime_Response);
                        // This advances the outer loop's own index, so the devices after the match
                        // are closed here and the break then leaves the for loop.
                        while (++nDevicesIndex < aDevices.Count)
                            SetDone(0, nDevicesIndex);
                        break;
                    }
                    // Reached only for devices that come before the first ZeroPlus or Cube axis.
                    SetDone(0, nDevicesIndex);
                }

                // Polling works as in the other drivers, with the total budget still running from
                // the start of the operation.
                long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

                do
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
                    {
                        break;
                    }

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                    {
                        return (true);
                    }

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                    {
                        SendPaddingCommands(aDevices[0]);
                    }

                    Thread.Sleep(nSleepValue);
                }
                while (true);
            }
            while (true);
        }

        /// <summary>
        /// Builds the request for one pending slot of the absolute zero angle. The NivelSWISS_D,
        /// calsariaCLINO_3D, BlueLEVEL and BlueCLINO group reads it with one ReadReg reply, while
        /// ZeroPlus, Cube axes, MinilevelNT and ClinoPlus read it one byte per slot.
        /// </summary>
        public void ReadAbsZeroAngle_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
                            // Slots 1 to 3 are closed without traffic for this group, because the
                            // response handler treats the single slot-0 reply as the complete
                            // value.
                            if (nPendingIndex == 0)
                            {
                                SendCommand(nPendingIndex, 
		                                    nDevicesIndex, 
		                                    aDevices, 
		                                    pResponseProc,
		                                    null,
		                                    (nPendingIndex == 0) ? true : false,
		                                    13,     // ReadReg
		                                    0x20000000,
		                                    0,
		                                    null); // Read Absolut Zero Angle
                            }
                            else
                            {
                                SetDone(nPendingIndex, nDevicesIndex);
                            }

                        break;
                    }
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.ClinoPlus:
                    {
                        // Slot n reads the byte at address 2 + n, placed in the second byte of the
                        // parameter: slot 0 sends 0x0200 and slot 3 sends 0x0500.
                        SendCommand(nPendingIndex, 
		                            nDevicesIndex, 
		                            aDevices, 
		                            pResponseProc,
		                            null,
		                            (nPendingIndex == 0) ? true : false,
		                            2,     // Read
		                            ((2 + nPendingIndex) << 8), // Address 2..5, High Byte first
		                            0,
		                            null); // Read Absolut Zero Angle

                        break;
                    }
                    // Types not listed are closed immediately and keep the values the driver reset
                    // them to.
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the absolute zero angle from one reply. For the ReadReg group one reply is the
        /// whole value; for the byte-wise group each reply supplies one byte of a single-precision
        /// number.
        /// </summary>
        public void ReadAbsZeroAngle_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cWelroNiaDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
                        // Shifting left four places and dividing by 268435456.0 (2^28) equals
                        // nInputData / 2^24 while the shift loses no high bits, so 0x01000000
                        // (16777216) becomes 1.0 and 0x00800000 becomes 0.5.
                        cWelroNiaDevice.nAbsZeroAngle = (cWelroNiaMsg.nInputData << 4) / 268435456.0;
                        // One reply is enough for this group, so completion is set outright.
                        cWelroNiaDevice.fOperationCompleted = true;
                        SetDone(nPendingIndex, nDevicesIndex);
                       
                        break;
                    }
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.ClinoPlus:
                    {
                        // The reply's low byte is put into position nPendingIndex of the device's
                        // builder. The field is reassigned on every byte, so its final value is
                        // whatever PutByteToSingle returns for the last reply processed.
                        cWelroNiaDevice.nAbsZeroAngle = cWelroNiaDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), false);
			            // Recomputed on every byte, so it shows the builder's state after the
			            // latest reply, however many bytes have arrived so far.
			            cWelroNiaDevice.fOperationCompleted = cWelroNiaDevice.cNumberBuilder.SingleBuilt(false);

                        SetDone(nPendingIndex, nDevicesIndex);

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the absolute zero angle into nAbsZeroAngle for each device. It returns true for an
        /// empty list, a finished pending list or any Levelmeter2000 port, and false when
        /// nTotalExecTimeSpan expires first; whether a device's value is complete is left in
        /// fOperationCompleted.
        /// </summary>
        public bool ReadAbsZeroAngle(List <WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return (true);
            }

            // Levelmeter2000 ports are read synchronously, one EEPROM byte at a time and device
            // after device, without the pending list; neither time span is used on this branch.
            if (aDevices[0].cPort.eMsgType == WelroNiaMsgType.Levelmeter2000)
            {
                for (int i = 0; i < aDevices.Count; i++)
                {
                    WelroNiaDevice cDeviceInfo = aDevices[i];

			        cDeviceInfo.cSensorsEntry.nEntry = 0; // First Stage

			        // A new builder per device keeps bytes from an earlier read out of this value.
			        cDeviceInfo.cNumberBuilder = new WelroNiaNumberBuilder();
			        cDeviceInfo.fOperationCompleted = false;

			        // Byte j comes from address 2 + j, so j = 0 to 3 covers addresses 2 to 5, the
			        // same addresses the pending-list branch reads for byte-wise types.
			        for (int j = 0; j < 4; j++) // 4 Bytes
			        {
				        cDeviceInfo.nReadWriteEeprom_EepromAddress = 2 + j; // Start Eeprom Address at Zero Angle = 2

				        // Up to ten attempts per byte. If all ten fail, that byte is never put
				        // into the builder and the loop moves on to the next byte anyway.
				        for (int nCntTimeout = 0; nCntTimeout < 10; nCntTimeout++)
				        {
					        // Both timing arguments are the port's OneMessageLocalTime(); on
					        // success the byte read back is taken from
					        // nReadWriteEeprom_EepromData.
					        if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cDeviceInfo), 
                                                      cDeviceInfo.cPort.OneMessageLocalTime(), 
                                                      cDeviceInfo.cPort.OneMessageLocalTime()))
					        {
						        cDeviceInfo.cNumberBuilder.PutByteToSingle(j, cDeviceInfo.nReadWriteEeprom_EepromData, false);
						        break;
					        }
				        }
			        }

			        // Completion and value are taken from the builder once, after all four bytes
			        // have been attempted.
			        cDeviceInfo.fOperationCompleted = cDeviceInfo.cNumberBuilder.SingleBuilt(false);
			        cDeviceInfo.nAbsZeroAngle = cDeviceInfo.cNumberBuilder.GetSingle(false);
                }
                
                // This branch returns true even when bytes could not be read; per-device success
                // is only visible in fOperationCompleted.
                return (true);
            }
            else
            {
                // Four slots per device, one per byte for the byte-wise types; the ReadReg group
                // uses slot 0 and closes slots 1 to 3 without traffic.
                OpenPendingList(4, aDevices.Count);

                for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                {
                    // Values, builders and completion flags are reset before any command goes out,
                    // so a device that never answers keeps 0 and fOperationCompleted false.
                    aDevices[nDevicesIndex].nAbsZeroAngle = 0;

                    aDevices[nDevicesIndex].cNumberBuilder = new WelroNiaNumberBuilder();
                    aDevices[nDevicesIndex].fOperationCompleted = false;
                }

                long nTimeout = WelroNiaTimer.DateTimeNow();

                do
                {
                    if (PendingListDone() == true)
                    {
                        return (true);
                    }

                    // The timeout is checked only between send rounds, after the done check, so a
                    // list finished in the last cycle still reports success.
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
                    {
                        ClosePendingList();
                        return (false);
                    }

                    for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                    {
                        for (int nPendingIndex = 0; nPendingIndex < 4; nPendingIndex++)
                        {
                            ReadAbsZeroAngle_Command(nPendingIndex, nDevicesIndex, aDevices, ReadAbsZeroAngle_Response);
                        }
                    }

                    long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

                    do
                    {
                        if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
                        {
                            break;
                        }

                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                        {
                            return (true);
                        }

                        // With equal cycle and total spans there is one send round and no padding.
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        {
                            SendPaddingCommands(aDevices[0]);
                        }

                        Thread.Sleep(nSleepValue); // save CPU resources
                    }
                    while (true);
                }
                while (true);
            }
        }

        /// <summary>
        /// Builds the request for one pending slot of the relative zero angle, with the same split
        /// between the ReadReg group (one reply) and the byte-wise group (four replies) as the
        /// absolute angle.
        /// </summary>
        public void ReadRelZeroAngle_Command(int nPendingIndex, int nDevicesIndex, List <WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
                        // Only slot 0 sends for this group; the single reply is decoded as the
                        // complete value.
                        if (nPendingIndex == 0)
                        {
                            SendCommand(nPendingIndex, 
		                                nDevicesIndex, 
		                                aDevices, 
		                                pResponseProc,
		                                null,
		                                (nPendingIndex == 0) ? true : false,
		                                13,     // ReadReg
		                                0x30000000,
		                                0,
		                                null); // Read Relative Zero Angle
                        }
                        else
                        {
                            SetDone(nPendingIndex, nDevicesIndex);
                        }

                        break;
                    }
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.ClinoPlus:
                    {
                        // Slot n reads address 6 + n in the second byte of the parameter: slot 0
                        // sends 0x0600 and slot 2 sends 0x0800.
                        SendCommand(nPendingIndex, 
		                            nDevicesIndex, 
		                            aDevices, 
		                            pResponseProc,
		                            null,
		                            (nPendingIndex == 0) ? true : false,
		                            2,     // Read
		                            ((6 + nPendingIndex) << 8), // Address 6..9, High Byte first
		                            0,
		                            null); // Read Relative Zero Angle

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the relative zero angle into nRelZeroAngle, using the same two decodings as the
        /// absolute angle.
        /// </summary>
        public void ReadRelZeroAngle_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cWelroNiaDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
                        // Same fixed-point scaling as the absolute angle: 0x01000000 becomes 1.0
                        // and 0x00400000 becomes 0.25, as long as the left shift loses no high
                        // bits.
                        cWelroNiaDevice.nRelZeroAngle = (cWelroNiaMsg.nInputData << 4) / 268435456.0;
                        cWelroNiaDevice.fOperationCompleted = true;
                        SetDone(nPendingIndex, nDevicesIndex);

                        break;
                    }
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.ClinoPlus:
                    {
                        // Each reply's low byte fills position nPendingIndex of the builder; the
                        // field is overwritten per byte, so the last reply processed sets its
                        // final value.
                        cWelroNiaDevice.nRelZeroAngle = cWelroNiaDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), false);
                        cWelroNiaDevice.fOperationCompleted = cWelroNiaDevice.cNumberBuilder.SingleBuilt(false);

                        SetDone(nPendingIndex, nDevicesIndex);

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same structure as ReadAbsZeroAngle, but with EEPROM addresses 6 to 9 and results in
        /// nRelZeroAngle.
        /// </summary>
        public bool ReadRelZeroAngle (List <WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return (true);
            }

            // The synchronous EEPROM path applies only to Levelmeter2000 ports and ignores both
            // time spans.
            if (aDevices[0].cPort.eMsgType == WelroNiaMsgType.Levelmeter2000)
            {
                for (int i = 0; i < aDevices.Count; i++)
                {
                    WelroNiaDevice cDeviceInfo = aDevices[i];

			        cDeviceInfo.cSensorsEntry.nEntry = 0; // First Stage

			        cDeviceInfo.cNumberBuilder = new WelroNiaNumberBuilder();
			        cDeviceInfo.fOperationCompleted = false;

			        for (int j = 0; j < 4; j++) // 4 Bytes
			        {
				        cDeviceInfo.nReadWriteEeprom_EepromAddress = 6 + j; // Start Eeprom Address at Relative Zero Angle = 6

				        // Ten attempts per byte; a byte whose attempts all fail is left out of the
				        // builder, and SingleBuilt below reflects that.
				        for (int nCntTimeout = 0; nCntTimeout < 10; nCntTimeout++)
				        {
					        if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cDeviceInfo), 
                                                      cDeviceInfo.cPort.OneMessageLocalTime(), 
                                                      cDeviceInfo.cPort.OneMessageLocalTime()))
					        {
						        cDeviceInfo.cNumberBuilder.PutByteToSingle(j, cDeviceInfo.nReadWriteEeprom_EepromData, false);
						        break;
					        }
				        }
			        }

			        // Completion and value are read after all four bytes have been attempted for
			        // this device.
			        cDeviceInfo.fOperationCompleted = cDeviceInfo.cNumberBuilder.SingleBuilt(false);
			        cDeviceInfo.nRelZeroAngle = cDeviceInfo.cNumberBuilder.GetSingle(false);
                }

                // Returns true regardless of how many bytes were read; callers check
                // fOperationCompleted per device.
                return (true);
            }
            else
            {

                // Four slots per device, matching the four addresses 6 to 9 of the byte-wise
                // types.
                OpenPendingList(4, aDevices.Count);

                for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                {
                    // Reset first, so devices that never answer end with 0 and fOperationCompleted
                    // false.
                    aDevices[nDevicesIndex].nRelZeroAngle = 0;

                    aDevices[nDevicesIndex].cNumberBuilder = new WelroNiaNumberBuilder();
                    aDevices[nDevicesIndex].fOperationCompleted = false;
                }

                long nTimeout = WelroNiaTimer.DateTimeNow();

                do
                {
                    if (PendingListDone() == true)
                    {
                        return (true);
                    }

                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
                    {
                        ClosePendingList();
                        return (false);
                    }

                    for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
                    {
                        for (int nPendingIndex = 0; nPendingIndex < 4; nPendingIndex++)
                        {
                            ReadRelZeroAngle_Command(nPendingIndex, nDevicesIndex, aDevices, ReadRelZeroAngle_Response);
                        }
                    }

                    long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

                    do
                    {
                        if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
                        {
                            break;
                        }

                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                        {
                            return (true);
                        }

                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        {
                            SendPaddingCommands(aDevices[0]);
                        }

                        Thread.Sleep(nSleepValue); // save CPU resources
                    }
                    while (true);
                }
                while (true);
            }
        }

        /// <summary>
        /// Only the ReadReg group gets a display-mode request; every other type is closed without a
        /// message.
        /// </summary>
        public void ReadDisplayMode_Command(int nPendingIndex, int nDevicesIndex, List <WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
                        // The request is sent for whatever slot is passed in; the driver only uses
                        // slot 0.
                        SendCommand(nPendingIndex, 
		                            nDevicesIndex, 
		                            aDevices, 
		                            pResponseProc,
		                            null,
		                            (nPendingIndex == 0) ? true : false,
		                            13,     // ReadReg
		                            unchecked((int)0x80000000),
		                            0,
		                            null); // Read Display Mode

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the display mode as the fRelative flag for the ReadReg group and only marks other
        /// types done.
        /// </summary>
        public void ReadDisplayMode_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
						// Only a low byte of exactly 1 sets fRelative; 0, 2 or any other value
						// leaves it false.
						cWelroNiaDevice.fRelative = ((cWelroNiaMsg.nInputData & 0xFF) == 1);

                        SetDone(nPendingIndex, nDevicesIndex);

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
				}
			}
		}

        /// <summary>
        /// Returns true for an empty list or when every device's single slot is done, and false
        /// when nTotalExecTimeSpan expires first.
        /// </summary>
        public bool ReadDisplayMode (List <WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return (true);
            }

			// One slot per device, since the display mode needs a single reply.
			OpenPendingList(1, aDevices.Count);

			for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++) 
			{
				// Cleared before any request, so devices that are unsupported or never answer
				// report false.
				aDevices[nDevicesIndex].fRelative = false;
			}
			
			long nTimeout = WelroNiaTimer.DateTimeNow();

			do
			{
				if (PendingListDone() == true)
				{
					return (true);
				}

				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
				{
					ClosePendingList();
					return (false);
				}

				for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					// Replies are routed to ReadDisplayMode_Response, which sets fRelative.
					ReadDisplayMode_Command(0, nDevicesIndex, aDevices, ReadDisplayMode_Response);
				}

				long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

				do
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
					{
						break;
					}

					if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
					{
						return (true);
					}

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                    {
                        SendPaddingCommands(aDevices[0]);
                    }
                    
                    Thread.Sleep(nSleepValue); // save CPU resources
				}
				while (true);
			}
			while (true);
		}
        
        /// <summary>
        /// Sends the display-unit register read to the ReadReg group only; other types are closed
        /// without a message.
        /// </summary>
        public void ReadDisplayUnit_Command(int nPendingIndex, int nDevicesIndex, List <WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
					{
						// As with the display mode, the request goes out for whatever slot is
						// passed; the driver uses only slot 0.
						SendCommand(nPendingIndex, 
		                            nDevicesIndex, 
		                            aDevices, 
		                            pResponseProc,
		                            null,
		                            (nPendingIndex == 0) ? true : false,
		                            13,     // ReadReg
		                            0x40000000,
		                            0,
		                            null); // Read Display Unit

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the display unit from the reply's low byte for the ReadReg group and only marks
        /// other types done.
        /// </summary>
        public void ReadDisplayUnit_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
						// The low byte is cast straight to the enum, so a byte with no matching
						// WelroNiaDisplayUnit member is still stored as a numeric value.
						cWelroNiaDevice.eDisplayUnit = (WelroNiaDisplayUnit)(cWelroNiaMsg.nInputData & 0xFF);

                        SetDone(nPendingIndex, nDevicesIndex);

                        break;
                    }
                    default:
                    {
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                    }
				}
			}
		}

        /// <summary>
        /// Same single-slot cycle scheme as ReadDisplayMode, with results in eDisplayUnit.
        /// </summary>
        public bool ReadDisplayUnit (List <WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();
            }
            else
            {
                return (true);
            }

			OpenPendingList(1, aDevices.Count);

			for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++) 
			{
				// Reset to None first, so unsupported or silent devices end with None.
				aDevices[nDevicesIndex].eDisplayUnit = WelroNiaDisplayUnit.None;
			}
			
			long nTimeout = WelroNiaTimer.DateTimeNow();

			do
			{
				if (PendingListDone() == true)
				{
					return (true);
				}

				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTimeout) == true)
				{
					ClosePendingList();
					return (false);
				}

				for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					// Replies go to ReadDisplayUnit_Response, which sets eDisplayUnit.
					ReadDisplayUnit_Command(0, nDevicesIndex, aDevices, ReadDisplayUnit_Response);
				}

				long nCalcOperationTime = WelroNiaTimer.DateTimeNow();

				do
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCalcOperationTime) == true)
					{
						break;
					}

					if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
					{
						return (true);
					}

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                    {
                        SendPaddingCommands(aDevices[0]);
                    }

                    Thread.Sleep(nSleepValue); // save CPU resources
				}
				while (true);
			}
			while (true);
		}

        /// <summary>
        /// Builds the raw-angle request for one pending slot. The ReadReg group needs one reply,
        /// ZeroPlus, Cube axes and ClinoPlus read addresses 6 to 9, and MinilevelNT reads addresses
        /// 0x9B to 0x9E.
        /// </summary>
        public void ReadRawAngle_Command(int nPendingIndex, int nDevicesIndex, List <WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    {
                        if (nPendingIndex == 0)
                        {
                            // The literal 0 for the slot equals nPendingIndex here, because this
                            // branch only runs for slot 0.
                            SendCommand(0, 
		                                nDevicesIndex, 
		                                aDevices, 
		                                pResponseProc,
		                                null,
		                                (nPendingIndex == 0) ? true : false,
		                                13,     // ReadReg
		                                unchecked((int)0xF0000000),
		                                0,
		                                null); // Read Raw Angle
                        }
                        else
                        {
                            // Slots other than 0 are closed without traffic for the ReadReg group.
                            SetDone(nPendingIndex, nDevicesIndex);
                        }

                        break;
                    }
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.ClinoPlus:
                    {
                        // Slot n reads address 6 + n in the second byte: slot 1 sends 0x0700 and
                        // slot 3 sends 0x0900.
                        SendCommand(nPendingIndex, 
		                            nDevicesIndex, 
		                            aDevices, 
		                            pResponseProc,
		                            null,
		                            (nPendingIndex == 0) ? true : false,
		                            2,     // Read
		                            ((6 + nPendingIndex) << 8), // Address 6..9, High Byte first
		                            0,
		                            null); // Read Raw Angle

                        break;
                    }
                    // MinilevelNT is handled apart from the other byte-wise types because its raw
                    // angle sits at different addresses.
                    case WelroNiaDeviceType.MinilevelNT:
                    {
                        // The address is 0x9B plus the slot modulo 4, shifted into the second
                        // byte: slot 0 sends 0x9B00 and slot 3 sends 0x9E00. The modulo maps
                        // higher slot numbers back into the same four addresses, so slot 5 would
                        // send 0x9C00.
                        SendCommand(nPendingIndex, 
		                            nDevicesIndex, 
		                            aDevices, 
		                            pResponseProc,
		                            null,
		                            (nPendingIndex == 0) ? true : false,
		                            2,     // Read
		                            (((0x9B + (nPendingIndex %  4)) << 8)), // Address 0x9B..0x9E
		                            0,
		                            null); // Read Raw Angle

                        break;
                    }
                    default:
                    {
                        // Unsupported types are flagged as completed in the command method itself,
                        // so they count as finished without any reply, unlike the default branches
                        // of the other commands.
                        cDevice.fOperationCompleted = true;

                        SetDone(nPendingIndex, nDevicesIndex);

                        break;
                    }
                }
            }
        }

    }
}
