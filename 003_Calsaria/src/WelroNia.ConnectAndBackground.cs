/*
 * Takes the devices selected on each port from connection through synchronised sampling, and runs
 * the background loop that keeps each port's command queue filled and drained. _ConnectDevices and
 * _DisconnectDevices move eState between DevicesSelected and DevicesConnected. Per port they work
 * out a measuring mode from the selected devices' source serial numbers and write it to the port's
 * anchor device, the one whose nEntry is 0. _ApplySelectedSamplingTimeSpan needs DevicesConnected:
 * it waits for a clock boundary, sends gate time and a synch command, and resets each device's
 * value processing. BackgroundProgram then repeatedly opens queuers when fOpenSampling is set,
 * enqueues read commands and dequeues responses, all under cProgramMutuallyExclusive. Most methods
 * visit each port once by walking aSelectedDevices and skipping later devices that share an
 * already handled port.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calsaria
{
  public partial class WelroNia : IFWelroNia
  {
    /// <summary>
    /// Orders port names by length first and only then alphabetically without regard to case, so
    /// "COM2" sorts before "COM10" because it is shorter. Both arguments must be non-null, since
    /// Length is read before anything else.
    /// </summary>
    private class PortNameComparer : IComparer<string>
    {
      public int Compare(string x, string y)
      {
        if (x.Length < y.Length)
        {
          return -1;
        }
        else if (x.Length > y.Length)
        {
          return 1;
        }
        // Reached only for names of equal length; the default CaseInsensitiveComparer uses the
        // current culture, so "com3" and "COM3" compare as 0.
        return (new System.Collections.CaseInsensitiveComparer().Compare(x, y));
      }
    }

    private enum WelroNiaQuietModeState
    {
      Init = 1,
      ReadQuietMode = 2,
      MultipleResponse = 3,
      NoResponse = 4
    }

    private enum WelroNiaQuietModeWindow
    {
      Respond_Always = 0,
      Respond_1of2 = 1,
      Respond_1of4 = 0x3,
      Respond_1of8 = 0x7,
      Respond_1of16 = 0xF,
      Respond_1of32 = 0x1F,
      Respond_1of64 = 0x3F,
      Respond_1of128 = 0x7F
    }

    ~WelroNia()
    {
    }

    private void FixupRS485Addresses()
    {
    }

    /// <summary>
    /// Collects the devices to contact on cPort and derives a measuring mode plus up to four entry
    /// numbers, which it writes to the port's anchor device. With cSingleDevice set, only that
    /// device is used (if it has a serial number) and the mode stays None with all entries 0.
    /// Returns null when nothing was collected or when the port's message type needs an anchor and
    /// none is found; otherwise returns whatever _CheckDevicesForOnlineAtPort gives back.
    /// </summary>
    private List<WelroNiaDevice> _ConnectDevicesAtPort(WelroNiaDevice cSingleDevice, WelroNiaPort cPort, List<WelroNiaDevice> aAnchorDevices)
    {
      WelroNiaMessMode eMessMode;
      int J;
      int l;
      int i;
      // Contains does a reference-style lookup, so a device reached both as a selected device and
      // as another device's source is added only once.
      List<WelroNiaDevice> aFoundDevices = new List<WelroNiaDevice>();
      // eMessMode and nEntry1..nEntry4 accumulate across every selected device on the port, so a
      // later device can raise the mode that an earlier one chose.
      eMessMode = WelroNiaMessMode.None;
      int nEntry1 = 0;
      int nEntry2 = 0;
      int nEntry3 = 0;
      int nEntry4 = 0;
      if (cSingleDevice != null)
      {
        if (cSingleDevice.cSensorsEntry.cSerialNr != null)
        {
          aFoundDevices.Add(cSingleDevice);
        }
      }
      else
      {
        // A selected device counts only if it sits on this exact port object and has a serial
        // number.
        for (J = 0; J < this.aSelectedDevices.Count; J++)
        {
          if (!object.ReferenceEquals(cPort, this.aSelectedDevices[J].cPort))
          {
            continue;
          }
          if (this.aSelectedDevices[J].cSensorsEntry.cSerialNr != null)
          {
            if (!aFoundDevices.Contains(this.aSelectedDevices[J]))
            {
              aFoundDevices.Add(this.aSelectedDevices[J]);
            }
            // cSource1Nr is resolved to the first listed device on the same port whose serial
            // number matches it exactly. The break at the end of this block stops the search after
            // that first match.
            if (this.aSelectedDevices[J].cSensorsEntry.cSource1Nr != null)
            {
              for (l = 0; l < this.aListedDevices.Count; l++)
              {
                if (object.ReferenceEquals(cPort, this.aListedDevices[l].cPort))
                {
                  if (string.Compare(this.aSelectedDevices[J].cSensorsEntry.cSource1Nr, this.aListedDevices[l].cSensorsEntry.cSerialNr) == 0)
                  {
                    if (!aFoundDevices.Contains(this.aListedDevices[l]))
                    {
                      aFoundDevices.Add(this.aListedDevices[l]);
                    }
                    // The mode is chosen from the type of the selected device, while the entry
                    // number is taken from the matched source device. Example: a BlueMETER_PortB
                    // device whose source has nEntry 4 gives mode BlueMETER_A_B and sets nEntry2 =
                    // 4.
                    WelroNiaDeviceType eType = this.aSelectedDevices[J].cSensorsEntry.eType;
                    switch (eType)
                    {
                      case WelroNiaDeviceType.BlueMETER_Single:
                      case WelroNiaDeviceType.BlueMETER_SIGMA_Single:
                        // A source on port 1 selects channel A and port 2 selects B; any other
                        // port number falls back to A. This case also clears entries 2 to 4, so
                        // only nEntry1 can pass the check further down.
                        if (this.aListedDevices[l].cSensorsEntry.nPort == 1)
                        {
                          eMessMode = WelroNiaMessMode.BlueMETER_A;
                        }
                        else if (this.aListedDevices[l].cSensorsEntry.nPort == 2)
                        {
                          eMessMode = WelroNiaMessMode.BlueMETER_B;
                        }
                        else
                        {
                          eMessMode = WelroNiaMessMode.BlueMETER_A;
                        }
                        nEntry1 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        nEntry2 = 0;
                        nEntry3 = 0;
                        nEntry4 = 0;
                        break;

                      case WelroNiaDeviceType.BlueMETER_Differential:
                        eMessMode = WelroNiaMessMode.BlueMETER_AmB;
                        nEntry1 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
                        // The SIGMA cases never lower a wider mode already set by an earlier
                        // device. A Differential1 seen after a Differential2 keeps
                        // BlueMETER_AmB_CmD, and PortC keeps A_B_C_D.
                        if (eMessMode != WelroNiaMessMode.BlueMETER_AmB_CmD)
                        {
                          eMessMode = WelroNiaMessMode.BlueMETER_AmB;
                        }
                        nEntry1 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
                        eMessMode = WelroNiaMessMode.BlueMETER_AmB_CmD;
                        nEntry3 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_PortA:
                        eMessMode = WelroNiaMessMode.BlueMETER_A_B;
                        nEntry1 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:
                        // SIGMA port A and port B keep an existing A_B, A_B_C or A_B_C_D mode and
                        // otherwise start at A_B, so they can be combined with SIGMA ports C and D
                        // in any order.
                        switch (eMessMode)
                        {
                          case WelroNiaMessMode.BlueMETER_A_B:
                          case WelroNiaMessMode.BlueMETER_A_B_C:
                          case WelroNiaMessMode.BlueMETER_A_B_C_D:
                            break;

                          default:
                            eMessMode = WelroNiaMessMode.BlueMETER_A_B;
                            break;
                        }
                        nEntry1 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_PortB:
                        eMessMode = WelroNiaMessMode.BlueMETER_A_B;
                        nEntry2 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:
                        switch (eMessMode)
                        {
                          case WelroNiaMessMode.BlueMETER_A_B:
                          case WelroNiaMessMode.BlueMETER_A_B_C:
                          case WelroNiaMessMode.BlueMETER_A_B_C_D:
                            break;

                          default:
                            eMessMode = WelroNiaMessMode.BlueMETER_A_B;
                            break;
                        }
                        nEntry2 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:
                        if (eMessMode != WelroNiaMessMode.BlueMETER_A_B_C_D)
                        {
                          eMessMode = WelroNiaMessMode.BlueMETER_A_B_C;
                        }
                        nEntry3 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
                        eMessMode = WelroNiaMessMode.BlueMETER_A_B_C_D;
                        nEntry4 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;
                    }
                    break;
                  }
                }
              }
            }
            // cSource2Nr fills the second entry of a differential pair: nEntry2, or nEntry4 for
            // Differential2. Other device types leave the mode and entries unchanged here.
            if (this.aSelectedDevices[J].cSensorsEntry.cSource2Nr != null)
            {
              for (l = 0; l < this.aListedDevices.Count; l++)
              {
                if (object.ReferenceEquals(cPort, this.aListedDevices[l].cPort))
                {
                  if (string.Compare(this.aSelectedDevices[J].cSensorsEntry.cSource2Nr, this.aListedDevices[l].cSensorsEntry.cSerialNr) == 0)
                  {
                    if (!aFoundDevices.Contains(this.aListedDevices[l]))
                    {
                      aFoundDevices.Add(this.aListedDevices[l]);
                    }
                    WelroNiaDeviceType eType = this.aSelectedDevices[J].cSensorsEntry.eType;
                    switch (eType)
                    {
                      case WelroNiaDeviceType.BlueMETER_Differential:
                        eMessMode = WelroNiaMessMode.BlueMETER_AmB;
                        nEntry2 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
                        if (eMessMode != WelroNiaMessMode.BlueMETER_AmB_CmD)
                        {
                          eMessMode = WelroNiaMessMode.BlueMETER_AmB;
                        }
                        nEntry2 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;

                      case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
                        eMessMode = WelroNiaMessMode.BlueMETER_AmB_CmD;
                        nEntry4 = this.aListedDevices[l].cSensorsEntry.nEntry;
                        break;
                    }
                    break;
                  }
                }
              }
            }
          }
        }
        // Each mode is kept only if exactly the entries it needs are positive. Example: AmB with
        // nEntry1 = 3 and nEntry2 = 5 passes, but AmB with nEntry2 still 0 (no cSource2Nr match)
        // falls back to None with every entry cleared.
        switch (eMessMode)
        {
          case WelroNiaMessMode.BlueMETER_A:
          case WelroNiaMessMode.BlueMETER_B:
            if ((nEntry1 > 0) && (nEntry2 == 0) && (nEntry3 == 0) && (nEntry4 == 0))
            {
              break;
            }
            eMessMode = WelroNiaMessMode.None;
            nEntry1 = 0;
            nEntry2 = 0;
            nEntry3 = 0;
            nEntry4 = 0;
            break;

          case WelroNiaMessMode.BlueMETER_AmB:
          case WelroNiaMessMode.BlueMETER_A_B:
            if ((nEntry1 > 0) && (nEntry2 > 0) && (nEntry3 == 0) && (nEntry4 == 0))
            {
              break;
            }
            eMessMode = WelroNiaMessMode.None;
            nEntry1 = 0;
            nEntry2 = 0;
            nEntry3 = 0;
            nEntry4 = 0;
            break;

          case WelroNiaMessMode.BlueMETER_A_B_C:
            if ((nEntry1 > 0) && (nEntry2 > 0) && (nEntry3 > 0) && (nEntry4 == 0))
            {
              break;
            }
            eMessMode = WelroNiaMessMode.None;
            nEntry1 = 0;
            nEntry2 = 0;
            nEntry3 = 0;
            nEntry4 = 0;
            break;

          case WelroNiaMessMode.BlueMETER_AmB_CmD:
          case WelroNiaMessMode.BlueMETER_A_B_C_D:
            if ((nEntry1 > 0) && (nEntry2 > 0) && (nEntry3 > 0) && (nEntry4 > 0))
            {
              break;
            }
            eMessMode = WelroNiaMessMode.None;
            nEntry1 = 0;
            nEntry2 = 0;
            nEntry3 = 0;
            nEntry4 = 0;
            break;

          default:
            eMessMode = WelroNiaMessMode.None;
            nEntry1 = 0;
            nEntry2 = 0;
            nEntry3 = 0;
            nEntry4 = 0;
            break;
        }
      }
      if (aFoundDevices.Count == 0)
      {
        return null;
      }

      WelroNiaMsgType eType2 = cPort.eMsgType;
      WelroNiaMsgType welroNiaMsgType = eType2;
      WelroNiaDevice cAnchorDevice = null;
      // ExtFrame_9600, its Bluetooth variant and Levelmeter2000 all need an anchor device on this
      // port with nEntry 0, taken from aAnchorDevices; without one the method returns null before
      // any online check.
      if (welroNiaMsgType == WelroNiaMsgType.WelroNiaExtFrame_9600)
      {
        cAnchorDevice = null;
        if (aAnchorDevices != null)
        {
          for (i = 0; i < aAnchorDevices.Count; i++)
          {
            if (object.ReferenceEquals(cPort, aAnchorDevices[i].cPort))
            {
              if (aAnchorDevices[i].cSensorsEntry.nEntry == 0)
              {
                cAnchorDevice = aAnchorDevices[i];
                break;
              }
            }
          }
        }
        if (cAnchorDevice == null)
        {
          return null;
        }
        // For BlueMETER and BlueMETER_SIGMA anchors the stored mode is cleared and written to the
        // device before the online check. The mode computed above is written only afterwards,
        // further down.
        if ((cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER) || (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER_SIGMA))
        {
          cAnchorDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
          cAnchorDevice.cSensorsEntry.nEntry1 = 0;
          cAnchorDevice.cSensorsEntry.nEntry2 = 0;
          cAnchorDevice.cSensorsEntry.nEntry3 = 0;
          cAnchorDevice.cSensorsEntry.nEntry4 = 0;
          // The result of the write does not change the flow. The timeout arguments are the port's
          // command execution time and one less than it.
          if (new WelroNiaSampler(this).WriteMessMode(WelroNiaSampler.aDevices(cAnchorDevice), cPort.CommandExecutionTime(), cPort.CommandExecutionTime() - 1L))
          {
          }
        }
      }
      else if (welroNiaMsgType == WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth)
      {
        cAnchorDevice = null;
        if (aAnchorDevices != null)
        {
          for (i = 0; i < aAnchorDevices.Count; i++)
          {
            if (object.ReferenceEquals(cPort, aAnchorDevices[i].cPort))
            {
              if (aAnchorDevices[i].cSensorsEntry.nEntry == 0)
              {
                cAnchorDevice = aAnchorDevices[i];
                break;
              }
            }
          }
        }
        if (cAnchorDevice == null)
        {
          return null;
        }
        if ((cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER) || (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER_SIGMA))
        {
          cAnchorDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.None;
          cAnchorDevice.cSensorsEntry.nEntry1 = 0;
          cAnchorDevice.cSensorsEntry.nEntry2 = 0;
          cAnchorDevice.cSensorsEntry.nEntry3 = 0;
          cAnchorDevice.cSensorsEntry.nEntry4 = 0;
          if (new WelroNiaSampler(this).WriteMessMode(WelroNiaSampler.aDevices(cAnchorDevice), cPort.CommandExecutionTime(), cPort.CommandExecutionTime() - 1L))
          {
          }
        }
      }
      else if (welroNiaMsgType == WelroNiaMsgType.Levelmeter2000)
      {
        cAnchorDevice = null;
        if (aAnchorDevices != null)
        {
          for (i = 0; i < aAnchorDevices.Count; i++)
          {
            if (object.ReferenceEquals(cPort, aAnchorDevices[i].cPort))
            {
              if (aAnchorDevices[i].cSensorsEntry.nEntry == 0)
              {
                cAnchorDevice = aAnchorDevices[i];
                break;
              }
            }
          }
        }
        if (cAnchorDevice == null)
        {
          return null;
        }
      }

      // Runs for every message type; cAnchorDevice stays null for the types that need no anchor.
      List<WelroNiaDevice> aOnlineDevices = this._CheckDevicesForOnlineAtPort(aFoundDevices, cPort, cAnchorDevice);
      if (cAnchorDevice != null)
      {
        // The computed mode and entries go to the anchor only after the online check. A None
        // result, from a failed entry check or the single-device path, clears any mode on the
        // device.
        if ((cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER) || (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMETER_SIGMA))
        {
          cAnchorDevice.cSensorsEntry.eMessMode = eMessMode;
          cAnchorDevice.cSensorsEntry.nEntry1 = nEntry1;
          cAnchorDevice.cSensorsEntry.nEntry2 = nEntry2;
          cAnchorDevice.cSensorsEntry.nEntry3 = nEntry3;
          cAnchorDevice.cSensorsEntry.nEntry4 = nEntry4;
          if (new WelroNiaSampler(this).WriteMessMode(WelroNiaSampler.aDevices(cAnchorDevice), cPort.CommandExecutionTime(), cPort.CommandExecutionTime() - 1L))
          {
          }
        }
      }
      return (aOnlineDevices);
    }

    /// <summary>
    /// Resets sampling, then connects every selected port and returns the serial numbers of the
    /// devices reported online. Returns null when the state is neither DevicesSelected nor
    /// DevicesConnected, or when no port reported any device.
    /// </summary>
    private List<string> _ConnectDevices()
    {
      this.ResetSampling();
      if ((this.eState == WelroNiaState.DevicesSelected) || (this.eState == WelroNiaState.DevicesConnected))
      {
        List<string> aFoundSerialNrs = new List<string>();
        foreach (WelroNiaPort cPort in this.aSelectedPorts)
        {
          // aListedDevices doubles as the anchor list, so the anchor must be a listed device on
          // the same port with nEntry 0.
          List<WelroNiaDevice> aFoundDevices = this._ConnectDevicesAtPort(null, cPort, this.aListedDevices);
          if (aFoundDevices != null)
          {
            for (int m = 0; m < aFoundDevices.Count; m++)
            {
              aFoundSerialNrs.Add(aFoundDevices[m].cSensorsEntry.cSerialNr);
            }
          }
        }
        // The state becomes DevicesConnected even when no device answered, so a second call
        // reconnects from the connected state.
        this.eState = WelroNiaState.DevicesConnected;
        if (aFoundSerialNrs.Count == 0)
        {
          return null;
        }
        return (aFoundSerialNrs);
      }
      return null;
    }

    /// <summary>
    /// Always returns true. Commands go out only for Levelmeter2000, which leaves pass-through and
    /// then restores the user mess mode, and for ExtFrame_9600, which calls _OpenRemotePeers with
    /// 0. WelroNia_9600, WelroNia_57600, the Bluetooth variant and any other type send nothing.
    /// </summary>
    private bool _DisconnectDevicesAtPort(WelroNiaDevice cSingleDevice, WelroNiaPort cPort, List<WelroNiaDevice> aAnchorDevices)
    {
      int j;
      WelroNiaDevice cAnchorDevice;
      List<WelroNiaDevice> cDisconnectDeviceList = new List<WelroNiaDevice>();
      // A given cSingleDevice replaces the scan of selected devices on the port.
      if (cSingleDevice != null)
      {
        cDisconnectDeviceList.Add(cSingleDevice);
      }
      else
      {
        for (j = 0; j < this.aSelectedDevices.Count; j++)
        {
          if (object.ReferenceEquals(cPort, this.aSelectedDevices[j].cPort))
          {
            cDisconnectDeviceList.Add(this.aSelectedDevices[j]);
          }
        }
      }
      // With no devices to disconnect on this port, no command is sent.
      if (cDisconnectDeviceList.Count == 0)
      {
        return (true);
      }

      WelroNiaMsgType eType = cPort.eMsgType;
      WelroNiaMsgType welroNiaMsgType = eType;
      if ((welroNiaMsgType != WelroNiaMsgType.WelroNia_9600) && (welroNiaMsgType != WelroNiaMsgType.WelroNia_57600))
      {
        if (welroNiaMsgType != WelroNiaMsgType.WelroNiaExtFrame_9600)
        {
          if (welroNiaMsgType == WelroNiaMsgType.Levelmeter2000)
          {
            cAnchorDevice = null;
            if (aAnchorDevices != null)
            {
              for (j = 0; j < aAnchorDevices.Count; j++)
              {
                if (object.ReferenceEquals(cPort, aAnchorDevices[j].cPort))
                {
                  if (aAnchorDevices[j].cSensorsEntry.nEntry == 0)
                  {
                    cAnchorDevice = aAnchorDevices[j];
                    break;
                  }
                }
              }
            }
            if (cAnchorDevice == null)
            {
              return (true);
            }
            // LeavePassThrough is sent four times in a row, each through a new sampler, and always
            // before RestoreUserMessMode. The timeouts use the port's one-message local time.
            new WelroNiaSampler(this).LeavePassThrough(WelroNiaSampler.aDevices(cAnchorDevice), cPort.OneMessageLocalTime(), cPort.OneMessageLocalTime());
            new WelroNiaSampler(this).LeavePassThrough(WelroNiaSampler.aDevices(cAnchorDevice), cPort.OneMessageLocalTime(), cPort.OneMessageLocalTime());
            new WelroNiaSampler(this).LeavePassThrough(WelroNiaSampler.aDevices(cAnchorDevice), cPort.OneMessageLocalTime(), cPort.OneMessageLocalTime());
            new WelroNiaSampler(this).LeavePassThrough(WelroNiaSampler.aDevices(cAnchorDevice), cPort.OneMessageLocalTime(), cPort.OneMessageLocalTime());
            new WelroNiaSampler(this).RestoreUserMessMode(WelroNiaSampler.aDevices(cAnchorDevice), cPort.OneMessageLocalTime(), cPort.OneMessageLocalTime());
          }
          return (true);
        }
        cAnchorDevice = null;
        if (aAnchorDevices != null)
        {
          for (j = 0; j < aAnchorDevices.Count; j++)
          {
            if (object.ReferenceEquals(cPort, aAnchorDevices[j].cPort))
            {
              if (aAnchorDevices[j].cSensorsEntry.nEntry == 0)
              {
                cAnchorDevice = aAnchorDevices[j];
                break;
              }
            }
          }
        }
        if (cAnchorDevice == null)
        {
          return (true);
        }
        // The anchor is located the same way as when connecting: the first device in
        // aAnchorDevices on this port with nEntry 0.
        this._OpenRemotePeers(0, cPort, cAnchorDevice);
        return (true);
      }
      return (true);
    }

    /// <summary>
    /// Acts only in DevicesConnected: it disconnects each selected port in list order and then
    /// returns to DevicesSelected. The per-port results are not checked, and the method returns
    /// true in every state.
    /// </summary>
    private bool _DisconnectDevices()
    {
      this.ResetSampling();
      if (this.eState == WelroNiaState.DevicesConnected)
      {
        for (int i = 0; i < this.aSelectedPorts.Count; i++)
        {
          this._DisconnectDevicesAtPort(null, this.aSelectedPorts[i], this.aListedDevices);
        }
        this.eState = WelroNiaState.DevicesSelected;
      }
      return (true);
    }

    /// <summary>
    /// Sends the gate time nSamplingTimeSpan to each ZeroPlus and Cube axis device selected on
    /// cPort, then sends a synch command. Returns the timer value read just before the synch. When
    /// the port has none of these devices, it returns the current time and sends nothing.
    /// </summary>
    private long _ApplySamplingTimeSpanAtPort(WelroNiaPort cPort, long nSamplingTimeSpan)
    {
      List<WelroNiaDevice> cSynchronousDeviceList = new List<WelroNiaDevice>();
      for (int j = 0; j < this.aSelectedDevices.Count; j++)
      {
        if (object.ReferenceEquals(cPort, this.aSelectedDevices[j].cPort))
        {
          if ((this.aSelectedDevices[j].cSensorsEntry.eType == WelroNiaDeviceType.ZeroPlus) || (this.aSelectedDevices[j].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisX) || (this.aSelectedDevices[j].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisY) || (this.aSelectedDevices[j].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisZ))
          {
            cSynchronousDeviceList.Add(this.aSelectedDevices[j]);
          }
        }
      }
      if (cSynchronousDeviceList.Count == 0)
      {
        return (WelroNiaTimer.DateTimeNow());
      }

      for (int j = 0; j < cSynchronousDeviceList.Count; j++)
      {
        // Gate time goes to every synchronous device first, so every device has its gate time
        // before the synch is sent.
        new WelroNiaSampler(this).WriteGateTime(WelroNiaSampler.aDevices(cSynchronousDeviceList[j]), nSamplingTimeSpan, cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1L);
      }
      long nReturnDateTime = WelroNiaTimer.DateTimeNow();
      // The list holds only synchronous types, so this loop always stops at the first entry. Only
      // one WriteSynch goes out per port, and the returned time is taken just before it.
      for (int j = 0; j < cSynchronousDeviceList.Count; j++)
      {
        if ((cSynchronousDeviceList[j].cSensorsEntry.eType == WelroNiaDeviceType.ZeroPlus) || (cSynchronousDeviceList[j].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisX) || (cSynchronousDeviceList[j].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisY) || (cSynchronousDeviceList[j].cSensorsEntry.eType == WelroNiaDeviceType.Cube_AxisZ))
        {
          nReturnDateTime = WelroNiaTimer.DateTimeNow();
          new WelroNiaSampler(this).WriteSynch(WelroNiaSampler.aDevices(cSynchronousDeviceList[j]), cPort.OneMessageRoundtripTime(), cPort.OneMessageRoundtripTime() - 1L);
          break;
        }
      }
      return (nReturnDateTime);
    }

    /// <summary>
    /// In DevicesConnected, this first stamps every selected device with the current time and the
    /// selected span, then waits for the next multiple of the span. After that it synchronises each
    /// port and records the synch time as the start time of that port's devices. Finally it resets
    /// value processing for each sampled series. nSelectedSamplingTimeSpan must be non-zero,
    /// because it is used as a divisor.
    /// </summary>
    private bool _ApplySelectedSamplingTimeSpan()
    {
      if (this.eState == WelroNiaState.DevicesConnected)
      {
        int j, i;
        long nDateTime = WelroNiaTimer.DateTimeNow();
        for (j = 0; j < this.aSelectedDevices.Count; j++)
        {
          if (this.aSelectedDevices[j] != null)
          {
            this.aSelectedDevices[j].nSynchronousDateTimeStart = nDateTime;
            this.aSelectedDevices[j].nSynchronousTimeSpanRequested = this.nSelectedSamplingTimeSpan;
            this.aSelectedDevices[j].nSynchronousTimeSpanApplied = this.nSelectedSamplingTimeSpan;
            this.aSelectedDevices[j].nSynchronousTimeSpanEncountered = this.nSelectedSamplingTimeSpan;
          }
        }
        long nNowDateTime = WelroNiaTimer.DateTimeNow();
        // Rounds the current time up to the next multiple of the span. Example: now 1234 and span
        // 100 give 1200, which is earlier than now, so the target becomes 1300. At exactly 1200
        // the target stays 1200 and the wait ends at once.
        long nAlignedDateTime = nNowDateTime - (nNowDateTime % this.nSelectedSamplingTimeSpan);
        if (nAlignedDateTime < nNowDateTime)
        {
          nAlignedDateTime += this.nSelectedSamplingTimeSpan;
        }
        // Spins without sleeping until the timer reaches the aligned time, so the per-port synch
        // starts on the boundary.
        while (WelroNiaTimer.DateTimeNow() < nAlignedDateTime)
        {
        }
        for (i = 0; i < this.aSelectedPorts.Count; i++)
        {
          // Ports are synchronised one after another, so each port's devices get the start time of
          // their own synch command, not the shared aligned time.
          long nNewDateTime = this._ApplySamplingTimeSpanAtPort(this.aSelectedPorts[i], this.nSelectedSamplingTimeSpan);
          for (j = 0; j < this.aSelectedDevices.Count; j++)
          {
            if (this.aSelectedDevices[j] != null)
            {
              if (object.ReferenceEquals(this.aSelectedDevices[j].cPort, this.aSelectedPorts[i]))
              {
                this.aSelectedDevices[j].nSynchronousDateTimeStart = nNewDateTime;
              }
            }
          }
        }
        // All five sampled series of each non-null device must exist here, because they are used
        // without a null check.
        for (j = 0; j < this.aSelectedDevices.Count; j++)
        {
          if (this.aSelectedDevices[j] != null)
          {
            this.aSelectedDevices[j].cSampledDisplayAngles.InitValueProcessing(this.aSelectedDevices[j]);
            this.aSelectedDevices[j].cSampledTemperatures.InitValueProcessing(this.aSelectedDevices[j]);
            this.aSelectedDevices[j].cSampledRawCalibFrequencies1.InitValueProcessing(this.aSelectedDevices[j]);
            this.aSelectedDevices[j].cSampledRawCalibFrequencies2.InitValueProcessing(this.aSelectedDevices[j]);
            this.aSelectedDevices[j].cSampledRawCalibTemperatures.InitValueProcessing(this.aSelectedDevices[j]);
          }
        }
      }
      return (true);
    }

    private void LimitValuesToSamplingMemoryTimeSpan()
    {
      // Drops samples older than the memory span. Example: now 5000 and nSamplingMemoryTimeSpan
      // 2000 remove values before 3000 from each series that exists.
      long nLimitingDateTime = WelroNiaTimer.DateTimeNow() - this.nSamplingMemoryTimeSpan;
      for (int j = 0; j < this.aSelectedDevices.Count; j++)
      {
        if (this.aSelectedDevices[j].cSampledDisplayAngles != null)
        {
          this.aSelectedDevices[j].cSampledDisplayAngles.aValues.RemoveValuesBefore(nLimitingDateTime);
        }
        if (this.aSelectedDevices[j].cSampledTemperatures != null)
        {
          this.aSelectedDevices[j].cSampledTemperatures.aValues.RemoveValuesBefore(nLimitingDateTime);
        }
        if (this.aSelectedDevices[j].cSampledRawCalibFrequencies1 != null)
        {
          this.aSelectedDevices[j].cSampledRawCalibFrequencies1.aValues.RemoveValuesBefore(nLimitingDateTime);
        }
        if (this.aSelectedDevices[j].cSampledRawCalibFrequencies2 != null)
        {
          this.aSelectedDevices[j].cSampledRawCalibFrequencies2.aValues.RemoveValuesBefore(nLimitingDateTime);
        }
        if (this.aSelectedDevices[j].cSampledRawCalibTemperatures != null)
        {
          this.aSelectedDevices[j].cSampledRawCalibTemperatures.aValues.RemoveValuesBefore(nLimitingDateTime);
        }
      }
    }

    /// <summary>
    /// Returns false if any device appears more than once in aSelectedDevices or sits on a port
    /// missing from aSelectedPorts. The loop does not stop at the first problem, but the result is
    /// the same.
    /// </summary>
    private bool CheckDevicesAndPortsForMultiInstances()
    {
      bool fConsistent = true;
      foreach (WelroNiaDevice cDevice in this.aSelectedDevices)
      {
        // IndexOf and LastIndexOf differ only when the same device occurs at two positions in the
        // list.
        if (this.aSelectedDevices.IndexOf(cDevice) != this.aSelectedDevices.LastIndexOf(cDevice))
        {
          fConsistent = false;
        }
        if (!this.aSelectedPorts.Contains(cDevice.cPort))
        {
          fConsistent = false;
        }
      }
      return (fConsistent);
    }

    /// <summary>
    /// Gives each open port a new sampler and opens its queuer with the full selected list, once
    /// per port. The port is reached through its first selected device that has a serial number;
    /// devices without one are skipped.
    /// </summary>
    private void OpenQueuers()
    {
      bool[] PortBasedDeviceIndexIsClosed = new bool[this.aSelectedDevices.Count];
      for (int j = 0; j < this.aSelectedDevices.Count; j++)
      {
        if (this.aSelectedDevices[j].cSensorsEntry.cSerialNr == null)
        {
          PortBasedDeviceIndexIsClosed[j] = true;
        }
        else
        {
          PortBasedDeviceIndexIsClosed[j] = false;
        }
      }
      for (int j = 0; j < this.aSelectedDevices.Count; j++)
      {
        if (!PortBasedDeviceIndexIsClosed[j])
        {
          WelroNiaPort cPort = this.aSelectedDevices[j].cPort;
          if (cPort.IsOpen())
          {
            cPort.cSampler = new WelroNiaSampler(this);
            cPort.cSampler.Open_Queuer(cPort, this.aSelectedDevices);
          }
          // Marks every later device on the same port as handled, so the queuer is opened only
          // once per port. This also happens for a closed port, which then gets no sampler.
          for (int k = j; k < this.aSelectedDevices.Count; k++)
          {
            if (object.ReferenceEquals(this.aSelectedDevices[k].cPort, cPort))
            {
              PortBasedDeviceIndexIsClosed[k] = true;
            }
          }
        }
      }
      // Stamping this time makes EnqueueMessages wait one full throttle interval before its first
      // run.
      this.nEnqueueMessagesDateTime = WelroNiaTimer.DateTimeNow();
    }

    /// <summary>
    /// Fills each port's command queue with read commands while sampling runs and no queuer opening
    /// is pending.
    /// </summary>
    private void EnqueueMessages()
    {
      if ((!this.fOpenSampling) && (this.fSampling))
      {
        int i;
        bool[] aSamplingPortBasedDeviceIndexesAreDone;
        bool fRepeat;
        int j;
        WelroNiaPort cPort;
        List<WelroNiaDevice> aSamplingDevices;
        long nNowDateTime = WelroNiaTimer.DateTimeNow();
        // Throttle: the body runs only once more than 1000000 timer units have passed since the
        // last run or since OpenQueuers.
        if (this.nEnqueueMessagesDateTime < (nNowDateTime - 1000000L))
        {
          try
          {
            long nWatchPeriod;
            // The queue is filled up to a horizon past now: 1000000 units on Windows CE and
            // 3000000 units elsewhere.
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
              nWatchPeriod = nNowDateTime + 1000000L;
            }
            else
            {
              nWatchPeriod = nNowDateTime + 3000000L;
            }
            aSamplingPortBasedDeviceIndexesAreDone = new bool[this.aSelectedDevices.Count];
            for (i = 0; i < this.aSelectedDevices.Count; i++)
            {
              if (this.aSelectedDevices[i].cSensorsEntry.cSerialNr == null)
              {
                aSamplingPortBasedDeviceIndexesAreDone[i] = true;
              }
              else
              {
                aSamplingPortBasedDeviceIndexesAreDone[i] = false;
              }
            }
            for (i = 0; i < this.aSelectedDevices.Count; i++)
            {
              if (!aSamplingPortBasedDeviceIndexesAreDone[i])
              {
                cPort = this.aSelectedDevices[i].cPort;
                aSamplingDevices = new List<WelroNiaDevice>();
                // Collects the ready devices on this port from index i onward into one batch and
                // marks them handled, so the port is not batched again by a later device.
                for (j = i; j < this.aSelectedDevices.Count; j++)
                {
                  if (object.ReferenceEquals(this.aSelectedDevices[j].cPort, cPort) && this.aSelectedDevices[j].fReadyForSampling)
                  {
                    aSamplingDevices.Add(this.aSelectedDevices[j]);
                    aSamplingPortBasedDeviceIndexesAreDone[j] = true;
                  }
                }
                fRepeat = true;
                // Each round enqueues one set of reads for the batch and repeats until nothing is
                // enqueued, the port closes, the sampler is missing, or the port's output tail
                // passes the horizon. With no sampling flags set and no pending request, at most
                // one empty round runs.
                while (fRepeat && cPort.IsOpen() && (cPort.OutputTailDateTime() <= nWatchPeriod) && (cPort.cSampler != null))
                {
                  fRepeat = false;
                  if (this.fSamplingDisplayAngle)
                  {
                    cPort.cSampler.Enqueue_ReadDisplayAngle_Command(aSamplingDevices);
                    fRepeat = true;
                  }
                  if (this.fSamplingTemperature)
                  {
                    cPort.cSampler.Enqueue_ReadTemperature_Command(aSamplingDevices, null);
                    fRepeat = true;
                  }
                  else if (this.aPendingReadTemperatureSamplingValues != null)
                  {
                    // When continuous temperature sampling is off, each round serves at most one
                    // pending one-off temperature request for a ready device on this port. The
                    // request's completion callback is passed along with it.
                    for (int k = 0; k < this.aPendingReadTemperatureSamplingValues.Count; k++)
                    {
                      if (object.ReferenceEquals(this.aPendingReadTemperatureSamplingValues[k].cSamplingDevice.cPort, cPort) && this.aPendingReadTemperatureSamplingValues[k].cSamplingDevice.fReadyForSampling)
                      {
                        cPort.cSampler.Enqueue_ReadTemperature_Command(WelroNiaSampler.aDevices(this.aPendingReadTemperatureSamplingValues[k].cSamplingDevice), this.aPendingReadTemperatureSamplingValues[k].pValueCompleted);
                        // The request is removed once it is queued. The list is set to null when
                        // it empties, which is the state the else-if above tests for.
                        this.aPendingReadTemperatureSamplingValues.RemoveAt(k);
                        if (this.aPendingReadTemperatureSamplingValues.Count == 0)
                        {
                          this.aPendingReadTemperatureSamplingValues = null;
                        }
                        fRepeat = true;
                        break;
                      }
                    }
                  }
                  if (this.fSamplingRawCalibValues)
                  {
                    cPort.cSampler.Enqueue_ReadRawCalibFrequency1_Command(aSamplingDevices);
                    cPort.cSampler.Enqueue_ReadRawCalibFrequency2_Command(aSamplingDevices);
                    cPort.cSampler.Enqueue_ReadRawCalibTemperature_Command(aSamplingDevices);
                    fRepeat = true;
                  }
                }
              }
            }
          }
          catch (Exception ex)
          {
            // An exception stops the filling of the remaining ports for this run; it is only
            // traced.
            WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + "  EnqueueMessages <--- Catch ---> ; { " + ex.Message + " } ; { DateTime " + WelroNiaTrace.TimeSpanToString(WelroNiaTimer.DateTimeNow()) + " }");
          }
          // The stamp is updated even after an exception, so a failing run is retried only after
          // the next throttle interval.
          this.nEnqueueMessagesDateTime = WelroNiaTimer.DateTimeNow();
        }
      }
    }

    /// <summary>
    /// Calls Dequeue_Responses once per open port that has a sampler. Returns the smallest value
    /// those calls return, or now plus 10000000000 units when no port answers.
    /// </summary>
    private long DequeueMessages()
    {
      int i;
      bool[] aSamplingPortBasedDeviceIndexesAreDone = new bool[this.aSelectedDevices.Count];
      for (i = 0; i < this.aSelectedDevices.Count; i++)
      {
        if (this.aSelectedDevices[i].cSensorsEntry.cSerialNr == null)
        {
          aSamplingPortBasedDeviceIndexesAreDone[i] = true;
        }
        else
        {
          aSamplingPortBasedDeviceIndexesAreDone[i] = false;
        }
      }
      long nDequeueDateTime = WelroNiaTimer.DateTimeNow() + 10000000000L;
      for (i = 0; i < this.aSelectedDevices.Count; i++)
      {
        if (!aSamplingPortBasedDeviceIndexesAreDone[i])
        {
          WelroNiaPort cPort = this.aSelectedDevices[i].cPort;
          if (cPort.IsOpen() && (cPort.cSampler != null))
          {
            long nX = cPort.cSampler.Dequeue_Responses(cPort);
            if (nX < nDequeueDateTime)
            {
              nDequeueDateTime = nX;
            }
          }
          // Every later device on the same port is marked handled, so a port with several devices
          // is drained only once per call.
          for (int j = i; j < this.aSelectedDevices.Count; j++)
          {
            if (object.ReferenceEquals(this.aSelectedDevices[j].cPort, cPort))
            {
              aSamplingPortBasedDeviceIndexesAreDone[j] = true;
            }
          }
        }
      }
      return (nDequeueDateTime);
    }

    /// <summary>
    /// Body of the background thread. It loops until it sees eBackgroundThreadState set to
    /// StopPending, then sets Stopped and returns. The stop is checked only at the top of the loop,
    /// so the current pass always finishes first.
    /// </summary>
    private void BackgroundProgram()
    {
      while (true)
      {
        if (this.eBackgroundThreadState == WelroNiaThreadState.StopPending)
        {
          this.eBackgroundThreadState = WelroNiaThreadState.Stopped;
          return;
        }
        // Queue opening, enqueueing and dequeueing all run under cProgramMutuallyExclusive, so
        // other code that takes the same lock never sees a half-finished pass.
        lock (this.cProgramMutuallyExclusive)
        {
          long nDequeueDateTime;
          nDequeueDateTime = 0L;
          // fOpenSampling is cleared only after OpenQueuers has run. EnqueueMessages checks this
          // flag, so enqueueing waits until the queuers exist.
          if (this.fOpenSampling)
          {
            this.OpenQueuers();
            this.fOpenSampling = false;
          }
          this.EnqueueMessages();
          if (this.fSampling)
          {
            try
            {
              nDequeueDateTime = this.DequeueMessages();
            }
            catch (Exception ex)
            {
              WelroNiaTrace.TraceString(true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + "  DequeueMessages <--- Catch ---> ; { " + ex.Message + " } ; { DateTime " + WelroNiaTrace.TimeSpanToString(WelroNiaTimer.DateTimeNow()) + " }");
            }
          }
        }
        // Pauses between passes: Thread.Sleep takes milliseconds, so 10 ms on Windows CE and 100
        // ms on other platforms.
        long wait = Environment.OSVersion.Platform == PlatformID.WinCE ? (10) : (100);
        if (wait < 1)
          wait = 1;
        Thread.Sleep((int)wait);
      }
    }
  }


}
