using System;
using System.Collections.Generic;
using System.Threading;

namespace Calsaria
{
    internal partial class WelroNiaSampler
    {
        /// <summary>
        /// Handles the reply to the status command. Every branch of the switch calls SetDone, so
        /// any reply that reaches a cell still open closes it, whatever the device type.
        /// </summary>
        public void UpdateWiredDeviceStatus_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // The device comes from cResponseData for this row and column, not from a device
                // list passed in.
                WelroNiaDevice cDeviceManipulated = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cDeviceManipulated.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        /// <summary>
        /// Uses one pending row. Returns true when every cell is done or the list is empty, and
        /// false once nTotalExecTimeSpan has passed with cells still open.
        /// fDisableAddressResolution goes unchanged to UpdateWiredDeviceStatus_Command each round.
        /// </summary>
        public bool UpdateWiredDeviceStatus(List<WelroNiaDevice> aDevices,
                                            bool fDisableAddressResolution,
                                            long nCycleExecTimeSpan,
                                            long nTotalExecTimeSpan)
        {
            // Only the first device's port is cleared here and polled for replies below, so every
            // device in the list is served through that one port. An empty list returns true with
            // nothing sent.
            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            // One row by aDevices.Count columns: row 0 holds each device's status request.
            OpenPendingList(1, aDevices.Count);

            long nCycleExecStarted, nTotalExecStarted;

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                // Tested before the time limit, so a list that finished during the last wait
                // returns true even if the total span has just run out.
                if (PendingListDone()) break;

                // ClosePendingList is called only on this timeout path, just before returning
                // false.
                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                // Issues the command for every device each round. The command skips cells already
                // done, so only devices that have not answered are asked again.
                for (int iDevice = 0; iDevice < aDevices.Count; iDevice++)
                {
                    UpdateWiredDeviceStatus_Command(0, iDevice, aDevices, fDisableAddressResolution, UpdateWiredDeviceStatus_Response);
                }

                // The cycle timer restarts after every round of commands, while the total timer
                // keeps counting from the first round.
                nCycleExecStarted = WelroNiaTimer.DateTimeNow();

                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    // As soon as this reports the pending list done, the driver returns true
                    // without waiting out the cycle.
                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    // When the cycle span equals the total span, no padding commands are sent.
                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }

        //
        // ReadEntryBits ---------------------------------------------------------------------------
        //

        public void ReadEntryBits_31t00_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            // Sends the request for entry bits 31 to 0, with opcode 14 and data 0x00D00000, to one
            // device of a listed type. Any other type has its cell marked done at once, so its
            // bits keep the false values set by ReadEntryBits.
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    // ReadEntryBits calls this for row 0, so the boolean argument nPendingIndex ==
                    // 0 is true here.
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, 14, 0x00D00000, 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        public void ReadEntryBits_63t32_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            // Same request for the upper half with data 0x00E00000. ReadEntryBits calls it for row
            // 1, so the boolean argument passed to SendCommand is false.
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, 14, 0x00E00000, 0, null);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        /// <summary>
        /// Unpacks the 32 reply bits, least significant first: bit i of nInputData goes to
        /// fReadEntryBits[i]. For example, 0x00000005 sets entries 0 and 2 and clears the other 30
        /// of the lower half.
        /// </summary>
        public void ReadEntryBits_31t00_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDeviceManipulated = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cDeviceManipulated.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    int nBits = cWelroNiaMsg.nInputData;
                    // Runs exactly 32 times, so the sign bits that the arithmetic shift copies
                    // into a negative value are never read.
                    for (int i = 0; i < 32; i++)
                    {
                        cDeviceManipulated.fReadEntryBits[i] = (nBits & 1) == 1;
                        nBits >>= 1;
                    }
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex);  // None
                    break;
                }
            }
        }

        /// <summary>
        /// Fills fReadEntryBits[32] to [63] the same way. For instance, 0x80000001 sets entries 32
        /// and 63 and clears the rest.
        /// </summary>
        public void ReadEntryBits_63t32_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDeviceManipulated = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cDeviceManipulated.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    int nBits = cWelroNiaMsg.nInputData;
                    for (int i = 0; i < 32; i++)
                    {
                        cDeviceManipulated.fReadEntryBits[32 + i] = (nBits & 1) == 1;
                        nBits >>= 1;
                    }
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        /// <summary>
        /// Uses two rows, the lower and the upper 32 entry bits, so a device is finished only after
        /// both of its replies arrive. Returns false if the total span passes first.
        /// </summary>
        public bool ReadEntryBits(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            OpenPendingList(2, aDevices.Count);

            long nCycleExecStarted, nTotalExecStarted;

            // Every device gets a fresh 64-entry array before any command is sent. The response
            // handlers can then index it, and devices that are skipped or never answer read as all
            // false.
            for (int iDevice = 0; iDevice < aDevices.Count; iDevice++)
            {
                aDevices[iDevice].fReadEntryBits = new bool[64];
                for (int i = 0; i < 64; i++) aDevices[iDevice].fReadEntryBits[i] = false;
            }

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                if (PendingListDone()) break;

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                for (int iDevice = 0; iDevice < aDevices.Count; iDevice++)
                {
                    ReadEntryBits_31t00_Command(0, iDevice, aDevices, ReadEntryBits_31t00_Response);
                    ReadEntryBits_63t32_Command(1, iDevice, aDevices, ReadEntryBits_63t32_Response);
                }

                nCycleExecStarted = WelroNiaTimer.DateTimeNow();

                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }

        //
        // ReadSensorsEntry-------------------------------------------------------------------------
        //

        public void ReadSensorsEntry_SerialNrAndRS485Address_Command(int nPendingIndex, List<WelroNiaDevice> aDevices, int nEntry, ProcessResponse_ pResponseProc)
        {
            // Unlike the per-device commands above, this walks the whole list itself. It asks each
            // listed type for entry nEntry, placed in the top byte of the data: nEntry 3 gives
            // 0x03000000.
            for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
            {
                WelroNiaDevice cDevice = aDevices[nDevicesIndex];

                if (ToDo(nPendingIndex, nDevicesIndex))
                {
                    switch (cDevice.cSensorsEntry.eType)
                    {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.BlueMETER:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.BlueTC:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    case WelroNiaDeviceType.BlueMETER_SIGMA:
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, 14, nEntry << 24, 0, null);
                        break;
                    default:
                        SetDone(nPendingIndex, nDevicesIndex); // None
                        break;
                    }
                }
            }
        }

        public void ReadSensorsEntry_RelaisNrAndStatus_Command(int nPendingIndex, List<WelroNiaDevice> aDevices, int nEntry, ProcessResponse_ pResponseProc)
        {
            // Second request for the same entry with 0x00600000 added: nEntry 3 gives data
            // 0x03600000.
            for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
            {
                WelroNiaDevice cDevice = aDevices[nDevicesIndex];

                if (ToDo(nPendingIndex, nDevicesIndex))
                {
                    switch (cDevice.cSensorsEntry.eType)
                    {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.BlueMETER:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.BlueTC:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.BlueCLINO:
                    case WelroNiaDeviceType.BlueMETER_SIGMA:
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, 14, 0x00600000 | nEntry << 24, 0, null);
                        // Recorded only when the request is sent, so a skipped device keeps the 0
                        // that ReadSensorsEntry set.
                        cDevice.cReadSensorsEntry.nEntry = nEntry;
                        break;
                    default:
                        SetDone(nPendingIndex, nDevicesIndex); // None
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Splits nInputData into a 24-bit serial number and, in the top byte, an RS-485 address.
        /// For example, 0x07ABCDEF gives serial 0xABCDEF and address 7.
        /// </summary>
        public void ReadSensorsEntry_SerialNrAndRS485Address_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    cDevice.cReadSensorsEntry.Put_SerialNr_U24(cWelroNiaMsg.nInputData & 0x00FFFFFF);
                    // The mask after the shift removes the sign bits that >> copies in when the
                    // top byte is 0x80 or higher.
                    cDevice.cReadSensorsEntry.Put_RS485Address_U8((cWelroNiaMsg.nInputData >> 24) & 0xFF);
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        /// <summary>
        /// Splits the second reply the same way: the low 24 bits become the relay number and the
        /// top byte becomes the status.
        /// </summary>
        public void ReadSensorsEntry_RelaisNrAndStatus_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    cDevice.cReadSensorsEntry.Put_RelaisNr_U24(cWelroNiaMsg.nInputData & 0x00FFFFFF);
                    cDevice.cReadSensorsEntry.Put_Status_U8((cWelroNiaMsg.nInputData >> 24) & 0xFF);
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        /// <summary>
        /// Reads one entry of every device into a fresh WelroNiaSensorsEntry, with two requests per
        /// device on rows 0 and 1. Returns false if the total span passes before both replies of
        /// every device are in.
        /// </summary>
        public bool ReadSensorsEntry(List<WelroNiaDevice> aDevices, int nEntry, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            OpenPendingList(2, aDevices.Count);

            long nCycleExecStarted, nTotalExecStarted;

            for (int iDevice = 0; iDevice < aDevices.Count; iDevice++)
            {
                // Replaced on each call, so values read for an earlier entry never mix with this
                // one.
                aDevices[iDevice].cReadSensorsEntry = new WelroNiaSensorsEntry();
                aDevices[iDevice].cReadSensorsEntry.nEntry = 0;
            }

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                if (PendingListDone()) break;

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                ReadSensorsEntry_SerialNrAndRS485Address_Command(0, aDevices, nEntry, ReadSensorsEntry_SerialNrAndRS485Address_Response);
                ReadSensorsEntry_RelaisNrAndStatus_Command(1, aDevices, nEntry, ReadSensorsEntry_RelaisNrAndStatus_Response);

                // From here until the cycle span ends, replies to both requests are collected
                // together.
                nCycleExecStarted = WelroNiaTimer.DateTimeNow();

                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }

        //
        // WriteDeviceAddress ----------------------------------------------------------------------
        //

        public void WriteDeviceAddress_Command(int nPendingIndex, List<WelroNiaDevice> aDevices, int nAnchorRS485Address, ProcessResponse_ pResponseProc)
        {
            // Sends each open device its own address and serial number through
            // nAnchorRS485Address. Devices on a Levelmeter2000 port are marked done without any
            // request.
            for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
            {
                WelroNiaDevice cDevice = aDevices[nDevicesIndex];

                if (ToDo(nPendingIndex, nDevicesIndex))
                {
                    if (cDevice.cPort.eMsgType == WelroNiaMsgType.Levelmeter2000)
                    {
                        SetDone(nPendingIndex, nDevicesIndex); // None
                        continue;
                    }

                    switch (cDevice.cSensorsEntry.eType)
                    {
                    case WelroNiaDeviceType.NivelSWISS_D:
                    case WelroNiaDeviceType.BlueMETER:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    case WelroNiaDeviceType.BlueTC:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL:
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Zeromatic21_AxisX:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.Zeromatic21_AxisY:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                    case WelroNiaDeviceType.Zeromatic22_AxisX:
                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                    case WelroNiaDeviceType.Zeromatic22_AxisY:
                    case WelroNiaDeviceType.ClinoPlus:
                    case WelroNiaDeviceType.BlueCLINO:
                    case WelroNiaDeviceType.BlueMETER_SIGMA:
                        // The data is 0x00100000 with the device's RS-485 address in the top byte
                        // and the serial number ORed into the low bits. The shifts bind before the
                        // ORs, so address 5 and serial 0x12345 give 0x05112345.
                        SendCommandWithRS485Address(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, nAnchorRS485Address, 14,
                                                    0x00100000 | cDevice.cSensorsEntry.nRS485Address << 24 | cDevice.cSensorsEntry.Get_SerialNr_U20(), 0, null);
                        break;
                    default:
                        SetDone(nPendingIndex, nDevicesIndex); // None
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A reply of 0x001000FF marks the device type MoreThanOne and closes the cell. Any value
        /// that matches neither test leaves the cell open, so the request goes out again next
        /// round.
        /// </summary>
        public void WriteDeviceAddress_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDeviceManipulated = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                if (cWelroNiaMsg.nInputData == 0x001000FF) // More than one deviceType on same port
                {
                    cDeviceManipulated.cSensorsEntry.eType = WelroNiaDeviceType.MoreThanOne;
                    SetDone(nPendingIndex, nDevicesIndex);
                }
                else if ((cWelroNiaMsg.nInputData & 0x0007FFFF) > 0 &&
                         (cWelroNiaMsg.nInputData & 0xFFF80000) == 0)
                {
                    // Accepted only when the low 19 bits are not zero and bits 19 to 31 are clear.
                    // For example, 0x0001E240 stores serial 123456, while 0x00080000 or 0 leave
                    // the cell open.
                    cDeviceManipulated.cSensorsEntry.Put_SerialNr_U19((uint)(cWelroNiaMsg.nInputData & 0x0007FFFF), cDeviceManipulated.cSensorsEntry.eType);
                    SetDone(nPendingIndex, nDevicesIndex);
                }
                else
                {
                    // Not introduced or finished
                }
            }
        }

        /// <summary>
        /// One row. Every request is addressed through the anchor address passed in. Returns false
        /// if some device has not given an accepted reply when the total span passes.
        /// </summary>
        public bool WriteDeviceAddress(List<WelroNiaDevice> aDevices, int nAnchorRS485Address, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            OpenPendingList(1, aDevices.Count);

            long nCycleExecStarted, nTotalExecStarted;

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                if (PendingListDone()) break;

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                WriteDeviceAddress_Command(0, aDevices, nAnchorRS485Address, WriteDeviceAddress_Response);

                nCycleExecStarted = WelroNiaTimer.DateTimeNow();

                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }

        //
        // Leveladaptor_SetModeA -------------------------------------------------------------------
        //

        public void Leveladaptor_SetModeA_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            // Sends opcode 1 with data 1 to every open device whatever its type, with the boolean
            // argument false.
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, false, 1, 1, 0, null);
            }
        }

        /// <summary>
        /// Closes the cell only when the reply echoes 1. Any other value leaves it open for a
        /// resend in the next round.
        /// </summary>
        public void Leveladaptor_SetModeA_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                if (cWelroNiaMsg.nInputData == 1) // Echo == Command
                {
                    SetDone(nPendingIndex, nDevicesIndex);
                }
            }
        }

        /// <summary>
        /// Registers ReadEcho_Response, not Leveladaptor_SetModeA_Response, as the handler for the
        /// replies. An empty list returns true at once, and a timeout returns false.
        /// </summary>
        public bool Leveladaptor_SetModeA(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            OpenPendingList(1, aDevices.Count);

            long nCycleExecStarted, nTotalExecStarted;

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                if (PendingListDone()) break;

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                for (int iDevice = 0; iDevice < aDevices.Count; iDevice++)
                {
                    Leveladaptor_SetModeA_Command(0, iDevice, aDevices, ReadEcho_Response);
                }

                nCycleExecStarted = WelroNiaTimer.DateTimeNow();

                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }

        //
        // Leveladaptor_SetModeB -------------------------------------------------------------------
        //

        public void Leveladaptor_SetModeB_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            // Same as mode A but with data 2.
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, false, 1, 2, 0, null);
            }
        }

        /// <summary>
        /// Accepts only an echo of 2. Anything else keeps the cell open.
        /// </summary>
        public void Leveladaptor_SetModeB_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                if (cWelroNiaMsg.nInputData == 2) // Echo == Command
                {
                    SetDone(nPendingIndex, nDevicesIndex);
                }
            }
        }

        /// <summary>
        /// Driven like mode A, again with ReadEcho_Response as the reply handler.
        /// </summary>
        public bool Leveladaptor_SetModeB(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            OpenPendingList(1, aDevices.Count);

            long nCycleExecStarted, nTotalExecStarted;

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                if (PendingListDone()) break;

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                for (int iDevice = 0; iDevice < aDevices.Count; iDevice++)
                {
                    Leveladaptor_SetModeB_Command(0, iDevice, aDevices, ReadEcho_Response);
                }

                nCycleExecStarted = WelroNiaTimer.DateTimeNow();

                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }


        //
        // WriteRequestedPeers ---------------------------------------------------------------------
        //

        public void WriteRequestedPeers_Command(int nPendingIndex, List<WelroNiaDevice> aDevices, int nRequestedPeers, ProcessResponse_ pResponseProc)
        {
            // Only BlueMETER, BlueTC and BlueMETER_SIGMA get the opcode 13 request. Every other
            // type, including calsariaCLINO_3D_AxisX, has its cell marked done at once.
            for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
            {
                WelroNiaDevice cDevice = aDevices[nDevicesIndex];

                if (ToDo(nPendingIndex, nDevicesIndex))
                {
                    switch (cDevice.cSensorsEntry.eType)
                    {
                    case WelroNiaDeviceType.BlueMETER:
                    case WelroNiaDeviceType.BlueTC:
                    case WelroNiaDeviceType.BlueMETER_SIGMA:
                        // The data is 0x10000000 plus bits 1 to 15 of nRequestedPeers, with bit 0
                        // always set. So 6 gives 0x10000007, and 0x12345 gives 0x10002345 because
                        // bit 16 and above are dropped.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, 13, 0x10000000 | (nRequestedPeers & 0xFFFE) | 1, 0, null);
                        break;
                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                    default:
                        SetDone(nPendingIndex, nDevicesIndex); // None
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any reply to an open cell closes it; both branches call SetDone.
        /// </summary>
        public void WriteRequestedPeers_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
                switch (cDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.NivelSWISS_D:
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    SetDone(nPendingIndex, nDevicesIndex);
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }

        /// <summary>
        /// The device list comes from WelroNiaSampler.aDevices(cDevice), not from the caller. If that list is
        /// empty, the method returns true without sending anything.
        /// </summary>
        public bool WriteRequestedPeers(WelroNiaDevice cDevice, int nRequestedPeers, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            long nCycleExecStarted, nTotalExecStarted;

            List<WelroNiaDevice> aDevices = WelroNiaSampler.aDevices(cDevice);

            if (aDevices.Count > 0)
                aDevices[0].cPort.ClearQueues();
            else
                return true;

            // One row. Returns false if a device of a supported type has not replied when the
            // total span passes.
            OpenPendingList(1, aDevices.Count);

            nTotalExecStarted = WelroNiaTimer.DateTimeNow();

            for (; ; )
            {
                if (PendingListDone()) break;

                if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecStarted))
                {
                    ClosePendingList();
                    return false;
                }

                WriteRequestedPeers_Command(0, aDevices, nRequestedPeers, WriteRequestedPeers_Response);

                nCycleExecStarted = WelroNiaTimer.DateTimeNow();


                for (; ; )
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecStarted)) break;

                    if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort)) return true;

                    if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                        SendPaddingCommands(aDevices[0]);

                    Thread.Sleep(nSleepValue); // 2ms for WelroNia cycle slice.
                }
            }
            return true;
        }

        //
        // RestoreGroupFromEEPROM ------------------------------------------------------------------
        //

        public void RestoreGroupFromEEPROM_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            // Sends opcode 15 with data 0 only for row 0. For any other row, and for types outside
            // the list such as NivelSWISS_D, the cell is marked done without a request.
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                switch (cDevice.cSensorsEntry.eType)
                {
                case WelroNiaDeviceType.BlueMETER:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                case WelroNiaDeviceType.BlueTC:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                case WelroNiaDeviceType.BlueLEVEL:
                case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
                case WelroNiaDeviceType.BlueCLINO:
                case WelroNiaDeviceType.BlueMETER_SIGMA:
                    // Inside this branch the boolean argument nPendingIndex == 0 passed to
                    // SendCommand is always true.
                    if (nPendingIndex == 0)
                    {
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0, 15, 0, 0, null);
                    }
                    else
                        SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                default:
                    SetDone(nPendingIndex, nDevicesIndex); // None
                    break;
                }
            }
        }
    }
}
