using System;
using System.Threading;
using System.Collections.Generic;

// ---------------------------------------------------------------------------------------

namespace Calsaria
{
    // --- DLL API ---

    public partial class WelroNia : IFWelroNia
    {
        // --- ReadTemperatureCoefficient ---

        public List<WelroNiaValue> ReadTemperatureCoefficient(int nDeviceIndex)
        {
            // Reads the temperature coefficient of one selected device, or of every selected
            // device when nDeviceIndex is negative, and returns one WelroNiaValue per device
            // asked. An index at or past aSelectedDevices.Count, or any state other than
            // DevicesConnected, gives an empty list. An exception also ends as an empty list,
            // through the null check after the lock.
            long nEnterTime, nExitTime;

            List<WelroNiaValue> aTemperatureCoefficient;

            WelroNiaDevice cDevice;
            WelroNiaSampler cSampler;

            // The device exchange runs under cProgramMutuallyExclusive, so no two calls that take
            // this lock use the bus at once. The name filling further down runs after the lock is
            // released.
            lock (cProgramMutuallyExclusive)
            {
                nEnterTime = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace)
                    {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nEnterTime) + " ; "
                            + "ReadTemperatureCoefficient( nDeviceIndex " + WelroNiaTrace.IntegerToString(nDeviceIndex) + " ) ; ");
                    }

                    // Starts empty, so a call made in the wrong state or with an out-of-range
                    // index still returns a list rather than null.
                    aTemperatureCoefficient = new WelroNiaValues();

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        ResetSampling();

                        if (nDeviceIndex < 0)
                        {
                            // The parameter itself is reused as the loop counter, so each value
                            // gets its device's position in aSelectedDevices. With three selected
                            // devices the list holds entries for indexes 0, 1 and 2, in that
                            // order.
                            for (nDeviceIndex = 0; nDeviceIndex < aSelectedDevices.Count; nDeviceIndex++)
                            {
                                cDevice = aSelectedDevices[nDeviceIndex];

                                cSampler = new WelroNiaSampler(this);
                                // The sampler gets the device plus the port's four-message
                                // roundtrip time and command execution time. Its outcome is read
                                // back from cDevice.fOperationCompleted and
                                // cDevice.nTemperatureCoefficient, not from a return value. Only
                                // one attempt is made per device.
                                cSampler.ReadTemperatureCoefficient(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                if (cDevice.fOperationCompleted)
                                {
                                    // On success the third argument is 0 and the coefficient goes
                                    // in the fifth slot. The failure branch passes 1 and leaves
                                    // the value at 0, so callers tell the cases apart by that
                                    // third field, not by the value.
                                    aTemperatureCoefficient.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex, 0, 0, cDevice.nTemperatureCoefficient, 0, 0));
                                }
                                else
                                {
                                    aTemperatureCoefficient.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex, 1, 0, 0, 0, 0));
                                }
                            }
                        }
                        else if (nDeviceIndex < aSelectedDevices.Count)
                        {
                            // Same single exchange as in the loop above, for the one requested
                            // device.
                            cDevice = aSelectedDevices[nDeviceIndex];

                            cSampler = new WelroNiaSampler(this);
                            cSampler.ReadTemperatureCoefficient(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                            if (cDevice.fOperationCompleted)
                            {
                                aTemperatureCoefficient.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex, 0, 0, cDevice.nTemperatureCoefficient, 0, 0));
                            }
                            else
                            {
                                aTemperatureCoefficient.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex, 1, 0, 0, 0, 0));
                            }
                        }
                    }

                    // The exit trace shows the returned list. It is written only when fTrace is
                    // set, unlike the catch trace.
                    if (fTrace)
                    {
                        nExitTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aTemperatureCoefficient " + WelroNiaTrace.ValuesToString(aTemperatureCoefficient)
                            + " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    }
                }
                catch (Exception e)
                {
                    // The exit time is taken first so the logged span covers the failed call. The
                    // catch trace is written whether or not fTrace is set.
                    nExitTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message + " } ; "
                        + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    // Null is replaced by an empty list after the lock, so this method never
                    // returns null to its caller.
                    aTemperatureCoefficient = null;
                }
            }

            // ---

            if (aTemperatureCoefficient == null)
            {
                aTemperatureCoefficient = new WelroNiaValues();
            }

            // ---

            foreach (WelroNiaValue cTemperatureCoefficient in aTemperatureCoefficient)
            {
                // Names are filled from the current aSelectedDevices and aSelectedPorts using the
                // stored indexes. nPortIndex comes from cDevice.cPort.nPortIndex and is used as a
                // position in aSelectedPorts, so the two must agree for the port name to belong to
                // the device.
                cTemperatureCoefficient.cDeviceName = aSelectedDevices[cTemperatureCoefficient.nDeviceIndex].cSensorsEntry.cSerialNr;
                cTemperatureCoefficient.cPortName = aSelectedPorts[cTemperatureCoefficient.nPortIndex].cName;
            }

            // ---

            return aTemperatureCoefficient;
        }

        /// <summary>
        /// Writes each entry's nValue as the temperature coefficient of its device and returns true
        /// only if every entry was written. An entry whose cDeviceName matches a selected device's
        /// serial number is pointed at that device, which overwrites nDeviceIndex in the caller's
        /// list. Entries with a null or empty name use the nDeviceIndex they came with. A null list
        /// returns true in the connected state, and any other state returns false.
        /// </summary>
        public bool WriteTemperatureCoefficient(List<WelroNiaValue> aTemperatureCoefficients)
        {
            long nEnterTime, nExitTime;

            int nIndex;
            WelroNiaDevice cDevice;
            WelroNiaSampler cSampler;

            bool fDone;

            lock (cProgramMutuallyExclusive)
            {
                nEnterTime = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace)
                    {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nEnterTime) + " ; "
                            + "WriteTemperatureCoefficient( aTemperatureCoefficient " + WelroNiaTrace.ValuesToString(aTemperatureCoefficients) + " ) ; ");
                    }

                    // ---

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        ResetSampling();

                        // fDone starts true and is only ever cleared, so one failed entry makes
                        // the result false while the other entries are still written.
                        fDone = true;

                        if (aTemperatureCoefficients != null)
                        {
                            foreach (WelroNiaValue cTemperatureCoefficient in aTemperatureCoefficients)
                            {
                                if (cTemperatureCoefficient.cDeviceName != null)
                                {
                                    if (cTemperatureCoefficient.cDeviceName.Length > 0)
                                    {
                                        for (nIndex = 0; nIndex < aSelectedDevices.Count; nIndex++)
                                        {
                                            // string.Compare with ignoreCase false makes the match
                                            // case-sensitive, and the first matching device wins.
                                            // A name that matches nothing leaves nDeviceIndex as
                                            // the caller set it.
                                            if (string.Compare(cTemperatureCoefficient.cDeviceName, aSelectedDevices[nIndex].cSensorsEntry.cSerialNr, false) == 0)
                                            {
                                                cTemperatureCoefficient.nDeviceIndex = nIndex;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            for (nIndex = 0; nIndex < aTemperatureCoefficients.Count; nIndex++)
                            {
                                // An index at or past Count counts as a failure and that entry is
                                // skipped.
                                if (aTemperatureCoefficients[nIndex].nDeviceIndex < aSelectedDevices.Count)
                                {
                                    cDevice = aSelectedDevices[aTemperatureCoefficients[nIndex].nDeviceIndex];
                                    // The value goes onto the device before the sampler runs,
                                    // since the sampler receives only the device and timings. The
                                    // device keeps this new value even when the write then fails.
                                    cDevice.nTemperatureCoefficient = aTemperatureCoefficients[nIndex].nValue;
                                    cSampler = new WelroNiaSampler(this);
                                    // One attempt per entry, with the four-message roundtrip and
                                    // command execution times. A false return clears fDone but
                                    // does not stop the loop.
                                    if (cSampler.WriteTemperatureCoefficient(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime()))
                                    {
                                    }
                                    else
                                    {
                                        fDone = false;
                                    }
                                }
                                else
                                {
                                    fDone = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any state other than DevicesConnected writes nothing and reports false.
                        fDone = false;
                    }

                    if (fTrace)
                    {
                        nExitTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone)
                            + " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    }
                }
                catch (Exception e)
                {
                    nExitTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message + " } ; "
                        + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    // An exception mid-loop leaves earlier entries written and later ones
                    // untouched, and the call reports false.
                    fDone = false;
                }
            }

            return fDone;
        }

        // --- GetDeviceInfo ---

        public WelroNiaDeviceInfo GetDeviceInfo(string sDeviceName)
        {
            // Looks up a device by serial number in aListedDevices (all listed devices, not only
            // the selected ones) and copies its port, parent, serial, firmware and address details
            // into a new WelroNiaDeviceInfo. It does not check eState and makes no bus exchange.
            // When no serial matches, the info object comes back as constructed. The result is
            // null only if an exception occurs before that object is created.
            long nEnterTime, nExitTime;

            WelroNiaDeviceInfo cDeviceInfo;
            int nIndex;
            bool fDone;

            lock (cProgramMutuallyExclusive)
            {
                nEnterTime = WelroNiaTimer.DateTimeNow();

                // Set to null first so that, if the entry trace throws before the object is made,
                // the catch path returns null.
                cDeviceInfo = null;

                try
                {
                    if (fTrace)
                    {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nEnterTime) + " ; "
                            + "GetDeviceInfo sDeviceName " + sDeviceName + " ) ; ");
                    }

                    cDeviceInfo = new WelroNiaDeviceInfo();

                    fDone = false;

                    for (nIndex = 0; nIndex < aListedDevices.Count; nIndex++)
                    {
                        // Case-sensitive match. The loop stops at the first listed device with
                        // this serial, so any later duplicate is never reported.
                        if (string.Compare(aListedDevices[nIndex].cSensorsEntry.cSerialNr, sDeviceName, false) == 0)
                        {
                            cDeviceInfo.fIsListed = true;

                            cDeviceInfo.sPortName = aListedDevices[nIndex].cPort.cName;

                            cDeviceInfo.sParentDeviceName = aListedDevices[nIndex].cSensorsEntry.cParentNr;
                            cDeviceInfo.sDeviceName = aListedDevices[nIndex].cSensorsEntry.cSerialNr;

                            cDeviceInfo.nFirmware = aListedDevices[nIndex].cSensorsEntry.nFirmware;

                            cDeviceInfo.nRS485Address = aListedDevices[nIndex].cSensorsEntry.nRS485Address;
                            cDeviceInfo.nSubAddress = aListedDevices[nIndex].cSensorsEntry.nSubAddress;

                            // nSelectedDeviceIndex is filled only when aSelectedDevices also
                            // contains this device, and it takes the device's own nDeviceIndex,
                            // not its position in aListedDevices. Otherwise it keeps its
                            // constructed value.
                            if (aSelectedDevices.Contains(aListedDevices[nIndex]))
                            {
                                cDeviceInfo.nSelectedDeviceIndex = aListedDevices[nIndex].nDeviceIndex;
                            }

                            // fDone only feeds the trace. The caller sees a miss through the
                            // returned info, in which fIsListed was not set here.
                            fDone = true;

                            break;
                        }
                    }

                    if (fTrace)
                    {
                        nExitTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) + " ; { ExecTimeSpan "
                            + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    }
                }
                catch (Exception e)
                {
                    nExitTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message + " } ; "
                        + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                }
            }

            // ---

            return cDeviceInfo;
        }

        // --- ReadEepromData ---

        public List<WelroNiaEepromData> ReadEepromData(List<WelroNiaEepromData> aWelroNiaEepromData)
        {
            // Reads EEPROM bytes for each request in the list and returns the same list, filled in
            // place. For each entry with status 0, aEepromData.Length bytes are read from
            // consecutive addresses starting at nEepromAddress, and each byte read lands in the
            // matching slot of aEepromData, so the array's length sets how many bytes are read.
            // fDone is traced but not returned, so each entry's nStatus is the only outcome the
            // caller sees.
            long nEnterTime, nExitTime;

            int nWelroNiaEepromData;
            WelroNiaDevice cDevice;
            WelroNiaSampler cSampler;
            bool fDone;
            int nRead;
            int? nDeviceIndex;
            int nEepromAddressAndData;

            lock (cProgramMutuallyExclusive)
            {
                nEnterTime = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace)
                    {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nEnterTime) + " ; "
                            + "ReadEepromByte aEepromAddress " + WelroNiaTrace.EepromDataToString(aWelroNiaEepromData) + " ) ; ");
                    }

                    // ---

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        ResetSampling();

                        fDone = true;

                        // A null list is returned as null without any exchange.
                        if (aWelroNiaEepromData != null)
                        {
                            foreach (WelroNiaEepromData cWelroNiaEepromData in aWelroNiaEepromData)
                            {
                                if (cWelroNiaEepromData.cDeviceName != null)
                                {
                                    // Names are resolved through cHashTableSelectedDevices, not by
                                    // a linear search. A name that is not a key yields null, and
                                    // the entry gets status 2 and is skipped below.
                                    nDeviceIndex = (int?)cHashTableSelectedDevices[cWelroNiaEepromData.cDeviceName];
                                    if (nDeviceIndex != null)
                                    {
                                        cWelroNiaEepromData.nDeviceIndex = nDeviceIndex.Value;
                                        cWelroNiaEepromData.nStatus = 0;
                                    }
                                    else
                                    {
                                        cWelroNiaEepromData.nStatus = 2;
                                    }
                                }
                                else
                                {
                                    // An entry with no name is kept with status 0 and relies on
                                    // the nDeviceIndex the caller put in it.
                                    cWelroNiaEepromData.nStatus = 0;
                                }
                            }

                            for (nWelroNiaEepromData = 0; nWelroNiaEepromData < aWelroNiaEepromData.Count; nWelroNiaEepromData++)
                            {
                                if (aWelroNiaEepromData[nWelroNiaEepromData].nStatus == 0)
                                {
                                    // Both bounds are checked, so a bad caller-supplied index
                                    // gives status 2 and clears fDone instead of throwing.
                                    if (aWelroNiaEepromData[nWelroNiaEepromData].nDeviceIndex >= 0 && aWelroNiaEepromData[nWelroNiaEepromData].nDeviceIndex < aSelectedDevices.Count)
                                    {
                                        cDevice = aSelectedDevices[aWelroNiaEepromData[nWelroNiaEepromData].nDeviceIndex];

                                        for (nEepromAddressAndData = 0; nEepromAddressAndData < aWelroNiaEepromData[nWelroNiaEepromData].aEepromData.Length; nEepromAddressAndData++)
                                        {
                                            // Each byte's address is the start address plus its
                                            // offset. With nEepromAddress 16 and a four-byte
                                            // array, the device is asked for 16, 17, 18 and 19 in
                                            // turn.
                                            cDevice.nReadWriteEeprom_EepromAddress = aWelroNiaEepromData[nWelroNiaEepromData].nEepromAddress + nEepromAddressAndData;

                                            // Up to ten attempts per byte, each with a new
                                            // sampler, the port's one-message roundtrip time and
                                            // that time minus one. The first success copies
                                            // cDevice.nReadWriteEeprom_EepromData into the array
                                            // and breaks.
                                            for (nRead = 0; nRead < 10; nRead++)
                                            {
                                                cSampler = new WelroNiaSampler(this);
                                                if (cSampler.ReadEepromByte(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                                                {
                                                    aWelroNiaEepromData[nWelroNiaEepromData].aEepromData[nEepromAddressAndData] = cDevice.nReadWriteEeprom_EepromData;
                                                    break;
                                                }
                                            }

                                            // nRead reaches 10 only when no attempt succeeded. The
                                            // byte's slot then keeps its old content and the entry
                                            // gets status 1, but the remaining bytes of the entry
                                            // are still read.
                                            if (nRead == 10)
                                            {
                                                aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 1;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 2;
                                        fDone = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        fDone = false;
                    }

                    if (fTrace)
                    {
                        nExitTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) + " ; { ExecTimeSpan "
                            + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    }
                }
                catch (Exception e)
                {
                    nExitTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message + " } ; "
                        + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    // After an exception the list is still returned, holding whatever statuses and
                    // bytes were set before it.
                    fDone = false;
                }
            }

            return aWelroNiaEepromData;
        }

        // --- WriteEepromData ---

        public List<WelroNiaEepromData> WriteEepromData(List<WelroNiaEepromData> aWelroNiaEepromData)
        {
            // Writes EEPROM data for each request and returns the same list with nStatus set per
            // entry; names are resolved exactly as in ReadEepromData. Single bytes, and any data
            // for the four Zeromatic21/22 axis types, are written byte by byte. Longer arrays for
            // other types go as one page, which is then verified and confirmed through the device
            // status. As in the read, fDone reaches only the trace.
            long nEnterTime, nExitTime;

            int nWelroNiaEepromData;
            WelroNiaDevice cDevice;
            WelroNiaSampler cSampler;
            bool fDone;
            int nRead;
            int? nDeviceIndex;
            bool fPatch;

            lock (cProgramMutuallyExclusive)
            {
                nEnterTime = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace)
                    {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nEnterTime) + " ; "
                            + "WriteEepromByte aEepromAddressAndData " + WelroNiaTrace.EepromDataToString(aWelroNiaEepromData) + " ) ; ");
                    }

                    // ---

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        ResetSampling();

                        fDone = true;

                        if (aWelroNiaEepromData != null)
                        {
                            foreach (WelroNiaEepromData cWelroNiaEepromData in aWelroNiaEepromData)
                            {
                                if (cWelroNiaEepromData.cDeviceName != null)
                                {
                                    nDeviceIndex = (int?)cHashTableSelectedDevices[cWelroNiaEepromData.cDeviceName];
                                    if (nDeviceIndex != null)
                                    {
                                        cWelroNiaEepromData.nDeviceIndex = nDeviceIndex.Value;
                                        cWelroNiaEepromData.nStatus = 0;
                                    }
                                    else
                                    {
                                        cWelroNiaEepromData.nStatus = 2;
                                    }
                                }
                                else
                                {
                                    cWelroNiaEepromData.nStatus = 0;
                                }
                            }

                            for (nWelroNiaEepromData = 0; nWelroNiaEepromData < aWelroNiaEepromData.Count; nWelroNiaEepromData++)
                            {
                                if (aWelroNiaEepromData[nWelroNiaEepromData].nStatus == 0)
                                {
                                    if (aWelroNiaEepromData[nWelroNiaEepromData].nDeviceIndex >= 0 && aWelroNiaEepromData[nWelroNiaEepromData].nDeviceIndex < aSelectedDevices.Count)
                                    {
                                        cDevice = aSelectedDevices[aWelroNiaEepromData[nWelroNiaEepromData].nDeviceIndex];

                                        // Address and first byte are set up front for the page
                                        // path, and the byte path below overwrites both for each
                                        // byte. An empty aEepromData throws on the [0] read, which
                                        // lands in the catch and leaves the remaining entries
                                        // unprocessed.
                                        cDevice.nReadWriteEeprom_EepromAddress = aWelroNiaEepromData[nWelroNiaEepromData].nEepromAddress;
                                        cDevice.nReadWriteEeprom_EepromData = aWelroNiaEepromData[nWelroNiaEepromData].aEepromData[0];

                                        // fPatch selects byte-by-byte writing for the Zeromatic21
                                        // and Zeromatic22 X and Y axis types even when several
                                        // bytes are given. Every other type uses the page path for
                                        // arrays of two or more bytes.
                                        switch (cDevice.cSensorsEntry.eType)
                                        {
                                            case WelroNiaDeviceType.Zeromatic21_AxisX:
                                            case WelroNiaDeviceType.Zeromatic21_AxisY:
                                            case WelroNiaDeviceType.Zeromatic22_AxisX:
                                            case WelroNiaDeviceType.Zeromatic22_AxisY:
                                                fPatch = true;
                                                break;
                                            default:
                                                fPatch = false;
                                                break;
                                        }

                                        // Single bytes, and every byte of the Zeromatic21/22 axis
                                        // types, go through WriteEepromByte one byte at a time, to
                                        // consecutive addresses from nEepromAddress on; a byte that
                                        // is never written marks the entry with status 1.
                                        if (aWelroNiaEepromData[nWelroNiaEepromData].aEepromData.Length < 2 || fPatch)
                                        {
                                            for (int nByte = 0; nByte < aWelroNiaEepromData[nWelroNiaEepromData].aEepromData.Length; nByte++)
                                            {
                                                cDevice.nReadWriteEeprom_EepromAddress = aWelroNiaEepromData[nWelroNiaEepromData].nEepromAddress + nByte;
                                                cDevice.nReadWriteEeprom_EepromData = aWelroNiaEepromData[nWelroNiaEepromData].aEepromData[nByte];
                                                // Up to ten WriteEepromByte attempts per byte, with
                                                // the one-message roundtrip time and that time minus
                                                // one. A failed byte does not stop the later bytes
                                                // from being written, and this path does no
                                                // read-back or verification.
                                                for (nRead = 0; nRead < 10; nRead++)
                                                {
                                                    cSampler = new WelroNiaSampler(this);
                                                    if (cSampler.WriteEepromByte(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                                                    {
                                                        break;
                                                    }
                                                }

                                                if (nRead == 10)
                                                {
                                                    aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 1;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Page path: the whole array goes to WriteEepromPage,
                                            // starting at the nEepromAddress stored on the device
                                            // above, with up to ten attempts.
                                            for (nRead = 0; nRead < 10; nRead++)
                                            {
                                                cSampler = new WelroNiaSampler(this);
                                                if (cSampler.WriteEepromPage(WelroNiaSampler.aDevices(cDevice), aWelroNiaEepromData[nWelroNiaEepromData].aEepromData, cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                                                {
                                                    break;
                                                }
                                            }

                                            if (nRead == 10)
                                            {
                                                aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 1;
                                            }

                                            // Each later stage runs only while the status is still
                                            // 0, so a failed page write skips verification and a
                                            // failed verification skips the status read.
                                            if (aWelroNiaEepromData[nWelroNiaEepromData].nStatus == 0)
                                            {
                                                for (nRead = 0; nRead < 10; nRead++)
                                                {
                                                    cSampler = new WelroNiaSampler(this);
                                                    // VerifyEepromPage gets the same array and has its
                                                    // own ten attempts. Only its success or failure is
                                                    // used here.
                                                    if (cSampler.VerifyEepromPage(WelroNiaSampler.aDevices(cDevice), aWelroNiaEepromData[nWelroNiaEepromData].aEepromData, cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                                                    {
                                                        break;
                                                    }
                                                }

                                                if (nRead == 10)
                                                {
                                                    aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 1;
                                                }

                                                if (aWelroNiaEepromData[nWelroNiaEepromData].nStatus == 0)
                                                {
                                                    for (nRead = 0; nRead < 10; nRead++)
                                                    {
                                                        cSampler = new WelroNiaSampler(this);
                                                        // A successful ReadDeviceStatus ends the retries
                                                        // whatever the status says. The entry then fails
                                                        // unless the bit with value 2 is set in
                                                        // cDevice.nReadWriteEeprom_DeviceStatus: a status of
                                                        // 3 passes, and a status of 1 gives status 1.
                                                        if (cSampler.ReadDeviceStatus(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                                                        {
                                                            if ((cDevice.nReadWriteEeprom_DeviceStatus & 2) != (2))
                                                            {
                                                                aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 1;
                                                            }
                                                            break;
                                                        }
                                                    }

                                                    // Ten status reads without success also mark the
                                                    // entry with status 1.
                                                    if (nRead == 10)
                                                    {
                                                        aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An index outside aSelectedDevices marks the entry 2 and
                                        // clears fDone, the same as an unknown name.
                                        aWelroNiaEepromData[nWelroNiaEepromData].nStatus = 2;
                                        fDone = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        fDone = false;
                    }

                    if (fTrace)
                    {
                        nExitTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) + " ; { ExecTimeSpan "
                            + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    }
                }
                catch (Exception e)
                {
                    nExitTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message + " } ; "
                        + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    fDone = false;
                }
            }

            // Returned even after an exception, so callers must read each entry's nStatus rather
            // than assume success.
            return aWelroNiaEepromData;
        }

        // --- TransferMsg ---

        public List<WelroNiaTransferMsg> TransferMsg(List<WelroNiaTransferMsg> aWelroNiaTransferMsg)
        {
            // Sends one raw message per list entry to its device and stores the reply in
            // nInputData, returning the same list changed in place. Names are resolved and
            // statuses set as in the EEPROM methods. Opcode and output data pass through
            // unchanged, while a negative nRS485Address or nSubAddress is replaced by the device's
            // own value.
            long nEnterTime, nExitTime;

            int nWelroNiaTransferMsg;
            WelroNiaDevice cDevice;
            WelroNiaSampler cSampler;
            bool fDone;
            int nAddress;
            int? nDeviceIndex;

            lock (cProgramMutuallyExclusive)
            {
                nEnterTime = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace)
                    {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nEnterTime) + " ; "
                            + "TransferMessage aWelroNiaTranferMsg " + WelroNiaTrace.TransferMsgToString(aWelroNiaTransferMsg) + " ) ; ");
                    }

                    // ---

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        ResetSampling();

                        fDone = true;

                        if (aWelroNiaTransferMsg != null)
                        {
                            foreach (WelroNiaTransferMsg cWelroNiaTransferMsg in aWelroNiaTransferMsg)
                            {
                                if (cWelroNiaTransferMsg.cDeviceName != null)
                                {
                                    nDeviceIndex = (int?)cHashTableSelectedDevices[cWelroNiaTransferMsg.cDeviceName];
                                    if (nDeviceIndex != null)
                                    {
                                        cWelroNiaTransferMsg.nDeviceIndex = nDeviceIndex.Value;
                                        cWelroNiaTransferMsg.nStatus = 0;
                                    }
                                    else
                                    {
                                        cWelroNiaTransferMsg.nStatus = 2;
                                    }
                                }
                                else
                                {
                                    cWelroNiaTransferMsg.nStatus = 0;
                                }
                            }

                            for (nWelroNiaTransferMsg = 0; nWelroNiaTransferMsg < aWelroNiaTransferMsg.Count; nWelroNiaTransferMsg++)
                            {
                                if (aWelroNiaTransferMsg[nWelroNiaTransferMsg].nStatus == 0)
                                {
                                    if (aWelroNiaTransferMsg[nWelroNiaTransferMsg].nDeviceIndex >= 0 && aWelroNiaTransferMsg[nWelroNiaTransferMsg].nDeviceIndex < aSelectedDevices.Count)
                                    {
                                        cDevice = aSelectedDevices[aWelroNiaTransferMsg[nWelroNiaTransferMsg].nDeviceIndex];

                                        // The default comes from the device's sensor entry and is
                                        // written back into the entry, so the caller sees the
                                        // address actually used. Zero or positive values are sent
                                        // as given, even when they differ from the device's own
                                        // address.
                                        if (aWelroNiaTransferMsg[nWelroNiaTransferMsg].nRS485Address < 0)
                                        {
                                            aWelroNiaTransferMsg[nWelroNiaTransferMsg].nRS485Address = cDevice.cSensorsEntry.nRS485Address;
                                        }
                                        if (aWelroNiaTransferMsg[nWelroNiaTransferMsg].nSubAddress < 0)
                                        {
                                            aWelroNiaTransferMsg[nWelroNiaTransferMsg].nSubAddress = cDevice.cSensorsEntry.nSubAddress;
                                        }

                                        // The request goes onto the device's nTransferMsg_ fields
                                        // because the sampler receives only the device and
                                        // timings. The reply comes back the same way, in
                                        // nTransferMsg_InputData.
                                        cDevice.nTransferMsg_RS485Address = aWelroNiaTransferMsg[nWelroNiaTransferMsg].nRS485Address;
                                        cDevice.nTransferMsg_SubAddress = aWelroNiaTransferMsg[nWelroNiaTransferMsg].nSubAddress;
                                        cDevice.nTransferMsg_Opcode = aWelroNiaTransferMsg[nWelroNiaTransferMsg].nOpcode;
                                        cDevice.nTransferMsg_OutputData = aWelroNiaTransferMsg[nWelroNiaTransferMsg].nOutputData;

                                        // nAddress counts attempts here, not addresses: up to ten,
                                        // stopping at the first success.
                                        for (nAddress = 0; nAddress < 10; nAddress++)
                                        {
                                            cSampler = new WelroNiaSampler(this);
                                            if (cSampler.TransferMsg(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                                            {
                                                // Only a successful exchange copies the reply, and
                                                // the entry's status stays 0.
                                                aWelroNiaTransferMsg[nWelroNiaTransferMsg].nInputData = cDevice.nTransferMsg_InputData;
                                                break;
                                            }
                                        }

                                        // After ten failures the entry gets status 1, and its
                                        // nInputData keeps whatever the caller put there.
                                        if (nAddress == 10)
                                        {
                                            aWelroNiaTransferMsg[nWelroNiaTransferMsg].nStatus = 1;
                                        }
                                    }
                                    else
                                    {
                                        aWelroNiaTransferMsg[nWelroNiaTransferMsg].nStatus = 2;
                                        fDone = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        fDone = false;
                    }

                    if (fTrace)
                    {
                        nExitTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) + " ; { ExecTimeSpan "
                            + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    }
                }
                catch (Exception e)
                {
                    nExitTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message + " } ; "
                        + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExitTime - nEnterTime) + " }");
                    fDone = false;
                }
            }

            return aWelroNiaTransferMsg;
        }

        // --- _SwitchBoxPower ---

        private WelroNiaSwitchBoxPowerState _SwitchBoxPower(WelroNiaPort cPort, WelroNiaSwitchBoxPowerState eSwitchBoxPowerControl)
        {
            // Asks the switch box on an open port for a power change and reports the state it
            // answers with. A temporary ZeroPlus device object on that port carries the request to
            // address 254, sub-address 1, opcode 1. The output word depends on the requested
            // control, with a third word used for any control other than psOn or psOff. The result
            // is psCommError when the port is not open, and psNoSwitchBoxDevice when ten attempts
            // bring no reply.
            WelroNiaSwitchBoxPowerState eSwitchBoxPowerState;

            if (cPort.IsOpen())
            {
                //	SwitchBox
                WelroNiaDevice cDevice = new WelroNiaDevice(cPort);
                // The device object exists only to carry this one message and is not added to any
                // device list.
                cDevice.cSensorsEntry.eType = WelroNiaDeviceType.ZeroPlus;
                cDevice.nTransferMsg_RS485Address = 254;
                cDevice.nTransferMsg_SubAddress = 1;
                cDevice.nTransferMsg_Opcode = 1;
                switch (eSwitchBoxPowerControl)
                {
                    case WelroNiaSwitchBoxPowerState.psOn:
                        cDevice.nTransferMsg_OutputData = unchecked((int)0xAA555501);
                        break;
                    case WelroNiaSwitchBoxPowerState.psOff:
                        cDevice.nTransferMsg_OutputData = unchecked((int)0xAA555510);
                        break;
                    default:
                        cDevice.nTransferMsg_OutputData = unchecked((int)0xAA555500);
                        break;
                }

                // Default kept if every attempt fails, so a port that never answers reads as
                // having no switch box.
                eSwitchBoxPowerState = WelroNiaSwitchBoxPowerState.psNoSwitchBoxDevice;

                for (int nAddress = 0; nAddress < 10; nAddress++)
                {
                    WelroNiaSampler cSampler = new WelroNiaSampler(this);
                    if (cSampler.TransferMsg(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1))
                    {
                        // Only the lowest bit of the reply is read: set means psOn, clear means
                        // psOff. An input of 0x00000003 gives psOn, and 0x00000002 gives psOff.
                        if ((cDevice.nTransferMsg_InputData & 0x00000001) == 0x00000001)
                        {
                            eSwitchBoxPowerState = WelroNiaSwitchBoxPowerState.psOn;
                        }
                        else
                        {
                            eSwitchBoxPowerState = WelroNiaSwitchBoxPowerState.psOff;
                        }
                        break;
                    }
                }
            }
            else
            {
                eSwitchBoxPowerState = WelroNiaSwitchBoxPowerState.psCommError;
            }

            return eSwitchBoxPowerState;
        }

        /// <summary>
        /// Thread body for one port in the multi-port path below. It runs on a helper WelroNia
        /// whose cSwitchBoxPower_Port and eSwitchBoxPower_SwitchBoxPowerControl were set before its
        /// thread was started.
        /// </summary>
        private void _SwitchBoxPowerProgram()
        {
            eSwitchBoxPower_SwitchBoxPowerState = _SwitchBoxPower(cSwitchBoxPower_Port, eSwitchBoxPower_SwitchBoxPowerControl);

            // Cleared only after the result is stored, because the waiting thread reads
            // eSwitchBoxPower_SwitchBoxPowerState as soon as every pending flag is false.
            fSwitchBoxPower_Pending = false;
        }

        /// <summary>
        /// Applies one power control to the switch box on each named port and returns one state per
        /// name, in aPortName order. Several names run in parallel with one thread and one helper
        /// WelroNia per port, a single name runs on the calling thread, and an empty list returns
        /// an empty list. Ports already in aSelectedPorts are borrowed and get their old message
        /// type back; other names get a new port that is closed and disposed afterwards.
        /// </summary>
        private List<WelroNiaSwitchBoxPowerState> _SwitchBoxPower(List<string> aPortName, WelroNiaSwitchBoxPowerState eSwitchBoxPowerControl)
        {
            // ResetSampling runs once before any branch, including the empty one.
            ResetSampling();

            List<WelroNiaSwitchBoxPowerState> aSwitchBoxPowerState = new List<WelroNiaSwitchBoxPowerState>();

            if (aPortName.Count > 1)
            {
                int nPorts;
                int nPort;

                // Four parallel lists indexed by port position: the helper instance, its thread,
                // whether its port was created here, and the saved message type to restore.
                List<WelroNia> cWelroNia = new List<WelroNia>(aPortName.Count);
                List<Thread> cThread = new List<Thread>(aPortName.Count);
                List<bool> fFreePort = new List<bool>(aPortName.Count);
                List<WelroNiaMsgType> eMsgType = new List<WelroNiaMsgType>(aPortName.Count);

                for (nPort = 0; nPort < aPortName.Count; nPort++)
                {
                    // Each port gets its own WelroNia instance so the worker threads never share the
                    // per-call fields (port, control, result, pending flag) that
                    // _SwitchBoxPowerProgram reads and writes.
                    cWelroNia.Add(new WelroNia(false, false));
                    fFreePort.Add(false);
                    eMsgType.Add(WelroNiaMsgType.None);
                }

                for (nPort = 0; nPort < aPortName.Count; nPort++)
                {
                    cWelroNia[nPort].cSwitchBoxPower_Port = null;

                    // The name match is case-sensitive. A name found in aSelectedPorts borrows
                    // that port object, so the helper and this instance share it.
                    for (nPorts = 0; nPorts < aSelectedPorts.Count; nPorts++)
                    {
                        if (string.Compare(aPortName[nPort], aSelectedPorts[nPorts].cName) == 0)
                        {
                            cWelroNia[nPort].cSwitchBoxPower_Port = aSelectedPorts[nPorts];
                            break;
                        }
                    }
                    if (cWelroNia[nPort].cSwitchBoxPower_Port != null)
                    {
                        // The port's current message type is saved so it can be restored after the
                        // switch-box exchange, which always runs at WelroNia_57600.
                        eMsgType[nPort] = cWelroNia[nPort].cSwitchBoxPower_Port.eMsgType;
                        cWelroNia[nPort].cSwitchBoxPower_Port.AssignMsgType(WelroNiaMsgType.WelroNia_57600);
                        fFreePort[nPort] = false;
                    }
                    else
                    {
                        // A name not among the selected ports gets a new WelroNiaPort with index
                        // 0, which this call owns and frees after the threads finish.
                        cWelroNia[nPort].cSwitchBoxPower_Port = new WelroNiaPort(0, aPortName[nPort]);
                        cWelroNia[nPort].cSwitchBoxPower_Port.AssignMsgType(WelroNiaMsgType.WelroNia_57600);
                        fFreePort[nPort] = true;
                    }
                    // Each helper sees exactly one selected port and the PortsSelected state, and
                    // has its control and pending flag set before its thread is created.
                    cWelroNia[nPort].aSelectedPorts.Clear();
                    cWelroNia[nPort].aSelectedPorts.Add(cWelroNia[nPort].cSwitchBoxPower_Port);

                    cWelroNia[nPort].eState = WelroNiaState.PortsSelected;
                    cWelroNia[nPort].eSwitchBoxPower_SwitchBoxPowerControl = eSwitchBoxPowerControl;
                    cWelroNia[nPort].fSwitchBoxPower_Pending = true;

                    // The thread runs the instance method of that port's own WelroNia, not this one,
                    // so the result lands in cWelroNia[nPort].eSwitchBoxPower_SwitchBoxPowerState.
                    cThread.Add(new Thread(new ThreadStart(cWelroNia[nPort]._SwitchBoxPowerProgram)));
                }

                // Threads start only after every helper is fully set up, so no worker reads a
                // half-filled instance.
                for (nPort = 0; nPort < aPortName.Count; nPort++)
                {
                    cThread[nPort].Start();
                }

                for (; ; )
                {
                    // fPending stays true only if no helper's fSwitchBoxPower_Pending is still
                    // set. The loop polls every 100 ms and has no other exit, so the call blocks
                    // until every worker has stored its result.
                    bool fPending = true;
                    for (nPort = 0; nPort < aPortName.Count; nPort++)
                    {
                        fPending = fPending && !cWelroNia[nPort].fSwitchBoxPower_Pending;
                    }

                    if (fPending)
                    {
                        break;
                    }

                    Thread.Sleep(100);
                }

                for (nPort = 0; nPort < aPortName.Count; nPort++)
                {
                    // Ports created by this call are closed, disposed and dropped, followed by a
                    // forced garbage collection and finalizer wait. Borrowed ports instead get
                    // back the message type saved before the exchange.
                    if (fFreePort[nPort])
                    {
                        cWelroNia[nPort].cSwitchBoxPower_Port.Close();
                        cWelroNia[nPort].cSwitchBoxPower_Port.Dispose();
                        cWelroNia[nPort].cSwitchBoxPower_Port = null;

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                    else
                    {
                        cWelroNia[nPort].cSwitchBoxPower_Port.AssignMsgType(eMsgType[nPort]);
                    }
                }

                // Results are gathered in aPortName order, so entry i of the returned list belongs
                // to aPortName[i].
                for (nPort = 0; nPort < aPortName.Count; nPort++)
                {
                    aSwitchBoxPowerState.Add(cWelroNia[nPort].eSwitchBoxPower_SwitchBoxPowerState);
                }

                for (nPort = 0; nPort < aPortName.Count; nPort++)
                {
                    // The helpers are dropped here; the borrowed ports they pointed to stay in
                    // this instance's aSelectedPorts.
                    cWelroNia[nPort] = null;
                }

                return aSwitchBoxPowerState;
            }
            else if (aPortName.Count == 1)
            {
                // One name: the same borrow-or-create steps as the parallel path, but the exchange
                // runs on this instance and thread, without a helper.
                bool fFreePort;
                WelroNiaMsgType eMsgType = WelroNiaMsgType.None;

                WelroNiaPort cPort = null;

                for (int nPorts = 0; nPorts < aSelectedPorts.Count; nPorts++)
                {
                    if (string.Compare(aPortName[0], aSelectedPorts[nPorts].cName) == 0)
                    {
                        cPort = aSelectedPorts[nPorts];
                        break;
                    }
                }
                if (cPort != null)
                {
                    eMsgType = cPort.eMsgType;
                    cPort.AssignMsgType(WelroNiaMsgType.WelroNia_57600);
                    fFreePort = false;
                }
                else
                {
                    cPort = new WelroNiaPort(0, aPortName[0]);
                    cPort.AssignMsgType(WelroNiaMsgType.WelroNia_57600);
                    fFreePort = true;
                }

                // The single result is whatever the port exchange returns, including psCommError
                // when this port is not open.
                aSwitchBoxPowerState.Add(this._SwitchBoxPower(cPort, eSwitchBoxPowerControl));

                if (fFreePort)
                {
                    cPort.Close();
                    cPort.Dispose();
                    cPort = null;

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                else
                {
                    // The borrowed port gets back the message type it had before the
                    // WelroNia_57600 exchange.
                    cPort.AssignMsgType(eMsgType);
                }

                return aSwitchBoxPowerState;
            }
            else
            {
                // No names: no exchange and an empty list.
                return aSwitchBoxPowerState;
            }
        }
    }
}
