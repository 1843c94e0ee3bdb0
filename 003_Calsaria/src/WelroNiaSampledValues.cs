/*
 * Stores the values a device returns while sampling, giving each value a time window before it
 * joins a linked list. ProcessValue reads the synchronous flag and the response span that
 * InitValueProcessing sets on the device, so InitValueProcessing comes first for each device. It
 * resets the start times and picks, from the device type and the port message type, either a fixed
 * response span or the synchronous mode. ProcessValue then applies one of three rules to each
 * value. A value with a negative sequence number falls into the last complete slot of the applied
 * span. A synchronous device is matched by a sequence number that wraps at 16, which also tunes
 * the measured span. Any other value's window ends at the current time.
 */
using System;

namespace Calsaria {
    internal class WelroNiaSampledValues {
        /// <summary>
        /// Every value ProcessValue accepts is added here, either by sequence number or by time
        /// span; values it drops are not added.
        /// </summary>
        public WelroNiaValuesLinkedList aValues;
        /// <summary>
        /// Start time and last end time are both reset to the device's synchronous start, and the
        /// last sequence number to -1, whenever InitValueProcessing runs.
        /// </summary>
        public Int64 nStartDateTime;
        public Int64 nLastDateTime2;
        public Int32 nLastSeqNr;

        /// <summary>
        /// The list is created once here and not replaced by InitValueProcessing, so values
        /// gathered before a re-initialization stay in it.
        /// </summary>
        public WelroNiaSampledValues()
        {
            aValues = new WelroNiaValuesLinkedList();
        }

        /// <summary>
        /// Resets the per-device timing state before sampling and chooses how the time window of
        /// each value is found. Only some types with a non-Levelmeter2000 port are treated as
        /// synchronous and matched by sequence number. All other types get a window of
        /// nApproxDeviceTimeSpan ending at receipt time.
        /// </summary>
        internal void InitValueProcessing(WelroNiaDevice cDevice)
        {
            nStartDateTime = cDevice.nSynchronousDateTimeStart;
            nLastDateTime2 = cDevice.nSynchronousDateTimeStart;
            // Same value that the ZeroPlus/Cube, Zeromatic, VirtualDevice_Minus and default cases
            // assign again; only the fixed-span cases end with a different span.
            cDevice.nApproxDeviceTimeSpan = cDevice.nSynchronousTimeSpanApplied;
            // Cleared on every call, so a device counts as synchronous only if the ZeroPlus/Cube
            // case sets it during this call.
            cDevice.fSynchronousDevice = false;
            nLastSeqNr = -1;

            // Types the switch does not name, including base types such as BlueMETER, BlueTC or
            // LevelAdaptor, go to default.
            switch( cDevice.cSensorsEntry.eType )
            {
             case WelroNiaDeviceType.NivelSWISS_D:
             case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
             case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
             case WelroNiaDeviceType.BlueLEVEL:
             case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
             case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
             case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
             case WelroNiaDeviceType.BlueCLINO:
             case WelroNiaDeviceType.BlueMETER_SIGMA_Single:
             case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
             case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
             case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:
             case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:
             case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:
             case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
             case WelroNiaDeviceType.BlueMETER_Single:
             case WelroNiaDeviceType.BlueMETER_Differential:
             case WelroNiaDeviceType.BlueMETER_PortA:
             case WelroNiaDeviceType.BlueMETER_PortB:
             case WelroNiaDeviceType.Clino2000_Single:
             case WelroNiaDeviceType.Clino2000_Differential:
             case WelroNiaDeviceType.LevelMeterLight_Single:
             case WelroNiaDeviceType.LevelMeterLight_Differential:
             case WelroNiaDeviceType.BlueMeterLight_Single:
             case WelroNiaDeviceType.BlueMeterLight_Differential:

                  // Response spans are in the units of WelroNiaTimer.DateTimeNow. This group shares
                  // one fixed span, and ClinoPlus below uses 50 times 220000, which is 11000000.
                  cDevice.nApproxDeviceTimeSpan = 3333333L;
                  break;

             case WelroNiaDeviceType.ClinoPlus:

                  cDevice.nApproxDeviceTimeSpan = 50*220000L;
                  break;

             case WelroNiaDeviceType.MinilevelNT:

                  // Twice the span of the first group.
                  cDevice.nApproxDeviceTimeSpan = 6666666L;
                  break;

             case WelroNiaDeviceType.ZeroPlus:
             case WelroNiaDeviceType.Cube_AxisX:
             case WelroNiaDeviceType.Cube_AxisY:
             case WelroNiaDeviceType.Cube_AxisZ:

                  // For a synchronous device ProcessValue does not use this span; it works with
                  // nSynchronousTimeSpanEncountered instead.
                  cDevice.nApproxDeviceTimeSpan = cDevice.nSynchronousTimeSpanApplied;

                  // On a Levelmeter2000 port these types stay asynchronous, so their window is the
                  // applied span ending at the current time.
                  if( cDevice.cPort.eMsgType != WelroNiaMsgType.Levelmeter2000 )
                  {
                      cDevice.fSynchronousDevice = true;
                  }
                  break;

             case WelroNiaDeviceType.Zeromatic21_AxisX:
             case WelroNiaDeviceType.Zeromatic21_AxisY:
             case WelroNiaDeviceType.Zeromatic22_AxisX:
             case WelroNiaDeviceType.Zeromatic22_AxisY:

                  cDevice.nApproxDeviceTimeSpan = cDevice.nSynchronousTimeSpanApplied;
                  break;

             case WelroNiaDeviceType.LevelAdaptor_Single:
             case WelroNiaDeviceType.LevelAdaptor_Differential:

                  // A tenth of the MinilevelNT span.
                  cDevice.nApproxDeviceTimeSpan = 666666L;
                  break;

             case WelroNiaDeviceType.VirtualDevice_Minus:

                  cDevice.nApproxDeviceTimeSpan = cDevice.nSynchronousTimeSpanApplied;
                  break;

             default:

                  // WelroNiaDeviceType.TC:
                  // WelroNiaDeviceType.MiniTC:
                  // WelroNiaDeviceType.MiniTCFunk:
                  // WelroNiaDeviceType.BlueUSBAdaptor:
                  // WelroNiaDeviceType.BlueUSBAdaptor2:
                  // WelroNiaDeviceType.ResistorToRS485Adaptor:

                  cDevice.nApproxDeviceTimeSpan = cDevice.nSynchronousTimeSpanApplied;
                  break;
            }
        }

        /// <summary>
        /// Sets the status and time window of one received value, then adds it to aValues or drops
        /// it. The difference between nExecDateTime and the device start time gives the number of
        /// elapsed spans. nSynchronousTimeSpanApplied must be non-zero, because integer division by
        /// it happens before any branch.
        /// </summary>
        internal void ProcessValue( Int64 nExecDateTime, WelroNiaDevice cDevice, WelroNiaValue cWelroNiaValue )
        {
            Int64 nApproxDateTime1;
            Int64 nApproxDateTime2;
            Int64 nCalcDateTime1;
            Int64 nCalcDateTime2;

            Int64 nExpSeqNr;
            Int64 nSeqNrDiff;
            Boolean fTrace = false;

            // Expected sequence number wrapped to 16 values; here it only feeds the trace, and the
            // branches below compute their own count.
            nExpSeqNr = (nExecDateTime - cDevice.nSynchronousDateTimeStart) / cDevice.nSynchronousTimeSpanApplied;
            nExpSeqNr = nExpSeqNr % 16;

            // fTrace is a local set to false, so these trace blocks run only if it is changed in
            // the source.
            if( fTrace == true )
            {
                WelroNiaTrace.TraceString( true, WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " ; "
                                            + "ProcessValue( TailDateTime " + WelroNiaTrace.DateTimeToString(nExecDateTime)
                                            + ", ExpSeqNr " + WelroNiaTrace.IntegerToString(nExpSeqNr)
                                            + ", ActNr " + WelroNiaTrace.IntegerToString(cWelroNiaValue.nSeqNr)
                                            + ", nDateTime1 " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime1)
                                            + ", nTimeSpan " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime2-cWelroNiaValue.nDateTime1)
                                            + " ) ; " );
            }

            // Status is cleared to zero for every value, including the ones dropped below.
            cWelroNiaValue.nStatus = 0;

            // Values with a negative sequence number are placed by time alone.
            if( cWelroNiaValue.nSeqNr < 0 )
            {
                 // Unwrapped count of whole applied spans between the start time and
                 // nExecDateTime.
                 nExpSeqNr = (nExecDateTime - cDevice.nSynchronousDateTimeStart) / cDevice.nSynchronousTimeSpanApplied;

                 // A count of zero means nExecDateTime is still inside the first span, so no
                 // finished slot exists and the value is not added.
                 if( nExpSeqNr > 0 )
                 {
                    cWelroNiaValue.nSeqNr = -1;
                    // The value gets the last complete slot: with start 0, span 1000 and
                    // nExecDateTime 3500, the count is 3 and the window runs from 2000 to 3000.
                    cWelroNiaValue.nDateTime1 = cDevice.nSynchronousDateTimeStart + (nExpSeqNr-1)*cDevice.nSynchronousTimeSpanApplied;
                    cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1 + cDevice.nSynchronousTimeSpanApplied;

                    // Every value here carries sequence number -1, so it is added by time span
                    // instead of by sequence number.
                    aValues.AddValueIfNewTimeSpan( cWelroNiaValue );

                    if( fTrace == true )
                    {
                        WelroNiaTrace.TraceString( false, " ; DstValue ( SeqNr " + WelroNiaTrace.IntegerToString(cWelroNiaValue.nSeqNr)
                                                     + ", nDateTime1 " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime1)
                                                     + ", nDateTime2 " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime2)
                                                     + ", nTimeSpan " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime2-cWelroNiaValue.nDateTime1)
                                                     + " )" );
                    }
                 }
            }
            else
            if( cDevice.fSynchronousDevice == true )
            {
                 // Slot count based on the encountered span, a floating value truncated to long
                 // that drifts away from the applied span through the correction below.
                 nExpSeqNr = (long)((nExecDateTime - cDevice.nSynchronousDateTimeStart) / cDevice.nSynchronousTimeSpanEncountered );

                 if( nExpSeqNr > 0 )
                 {
                     // Difference between the device's sequence number and the expected count
                     // wrapped at 16, folded into -8..7. For sequence 1 and count 30: 30 mod 16 is
                     // 14, 1 - 14 is -13, and adding 16 gives 3.
                     nSeqNrDiff = cWelroNiaValue.nSeqNr - nExpSeqNr%16;
                     if( nSeqNrDiff < 0 ) nSeqNrDiff += 16;
                     if( nSeqNrDiff >= 8 ) nSeqNrDiff -= 16;

                     // Values more than four slots off are dropped, and the span is left
                     // unchanged.
                     if( nSeqNrDiff >= -4 && nSeqNrDiff <= 4 )
                     {
                         // Shrinks the span when the device is ahead (positive difference) and
                         // stretches it when behind, by span·span·diff·0.001/elapsed. With span
                         // 1000, elapsed 30500 and diff 3, it becomes about 999.90.
                         cDevice.nSynchronousTimeSpanEncountered = cDevice.nSynchronousTimeSpanEncountered - cDevice.nSynchronousTimeSpanEncountered / (nExecDateTime-cDevice.nSynchronousDateTimeStart)*cDevice.nSynchronousTimeSpanEncountered*nSeqNrDiff*0.001;

                         // Unwrapped slot number, the expected count plus the difference: 30 + 3 =
                         // 33 in the example.
                         nCalcDateTime1 = nExpSeqNr + nSeqNrDiff;

                         // A slot of zero or less would put the window before the start time, so
                         // such values are dropped.
                         if( nCalcDateTime1 > 0 )
                         {
                             // The window uses the span just corrected, running from slot-1 to
                             // slot spans after the start.
                             cWelroNiaValue.nDateTime1 = (long)(cDevice.nSynchronousDateTimeStart + (nCalcDateTime1-1)*cDevice.nSynchronousTimeSpanEncountered);
                             cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1 + (long)cDevice.nSynchronousTimeSpanEncountered;
                             // The stored sequence number becomes the unwrapped slot number, no
                             // longer limited to 0..15, and AddValueIfNewSeqNr goes by that
                             // number.
                             cWelroNiaValue.nSeqNr = (int)nCalcDateTime1;

                             aValues.AddValueIfNewSeqNr( cWelroNiaValue );

                             if( fTrace == true )
                             {
                                 WelroNiaTrace.TraceString( true, "NowDateTime "     + WelroNiaTrace.DateTimeToString( WelroNiaTimer.DateTimeNow() )
                                                             + " ExecDateTime " + WelroNiaTrace.DateTimeToString( nExecDateTime )
                                                             + " ; DstValue ( SeqNr " + WelroNiaTrace.IntegerToString(cWelroNiaValue.nSeqNr)
                                                                           + ", nDateTime1 " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime1)
                                                                           + ", nDateTime2 " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime2)
                                                                           + ", nTimeSpan " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime2-cWelroNiaValue.nDateTime1)
                                                                           + " )---("
                                                                           + WelroNiaTrace.DateTimeToString( nExecDateTime - cWelroNiaValue.nDateTime1 )
                                                                           + ")" );
                             }
                        }
                    }
                }
            }
            else
            {
                 // The window ends at the current timer reading, not at nExecDateTime, and reaches
                 // back by the span InitValueProcessing chose. Despite the names, nApproxDateTime2
                 // is the earlier bound and becomes nDateTime1.
                 nApproxDateTime1 = WelroNiaTimer.DateTimeNow();
                 nApproxDateTime2 = nApproxDateTime1 - cDevice.nApproxDeviceTimeSpan;
                 nCalcDateTime1 = nApproxDateTime1;
                 nCalcDateTime2 = nApproxDateTime2;
                 cWelroNiaValue.nDateTime1 = nCalcDateTime2;
                 cWelroNiaValue.nDateTime2 = nCalcDateTime1;

                 // Here the sequence number is non-negative and kept as received.
                 aValues.AddValueIfNewSeqNr( cWelroNiaValue );

                 if( fTrace == true )
                 {
                     WelroNiaTrace.TraceString( true, " ; " + WelroNiaTrace.DateTimeToString(WelroNiaTimer.DateTimeNow()) + " ; "
                                                 + "DstValue ( SeqNr " + WelroNiaTrace.IntegerToString(cWelroNiaValue.nSeqNr)
                                                 + ", nDateTime1 " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime1)
                                                 + ", nTimeSpan " + WelroNiaTrace.DateTimeToString(cWelroNiaValue.nDateTime2-cWelroNiaValue.nDateTime1)
                                                 + " )" );
                 }
            }
        }
    }
}
