using System;
using System.Collections.Generic;
using System.Threading;

namespace Calsaria
{
    internal partial class WelroNiaSampler { 

      // An Overview of the RecordPool-Based Transfer Queues with Write and Msg Commands
      // ###############################################################################
      //
      // APPLICATION SIDE
      // ================
      //
      // 1. Open Queuer    allocates the memory depths in pendinglist for one RS232.RecordPool.write and one RS232.RecordPool.msg queue per device
      //                               
      // 2. Enqueue        writes one record per command into the dedicated RS232.RecordPool.write queues
      //                               
      // 3. DequeueMsg     removes all records from the RS232.RecordPool.msg queue into one local list
      //
      // 4. Dequeue        analyses the local list and applies the process function
      //
      //
      // RS232.RECORDPOOL.MSG
      // ==================== 
      // Each port has a FREE queue and a MERGED queue. A device type specific number of RECORDs are allocated and added to the the FREE queue
      // at powerup. Each record consists of a DateTime number (time when set) and three binary 32 bit bit values: Data1, Data2, and Data3.
      // The bit values can be accessed via one of the overloaded Set functions.
      //
      // RS232.RECORDPOOL.WRITE
      // ======================  
      // The memory depth of the queues can be set and reset dynamically using the malloc and free operations.
      //  
      // EnqueueWrite() fetches the RECORD on the head of the dedicated FREE write queue, fills in the data fields and enqueues the record into the dedicated WRITE queue.
      // To get the result the RECORD address is added the pending list. All RECORDS where no result has yet arrived are stored in a list.
      // The read direction is driven by:
      // first: received serial bytes
      // second: input message prepared snapshots appended to pending list
      // third: expired commands

   
      // Issues Enqueue commands in time stamp mode to multiple devices and dequeues all previous up to latest messages and processes them channel by channel in ascending order of device number
      public bool WriteGroupID( List<WelroNiaDevice> aDevices, Int64 nCycleExecTimeSpan, Int64 nTotalExecTimeSpan) {         

        // An empty device list counts as success and opens no pending list; with devices, the
        // queues of the first device's port are cleared first, so every device in the list is
        // expected to share that port.
        if (aDevices.Count > 0) aDevices[0].cPort.ClearQueues(); else return true;
               
        // The pendinglist has a depth of max 1
        OpenPendingList( 1, aDevices.Count);

        // The total timeout is measured from here and covers every resend cycle, not only the
        // first.
        Int64 nTotalExecTime1 = WelroNiaTimer.DateTimeNow();
                                
        while (true) {  

          // This is checked before each resend, so a cycle that finished all devices during the
          // previous inner loop returns without sending again.
          if (PendingListDone()) return true;      // Succeeded: all sent messages have been processed

          // Only the timeout path closes the pending list. Both success returns leave it open.
          if (WelroNiaTimer.DelayExpiredSince( nTotalExecTimeSpan, nTotalExecTime1)) {            
            ClosePendingList();
            return false;             // Failed: FirstFinal Timeout
          }
        
          
          // Send commands
          for (int i = 0; i < aDevices.Count; i++) { 
            // Only pending index 0 is used because the list was opened with depth 1. The command
            // sends only for entries still to do, so devices that already answered are not
            // addressed again.
            WriteGroupID_Command( 0, i, aDevices, new ProcessResponse_( WriteGroupID_Response));   // Packes  all messages which where not already sent into one command
          }


          // Each resend cycle gets its own window of nCycleExecTimeSpan. When it expires, the
          // outer loop checks the total timeout and then resends to the devices that have not
          // answered.
          Int64 nCycleExecTime1 = WelroNiaTimer.DateTimeNow();

          while (true) {
          // Attention: This equation runs overflow safe.
            if (WelroNiaTimer.DelayExpiredSince( nCycleExecTimeSpan, nCycleExecTime1)) break;

            // Responses for all ports are read through the first device's port. Success is
            // returned as soon as every pending entry is done, even in the middle of a cycle.
            if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))  return true; // Succeeded: (OnResponse is called for each arriving messages), all sent messages have been processed
           
            // We can be sure all messages have been sent after the two WHILE loops above.
            if (nCycleExecTimeSpan != nTotalExecTimeSpan ) SendPaddingCommands( aDevices[0]);   // Delayed sending of padding command

            // A short sleep keeps the poll loop from spinning while waiting for bytes.
            Thread.Sleep(nSleepValue);            

          }

          // continue with next sampling cycle

        }

      }


      /// <summary>
      /// This sends the erase command with opcode 15 only to Blue device types and only while the
      /// entry is still to do. The padding flag is set only at pending index 0. Any other device
      /// type is marked done immediately, so it can never block completion.
      /// </summary>
      public void EraseGroup_Command( int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {       

        WelroNiaDevice d = aDevices[nDevicesIndex];

        if ( ToDo( nPendingIndex, nDevicesIndex)) {
          
          switch ( d.cSensorsEntry.eType) {            
            // Generic

            //
            // ### BlueComponents
            //
            case WelroNiaDeviceType.BlueMETER:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
            case WelroNiaDeviceType.BlueTC:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
            case WelroNiaDeviceType.BlueLEVEL:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
            case WelroNiaDeviceType.BlueCLINO:
            case WelroNiaDeviceType.BlueMETER_SIGMA:
              SendCommand( nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0 /* padding bit */, 15, unchecked( (int) 0x90000000), 0, null);
              break;

            //
            // ### Obsolete Components
            //                      
            default:
              // Marking the entry done here lets the group operation finish without a reply from
              // this device.
              SetDone( nPendingIndex, nDevicesIndex);
              break;
          } // switch
        }
      }

      // We are only called on response.
      public void EraseGroup_Response( WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {   
        
        if( ToDo( nPendingIndex, nDevicesIndex))
        {
          // The device is read from the stored response data of the pending slot, not from the
          // device list.
          WelroNiaDevice d = (WelroNiaDevice) cResponseData[ nPendingIndex, nDevicesIndex];
          switch( d.cSensorsEntry.eType) {
            
            // Generic

            //
            // ### BlueComponents
            //
            case WelroNiaDeviceType.BlueMETER:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
            case WelroNiaDeviceType.BlueTC:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
            case WelroNiaDeviceType.BlueLEVEL:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
            case WelroNiaDeviceType.BlueCLINO:
            case WelroNiaDeviceType.BlueMETER_SIGMA:    
              SetDone( nPendingIndex, nDevicesIndex);
              break;

            //
            // ### Obsolete Components
            //
            default:
              SetDone( nPendingIndex, nDevicesIndex);
              break;
          }
        }
      }

      // Issues Enqueue commands in time stamp mode to multiple devices and dequeues all previous up to latest messages and processes them channel by channel in ascending order of device number
      public bool EraseGroup( List<WelroNiaDevice> aDevices, Int64 nCycleExecTimeSpan, Int64 nTotalExecTimeSpan) {

        if (aDevices.Count > 0) aDevices[0].cPort.ClearQueues(); else return true;
               
        // The pendinglist has a depth of max 1
        OpenPendingList( 1, aDevices.Count);

        Int64 nTotalExecTime1 = WelroNiaTimer.DateTimeNow();
                                
        while (true) {  

          if (PendingListDone()) return true;      // Succeeded: all sent messages have been processed

          if (WelroNiaTimer.DelayExpiredSince( nTotalExecTimeSpan, nTotalExecTime1)) {            
            ClosePendingList();
            return false;             // Failed: FirstFinal Timeout
          }
        
          
          // Send commands
          for (int i = 0; i < aDevices.Count; i++) { 
            EraseGroup_Command( 0, i, aDevices, new ProcessResponse_( EraseGroup_Response));   // Packes  all messages which where not already sent into one command
          }


          Int64 nCycleExecTime1 = WelroNiaTimer.DateTimeNow();

          while (true) {
          // Attention: This equation runs overflow safe.
            if (WelroNiaTimer.DelayExpiredSince( nCycleExecTimeSpan, nCycleExecTime1)) break;

            if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))  return true; // Succeeded: (OnResponse is called for each arriving messages), all sent messages have been processed
           
            // We can be sure all messages have been sent after the two WHILE loops above.
            if (nCycleExecTimeSpan != nTotalExecTimeSpan ) SendPaddingCommands( aDevices[0]);   // Delayed sending of padding command

            Thread.Sleep(nSleepValue);            

          }

          // continue with next sampling cycle

        }

      }


      /// <summary>
      /// Same structure as the erase command with opcode 15, but with a different data word. Device
      /// types that are not listed are marked done without being sent anything.
      /// </summary>
      public void SaveGroupToEEPROM_Command( int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {       

        WelroNiaDevice d = aDevices[nDevicesIndex];

        if ( ToDo( nPendingIndex, nDevicesIndex)) {
          
          switch ( d.cSensorsEntry.eType) {            
            // Generic

            //
            // ### BlueComponents
            //
            case WelroNiaDeviceType.BlueMETER:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
            case WelroNiaDeviceType.BlueTC:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
            case WelroNiaDeviceType.BlueLEVEL:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
            case WelroNiaDeviceType.BlueCLINO:
            case WelroNiaDeviceType.BlueMETER_SIGMA:
              SendCommand( nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex == 0 /* padding bit */, 15, unchecked( (int) 0xF0000000), 0, null);
              break;

            //
            // ### Obsolete Components
            //                      
            default:
              SetDone( nPendingIndex, nDevicesIndex);
              break;
          } // switch
        }
      }

      // We are only called on response.
      public void SaveGroupToEEPROM_Response( WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {   
        
        if( ToDo( nPendingIndex, nDevicesIndex))
        {
          WelroNiaDevice d = (WelroNiaDevice) cResponseData[ nPendingIndex, nDevicesIndex];
          switch( d.cSensorsEntry.eType) {
            
            // Generic

            //
            // ### BlueComponents
            //
            case WelroNiaDeviceType.BlueMETER:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
            case WelroNiaDeviceType.BlueTC:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
            case WelroNiaDeviceType.BlueLEVEL:
            case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
            case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
            case WelroNiaDeviceType.BlueCLINO:
            case WelroNiaDeviceType.BlueMETER_SIGMA:    
              SetDone( nPendingIndex, nDevicesIndex);
              break;

            //
            // ### Obsolete Components
            //
            default:
              SetDone( nPendingIndex, nDevicesIndex);
              break;
          }
        }
      }

      // Issues Enqueue commands in time stamp mode to multiple devices and dequeues all previous up to latest messages and processes them channel by channel in ascending order of device number
      public bool SaveGroupToEEPROM( List<WelroNiaDevice> aDevices, Int64 nCycleExecTimeSpan, Int64 nTotalExecTimeSpan) {

        if (aDevices.Count > 0) aDevices[0].cPort.ClearQueues(); else return true;
               
        // The pendinglist has a depth of max 1
        OpenPendingList( 1, aDevices.Count);

        Int64 nTotalExecTime1 = WelroNiaTimer.DateTimeNow();
                                
        while (true) {  

          if (PendingListDone()) return true;      // Succeeded: all sent messages have been processed

          if (WelroNiaTimer.DelayExpiredSince( nTotalExecTimeSpan, nTotalExecTime1)) {            
            ClosePendingList();
            return false;             // Failed: FirstFinal Timeout
          }
        
          
          // Send commands
          for (int i = 0; i < aDevices.Count; i++) { 
            SaveGroupToEEPROM_Command( 0, i, aDevices, new ProcessResponse_( SaveGroupToEEPROM_Response));   // Packes  all messages which where not already sent into one command
          }


          Int64 nCycleExecTime1 = WelroNiaTimer.DateTimeNow();

          while (true) {
          // Attention: This equation runs overflow safe.
            if (WelroNiaTimer.DelayExpiredSince( nCycleExecTimeSpan, nCycleExecTime1)) break;

            if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))  return true; // Succeeded: (OnResponse is called for each arriving messages), all sent messages have been processed
           
            // We can be sure all messages have been sent after the two WHILE loops above.
            if (nCycleExecTimeSpan != nTotalExecTimeSpan ) SendPaddingCommands( aDevices[0]);   // Delayed sending of padding command

            Thread.Sleep(nSleepValue);            

          }

          // continue with next sampling cycle

        }

      }

      // This method opens the queuer only once. It specifies an upper limit. The actual pending has maybe less items.
      public void Open_Queuer( WelroNiaPort cPort, List<WelroNiaDevice> aDevices) {
       
        int items;
        int j;
      
        items = 0;
        
        for (j = 0; j < aDevices.Count; j++) {
          // Entries whose serial number is null are not counted, so they get no share of the
          // depth.
          if (aDevices[j].cSensorsEntry.cSerialNr != null) {      // Sensor already removed ?
            if ( aDevices[j].cPort == cPort) items = items +1;
          }
        } 
        // The limit of 208 is divided among the devices counted on this port, for example 4
        // devices give a depth of 52 each. If no device with a serial number is on cPort, items
        // stays 0 and the integer division throws DivideByZeroException.
        OpenPendingList( 208 / items, aDevices.Count);   // The pending list is shared by all ports
      }

      // This method writes all items to the dedicated queues
      public Int64 Dequeue_Responses( WelroNiaPort cPort) {
        WelroNiaMsg cWelroNiaMsg;
        int nPendingIndex, nDevicesIndex;
        bool fServed;
        Int64 nMsgValidity;

        switch( cPort.eMsgType) {
            // --> Must be consistent with DeviceChannel
            case WelroNiaMsgType.WelroNia_57600_OverTC:
            case WelroNiaMsgType.WelroNia_57600:
              // A reply is accepted only if its command's tail time lies within 2*13333333 =
              // 26666666 time units before the current output tail. Replies to older commands are
              // dropped here. This window must match the one used in DeviceChannel.
              nMsgValidity = cPort.OutputTailDateTime() - 2*13333333L;    // One Byte + Maximal length of one 57'600 bit response
              break;
            default:
              // The slower bus gets a wider window of 2*80000000 = 160000000 units before the
              // output tail.
              nMsgValidity = cPort.OutputTailDateTime() - 2*80000000L;  // One Byte + Maximal length of one 12'500 bit response timeout for response data
            break;
        }


        // This drains every message waiting on the port. Each message is matched against at most
        // one pending entry.
        while (true) {            
            cWelroNiaMsg = cPort.DequeueMessage();  
            if (cWelroNiaMsg != null) {

              fServed = false;

                // Direction: BottomUp. This ensures best results with the padding entries
                nPendingIndex = nNumberOfItems - 1;
                // The search starts at the highest pending index and moves down. The first entry
                // with a response procedure, a recent enough tail time and the same message number
                // takes the message. Setting fServed ends the outer search, so a duplicate number
                // in a lower slot is never served by the same message.
                while ((nPendingIndex >= 0) && ! fServed) {                  
                  for (nDevicesIndex = 0; nDevicesIndex < nNumberOfDevices; nDevicesIndex++) {   // Device.Count is expected to be very small, in general between 1 and 4.                    
                    // Matching needs all three conditions. A slot with a null procedure is free or
                    // finished and is skipped.
                    if ((pResponseProc[nPendingIndex, nDevicesIndex] != null) && (nTailDateTime[nPendingIndex, nDevicesIndex] > nMsgValidity) && (cWelroNiaMsg.nMsgNr == nPendingMsgNr[nPendingIndex, nDevicesIndex])) {                      
                      pResponseProc[nPendingIndex, nDevicesIndex]( cWelroNiaMsg, nPendingIndex, nDevicesIndex);
                      fServed = true;
                      break;
                    }
                  }
                  nPendingIndex = nPendingIndex - 1;
                }                
            }  else break;
        }
        // The returned output tail time lets the caller pick the next validity window.
        return cPort.OutputTailDateTime();
      }


      // Issues enqueue commands in timestamp mode to read display angle from the devices front to tail on one port
      // Dequeues all previous up to latest messages and adds the CalculatedValue to the list of values.
      public void Dequeue_ReadDisplayAngle_Response( WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
        if( ToDo( nPendingIndex, nDevicesIndex)) {
          WelroNiaValue cValue = null;
          WelroNiaDevice d = (WelroNiaDevice) cResponseData[ nPendingIndex, nDevicesIndex];
          switch( d.cSensorsEntry.eType) {                            
            //
            // ### Active components
            //   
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
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                // The top 4 bits carry the sequence number, from 0 to 15.
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                // Shifting left by 4 drops the 4 sequence bits and makes bit 27 of the field the
                // sign bit. Dividing by 268435456 (2^28) gives the signed 28-bit field divided by
                // 2^24, so a field of 16777216 gives 1.0.
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;              
            case WelroNiaDeviceType.ClinoPlus: 
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
                // The angle is reported relative to both the absolute zero and the relative zero.
                // ZeroPlus subtracts only the absolute zero.
                cValue.nValue = cValue.nValue -d.nAbsZeroAngle - d.nRelZeroAngle;

                // ### Key Status
                // firmware version dependent key logic
                // Up to firmware version 208 we react on key pressed once
                // Firmware version 210 and later the sensor itself repeats the key status every 6.5536 sec
                // The application must evaluate the key press delta in about six seconds to debounce the key.
                if( d.cSensorsEntry.nFirmware > 207) {
                  // The key status is evaluated only from firmware 208 on. Bit 0 set records the
                  // key press and its time on the port; a cleared bit does not reset the flag
                  // here.
                  if( (cWelroNiaMsg.nInputData & 0x00000001) == 1) {
                    d.cPort.fKeyPressed = true;
                    d.cPort.nKeyDateTime = WelroNiaTimer.DateTimeNow();
                  }
                }
              }
              break;
            case WelroNiaDeviceType.ZeroPlus:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
                cValue.nValue = cValue.nValue -d.nAbsZeroAngle;
              }

              break;
            case WelroNiaDeviceType.Cube_AxisX:
            case WelroNiaDeviceType.Cube_AxisY:
            case WelroNiaDeviceType.Cube_AxisZ:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }

              break;
            case WelroNiaDeviceType.MinilevelNT:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }

              break;
            case WelroNiaDeviceType.Zeromatic21_AxisX:
            case WelroNiaDeviceType.Zeromatic21_AxisY:
            case WelroNiaDeviceType.Zeromatic22_AxisX:
            case WelroNiaDeviceType.Zeromatic22_AxisY:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                // These types carry no sequence number, so -1 is stored instead.
                cValue.nSeqNr = -1;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }              
              break;
            case WelroNiaDeviceType.LevelAdaptor_Single:
              // There is no opcode check for this type, so any matched reply produces a value.
              cValue = new WelroNiaValue();
              cValue.nDeviceIndex = d.nDeviceIndex;
              cValue.nStatus = 0;
              // This device packs an 8-bit sequence number in the top byte.
              cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 24) & 0xFF;
              // The low 16 bits are shifted to the top, so the value is signed. The total divisor
              // works out to the signed 16-bit field divided by 20000, so a field of 2000 gives
              // 0.1. The single variant negates the result; the differential variant keeps the
              // sign.
              cValue.nValue = -((cWelroNiaMsg.nInputData << 16) / 2.0 / 655360000.0);
              cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
              cValue.nDateTime2 = cValue.nDateTime1;
              break;
            case WelroNiaDeviceType.LevelAdaptor_Differential:
              cValue = new WelroNiaValue();
              cValue.nDeviceIndex = d.nDeviceIndex;
              cValue.nStatus = 0;
              cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 24) & 0xFF;
              cValue.nValue = ((cWelroNiaMsg.nInputData << 16) / 2.0 / 655360000.0);
              cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
              cValue.nDateTime2 = cValue.nDateTime1;
              break;
            case WelroNiaDeviceType.LevelMeterLight_Single:
              // Opcode 0 is accepted as well as 1 for the single channel. The differential channel
              // accepts opcodes 2 and 0.
              if ((cWelroNiaMsg.nOpcode == 1) || (cWelroNiaMsg.nOpcode == 0)) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.LevelMeterLight_Differential:
              if ((cWelroNiaMsg.nOpcode == 2) || (cWelroNiaMsg.nOpcode == 0)) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.BlueMeterLight_Single:
              if ((cWelroNiaMsg.nOpcode == 11) || (cWelroNiaMsg.nOpcode == 10)) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.BlueMeterLight_Differential:
              if ((cWelroNiaMsg.nOpcode == 12) || (cWelroNiaMsg.nOpcode == 10)) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 268435456.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.Clino2000_Single:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                // This scaling gives the signed 28-bit field divided by 1000000, so a field of
                // 1500000 gives 1.5.
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 16.0 / 1000000.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.Clino2000_Differential:
              if (cWelroNiaMsg.nOpcode == 2) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = (cWelroNiaMsg.nInputData << 4) / 16.0 / 1000000.0;  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;                        
          }  
          // The value is stored under the tail time of the command that requested it, not under
          // the arrival time.
          if (cValue != null) d.cSampledDisplayAngles.ProcessValue( nTailDateTime[nPendingIndex, nDevicesIndex],  d, cValue);
           
          SetDone( nPendingIndex, nDevicesIndex);
        }
      }


      // Issues enqueue commands in timestamp mode to read display angle from the devices front to tail on one port
      public void Enqueue_ReadDisplayAngle_Command( List<WelroNiaDevice> aDevices) {
        int nPendingIndex;
       

        // Send commands
        for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++) {

          WelroNiaDevice d = aDevices[nDevicesIndex];

          switch( d.cSensorsEntry.eType) {                            
            //
            // ### Active components
            //   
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
              // Each read takes a new pending slot, so several reads can be outstanding per device
              // up to the depth opened for the queue.
              nPendingIndex = NextFreePendingIndex( nDevicesIndex);
              SendCommand( nPendingIndex, nDevicesIndex, aDevices, new ProcessResponse_(Dequeue_ReadDisplayAngle_Response), null, false, 13, unchecked(0x10000000), 0, null);
              break;            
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
            case WelroNiaDeviceType.LevelAdaptor_Single:
            case WelroNiaDeviceType.LevelAdaptor_Differential:
            case WelroNiaDeviceType.Clino2000_Single:
            case WelroNiaDeviceType.Clino2000_Differential:
            case WelroNiaDeviceType.LevelMeterLight_Single:
            case WelroNiaDeviceType.LevelMeterLight_Differential:
            case WelroNiaDeviceType.BlueMeterLight_Single:
            case WelroNiaDeviceType.BlueMeterLight_Differential:
              nPendingIndex = NextFreePendingIndex( nDevicesIndex);
              SendCommand( nPendingIndex, nDevicesIndex, aDevices, new ProcessResponse_(Dequeue_ReadDisplayAngle_Response), null, false, 13, 0, 0, null);
              break;
          }
        }
      }


      // Issues enqueue commands in timestamp mode to read raw frequency
      // Dequeues all previous up to latest messages and adds the CalculatedValue to the list of values.
      public void Dequeue_ReadRawCalibFrequency1_Response( WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
        bool x;        
        x = ToDo( nPendingIndex, nDevicesIndex);
        WelroNiaValue cValue = null;                    
        WelroNiaDevice d = (WelroNiaDevice) cResponseData[ nPendingIndex, nDevicesIndex];
        switch( d.cSensorsEntry.eType) {
            case WelroNiaDeviceType.ClinoPlus:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                // The frequency is 1.61087488e12 divided by the 28-bit field, from 1000000 * 5 *
                // 1.229 * 256 * 1024. A field of 0 gives positive infinity in double arithmetic,
                // not an exception.
                cValue.nValue = 1000000.0 / ( ( (cWelroNiaMsg.nInputData & 0x0FFFFFFF) / 5.0 / 1.229 / 256.0 / 1024.0));  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.ZeroPlus:
            case WelroNiaDeviceType.Cube_AxisX:
            case WelroNiaDeviceType.Cube_AxisY:
            case WelroNiaDeviceType.Cube_AxisZ:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                // The counted field is divided by 40 and by the applied synchronous span in units
                // of 10000000. A span of 10000000 with a field of 400000 gives 10000. A span of 0
                // gives infinity or NaN.
                cValue.nValue =  ( (cWelroNiaMsg.nInputData & 0x0FFFFFFF) / 40.0 / ( d.nSynchronousTimeSpanApplied / 10000000.0));  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            // MinilevelNT is sent the command but produces no value here; its slot is still marked
            // done.
            case  WelroNiaDeviceType.MinilevelNT:          // Not implemented
              break;  
            case  WelroNiaDeviceType.Zeromatic21_AxisX:          // Not implemented
              break;  
        }
        
        if (cValue != null) d.cSampledRawCalibFrequencies1.ProcessValue( nTailDateTime[nPendingIndex, nDevicesIndex], d, cValue);
             
        SetDone( nPendingIndex, nDevicesIndex);
      }

      // Issues enqueue commands in timestamp mode to read raw frequency
      public void Enqueue_ReadRawCalibFrequency1_Command( List<WelroNiaDevice> aDevices) {
        int nPendingIndex;       

        // Send commands
        for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++) {
          WelroNiaDevice d = aDevices[nDevicesIndex];
          switch( d.cSensorsEntry.eType) {
            case WelroNiaDeviceType.ZeroPlus:
            case WelroNiaDeviceType.Cube_AxisX:
            case WelroNiaDeviceType.MinilevelNT:         // Not implemented
            case WelroNiaDeviceType.Cube_AxisY:
            case WelroNiaDeviceType.Cube_AxisZ:
            case WelroNiaDeviceType.ClinoPlus:
              nPendingIndex = NextFreePendingIndex( nDevicesIndex);
              SendCommand( nPendingIndex, nDevicesIndex, aDevices, new ProcessResponse_( Dequeue_ReadRawCalibFrequency1_Response), null, false, 5, 0, 0, null);
              break;
            case WelroNiaDeviceType.Zeromatic21_AxisX:
              break;
          }          
        }       
      }

      // Issues enqueue commands in timestamp mode to read raw frequency
      // Dequeues all previous up to latest messages and adds the CalculatedValue to the list of values.
      public void Dequeue_ReadRawCalibFrequency2_Response( WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
        bool x;        
        x = ToDo( nPendingIndex, nDevicesIndex);
        WelroNiaValue cValue = null;                    
        WelroNiaDevice d = (WelroNiaDevice) cResponseData[ nPendingIndex, nDevicesIndex];
        switch( d.cSensorsEntry.eType) {
            case WelroNiaDeviceType.ClinoPlus:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue =  1000000.0 / ( ( (cWelroNiaMsg.nInputData & 0x0FFFFFFF) / 5.0 / 1.229 / 256.0 / 1024.0));  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case WelroNiaDeviceType.ZeroPlus:
            case WelroNiaDeviceType.Cube_AxisX:
            case WelroNiaDeviceType.Cube_AxisY:
            case WelroNiaDeviceType.Cube_AxisZ:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
                cValue.nValue = ( (cWelroNiaMsg.nInputData & 0x0FFFFFFF) / 40.0 / ( d.nSynchronousTimeSpanApplied / 10000000.0));  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case  WelroNiaDeviceType.MinilevelNT:         // Not implemented
              break;  
            case  WelroNiaDeviceType.Zeromatic21_AxisX:         // Not implemented
              break;  
        }
        
        if (cValue != null) d.cSampledRawCalibFrequencies2.ProcessValue( nTailDateTime[nPendingIndex, nDevicesIndex], d, cValue);
             
        SetDone( nPendingIndex, nDevicesIndex);
      }

      // Issues enqueue commands in timestamp mode to read raw frequency
      public void Enqueue_ReadRawCalibFrequency2_Command( List<WelroNiaDevice> aDevices) {
        int nPendingIndex;

        // Send commands
        for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++) {
          WelroNiaDevice d = aDevices[nDevicesIndex];
          switch( d.cSensorsEntry.eType) {
            case WelroNiaDeviceType.ZeroPlus:
            case WelroNiaDeviceType.Cube_AxisX:
            case WelroNiaDeviceType.MinilevelNT:         // Not implemented
            case WelroNiaDeviceType.Cube_AxisY:
            case WelroNiaDeviceType.Cube_AxisZ:
            case WelroNiaDeviceType.ClinoPlus:
              nPendingIndex = NextFreePendingIndex( nDevicesIndex);
              SendCommand( nPendingIndex, nDevicesIndex, aDevices, new ProcessResponse_( Dequeue_ReadRawCalibFrequency2_Response), null, false, 6, 0, 0, null);
              break;
            case WelroNiaDeviceType.Zeromatic21_AxisX:
              break;
          }
        }
      }

      // Issues enqueue commands in timestamp mode to read raw temperature
      // Dequeues all previous up to latest messages and adds the CalculatedValue to the list of values.
      public void Dequeue_ReadRawCalibTemperature_Response( WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
        bool x;        
        x = ToDo( nPendingIndex, nDevicesIndex);
        WelroNiaValue cValue = null;
        WelroNiaDevice d = (WelroNiaDevice) cResponseData[ nPendingIndex, nDevicesIndex];
        switch( d.cSensorsEntry.eType) {            
            case WelroNiaDeviceType.ZeroPlus:
            case WelroNiaDeviceType.Cube_AxisX:
            case WelroNiaDeviceType.Cube_AxisY:
            case WelroNiaDeviceType.Cube_AxisZ:
            case WelroNiaDeviceType.ClinoPlus:
              if (cWelroNiaMsg.nOpcode == 1) {
                cValue = new WelroNiaValue();
                cValue.nDeviceIndex = d.nDeviceIndex;
                cValue.nStatus = 0;
                cValue.nSeqNr = -1;
                cValue.nValue = (cWelroNiaMsg.nInputData & 0xFFFF);  
                cValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
                cValue.nDateTime2 = cValue.nDateTime1;
              }
              break;
            case  WelroNiaDeviceType.MinilevelNT:          // Not implemented
              break;  
            case  WelroNiaDeviceType.Zeromatic21_AxisX:    // Not implemented
              break;  
        }
        if (cValue != null) d.cSampledRawCalibTemperatures.ProcessValue( nTailDateTime[nPendingIndex, nDevicesIndex], d, cValue);
             
        // The entry is marked done even when no value was produced, so the slot is freed either
        // way.
        SetDone( nPendingIndex, nDevicesIndex);
      }

    } // WelroNiaSampler
} // Calsaria
