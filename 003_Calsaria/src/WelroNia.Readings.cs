/*
 * Reads and writes per-sensor values for the devices in aSelectedDevices: absolute and relative
 * zero angle, raw angle and temperature. It also queues callbacks for sampled temperature. Every
 * public method takes cProgramMutuallyExclusive and acts only while eState is DevicesConnected.
 * The synchronous methods call ResetSampling and then run a fresh WelroNiaSampler for each device,
 * passing the device and two timing values from its port. Read results come back through fields on
 * the shared WelroNiaDevice, such as fOperationCompleted and nAbsZeroAngle, and are copied into
 * WelroNiaValue entries whose names are filled in after the lock is released. Write methods return
 * one bool that any single failure turns false.
 */
using System;
using System.Collections.Generic;

namespace Calsaria
{ 
    public partial class WelroNia : IFWelroNia
    {
        /// <summary>
        /// Reads the absolute zero angle from one selected device or from all of them and returns
        /// one WelroNiaValue per device tried. A negative nDeviceIndex reads every entry of
        /// aSelectedDevices in order, and an index from 0 to Count-1 reads only that device. An
        /// index of Count or more, or any state other than DevicesConnected, returns an empty list.
        /// An exception inside the lock is traced and also yields an empty list.
        /// </summary>
        public List<WelroNiaValue> ReadAbsZeroAngle(int nDeviceIndex) // Thread-Safe, Call-Async-Methods
        {
            // Holds the result. It is null only after the catch block runs, and that null is
            // replaced right after the lock.
            List<WelroNiaValue> aAbsZeroAngles;
            // Taken inside the lock, so the traced ExecTimeSpan measures the sensor work and not
            // the time spent waiting for the lock.
            long nDateTimeBegin;
            long nDateTimeEnd;
            int nLoopDeviceIndex;
            WelroNiaDevice cDevice;

            // Every method in this file locks this same object, so two calls such as a read and a
            // write never reach the sensors at the same time.
            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    // The entry trace shows the requested index. The closing trace below pairs
                    // with it and adds the elapsed time.
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadAbsZeroAngle( nDeviceIndex " + WelroNiaTrace.IntegerToString(nDeviceIndex) + " ) ; "); }

                    // OUT
                    aAbsZeroAngles = new WelroNiaValues();

                    // When the devices are not connected, nothing is sent and the list stays
                    // empty; no CommunicationFailure entries are produced in this case.
                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();
                        
                        // Channel
                        if (nDeviceIndex < 0)
                        {
                            // Reached for any negative nDeviceIndex. For example, -1 with three
                            // selected devices reads indices 0, 1 and 2 one after another and
                            // returns three entries in that order. Each entry carries its own loop
                            // index.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                // The sampler receives this same device object, and its outcome is
                                // read back from the device's fields below rather than from a
                                // return value.
                                cDevice = aSelectedDevices[nLoopDeviceIndex];

                                // Sensor-Meßvorgang-Abarbeitung-Synchron
                                new WelroNiaSampler(this).ReadAbsZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                // fOperationCompleted, as left by the sampler call just made,
                                // chooses between a value entry and a failure entry. Either way
                                // the device gets exactly one entry.
                                if (cDevice.fOperationCompleted)
                                {
                                    // Success entry: UnusedX00 for both status and frame type, the
                                    // angle from cDevice.nAbsZeroAngle, and zero for the two
                                    // trailing long arguments. The names are added after the lock.
                                    aAbsZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex, 
                                        WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nAbsZeroAngle, 
                                        0L, 0L));
                                }
                                else
                                {
                                    // Failure entry: status CommunicationFailure with value 0.
                                    // Callers must test the status, because the value alone cannot
                                    // tell a real zero angle from a failed read.
                                    aAbsZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                        0L, 0L));
                                }
                            }
                        }
                        // Sensor
                        else if (nDeviceIndex < aSelectedDevices.Count)
                        {
                            // nDeviceIndex is known here to lie between 0 and Count-1, so this
                            // index stays in range.
                            cDevice = aSelectedDevices[nDeviceIndex];

                            // Sensor-Meßvorgang-Abarbeitung-Synchron
                            new WelroNiaSampler(this).ReadAbsZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                            // The same completion test as in the all-devices loop, applied to the
                            // single device.
                            if (cDevice.fOperationCompleted)
                            {
                                aAbsZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nAbsZeroAngle,
                                    0L, 0L));
                            }
                            else
                            {
                                // Unlike the loop, this branch records the caller's nDeviceIndex,
                                // which names the same position.
                                aAbsZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex, 
                                    WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                    0L, 0L));
                            }
                        }
                    }

                    // The closing trace lists every entry gathered and the span since
                    // nDateTimeBegin.
                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aAbsZeroAngle " + WelroNiaTrace.ValuesToString(aAbsZeroAngles) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    // The catch block calls TraceString whether or not fTrace is set.
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    // The printed time comes from a fresh DateTimeNow call, not from nDateTimeEnd,
                    // so the two come from separate clock reads.
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Null marks the failure. Any entries gathered before the exception are
                    // discarded, so the caller gets no partial result.
                    aAbsZeroAngles = null;
                }
            }

            // Runs after the lock is released. A failed call therefore returns an empty list,
            // never null.
            if (aAbsZeroAngles == null) { aAbsZeroAngles = new WelroNiaValues(); }

            foreach (WelroNiaValue cAbsZeroAngle in aAbsZeroAngles)
            {
                // The stored nDeviceIndex and nPortIndex point back into aSelectedDevices and
                // aSelectedPorts. They supply the serial number as cDeviceName and the port's
                // cName. These assignments happen outside the lock.
                cAbsZeroAngle.cDeviceName = aSelectedDevices[cAbsZeroAngle.nDeviceIndex].cSensorsEntry.cSerialNr;
                cAbsZeroAngle.cPortName = aSelectedPorts[cAbsZeroAngle.nPortIndex].cName;
            }

            return aAbsZeroAngles;
        }

        /// <summary>
        /// Reads the absolute zero angle from devices chosen by serial number. For each name in
        /// aDeviceNames, in order, every selected device whose cSensorsEntry.cSerialNr equals that
        /// name is read. A name listed twice is read twice, and a name that matches nothing adds no
        /// entry at all, not even a failure entry. A null list gives an empty result.
        /// </summary>
        public List<WelroNiaValue> ReadAbsZeroAngle(List<string> aDeviceNames) // Thread-Safe, Call-Async-Methods
        {
            List<WelroNiaValue> aAbsZeroAngles;
            long nDateTimeBegin;
            long nDateTimeEnd;
            WelroNiaDevice cDevice;
            int nLoopDeviceIndex;

            // Locking, timing and tracing follow the same pattern as the index-based overload.
            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    // NamesToString logs the requested serial numbers as given, before any
                    // matching.
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadAbsZeroAngle( aDeviceNames " + WelroNiaTrace.NamesToString(aDeviceNames) + " ) ; "); }

                    // OUT
                    aAbsZeroAngles = new WelroNiaValues();

                    // If the devices are not connected, the names are ignored and the list stays
                    // empty.
                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();
                        
                        // Channel aaDevices
                        if (aDeviceNames != null) foreach (string cDeviceName in aDeviceNames)
                        {
                            // This scan does not stop at a match, so if two selected devices share
                            // a serial number, both are read. For example, names A then B, with A
                            // at position 0 and B at position 2, give entries with nDeviceIndex 0
                            // and then 2.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                // string.Compare with two arguments is case-sensitive, so a serial
                                // number that differs only in letter case does not match. A result
                                // of 0 means equal.
                                if (string.Compare(cDeviceName, aSelectedDevices[nLoopDeviceIndex].cSensorsEntry.cSerialNr) == 0)
                                {
                                    // The matched device is handled exactly as in the index-based
                                    // overload.
                                    cDevice = aSelectedDevices[nLoopDeviceIndex];

                                    // Sensor-Meßvorgang-Abarbeitung-Synchron
                                    new WelroNiaSampler(this).ReadAbsZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                    if (cDevice.fOperationCompleted)
                                    {
                                        // Storing the matched position lets the name lookup after
                                        // the lock find this same device.
                                        aAbsZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                            WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nAbsZeroAngle,
                                            0L, 0L));
                                    }
                                    else
                                    {
                                        // A matched device that fails still gets a
                                        // CommunicationFailure entry with value 0; only unmatched
                                        // names go unreported.
                                        aAbsZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                            WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                            0L, 0L));
                                    }
                                }
                            }
                        }
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aAbsZeroAngle " + WelroNiaTrace.ValuesToString(aAbsZeroAngles) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // As in the other reads, an exception discards all entries gathered so far.
                    aAbsZeroAngles = null;
                }
            }

            // Guarantees a non-null return.
            if (aAbsZeroAngles == null) { aAbsZeroAngles = new WelroNiaValues(); }

            foreach (WelroNiaValue cAbsZeroAngle in aAbsZeroAngles)
            {
                // Sets cDeviceName from the device at the stored index. For an entry added by a
                // name match, that is the serial number that matched.
                cAbsZeroAngle.cDeviceName = aSelectedDevices[cAbsZeroAngle.nDeviceIndex].cSensorsEntry.cSerialNr;
                cAbsZeroAngle.cPortName = aSelectedPorts[cAbsZeroAngle.nPortIndex].cName;
            }

            return aAbsZeroAngles;
        }

        /// <summary>
        /// Same flow as ReadAbsZeroAngle(int), but it runs the sampler's ReadRelZeroAngle and
        /// reports cDevice.nRelZeroAngle. A negative index reads all devices, an in-range index
        /// reads one, and anything else returns an empty list.
        /// </summary>
        public List<WelroNiaValue> ReadRelZeroAngle(int nDeviceIndex) // Thread-Safe, Call-Async-Methods
        {
            List<WelroNiaValue> aRelZeroAngles;
            long nDateTimeBegin;
            long nDateTimeEnd;
            int nLoopDeviceIndex;
            WelroNiaDevice cDevice;

            // Shares cProgramMutuallyExclusive with the absolute-angle methods, so relative and
            // absolute reads never interleave.
            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadRelZeroAngle( nDeviceIndex " + WelroNiaTrace.IntegerToString(nDeviceIndex) + " ) ; "); }

                    // OUT
                    aRelZeroAngles = new WelroNiaValues();

                    // Outside DevicesConnected, the result is an empty list.
                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();
                        
                        // Channel
                        if (nDeviceIndex < 0)
                        {
                            // Reads each selected device in index order.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                cDevice = aSelectedDevices[nLoopDeviceIndex];

                                // Sensor-Meßvorgang-Abarbeitung-Synchron
                                new WelroNiaSampler(this).ReadRelZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                // The relative angle is taken only when the sampler left
                                // fOperationCompleted set.
                                if (cDevice.fOperationCompleted)
                                {
                                    aRelZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nRelZeroAngle,
                                        0L, 0L));
                                }
                                else
                                {
                                    // On failure the value is 0 with status CommunicationFailure.
                                    // Test the status, not the value.
                                    aRelZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                        0L, 0L));
                                }
                            }
                        }
                        // Sensor
                        else if (nDeviceIndex < aSelectedDevices.Count)
                        {
                            // Single device, index already checked against Count.
                            cDevice = aSelectedDevices[nDeviceIndex];

                            // Sensor-Meßvorgang-Abarbeitung-Synchron
                            new WelroNiaSampler(this).ReadRelZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                            if (cDevice.fOperationCompleted)
                            {
                                aRelZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nRelZeroAngle,
                                    0L, 0L));
                            }
                            else
                            {
                                aRelZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                    0L, 0L));
                            }
                        }
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aRelZeroAngle " + WelroNiaTrace.ValuesToString(aRelZeroAngles) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Null here becomes an empty list after the lock.
                    aRelZeroAngles = null;
                }
            }

            if (aRelZeroAngles == null) { aRelZeroAngles = new WelroNiaValues(); }

            foreach (WelroNiaValue cRelZeroAngle in aRelZeroAngles)
            {
                // Names are filled in from the stored indices after the lock is released.
                cRelZeroAngle.cDeviceName = aSelectedDevices[cRelZeroAngle.nDeviceIndex].cSensorsEntry.cSerialNr;
                cRelZeroAngle.cPortName = aSelectedPorts[cRelZeroAngle.nPortIndex].cName;
            }

            return aRelZeroAngles;
        }

        /// <summary>
        /// Name-based counterpart of ReadRelZeroAngle(int). It matches on serial number like
        /// ReadAbsZeroAngle(List&lt;string&gt;). Every matching device is read, unmatched names add
        /// nothing, and a null list yields an empty result.
        /// </summary>
        public List<WelroNiaValue> ReadRelZeroAngle(List<string> aDeviceNames) // Thread-Safe, Call-Async-Methods
        {
            List<WelroNiaValue> aRelZeroAngles;
            long nDateTimeBegin;
            long nDateTimeEnd;
            WelroNiaDevice cDevice;
            int nLoopDeviceIndex;

            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadRelZeroAngle( aDeviceNames " + WelroNiaTrace.NamesToString(aDeviceNames) + " ) ; "); }

                    // OUT
                    aRelZeroAngles = new WelroNiaValues();

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();
                        
                        // Channel aaDevices
                        if (aDeviceNames != null) foreach (string cDeviceName in aDeviceNames)
                        {
                            // Full scan without break, so duplicate serial numbers among the
                            // selected devices each produce an entry.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                // Case-sensitive comparison against the device's serial number.
                                if (string.Compare(cDeviceName, aSelectedDevices[nLoopDeviceIndex].cSensorsEntry.cSerialNr) == 0)
                                {
                                    cDevice = aSelectedDevices[nLoopDeviceIndex];

                                    // Sensor-Meßvorgang-Abarbeitung-Synchron
                                    new WelroNiaSampler(this).ReadRelZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                    if (cDevice.fOperationCompleted)
                                    {
                                        // Records the matched position so the names after the lock
                                        // resolve to this device.
                                        aRelZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                            WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nRelZeroAngle,
                                            0L, 0L));
                                    }
                                    else
                                    {
                                        // Failure entries still carry the port and device index,
                                        // so they receive names as well.
                                        aRelZeroAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                            WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                            0L, 0L));
                                    }
                                }
                            }
                        }
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aRelZeroAngle " + WelroNiaTrace.ValuesToString(aRelZeroAngles) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Drops all collected entries when an exception occurs.
                    aRelZeroAngles = null;
                }
            }

            if (aRelZeroAngles == null) { aRelZeroAngles = new WelroNiaValues(); }

            foreach (WelroNiaValue cRelZeroAngle in aRelZeroAngles)
            {
                cRelZeroAngle.cDeviceName = aSelectedDevices[cRelZeroAngle.nDeviceIndex].cSensorsEntry.cSerialNr;
                cRelZeroAngle.cPortName = aSelectedPorts[cRelZeroAngle.nPortIndex].cName;
            }

            return aRelZeroAngles;
        }

        /// <summary>
        /// Writes one absolute zero angle per entry to the device that entry points to. It returns
        /// false when the devices are not connected, when an entry's device index is Count or more,
        /// when any sampler write reports failure, or when an exception is caught. Every entry is
        /// attempted even after an earlier one fails, and writes that succeeded are not undone.
        /// With a null list while connected, it returns true having written nothing.
        /// </summary>
        public bool WriteAbsZeroAngle(List<WelroNiaValue> aAbsZeroAngles) // Thread-Safe, Call-Async-Methods
        {
            long nDateTimeBegin;
            long nDateTimeEnd;
            int nLoopAbsZeroAnglesIndex;
            WelroNiaDevice cDevice;
            // Starts true once connected and is only ever cleared, so a single failing entry makes
            // the whole result false.
            bool fDone;

            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    // Logs the entries as passed in, before their names are resolved to device
                    // indices.
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + 
                        " ; WriteAbsZeroAngle( aAbsZeroAngle " + WelroNiaTrace.ValuesToString(aAbsZeroAngles) + " ) ; "); }

                    // When not connected, neither pass runs and the caller's entries are left
                    // unmodified.
                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();

                        // The result stays true unless some entry fails below.
                        fDone = true;

                        // verifizieren
                        if (aAbsZeroAngles != null)
                        {
                            // First pass: an entry with a non-empty cDeviceName gets its
                            // nDeviceIndex overwritten with the position of the matching selected
                            // device. This changes the caller's objects. Entries with a null or
                            // empty name, or a name that matches no device, keep whatever
                            // nDeviceIndex they arrived with.
                            foreach (WelroNiaValue cAbsZeroAngle in aAbsZeroAngles)
                            {
                                // The null test must come before reading Length below.
                                if (cAbsZeroAngle.cDeviceName != null)
                                {
                                    if (cAbsZeroAngle.cDeviceName.Length > 0)
                                    {
                                        // The same counter is reused here to walk device
                                        // positions; the second pass resets it.
                                        for (nLoopAbsZeroAnglesIndex = 0; nLoopAbsZeroAnglesIndex < aSelectedDevices.Count; nLoopAbsZeroAnglesIndex++)
                                        {
                                            // Case-sensitive match against the selected device's
                                            // serial number.
                                            if (string.Compare(cAbsZeroAngle.cDeviceName, aSelectedDevices[nLoopAbsZeroAnglesIndex].cSensorsEntry.cSerialNr) == 0)
                                            {
                                                cAbsZeroAngle.nDeviceIndex = nLoopAbsZeroAnglesIndex;
                                                // Stopping at the first match means that, with
                                                // duplicate serial numbers, the lowest index is
                                                // used.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Channel
                            for (nLoopAbsZeroAnglesIndex = 0; nLoopAbsZeroAnglesIndex < aAbsZeroAngles.Count; nLoopAbsZeroAnglesIndex++)
                            {
                                // Second pass in list order. Only the upper bound is checked here.
                                // An index of Count or more skips the write and marks the result
                                // false.
                                if (aAbsZeroAngles[nLoopAbsZeroAnglesIndex].nDeviceIndex < aSelectedDevices.Count)
                                {
                                    cDevice = aSelectedDevices[aAbsZeroAngles[nLoopAbsZeroAnglesIndex].nDeviceIndex];
                                    // The new angle is stored on the shared device object before
                                    // the sampler runs with that device.
                                    cDevice.nAbsZeroAngle = aAbsZeroAngles[nLoopAbsZeroAnglesIndex].nValue;

                                    // Sensor-Meßvorgang-Abarbeitung-Synchron
                                    if (new WelroNiaSampler(this).WriteAbsZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime()))
                                    {
                                        // fDone bleibt!
                                    }
                                    else
                                    {
                                        // Here the sampler's bool return decides success, unlike
                                        // the reads, which test fOperationCompleted afterwards.
                                        fDone = false;
                                    }
                                }
                                else
                                {
                                    // Nothing is sent for this entry, and the loop continues with
                                    // the next one.
                                    fDone = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without connected devices, nothing is written and the list is left as it
                        // is.
                        fDone = false;
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        // The closing trace shows only the overall flag, not which entry failed.
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) +
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Writes that completed before the exception stay on the devices, yet the
                    // result is false.
                    fDone = false;
                }
            }

            return fDone;
        }

        /// <summary>
        /// Same as WriteAbsZeroAngle, but it stores nRelZeroAngle and calls the sampler's
        /// WriteRelZeroAngle. Names are resolved first, then each entry is written in order. Any
        /// failure, out-of-range index or exception clears the result, and a null list while
        /// connected returns true.
        /// </summary>
        public bool WriteRelZeroAngle(List<WelroNiaValue> aRelZeroAngle) // Thread-Safe, Call-Async-Methods
        {
            long nDateTimeBegin;
            long nDateTimeEnd;
            int nLoopAbsZeroAnglesIndex;
            WelroNiaDevice cDevice;
            bool fDone;

            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + 
                        " ; WriteRelZeroAngle( aRelZeroAngle " + WelroNiaTrace.ValuesToString(aRelZeroAngle) + " ) ; "); }

                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();

                        // Only cleared afterwards, never set back to true.
                        fDone = true;

                        // verifizieren
                        if (aRelZeroAngle != null)
                        {
                            // Rewrites nDeviceIndex on each entry whose non-empty name matches a
                            // selected serial number. Unnamed or unmatched entries keep their
                            // incoming index.
                            foreach (WelroNiaValue cRelZeroAngle in aRelZeroAngle)
                            {
                                if (cRelZeroAngle.cDeviceName != null)
                                {
                                    if (cRelZeroAngle.cDeviceName.Length > 0)
                                    {
                                        for (nLoopAbsZeroAnglesIndex = 0; nLoopAbsZeroAnglesIndex < aSelectedDevices.Count; nLoopAbsZeroAnglesIndex++)
                                        {
                                            if (string.Compare(cRelZeroAngle.cDeviceName, aSelectedDevices[nLoopAbsZeroAnglesIndex].cSensorsEntry.cSerialNr) == 0)
                                            {
                                                cRelZeroAngle.nDeviceIndex = nLoopAbsZeroAnglesIndex;
                                                // The first matching device wins when serial numbers
                                                // repeat.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Channel
                            for (nLoopAbsZeroAnglesIndex = 0; nLoopAbsZeroAnglesIndex < aRelZeroAngle.Count; nLoopAbsZeroAnglesIndex++)
                            {
                                // An index of Count or more clears fDone and skips this entry.
                                if (aRelZeroAngle[nLoopAbsZeroAnglesIndex].nDeviceIndex < aSelectedDevices.Count)
                                {
                                    cDevice = aSelectedDevices[aRelZeroAngle[nLoopAbsZeroAnglesIndex].nDeviceIndex];
                                    // Set on the device before the sampler call that is handed
                                    // that device.
                                    cDevice.nRelZeroAngle = aRelZeroAngle[nLoopAbsZeroAnglesIndex].nValue;

                                    // Sensor-Meßvorgang-Abarbeitung-Synchron
                                    if (new WelroNiaSampler(this).WriteRelZeroAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime()))
                                    {
                                        // fDone bleibt!
                                    }
                                    else
                                    {
                                        // One failed write makes the result false while the
                                        // remaining entries are still written.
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
                        // Returns false without touching the list when the devices are not
                        // connected.
                        fDone = false;
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) +
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Any writes already completed remain in effect.
                    fDone = false;
                }
            }

            return fDone;
        }

        // Lese-Funktion
        public List<WelroNiaValue> ReadRawAngle(int nDeviceIndex) // Thread-Safe, Call-Async-Methods
        {
            // Reads cDevice.nRawAngle through the sampler's ReadRawAngle, using the same index
            // rules as ReadAbsZeroAngle(int). A negative index reads all devices, 0 to Count-1
            // reads one, and a larger index or a disconnected state returns an empty list.
            List<WelroNiaValue> aRawAngles;
            long nDateTimeBegin;
            long nDateTimeEnd;
            int nLoopDeviceIndex;
            WelroNiaDevice cDevice;

            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadRawAngle( nDeviceIndex " + WelroNiaTrace.IntegerToString(nDeviceIndex) + " ) ; "); }

                    // OUT
                    aRawAngles = new WelroNiaValues();

                    // Outside DevicesConnected, nothing is sent and the empty list is returned.
                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();
                        
                        // Channel
                        if (nDeviceIndex < 0)
                        {
                            // Reads every selected device in order, one entry each.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                cDevice = aSelectedDevices[nLoopDeviceIndex];

                                // Sensor-Meßvorgang-Abarbeitung-Synchron
                                new WelroNiaSampler(this).ReadRawAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                // A successful read reports the raw angle left on the device by
                                // the sampler.
                                if (cDevice.fOperationCompleted)
                                {
                                    aRawAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nRawAngle,
                                        0L, 0L));
                                }
                                else
                                {
                                    // A failed read gives a CommunicationFailure entry with value
                                    // 0, so a real zero angle is distinguishable only by its
                                    // status.
                                    aRawAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                        0L, 0L));
                                }
                            }
                        }
                        // Sensor
                        else if (nDeviceIndex < aSelectedDevices.Count)
                        {
                            // Range already checked, so this index is valid.
                            cDevice = aSelectedDevices[nDeviceIndex];

                            // Sensor-Meßvorgang-Abarbeitung-Synchron
                            new WelroNiaSampler(this).ReadRawAngle(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                            if (cDevice.fOperationCompleted)
                            {
                                aRawAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nRawAngle,
                                    0L, 0L));
                            }
                            else
                            {
                                aRawAngles.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0,
                                    0L, 0L));
                            }
                        }
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aRawAngle " + WelroNiaTrace.ValuesToString(aRawAngles) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Partial results are discarded on exception.
                    aRawAngles = null;
                }
            }

            if (aRawAngles == null) { aRawAngles = new WelroNiaValues(); }

            // Adds names to each entry once the lock is released.
            foreach (WelroNiaValue cResolverAngle in aRawAngles)
            {
                cResolverAngle.cDeviceName = aSelectedDevices[cResolverAngle.nDeviceIndex].cSensorsEntry.cSerialNr;
                cResolverAngle.cPortName = aSelectedPorts[cResolverAngle.nPortIndex].cName;
            }

            return aRawAngles;
        }

        // Lese-Funktion
        public List<WelroNiaValue> ReadTemperature(int nDeviceIndex) // Thread-Safe, Call-Async-Methods
        {
            // Reads cDevice.nTemperature through the sampler's ReadTemperature, using the same
            // index rules as the other reads. Failure entries carry status CommunicationFailure,
            // and their value is not a measured temperature, so callers must test the status
            // before using it.
            List<WelroNiaValue> aTemperatures;
            long nDateTimeBegin;
            long nDateTimeEnd;
            int nLoopDeviceIndex;
            WelroNiaDevice cDevice;

            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadTemperature( nDeviceIndex " + WelroNiaTrace.IntegerToString(nDeviceIndex) + " ) ; "); }

                    // OUT
                    aTemperatures = new WelroNiaValues();

                    // When the devices are not connected, no temperature is requested and the list
                    // stays empty.
                    if (eState == WelroNiaState.DevicesConnected)
                    {
                        // In-/Out-Queues leeren
                        ResetSampling();
                        
                        // Channel
                        if (nDeviceIndex < 0)
                        {
                            // Each selected device is read in turn, in index order.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                cDevice = aSelectedDevices[nLoopDeviceIndex];

                                // Sensor-Meßvorgang-Abarbeitung-Synchron
                                new WelroNiaSampler(this).ReadTemperature(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                                // Temperature is taken from the device only when the sampler
                                // reports completion.
                                if (cDevice.fOperationCompleted)
                                {
                                    aTemperatures.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nTemperature,
                                        0L, 0L));
                                }
                                else
                                {
                                    // In this all-devices branch, a failure entry carries 20.0 as
                                    // its value.
                                    aTemperatures.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nLoopDeviceIndex,
                                        WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 20.0,
                                        0L, 0L));
                                }
                            }
                        }
                        // Sensor
                        else if (nDeviceIndex < aSelectedDevices.Count)
                        {
                            // Single-device branch; the index has been checked against Count.
                            cDevice = aSelectedDevices[nDeviceIndex];

                            // Sensor-Meßvorgang-Abarbeitung-Synchron
                            new WelroNiaSampler(this).ReadTemperature(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.FourMessagesRoundtripTime(), cDevice.cPort.CommandExecutionTime());

                            if (cDevice.fOperationCompleted)
                            {
                                aTemperatures.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.UnusedX00, WelroNiaFrameType.UnusedX00, cDevice.nTemperature,
                                    0L, 0L));
                            }
                            else
                            {
                                // In this single-device branch, a failure entry carries 0.0 as its
                                // value.
                                aTemperatures.Add(new WelroNiaValue(cDevice.cPort.nPortIndex, nDeviceIndex,
                                    WelroNiaStatus.CommunicationFailure, WelroNiaFrameType.UnusedX00, 0.0,
                                    0L, 0L));
                            }
                        }
                    }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "aTemperature " + WelroNiaTrace.ValuesToString(aTemperatures) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // An exception discards all temperatures read so far.
                    aTemperatures = null;
                }
            }

            if (aTemperatures == null) { aTemperatures = new WelroNiaValues(); }

            foreach (WelroNiaValue cTemperature in aTemperatures)
            {
                // Names are resolved from the stored indices after the lock.
                cTemperature.cDeviceName = aSelectedDevices[cTemperature.nDeviceIndex].cSensorsEntry.cSerialNr;
                cTemperature.cPortName = aSelectedPorts[cTemperature.nPortIndex].cName;
            }

            return aTemperatures;
        }

        /// <summary>
        /// Records pValueCompleted against one or all selected devices in
        /// aPendingReadTemperatureSamplingValues without contacting the sensors, and unlike the
        /// synchronous reads it does not call ResetSampling. The request is accepted only when
        /// eState is DevicesConnected, fSampling is set, and both fOpenSampling and
        /// fSamplingTemperature are clear. Otherwise it returns false with nothing queued.
        /// </summary>
        public bool ReadSamplingTemperatureAsync(int nDeviceIndex, ValueCompleted pValueCompleted) 
        {
            long nDateTimeBegin;
            long nDateTimeEnd;
            bool fDone;
            int nLoopDeviceIndex;
            int nLoopPendingIndex;

            lock (cProgramMutuallyExclusive)
            {
                nDateTimeBegin = WelroNiaTimer.DateTimeNow();

                try
                {
                    // The callback itself is not printed, only the requested index.
                    if (fTrace) { WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nDateTimeBegin) + " ; ReadSamplingTemperature( nDeviceIndex " + WelroNiaTrace.IntegerToString(nDeviceIndex) + ", pValueCompleted  ) ; "); }

                    // 'Einreihen' in die asynchrone Meßwert-Anforderungsliste, wenn zum jetzigen Zeitpunkt
                    // die Sensoren eingerichtet sind, d. h. nicht im Grundzustand sind und nicht
                    // ständig temperaturkompensierte Lesezugriffe durchgeführt werden sollen.
                    // Nur die Parameter der Anforderung ergänzen, wenn die Anforderung bereits in der Liste ist,
                    // um Wörterbuchverwaltungsfehler zu vermeiden.
                    if ((eState == WelroNiaState.DevicesConnected) && (!fOpenSampling) && (fSampling) && (!fSamplingTemperature))
                    {
                        // Created lazily on the first accepted request.
                        if (aPendingReadTemperatureSamplingValues == null) { aPendingReadTemperatureSamplingValues = new List<WelroNiaSamplingValue>(); }

                        // Channel
                        if (nDeviceIndex < 0)
                        {
                            // A negative index registers the callback for every selected device.
                            // Each device gets its own pending entry, or joins the one it already
                            // has.
                            for (nLoopDeviceIndex = 0; nLoopDeviceIndex < aSelectedDevices.Count; nLoopDeviceIndex++)
                            {
                                // Per-device flag telling whether an existing pending entry was
                                // found.
                                fDone = false;

                                for (nLoopPendingIndex = 0; nLoopPendingIndex < aPendingReadTemperatureSamplingValues.Count; nLoopPendingIndex++)
                                {
                                    // Matching is by object identity of the WelroNiaDevice, not by
                                    // serial number, so there is at most one pending entry per
                                    // device object.
                                    if (ReferenceEquals(aPendingReadTemperatureSamplingValues[nLoopPendingIndex].cSamplingDevice, aSelectedDevices[nLoopDeviceIndex]))
                                    {
                                        // += combines delegates, so a callback registered twice
                                        // for the same device is held twice in the combined
                                        // delegate.
                                        aPendingReadTemperatureSamplingValues[nLoopPendingIndex].pValueCompleted += pValueCompleted;

                                        fDone = true;

                                        // Only one pending entry per device is expected, so the
                                        // search can stop at the first hit.
                                        break;
                                    }
                                }

                                // No pending entry for this device yet, so a new
                                // WelroNiaSamplingValue pairs the device with the callback.
                                if (!fDone) { aPendingReadTemperatureSamplingValues.Add(new WelroNiaSamplingValue(aSelectedDevices[nLoopDeviceIndex], pValueCompleted)); }
                            }
                        }
                        // Sensor
                        else if (nDeviceIndex < aSelectedDevices.Count)
                        {
                            // The single-device path uses the same find-or-add logic as the loop.
                            fDone = false;

                            for (nLoopPendingIndex = 0; nLoopPendingIndex < aPendingReadTemperatureSamplingValues.Count; nLoopPendingIndex++)
                            {
                                // The same identity match as the loop uses.
                                if (ReferenceEquals(aPendingReadTemperatureSamplingValues[nLoopPendingIndex].cSamplingDevice, aSelectedDevices[nDeviceIndex]))
                                {
                                    aPendingReadTemperatureSamplingValues[nLoopPendingIndex].pValueCompleted += pValueCompleted;

                                    fDone = true;

                                    break;
                                }
                            }

                            // Adds a new pending entry only when none exists for this device.
                            if (!fDone)
                            { aPendingReadTemperatureSamplingValues.Add(new WelroNiaSamplingValue(aSelectedDevices[nDeviceIndex], pValueCompleted)); }
                        }

                        // Also true when nDeviceIndex is Count or more and nothing was queued.
                        // True only means the state allowed queuing.
                        fDone = true;
                    }
                    else { fDone = false; }

                    if (fTrace)
                    {
                        nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false, "fDone " + WelroNiaTrace.BooleanToString(fDone) + 
                            " ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");
                    }
                }
                catch (Exception e)
                {
                    nDateTimeEnd = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " <--- Catch ---> ; { " + e.Message +
                        " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nDateTimeEnd - nDateTimeBegin) + " }");

                    // Entries or callbacks added before the exception stay in the pending list,
                    // yet the result is false.
                    fDone = false;
                }
            }

            return fDone;
        }
    }
    
}
