///////////////////////////////////////////////////////////
//  WelroNia.cs
//  Implementation of the public part API Class WelroNia
///////////////////////////////////////////////////////////

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;


namespace Calsaria
{
    public partial class WelroNia : IFWelroNia
    {
        private Hashtable cHashTableListedDevices = null;
        /// <summary>
        /// Filled by SelectDevices with each selected device's serial number as key and its
        /// position in aSelectedDevices as value. When a serial appears more than once, only its
        /// first position is stored, and devices whose serial is null get no entry.
        /// </summary>
        private Hashtable cHashTableSelectedDevices = null;
        /// <summary>
        /// Every public entry point shown here takes this lock for its whole body, tracing
        /// included, so two such calls never overlap on the shared state.
        /// </summary>
        private object cProgramMutuallyExclusive = new object(); // Ensure that all Program calls are mutually exclusive;
        private WelroNiaAddressScanState[] eAddressScanState = new WelroNiaAddressScanState[256];
        private WelroNiaAddressChangeState[] eAddressChangeState = new WelroNiaAddressChangeState[256];
        private WelroNiaPort cSwitchBoxPower_Port;
        private WelroNiaSwitchBoxPowerState eSwitchBoxPower_SwitchBoxPowerControl;
        private WelroNiaSwitchBoxPowerState eSwitchBoxPower_SwitchBoxPowerState;
        private Boolean fSwitchBoxPower_Pending;
        private List<String> aListDevicesProgram_InterfaceDeviceNames = null;
        private Boolean fListDevicesProgram_ListAll;
        private int nListDevicesProgram_SearchLevel;
        private int nListDevicesProgram_SearchMinAddress;
        private int nListDevicesProgram_SearchMaxAddress;
        private Boolean fListDevicesProgram_SkipCommonAddressCheck;
        private long nListDevicesProgram_ExtraRoundtripTimespan;
        private Boolean fListDevicesProgram_ExtendedFormat;
        private Boolean fListDevicesProgram_DisableAddressResolution;
        private Boolean fListDevicesProgram_Pending;

        private Boolean fTrace;
        private WelroNiaState eState;
        /// <summary>
        /// Volatile because the thread started in InitializeBackground may read it while calls from
        /// other threads change it.
        /// </summary>
        private volatile WelroNiaThreadState eBackgroundThreadState;
        /// <summary>
        /// The list fields below are replaced with new List instances rather than cleared, so
        /// volatile ensures a reader on another thread sees the newest reference.
        /// </summary>
        private volatile List<WelroNiaPort> aSelectedPorts;
        private volatile List<WelroNiaMsgType> aListMsgTypes;
        private volatile List<WelroNiaDevice> aListedDevices;
        private volatile List<WelroNiaDevice> aSelectedDevices;
        private Int64 nSelectedSamplingTimeSpan;
        private volatile Boolean fOpenSampling;
        private volatile Boolean fSampling;
        private volatile Boolean fSamplingDisplayAngle;
        private volatile Boolean fSamplingRawCalibValues;
        private volatile Boolean fSamplingTemperature;
        private volatile List<WelroNiaSamplingValue> aPendingReadTemperatureSamplingValues = null;
        private Int64 nSamplingMemoryTimeSpan;
        private Int64 nEnqueueMessagesDateTime;
        private Thread BackgroundThread;

        /// <summary>
        /// The start time is taken before Initialize and InitializeBackground run, so the traced
        /// ExecTimeSpan covers state setup and the background thread start.
        /// </summary>
        public WelroNia() {
            Int64 nExecStartDateTime;

            nExecStartDateTime = WelroNiaTimer.DateTimeNow();
            fTrace = false;
            // Initialize must run before InitializeBackground so the lists and state exist before
            // the background thread starts.
            Initialize();
            if (fTrace) {
                WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "WelroNia() ; " );
            }
            InitializeBackground();
            if (fTrace) {
                Int64 nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                WelroNiaTrace.TraceString(false, "  "
                    + " ; "
                    + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                );
            }
        }
        /// <summary>
        /// The parameter shadows the field: it is copied into the field first, and the later checks
        /// test the parameter, which holds the same value.
        /// </summary>
        public WelroNia(Boolean fTrace) {
            Int64 nExecStartDateTime;

            nExecStartDateTime = WelroNiaTimer.DateTimeNow();
            this.fTrace = fTrace;
            Initialize();
            if (fTrace) {
                WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "WelroNia( "
                    + "fTrace " + WelroNiaTrace.BooleanToString(fTrace)
                    + " ) ; "
                );
            }
            InitializeBackground();
            if (fTrace) {
                Int64 nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                WelroNiaTrace.TraceString(false, "  "
                    + " ; "
                    + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                );
            }
        }
        /// <summary>
        /// Builds the same initial state without timing or tracing, and starts the background
        /// thread only when fInitializeBackground is true.
        /// </summary>
        internal WelroNia(Boolean fTrace, Boolean fInitializeBackground) {
            this.fTrace = fTrace;
            Initialize();
            if (fInitializeBackground) {
                InitializeBackground();
            }
        }
        /// <summary>
        /// Not taken under the lock, so it affects tracing from the next check of fTrace onward,
        /// including one already running.
        /// </summary>
        public void SetTrace(Boolean fOn) {
            fTrace = fOn;
        }
        /// <summary>
        /// Puts the object in the Idle state with fresh empty port, device and message-type lists.
        /// ResetSampling runs only after these lists exist, and the two sampling time spans are set
        /// after it.
        /// </summary>
        private void Initialize() {
            eState = WelroNiaState.Idle;
            aSelectedPorts = new List<WelroNiaPort>();
            aSelectedDevices = new List<WelroNiaDevice>();
            aListMsgTypes = new List<WelroNiaMsgType>();
            aListedDevices = new List<WelroNiaDevice>();
            BackgroundThread = null;
            ResetSampling();
            nSelectedSamplingTimeSpan = 10000000L;
            nSamplingMemoryTimeSpan = 36000000000L;
        }
        /// <summary>
        /// Creates the thread that runs BackgroundProgram and gives it a priority one step above
        /// the calling thread's priority.
        /// </summary>
        private void InitializeBackground() {
            BackgroundThread = new Thread(new ThreadStart(BackgroundProgram));
            // For example, a Normal caller yields an AboveNormal background thread. For a Highest
            // caller no priority is set, so the new thread keeps its default.
            switch (Thread.CurrentThread.Priority) {
                case ThreadPriority.Lowest: BackgroundThread.Priority = ThreadPriority.BelowNormal; break;
                case ThreadPriority.BelowNormal: BackgroundThread.Priority = ThreadPriority.Normal; break;
                case ThreadPriority.Normal: BackgroundThread.Priority = ThreadPriority.AboveNormal; break;
                case ThreadPriority.AboveNormal: BackgroundThread.Priority = ThreadPriority.Highest; break;
                case ThreadPriority.Highest: break;
            }
            // The state is set to Started before Start, so it already holds that value when
            // BackgroundProgram begins running.
            eBackgroundThreadState = WelroNiaThreadState.Started;
            BackgroundThread.Start();
        }
        /// <summary>
        /// Keeps the leading run of non-digit characters plus the first run of digits that follows,
        /// and drops everything after. For example, "COM12abc" becomes "COM12" and "tty7.2" becomes
        /// "tty7". A name with no digits is returned whole, and an empty name gives an empty
        /// string.
        /// </summary>
        private String CorrectPortName(String cString) {
            int nIndex;

            StringBuilder cStringBuilder = new StringBuilder();
            // "COMX.1" -> 'COM' + 'X';
            for (nIndex = 0; nIndex < cString.Length; nIndex++) {
                if (!Char.IsDigit(cString[nIndex])) {
                    cStringBuilder.Append(cString[nIndex]);
                } else {
                    break;
                }
            }
            // Continues from the first digit found by the first loop and stops at the first
            // non-digit after it.
            for (; nIndex < cString.Length; nIndex++) {
                if (Char.IsDigit(cString[nIndex])) {
                    cStringBuilder.Append(cString[nIndex]);
                } else {
                    break;
                }
            }
            return cStringBuilder.ToString();
        }

        /// <summary>
        /// Returns the system's serial port names, each cleaned by CorrectPortName and sorted with
        /// PortNameComparer. It never returns null: a null array or any exception yields an empty
        /// list. Cleaned names that collide are not merged.
        /// </summary>
        public List<string> ListPorts() {
            List<String> aPortNames;
            string[] aPortNames0;
            int nIndex;
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;

            // The start time is read inside the lock, so time spent waiting for another call is
            // not part of the traced ExecTimeSpan.
            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "ListPorts() ; " );
                    }
                    aPortNames0 = SerialPort.GetPortNames();
                    if (aPortNames0 != null) {
                        // The list is presized to the array length, and the names keep their array
                        // order until the sort.
                        aPortNames = new List<String>(aPortNames0.GetLength(0));
                        for (nIndex = 0; nIndex < aPortNames0.GetLength(0); nIndex++) {
                            aPortNames.Add(CorrectPortName(aPortNames0[nIndex]));
                        }
                        aPortNames.Sort(new PortNameComparer());
                    } else {
                        aPortNames = null;
                    }
                    // Reached only when no exception was thrown, so a failed listing leaves eState
                    // unchanged.
                    eState = WelroNiaState.PortsListed;
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "aPortNames " + WelroNiaTrace.NamesToString(aPortNames)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    // The catch path writes its trace line whether or not fTrace is set, so
                    // failures are always recorded.
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " "
                        + "<--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    aPortNames = null;
                }
            }
            // Turns both the null-array case and the exception case into an empty list for the
            // caller.
            if (aPortNames == null) {
                aPortNames = new List<String>();
            }
            return aPortNames;
        }

        /// <summary>
        /// Replaces the whole port selection and moves to PortsSelected from any state. Sampling,
        /// devices and ports are torn down first, so any earlier device selection is lost. It
        /// returns false only if an exception is thrown, and then the selection may be partly torn
        /// down.
        /// </summary>
        public Boolean SelectPorts(List<String> aPortNames) {
            Int64 nExecStartDateTime;
            int nIndex;
            Int64 nExecStopDateTime;
            Boolean fReturn;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "SelectPorts( "
                            + "aPortNames " + WelroNiaTrace.NamesToString(aPortNames)
                            + " ) ; "
                        );
                    }
                    // The order matters: sampling stops before devices are disposed, and devices
                    // are disposed before the ports they use.
                    ResetSampling();
                    DisposeDevices();
                    DisposePorts();
                    // A null argument leaves an empty selection, and the call still succeeds.
                    aSelectedPorts = new List<WelroNiaPort>(aPortNames != null ? aPortNames.Count : 0);
                    if (aPortNames != null) {
                        // Sorts the caller's list in place, so the caller sees its list reordered.
                        aPortNames.Sort(new PortNameComparer());
                        for (nIndex = 0; nIndex < aPortNames.Count; nIndex++) {
                            // Each port's index is its position after sorting. For example, if the
                            // sort gives {COM1, COM3}, COM1 gets index 0 and COM3 gets index 1.
                            aSelectedPorts.Add(new WelroNiaPort(nIndex, aPortNames[nIndex]));
                        }
                    }
                    eState = WelroNiaState.PortsSelected;
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "fDone " + WelroNiaTrace.BooleanToString(true)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                    fReturn = true;
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + "<--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    fReturn = false;
                }
            }
            return fReturn;
        }

        /// <summary>
        /// alleen met SelectedPorts doen
        /// </summary>
        public List<string> ConnectedPorts() {
            // Reports, in selection order, only those selected ports whose IsOpen is true. Ports
            // that were never selected are not checked, and the result is never null.
            List<String> aPortNames;
            int nIndex;
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "ConnectedPorts() ; " );
                    }
                    // Presized to the selection count, which is the largest the result can be.
                    aPortNames = new List<string>(aSelectedPorts.Count);
                    for (nIndex = 0; nIndex < aSelectedPorts.Count; nIndex++) {
                        if (aSelectedPorts[nIndex].IsOpen()) {
                            aPortNames.Add(aSelectedPorts[nIndex].cName);
                        }
                    }
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "aPortNames " + WelroNiaTrace.NamesToString(aPortNames)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " "
                        + "<--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    aPortNames = null;
                }
            }
            if (aPortNames == null) {
                aPortNames = new List<String>();
            }
            return aPortNames;
        }

        /// <summary>
        /// Delegates the device search to _ListDevices with all parameters, then stores the
        /// instance's aListedDevices and aSelectedPorts through WelroNiaHistory.
        /// fSkipCommonAddressCheck is passed on but is not part of the trace line.
        /// </summary>
        public List<string> ListDevices(List<string> aInterfaceDeviceNames,
            Boolean fListAllDevices, int nSearchLevel,
            int nSearchMinAddress, int nSearchMaxAddress, Boolean fSkipCommonAddressCheck, Int64 nExtraRoundtripTimespan, Boolean fDisableAddressResolution, Boolean fExtendedFormat) {
            List<String> aDeviceNames;
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "ListDevices( "
                            + "aInterfaceDeviceNames " + WelroNiaTrace.NamesToString(aInterfaceDeviceNames)
                            + ", " + "fListAll " + WelroNiaTrace.BooleanToString(fListAllDevices)
                            + ", " + "nSearchLevel " + WelroNiaTrace.IntegerToString(nSearchLevel)
                            + ", " + "nSearchMinAddress " + WelroNiaTrace.IntegerToString(nSearchMinAddress)
                            + ", " + "nSearchMaxAddress " + WelroNiaTrace.IntegerToString(nSearchMaxAddress)
                            + ", " + "nExtraRoundtripTimespan " + WelroNiaTrace.TimeSpanToString(nExtraRoundtripTimespan)
                            + ", " + "fDisableAddressResolution " + WelroNiaTrace.BooleanToString(fDisableAddressResolution)
                            + ", " + "fExtendedFormat " + WelroNiaTrace.BooleanToString(fExtendedFormat)
                            + " ) ; "
                        );
                    }
                    // If _ListDevices throws, the history save below is skipped and the caller
                    // gets an empty list.
                    aDeviceNames = _ListDevices(aInterfaceDeviceNames,
                        fListAllDevices, nSearchLevel, nSearchMinAddress, nSearchMaxAddress, fSkipCommonAddressCheck, nExtraRoundtripTimespan, fDisableAddressResolution, fExtendedFormat);
                    // save device info;
                    WelroNiaHistory.SaveListedDevices(aListedDevices, aSelectedPorts, 0);
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "aDeviceNames " + WelroNiaTrace.NamesToString(aDeviceNames)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + " <--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    // A failure is reported only as an empty list, so callers cannot tell an error
                    // from a search that found no devices.
                    aDeviceNames = null;
                }
            }
            if (aDeviceNames == null) {
                aDeviceNames = new List<String>();
            }
            return aDeviceNames;
        }

        // but without search addresses;
        public List<string> ListDevices(List<string> aInterfaceDeviceNames,
            Boolean fListAllDevices, int nSearchLevel,
            Boolean fExtendedFormat) {
            // Uses the same search as the full overload with fixed defaults: address bounds 0 and
            // 0, no skipping of the common address check, zero extra roundtrip time and address
            // resolution enabled.
            List<String> aDeviceNames;
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "ListDevices( "
                            + "aInterfaceDeviceNames " + WelroNiaTrace.NamesToString(aInterfaceDeviceNames)
                            + ", " + "fListAll " + WelroNiaTrace.BooleanToString(fListAllDevices)
                            + ", " + "nSearchLevel " + WelroNiaTrace.IntegerToString(nSearchLevel)
                            + ", " + "fExtendedFormat " + WelroNiaTrace.BooleanToString(fExtendedFormat)
                            + " ) ; "
                        );
                    }
                    // The zero arguments are passed as they are, and _ListDevices decides what an
                    // address range of 0 to 0 means.
                    aDeviceNames = _ListDevices(aInterfaceDeviceNames,
                        fListAllDevices, nSearchLevel, 0, 0, false, 0, false, fExtendedFormat);
                    // save device info;
                    WelroNiaHistory.SaveListedDevices(aListedDevices, aSelectedPorts, 0);
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "aDeviceNames " + WelroNiaTrace.NamesToString(aDeviceNames)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + " <--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    aDeviceNames = null;
                }
            }
            if (aDeviceNames == null) {
                aDeviceNames = new List<String>();
            }
            return aDeviceNames;
        }

        /// <summary>
        /// Resolves each given name against the devices found by the last listing, and builds
        /// aSelectedDevices with one entry per name, in the same order. The search is
        /// case-sensitive and the first match wins. Names that fail to resolve or fail the type
        /// check get a placeholder on the first selected port, which keeps list positions aligned
        /// with the input.
        /// </summary>
        public Boolean SelectDevices(List<String> aDeviceNames) {
            Int64 nExecStartDateTime;
            int nIndex0;
            int nIndex1;
            WelroNiaDevice cDevice;
            String cSource1Nr;
            String cSource2Nr;
            Int64 nExecStopDateTime;
            Boolean fReturn;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "SelectDevices( "
                            + "aDeviceNames " + WelroNiaTrace.NamesToString(aDeviceNames)
                            + " ) ; "
                        );
                    }
                    // A null argument is treated as an empty selection.
                    if (aDeviceNames == null) {
                        aDeviceNames = new List<String>();
                    }
                    // Outside these three states, nothing is changed, yet the method still returns
                    // true.
                    if ((eState == WelroNiaState.DevicesListed || eState == WelroNiaState.DevicesSelected) || eState == WelroNiaState.DevicesConnected) {
                        // Sampling is reset before the selection is replaced, so no sampling runs
                        // against the old device list.
                        ResetSampling();
                        aSelectedDevices = new List<WelroNiaDevice>(aDeviceNames.Count);
                        for (nIndex0 = 0; nIndex0 < aDeviceNames.Count; nIndex0++) {
                            String[] SensorSerialNumbers;
                            String cSensorsSerialNr;
                            
                            // A name holds a serial number optionally followed by up to two source
                            // serials, split on '=' or '-'. For example,
                            // "[123456]=[234567]-[345678]" gives serial 123456, source1 234567 and
                            // source2 345678.
                            SensorSerialNumbers = aDeviceNames[nIndex0].Split('=', '-');
                            // Spaces and square brackets are trimmed from both ends of each part,
                            // so "[123456]" and " 123456 " match the same listed serial.
                            if (SensorSerialNumbers.Length == 1) {
                                cSensorsSerialNr = SensorSerialNumbers[0].Trim(' ', '[', ']');
                                cSource1Nr = null;
                                cSource2Nr = null;
                            } else if (SensorSerialNumbers.Length == 2) {
                                cSensorsSerialNr = SensorSerialNumbers[0].Trim(' ', '[', ']');
                                cSource1Nr = SensorSerialNumbers[1].Trim(' ', '[', ']');
                                cSource2Nr = null;
                            } else if (SensorSerialNumbers.Length == 3) {
                                cSensorsSerialNr = SensorSerialNumbers[0].Trim(' ', '[', ']');
                                cSource1Nr = SensorSerialNumbers[1].Trim(' ', '[', ']');
                                cSource2Nr = SensorSerialNumbers[2].Trim(' ', '[', ']');
                            } else {
                                // More than three parts gives a fixed placeholder serial, which is
                                // then looked up like any other and leaves both sources null.
                                cSensorsSerialNr = "xxxxxx";
                                cSource1Nr = null;
                                cSource2Nr = null;
                            }
                            // The lookup compares with ignoreCase false, so the serial must match
                            // the listed device's cSerialNr exactly.
                            cDevice = null;
                            for (nIndex1 = 0; nIndex1 < aListedDevices.Count; nIndex1++) {
                                if (String.Compare(cSensorsSerialNr, aListedDevices[nIndex1].cSensorsEntry.cSerialNr, false) == 0) {
                                    cDevice = aListedDevices[nIndex1];
                                    break;
                                }
                            }
                            // The found object is the one held in aListedDevices, so the source
                            // settings below change that listed entry as well.
                            if (cDevice != null) { // if found in listing

                                // Cleared first, so a source set by an earlier selection does not
                                // survive unless this name names it again.
                                cDevice.cSensorsEntry.cSource1Nr = null;
                                if (cSource1Nr != null) {
                                    // The source is kept only if its serial also belongs to a
                                    // listed device. Otherwise it stays null, which the type check
                                    // below then sees.
                                    for (nIndex1 = 0; nIndex1 < aListedDevices.Count; nIndex1++) {
                                        if (String.Compare(cSource1Nr, aListedDevices[nIndex1].cSensorsEntry.cSerialNr, false) == 0) {
                                            cDevice.cSensorsEntry.cSource1Nr = aListedDevices[nIndex1].cSensorsEntry.cSerialNr;
                                            break;
                                        }
                                    }
                                }
                                // Resolved in the same way as source1.
                                cDevice.cSensorsEntry.cSource2Nr = null;
                                if (cSource2Nr != null) {
                                    for (nIndex1 = 0; nIndex1 < aListedDevices.Count; nIndex1++) {
                                        if (String.Compare(cSource2Nr, aListedDevices[nIndex1].cSensorsEntry.cSerialNr, false) == 0) {
                                            cDevice.cSensorsEntry.cSource2Nr = aListedDevices[nIndex1].cSensorsEntry.cSerialNr;
                                            break;
                                        }
                                    }
                                }
                                
                                // Differential types need two resolved sources that differ. The
                                // single and port types need at least one resolved source. Any
                                // other type is accepted without a source check.
                                switch (cDevice.cSensorsEntry.eType) {
                                case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
                                case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
                                case WelroNiaDeviceType.BlueMETER_Differential:
                                    // For example, "A=B-B" on a differential device fails because
                                    // both sources are the same serial, and "A=B" fails because
                                    // source2 is null.
                                    if (cDevice.cSensorsEntry.cSource1Nr == null || cDevice.cSensorsEntry.cSource2Nr == null || String.Compare(cDevice.cSensorsEntry.cSource1Nr, cDevice.cSensorsEntry.cSource2Nr, false) == 0) {
                                        cDevice = null;
                                    }
                                    break;
                                case WelroNiaDeviceType.BlueMETER_SIGMA_Single:
                                case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:
                                case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:
                                case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:
                                case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
                                case WelroNiaDeviceType.BlueMETER_Single:
                                case WelroNiaDeviceType.BlueMETER_PortA:
                                case WelroNiaDeviceType.BlueMETER_PortB:
                                    if (cDevice.cSensorsEntry.cSource1Nr == null && cDevice.cSensorsEntry.cSource2Nr == null) {
                                        cDevice = null;
                                    }
                                    break;
                                }
                            }
                            // Every input name adds exactly one entry, so aSelectedDevices.Count
                            // equals aDeviceNames.Count.
                            if (cDevice != null) {
                                aSelectedDevices.Add(cDevice);
                            } else {
                                // The placeholder is bound to aSelectedPorts[0], so it assumes at
                                // least one port has been selected.
                                aSelectedDevices.Add(new WelroNiaDevice(aSelectedPorts[0]));
                            }
                        }
                        // Runs after the full list is built, so FixupRS485Addresses sees all
                        // selected devices at once.
                        FixupRS485Addresses();

                        // Rebuilt on each successful selection. Positions are written into each
                        // device's nDeviceIndex at the same time as the table is filled.
                        cHashTableSelectedDevices = new Hashtable();
                        for (nIndex0 = 0; nIndex0 < aSelectedDevices.Count; nIndex0++) {
                            aSelectedDevices[nIndex0].nDeviceIndex = nIndex0;
                            if (aSelectedDevices[nIndex0].cSensorsEntry.cSerialNr != null) {
                                // Skipping keys that already exist avoids the exception
                                // Hashtable.Add throws on a duplicate key, so a repeated serial
                                // keeps its first position.
                                if (!cHashTableSelectedDevices.ContainsKey(aSelectedDevices[nIndex0].cSensorsEntry.cSerialNr)) {
                                    cHashTableSelectedDevices.Add(aSelectedDevices[nIndex0].cSensorsEntry.cSerialNr, nIndex0);
                                }
                            }
                        }
                        // Even a connected selection falls back to DevicesSelected, so
                        // ConnectDevices must be called again.
                        eState = WelroNiaState.DevicesSelected;
                    }
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "fDone " + WelroNiaTrace.BooleanToString(true)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                    // True whenever no exception was thrown, including when the state check
                    // skipped all the work.
                    fReturn = true;
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + " <--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    fReturn = false;
                }
            }
            return fReturn;
        }

        /// <summary>
        /// Connects only from DevicesSelected or DevicesConnected by calling _ConnectDevices. From
        /// any other state, and on any exception, it returns an empty list and never null.
        /// </summary>
        public List<string> ConnectDevices() {
            List<String> aDeviceNames;
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "ConnectedDevices() ; " );
                    }

                    // DevicesConnected is allowed, so calling this again on an already connected
                    // selection also reaches _ConnectDevices.
                    if (eState == WelroNiaState.DevicesSelected || eState == WelroNiaState.DevicesConnected) {
                        aDeviceNames = _ConnectDevices();
                    } else {
                        aDeviceNames = null;
                    }
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "aDeviceNames " + WelroNiaTrace.NamesToString(aDeviceNames)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + " <--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    aDeviceNames = null;
                }
            }
            if (aDeviceNames == null) {
                aDeviceNames = new List<String>();
            }
            return aDeviceNames;
        }

        /// <summary>
        /// Calls _DisconnectDevices without checking the state here and returns its result. An
        /// exception is traced and reported as false.
        /// </summary>
        public Boolean DisconnectDevices() {
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;
            Boolean fReturn;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; " + "DisconnectDevices() ; " );
                    }

                    fReturn = _DisconnectDevices();
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            "fDone " + WelroNiaTrace.BooleanToString(fReturn)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + " <--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    fReturn = false;
                }
            }
            return fReturn;
        }

        /// <summary>
        ///  to be called to monitor when a key has been pressed
        ///  on one of the selected devices.
        /// </summary>
        public Boolean ReadKeyStatus(int nUserState) {
            // Returns true as soon as one selected device's port reports a key press newer than
            // 5000000 WelroNiaTimer units. In the DevicesSelected and DevicesConnected states it
            // works in two ways: with no sampling running it polls each port with an echo, and
            // while sampling it only reads the key flags already stored on the ports. In any other
            // state, and on an exception, it returns false.
            Int64 nExecStartDateTime;
            Int64 nExecStopDateTime;
            Boolean fReturn;
            WelroNiaDevice cDevice;

            lock (cProgramMutuallyExclusive) {
                nExecStartDateTime = WelroNiaTimer.DateTimeNow();
                try {
                    if (fTrace) {
                        WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(nExecStartDateTime) + " ; "
                            + "ReadKeyStatus"
                            + " ( "
                            + "nUserState " + WelroNiaTrace.IntegerToString(nUserState)
                            + " ) ; "
                        );
                    }
                    // fReturn starts false and only becomes true in the loops below, so having no
                    // selected devices gives false.
                    if (eState == WelroNiaState.DevicesSelected || eState == WelroNiaState.DevicesConnected) {
                        fReturn = false;
                        // Without sampling, the ports have to be asked directly with ReadEcho.
                        // While sampling runs, the flags are read without sending anything.
                        if (!fSampling) {
                            // A first pass sets fDone to false and stores nUserState on every port
                            // before any polling. Ports shared by several devices are therefore
                            // reset only once, before the poll loop can mark them done.
                            foreach (WelroNiaDevice cDevice0 in aSelectedDevices) {
                                cDevice = cDevice0;
                                cDevice.cPort.fDone = false;
                                cDevice.cPort.nUserState = nUserState;
                            }
                            // Ports already marked done are skipped, so when several devices share
                            // a port, a failed port is not polled again.
                            foreach (WelroNiaDevice cDevice0 in aSelectedDevices) {
                                cDevice = cDevice0;
                                if (!cDevice.cPort.fDone) {
                                    // ReadEcho gets this one device and two timing values taken
                                    // from the port's OneMessageRoundtripTime, the second one less
                                    // by 1.
                                    if (new WelroNiaSampler(this).ReadEcho(WelroNiaSampler.aDevices(cDevice), cDevice.cPort.OneMessageRoundtripTime(), cDevice.cPort.OneMessageRoundtripTime() - 1)) {
                                        // A press counts only if fKeyPressed is set and
                                        // nKeyDateTime is less than 5000000 units before now, so
                                        // an older press is ignored.
                                        if (cDevice.cPort.fKeyPressed && WelroNiaTimer.DateTimeNow() - cDevice.cPort.nKeyDateTime < 5000000L) {
                                            fReturn = true;
                                            break;
                                        }
                                    } else {
                                        // ignore an error;
                                        cDevice.cPort.fDone = true;
                                    }
                                }
                            }
                        } else {
                            // Same reset pass as in the polling branch, so each port starts this
                            // check not done and carries the caller's nUserState.
                            foreach (WelroNiaDevice cDevice0 in aSelectedDevices) {
                                cDevice = cDevice0;
                                cDevice.cPort.fDone = false;
                                cDevice.cPort.nUserState = nUserState;
                            }
                            // Only flags kept on the ports are read here, and nothing is sent to
                            // the devices.
                            foreach (WelroNiaDevice cDevice0 in aSelectedDevices) {
                                cDevice = cDevice0;
                                if (!cDevice.cPort.fDone) {
                                    // The same recency test as in the polling branch, applied to
                                    // the stored flags.
                                    if (cDevice.cPort.fKeyPressed && WelroNiaTimer.DateTimeNow() - cDevice.cPort.nKeyDateTime < 5000000L) {
                                        fReturn = true;
                                        break;
                                    } else {
                                        // Marking the port done means any other selected device on
                                        // the same port is not checked again in this call.
                                        cDevice.cPort.fDone = true;
                                    }
                                }
                            }
                        }
                    } else {
                        // Outside DevicesSelected and DevicesConnected, no port is touched and no
                        // press is reported.
                        fReturn = false;
                    }
                    if (fTrace) {
                        nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                        WelroNiaTrace.TraceString(false,
                            " fPressed " + WelroNiaTrace.BooleanToString(fReturn)
                            + " ; "
                            + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                        );
                    }
                } catch (Exception cException) {
                    nExecStopDateTime = WelroNiaTimer.DateTimeNow();
                    WelroNiaTrace.TraceString(true,
                        WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow())
                        + " <--- Catch ---> ; "
                        + "" + "{ " + cException.Message + " }"
                        + " ; "
                        + "" + "{ " + "ExecTimeSpan " + WelroNiaTrace.TimeSpanToString(nExecStopDateTime - nExecStartDateTime) + " }"
                    );
                    // An exception is traced and reported as no key pressed, the same result as a
                    // real "not pressed".
                    fReturn = false;
                }
            }
            return fReturn;
        }
    }
}
