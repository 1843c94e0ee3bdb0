/*
 * Runs request and reply exchanges that read or write group settings on a list of devices sharing
 * one port: a member bit mask, a group ID, and a member's 48-bit address and 24-bit serial number,
 * plus ReadRawCalibFrequency1, an acknowledged request sent to a different set of device types.
 * Each exchange pairs a command method with a response callback. The command packs a request word
 * for one pending slot of one device. The callback takes the device back from cResponseData,
 * stores any value from the reply and marks the slot done. A driver method opens a pending list
 * with one or three slots per device and may first clear the fields it will fill. It then repeats
 * passes of sending to open slots and polling the first device's port until every slot is done or
 * the total time has passed. The slot index a driver passes ties each command to its callback:
 * ReadMember and WriteMember use slot 0 for the high address half, slot 1 for the low half and
 * slot 2 for the serial number.
 */
using System.Collections.Generic;
using System.Threading;

namespace Calsaria
{
    internal partial class WelroNiaSampler
    {
        /// <summary>
        /// Reply handler for the group-restore request, registered by RestoreGroupFromEEPROM for
        /// slot 0 of each device. It stores the member mask on the device held in cResponseData for
        /// that slot and then marks the slot done, which the driver's completion checks pick up.
        /// </summary>
        public void RestoreGroupFromEEPROM_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            // Replies for slots already marked done are ignored, so a duplicate answer to a
            // retried request has no effect.
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // The device is taken from cResponseData and not from the list, because the
                // response callback is given only indices.
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                // These ten group-capable types are the same ten listed by the group-ID and member
                // handlers in this file. A type handled there but missing here would have its
                // reply marked done without its mask being stored.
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
                        // Only the low 16 bits of the reply are kept as the member bit mask, one
                        // bit per group member.
                        cDevice.nGroupHandling_MemberBits = cWelroNiaMsg.nInputData & 65535;
                        // Example: a reply of 0x12345 stores 0x2345, which has bits 0, 2, 6, 8, 9
                        // and 13 set.
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    // Device types that have no group support are still marked done, so they
                    // cannot hold up the pending list until it times out.
                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true once every device has answered or needs nothing, and false if
        /// nTotalExecTimeSpan runs out first. An empty list returns true at once without touching
        /// any port.
        /// </summary>
        public bool RestoreGroupFromEEPROM(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            // nTotalTimeStart is set once and bounds all passes together. nExecTimeStart is set
            // again at the start of every pass and times only that pass's listening window.
            long nTotalTimeStart;
            long nExecTimeStart;

            // Stale bytes from earlier traffic are cleared so they cannot be matched to this
            // request. All devices are assumed to share the port of the first one.
            if (aDevices.Count > 0)
            {
            	aDevices[0].cPort.ClearQueues();            
            }
            else
            {
                // An empty list returns success before any pending list is opened, so this call
                // leaves no pending state behind.
                return true;
            }
            // One pending slot per device. Its index is 0, the slot the command loop below passes
            // for every device.
            OpenPendingList(1, aDevices.Count);
            for (i = 0; i < aDevices.Count; i++)
            {
                // Member bits are zeroed before the query. A device that never answers is left
                // with 0 when the method returns false.
                aDevices[i].nGroupHandling_MemberBits = 0;
            }
            // The total budget is started after the mask reset, so the reset loop does not use up
            // any of it.
            nTotalTimeStart = WelroNiaTimer.DateTimeNow();
            // Each outer pass sends again to every device still pending, then listens for up to
            // nCycleExecTimeSpan before the next pass. So nCycleExecTimeSpan sets the retry
            // interval.
            while (true)
            {
                // The total time limit is checked only between passes, so a run can overshoot it
                // by up to one cycle.
                if (PendingListDone())
                    return true;
                else
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalTimeStart))
                    {
                        // The list is closed only on timeout. On success the pending list stays
                        // open.
                        ClosePendingList();
                        // On false, devices that answered keep their mask. Since a valid reply can
                        // also be 0, a mask of 0 alone does not show whether a device answered.
                        return false;
                    }

                for (i = 0; i < aDevices.Count; i++)
                {
                    // Slot 0 is passed for every device, matching the single-slot list opened
                    // above. RestoreGroupFromEEPROM_Response is registered as the handler for the
                    // reply.
                    RestoreGroupFromEEPROM_Command(0, i, aDevices, RestoreGroupFromEEPROM_Response);
                }

                // The window is timed from after every request of this pass has been sent, so
                // sending time does not shorten the listening time.
                nExecTimeStart = WelroNiaTimer.DateTimeNow();
                while (true)
                {
                    // The cycle time is checked before each receive, so once it has run out no
                    // more replies are read in this pass. The queues are not cleared again between
                    // passes, so bytes still waiting remain for the next pass's receives.
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nExecTimeStart))
                    {
                        break;
                    }
                    else
                    {
                        // Returns true at once when the receive call reports completion, without
                        // waiting for the rest of the cycle.
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                            return true;
                        // Padding commands are sent only when the cycle time differs from the
                        // total time. When the two are equal there is a single pass, which needs
                        // no padding.
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                            SendPaddingCommands(aDevices[0]);
                    }
                    // A short sleep keeps the polling loop from spinning a CPU core while it waits
                    // for replies.
                    Thread.Sleep(nSleepValue);
                }
            }
        }










        /// <summary>
        /// Only the types listed below are sent a request. Every other type is marked done at once.
        /// </summary>
        public void ReadRawCalibFrequency1_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // Only six types get a request, a different set from the ten group-capable types
                // used by the other handlers in this file. Inside the sending branch the flag
                // argument (nPendingIndex == 0) is always true.
                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.ClinoPlus:

                        // The command is sent only from pending slot 0. On any other slot the
                        // device is marked done so the slot cannot hold up completion.
                        if (nPendingIndex == 0)
                            SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0), 5, 0, 0, null);
                        else
                            SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    // Unlisted types are completed on their first call without any request being
                    // sent to them.
                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Reply handler for the raw frequency request. Both branches end in SetDone, so any reply
        /// that reaches a still-open slot completes it, whatever the device type or reply content.
        /// </summary>
        public void ReadRawCalibFrequency1_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // The device is fetched only to choose the branch. None of its fields is written
                // here.
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

                switch (cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.ClinoPlus:
                        // The reply is only acknowledged and no value is stored from it. The raw
                        // value is left for code outside this method to read.
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the same send-and-retry loop as RestoreGroupFromEEPROM, with one pending slot per
        /// device and no fields reset beforehand.
        /// </summary>
        public bool ReadRawCalibFrequency1(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTotalTimeStart;
            long nExecTimeStart;

            if (aDevices.Count > 0)
            {
                aDevices[0].cPort.ClearQueues();           
            }
            else
            {
                return true;
            }
            // One slot per device. Since the reply handler writes no device field, there is
            // nothing to reset before the passes start.
            OpenPendingList(1, aDevices.Count);
            nTotalTimeStart = WelroNiaTimer.DateTimeNow();
            // Example of pass timing, in WelroNiaTimer units: with nCycleExecTimeSpan 100 and
            // nTotalExecTimeSpan 350, passes start near 0, 100, 200 and 300. If any slot is still
            // open, the run returns false near 400, after the fourth window closes.
            while (true)
            {
                // Completion is tested before the time limit, so a list that finished during the
                // last window still returns true even when the budget has just run out.
                if (PendingListDone())
                    return true;
                else
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalTimeStart))
                    {
                        ClosePendingList();
                        return false;
                    }

                for (i = 0; i < aDevices.Count; i++)
                {
                    ReadRawCalibFrequency1_Command(0, i, aDevices, ReadRawCalibFrequency1_Response);
                }

                nExecTimeStart = WelroNiaTimer.DateTimeNow();
                while (true)
                {
                    // When the window closes, control goes back to the outer loop, which checks
                    // completion and the total budget before sending again.
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nExecTimeStart))
                    {
                        break;
                    }
                    else
                    {
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                            return true;
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                            SendPaddingCommands(aDevices[0]);
                    }
                    // Each inner iteration does one receive call and at most one padding send, so
                    // nSleepValue sets how often these happen.
                    Thread.Sleep(nSleepValue);
                }
            }
        }





        /// <summary>
        /// The pending index is fixed at 0, so the read goes out once per cycle for each device
        /// that has not yet answered.
        /// </summary>
        public void ReadGroupID_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // Only the ten group-capable types are asked. The request word 0x10000000 carries
                // a value in its top nibble and no member or data bits.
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
                        // A call on a slot other than 0 sends nothing and marks that slot done.
                        // ReadGroupID passes only slot 0, so it never reaches that branch.
                        if (nPendingIndex == 0)
                            SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                                15, 0x10000000, 0, null);
                        else
                            SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Reply handler for the group-ID read. It stores the ID for group-capable types and marks
        /// the slot done for every type.
        /// </summary>
        public void ReadGroupID_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        // The full reply word becomes the group ID with no masking, unlike the 28
                        // bits that WriteGroupID_Command sends.
                        cDevice.nGroupHandling_GroupID = cWelroNiaMsg.nInputData;
                        // Example: a reply word of 0x81234567 is stored unchanged, sign bit
                        // included, while WriteGroupID_Command would send only its low 28 bits,
                        // 0x1234567.
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Drives ReadGroupID_Command and ReadGroupID_Response through the same pass loop as
        /// RestoreGroupFromEEPROM, with one pending slot per device.
        /// </summary>
        public bool ReadGroupID(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTotalTimeStart;
            long nExecTimeStart;

            if (aDevices.Count > 0)
            {
            	aDevices[0].cPort.ClearQueues();            
            }
            else
            {
                return true;
            }
            // One slot per device, matching the fixed slot 0 passed to ReadGroupID_Command below.
            OpenPendingList(1, aDevices.Count);
            for (i = 0; i < aDevices.Count; i++)
            {
                // Reset so that a device that did not reply within the total time keeps 0 and not
                // a stale ID from an earlier read.
                aDevices[i].nGroupHandling_GroupID = 0;
            }
            nTotalTimeStart = WelroNiaTimer.DateTimeNow();
            while (true)
            {
                if (PendingListDone())
                    return true;
                else
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalTimeStart))
                    {
                        ClosePendingList();
                        // On false, devices that answered keep the ID they read. A device left at
                        // 0 may either have not answered or have answered 0.
                        return false;
                    }

                for (i = 0; i < aDevices.Count; i++)
                {
                    ReadGroupID_Command(0, i, aDevices, ReadGroupID_Response);
                }

                nExecTimeStart = WelroNiaTimer.DateTimeNow();
                while (true)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nExecTimeStart))
                    {
                        break;
                    }
                    else
                    {
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                            return true;
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                            SendPaddingCommands(aDevices[0]);
                    }
                    Thread.Sleep(nSleepValue);
                }
            }
        }














        /// <summary>
        /// Requests the upper address half of the member slot selected by the low 4 bits of
        /// nGroupHandling_Member. Unlike the single-slot commands, it sends on any pending slot.
        /// ReadMember passes slot 0, so the flag argument (nPendingIndex == 0) is true here.
        /// </summary>
        public void ReadMember_BDADDR_High_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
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
                        // Example: member 2 gives 0x02000000 | 0x20000000 = 0x22000000. Member 18
                        // gives the same word, because only 4 bits of the member are kept.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                            15, ((cDevice.nGroupHandling_Member & 0x0f) << 24) | 0x20000000, 0, null);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Fills bits 24..47 of the device's address from the reply and marks its slot done. The
        /// low-half handler fills the remaining bits of the same field.
        /// </summary>
        public void ReadMember_BDADDR_High_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        // Splices the reply's low 24 bits into bits 24..47 of the 48-bit address
                        // and keeps bits 0..23, so the high and low halves may be answered in
                        // either order. Example: a reply of 0x123456 on an address of 0 gives
                        // 0x123456000000.
                        cDevice.nGroupHandling_BTADDR48 = (cDevice.nGroupHandling_BTADDR48 & 0xffffffL) | ((long)((cWelroNiaMsg.nInputData & 0xffffff)) << 24);
                        // Replies wider than 24 bits lose their upper byte here, so the stored
                        // address never goes above 48 bits after this update.
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }


        /// <summary>
        /// Same request as the high-half command but with 0x3 in the top nibble. ReadMember calls
        /// it on slot 1, so its flag argument (nPendingIndex == 0) is false.
        /// </summary>
        public void ReadMember_BDADDR_Low_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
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
                        // Example: member 2 gives 0x32000000. The data bits of the request are all
                        // 0.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                            15, ((cDevice.nGroupHandling_Member & 0x0f) << 24) | 0x30000000, 0, null);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Counterpart of ReadMember_BDADDR_High_Response for bits 0..23 of the same address field,
        /// reached through slot 1.
        /// </summary>
        public void ReadMember_BDADDR_Low_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        // Keeps bits 24..47 and replaces only bits 0..23 with the reply's low 24
                        // bits. With the high-half update this gives one 48-bit address, e.g.
                        // 0x123456000000 plus a reply of 0xABCDEF gives 0x123456ABCDEF.
                        cDevice.nGroupHandling_BTADDR48 = (cDevice.nGroupHandling_BTADDR48 & 0xffffff000000L) | ((long)(cWelroNiaMsg.nInputData & 0xffffff));
                        // The mask 0xffffff000000 keeps only bits 24..47, so any bits above 47
                        // that were in the field are cleared as well.
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }




        /// <summary>
        /// Requests the serial number of the selected member slot, with 0x4 in the top nibble.
        /// ReadMember calls it on slot 2, so its flag argument is false.
        /// </summary>
        public void ReadMember_SerialNr_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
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
                        // Example: member 2 gives 0x42000000, with all data bits 0.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                            15, ((cDevice.nGroupHandling_Member & 0x0f) << 24) | 0x40000000, 0, null);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }


        /// <summary>
        /// Reply handler for the serial read. It writes only nGroupHandling_SerialNr24 and does not
        /// depend on the address halves having been answered.
        /// </summary>
        public void ReadMember_SerialNr_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        // The serial number is 24 bits wide. The upper byte of the reply is
                        // dropped.
                        cDevice.nGroupHandling_SerialNr24 = cWelroNiaMsg.nInputData & 0xffffff;
                        // Example: a reply of 0x12ABCDEF is stored as 0xABCDEF.
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }



        /// <summary>
        /// Reads the address and serial number of the member slot that each device's
        /// nGroupHandling_Member selects.
        /// </summary>
        public bool ReadMember(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTotalTimeStart;
            long nExecTimeStart;

            // The run succeeds only when all three slots of every device are done. A slot is done
            // either because its reply came in or because the device type is unlisted and the
            // command marked it done at once.
            if (aDevices.Count > 0)
            {
            	aDevices[0].cPort.ClearQueues();            
            }
            else
            {
                return true;
            }
            // Three pending slots are used per device: 0 for the address high half, 1 for the low
            // half and 2 for the serial number. The three command calls below must use these same
            // indices.
            OpenPendingList(3, aDevices.Count);
            for (i = 0; i < aDevices.Count; i++)
            {
                // Cleared first so that both address halves can be OR-spliced into a known zero
                // value. After a timeout, any field that got no answer stays 0.
                aDevices[i].nGroupHandling_BTADDR48 = 0;
                // nGroupHandling_Member is not reset, because the three requests read it to select
                // which member slot to query.
                aDevices[i].nGroupHandling_SerialNr24 = 0;
            }
            nTotalTimeStart = WelroNiaTimer.DateTimeNow();
            while (true)
            {
                if (PendingListDone())
                    return true;
                else
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalTimeStart))
                    {
                        ClosePendingList();
                        // On false, each of the three fields may be filled or not on its own. For
                        // example, a device can be left with only the high half of its address
                        // set.
                        return false;
                    }

                // Each pass sends one device's requests in a fixed order, high half, low half,
                // then serial, before moving to the next device. A resend pass sends only the
                // requests whose slots are still open.
                for (i = 0; i < aDevices.Count; i++)
                {
                    ReadMember_BDADDR_High_Command(0, i, aDevices, ReadMember_BDADDR_High_Response);
                    ReadMember_BDADDR_Low_Command(1, i, aDevices, ReadMember_BDADDR_Low_Response);
                    ReadMember_SerialNr_Command(2, i, aDevices, ReadMember_SerialNr_Response);
                }

                nExecTimeStart = WelroNiaTimer.DateTimeNow();
                while (true)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nExecTimeStart))
                    {
                        break;
                    }
                    else
                    {
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                            return true;
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                            SendPaddingCommands(aDevices[0]);
                    }
                    Thread.Sleep(nSleepValue);
                }
            }
        }

        /// <summary>
        /// Writes the upper address half that the device's nGroupHandling_BTADDR48 holds into its
        /// nGroupHandling_Member slot.
        /// </summary>
        public void WriteMember_BDADDR_High_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // The address part is masked to 24 bits before it is ORed in, so it cannot
                // overwrite the top-nibble value or the member bits.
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
                        // The request word packs an opcode in the top nibble, the member slot in
                        // bits 24..27 and the upper 24 address bits in bits 0..23. Example: member
                        // 2 with address 0x123456ABCDEF sends 0x52123456. Only the member's low 4
                        // bits are used, so slots 16 and up wrap onto 0..15.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                            15, ((cDevice.nGroupHandling_Member & 0x0f) << 24) | ((int)(((cDevice.nGroupHandling_BTADDR48 >> 24) & 0xffffff))) | 0x50000000, 0, null);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Reply handler for the high-half write. Both branches end in SetDone, so the type switch
        /// does not change the outcome.
        /// </summary>
        public void WriteMember_BDADDR_High_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        SetDone(nPendingIndex, nDevicesIndex);
                        // The write needs only an acknowledgement. The reply content is not
                        // checked.
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }


        /// <summary>
        /// Writes bits 0..23 of nGroupHandling_BTADDR48 into the selected member slot. WriteMember
        /// calls it on slot 1.
        /// </summary>
        public void WriteMember_BDADDR_Low_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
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
                        // Same layout as the high-half write but with opcode 0x6 and address bits
                        // 0..23. Example: member 2 with address 0x123456ABCDEF sends 0x62ABCDEF.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                            15, ((cDevice.nGroupHandling_Member & 0x0f) << 24) | ((int)((cDevice.nGroupHandling_BTADDR48 & 0xffffff))) | 0x60000000, 0, null);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Reply handler for the low-half write. Like the high-half handler, it only marks its slot
        /// done.
        /// </summary>
        public void WriteMember_BDADDR_Low_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }




        /// <summary>
        /// Writes the 24-bit serial number into the selected member slot. WriteMember calls it on
        /// slot 2, after the two address halves of the same device in each pass.
        /// </summary>
        public void WriteMember_SerialNr_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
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
                        // Only 24 bits of the serial number fit beside the opcode and member slot.
                        // Example: member 2 with serial 0x00BEEF sends 0x7200BEEF, and higher
                        // serial bits are dropped.
                        SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                            15, ((cDevice.nGroupHandling_Member & 0x0f) << 24) | (cDevice.nGroupHandling_SerialNr24 & 0xffffff) | 0x70000000, 0, null);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Reply handler for the serial write. It marks the slot done for every device type.
        /// </summary>
        public void WriteMember_SerialNr_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes each device's stored address and serial number into its selected member slot,
        /// using three pending slots per device. On false, some writes may have been acknowledged
        /// and others not.
        /// </summary>
        public bool WriteMember(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan)
        {
            int i;
            long nTotalTimeStart;
            long nExecTimeStart;

            if (aDevices.Count > 0)
            {
            	aDevices[0].cPort.ClearQueues();            
            }
            else
            {
                return true;
            }
            // Three slots per device, matching the indices of the three write commands below. The
            // address and serial fields must already hold the values to write, because this method
            // does not fill them.
            OpenPendingList(3, aDevices.Count);
            nTotalTimeStart = WelroNiaTimer.DateTimeNow();
            while (true)
            {
                if (PendingListDone())
                    return true;
                else
                    if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalTimeStart))
                    {
                        ClosePendingList();
                        // False means at least one slot was still open when the budget ran out. It
                        // does not say which write or which device.
                        return false;
                    }

                for (i = 0; i < aDevices.Count; i++)
                {
                    WriteMember_BDADDR_High_Command(0, i, aDevices, WriteMember_BDADDR_High_Response);
                    WriteMember_BDADDR_Low_Command(1, i, aDevices, WriteMember_BDADDR_Low_Response);
                    WriteMember_SerialNr_Command(2, i, aDevices, WriteMember_SerialNr_Response);
                }

                nExecTimeStart = WelroNiaTimer.DateTimeNow();
                while (true)
                {
                    if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nExecTimeStart))
                    {
                        break;
                    }
                    else
                    {
                        if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
                            return true;
                        if (nCycleExecTimeSpan != nTotalExecTimeSpan)
                            SendPaddingCommands(aDevices[0]);
                    }
                    Thread.Sleep(nSleepValue);
                }
            }
        }










        /// <summary>
        /// Uses the same single-slot pattern as ReadGroupID_Command. Only pending slot 0 sends
        /// anything.
        /// </summary>
        public void WriteGroupID_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
        {
            WelroNiaDevice cDevice = aDevices[nDevicesIndex];

            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                // Only the low 28 bits of nGroupHandling_GroupID are sent. Bits 28..31 are
                // replaced by 0x8 in the top nibble.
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
                        // The unchecked cast turns the literal 0x80000000, which does not fit in
                        // int, into an int with only the sign bit set. Example: group ID
                        // 0x01234567 sends 0x81234567, and group ID 0xF1234567 sends the same
                        // word.
                        if (nPendingIndex == 0)
                            SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, (nPendingIndex == 0),
                                15, unchecked((int)0x80000000) | (cDevice.nGroupHandling_GroupID & 0x0fffffff), 0, null);
                        else
                            SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }

        /// <summary>
        /// Reply handler for the group-ID write. It stores nothing and marks the slot done for
        /// every device type.
        /// </summary>
        public void WriteGroupID_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
        {
            if (ToDo(nPendingIndex, nDevicesIndex))
            {
                WelroNiaDevice cDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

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
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;

                    default:
                        SetDone(nPendingIndex, nDevicesIndex);
                        break;
                }
            }
        }
    }
}
