/*
 * Lists the devices reachable on the selected ports, and checks chosen devices for being online
 * before sampling. With several ports, listing starts one worker instance per port on its own
 * thread and merges what they find. With one port, it tries each requested message type in turn
 * until one finds something. Found devices are kept in aListedDevices and also returned as
 * strings. The online check reads that same aListedDevices to find each device's remote call peer,
 * turns the peer's member number into a bit, and asks an anchor device to open those peers. It
 * then echoes each device and, for selected devices, reads or repairs per-type settings, so
 * listing must run before checking.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calsaria {
    
    public partial class WelroNia : IFWelroNia {

        //////////////////////////////////////////////////////////////////////////////////////////////////
        // internal WelroNia variables and methods                                                         //
        //////////////////////////////////////////////////////////////////////////////////////////////////

        private List<string> _ListDevices(List<string> aInterfaceDeviceNames, bool fListAll, int nSearchLevel, int nSearchMinAddress, int nSearchMaxAddress, bool fSkipCommonAddressCheck, long nExtraRoundtripTimespan, bool fDisableAddressResolution, bool fExtendedFormat) {
            // Returns the listed devices as strings, or null when eState is not one of the four
            // accepted states. Even when the state is rejected, aListMsgTypes is rebuilt and
            // sampling is reset and devices are disposed first. On success eState becomes
            // DevicesListed, and aListedDevices keeps the WelroNiaDevice objects behind the
            // returned strings.
            List<string> aDevices;
            List<WelroNiaDevice> aListed;
            bool f0, f1;
            int n;
            List<WelroNia> aWelroNia;
            List<Thread> aWelroNiaThread;
            bool fPending;
            WelroNiaDevice cListedDevice;

            // convert list of selected interface device names to internale list of message types
            aListMsgTypes = WelroNiaSensorsEntry.InterfaceDeviceNamesToMsgTypes(aInterfaceDeviceNames);

            // reset sampler module
            ResetSampling();

            // dispose devices, if any
            DisposeDevices();

            // check state
            if (eState == WelroNiaState.PortsSelected || eState == WelroNiaState.DevicesListed || eState == WelroNiaState.DevicesSelected || eState == WelroNiaState.DevicesConnected) {
                // More than one port takes the threaded path. One port, or none at all, takes the
                // sequential path, where an empty aSelectedPorts gives an empty list rather than
                // null.
                if (aSelectedPorts.Count > 1) {
                    // With more than one port, each port gets its own WelroNia on its own thread. The
                    // parameters are handed over through the ListDevicesProgram fields, and each
                    // instance scans a single port through the single-port branch.
                    aWelroNia = new List<WelroNia>(aSelectedPorts.Count);
                    aWelroNiaThread = new List<Thread>(aSelectedPorts.Count);

                    for (n = 0; n < aSelectedPorts.Count; n++) {
                        aWelroNia.Add(new WelroNia(false, false));
                    }
                    for (n = 0; n < aSelectedPorts.Count; n++) {
                        // Each worker's port list is emptied and given just its own port, and its
                        // state is set to PortsSelected so its own state check accepts the call.
                        aWelroNia[n].aSelectedPorts.Clear();
                        aWelroNia[n].aSelectedPorts.Add(aSelectedPorts[n]);
                        aWelroNia[n].eState = WelroNiaState.PortsSelected;
                        // The same aInterfaceDeviceNames list object is handed to every worker,
                        // not a copy per worker.
                        aWelroNia[n].aListDevicesProgram_InterfaceDeviceNames = aInterfaceDeviceNames;
                        aWelroNia[n].fListDevicesProgram_ListAll = fListAll;
                        aWelroNia[n].nListDevicesProgram_SearchLevel = nSearchLevel;
                        aWelroNia[n].nListDevicesProgram_SearchMinAddress = nSearchMinAddress;
                        aWelroNia[n].nListDevicesProgram_SearchMaxAddress = nSearchMaxAddress;
                        aWelroNia[n].fListDevicesProgram_SkipCommonAddressCheck = fSkipCommonAddressCheck;
                        aWelroNia[n].nListDevicesProgram_ExtraRoundtripTimespan = nExtraRoundtripTimespan;
                        aWelroNia[n].fListDevicesProgram_DisableAddressResolution = fDisableAddressResolution;
                        aWelroNia[n].fListDevicesProgram_ExtendedFormat = fExtendedFormat;
                        // The pending flag is raised before any thread exists, so the wait loop
                        // below cannot treat a worker as finished before it has run.
                        aWelroNia[n].fListDevicesProgram_Pending = true;
                        aWelroNiaThread.Add(new Thread(aWelroNia[n]._ListDevicesProgram));
                    }
                    // Threads are started in a separate loop, after every worker has been fully
                    // set up.
                    for (n = 0; n < aSelectedPorts.Count; n++) {
                        aWelroNiaThread[n].Start();
                    }
                    while (true) {
                        // fPending ends up true only when no worker still has its flag set. For
                        // example, with three ports whose flags are false, true, false, it is
                        // false and the loop sleeps again. There is no timeout, so a worker that
                        // never clears its flag keeps this loop waiting.
                        fPending = true;
                        for (n = 0; n < aSelectedPorts.Count; n++) {
                            fPending = fPending && !aWelroNia[n].fListDevicesProgram_Pending;
                        }
                        if (fPending) {
                            break;
                        }
                        // wait with a simple sleep until all threads are done
                        Thread.Sleep(100);
                    }
                    // Results are concatenated in port order. AddRange throws if a worker left its
                    // aListedDevices null.
                    aListedDevices = new List<WelroNiaDevice>();
                    for (n = 0; n < aSelectedPorts.Count; n++) {
                        aListedDevices.AddRange(aWelroNia[n].aListedDevices);
                    }
                    
                    aDevices = new List<string>();
                    if (aListedDevices != null) {
                        foreach (WelroNiaDevice cDevice in aListedDevices) {
                            cListedDevice = cDevice;
                            // With fListAll every device is kept; otherwise only those that
                            // IsMeasuringDevice accepts are kept. fExtendedFormat switches the
                            // output to the device's ToString.
                            if (fListAll || cListedDevice.cSensorsEntry.IsMeasuringDevice()) {
                                if (fExtendedFormat) {
                                    aDevices.Add(cListedDevice.ToString());
                                }
                                else {
                                    // Short format: the serial alone when neither source number is
                                    // set, and serial=[s1]-[s2] when both are. When only one is
                                    // set, the null one interpolates as empty, so serial A with
                                    // source1 B and no source2 gives A=[B].
                                    if (cListedDevice.cSensorsEntry.cSource1Nr != null && cListedDevice.cSensorsEntry.cSource2Nr != null) {
                                        aDevices.Add(($"{cListedDevice.cSensorsEntry.cSerialNr}=[{cListedDevice.cSensorsEntry.cSource1Nr}]-[{cListedDevice.cSensorsEntry.cSource2Nr}]"));
                                    }
                                    else if (cListedDevice.cSensorsEntry.cSource1Nr == null && cListedDevice.cSensorsEntry.cSource2Nr == null) {
                                        aDevices.Add(cListedDevice.cSensorsEntry.cSerialNr);
                                    } else {
                                        aDevices.Add(($"{cListedDevice.cSensorsEntry.cSerialNr}=[{cListedDevice.cSensorsEntry.cSource1Nr}{cListedDevice.cSensorsEntry.cSource2Nr}]"));
                                    }
                                }
                            }
                        }
                    }
                    // The workers are dropped without joining their threads; the wait above has
                    // already seen each one clear its flag.
                    eState = WelroNiaState.DevicesListed;
                    for (n = 0; n < aSelectedPorts.Count; n++) {
                        aWelroNia[n] = null;
                    }
                    return (aDevices);
                }
                else {
                    aListedDevices = new List<WelroNiaDevice>();
                    // Non-positive search bounds fall back to 1 and 20. For example, min 0 and max
                    // -5 become 1 and 20, while min 5 and max 3 are kept as given.
                    if (!(nSearchMinAddress > 0)) {
                        nSearchMinAddress = 1;
                    }
                    if (!(nSearchMaxAddress > 0)) {
                        nSearchMaxAddress = 20;
                    }
                    // A negative extra round-trip span is clamped to 0.
                    if (!(nExtraRoundtripTimespan > 0)) {
                        nExtraRoundtripTimespan = 0;
                    }
                    foreach (WelroNiaPort cPort in aSelectedPorts) {
                        // Written onto every selected port before it is scanned, replacing
                        // whatever values the port held before.
                        cPort.nExtraRoundtripTimespan = nExtraRoundtripTimespan;
                        cPort.nSearchMinAddress = nSearchMinAddress;
                        cPort.nSearchMaxAddress = nSearchMaxAddress;
                        // f0 marks that this port has been answered, which stops further message
                        // types from being tried. f1 marks that only a lone adaptor was found over
                        // WelroNia 9600. Both flags start false for each port.
                        f0 = false;
                        f1 = false;
                        // Types are tried in the order of aListMsgTypes, and the first type that
                        // sets f0 ends the search for this port. Devices from an earlier type that
                        // did not set f0, the lone adaptor case, stay listed.
                        foreach (WelroNiaMsgType eMsgType in aListMsgTypes) {
                            switch (eMsgType) {
                                // Every case except WelroNia 9600 and its extended frame appends
                                // whatever its scan returns, and marks the port answered if
                                // anything came back.
                                case WelroNiaMsgType.Leveladaptor:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_LevelAdaptor(cPort, WelroNiaMsgType.Leveladaptor, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.Levelmeter2000:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_Levelmeter2000(cPort, WelroNiaMsgType.Levelmeter2000, null, fDisableAddressResolution, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.MiniTCFunk:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_MiniTCFunk(cPort, WelroNiaMsgType.MiniTCFunk, null, fDisableAddressResolution, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.Clino2000:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_Clino2000(cPort, WelroNiaMsgType.Clino2000, null, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.WelroNia_9600:
                                    // The scan result is kept in aListed so its count and first
                                    // entry can be checked inside the loop.
                                    aListed = _ScanDevicesAtPort_WelroNia(cPort, WelroNiaMsgType.WelroNia_9600, fSkipCommonAddressCheck, fDisableAddressResolution, WelroNiaTimer.DateTimeNow());
                                    foreach (WelroNiaDevice cDevice in aListed) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        // A lone adaptor found over WelroNia 9600 does not end the
                                        // search. It sets f1 so the extended-frame scan can still
                                        // run, and any adaptors that scan reports are dropped.
                                        if (aListed.Count == 1) {
                                            // With a count of 1, aListed[0] is the device
                                            // currently being added, so this tests its type.
                                            if (aListed[0].cSensorsEntry.eType == WelroNiaDeviceType.ResistorToRS485Adaptor ||
                                                aListed[0].cSensorsEntry.eType == WelroNiaDeviceType.MiniTC ||
                                                aListed[0].cSensorsEntry.eType == WelroNiaDeviceType.MultiTC ||
                                                aListed[0].cSensorsEntry.eType == WelroNiaDeviceType.BlueUSBAdaptor ||
                                                aListed[0].cSensorsEntry.eType == WelroNiaDeviceType.BlueUSBAdaptor2) {
                                                // suppress adaptors found 
                                                f1 = true;
                                            }
                                            else {
                                                f0 = true;
                                            }
                                        }
                                        else {
                                            f0 = true;
                                        }
                                    }
                                    break;
                                case WelroNiaMsgType.WelroNia_9600_OverTC:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_WelroNia_OverTC(cPort, WelroNiaMsgType.WelroNia_9600_OverTC, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.WelroNia_57600:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_WelroNia(cPort, WelroNiaMsgType.WelroNia_57600, fSkipCommonAddressCheck, fDisableAddressResolution, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.WelroNiaExtFrame_9600:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_WelroNiaExtFrame(cPort, WelroNiaMsgType.WelroNiaExtFrame_9600, null, fDisableAddressResolution, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;

                                        // search for parent adaptor at port
                                        if (cListedDevice.cSensorsEntry.cParentNr == null) {
                                            for (int iParent = 0; iParent < aListedDevices.Count; iParent++) {
                                                if (object.ReferenceEquals(aListedDevices[iParent].cPort, cListedDevice.cPort)) {
                                                    if (aListedDevices[iParent].cSensorsEntry.eType == WelroNiaDeviceType.ResistorToRS485Adaptor ||
                                                        aListedDevices[iParent].cSensorsEntry.eType == WelroNiaDeviceType.MiniTC ||
                                                        aListedDevices[iParent].cSensorsEntry.eType == WelroNiaDeviceType.MultiTC ||
                                                        aListedDevices[iParent].cSensorsEntry.eType == WelroNiaDeviceType.BlueUSBAdaptor ||
                                                        aListedDevices[iParent].cSensorsEntry.eType == WelroNiaDeviceType.BlueUSBAdaptor2) {
                                                        cListedDevice.cSensorsEntry.cParentNr = aListedDevices[iParent].cSensorsEntry.cSerialNr;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        // With f1 set, adaptors returned by this scan are not
                                        // added, because the lone adaptor from the 9600 scan is
                                        // already in aListedDevices. Non-adaptor devices are added
                                        // either way.
                                        if (f1) {
                                            // suppress adaptors found 
                                            if (cListedDevice.cSensorsEntry.eType == WelroNiaDeviceType.ResistorToRS485Adaptor ||
                                                cListedDevice.cSensorsEntry.eType == WelroNiaDeviceType.MiniTC ||
                                                cListedDevice.cSensorsEntry.eType == WelroNiaDeviceType.MultiTC ||
                                                cListedDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueUSBAdaptor ||
                                                cListedDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueUSBAdaptor2) {
                                            }
                                            else {
                                                aListedDevices.Add(cListedDevice);
                                            }
                                        } else {
                                            aListedDevices.Add(cListedDevice);
                                        }
                                        // f0 is set even for an adaptor that was not added, so a
                                        // scan returning only the adaptor still ends the search
                                        // for this port. An empty scan leaves f0 false, and later
                                        // types are tried.
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_WelroNiaExtFrame(cPort, WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth, null, fDisableAddressResolution, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                                case WelroNiaMsgType.LevelmeterBluemeterLight:
                                    foreach (WelroNiaDevice cDevice in _ScanDevicesAtPort_LevelmeterBluemeterLight(cPort, WelroNiaMsgType.LevelmeterBluemeterLight, null, WelroNiaTimer.DateTimeNow())) {
                                        cListedDevice = cDevice;
                                        aListedDevices.Add(cListedDevice);
                                        f0 = true;
                                    }
                                    break;
                            }
                            // This break leaves only the message-type loop; the port loop
                            // continues with the next port.
                            if (f0) {
                                break;
                            }
                        }
                    }

                    if (aListedDevices != null) {
                        aDevices = new List<string>();
                        foreach (WelroNiaDevice cDevice in aListedDevices) {
                            cListedDevice = cDevice;
                            // Same filtering and short string format as on the threaded path.
                            if (fListAll || cListedDevice.cSensorsEntry.IsMeasuringDevice()) {
                                if (fExtendedFormat) {
                                    aDevices.Add(cListedDevice.ToString());
                                }
                                else {
                                    if (cListedDevice.cSensorsEntry.cSource1Nr != null && cListedDevice.cSensorsEntry.cSource2Nr != null) {
                                        aDevices.Add(($"{cListedDevice.cSensorsEntry.cSerialNr}=[{cListedDevice.cSensorsEntry.cSource1Nr}]-[{cListedDevice.cSensorsEntry.cSource2Nr}]"));
                                    }
                                    else if (cListedDevice.cSensorsEntry.cSource1Nr == null && cListedDevice.cSensorsEntry.cSource2Nr == null) {
                                        aDevices.Add(cListedDevice.cSensorsEntry.cSerialNr);
                                    }
                                    else {
                                        aDevices.Add(($"{cListedDevice.cSensorsEntry.cSerialNr}=[{cListedDevice.cSensorsEntry.cSource1Nr}{cListedDevice.cSensorsEntry.cSource2Nr}]"));
                                    }
                                }
                            }
                        }
                    }
                    else {
                        aDevices = null;
                    }
                    // The state moves to DevicesListed even when nothing was found.
                    eState = WelroNiaState.DevicesListed;
                    return (aDevices);
                }
            }
            else {
                return (null);
            }
        }

        // find remote call peer device
        private WelroNiaDevice _RemotePeerDevice(WelroNiaDevice cDevice) {
            // Returns the device that a remote call for cDevice goes through, or null if there is
            // none. A BlueSYSTEM device with a relay number uses the listed device whose serial
            // equals that relay number, in a case-sensitive compare, and only if that device's
            // nPort is 0. Without a relay number, such a device is its own peer when its own nPort
            // is 0. This needs aListedDevices filled by an earlier listing.
            int n;
            if (cDevice.cSensorsEntry.IsBlueSYSTEMDevice()) {
                if (cDevice.cSensorsEntry.cRelaisNr != null) {
                    for (n = 0; n < aListedDevices.Count; n++) {
                        // Only the first serial match counts. A match whose nPort is not 0 ends
                        // the search with null instead of looking further.
                        if (String.Compare(aListedDevices[n].cSensorsEntry.cSerialNr, cDevice.cSensorsEntry.cRelaisNr, false) == 0) {
                            if (aListedDevices[n].cSensorsEntry.nPort == 0) {
                                return (aListedDevices[n]);
                            }
                            else {
                                return (null);
                            }
                        }
                    }
                    return (null);
                }
                else if (cDevice.cSensorsEntry.nPort == 0) {
                    return (cDevice);
                }
                else {
                    return (null);
                }
            }
            else if (cDevice.cSensorsEntry.IsLegacyDevice()) {
                // A legacy device only has a peer when its radio is enabled and its nPort is 0. It
                // then takes the first listed device with the relay serial, without checking that
                // device's nPort. With no relay number or no match, it gets null.
                if (cDevice.cSensorsEntry.fRadioEnable && cDevice.cSensorsEntry.nPort == 0) {
                    if (cDevice.cSensorsEntry.cRelaisNr != null) {
                        for (n = 0; n < aListedDevices.Count; n++) {
                            if (String.Compare(aListedDevices[n].cSensorsEntry.cSerialNr, cDevice.cSensorsEntry.cRelaisNr, false) == 0) {
                                return (aListedDevices[n]);
                            }
                        }
                    }
                    return (null);
                }
                else {
                    return (null);
                }
            }
            else {
                return (null);
            }
        }

        private int _FindRemotePeerForDeviceAtPort(WelroNiaDevice cDevice, WelroNiaPort cPort, WelroNiaDevice cAnchorDevice) {
            // Turns the call peer's member number into a single bit; for example, member 3 gives
            // 8. The caller ORs these bits into one peer mask. Returns 0 when there is no anchor,
            // no device, no peer, or a member number of 0 or less, and the caller reads 0 as no
            // peer.
            int n = 0;

            // check if there is a anchor device 
            if (cAnchorDevice != null) {
                // find remote call peer device
                if (cDevice != null) {
                    // The anchor only gates the lookup; the peer itself comes from the listed
                    // devices.
                    WelroNiaDevice cCallPeer = _RemotePeerDevice(cDevice);
                    if (cCallPeer != null) {
                        if (cCallPeer.cSensorsEntry.nMember > 0) {
                            n = (1 << cCallPeer.cSensorsEntry.nMember);
                        }
                    }
                }
            }
            return (n);
        }

        private void _OpenRemotePeers(int nRemotePeers, WelroNiaPort cPort, WelroNiaDevice cAnchorDevice) {
            // Builds a fresh sampler for this one request and passes the anchor and the peer mask,
            // with the port's command execution time and that time minus one as the two timing
            // values. It is also called with a mask of 0 when no device has a peer.
            WelroNiaSampler cSampler = new WelroNiaSampler(this);
            cSampler.WriteRequestedPeers(cAnchorDevice, nRemotePeers, cPort.CommandExecutionTime(), cPort.CommandExecutionTime() - 1);
        }

        private bool _CheckDeviceForOnlineAtPort(WelroNiaDevice cToConnectDevice, WelroNiaPort cPort, WelroNiaDevice cAnchorDevice) {
            // Checks one device and stores the outcome in fReadyForSampling. That flag is cleared
            // at the start, so the device reads as not ready while the check runs. An echo is
            // retried until one succeeds or the fixed delay since tStart runs out, and a device
            // that never answers fails. A device that answers but is not in aSelectedDevices
            // passes with no further step. A selected device also goes through the per-type step
            // below, where any failure makes the result false.
            long tStart;
            long tEnd;
            long tSpan;
            bool f = false;
            bool fResult;
            cToConnectDevice.fReadyForSampling = false;
            WelroNiaSampler cSampler;

            //////////////// start MsgEcho ///////////////////

            tStart = WelroNiaTimer.DateTimeNow();
            for (; ; ) {
                // The delay is checked before each attempt, so an attempt that starts just before
                // expiry can still succeed.
                if (WelroNiaTimer.DelayExpiredSince(120000000L, tStart)) {
                    break;
                }
                // For these Blue types the address 255 is written before every echo attempt.
                // Whether that write succeeds is ignored; only the echo decides.
                if (cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueCLINO ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL_2D_AxisX ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL_2D_AxisY ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisX ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisY ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisZ ||
                    cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueTC
                    ) {
                    cSampler = new WelroNiaSampler(this);
                    if (cSampler.WriteDeviceAddress(WelroNiaSampler.aDevices(cToConnectDevice), 255, cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime())) {
                    }
                }
                cSampler = new WelroNiaSampler(this);
                if (cSampler.ReadEcho(WelroNiaSampler.aDevices(cToConnectDevice), cPort.OneMessageRoundtripTime(), cPort.CommandExecutionTime())) {
                    f = true;
                    break;
                }
            }
            if(f) {
                tEnd = WelroNiaTimer.DateTimeNow();
                tSpan = (tEnd - tStart) / 10000;    // round-trip in millisec
            } else {
                tEnd = WelroNiaTimer.DateTimeNow();
                tSpan = (tEnd - tStart) / 10000;    // round-trip in millisec
            }
            if (f) {
                fResult = true;
                if (aSelectedDevices.Contains(cToConnectDevice)) {
                    if (f) {
                        // This loop body runs once. The breaks inside let a failed read skip the
                        // remaining reads for its type.
                        for (; ; ) {

                            //////////////// adjust group ///////////////////

                            if (cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueCLINO ||
                                cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL ||
                                cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL_2D_AxisX ||
                                cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueLEVEL_2D_AxisY ||
                                cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisX ||
                                cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisY ||
                                cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.calsariaCLINO_3D_AxisZ
                                ) {
                                // Group handling applies only when the device has a member number
                                // above 0 and nPort is 0. It fails when the group ID cannot be
                                // read, or when the device's group ID differs from
                                // nGroupHandling_GroupID.
                                if (cToConnectDevice.cSensorsEntry.nMember > 0) {
                                    if (cToConnectDevice.cSensorsEntry.nPort == 0) {
                                        cSampler = new WelroNiaSampler(this);
                                        if (cSampler.ReadGroupID(WelroNiaSampler.aDevices(cToConnectDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime())) {
                                            if (cToConnectDevice.cSensorsEntry.nGroupID != cToConnectDevice.nGroupHandling_GroupID) {
                                                if (cAnchorDevice != null) {
                                                    // Only a BlueMETER, BlueTC or BlueMETER_SIGMA anchor
                                                    // attempts the repair. Each step of it runs only if
                                                    // the step before it succeeded.
                                                    switch (cAnchorDevice.cSensorsEntry.eType) {
                                                        case WelroNiaDeviceType.BlueMETER:     
                                                        case WelroNiaDeviceType.BlueTC:        
                                                        case WelroNiaDeviceType.BlueMETER_SIGMA:
                                                            cSampler = new WelroNiaSampler(this);
                                                            if (cSampler.RestoreGroupFromEEPROM(WelroNiaSampler.aDevices(cAnchorDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime())) {
                                                                cAnchorDevice.nGroupHandling_Member = cToConnectDevice.cSensorsEntry.nMember;
                                                                cSampler = new WelroNiaSampler(this);
                                                                if (cSampler.ReadMember(WelroNiaSampler.aDevices(cAnchorDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime())) {
                                                                    // The anchor's stored serial is masked to its low 19
                                                                    // bits and compared with the 19-bit form of this
                                                                    // device's serial. Only a match lets the member
                                                                    // entry be rewritten.
                                                                    if ((cAnchorDevice.nGroupHandling_SerialNr24 & 524287) == WelroNiaSensorsEntry.SerialNrtoSerialNr19(cToConnectDevice.cSensorsEntry.cSerialNr)) {
                                                                        cAnchorDevice.nGroupHandling_Member = cToConnectDevice.cSensorsEntry.nMember;
                                                                        // The address and serial are zeroed before
                                                                        // WriteMember and SaveGroupToEEPROM, so the member
                                                                        // entry written back carries zeros in both.
                                                                        cAnchorDevice.nGroupHandling_BTADDR48 = 0;
                                                                        cAnchorDevice.nGroupHandling_SerialNr24 = 0;
                                                                        cSampler = new WelroNiaSampler(this);
                                                                        if (cSampler.WriteMember(WelroNiaSampler.aDevices(cAnchorDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime())) {
                                                                            cSampler = new WelroNiaSampler(this);
                                                                            if (cSampler.SaveGroupToEEPROM(WelroNiaSampler.aDevices(cAnchorDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime())) {
                                                                                // After a successful save, the device's member
                                                                                // number becomes 0, so a later check skips group
                                                                                // handling for it. This check still returns false.
                                                                                cToConnectDevice.cSensorsEntry.nMember = 0;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
                                                            break;
                                                    }
                                                }
                                                // A group ID mismatch always fails the check,
                                                // whether or not there was an anchor and whether or
                                                // not the repair succeeded.
                                                fResult = false;
                                            }
                                        }
                                        else {
                                            fResult = false;
                                        }
                                    }
                                }
                            } else if (cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.ZeroPlus ||
                                       cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.ClinoPlus ||
                                       cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisX ||
                                       cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisY ||
                                       cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisZ) {
                                // For these types the return values of the reads are not looked
                                // at. Success is judged from the device's fOperationCompleted
                                // after each read, and the first incomplete read ends the check
                                // with false. Only ClinoPlus also reads the relative zero angle.
                                cSampler = new WelroNiaSampler(this);
                                cSampler.ReadRefTemp20(WelroNiaSampler.aDevices(cToConnectDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime());
                                if (!cToConnectDevice.fOperationCompleted) {
                                    fResult = false;
                                    break;
                                }
                                cSampler = new WelroNiaSampler(this);
                                cSampler.ReadRefCelsius20(WelroNiaSampler.aDevices(cToConnectDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime());
                                if (!cToConnectDevice.fOperationCompleted) {
                                    fResult = false;
                                    break;
                                }
                                cSampler = new WelroNiaSampler(this);
                                cSampler.ReadAbsZeroAngle(WelroNiaSampler.aDevices(cToConnectDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime());
                                if (!cToConnectDevice.fOperationCompleted) {
                                    fResult = false;
                                    break;
                                }
                                if (cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.ClinoPlus) {
                                    cSampler = new WelroNiaSampler(this);
                                    cSampler.ReadRelZeroAngle(WelroNiaSampler.aDevices(cToConnectDevice), cPort.FourMessagesRoundtripTime(), cPort.CommandExecutionTime());
                                    if (!cToConnectDevice.fOperationCompleted) {
                                        fResult = false;
                                        break;
                                    }
                                }
                            } else if (cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelAdaptor_Single) {
                                // A single level adaptor is put into mode A and a differential one
                                // into mode B. If the mode write is refused, the check fails.
                                if (!new WelroNiaSampler(this).Leveladaptor_SetModeA(WelroNiaSampler.aDevices(cToConnectDevice), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1)) {
                                    fResult = false;
                                }
                            } else if (cToConnectDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelAdaptor_Differential) {
                                if (!new WelroNiaSampler(this).Leveladaptor_SetModeB(WelroNiaSampler.aDevices(cToConnectDevice), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1)) {
                                    fResult = false;
                                }
                            }
                            break;
                        }
                    }
                }
            } else {
                fResult = false;
            }
            // This is written on every path, so after the call fReadyForSampling always equals the
            // returned value.
            cToConnectDevice.fReadyForSampling = fResult;
            return(fResult);
        }

        private List<WelroNiaDevice> _CheckDevicesForOnlineAtPort(List<WelroNiaDevice> aToConnectDevices, WelroNiaPort cPort, WelroNiaDevice cAnchorDevice) {
            // Checks a batch of devices that share a port and an anchor, and returns the ones that
            // passed, in input order. Null or empty input gives an empty list. All needed peers
            // are first opened together and every device is checked in one pass. If a device with
            // a peer failed, each peer bit is then opened on its own, and the devices using it are
            // checked again. Each recheck replaces the earlier result.
            List<WelroNiaDevice> aResult = new List<WelroNiaDevice>();
            int nPeers;
            bool[] afResult = null;

            //////////////// open remote peers ///////////////////

            int[] anCallPeerGroupID = null;
            
            if (aToConnectDevices == null) {
                return(aResult);
            }
            else if (aToConnectDevices.Count == 0) {
                return(aResult);
            }
            else {
                afResult = new bool[aToConnectDevices.Count];
                anCallPeerGroupID = new int[aToConnectDevices.Count];
                // nPeers collects the OR of every device's peer bit; for example, bits 2, 0, 4 and
                // 2 give 6.
                nPeers = 0;
                for (int n = 0; n < aToConnectDevices.Count; n++) {
                    afResult[n] = false;
                    anCallPeerGroupID[n] = _FindRemotePeerForDeviceAtPort(aToConnectDevices[n], cPort, cAnchorDevice);
                    nPeers |= anCallPeerGroupID[n];
                }
                long tStart = WelroNiaTimer.DateTimeNow();
                _OpenRemotePeers(nPeers, cPort, cAnchorDevice);
                bool f = true;
                // Devices without a peer are always checked. Devices with a peer are checked only
                // while every earlier device with a peer has passed. After the first such failure,
                // the rest keep afResult false until the per-group pass.
                for (int n = 0; n < aToConnectDevices.Count; n++) {
                    if (anCallPeerGroupID[n] == 0 || f) {
                        afResult[n] = _CheckDeviceForOnlineAtPort(aToConnectDevices[n], cPort, cAnchorDevice);
                    }
                    if (anCallPeerGroupID[n] > 0) {
                        f = f && afResult[n];
                    }
                }
                long tEnd, tSpan;
                if (!f) {
                    tEnd = WelroNiaTimer.DateTimeNow();
                    tSpan = (tEnd - tStart) / 10000;    // round-trip in millisec
                } else {
                    tEnd = WelroNiaTimer.DateTimeNow();
                    tSpan = (tEnd - tStart) / 10000;    // round-trip in millisec
                }
                // This runs only after a failure in some peer group. Example with bits 2, 0, 4, 2
                // and the first device failing: the third and fourth devices are skipped above.
                // Group 2 is then opened alone and the first and fourth devices are rechecked,
                // then group 4 is opened and the third is rechecked.
                if (!f) {

                    //////////////// check each remote peer group ///////////////////

                    for (; ; ) {

                        // Each round picks the first device that still has a nonzero bit and marks
                        // every device with that same bit. When no nonzero bit remains, the loop
                        // ends.
                        int nTmpPeerGroup = 0;
                        bool [] afTmpResult = new bool[aToConnectDevices.Count];
                        for (int n = 0; n < aToConnectDevices.Count; n++) {
                            afTmpResult[n] = false;
                            if (nTmpPeerGroup == 0) {
                                if (anCallPeerGroupID[n] > 0) {
                                    nTmpPeerGroup = anCallPeerGroupID[n];
                                    afTmpResult[n] = true;
                                }
                            } else if (anCallPeerGroupID[n] == nTmpPeerGroup) {
                                afTmpResult[n] = true;
                            }
                        }
                        if (nTmpPeerGroup == 0) {
                            break;
                        }
                        _OpenRemotePeers(nTmpPeerGroup, cPort, cAnchorDevice);
                        for (int y = 0; y < aToConnectDevices.Count; y++) {
                            if (afTmpResult[y]) {
                                afResult[y] = _CheckDeviceForOnlineAtPort(aToConnectDevices[y], cPort, cAnchorDevice);
                                if (anCallPeerGroupID[y] == nTmpPeerGroup) {
                                    // Clearing the bit keeps later rounds from picking this group
                                    // again, which is what lets the loop finish.
                                    anCallPeerGroupID[y] = 0; // clear
                                }
                            }
                        }
                    }
                }
            }
            // A device is included only if its last check passed. Every device skipped in the
            // first pass has a nonzero bit, so it is rechecked by the group loop.
            aResult = new List<WelroNiaDevice>();
            for (int n = 0; n < aToConnectDevices.Count; n++) {
                if (afResult[n]) {
                    aResult.Add(aToConnectDevices[n]);
                }
            }
            return (aResult);
        }
    }
}
