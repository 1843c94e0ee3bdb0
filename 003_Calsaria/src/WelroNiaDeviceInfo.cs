namespace Calsaria
{
    /// <summary>
    /// This is a dummy class used by the Bootloader utility. It allows
    /// a reference to be passed in to the GetWYBDevices() method.
    /// </summary>
    public class WelroNiaDeviceInfo
    {
        /// <summary>
        ///  True if listed during a GetWybDevices call. This value is stale after the call
        ///  to GetWybOpenDevices.
        /// </summary>
        public bool fIsListed;

        /// <summary>
        /// The current port name (i.e. COM1)
        /// </summary>
        public string sPortName;

        /// <summary>
        /// The parent device name (i.e. 'OE-100')
        /// </summary>
        public string sParentDeviceName;

        /// <summary>
        /// The device name (i.e. 'Compact Scale')
        /// </summary>
        public string sDeviceName;

        /// <summary>
        /// The current firmware version
        /// </summary>
        public int nFirmware;
        
        /// <summary>
        /// The current address on the RS485 bus
        /// </summary>
        public int nRS485Address;

        /// <summary>
        /// The current sub address within the module
        /// </summary>
        public int nSubAddress;

        /// <summary>
        /// Used to get and set the selected index in the getwybdevices control.
        /// </summary>
        public int nSelectedDeviceIndex;

        /// <summary>
        /// Constructor for the new device info record. It sets default values
        /// for the device.
        /// </summary>
        public WelroNiaDeviceInfo()
        {
            // A new record starts unlisted, with no port or names; null rather than empty strings
            // lets callers tell an unfilled field apart.
            fIsListed = false;
            sPortName = null;
            sParentDeviceName = null;
            sDeviceName = null;
            nFirmware = 0;
            // -1 marks an address not yet assigned, since 0 may be a valid bus address; a record
            // still holding -1 has not been filled by discovery.
            nRS485Address = -1;
            nSubAddress = -1;
            // -1 means nothing is selected in the list, so index 0 is left free for the first real
            // entry.
            nSelectedDeviceIndex = -1;
        }
    }
}
