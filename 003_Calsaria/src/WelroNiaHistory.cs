/*
 * Records a snapshot of the listed devices in the current user's registry under
 * Software\Calsaria\WelroNia\History. SaveListedDevices first trims the history by deleting the
 * scan key whose name parses to the lowest date value, repeating while more than nine remain. It
 * then adds one scan key named from the metric and the current time. Under that key, each selected
 * port gets a subkey, and the devices on that port are nested by parent serial number, from
 * parentless roots down to three levels below them.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Calsaria
{
    class WelroNiaHistory
    {
        public WelroNiaHistory()
        {
        }
        /// <summary>
        /// Reads the 18 characters after the 6-character metric prefix ("nnn - ") as a number that
        /// orders scan keys. Names of any other length give 0, so they are picked as oldest first.
        /// A non-numeric part throws, and the caller turns that into false.
        /// </summary>
        static long KeyDateTime(string cDateTimeMetric)
        {
            if (cDateTimeMetric.Length == 24)
                return long.Parse(cDateTimeMetric.Substring(6, 18));
            return 0;
        }
        /// <summary>
        /// Parses the first three characters, the D3 metric, of a 24-character scan key name; names
        /// of any other length give 0.
        /// </summary>
        static int KeyMetric(string cDateTimeMetric)
        {
            if (cDateTimeMetric.Length == 24)
                return int.Parse(cDateTimeMetric.Substring(0, 3));
            return 0;
        }

        /// <summary>
        /// Returns true only after every port and device key has been written; any exception along
        /// the way yields false.
        /// </summary>
        public static bool SaveListedDevices(List<WelroNiaDevice> aListedDevices, List<WelroNiaPort> aSelectedPorts, int nMetric)
        {
            try
            {
                RegistryKey tHistory = Registry.CurrentUser.CreateSubKey("Software").CreateSubKey("Calsaria").CreateSubKey("WelroNia").CreateSubKey("History");
                // Keeping at most nine old scans before adding the new one leaves at most ten.
                // Each pass deletes one key with the lowest value; on ties, the strict comparison
                // keeps the first name found.
                while (tHistory.SubKeyCount > 9)
                {
                    long tKey = 0;
                    string cOldest = null;
                    string[] aSubKeyNames = tHistory.GetSubKeyNames();
                    foreach (string cSubKeyName in aSubKeyNames)
                    {
                        long nKeyDateTime = KeyDateTime(cSubKeyName);
                        int nKeyMetric = KeyMetric(cSubKeyName);
                        if (cOldest == null)
                        {
                            cOldest = cSubKeyName;
                            tKey    = nKeyDateTime;
                        }
                        else if (nKeyDateTime < tKey)
                        {
                            cOldest = cSubKeyName;
                            tKey    = nKeyDateTime;
                        }
                    }
                    if (cOldest != null) 
                        tHistory.DeleteSubKeyTree(cOldest);
                }
                // For example, metric 5 gives a scan key name starting "005 - ".
                RegistryKey tScan = tHistory.CreateSubKey(nMetric.ToString("D3") + " - " + WelroNiaTimer.DateTimeNow().ToString());
                List<WelroNiaDevice> aSaved;
                foreach (WelroNiaPort   tPort in aSelectedPorts)
                {
                    RegistryKey pRegisters = tScan.CreateSubKey(tPort.cName);
                    // The saved list is reset for each port, so it only stops one device from
                    // being written twice under the same port.
                    aSaved = new List<WelroNiaDevice>(0);
                    foreach (WelroNiaDevice tDevice in aListedDevices)
                    {
                        // Roots are devices bound to this exact port object, compared by
                        // reference, that have no parent number.
                        if (object.ReferenceEquals(tDevice.cPort,tPort) && !aSaved.Contains(tDevice) && tDevice.cSensorsEntry.cParentNr == null)
                        {
                            if (!aSaved.Contains(tDevice))
                                aSaved.Add(tDevice);

                            // Device keys are the RS485 address as three digits plus the serial
                            // number; for example, address 7 and serial "A12" give "007 - A12".
                            RegistryKey pLevel0 = pRegisters.CreateSubKey(tDevice.cSensorsEntry.nRS485Address.ToString("D3") + " - " + tDevice.cSensorsEntry.cSerialNr);
                            foreach (WelroNiaDevice tLevel1Device in aListedDevices)
                            {
                                // Children match when their parent number equals this device's
                                // serial number, and the same test repeats at each deeper level.
                                // Devices more than three levels below a root, or whose parent
                                // gets no key, are not written.
                                if (object.ReferenceEquals(tLevel1Device.cPort,tPort) && !aSaved.Contains(tLevel1Device) && tLevel1Device.cSensorsEntry.cParentNr == tDevice.cSensorsEntry.cSerialNr)
                                {
                                    if (!aSaved.Contains(tLevel1Device))
                                        aSaved.Add(tLevel1Device);
                                    RegistryKey pLevel1 = pLevel0.CreateSubKey(tLevel1Device.cSensorsEntry.nRS485Address.ToString("D3") + " - " + tLevel1Device.cSensorsEntry.cSerialNr);
                                    foreach (WelroNiaDevice tLevel2Device in aListedDevices)
                                    {
                                        if (object.ReferenceEquals(tLevel2Device.cPort,tPort) && !aSaved.Contains(tLevel2Device) && tLevel2Device.cSensorsEntry.cParentNr == tLevel1Device.cSensorsEntry.cSerialNr)
                                        {
                                            if (!aSaved.Contains(tLevel2Device))
                                                aSaved.Add(tLevel2Device);
                                            RegistryKey pLevel2 = pLevel1.CreateSubKey(tLevel2Device.cSensorsEntry.nRS485Address.ToString("D3") + " - " + tLevel2Device.cSensorsEntry.cSerialNr);
                                            foreach (WelroNiaDevice tLevel3Device in aListedDevices)
                                            {
                                                if (object.ReferenceEquals(tLevel3Device.cPort,tPort) && !aSaved.Contains(tLevel3Device) && tLevel3Device.cSensorsEntry.cParentNr == tLevel2Device.cSensorsEntry.cSerialNr)
                                                {
                                                    if (!aSaved.Contains(tLevel3Device))
                                                        aSaved.Add(tLevel3Device);
                                                    RegistryKey pLevel3 = pLevel2.CreateSubKey(tLevel3Device.cSensorsEntry.nRS485Address.ToString("D3") + " - " + tLevel3Device.cSensorsEntry.cSerialNr);

                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Keys created before the failure stay in the registry.
                return false;
            }
            return true;
        }
    }
}
