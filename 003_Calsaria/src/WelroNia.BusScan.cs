using System.Collections.Generic;
//
namespace Calsaria
{
    /// <summary>
    /// Implementation of WelroNia protocol for communication with Calsaria WelroNia devices.
    /// </summary>
    /// <remarks>
    /// The idea is to use a class from here to implement:
    /// <list type="bullet">
    ///     <item>libary for other programs and libraries</item>
    ///     <item>C programm for Microcontroller to implement UART controller for usb converter or wifi converter</item>
    ///     <item>WelroNia test program</item>
    /// </list>
    /// What does it mean for my programming style? Keep a class very compact, just implementing the protocol.
    /// Avoid the use of non-standard libraries (e.g. standard is crypto and multithreading).
    /// On the other hand use at least two threads in larger applications.
    /// </remarks>
	public partial class WelroNia: IFWelroNia // WelroNia is NOT thread safe.
	{

// -------------------------------------------------------------------------------
// Method:  ConflictingRS485AddressOfDeviceInDevices
/// <summary>
/// Test if WelroNia.WelroNiaDevice has a conflicting RS485 address 
/// </summary>
/// <returns>True if conflicting found.</returns>
/// <param name="cDevice">WelroNia.WelroNiaDevice to be checked.</param>
/// <param name="aDevices">List of devices to check against.</param>
// -------------------------------------------------------------------------------
        bool  
            ConflictingRS485AddressOfDeviceInDevices(    WelroNiaDevice           cDevice
                                                  ,    List<WelroNiaDevice>     aDevices)
        {
            // Only addresses 1 to 254 count as valid; 0, 255 and anything outside that range are
            // reported as a conflict whatever the list holds.
            if (!(cDevice.cSensorsEntry.nRS485Address > 0))
            {   // Illegal value of RS485 address -> conflicting
                return true;
            }
            else if (!(cDevice.cSensorsEntry.nRS485Address < 255)) // Good RS485 address in this range ?
            {   // Illegal value of RS485 address -> conflicting
                return true;
            }
            else // Valid value of RS485 address -> not conflicting
            {
                foreach (WelroNiaDevice cOtherDevice in aDevices)
                {
                    // The device is compared by reference, so it may already be in aDevices
                    // without conflicting with itself. A copy holding the same address would still
                    // count as a conflict.
                    if (object.ReferenceEquals(cOtherDevice, cDevice))
                    {
                        continue;
                    }
                    if (cDevice.cSensorsEntry.nRS485Address == cOtherDevice.cSensorsEntry.nRS485Address) // Another device is conflicting?
                    {
                        return true;
                    }
                }

                return false;
            }
        }

// -------------------------------------------------------------------------------
// Method:  AssignNextFreeRS485AddressToDeviceInDevices
/// <summary>
/// Assign the next free RS485 address, starting at 100, to WelroNia.WelroNiaDevice
/// </summary>
/// <param name="cDevice">WelroNia.WelroNiaDevice.</param>
/// <param name="aDevices">List of devices to check against.</param>
// -------------------------------------------------------------------------------
        void  
            AssignNextFreeRS485AddressToDeviceInDevices(    WelroNiaDevice           cDevice
                                                        ,    List<WelroNiaDevice>     aDevices)
        {
            int nFreeRS485Address;

            // The search starts at 100 and goes up by one until no other device uses the number.
            // No upper limit is checked, so a crowded list can give a number above 254.
            nFreeRS485Address = 100; // nFreeRS485Address is assumed as free.

            while (true)
            {
                bool fAnotherDeviceHasNFreeRS485Address;

                fAnotherDeviceHasNFreeRS485Address = false;
                foreach (WelroNiaDevice cOtherDevice in aDevices)
                {
                    if (object.ReferenceEquals(cOtherDevice, cDevice))
                    {
                        continue;
                    }
                    // The loop does not stop at the first match, but one match is enough to reject
                    // this address.
                    if (nFreeRS485Address == cOtherDevice.cSensorsEntry.nRS485Address)
                    {   // RS485 address not free; another device is conflicting?
                        fAnotherDeviceHasNFreeRS485Address = true;
                    }
                } // foreach (WelroNiaDevice cOtherDevice in aDevices)

                if (fAnotherDeviceHasNFreeRS485Address == true)
                {   // nFreeRS485Address not free -> try next one
                    nFreeRS485Address++;
                }
                else // ( fAnotherDeviceHas_nFreeRS485Address == false)
                {   // nFreeRS485Address is free
                    cDevice.cSensorsEntry.nRS485Address = nFreeRS485Address; // Assign it to cDevice
                    break;
                }
            } // while
        }


// -------------------------------------------------------------------------------
// Method:  ScanDevicesAtPort
/// <summary>
/// Scan serial cPort for WelroNia devices, Port status in the beginning: open or closed.
///   Creates the respective instances of WelroNia.WelroNiaDevice.
///   Possible exceptions are passed through.
/// </summary>
/// <returns>List instance of WelroNia.WelroNiaDevice representing the WelroNia devices found by the scan.
/// Could be empty if no devices are found.
/// </returns>
/// <param name="cPort">Open serial port.</param>
// -------------------------------------------------------------------------------
        List<WelroNiaDevice> _ScanDevicesAtPort_WelroNia(    WelroNiaPort     cPort, 
                                                       WelroNiaMsgType   eMsgType, 
                                                       bool        fSkipCommonAddressCheck, 
                                                       bool        fDisableAddressResolution,
                                                       long          nListTag=0) // Make a list cause the devices on a port can identify themselves as interface devices as well.
        {
            List<WelroNiaDevice> aResult = new List<WelroNiaDevice>(); // Make a list cause the devices on a port can identify themselves as interface devices as well.
            WelroNiaDevice cProvidedDevice;
            WelroNiaDevice cAdditionalDevice;
            WelroNiaDevice cBusInterfaceDevice;
            int nAddress;
            bool fAddressHasBeenFound;
            int nFreeAddress;
            int nMultiDevicesAddress;
            int nCriticalDelay;

            if (!cPort.IsOpen())
            {   // Port could not be made ready to communicate. 
                // This might have happened due to some hardware problem or because the operating system blocks itself the port.
                // The app should recognise that there are 0 devices at the port.
                return aResult;
            }

            cPort.AssignMsgType(eMsgType);

            cBusInterfaceDevice = null; // No interface found until now.

            nCriticalDelay=9;
            //Scan

            /* Scan with 9600 */


			bool fCommonAddressChecked = fSkipCommonAddressCheck;
			// The common address 255 is checked up to twice before the scan. If both checks fail,
			// an empty list is returned and no address is scanned.
			if (fCommonAddressChecked==false)
			{ // At the beginning of connection the legacy state of the Bus is unknown and a bus arbitration with a first round is needed
                fCommonAddressChecked = LEGACY_CheckLegacyDevice(255, false, cPort);
			}
			if (fCommonAddressChecked==false)
			{ // Second try
				fCommonAddressChecked = LEGACY_CheckLegacyDevice(255, false, cPort);
			}
            if (fCommonAddressChecked==false)
            {   // Common address check failed, no scan.
                return aResult;
            }
            // Preparing scan arrays
            nAddress = 1;
            // Resets the state of addresses 1 to 254, so states left from an earlier scan on this
            // instance do not carry over.
            while (nAddress < 255)
            {
                eAddressScanState[nAddress] = WelroNiaAddressScanState.Free;
                eAddressChangeState[nAddress] = WelroNiaAddressChangeState.AddressHasNotBeenChangedYet;
                nAddress++;
            }

            // First scanning of whole address space
            nAddress = cPort.nSearchMinAddress;
            while (nAddress <= cPort.nSearchMaxAddress)
            {
                // Every state was just reset to Free, so each address in the search range is
                // checked once here.
                if (eAddressScanState[nAddress] == WelroNiaAddressScanState.Free)
                {
                    LEGACY_CheckLegacyDevice(nAddress,fDisableAddressResolution, cPort);
                }
                nAddress++;
            }

            // Fiding Singles in MoreThanOne adresses
            fAddressHasBeenFound = false;
            nAddress = cPort.nSearchMinAddress;
            while (nAddress <= cPort.nSearchMaxAddress)
            {
                if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceAssumed)
                {
                    fAddressHasBeenFound = true;
                    break;
                }
                if (eAddressScanState[nAddress] == WelroNiaAddressScanState.MultipleDevicesAssumed)
                {
                    fAddressHasBeenFound = true;
                    break;
                }
                nAddress++;
            }
            // Each pass validates at most one single-device address and splits at most one shared
            // address. The loop ends only when no address in the range is still in an assumed
            // state.
            while (true)
            {
                // several passed with validating and splitting
                fAddressHasBeenFound = true;
                nAddress = cPort.nSearchMinAddress;
                while (nAddress <= cPort.nSearchMaxAddress)
                {
                    if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceAssumed)
                    {
                        fAddressHasBeenFound = false;
                        break;
                    }
                    if (eAddressScanState[nAddress] == WelroNiaAddressScanState.MultipleDevicesAssumed)
                    {
                        fAddressHasBeenFound = false;
                        break;
                    }
                    nAddress++;
                }
                if (fAddressHasBeenFound==true)
                {
                    break;
                }
                // This inner loop runs at most once, because every path ends in a break. It
                // handles the first address still assumed to hold a single device.
                while (true)
                {
                    fAddressHasBeenFound = false;
                    nAddress = cPort.nSearchMinAddress;
                    while (nAddress <= cPort.nSearchMaxAddress)
                    {
                        if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceAssumed)
                        {
                            fAddressHasBeenFound = true;
                            break;
                        }
                        nAddress++;
                    }
                    if (fAddressHasBeenFound==false)
                    {
                        break;
                    }

                    LEGACY_ValidateLegacyDevice( nAddress, fDisableAddressResolution, cPort);
                    if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceValidated)
                    {
                        cProvidedDevice = new WelroNiaDevice(null, WelroNiaDeviceType.None,cPort,nAddress, 1);
                        new WelroNiaSampler(this).ReadDeviceCode(
                                                WelroNiaSampler.aDevices(cProvidedDevice),
                                                cPort.OneMessageLocalTime(),
                                                cPort.OneMessageLocalTime() );
                        
                        new WelroNiaSampler(this).ReadSerialNrAndRS485Address(
                                                WelroNiaSampler.aDevices(cProvidedDevice),
                                                cPort.OneMessageLocalTime()*4,
                                                cPort.OneMessageLocalTime()*4*3 );
                        // If some commands got no answer, the address goes back to assumed and
                        // will be tried again in a later pass.
                        if (!(cProvidedDevice.nSamplerCommandCount == cProvidedDevice.nSamplerResponseCount))
                        {   // Not validated!
                            eAddressScanState[nAddress] = WelroNiaAddressScanState.SingleDeviceAssumed;
                            // Because of this early break, the interface device is not created and
                            // the device is not added on this pass.
                            break;
                        }

                        // Create a single device of type bus interface if it does not exist
                        if (cBusInterfaceDevice == null)
                        {
                            switch (cPort.eDetectedInterfaceDeviceType)
                            {
                            case WelroNiaDeviceType.ResistorToRS485Adaptor:
                                cBusInterfaceDevice = new WelroNiaDevice (null, WelroNiaDeviceType.ResistorToRS485Adaptor, cPort, 0, 0);
                                cBusInterfaceDevice.cSensorsEntry.cSerialNr=WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr(
                                                                            cBusInterfaceDevice.cSensorsEntry.eType,
                                                                            _NextEnumerator(cPort));
                                cBusInterfaceDevice.cSensorsEntry.cRelaisNr=null;
                                cBusInterfaceDevice.cSensorsEntry.cParentNr=null;
                                aResult.Add(cBusInterfaceDevice);
                                break;
                            case WelroNiaDeviceType.BlueUSBAdaptor:
                            case WelroNiaDeviceType.BlueUSBAdaptor2:
                                // Both Bluetooth adaptor variants are listed as the single
                                // BlueUSBAdaptor type.
                                cBusInterfaceDevice = new WelroNiaDevice (null, WelroNiaDeviceType.BlueUSBAdaptor, cPort, 0, 0);
                                cBusInterfaceDevice.cSensorsEntry.cSerialNr=WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr(
                                                                            cBusInterfaceDevice.cSensorsEntry.eType,
                                                                            _NextEnumerator(cPort));
                                cBusInterfaceDevice.cSensorsEntry.cRelaisNr=null;
                                cBusInterfaceDevice.cSensorsEntry.cParentNr=null;
                                aResult.Add(cBusInterfaceDevice);
                                break;
                            case WelroNiaDeviceType.MiniTC:
                                cBusInterfaceDevice = new WelroNiaDevice (null, WelroNiaDeviceType.MiniTC, cPort, 0, 0);
                                cBusInterfaceDevice.cSensorsEntry.cSerialNr=WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr(
                                                                            cBusInterfaceDevice.cSensorsEntry.eType,
                                                                            _NextEnumerator(cPort));
                                cBusInterfaceDevice.cSensorsEntry.cRelaisNr=null;
                                cBusInterfaceDevice.cSensorsEntry.cParentNr=null;
                                aResult.Add(cBusInterfaceDevice);
                                break;
                            case WelroNiaDeviceType.MultiTC:
                                cBusInterfaceDevice = new WelroNiaDevice (null, WelroNiaDeviceType.MultiTC, cPort, 0, 0);
                                cBusInterfaceDevice.cSensorsEntry.cSerialNr=WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr(
                                                                            cBusInterfaceDevice.cSensorsEntry.eType,
                                                                            _NextEnumerator(cPort));
                                cBusInterfaceDevice.cSensorsEntry.cRelaisNr=null;
                                cBusInterfaceDevice.cSensorsEntry.cParentNr=null;
                                aResult.Add(cBusInterfaceDevice);
                                break;
                            case WelroNiaDeviceType.MiniTCFunk:
                                cBusInterfaceDevice = new WelroNiaDevice (null, WelroNiaDeviceType.MiniTCFunk, cPort, 0, 0);
                                cBusInterfaceDevice.cSensorsEntry.cSerialNr=WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr(
                                                                            cBusInterfaceDevice.cSensorsEntry.eType,
                                                                            _NextEnumerator(cPort));
                                cBusInterfaceDevice.cSensorsEntry.cRelaisNr=null;
                                cBusInterfaceDevice.cSensorsEntry.cParentNr=null;
                                aResult.Add(cBusInterfaceDevice);
                                break;
                            }
                        }
                        
                        if (cProvidedDevice.cSensorsEntry.IsValid())
                        {
                            // Change GuardTime value of Minilevel NT back to non legacy value
                            if (eAddressChangeState[cProvidedDevice.cSensorsEntry.nRS485Address] == WelroNiaAddressChangeState.AddressHasBeenChanged)
                            {
                                if (cProvidedDevice.cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
                                {
                                    new WelroNiaSampler(this).WriteMinilevelNTCommonEEPROM(
                                        WelroNiaSampler.aDevices(cProvidedDevice),
                                        cPort.OneMessageLocalTime(),
                                        cPort.OneMessageLocalTime());
                                }
                            }
                            // Insert Device in the list of Devices. Assign a parent. 
                            if (cBusInterfaceDevice!=null)
                            {
                                cProvidedDevice.cSensorsEntry.cParentNr = cBusInterfaceDevice.cSensorsEntry.cSerialNr; // Assign parent serial to child
                            }
                            aResult.Add(cProvidedDevice);
                            // Insert additional Devices if device is Zeromatic 2
                            switch (cProvidedDevice.cSensorsEntry.eType)
                            {
                            // One physical Zeromatic or Cube shows up as several list entries
                            // built from the same sensors entry, one for each axis, and each gets
                            // the same parent.
                            case WelroNiaDeviceType.Zeromatic21_AxisX:
                                cAdditionalDevice = new WelroNiaDevice (cPort, cProvidedDevice.cSensorsEntry, WelroNiaDeviceType.Zeromatic21_AxisY);
                                if (cBusInterfaceDevice!=null)
                                    {
                                        cAdditionalDevice.cSensorsEntry.cParentNr = cBusInterfaceDevice.cSensorsEntry.cSerialNr; // Assign parent serial to child
                                    }
                                    aResult.Add(cAdditionalDevice);
                                break;
                            case WelroNiaDeviceType.Zeromatic22_AxisX:
                                cAdditionalDevice = new WelroNiaDevice (cPort, cProvidedDevice.cSensorsEntry, WelroNiaDeviceType.Zeromatic22_AxisY);
                                if (cBusInterfaceDevice!=null)
                                    {
                                        cAdditionalDevice.cSensorsEntry.cParentNr = cBusInterfaceDevice.cSensorsEntry.cSerialNr; // Assign parent serial to child
                                    }
                                    aResult.Add(cAdditionalDevice);
                                break;
                            case WelroNiaDeviceType.Cube_AxisX:
                                cAdditionalDevice = new WelroNiaDevice (cPort, cProvidedDevice.cSensorsEntry, WelroNiaDeviceType.Cube_AxisY);
                                if (cBusInterfaceDevice!=null)
                                    {
                                        cAdditionalDevice.cSensorsEntry.cParentNr = cBusInterfaceDevice.cSensorsEntry.cSerialNr; // Assign parent serial to child
                                    }
                                    aResult.Add(cAdditionalDevice);
                                cAdditionalDevice = new WelroNiaDevice (cPort, cProvidedDevice.cSensorsEntry, WelroNiaDeviceType.Cube_AxisZ);
                                 if (cBusInterfaceDevice!=null)
                                    {
                                        cAdditionalDevice.cSensorsEntry.cParentNr = cBusInterfaceDevice.cSensorsEntry.cSerialNr; // Assign parent serial to child
                                    }
                                    aResult.Add(cAdditionalDevice);
                               break;
                            default: 
                                break;
                            }
                        }
                        else
                        {
                            // A device that answered every command but whose entry is not valid
                            // would give the same entry again: its address stays taken and the
                            // device is left out of the list.
                            eAddressScanState[nAddress] = WelroNiaAddressScanState.SingleDeviceValidated;
                        }
                    }
                    break;
                }
                // find multi addresses and split them
                nAddress = cPort.nSearchMinAddress;
                while (nAddress <= cPort.nSearchMaxAddress)
                {
                    if (eAddressScanState[nAddress] == WelroNiaAddressScanState.MultipleDevicesAssumed)
                    {
                        // Looks for the first free address other than the shared one. If none is
                        // found, the value ends at nSearchMaxAddress + 1 and is passed on
                        // unchanged.
                        nFreeAddress = cPort.nSearchMinAddress;
                        while (nFreeAddress <= cPort.nSearchMaxAddress)
                        {
                            if (nFreeAddress != nAddress)
                            {
                                if (eAddressScanState[nFreeAddress] == WelroNiaAddressScanState.Free)
                                {
                                    break;
                                }
                            }
                            nFreeAddress++;
                        }
                        // The second target must differ from both the shared address and the first
                        // target, so two free addresses are needed for a split.
                        nMultiDevicesAddress = cPort.nSearchMinAddress;
                        while (nMultiDevicesAddress <= cPort.nSearchMaxAddress)
                        {
                            if (nMultiDevicesAddress != nAddress)
                            {
                                if (nMultiDevicesAddress != nFreeAddress)
                                {
                                    if (eAddressScanState[nMultiDevicesAddress] == WelroNiaAddressScanState.Free)
                                    {
                                        break;
                                    }
                                }
                            }
                            nMultiDevicesAddress++;
                        }

                        // The split delay is kept between 6 and 17; once a step pushes it to 5 or
                        // to 18, it starts again at 9.
                        if ((nCriticalDelay < 6) || (nCriticalDelay >= 18))
                        {
                            nCriticalDelay = 9;
                        }
                        // The devices sharing nAddress are told to move to two addresses that were
                        // free in the scan table, using the current delay.
                        LEGACY_SplitLegacyDevice(nAddress, nFreeAddress,  nCriticalDelay, nMultiDevicesAddress, fDisableAddressResolution, cPort);
                        eAddressChangeState[nFreeAddress] = WelroNiaAddressChangeState.AddressHasBeenChanged;
                        eAddressChangeState[nMultiDevicesAddress] = WelroNiaAddressChangeState.AddressHasBeenChanged;

                        // test if succeeded and increase or decrease delay in consequece
                        LEGACY_CheckLegacyDevice(nAddress, fDisableAddressResolution, cPort);
                        LEGACY_CheckLegacyDevice(nFreeAddress, fDisableAddressResolution, cPort);
                        LEGACY_CheckLegacyDevice(nMultiDevicesAddress, fDisableAddressResolution, cPort);

                        // Only the free target answered, so the delay is raised for the next
                        // split; if only the second target answered, it is lowered. If both or
                        // neither answered, the delay stays as it is.
                        if ((eAddressScanState[nFreeAddress] != WelroNiaAddressScanState.Free) && (eAddressScanState[nMultiDevicesAddress] == WelroNiaAddressScanState.Free))
                        {
                            nCriticalDelay++;
                        }
                        else if ((eAddressScanState[nFreeAddress] == WelroNiaAddressScanState.Free) && (eAddressScanState[nMultiDevicesAddress] != WelroNiaAddressScanState.Free))
                        {
                            nCriticalDelay--;
                        }
                        // Only one shared address is split per pass; the outer loop then looks
                        // again at the whole range, since the split changes the scan states.
                        break;
                    }
                    nAddress++;
                }
            } // while (true)

            /* End of scan with 9600 */

            if (aResult.Count > 0)
            {
                bool fDevicesAreOnlyTypeMultiTCBlueOrZeroPlus=true;
                foreach(WelroNiaDevice zDevice in aResult)
                {
                    // Only multi-channel tool, Bluetooth USB adaptor, ZeroPlus and Cube axis types
                    // let the bus switch speed; any other type, including the virtual interface
                    // types ResistorToRS485Adaptor, MiniTC and MiniTCFunk, keeps the whole port at
                    // its current rate.
                    if ( zDevice.cSensorsEntry.eType != WelroNiaDeviceType.MultiTC
                         && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.BlueUSBAdaptor
                         && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.BlueUSBAdaptor2
                         && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.ZeroPlus
                         && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.Cube_AxisX
                         && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.Cube_AxisY
                         && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.Cube_AxisZ
                        )
                    {
                        fDevicesAreOnlyTypeMultiTCBlueOrZeroPlus=false;
                    }
                }
                if (fDevicesAreOnlyTypeMultiTCBlueOrZeroPlus==true)
                {
                    if(cPort.eMsgType==WelroNiaMsgType.WelroNia_9600)
                    {
                        // Wait 1s at old baud rate that the MultiTC update display
                        long lLocalTime;
                        
                        lLocalTime = WelroNiaTimer.DateTimeNow();
                        // The delay is in 100 ns ticks: 10,000,000 ticks is 1 s, spent at the old
                        // baud rate before the switch to 57600.
                        while (!WelroNiaTimer.DelayExpiredSince(10000000L, lLocalTime))
                        {
                            System.Threading.Thread.Sleep(1);
                        }

                        cPort.AssignMsgType(WelroNiaMsgType.WelroNia_57600);
                    }
                    else if(cPort.eMsgType==WelroNiaMsgType.WelroNia_9600_OverTC)
                    {
                        cPort.AssignMsgType(WelroNiaMsgType.WelroNia_57600_OverTC);
                    }
                }
            } // if
            return aResult;
        } // - ScanDevicesAtPort - WelroNia -

// -------------------------------------------------------------------------------
// Method:  ValidateLegacyDevice
/// <summary>
/// Private method to re-assign one address to a WelroNia-old, WelroNia device.
/// The result is stored in the scan state of the address.
/// </summary>
/// <param name="nRS485Address">Address of device to be validated.</param>
/// <param name="cPort">Open WelroNia.Port of device to be asked.</param>
// -------------------------------------------------------------------------------
        void	
            LEGACY_ValidateLegacyDevice(	int nRS485Address, 
                                            bool fDisableAddressResolution,
                                            WelroNiaPort cPort)
        {
            WelroNiaDevice             cDevice;
            int                     nSamplerTrial;
            WelroNiaDeviceType         eFirstSamplerType=WelroNiaDeviceType.None;
          
            cDevice = null;

            // The device code is read three times. If the type changes between reads, the address
            // is taken to be shared, or taken to be an unsettled single device for types not
            // listed here.
            for (nSamplerTrial=0;nSamplerTrial<3;nSamplerTrial++)
            {
                cDevice = new WelroNiaDevice(null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
                    
                new WelroNiaSampler(this).ReadDeviceCode(
                                        WelroNiaSampler.aDevices(cDevice),
                                        cPort.OneMessageLocalTime(),
                                        cPort.OneMessageLocalTime()  ); 
                switch(cDevice.cSensorsEntry.eType)
                {
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.MinilevelNT:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Zeromatic21_AxisX:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.Zeromatic21_AxisY:
                    case WelroNiaDeviceType.Zeromatic22_AxisX:
                    case WelroNiaDeviceType.Zeromatic22_AxisY:
                    case WelroNiaDeviceType.ClinoPlus:
                    if ( nSamplerTrial==0)
                    {   // First read, static type
                        eFirstSamplerType = cDevice.cSensorsEntry.eType;
                    }
                    else
                    {
                        if (eFirstSamplerType != cDevice.cSensorsEntry.eType)
                        {   // Error, static type
                                // With address resolution turned off, a shared address is marked
                                // Free so that no split is tried.
                                if (fDisableAddressResolution == true)
                                {
                                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
                                }
                                else
                                {
                                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed; // Several different sensors on adress
                                }
                            return;
                        }
                    }
                    break;
                    case WelroNiaDeviceType.MoreThanOne:
                        if (fDisableAddressResolution == true)
                        {
                            eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
                        }
                        else
                        {
                            eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed; // Several different sensors on adress
                        }
                        return;
                    default:
                    if ( nSamplerTrial==0)
                    {
                        eFirstSamplerType = cDevice.cSensorsEntry.eType;
                    }
                    else
                    {
                        if (eFirstSamplerType != cDevice.cSensorsEntry.eType)
                        {
                            eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceAssumed; // Several different sensors on adress
                            return;
                        }
                    }
                    break;
                }
            }

            // Type None or MoreThanOne after all the reads means no single usable answer, so the
            // address is freed.
            if ((cDevice.cSensorsEntry.eType == WelroNiaDeviceType.None) || (cDevice.cSensorsEntry.eType == WelroNiaDeviceType.MoreThanOne))
            {   // this is flawed sensor. no response to device type.
                eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
            }
            else
            {
                if (new WelroNiaSampler(this).ReadSerialNrAndRS485Address(
                                    WelroNiaSampler.aDevices(cDevice),
                                    cPort.OneMessageLocalTime()*4,
                                    cPort.OneMessageLocalTime()*4*3 )
                    == true)
                {
                    // Devices with firmware below 521 are handled differently: the entry is copied
                    // to the first free address, and the address write is sent to the old address.
                    if (cDevice.cSensorsEntry.nFirmware < 521)
                    {   // Firmware cannot assign addresses.
                        // Search for a free addess
                        int nFirstRS485AddressToBeUsed = cPort.nSearchMinAddress;
                        while (nFirstRS485AddressToBeUsed <= cPort.nSearchMaxAddress)
                        {
                            // The free address must differ from the one being validated. If none
                            // is free, the value ends at nSearchMaxAddress + 1, which is then used
                            // as the address.
                            if ((nFirstRS485AddressToBeUsed != nRS485Address)
                                && (eAddressScanState[nFirstRS485AddressToBeUsed] == WelroNiaAddressScanState.Free))
                            {
                            break;
                        }
                            ++nFirstRS485AddressToBeUsed;
                        }

//                      Write additional device here.
                        var cAdditionalDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry);
                        cAdditionalDevice.cSensorsEntry.nRS485Address = nFirstRS485AddressToBeUsed;

                        new WelroNiaSampler(this).WriteDeviceAddress(
                            WelroNiaSampler.aDevices(cAdditionalDevice),
                                nRS485Address, 
                                cPort.OneMessageLocalTime(), 
                                cPort.OneMessageLocalTime() );
                        eAddressScanState[nFirstRS485AddressToBeUsed] = WelroNiaAddressScanState.SingleDeviceAssumed;                        
                    }
                    else
                    {   // Assinging new address tested here at devices with firmware >= 521
                        var cAdditionalDevice = new WelroNiaDevice(cPort, cDevice.cSensorsEntry);
                        if ( new WelroNiaSampler(this).WriteDeviceAddress(
                                                 WelroNiaSampler.aDevices(cAdditionalDevice),
                                                  nRS485Address,
                                                  cPort.OneMessageLocalTime(),
                                                  cPort.OneMessageLocalTime()) 
                            == true)
                        {
                            // The address write reported MoreThanOne, so the device moves to a
                            // free address via the common address 255, and its old address is
                            // marked as shared so it gets split.
                            if (cAdditionalDevice.cSensorsEntry.eType == WelroNiaDeviceType.MoreThanOne)
                            {
                                // Search for a free addess
                                int nFirstRS485AddressToBeUsed = cPort.nSearchMinAddress;
                                while (nFirstRS485AddressToBeUsed <= cPort.nSearchMaxAddress)
                                {
                                    if ((nFirstRS485AddressToBeUsed != nRS485Address)
                                        && (eAddressScanState[nFirstRS485AddressToBeUsed] == WelroNiaAddressScanState.Free))
                                    {
                                    break;
                                }
                                    ++nFirstRS485AddressToBeUsed;
                                }

                                cDevice.cSensorsEntry.nRS485Address = nFirstRS485AddressToBeUsed;

                                new WelroNiaSampler(this).WriteDeviceAddress(
                                                    WelroNiaSampler.aDevices(cDevice),
                                                    255,
                                                    cPort.OneMessageLocalTime(),
                                                    cPort.OneMessageLocalTime() );
                                eAddressScanState[nFirstRS485AddressToBeUsed] = WelroNiaAddressScanState.SingleDeviceAssumed;
                                eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed;
                                return;
                            }
                            else
                            {
                                // Search for a free addess
                                int nFirstRS485AddressToBeUsed = cPort.nSearchMinAddress;
                                while (nFirstRS485AddressToBeUsed <= cPort.nSearchMaxAddress)
                                {
                                    if ((nFirstRS485AddressToBeUsed != nRS485Address)
                                        && (eAddressScanState[nFirstRS485AddressToBeUsed] == WelroNiaAddressScanState.Free))
                                    {
                                        break;
                                    }
                                    ++nFirstRS485AddressToBeUsed;
                                }

                                cAdditionalDevice.cSensorsEntry.nRS485Address = nFirstRS485AddressToBeUsed;
                                new WelroNiaSampler(this).WriteDeviceAddress(
                                    WelroNiaSampler.aDevices(cAdditionalDevice),
                                    255,
                                    cPort.OneMessageLocalTime(),
                                    cPort.OneMessageLocalTime() );
                                eAddressScanState[nFirstRS485AddressToBeUsed] = WelroNiaAddressScanState.SingleDeviceAssumed;
                            }
                        }
                    } // if (cDevice.cSensorsEntry.nFirmware < 521)
                }
                else
                {   // Single Device at non legacy address with invalid serial number

                    // Reading the serial number failed, so the address is taken to be shared.
                    eAddressScanState[nRS485Address]=WelroNiaAddressScanState.MultipleDevicesAssumed; // Catch all: in this case legacy address are not reliably detected!
                    return;
                }
                
                // Read again and increment if neccessary
                new WelroNiaSampler(this).ReadSerialNrAndRS485Address(
                    WelroNiaSampler.aDevices(cDevice),
                                    cPort.OneMessageLocalTime()*4,
                                    cPort.OneMessageLocalTime()*4*3 );
                // The final read decides the state: every command answered means validated, no
                // answer means Free, and a partial answer means shared.
                if(cDevice.nSamplerCommandCount == cDevice.nSamplerResponseCount)
                {   // Validation succeeded
                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceValidated;
                }
                else if (cDevice.nSamplerResponseCount == 0)
                {
                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
                }
                else
                {   // Catch all: in this case legacy address are not reliably detected!
                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed;
                }
            }

        } // - ValidateLegacyDevice -
        
        
        

// -------------------------------------------------------------------------------
// Method:  SplitMultipleDevice
/// <summary>
/// Private method to re-assign addresses to multiple sensors, which answer on the same address
/// </summary>
/// <param name="nRS485Address">Address of device to be splitted.</param>
/// <param name="nFirstRS485Address">First new Address.</param>
/// <param name="nCriticalDelay">Actual value of critical WelroNia delay.</param>
/// <param name="nSecondRS485Address">Second new Address.</param>
/// <param name="cPort">Open WelroNia.Port of device to be asked.</param>
// -------------------------------------------------------------------------------
        void LEGACY_SplitLegacyDevice(  int nRS485Address, 
                                            int nFirstRS485Address,
                                            int nCriticalDelay,
                                            int nSecondRS485Address,
                                            bool fDisableAddressResolution,
                                            WelroNiaPort cPort)
        {


            // With address resolution disabled, nothing is sent to the bus.
            if (fDisableAddressResolution == false)
            {   // SplitMultipleDevice shall have no effect if address resolution is disabled.
                var cDevice = new WelroNiaDevice(null, WelroNiaDeviceType.MoreThanOne, cPort, nRS485Address, 1);

                new WelroNiaSampler(this).SplitDeviceAddress(
                    WelroNiaSampler.aDevices(cDevice),
                    nFirstRS485Address,
                    nCriticalDelay,
                    nSecondRS485Address,
                    3 * cDevice.cPort.OneMessageLocalTime(),
                    3 * cDevice.cPort.OneMessageLocalTime() );
            }
        }



// -------------------------------------------------------------------------------
// Method:  _ScanDevicesAtPort_WelroNia_OverTC
/// <summary>
/// Scan serial cPort for WelroNia devices, Port status in the beginning: open or closed.
///   Creates the respective instances of WelroNia.WelroNiaDevice.
///   Possible exceptions are passed through.
/// </summary>
/// <returns>List instance of WelroNia.WelroNiaDevice representing the WelroNia-OverTC devices found by the scan.
/// Could be empty if no devices are found.
/// </returns>
/// <param name="cPort">Open serial port.</param>
// -------------------------------------------------------------------------------
        List<WelroNiaDevice> _ScanDevicesAtPort_WelroNia_OverTC(    WelroNiaPort     cPort, 
                                                              WelroNiaMsgType   eMsgType,
                                                              long            nListTag=0) // list-Parameter will make a list cause the devices on a port can identify themselves as interface devices as well.
        {
            List<WelroNiaDevice> aResult = new List<WelroNiaDevice>(); // list-Parameter will make a list cause the devices on a port can identify themselves as interface devices as well.

            if (!cPort.IsOpen())
            {   // Port could not be made ready to communicate. 
                // This might have happened due to some hardware problem or because the operating system blocks itself the port.
                // The app should recognise that there are 0 devices at the port.
                return aResult;
            }
			
			// Wait 3s at old baud rate until TC is in TC mode
			long lLocalTime;
			lLocalTime = WelroNiaTimer.DateTimeNow();
			// 30,000,000 ticks of 100 ns is 3 s at the old rate before the message type changes.
			while (!WelroNiaTimer.DelayExpiredSince(30000000L, lLocalTime))
			{
				System.Threading.Thread.Sleep(1);
			}

            cPort.AssignMsgType(eMsgType);

            WelroNiaDevice cTCfunkDevice=null;

            int nAddress;
            // All of addresses 1 to 254 are cleared. The change states are not used on this path.
            for (nAddress=1;nAddress<255; nAddress++)
            {
                eAddressScanState[nAddress]= WelroNiaAddressScanState.Free;
            }


            int nScanTrial;
            // Two rounds: in the second round, addresses validated in the first are not asked
            // again.
            for (nScanTrial = 0; nScanTrial < 2; nScanTrial++)
            {
                // Generate a list of Test devices
                var aTestDevices = new List<WelroNiaDevice>();
                nAddress=cPort.nSearchMinAddress;
                while (nAddress <= cPort.nSearchMaxAddress)
                {
                    if (eAddressScanState[nAddress] == WelroNiaAddressScanState.Free)
                    {
                        aTestDevices.Add(new WelroNiaDevice(null, WelroNiaDeviceType.None, cPort, nAddress, 1));          
                    }
                    nAddress++;
                }

                // Scan with 9600
                new WelroNiaSampler(this).ReadDeviceCode(
                                            aTestDevices,
                                            (aTestDevices.Count+2)*cPort.OneMessageLocalTime() ,
					                        (aTestDevices.Count+2)*cPort.OneMessageLocalTime()-1 ); //Timeouts are the same as in WelroNia.

            // Evaluate Scan
                foreach(WelroNiaDevice cDevice in aTestDevices)
                {
                    switch (cDevice.cSensorsEntry.eType)
                    {
                        case WelroNiaDeviceType.ZeroPlus:
                        case WelroNiaDeviceType.ClinoPlus:
                        new WelroNiaSampler(this).ReadSerialNrAndRS485Address(
                                    WelroNiaSampler.aDevices(cDevice),
                                    cPort.OneMessageLocalTime() * 4,
									cPort.OneMessageLocalTime()*4*3 );
                            
                            // The virtual TC interface is created once, on the first ZeroPlus or
                            // ClinoPlus found, and it is added to the list before that device.
                            if (cTCfunkDevice==null)
                            {
								cTCfunkDevice = new WelroNiaDevice(          null, 
													WelroNiaDeviceType.TC, 
													cPort, 
													0,
													0); //Add virtual bus interface device, since is already there.
                                cTCfunkDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr(
                                                                            cTCfunkDevice.cSensorsEntry.eType,
                                                                            _NextEnumerator(cPort));
                                cTCfunkDevice.cSensorsEntry.cRelaisNr = null;
                                cTCfunkDevice.cSensorsEntry.cParentNr = null;
                                aResult.Add(cTCfunkDevice);
                            }


                            if (cDevice.cSensorsEntry.IsValid())
                            {
                                if (cTCfunkDevice!=null)
                                {
                                    cDevice.cSensorsEntry.cParentNr = cTCfunkDevice.cSensorsEntry.cSerialNr; // Assign parent serial to child
                                }
                                aResult.Add(cDevice);
                                // Tell other devices which address they can use, since they might see each other anymore.
                                eAddressScanState[cDevice.cSensorsEntry.nRS485Address] = WelroNiaAddressScanState.SingleDeviceValidated;
                            }
                            
                        break;
                        default:
                        break;
                    }
                }
            }

            // A count of 1 means only the virtual interface is in the list, so there is no sensor
            // to switch speed for.
            if (aResult.Count > 1) // aFound is 0, when there is no sensor, 1 when there is only one sensor (the virtual TC funk module), tested @ legacy test 29.11.2013
            {
                bool fDevicesAreOnlyTypeZeroPlusOrClinoPlus = true;
                foreach (WelroNiaDevice zDevice in aResult)
                {
                    // Only TC and ZeroPlus entries allow 57600 here. A ClinoPlus keeps the port at
                    // its current rate, whatever the flag name says.
                    if (zDevice.cSensorsEntry.eType != WelroNiaDeviceType.TC
                        && zDevice.cSensorsEntry.eType != WelroNiaDeviceType.ZeroPlus)
                    {
                        fDevicesAreOnlyTypeZeroPlusOrClinoPlus = false;
                    }
                }
                if (fDevicesAreOnlyTypeZeroPlusOrClinoPlus == true)
                {
                // Wait for 3 sec at old baud rate
					lLocalTime = WelroNiaTimer.DateTimeNow();
					while (!WelroNiaTimer.DelayExpiredSince(30000000L, lLocalTime))
					{
						System.Threading.Thread.Sleep(1);
					}


                    // Change to 57600 Baud
					cPort.AssignMsgType(WelroNiaMsgType.WelroNia_57600_OverTC);
                }
            } 
            return aResult;
        } // - _ScanDevicesAtPort_WelroNia_OverTC -

        
// -------------------------------------------------------------------------------
// Method:  ValidateLegacyDevice_OverTC
/// <summary>
/// Private method to validate one address of an old WelroNia-OverTC device.
/// The result is stored in the scan state of the address.
/// </summary>
/// <param name="nRS485Address">Address of device to be validated.</param>
/// <param name="cPort">Open WelroNia.Port of device to be asked.</param>
// -------------------------------------------------------------------------------
        void	
            LEGACY_ValidateLegacyDevice_OverTC(	int nRS485Address,
                                                WelroNiaPort cPort)
        {
            WelroNiaDevice             cDevice;


            int                     nSamplerTrial;

            WelroNiaDeviceType         eFirstSamplerType=WelroNiaDeviceType.None;

            cDevice = null;

            // Five reads, with the same rules on type changes as in the RS485 validation, but
            // there is no address resolution flag to turn a shared address into Free.
            for (nSamplerTrial = 0; nSamplerTrial < 5; nSamplerTrial++)
            {
                cDevice = new WelroNiaDevice(null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
                
                new WelroNiaSampler(this).ReadDeviceCode(
                    WelroNiaSampler.aDevices(cDevice), 
                    cPort.OneMessageLocalTime() * 3, 
				    cPort.OneMessageLocalTime()*3-1);
                switch (cDevice.cSensorsEntry.eType)
                {
                        case WelroNiaDeviceType.ZeroPlus:
                        case WelroNiaDeviceType.Cube_AxisX:
                        case WelroNiaDeviceType.MinilevelNT:
                        case WelroNiaDeviceType.Cube_AxisY:
                        case WelroNiaDeviceType.Zeromatic21_AxisX:
                        case WelroNiaDeviceType.Cube_AxisZ:
                        case WelroNiaDeviceType.Zeromatic21_AxisY:
                        case WelroNiaDeviceType.Zeromatic22_AxisX:
                        case WelroNiaDeviceType.Zeromatic22_AxisY:
                        case WelroNiaDeviceType.ClinoPlus:
                    if (nSamplerTrial == 0)
                    {   // First read, static type
                        eFirstSamplerType = cDevice.cSensorsEntry.eType;
                    }
                    else
                    {
                        if (eFirstSamplerType != cDevice.cSensorsEntry.eType)
                        {   // Error, static type
                            eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed; // Several different sensors on adress
                            return;
                        }
                    }
                    break;
                    case WelroNiaDeviceType.MoreThanOne:
                        eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed; // Several different sensors on adress
                        return;
                    default:
                    if (nSamplerTrial == 0)
                    {
                        eFirstSamplerType = cDevice.cSensorsEntry.eType;
                    }
                    else
                    {
                        if (eFirstSamplerType != cDevice.cSensorsEntry.eType)
                        {
                            eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceAssumed; // Several different sensors on adress
                            return;
                        }
                    }
                    break;
                }
            }

            // A type that is not listed, including MoreThanOne and the Zeromatic axis types other
            // than Zeromatic21_AxisX, leaves the scan state as it was.
            switch(cDevice.cSensorsEntry.eType)
            {
                    case WelroNiaDeviceType.None:
                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
                    break;
                    case WelroNiaDeviceType.MinilevelNT:	// Should not happen
                    break;
                    case WelroNiaDeviceType.Zeromatic21_AxisX:	// Should not happen
                    break;
                    case WelroNiaDeviceType.Cube_AxisX:
                    case WelroNiaDeviceType.Cube_AxisY:
                    case WelroNiaDeviceType.Cube_AxisZ:
                    case WelroNiaDeviceType.ZeroPlus:
                    case WelroNiaDeviceType.ClinoPlus:
                    eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceValidated;
                    break;
            }
        } // - ValidateLegacyDevice_OverTC -
    }

}
