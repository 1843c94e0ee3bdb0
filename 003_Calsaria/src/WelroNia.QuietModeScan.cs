/*
 * Discovers the devices on one port and turns them into the list of items that callers work with.
 * _ScanDevicesAtPort_WelroNiaExtFrame drives the flow: unless a 9600-baud scan already has a
 * target, it clears quiet mode on the broadcast address and calls
 * ReadQuietModeSerialNrAndRS485Address over and over, taking one device per call. It then gives
 * new RS-485 addresses to devices whose addresses collide, and reads each device's code, serial
 * number, status and entries. ReadQuietModeSerialNrAndRS485Address is a state machine. Its state,
 * response window and pass count live in the caller and are passed by ref, so the window reached
 * while finding one device is where the search for the next device starts. Each supported device
 * type becomes one or more list items, and its derived axes, ports and sensor entries follow it
 * directly.
 */
using System;
using System.Collections.Generic;

namespace Calsaria
{
    public partial class WelroNia : IFWelroNia
    {
        #region ListDevicesProgram

        /// <summary>
        /// Runs one listing with the stored ListDevicesProgram settings by handing all nine of them
        /// to _ListDevices in a single call. fListDevicesProgram_Pending is not read here, so the
        /// caller decides whether a listing is due.
        /// </summary>
        void _ListDevicesProgram()
        {
            _ListDevices(aListDevicesProgram_InterfaceDeviceNames, fListDevicesProgram_ListAll, nListDevicesProgram_SearchLevel, nListDevicesProgram_SearchMinAddress, nListDevicesProgram_SearchMaxAddress, fListDevicesProgram_SkipCommonAddressCheck, nListDevicesProgram_ExtraRoundtripTimespan, fListDevicesProgram_DisableAddressResolution, fListDevicesProgram_ExtendedFormat);
            // The flag is cleared only after _ListDevices returns normally. If that call throws,
            // the flag stays true.
            fListDevicesProgram_Pending = false;
        }
        #endregion

        // Quiet Mode Scanner Start
        private WelroNiaDevice ReadQuietModeSerialNrAndRS485Address(WelroNiaPort cPort, ref WelroNiaQuietModeState eQuietModeState, ref WelroNiaQuietModeWindow eQuietModeWindow, ref int nQuietModePasses)
        {
            // Loops until a return is reached. Every state either sets the next state and breaks
            // out of the switch, or returns. The caller's ref variables keep the state, window and
            // pass count between calls, so a fresh discovery must begin with the state at Init.
            while (true)
            {
                switch (eQuietModeState)
                {
                    // Init starts at the widest window, Respond_Always, with no passes counted,
                    // and goes straight to a read.
                    case WelroNiaQuietModeState.Init:
                        eQuietModeWindow = WelroNiaQuietModeWindow.Respond_Always;
                        nQuietModePasses = 0;
                        eQuietModeState = WelroNiaQuietModeState.ReadQuietMode;
                        break;

                    case WelroNiaQuietModeState.ReadQuietMode:
                        // Each read uses a new probe at broadcast address 0xFF, sub-address 1,
                        // with its type set to None. If the type is still None after the sampler
                        // fills the probe, the answer held no device.
                        WelroNiaDevice cDevice = new WelroNiaDevice(null, WelroNiaDeviceType.None, cPort, 0xFF, 1);
                        cDevice.cSensorsEntry.eType = WelroNiaDeviceType.None;
                        // The congestion count is zeroed before every read because it is only
                        // checked after a failed read, where it decides between collision and
                        // silence.
                        cPort.nCongestionCharCount = 0;
                        WelroNiaSampler cSampler = new WelroNiaSampler(this);
                        // The window enum is passed as an int, so the order and values of
                        // WelroNiaQuietModeWindow must match what the sampler sends.
                        Boolean fQuietMode = cSampler.ReadQuietModeSerialNrAndRS485Address(WelroNiaSampler.aDevices(cDevice), (int)eQuietModeWindow, cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1);
                        // A successful read zeroes the pass count and leaves the state at
                        // ReadQuietMode with the current window. The next call therefore reads
                        // again at the window that produced this device.
                        if (fQuietMode)
                        {
                            nQuietModePasses = 0;
                            eQuietModeState = WelroNiaQuietModeState.ReadQuietMode;
                            if (cDevice.cSensorsEntry.eType != WelroNiaDeviceType.None)
                            {
                                // The device that answered is confirmed with a second command
                                // addressed by its serial number, and it is returned only if that
                                // command succeeds. Otherwise null is returned, which ends the
                                // caller's discovery loop even though a device did answer.
                                if (cSampler.SetQuietModeSerialNrAndReadRS485Address(WelroNiaSampler.aDevices(cDevice), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1))
                                {
                                    return cDevice;
                                }
                                else
                                {
                                    return default(WelroNiaDevice);
                                }
                            }
                            else
                            {
                                // A successful read that left the type at None also returns null,
                                // and the caller treats that as the end of discovery.
                                return default(WelroNiaDevice);
                            }
                        }
                        else
                        {
                            // More than 5 congestion characters, for example 6, counts as several
                            // devices answering at once and leads to MultipleResponse. A count of
                            // 0 to 5 counts as no answer and leads to NoResponse. In both cases
                            // the pass count is raised first, so it is at least 1 when the next
                            // state runs.
                            if (cPort.nCongestionCharCount > 5)
                            {
                                nQuietModePasses++;
                                eQuietModeState = WelroNiaQuietModeState.MultipleResponse;
                            }
                            else
                            {
                                nQuietModePasses++;
                                eQuietModeState = WelroNiaQuietModeState.NoResponse;
                            }
                        }
                        break;

                    // MultipleResponse narrows the window by one step after each collision:
                    // Respond_Always to 1of2, then 1of4, and so on down to 1of128. The >= 1 test
                    // always holds here, and each step zeroes the count. The new window is passed
                    // to the sampler as an int on the next read.
                    case WelroNiaQuietModeState.MultipleResponse:
                        switch (eQuietModeWindow)
                        {
                            case WelroNiaQuietModeWindow.Respond_Always:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of2;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of2:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of4;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of4:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of8;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of8:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of16;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of16:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of32;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of32:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of64;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of64:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of128;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of128:
                                // At the narrowest window the count is not reset, so it grows by
                                // one with each collision in a row. Entering 1of128 sets it to 0,
                                // and the 129th consecutive collision makes it 129, which is over
                                // 128 and returns null. A silent read in between widens the window
                                // back to 1of64 and restarts the count.
                                if (nQuietModePasses > 128)
                                {
                                    return default(WelroNiaDevice);
                                }
                                break;
                        }
                        // Whether or not the window changed, the machine goes back to
                        // ReadQuietMode and tries again.
                        eQuietModeState = WelroNiaQuietModeState.ReadQuietMode;
                        break;


                    // NoResponse widens the window by one step after each silent read, from 1of128
                    // back through 1of64 and so on to Respond_Always, and zeroes the count at each
                    // step.
                    case WelroNiaQuietModeState.NoResponse:
                        switch (eQuietModeWindow)
                        {
                            case WelroNiaQuietModeWindow.Respond_1of128:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of64;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of64:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of32;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of32:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of16;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of16:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of8;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of8:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of4;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of4:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_1of2;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_1of2:
                                if (nQuietModePasses >= 1)
                                {
                                    eQuietModeWindow = WelroNiaQuietModeWindow.Respond_Always;
                                    nQuietModePasses = 0;
                                }
                                break;

                            case WelroNiaQuietModeWindow.Respond_Always:
                                // Silence ends discovery only at Respond_Always, and only on the
                                // second silent read in a row. Arriving from 1of2 sets the count
                                // to 0; the next silent read makes it 1 and retries; the one after
                                // makes it 2 and returns null. The same applies straight after
                                // Init, so two silent reads with nothing found end the scan. A
                                // collision at this window narrows it again and zeroes the count.
                                if (nQuietModePasses >= 2)
                                {
                                    return default(WelroNiaDevice);
                                }
                                break;
                        }
                        eQuietModeState = WelroNiaQuietModeState.ReadQuietMode;
                        break;
                }
            }
        }
        // Quiet Mode Scanner Stop

        private List<WelroNiaDevice> _ScanDevicesAtPort_WelroNiaExtFrame(WelroNiaPort cPort, WelroNiaMsgType eMsgType, WelroNiaDevice cLightDevice, Boolean fDisableAddressResolution, long nListTag)
        {
            // The quiet-mode state, window and pass count are kept here so that the repeated calls
            // below share them.
            WelroNiaQuietModeState eQuietModeState = WelroNiaQuietModeState.Init;
            WelroNiaQuietModeWindow eQuietModeWindow = WelroNiaQuietModeWindow.Respond_Always;
            int nQuietModePasses = 0;

            // aList is the result. Each parent item in it is followed by its derived items.
            List<WelroNiaDevice> aList = new List<WelroNiaDevice>();
            WelroNiaDevice cDevice;
            WelroNiaDevice cQuietModeDevice;
            WelroNiaDevice cSubDevice;
            int nSensors, nSensorsEntry;

            // aScanList holds the devices whose details are still to be read. These are a supplied
            // device, a Bluetooth broadcast probe, or devices found by quiet-mode discovery.
            List<WelroNiaDevice> aScanList = new List<WelroNiaDevice>();


            // A closed port yields an empty list, never null.
            if (!cPort.IsOpen())
            {
                return aList;
            }

            // The message type is assigned to the port before any sampler command below is sent.
            cPort.AssignMsgType(eMsgType);

            // When no device is supplied, only a 9600 Bluetooth scan gets a starting entry. For
            // every other message type aScanList stays empty here, and discovery fills it.
            if (cLightDevice == null)
            {
                switch (eMsgType)
                {
                    case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth:
                        // When scanning a device via Bluetooth, then restrict that the result list can contain one discovered device at maximum
                        // This assures that the scanning of a device completes much faster
                        cDevice = new WelroNiaDevice(null, WelroNiaDeviceType.None, cPort, 0xFF, 1);
                        cDevice.cSensorsEntry.nRS485Address = 0xFF;
                        aScanList.Add(cDevice);
                        break;
                }
            }
            else
            {
                // A supplied device goes into aScanList as given, with no discovery of its own.
                aScanList.Add(cLightDevice);
            }

            // This one sampler serves every command in the rest of the method.
            WelroNiaSampler cSampler = new WelroNiaSampler(this);

            // Devices which are running with factory baudrate of 9600:
            // RS-485 Address always factory default (QuietMode RS-485 Address 255)
            if (!(aScanList.Count > 0 &&
                  (eMsgType == WelroNiaMsgType.WelroNiaExtFrame_9600 || eMsgType == WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth)))
            {
                // Ask for all devices
                cDevice = new WelroNiaDevice(null, WelroNiaDeviceType.None, cPort, 0xFF, 1);

                // Ensure that no device is in QuietMode mode
                cSampler.ClearQuietMode(WelroNiaSampler.aDevices(cDevice), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1);
                // Discovery is skipped only when aScanList already has an entry and the message
                // type is one of the two 9600 types. A supplied device on any other message type
                // is therefore scanned together with whatever discovery finds, and a plain 9600
                // scan with no device supplied still runs discovery. Setting Init makes the first
                // call reset the window to Respond_Always and the count to 0.
                eQuietModeState = WelroNiaQuietModeState.Init;
                while (true)
                {
                    // Each call returns one confirmed device or null. Found devices are appended
                    // after any entry already present, and the first null ends discovery.
                    cDevice = ReadQuietModeSerialNrAndRS485Address(cPort, ref eQuietModeState, ref eQuietModeWindow, ref nQuietModePasses);
                    if (cDevice != null)
                    {
                        aScanList.Add(cDevice);
                    }
                    else
                    {
                        break;
                    }
                }

                // Determine if there are RS-485 ConflictingAddress(%) is equal 100% between the devices
                // and which cannot be resolved
                foreach (WelroNiaDevice oDevice in aScanList)
                {
                    cDevice = oDevice;
                    // A device whose address collides with another in aScanList gets at most 23
                    // tries, with nIndex running from 1 to 23. Each try picks the next free
                    // address, writes it, and reads it back. When the tries run out, the loop ends
                    // and the scan continues with the next device.
                    if (ConflictingRS485AddressOfDeviceInDevices(cDevice, aScanList))
                    {
                        for (int nIndex = 1; nIndex < 24; nIndex++)
                        {
                            AssignNextFreeRS485AddressToDeviceInDevices(cDevice, aScanList);
                            // The write uses the full one-message roundtrip for both timeouts,
                            // while the reads here pass one less for the second timeout.
                            cSampler.WriteDeviceAddress(WelroNiaSampler.aDevices(cDevice), 0xFF, cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime());
                            // A separate device, built from the serial number, type, newly
                            // assigned address and sub-address, receives the read-back. This lets
                            // the check below compare the address the device reports with the
                            // address assigned to cDevice.
                            cQuietModeDevice = new WelroNiaDevice(cDevice.cSensorsEntry.cSerialNr, cDevice.cSensorsEntry.eType, cPort, cDevice.cSensorsEntry.nRS485Address, cDevice.cSensorsEntry.nSubAddress);
                            // Any exception during the read-back is caught and discarded. The try
                            // then counts as failed, and the loop moves on to the next free
                            // address.
                            try
                            {
                                if (cSampler.SetQuietModeSerialNrAndReadRS485Address(WelroNiaSampler.aDevices(cQuietModeDevice), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1))
                                {
                                    // Confirmation needs both a successful read and a matching
                                    // address. A read that succeeds but reports a different
                                    // address leads to another try.
                                    if (cQuietModeDevice.cSensorsEntry.nRS485Address == cDevice.cSensorsEntry.nRS485Address)
                                    {
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                            }

                        }
                    }
                }
            }

            // Find WelroNiaDeviceTypes for the devices which were found with QuietMode command, ignore the other types of devices
            foreach (WelroNiaDevice oDevice in aScanList)
            {
                cDevice = oDevice;

                Boolean fSuccess = false;
                // ReadDeviceCode is tried at most 4 times, with nRetry running from 1 to 4. The
                // type is reset to None before each try, so a failed try leaves no type behind.
                int nRetry = 1;
                do
                {
                    cDevice.cSensorsEntry.eType = WelroNiaDeviceType.None;
                    // Each try uses the one-message roundtrip and one less, the same timeouts as
                    // the discovery reads.
                    fSuccess = cSampler.ReadDeviceCode(WelroNiaSampler.aDevices(cDevice), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1);
                    if (fSuccess)
                    {
                        break;
                    }
                    nRetry++;
                } while (nRetry<5);

                if (fSuccess)
                {
                    // Only these 8 types go further. A device of any other type, or one whose code
                    // could not be read, is left out of the result.
                    if (cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueCLINO ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.NivelSWISS_D ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER_SIGMA ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL_2D_AxisX ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisX ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER ||
                        cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueTC)
                    {
                        // Serial number and address are read with the four-message roundtrip and
                        // the command execution time. If this read fails, the device is left out.
                        if (cSampler.ReadSerialNrAndRS485Address(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                        {
                            long nForceAnswerTime;
                            // For BlueMETER, BlueMETER_SIGMA and BlueTC the status update waits 14
                            // times the command execution time; for the others it waits that time
                            // once. For example, a command execution time of 20 gives 280 against
                            // 20, and the second timeout passed is one less, 279 or 19.
                            if (cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER ||
                                cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER_SIGMA)
                            {
                                nForceAnswerTime = 14 * cPort.CommandExecutionTime();
                            }
                            else if (cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueTC)
                            {
                                nForceAnswerTime = 14 * cPort.CommandExecutionTime();
                            }
                            else
                            {
                                nForceAnswerTime = cPort.CommandExecutionTime();
                            }

                            // A failed status update also leaves the device out.
                            // fDisableAddressResolution is passed through unchanged.
                            if (cSampler.UpdateWiredDeviceStatus(WelroNiaSampler.aDevices(cDevice), fDisableAddressResolution, nForceAnswerTime, nForceAnswerTime - 1))
                            {
                                // Each case adds its own item before any derived items, so a
                                // parent always comes before its children in aList.
                                switch (cDevice.cSensorsEntry.eType)
                                {
                                    case WelroNiaDeviceType.BlueMETER_SIGMA:
                                        // nGroupID is copied from nGroupHandling_GroupID only when
                                        // ReadGroupID succeeds. Otherwise it keeps its earlier
                                        // value, and the device is still added.
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }

                                        // The SIGMA's mode and entries are cleared before its 7
                                        // fixed sub-items (Single, Differential1, Differential2
                                        // and PortA to PortD) are created from this entry. Unlike
                                        // BlueMETER, none of these sub-items is given a mode or
                                        // entry numbers here.
                                        cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
                                        cDevice.cSensorsEntry.nEntry1 = 0;
                                        cDevice.cSensorsEntry.nEntry2 = 0;
                                        aList.Add(cDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_Single);
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_Differential1);
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_Differential2);
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_PortA);
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_PortB);
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_PortC);
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_SIGMA_PortD);
                                        aList.Add(cSubDevice);

                                        if (cSampler.ReadEntryBits(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            // Only entry numbers 1 to 63 are checked, and index 0
                                            // is never read. The array must hold at least 64
                                            // flags, or index 63 throws.
                                            if (cDevice.fReadEntryBits != null)
                                            {
                                                for (nSensorsEntry = 1; nSensorsEntry < 64; nSensorsEntry++)
                                                {
                                                    if (cDevice.fReadEntryBits[nSensorsEntry])
                                                    {
                                                        // Each set flag triggers one ReadSensorsEntry. A
                                                        // failed read, a null entry or an invalid entry is
                                                        // skipped without stopping the loop.
                                                        if (cSampler.ReadSensorsEntry(WelroNiaSampler.aDevices(cDevice), nSensorsEntry, cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                                        {
                                                            if (cDevice.cReadSensorsEntry != null)
                                                            {
                                                                // The sub-item is built from the parent, the entry
                                                                // number and cReadSensorsEntry as the read just made
                                                                // left it.
                                                                cSubDevice = new WelroNiaDevice(cPort, cDevice, nSensorsEntry, cDevice.cReadSensorsEntry);
                                                                if (cSubDevice.cSensorsEntry.IsValid())
                                                                {
                                                                    aList.Add(cSubDevice);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case WelroNiaDeviceType.BlueMETER:
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }

                                        // The measurement mode read here decides, in the four
                                        // switches below, which sub-items get a mode and entry
                                        // numbers.
                                        if (cSampler.ReadMessMode(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                        }

                                        // The meter is added first, followed by four sub-items:
                                        // Single, Differential, PortA and PortB. Single keeps the
                                        // mode and both entries for BlueMETER_A or BlueMETER_B,
                                        // and Differential keeps them for BlueMETER_AmB. Every
                                        // other combination gets None and 0.
                                        aList.Add(cDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_Single);
                                        switch (cDevice.cSensorsEntry.eMessMode)
                                        {
                                            case WelroNiaMessMode.BlueMETER_A:
                                            case WelroNiaMessMode.BlueMETER_B:
                                                cSubDevice.cSensorsEntry.eMessMode = cDevice.cSensorsEntry.eMessMode;
                                                cSubDevice.cSensorsEntry.nEntry1 = cDevice.cSensorsEntry.nEntry1;
                                                cSubDevice.cSensorsEntry.nEntry2 = cDevice.cSensorsEntry.nEntry2;
                                                break;
                                            default:
                                                cSubDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
                                                cSubDevice.cSensorsEntry.nEntry1 = 0;
                                                cSubDevice.cSensorsEntry.nEntry2 = 0;
                                                break;
                                        }
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_Differential);
                                        switch (cDevice.cSensorsEntry.eMessMode)
                                        {
                                            case WelroNiaMessMode.BlueMETER_AmB:
                                                cSubDevice.cSensorsEntry.eMessMode = cDevice.cSensorsEntry.eMessMode;
                                                cSubDevice.cSensorsEntry.nEntry1 = cDevice.cSensorsEntry.nEntry1;
                                                cSubDevice.cSensorsEntry.nEntry2 = cDevice.cSensorsEntry.nEntry2;
                                                break;
                                            default:
                                                cSubDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
                                                cSubDevice.cSensorsEntry.nEntry1 = 0;
                                                cSubDevice.cSensorsEntry.nEntry2 = 0;
                                                break;
                                        }
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_PortA);
                                        switch (cDevice.cSensorsEntry.eMessMode)
                                        {
                                            // For BlueMETER_A_B with entries 3 and 5, PortA ends
                                            // with nEntry1 = 3 and nEntry2 = 0.
                                            case WelroNiaMessMode.BlueMETER_A_B:
                                                cSubDevice.cSensorsEntry.eMessMode = cDevice.cSensorsEntry.eMessMode;
                                                cSubDevice.cSensorsEntry.nEntry1 = cDevice.cSensorsEntry.nEntry1;
                                                cSubDevice.cSensorsEntry.nEntry2 = 0;
                                                break;
                                            default:
                                                cSubDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
                                                cSubDevice.cSensorsEntry.nEntry1 = 0;
                                                cSubDevice.cSensorsEntry.nEntry2 = 0;
                                                break;
                                        }
                                        aList.Add(cSubDevice);
                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueMETER_PortB);
                                        switch (cDevice.cSensorsEntry.eMessMode)
                                        {
                                            case WelroNiaMessMode.BlueMETER_A_B:
                                                cSubDevice.cSensorsEntry.eMessMode = cDevice.cSensorsEntry.eMessMode;
                                                // PortB takes the meter's second entry as its first,
                                                // so with entries 3 and 5 its nEntry1 is 5. The
                                                // matching below therefore fills PortB's cSource1Nr,
                                                // not cSource2Nr.
                                                cSubDevice.cSensorsEntry.nEntry1 = cDevice.cSensorsEntry.nEntry2;
                                                cSubDevice.cSensorsEntry.nEntry2 = 0;
                                                break;
                                            default:
                                                cSubDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
                                                cSubDevice.cSensorsEntry.nEntry1 = 0;
                                                cSubDevice.cSensorsEntry.nEntry2 = 0;
                                                break;
                                        }
                                        aList.Add(cSubDevice);

                                        // The meter's own mode and entries are cleared only after
                                        // all four sub-items have copied what they need, and
                                        // before any sensor is read. Because the matching below
                                        // skips a 0 entry, the meter item itself never receives a
                                        // source serial number.
                                        cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
                                        cDevice.cSensorsEntry.nEntry1 = 0;
                                        cDevice.cSensorsEntry.nEntry2 = 0;

                                        // Sensor entries are read as for the SIGMA, with one extra
                                        // step that links each valid sensor to the sub-items using
                                        // it.
                                        if (cSampler.ReadEntryBits(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            if (cDevice.fReadEntryBits != null)
                                            {
                                                for (nSensorsEntry = 1; nSensorsEntry < 64; nSensorsEntry++)
                                                {
                                                    if (cDevice.fReadEntryBits[nSensorsEntry])
                                                    {
                                                        if (cSampler.ReadSensorsEntry(WelroNiaSampler.aDevices(cDevice), nSensorsEntry, cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                                        {
                                                            if (cDevice.cReadSensorsEntry != null)
                                                            {
                                                                cSubDevice = new WelroNiaDevice(cPort, cDevice, nSensorsEntry, cDevice.cReadSensorsEntry);
                                                                if (cSubDevice.cSensorsEntry.IsValid())
                                                                {
                                                                    // Each valid sensor fills cSource1Nr or cSource2Nr
                                                                    // on every item of this meter, from the meter itself
                                                                    // on, whose entry number matches; items of meters
                                                                    // scanned earlier keep their own sources. The sensor
                                                                    // is added only after this loop, so it is never
                                                                    // matched against itself.
                                                                    for (nSensors = aList.IndexOf(cDevice); nSensors < aList.Count; nSensors++)
                                                                    {
                                                                        // A 0 entry means none, so items with no entry never
                                                                        // receive a source. For example, in mode A_B with
                                                                        // entries 3 and 5, a valid sensor with nEntry 3 sets
                                                                        // PortA's cSource1Nr, and one with nEntry 5 sets
                                                                        // PortB's cSource1Nr. In mode AmB with the same
                                                                        // entries, sensor 3 sets the Differential item's
                                                                        // cSource1Nr and sensor 5 sets its cSource2Nr.
                                                                        if (aList[nSensors].cSensorsEntry.nEntry1 > 0)
                                                                        {
                                                                            if (aList[nSensors].cSensorsEntry.nEntry1 == cSubDevice.cSensorsEntry.nEntry)
                                                                            {
                                                                                aList[nSensors].cSensorsEntry.cSource1Nr = cSubDevice.cSensorsEntry.cSerialNr;
                                                                            }
                                                                        }
                                                                        if (aList[nSensors].cSensorsEntry.nEntry2 > 0)
                                                                        {
                                                                            if (aList[nSensors].cSensorsEntry.nEntry2 == cSubDevice.cSensorsEntry.nEntry)
                                                                            {
                                                                                aList[nSensors].cSensorsEntry.cSource2Nr = cSubDevice.cSensorsEntry.cSerialNr;
                                                                            }
                                                                        }
                                                                    }

                                                                    aList.Add(cSubDevice);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case WelroNiaDeviceType.BlueTC:
                                        // BlueTC reads its group ID like the others but has no
                                        // fixed sub-items; only its valid sensor entries follow
                                        // it.
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }
                                        aList.Add(cDevice);

                                        if (cSampler.ReadEntryBits(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            if (cDevice.fReadEntryBits != null)
                                            {
                                                // This uses the same 1 to 63 range and the same skip
                                                // rules as the SIGMA loop, with no source linking.
                                                for (nSensorsEntry = 1; nSensorsEntry < 64; nSensorsEntry++)
                                                {
                                                    if (cDevice.fReadEntryBits[nSensorsEntry])
                                                    {
                                                        if (cSampler.ReadSensorsEntry(WelroNiaSampler.aDevices(cDevice), nSensorsEntry, cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                                        {
                                                            if (cDevice.cReadSensorsEntry != null)
                                                            {
                                                                cSubDevice = new WelroNiaDevice(cPort, cDevice, nSensorsEntry, cDevice.cReadSensorsEntry);
                                                                if (cSubDevice.cSensorsEntry.IsValid())
                                                                {
                                                                    aList.Add(cSubDevice);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case WelroNiaDeviceType.BlueLEVEL:
                                        // BlueLEVEL is added whether or not the group ID read
                                        // succeeds.
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }
                                        aList.Add(cDevice);
                                        break;

                                    case WelroNiaDeviceType.BlueCLINO:
                                        // BlueCLINO is handled the same way as BlueLEVEL: group ID
                                        // if readable, then one item.
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }
                                        aList.Add(cDevice);
                                        break;

                                    case WelroNiaDeviceType.NivelSWISS_D:
                                        // NivelSWISS_D is added with no group ID read and no
                                        // sub-items.
                                        aList.Add(cDevice);
                                        break;

                                    case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
                                        // The 2-D level becomes two items: the X axis holding the
                                        // group ID, and a Y axis item created from the same entry.
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }
                                        aList.Add(cDevice);

                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.BlueLEVEL_2D_AxisY);
                                        aList.Add(cSubDevice);
                                        break;

                                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                                        // The 3-D clino becomes three items in X, Y, Z order, with
                                        // Y and Z created from the X item's entry.
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime()))
                                        {
                                            cDevice.cSensorsEntry.nGroupID = cDevice.nGroupHandling_GroupID;
                                        }
                                        aList.Add(cDevice);

                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.calsariaCLINO_3D_AxisY);
                                        aList.Add(cSubDevice);

                                        cSubDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry, WelroNiaDeviceType.calsariaCLINO_3D_AxisZ);
                                        aList.Add(cSubDevice);
                                        break;

                                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
                                    case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
                                        break;
                                }
                            }
                        }
                    }
                }                // if (fSuccess)
            } // foreach (WelroNiaDevice oDevice in aScanList)

            // Devices that failed any required read are absent. The list may be empty but is never
            // null.
            return aList;
        }
    }
}
