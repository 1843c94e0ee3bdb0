/*
 * Provides switch-box power control, start and stop of sampling, reads of sampled display angles,
 * temperatures and raw calibration records from the selected devices, a write of display angles,
 * and shutdown. Each public method follows one shape: take cProgramMutuallyExclusive, write an
 * entry trace when fTrace is set, call helpers or the device objects in aSelectedDevices, write an
 * exit trace with the elapsed time, and on an exception write a catch trace and return a failure
 * value instead of throwing. StartSampling sets nSelectedSamplingTimeSpan, which the read methods
 * use when they normalize their time span argument. Each read method calls
 * LimitValuesToSamplingMemoryTimeSpan before it gathers per-device results into one list. Before
 * returning, each read method fills in device serial numbers and port names from the indices
 * carried by each value.
 */
using System;
using System.Collections.Generic;

namespace Calsaria
  {
    public partial class WelroNia : IFWelroNia
      {
        // * ----------------------------------------------------
        // Schaltet die Stromversorgung der per Addresse ausgewählten CalsariaBox-Switch-Box auf ein oder aus

        public List<WelroNiaSwitchBoxPowerState> SwitchBoxPower (
                   List< String>          aPortName,                   // In        =>  NULL, ( Switchbox-Port ist nur aus dem WelroNia addressierbar, gibt keinen einzelapaten Port-Namen
                                                                       //                       Mehrere Schaltboxen sind im BUS vorhanden, alle lassen sich gleichzeitig ansteuern
                   WelroNiaSwitchBoxPowerState eSwitchBoxPowerControl)
          { List<WelroNiaSwitchBoxPowerState> aWelroNiaSwitchBoxPowerState;
            // Every public entry point locks cProgramMutuallyExclusive, so switching, sampling
            // control, reads and shutdown never run at the same time on one WelroNia instance.
            lock (cProgramMutuallyExclusive)
              { long      nDateTime1,
                          nDateTime2;        
                // The start stamp is taken before the try so that both the exit trace and the
                // catch trace can report the elapsed time from the same point.
                nDateTime1 = WelroNiaTimer.DateTimeNow();  
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1 ) + " ; "
                                                      + "SwitchBoxPower"                                            + "( "
                                                      + "aPortNames "               + WelroNiaTrace.NamesToString(     aPortName                 ) + " , "
                                                      + "eWelroNiaSwitchBoxPowerState " + Convert.ToString( eSwitchBoxPowerControl )  + " ) ; " );
                      // _SwitchBoxPower does the switching for all given port names while the lock
                      // is held. Its list is returned as is, and it is traced in full when tracing
                      // is on.
                      aWelroNiaSwitchBoxPowerState = _SwitchBoxPower( aPortName,  eSwitchBoxPowerControl );
                      // The exit time is read only when tracing is on, so the elapsed time covers
                      // the helper call plus the entry trace.
                      if ( fTrace == true)
                          { nDateTime2 = WelroNiaTimer.DateTimeNow(); // Schreibe Kommunikations-Zeiten in die Trace.TXT
                            WelroNiaTrace.TraceString( false, "aWelroNiaSwitchBoxPowerState " + WelroNiaTrace.SwitchBoxPowerStatesToString( aWelroNiaSwitchBoxPowerState ) + " ; "
                                                         + "{ ExecTimeSpan "             + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTime1 ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2 = WelroNiaTimer.DateTimeNow();
                      // The catch trace is written without checking fTrace. Its time stamp is read
                      // anew from WelroNiaTimer rather than taken from nDateTime2, which is used
                      // only for the elapsed time.
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTime1 ) + " }" );
                      // On any failure the result holds one psUnknownError per requested port
                      // name, so callers can still pair results with their input by position; a
                      // null aPortName requests none and gives an empty list.
                      aWelroNiaSwitchBoxPowerState = new List<WelroNiaSwitchBoxPowerState>( );
                      foreach ( String sPortName in aPortName ?? new List<String>( ) )
                              aWelroNiaSwitchBoxPowerState.Add( WelroNiaSwitchBoxPowerState.psUnknownError );
                    }
              }
            return ( aWelroNiaSwitchBoxPowerState );
          }


        // * ----------------------------------------------------
        // Schaltet die Stromversorgung der per Addresse ausgewählten CalsariaBox-Switch-Box auf ein oder aus

        public WelroNiaSwitchBoxPowerState SwitchBoxPower(string                   sPortName,                 // In        =>  NULL, ( Switchbox-Port ist nur aus dem WelroNia addressierbar, gibt keinen einzelapaten Port-Namen
                                                                                                           //                       Mehrere Schaltboxen sind im BUS vorhanden, alle lassen sich gleichzeitig ansteuern
                                                       WelroNiaSwitchBoxPowerState eSwitchBoxPowerControl)
          { List<WelroNiaSwitchBoxPowerState> aWelroNiaSwitchBoxPowerState;
            // This single-port overload uses the same lock, trace and fallback pattern as the list
            // overload, but takes one name and returns one state.
            lock (cProgramMutuallyExclusive)
              { long     nDateTime1,
                         nDateTime2;        
                List<string>                   aPortName;
                nDateTime1 = WelroNiaTimer.DateTimeNow();
                // Unlike the list overload, the entry trace records only the requested power state
                // and not the port name.
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1 ) + " ; "
                                                      + "SwitchBoxPower"                                            + " "
                                                      + "eWelroNiaSwitchBoxPowerState "                           + Convert.ToString( eSwitchBoxPowerControl )  + " ) ; " );
                      // Wrapping the name in a one-element list lets the list-based
                      // _SwitchBoxPower serve both overloads. A null sPortName is passed on as a
                      // null element inside a list, not as a null list.
                      aPortName = new List<string>( );
                      aPortName.Add( sPortName );
                      aWelroNiaSwitchBoxPowerState = _SwitchBoxPower( aPortName,  eSwitchBoxPowerControl );
                      if ( fTrace == true)
                          { nDateTime2 = WelroNiaTimer.DateTimeNow(); // Schreibe Kommunikations-Zeiten in die Trace.TXT
                            // Only the first state is traced, which matches the single name that
                            // was passed in.
                            WelroNiaTrace.TraceString( false,  "eWelroNiaSwitchBoxPowerState "       + Convert.ToString( aWelroNiaSwitchBoxPowerState[ 0 ] )  + " ; "
                                                         + "{ ExecTimeSpan "                    + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTime1 ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2 = WelroNiaTimer.DateTimeNow();
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTime1 ) + " }" );
                      // On failure the list gets a single psUnknownError, so the return below
                      // finds an entry at index 0.
                      aWelroNiaSwitchBoxPowerState = new List<WelroNiaSwitchBoxPowerState>( );
                      aWelroNiaSwitchBoxPowerState.Add( WelroNiaSwitchBoxPowerState.psUnknownError );
                    }
              }
            // The caller receives the first entry of whichever list was built, which is
            // psUnknownError after any exception inside the try.
            return ( aWelroNiaSwitchBoxPowerState[0] );
          }


        // ---


        // * ----------------------------------------------------
        // Startet das Sampling der Displaywinkel von mehreren Wylerleuchten
        //
        // Wahrscheinlich ist es erforderlich, Switchbox, und WelroNia vorher per Light_SwtichBoxAdressente ein - zu schalten.

        public bool StartSampling ( List < string >  aValueNames,           // Range: {"DisplayAngle", "Calibration", "Temperature"}, {} => alle Werte
                                    long             nSamplingTimeSpan,     // in Millisekunden ( Mindestwert siehe WelroNiaTimer.SamplingTimeSpan_Minimum )
                                    long             nMemoryTimeSpan )       // in Millisekunden
          { bool      fDone;
            lock (cProgramMutuallyExclusive)                                 // System-Rückmeldefunktion
              { long      nDateTime1,
                          nDateTime2;
                int       nValueNameIndex;
                nDateTime1 = WelroNiaTimer.DateTimeNow();  // Startzeit
                try 
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1 ) + " ; "
                                                      + "StartSampling"                                + "( "
                                                      + "aValueNames "                 + WelroNiaTrace.NamesToString(     aValueNames ) + " "
                                                      + "nSamplingTimeSpan "           + WelroNiaTrace.TimeSpanToString(  nSamplingTimeSpan  ) + ", "
                                                      + "nMemoryTimeSpan "             + WelroNiaTrace.TimeSpanToString(  nMemoryTimeSpan    ) + " ) ; " );
                      // Requests below WelroNiaTimer.SamplingTimeSpan_Minimum are raised to that
                      // minimum. For example, with a minimum of 10 ms a request of 4 ms samples
                      // every 10 ms, while 250 ms is kept as given.
                      if (nSamplingTimeSpan >= WelroNiaTimer.SamplingTimeSpan_Minimum)
                              nSelectedSamplingTimeSpan = nSamplingTimeSpan;
                      else    nSelectedSamplingTimeSpan  = WelroNiaTimer.SamplingTimeSpan_Minimum;
                      // ResetSampling and DisposeSampledValues run before the state check, so they
                      // take effect even when eState is not DevicesConnected and nothing new is
                      // set up. The clamped nSelectedSamplingTimeSpan is also kept in that case.
                      ResetSampling();
                      DisposeSampledValues();
                      // Sampling flags and the memory span are set only when the devices are
                      // connected. In any other state the method still reports true, so a true
                      // result does not by itself mean that the flags were set.
                      if (eState == WelroNiaState.DevicesConnected)
                          { nSamplingMemoryTimeSpan = nMemoryTimeSpan;
                            // An empty list selects all three value kinds. A null list throws
                            // here, and the catch turns that into a false result.
                            if (aValueNames.Count == 0)
                                  { fOpenSampling = true;
                                    fSampling = true;
                                    fSamplingDisplayAngle = true;
                                    fSamplingTemperature  = true;
                                    fSamplingRawCalibValues = true;
                                  }
                            else  { fOpenSampling = true;
                                    fSampling = true;
                                    // Names compare case-insensitively, so "temperature" and
                                    // "TEMPERATURE" both select Temperature. Unknown names are
                                    // skipped, and a repeated name sets the same flag again. This
                                    // loop only sets flags to true and never clears one.
                                    for ( nValueNameIndex = 0;  nValueNameIndex < aValueNames.Count;  nValueNameIndex++ )
                                        { if ( String.Compare( aValueNames[ nValueNameIndex ], "DisplayAngle", true ) == 0 )
                                                  fSamplingDisplayAngle = true;
                                          else if ( String.Compare( aValueNames[ nValueNameIndex ], "Calibration", true ) == 0 )
                                                    fSamplingRawCalibValues = true;
                                          else if ( String.Compare( aValueNames[ nValueNameIndex ], "Temperature", true ) == 0 )
                                                    fSamplingTemperature  = true;
                                        }
                                  }
                            // Pending temperature values are dropped before the new sampling span
                            // is applied.
                            aPendingReadTemperatureSamplingValues = null;
                            // The span is applied last, after nSelectedSamplingTimeSpan and all
                            // flags are in place.
                            _ApplySelectedSamplingTimeSpan();   // *** Timerstartzeit
                          }
                      if (fTrace == true)
                          { nDateTime2 = WelroNiaTimer.DateTimeNow();
                            // The exit trace logs true as a literal. fDone is assigned only after
                            // it, so an exception in the trace itself goes to the catch and the
                            // method returns false.
                            WelroNiaTrace.TraceString( false, "fDone " + WelroNiaTrace.BooleanToString( true ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTime1 ) + " }" );
                          }
                      fDone = true;
                    }
                catch (Exception ex)
                    { nDateTime2 = WelroNiaTimer.DateTimeNow();
                      // Any failure ends here, including a null aValueNames while connected.
                      // Fields assigned before the throw, such as nSelectedSamplingTimeSpan or
                      // flags already set, keep their new values.
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTime1 ) + " }" );
                      fDone = false;
                    }
              }
            return ( fDone );
          }


        // ---


        // * ----------------------------------------------------
        // Stoppt das Sampling der Displaywinkel von mehreren Wylerleuchten

        public bool StopSampling ( ) // System-Rückmeldefunktion
          { bool      fDone;
            lock (cProgramMutuallyExclusive)
              { long      nDateTimeA,
                          nDateTime2 = 0;
                nDateTimeA = WelroNiaTimer.DateTimeNow();  // Startzeit
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTimeA ) + " ; "
                                                      + "StopSampling() ; " );
                      // Only ResetSampling runs. Unlike StartSampling, this method does not call
                      // DisposeSampledValues itself.
                      ResetSampling();
                      if (fTrace == true)
                        { nDateTime2 = WelroNiaTimer.DateTimeNow();
                          WelroNiaTrace.TraceString( false, "fDone " + WelroNiaTrace.BooleanToString( true ) + " ; "
                                                       + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTimeA ) + " }" );
                        }
                      fDone = true;
                    }
                catch (Exception ex)
                    { nDateTime2 = WelroNiaTimer.DateTimeNow();
                      // An exception from ResetSampling or from the trace lands here, and the
                      // method returns false.
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTimeA ) + " }" );
                      fDone = false;
                    }
              }
            return( fDone );
          }


        // ---


        // * ----------------------------------------------------
        // Liest die Displaywinkel von mehreren Wylerleuchten
        //
        // Wahrscheinlich ist es erforderlich, Switchbox, und WelroNia vorher per Light_SwtichBoxAdressente einzuschalten.

        public List<WelroNiaValue> ReadSampledDisplayAngle( int  nDeviceIndex, // Zugriffsindex im aSelectedDevices, wenn <0 => alle Sensorsrückgabewert
                                                         long nDateTime1,
                                                         long nDateTime2,
                                                         long nTimeSpan )   // Zeitspanne in ms - Wert 0 => SamplingTimeSpan
          { WelroNiaValues aDisplayAngle;
            lock (cProgramMutuallyExclusive)
              { long      nDateTime1b,
                          nDateTime2b;
                nDateTime1b = WelroNiaTimer.DateTimeNow();  
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1b ) + " ; "
                                                      + "ReadSampledDisplayAngle"                                                       + "( "
                                                      + "nDeviceIndex "          + WelroNiaTrace.IntegerToString(  nDeviceIndex )          + ", "
                                                      + "nDateTime1 "            + WelroNiaTrace.DateTimeToString( nDateTime1  )           + ", "
                                                      + "nDateTime2 "            + WelroNiaTrace.DateTimeToString( nDateTime2  )           + ", "
                                                      + "nTimeSpan "             + WelroNiaTrace.DateTimeToString( nTimeSpan   )           + " ) ; " );
                      aDisplayAngle = new WelroNiaValues();     // Basisliste des Rückgabewertes
                      // LimitValuesToSamplingMemoryTimeSpan runs on every read call, before any
                      // device is asked for values.
                      LimitValuesToSamplingMemoryTimeSpan();
                      // A span of 0 becomes the negated selected span, and any other value under
                      // the minimum becomes the selected span. For example, with
                      // nSelectedSamplingTimeSpan 250 and a minimum of 10, a request of 0 passes
                      // -250, 5 passes 250, and 500 passes 500 to each device.
                      if (nTimeSpan == 0)
                              nTimeSpan = -nSelectedSamplingTimeSpan;
                      else if ( nTimeSpan < WelroNiaTimer.SamplingTimeSpan_Minimum )
                                 nTimeSpan = nSelectedSamplingTimeSpan;
                      // A negative index reads every selected device in order, with the loop
                      // reusing nDeviceIndex as its counter. An index in range reads just that
                      // device. An index at or past aSelectedDevices.Count reads none, and the
                      // method returns an empty list without an exception.
                      if ( nDeviceIndex < 0 )
                          for  ( nDeviceIndex = 0; nDeviceIndex < aSelectedDevices.Count; nDeviceIndex++ )
                               aDisplayAngle.AddValues( aSelectedDevices[ nDeviceIndex ].ReadSampledDisplayAngle ( nDateTime1,
                                                                                                                  nDateTime2,
                                                                                                                  nTimeSpan,
                                                                                                                  EnqueueMessages ) );
                      else if ( nDeviceIndex < aSelectedDevices.Count )
                                aDisplayAngle.AddValues( aSelectedDevices[ nDeviceIndex ].ReadSampledDisplayAngle ( nDateTime1,
                                                                                                                     nDateTime2,
                                                                                                                     nTimeSpan,
                                                                                                                     EnqueueMessages ) );
                      // Of the read methods here, only this overload calls
                      // CheckDevicesAndPortsForMultiInstances, after the values have been
                      // collected.
                      CheckDevicesAndPortsForMultiInstances(); // Alarm bei mehreren Instanzen erfolgt nur im Trace
                      if (fTrace == true)
                          { nDateTime2b = WelroNiaTimer.DateTimeNow();
                            WelroNiaTrace.TraceString( false, "aDisplayAngle " + WelroNiaTrace.ValuesToString( aDisplayAngle ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2b = WelroNiaTimer.DateTimeNow();
                      // An exception from any device read discards the values already gathered
                      // from earlier devices, so no partial result is returned.
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                      // The null marks the failure and is replaced by an empty list after the
                      // lock, so callers receive an empty list rather than null.
                      aDisplayAngle = null;
                    }
              }
            if ( aDisplayAngle == null )
                 aDisplayAngle = new WelroNiaValues();  // Leere Liste
            // The name lookups use the indices stored in each value, so those indices must still
            // point into aSelectedDevices and aSelectedPorts.
            foreach (WelroNiaValue cDisplayAngle in aDisplayAngle)   // WelroNia füllt nur die Indizees von Port & Socket aus, daher stelle ich Geräete und Portname zur bequemen Benutzbark hier in den WyDisplayAngles ein
                   { cDisplayAngle.cDeviceName = aSelectedDevices[cDisplayAngle.nDeviceIndex].cSensorsEntry.cSerialNr;
                     cDisplayAngle.cPortName   = aSelectedPorts[  cDisplayAngle.nPortIndex ].cName;
                   }
            return ( aDisplayAngle );
          }


        // ---


        // * ----------------------------------------------------
        // Liest die Displaywinkel von mehreren Wylerleuchten
        //
        // Wahrscheinlich ist es erforderlich, Switchbox, und WelroNia vorher per Light_SwtichBoxAdressente einzuschalten.

        public List<WelroNiaValue> ReadSampledDisplayAngle ( List < string >  aDeviceNames,
                                                          long             nDateTime1,
                                                          long             nDateTime2,
                                                          long             nTimeSpan )   // Zeitspanne in ms - Wert 0 => SamplingTimeSpan
          { WelroNiaValues      aDisplayAngle;
            // This overload selects devices by serial name through cHashTableSelectedDevices
            // instead of by index. Otherwise it has the same span handling, failure handling and
            // name filling as the index-based overload.
            lock(cProgramMutuallyExclusive)
              { long             nDateTime1b,
                                 nDateTime2b;
                int              i;
                // fTemp records whether any name resolved to a device. When none does, the method
                // reads every selected device instead.
                bool             fTemp;
                // The index is nullable so that a lookup giving null can be told apart from a
                // valid index 0.
                int?             nDeviceIndex;
                nDateTime1b = WelroNiaTimer.DateTimeNow();
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1b ) + " ; "
                                                      + "ReadSampledDisplayAngle(" + " "
                                                      + "aDeviceNames "          + WelroNiaTrace.NamesToString(    aDeviceNames)           + ", "
                                                      + "nDateTime1 "            + WelroNiaTrace.DateTimeToString( nDateTime1  )           + ", "
                                                      + "nDateTime2 "            + WelroNiaTrace.DateTimeToString( nDateTime2  )           + ", "
                                                      + "nTimeSpan "             + WelroNiaTrace.DateTimeToString( nTimeSpan   )           + " ) ; " );
                      aDisplayAngle = new WelroNiaValues(); // Basisliste des Rückgabewertes
                      LimitValuesToSamplingMemoryTimeSpan();
                      // The span is normalized as in the index-based read: 0 gives
                      // -nSelectedSamplingTimeSpan, and a nonzero value under the minimum gives
                      // nSelectedSamplingTimeSpan.
                      if (nTimeSpan == 0)
                              nTimeSpan = -nSelectedSamplingTimeSpan;
                      else if ( nTimeSpan < WelroNiaTimer.SamplingTimeSpan_Minimum)
                                 nTimeSpan = nSelectedSamplingTimeSpan;
                      // A null list reads nothing and gives an empty result. An empty list skips
                      // the name loop and falls through to the read-all loop below.
                      if (aDeviceNames != null)
                          { fTemp = false;
                            // Null names are skipped, and so is a name whose lookup gives null. A
                            // name listed twice is read twice, so that device's values appear
                            // twice in the result.
                            foreach (string sDeviceName in aDeviceNames)
                                    if ( sDeviceName != null)
                                       { nDeviceIndex = (int?) cHashTableSelectedDevices[sDeviceName];
                                         if ( nDeviceIndex != null)
                                            { fTemp = true;
                                              aDisplayAngle.AddValues( aSelectedDevices[ nDeviceIndex.Value ].ReadSampledDisplayAngle( nDateTime1,
                                                                                                                                       nDateTime2,
                                                                                                                                       nTimeSpan,
                                                                                                                                       EnqueueMessages ) );
                                            }
                                       }
                            // For example, with only device A selected, the names {"A","X"} read A
                            // alone, while {"X"} alone reads every selected device.
                            if ( fTemp == false )  // Wenn per DeviceName kein Index ausgewählt wurde, für alle Device-Index Werte einlesen
                                 for ( i = 0;  i < aSelectedDevices.Count;  i++ )
                                     aDisplayAngle.AddValues( aSelectedDevices[ i ].ReadSampledDisplayAngle ( nDateTime1,
                                                                                                               nDateTime2,
                                                                                                               nTimeSpan,
                                                                                                               EnqueueMessages ) );
                          }
                      if (fTrace == true)
                          { nDateTime2b = WelroNiaTimer.DateTimeNow();
                            WelroNiaTrace.TraceString( false, "aDisplayAngle " + WelroNiaTrace.ValuesToString( aDisplayAngle ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2b = WelroNiaTimer.DateTimeNow();
                      // Any exception while reading, including one from a single device, drops all
                      // values gathered so far.
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                      // The null is turned into an empty list after the lock, as in the
                      // index-based overload.
                      aDisplayAngle = null;
                    }
              }
            if ( aDisplayAngle == null )
                 aDisplayAngle = new WelroNiaValues();  // Leere Liste
            foreach (WelroNiaValue cDisplayAngle in aDisplayAngle)   // WelroNia füllt nur die Indizees von Port & Socket aus, daher stelle ich Geräete und Portname zur bequemen Benutzbark hier in den WyDisplayAngles ein
                   { cDisplayAngle.cDeviceName = aSelectedDevices[ cDisplayAngle.nDeviceIndex ].cSensorsEntry.cSerialNr;
                     cDisplayAngle.cPortName   = aSelectedPorts[   cDisplayAngle.nPortIndex ].cName;
                   }
            return ( aDisplayAngle );
          }


        // ---


        // * ----------------------------------------------------
        // Schreibt die Displaywinkel von mehreren Wylerleuchten

        public bool WriteSampledDisplayAngle ( List<WelroNiaValue> aDisplayAngles ) // System-Rückmeldefunktion
          { bool    fDone;
            lock (cProgramMutuallyExclusive)
              { long    nDateTimeA,
                        nDateTime2 = 0;
                nDateTimeA = WelroNiaTimer.DateTimeNow();  // Startzeit
                // Device names are matched against each selected device's serial number with
                // string.Compare, which is case-sensitive and uses the current culture. The stored
                // copy takes the port index and device index of the matching selected device, not
                // the ones carried by the input value. Status, sequence number, value and both
                // time stamps are copied. A name that matches several selected devices adds a copy
                // to each one.
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTimeA ) + " ; "
                          + "WriteSampledDisplayAngle( " + "aDisplayAngle "   + WelroNiaTrace.ValuesToString( aDisplayAngles  ) + " ) ; " );
                      // Each value is stored, with its own time stamps, in the sampled display
                      // angles of the selected device it names, where ReadSampledDisplayAngle finds it.
                      if (aDisplayAngles != null)
                          foreach (WelroNiaValue cDisplayAngle in aDisplayAngles)
                              for (int nDeviceIndex = 0; nDeviceIndex < aSelectedDevices.Count; nDeviceIndex++)
                                  if (string.Compare(cDisplayAngle.cDeviceName, aSelectedDevices[nDeviceIndex].cSensorsEntry.cSerialNr) == 0)
                                      aSelectedDevices[nDeviceIndex].cSampledDisplayAngles.aValues.AddValue(new WelroNiaValue(aSelectedDevices[nDeviceIndex].cPort.nPortIndex, nDeviceIndex,
                                          cDisplayAngle.nStatus, cDisplayAngle.nSeqNr, cDisplayAngle.nValue, cDisplayAngle.nDateTime1, cDisplayAngle.nDateTime2));
                      if (fTrace == true)
                          { nDateTime2 = WelroNiaTimer.DateTimeNow();
                            WelroNiaTrace.TraceString( false, "fDone " + WelroNiaTrace.BooleanToString( true ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTimeA ) + " }" );
                          }
                      // A null list is accepted as long as tracing is off or the trace helper
                      // handles it; a value naming no selected device is left out.
                      fDone = true;
                    }
                catch (Exception ex)
                    { nDateTime2 = WelroNiaTimer.DateTimeNow();
                      // An exception partway through the list leaves values already added in place
                      // and returns false.
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTimeA ) + " }" );
                      fDone = false;
                    }
              }
            return ( fDone );
          }


        // ---


        // * ----------------------------------------------------
        // Liest die Temperaturen von mehreren Wylerleuchten
        //
        // Wahrscheinlich ist es erforderlich, Switchbox, und WelroNia vorher per Light_SwtichBoxAdressente einzuschalten.

        public List < WelroNiaValue >  ReadSampledTemperature ( int nDeviceIndex, // Zugriffsindex im aSelectedDevices, wenn <0 => alle Sensorsrückgabewert
                                                             long nDateTime1,
                                                             long nDateTime2,
                                                             long nTimeSpan )  // Zeitspanne in ms - 0 => SamplingTimeSpan
          { WelroNiaValues aValues;
            lock (cProgramMutuallyExclusive)
              { long nDateTime1b,
                     nDateTime2b;
                nDateTime1b = WelroNiaTimer.DateTimeNow();
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1b ) + " ; "
                                                      + "ReadSampledTemperature"                                                       + "( "
                                                      + "nDeviceIndex "       + WelroNiaTrace.IntegerToString(  nDeviceIndex ) + ", "
                                                      + "nDateTime1 "         + WelroNiaTrace.DateTimeToString( nDateTime1  )            + ", "
                                                      + "nDateTime2 "         + WelroNiaTrace.DateTimeToString( nDateTime2  )            + ", "
                                                      + "nTimeSpan "          + WelroNiaTrace.DateTimeToString( nTimeSpan   )            + " ) ; " );
                      aValues = new WelroNiaValues();    // Basisliste des Rückgabewertes
                      // The stored values are limited to the memory span first, as in the display
                      // angle reads.
                      LimitValuesToSamplingMemoryTimeSpan();
                      // A span of 0 maps to -nSelectedSamplingTimeSpan, and any other value under
                      // the minimum maps to nSelectedSamplingTimeSpan, the same as in
                      // ReadSampledDisplayAngle.
                      if (nTimeSpan == 0)
                              nTimeSpan = -nSelectedSamplingTimeSpan;
                      else if ( nTimeSpan < WelroNiaTimer.SamplingTimeSpan_Minimum)
                                 nTimeSpan = nSelectedSamplingTimeSpan;
                      // The index rules match the display angle read: a negative index reads all
                      // selected devices, an in-range index reads one, and an index at or past
                      // Count reads none. Unlike that overload,
                      // CheckDevicesAndPortsForMultiInstances is not called afterwards.
                      if ( nDeviceIndex < 0  )
                          for ( nDeviceIndex = 0; nDeviceIndex < aSelectedDevices.Count; nDeviceIndex++ )
                              aValues.AddValues( aSelectedDevices[ nDeviceIndex ].ReadSampledTemperature( nDateTime1,
                                                                                                          nDateTime2,
                                                                                                          nTimeSpan,
                                                                                                          EnqueueMessages ) );
                      else if ( nDeviceIndex < aSelectedDevices.Count )
                                aValues.AddValues( aSelectedDevices[ nDeviceIndex ].ReadSampledTemperature( nDateTime1,
                                                                                                            nDateTime2,
                                                                                                            nTimeSpan,
                                                                                                            EnqueueMessages ) );
                      if (fTrace == true)
                          { nDateTime2b = WelroNiaTimer.DateTimeNow();
                            WelroNiaTrace.TraceString( false, "aTemperature " + WelroNiaTrace.ValuesToString( aValues ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2b = WelroNiaTimer.DateTimeNow();
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                      // A failure gives null here and an empty list after the lock, and any values
                      // already gathered are dropped.
                      aValues = null;
                    }
              }
            if ( aValues == null )
                 aValues = new WelroNiaValues();  // Leere Liste
            // The device serial number and port name are filled in from the stored indices, as in
            // the display angle reads.
            foreach ( WelroNiaValue cValue in aValues )   // WelroNia füllt nur die Indizees von Port & Socket aus, daher stelle ich Geräete und Portname zur bequemen Benutzbark hier in den WyDisplayAngles ein
                    { cValue.cDeviceName = aSelectedDevices[ cValue.nDeviceIndex ].cSensorsEntry.cSerialNr;
                      cValue.cPortName   = aSelectedPorts[   cValue.nPortIndex ].cName;
                    }
            return ( aValues );
          }


        // ---


        // * ----------------------------------------------------
        // Liest die Temperaturen von mehreren Wylerleuchten
        //
        // Wahrscheinlich ist es erforderlich, Switchbox, und WelroNia vorher per Light_SwtichBoxAdressente einzuschalten.

        public List <WelroNiaValue> ReadSampledTemperature ( List < string >  aDeviceNames,
                                                          long nDateTime1,
                                                          long nDateTime2,
                                                          long nTimeSpan )    // Zeitspanne in ms - 0 => SamplingTimeSpan
          { WelroNiaValues     aValues;
            lock (cProgramMutuallyExclusive)
              { long            nDateTime1b,
                                nDateTime2b;
                int             i;
                // fTemp stays false when no name resolves, which triggers the read of every
                // selected device below.
                bool            fTemp;
                // The index is nullable so that a lookup giving null is distinguishable from index
                // 0.
                int?            nDeviceIndex;
                nDateTime1b = WelroNiaTimer.DateTimeNow();
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1b ) + " ; "
                                                      + "ReadSampledTemperature("  + " "
                                                      + "aDeviceNames "      + WelroNiaTrace.NamesToString(    aDeviceNames)            + ", "
                                                      + "nDateTime1 "        + WelroNiaTrace.DateTimeToString( nDateTime1  )            + ", "
                                                      + "nDateTime2 "        + WelroNiaTrace.DateTimeToString( nDateTime2  )            + ", "
                                                      + "nTimeSpan "         + WelroNiaTrace.DateTimeToString( nTimeSpan   )            + " ) ; " );
                      aValues = new WelroNiaValues();    // Basisliste des Rückgabewertes
                      LimitValuesToSamplingMemoryTimeSpan();
                      // The span is normalized the same way as in the other temperature and
                      // display angle reads.
                      if (nTimeSpan == 0)
                              nTimeSpan = -nSelectedSamplingTimeSpan;
                      else if ( nTimeSpan < WelroNiaTimer.SamplingTimeSpan_Minimum)
                                 nTimeSpan = nSelectedSamplingTimeSpan;
                      // A null list reads nothing. An empty list, or a list whose names all fail
                      // the lookup, reads every selected device.
                      if (aDeviceNames != null)
                          { fTemp = false;
                            // The lookup and skipping rules match the name-based display angle
                            // read: null names and names whose lookup gives null are passed over,
                            // and repeated names are read again.
                            foreach (string sDeviceName in aDeviceNames)
                                    if ( sDeviceName != null)
                                       { nDeviceIndex = (int?) cHashTableSelectedDevices[sDeviceName];
                                         if ( nDeviceIndex != null)
                                            { fTemp = true;
                                              aValues.AddValues( aSelectedDevices[ nDeviceIndex.Value ].ReadSampledTemperature( nDateTime1,
                                                                                                                                nDateTime2,
                                                                                                                                nTimeSpan,
                                                                                                                                EnqueueMessages ) );
                                            }
                                       }
                            if ( fTemp == false )  // Wenn per DeviceName kein Index ausgewählt wurde, für alle Device-Index Werte einlesen
                                 for ( i = 0;  i < aSelectedDevices.Count;  i++ )
                                     aValues.AddValues( aSelectedDevices[ i ].ReadSampledTemperature( nDateTime1,
                                                                                                      nDateTime2,
                                                                                                      nTimeSpan,
                                                                                                      EnqueueMessages ) );
                          }
                      if (fTrace == true)
                          { nDateTime2b = WelroNiaTimer.DateTimeNow();
                            WelroNiaTrace.TraceString( false, "aTemperature " + WelroNiaTrace.ValuesToString( aValues ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2b = WelroNiaTimer.DateTimeNow();
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                      // The null is replaced by an empty list after the lock, so the caller never
                      // receives null.
                      aValues = null;
                    }
              }
            if ( aValues == null )
                 aValues = new WelroNiaValues();  // Leere Liste
            foreach ( WelroNiaValue cValue in aValues )   // WelroNia füllt nur die Indizees von Port & Socket aus, daher stelle ich Geräete und Portname zur bequemen Benutzbark hier in den WyDisplayAngles ein
                    { cValue.cDeviceName = aSelectedDevices[ cValue.nDeviceIndex ].cSensorsEntry.cSerialNr;
                      cValue.cPortName   = aSelectedPorts[   cValue.nPortIndex ].cName;
                    }
            return ( aValues );
          }


        // ---


        // * ----------------------------------------------------
        // Liest den Temperatursensor- oder DAC-Wert von mehreren Wylerleuchten
        //
        // Wahrscheinlich ist es erforderlich, Switchbox, und WelroNia vorher per Light_SwtichBoxAdressente ein - zu schalten.

        public List < WelroNiaRawCalibRecord >  ReadSampledRawCalibRecord ( int nDeviceIndex,  // Zugriffsindex im aSelectedDevices, wenn <0 => alle Sensorsrückgabewert
                                                                         long nDateTime1,
                                                                         long nDateTime2,
                                                                         long nTimeSpan )   // Zeitspanne in ms - Wert 0 => SamplingTimeSpan
          { WelroNiaRawCalibRecords aRawCalibRecord;
            lock (cProgramMutuallyExclusive)
              { long nDateTime1b,
                     nDateTime2b;
                nDateTime1b = WelroNiaTimer.DateTimeNow();
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTime1b ) + " ; "
                                                      + "ReadSampledRawCalibRecord"                                                     + "( "
                                                      + "nDeviceIndex "      + WelroNiaTrace.IntegerToString(  nDeviceIndex )           + ", "
                                                      + "nDateTime1 "        + WelroNiaTrace.DateTimeToString( nDateTime1 )             + ", "
                                                      + "nDateTime2 "        + WelroNiaTrace.DateTimeToString( nDateTime2 )             + ", "
                                                      + "nTimeSpan "         + WelroNiaTrace.DateTimeToString( nTimeSpan )              + " ) ; " );
                      aRawCalibRecord = new WelroNiaRawCalibRecords();   // Basisliste des Rückgabewertes
                      // The memory span limit is applied before the records are collected, as in
                      // the other reads.
                      LimitValuesToSamplingMemoryTimeSpan();
                      // Here 0 maps to the positive nSelectedSamplingTimeSpan, not to its negation
                      // as in the display angle and temperature reads. With a selected span of 250
                      // and a minimum of 10, both 0 and 5 pass 250 on to the devices, while 500
                      // passes 500.
                      if (nTimeSpan == 0)
                              nTimeSpan = nSelectedSamplingTimeSpan;
                      else if ( nTimeSpan < WelroNiaTimer.SamplingTimeSpan_Minimum)
                                 nTimeSpan = nSelectedSamplingTimeSpan;
                      // A negative index reads every selected device, an index in range reads one,
                      // and an index at or past aSelectedDevices.Count reads none.
                      if ( nDeviceIndex < 0  )
                          for ( nDeviceIndex = 0; nDeviceIndex < aSelectedDevices.Count; nDeviceIndex++ )
                              aRawCalibRecord.AddValues( aSelectedDevices[ nDeviceIndex ].ReadSampledRawCalibRecord ( nDateTime1,
                                                                                                                      nDateTime2,
                                                                                                                      nTimeSpan,
                                                                                                                      EnqueueMessages ) );
                      else if ( nDeviceIndex < aSelectedDevices.Count )
                                aRawCalibRecord.AddValues( aSelectedDevices[ nDeviceIndex ].ReadSampledRawCalibRecord ( nDateTime1,
                                                                                                                         nDateTime2,
                                                                                                                         nTimeSpan,
                                                                                                                         EnqueueMessages ) );
                      if (fTrace == true)
                          { nDateTime2b = WelroNiaTimer.DateTimeNow();
                            WelroNiaTrace.TraceString( false, "aRawCalibRecord " + WelroNiaTrace.ValuesToString( aRawCalibRecord ) + " ; "
                                                         + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2b = WelroNiaTimer.DateTimeNow();
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2b - nDateTime1b ) + " }" );
                      // Failure gives null, which becomes an empty record list after the lock.
                      aRawCalibRecord = null;
                    }
              }
            if ( aRawCalibRecord == null )
                 aRawCalibRecord = new WelroNiaRawCalibRecords();  // Leere Liste
            // Raw calibration records carry the same nDeviceIndex and nPortIndex fields, and their
            // device serial number and port name are filled in the same way.
            foreach ( WelroNiaRawCalibRecord cRawCalibRecord in aRawCalibRecord )   // WelroNia füllt nur die Indizees von Port & Socket aus, daher stelle ich Geräete und Portname zur bequemen Benutzbark hier in den WyDisplayAngles ein
                    { cRawCalibRecord.cDeviceName = aSelectedDevices[ cRawCalibRecord.nDeviceIndex ].cSensorsEntry.cSerialNr;
                      cRawCalibRecord.cPortName   = aSelectedPorts[   cRawCalibRecord.nPortIndex ].cName;
                    }
            return ( aRawCalibRecord );
          }


        // * ----------------------------------------------------
        // Schliesst alle laufenden äusseren Threads

        public bool TerminateAllChildThreads ( )
          { bool  fDone;
            lock (cProgramMutuallyExclusive)
              { long  nDateTimeA,
                      nDateTime2 = 0;
                nDateTimeA = WelroNiaTimer.DateTimeNow();
                try
                    { if (fTrace == true)
                          WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( nDateTimeA ) + " ; "
                                                      + "TerminateAllChildThreads"                                   + "() ; " );
                      // Teardown runs in a fixed order: ResetSampling, then DisposeDevices, then
                      // DisposePorts, then BackgroundProgramStop. A throw in any step skips the
                      // remaining steps and goes to the catch, which returns false.
                      ResetSampling();
                      DisposeDevices();
                      DisposePorts();
                      // The result reflects only BackgroundProgramStop, because the earlier
                      // disposal calls report no status here.
                      if (BackgroundProgramStop())
                              fDone = true;
                      else    fDone = false;
                      if (fTrace == true)
                          { nDateTime2 = WelroNiaTimer.DateTimeNow();
                            // Unlike the other exit traces, this one logs the actual fDone rather
                            // than a literal true.
                            WelroNiaTrace.TraceString( false, "fDone " + WelroNiaTrace.BooleanToString( fDone ) + " ; "
                                                                           + "{ ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTimeA ) + " }" );
                          }
                    }
                catch (Exception ex)
                    { nDateTime2 = WelroNiaTimer.DateTimeNow();
                      WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() ) + " <--- Catch ---> ; { "
                                                  + ex.Message + " } ; { ExecTimeSpan " + WelroNiaTrace.TimeSpanToString( nDateTime2 - nDateTimeA ) + " }" );
                      fDone = false;
                    }
              }
            return ( fDone );
          }


      }
  }
