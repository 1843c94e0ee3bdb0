/*
 * Runs request/response exchanges with a list of sensor devices that all answer through the first
 * device's port. The exchanges cover leaving pass-through, restoring a mode, reading device
 * status, reading, writing and verifying EEPROM bytes or pages, and reading serial numbers and
 * RS485 addresses. Each bool method clears that port's queues and opens a pending list of retry
 * rows by device columns. It then loops: it sends a command for every slot through its _Command
 * method, polls responses for one cycle span, and repeats until every slot is done (true) or the
 * total span runs out (false). _Command methods skip slots that are already done and mark
 * unsupported device types done at once. _Response methods read the device stored in cResponseData
 * for the same slot, copy decoded data onto it, and mark the slot done. Callers set
 * nReadWriteEeprom_EepromAddress and nReadWriteEeprom_EepromData on each device before the EEPROM
 * methods.
 */
using System.Collections.Generic;
using System.Threading;

namespace Calsaria {
	partial class WelroNiaSampler
	  {

	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Returns true at once for an empty list. It returns true as soon as every slot is done, and
	  /// false once nTotalExecTimeSpan has passed since the start. Each outer pass sends again for
	  /// all devices and then polls for up to nCycleExecTimeSpan, so a device that missed a reply
	  /// gets a fresh command on the next pass.
	  /// </summary>
	  public bool LeavePassThrough(List<WelroNiaDevice> aDevices,
	                               long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		// Only aDevices[0].cPort is cleared and later polled, so responses for every device are
		// read through that one port. With no devices, the method returns before any pending list
		// is opened.
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		// One retry row by one column per device. Column indexes match positions in aDevices.
		OpenPendingList(1, aDevices.Count);

		long nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  // Checked before the total timeout, so a list completed during the last poll still
		  // returns true.
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         // On timeout the pending list is closed before returning false. Slots left undone
		         // are abandoned.
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  // Slots already done are skipped inside the _Command method, so this resend only reaches
		  // devices that have not answered yet.
		  for ( int nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    LeavePassThrough_Command (0, nDevicesIndex, aDevices,
		                       new ProcessResponse_(LeavePassThrough_Response));
		  #endregion WelroNia-Sampler-Queries
		  long nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while ( true ) {
		  // Ends one polling window and falls back to the outer loop, which checks the total
		  // timeout and then resends.
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  // Returns true from inside the window as soon as a processed response completes the last
		  // pending slot.
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  // Padding commands go out only when the cycle span differs from the total span. For
		  // example, with cycle 200 and total 1000 there are up to about five send rounds with
		  // padding between polls. With both at 1000 there is one round and no padding.
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  // Sleeps nSleepValue between polls, so the loop does not spin on the port.
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// The choice depends on the port's message type, not the device type. Only Levelmeter2000
	  /// ports get a command. On any other port type the slot is marked done at once, so
	  /// RestoreUserMessMode succeeds without traffic.
	  /// </summary>
	  public void RestoreUserMessMode_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cPort.eMsgType ) {
		  case WelroNiaMsgType.Levelmeter2000:
		    // Sends command 1 with parameter 7, as the inline labels name them. The boolean
		    // argument is true only for the first pending row.
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 1 /*PROTOKOLL*/, 7 /*RESET*/, 0, null);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// The message content is ignored. Any response routed to this slot just marks it done.
	  /// </summary>
	  public void RestoreUserMessMode_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		SetDone(nPendingIndex, nDevicesIndex); }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Uses the same send-and-poll loop as LeavePassThrough, with the RestoreUserMessMode
	  /// handlers and one retry row.
	  /// </summary>
	  public bool RestoreUserMessMode(List<WelroNiaDevice> aDevices,
	                                  long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		OpenPendingList(1, aDevices.Count);

		long nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( int nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    RestoreUserMessMode_Command (0, nDevicesIndex, aDevices,
		                       new ProcessResponse_(RestoreUserMessMode_Response));
		  #endregion WelroNia-Sampler-Queries
		  long nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while ( true ) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Only ZeroPlus, MinilevelNT and ClinoPlus send a read. Cube_AxisX and every other type are
	  /// marked done without a command. The EEPROM address goes into the second byte of the
	  /// parameter, so address 0x12 becomes 0x1200.
	  /// </summary>
	  public void LM2000_ReadEepromByte_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.ClinoPlus:
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 2 /*READ_WRITE_EEPROM*/,
		              cWelroNiaDevice.nReadWriteEeprom_EepromAddress<<8, 0, null);
		break;
		  case WelroNiaDeviceType.Cube_AxisX:
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// Unlike ReadEepromByte_Response, this handler checks the responder's RS485 address before
	  /// accepting the data.
	  /// </summary>
	  public void LM2000_ReadEepromByte_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.ClinoPlus:
		    // A response from a different RS485 address leaves the slot pending. It is then resent
		    // on the next outer pass until a matching reply arrives or the total span expires.
		    if ( cWelroNiaMsg.nRS485Address!=cWelroNiaDevice.cSensorsEntry.nRS485Address ) break;
		    // Keeps only the low byte of nInputData. For example, 0x1A5 is stored as 0xA5.
		    cWelroNiaDevice.nReadWriteEeprom_EepromData = ((byte)cWelroNiaMsg.nInputData); //to ReadEepromByte
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  case WelroNiaDeviceType.Cube_AxisX:
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// The read result lands in each device's nReadWriteEeprom_EepromData. The method's return
	  /// value only says whether every slot finished in time.
	  /// </summary>
	  public bool LM2000_ReadEepromByte(List<WelroNiaDevice> aDevices,
	                                    long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		// One retry row. Raising this adds rows to the pending list, and the inner loop below
		// sends once per row for each device.
		const int READ_EEPROM_RETRY_ANZ = (1);
		OpenPendingList(READ_EEPROM_RETRY_ANZ, aDevices.Count);

		long nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( int nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    for ( int nPendingIndex=0; nPendingIndex<READ_EEPROM_RETRY_ANZ; ++nPendingIndex )
		    LM2000_ReadEepromByte_Command (nPendingIndex, nDevicesIndex, aDevices,
		                       new ProcessResponse_(LM2000_ReadEepromByte_Response));
		  #endregion WelroNia-Sampler-Queries
		  long nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while ( true ) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_Generics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Accepts ten device types, including the Cube and Zeromatic axes. The parameter carries the
	  /// address in the second byte, as in the LM2000 variant.
	  /// </summary>
	  public void ReadEepromByte_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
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
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 2 /*READ_WRITE_EEPROM*/,
		              cWelroNiaDevice.nReadWriteEeprom_EepromAddress<<8, 0, null);
		break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// No RS485 address check is made here, so any response dispatched to this slot is taken as
	  /// the byte for that device.
	  /// </summary>
	  public void ReadEepromByte_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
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
		    // The cast to byte keeps only the low 8 bits of nInputData.
		    cWelroNiaDevice.nReadWriteEeprom_EepromData = ((byte)cWelroNiaMsg.nInputData); //from ReadEepromByte
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Uses the same loop shape as LM2000_ReadEepromByte but with the wider device set, and it
	  /// does not match responder addresses.
	  /// </summary>
	  public bool ReadEepromByte(List<WelroNiaDevice> aDevices,
	                             long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		const int READ_EEPROM_RETRY_ANZ = (1);
		OpenPendingList(READ_EEPROM_RETRY_ANZ, aDevices.Count);

		long nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( int nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    for ( int nPendingIndex=0; nPendingIndex<READ_EEPROM_RETRY_ANZ; ++nPendingIndex )
		      ReadEepromByte_Command (nPendingIndex, nDevicesIndex, aDevices,
		                       new ProcessResponse_(ReadEepromByte_Response));
		  #endregion WelroNia-Sampler-Queries
		  long nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while ( true ) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_Generics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// The parameter combines the address and the data as (address&lt;&lt;8)+data. For example,
	  /// address 0x12 and data 0x34 give 0x1234. Data above 0xFF would carry into the address byte,
	  /// so it must fit in one byte.
	  /// </summary>
	  public void WriteEepromByte_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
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
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 12 /*WRITE_EEPROM*/,
		              (cWelroNiaDevice.nReadWriteEeprom_EepromAddress<<8)+
		                cWelroNiaDevice.nReadWriteEeprom_EepromData, 0, null);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// Both branches only mark the slot done. A reply confirms the write but carries no data that
	  /// is stored.
	  /// </summary>
	  public void WriteEepromByte_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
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
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Writes each device's own address/data pair. A true result only means every slot was
	  /// answered before nTotalExecTimeSpan ran out.
	  /// </summary>
	  public bool WriteEepromByte(List<WelroNiaDevice> aDevices,
	                              long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		OpenPendingList(1, aDevices.Count);

		long nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( int nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    for ( int nPendingIndex=0; nPendingIndex<1; ++nPendingIndex )
		      WriteEepromByte_Command (nPendingIndex, nDevicesIndex, aDevices,
		                       new ProcessResponse_(WriteEepromByte_Response));
		  #endregion WelroNia-Sampler-Queries
		  long nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while ( true ) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_Generics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Six device types are supported; the Zeromatic types fall through to done without a
	  /// command. 0x55000000 fills the top byte of the parameter above the address and data bytes.
	  /// For example, address 0x12 and data 0 give 0x55001200. The page bytes travel as extended
	  /// data.
	  /// </summary>
	  public void WriteEepromPage_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, byte[] lpOutputExtendedData,
		               ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.Cube_AxisX:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.Cube_AxisY:
		  case WelroNiaDeviceType.Cube_AxisZ:
		  case WelroNiaDeviceType.ClinoPlus:
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 12 /*WRITE_EEPROM*/,
		              0x55000000+(cWelroNiaDevice.nReadWriteEeprom_EepromAddress<<8)+
		                cWelroNiaDevice.nReadWriteEeprom_EepromData, 0, lpOutputExtendedData);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// Any response marks the slot done. The reply content is not inspected.
	  /// </summary>
	  public void WriteEepromPage_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.Cube_AxisX:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.Cube_AxisY:
		  case WelroNiaDeviceType.Cube_AxisZ:
		  case WelroNiaDeviceType.ClinoPlus:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Both time spans are lengthened in proportion to the page size before the loop starts,
	  /// because sending the extended data takes longer.
	  /// </summary>
	  public bool WriteEepromPage(List<WelroNiaDevice> aDevices, byte[] lpOutputExtendedData,
	                              long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		long nStartTime, nCycleStartTime;
		int nDevicesIndex, nPendingIndex;
		const int WRITE_EEPROM_PAGE_RETRY_ANZ = (1);
		long nWriteData = 0;
		// A null page leaves nWriteData at 0, so the caller's spans are used unchanged.
		if ( lpOutputExtendedData!=null )
		switch ( aDevices[0].cPort.eMsgType ) {
		  case WelroNiaMsgType.WelroNia_57600_OverTC:
		  case WelroNiaMsgType.WelroNia_57600:
		    // On 57600 message types each page byte adds 1737. For example, a 64-byte page adds
		    // 111168.
		    nWriteData = lpOutputExtendedData.Length*1737;
		    break;
		  case WelroNiaMsgType.Levelmeter2000:
		  default:
		    // Levelmeter2000 and every other type add six times as much. For example, a 64-byte
		    // page adds 667008.
		    nWriteData = lpOutputExtendedData.Length*1737*6;
		    break; }
		// The same amount is added to both spans, so spans that were equal stay equal and the
		// padding rule in the inner loop is unchanged.
		nCycleExecTimeSpan += nWriteData;
		nTotalExecTimeSpan += nWriteData;
	        // The pending list is opened only after the spans are final, right before the start
	        // time is taken.
	        OpenPendingList(WRITE_EEPROM_PAGE_RETRY_ANZ, aDevices.Count);

		nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    for ( nPendingIndex=0; nPendingIndex<WRITE_EEPROM_PAGE_RETRY_ANZ; ++nPendingIndex )
		      WriteEepromPage_Command (nPendingIndex, nDevicesIndex, aDevices,
		                               lpOutputExtendedData, new ProcessResponse_(WriteEepromPage_Response));
		  #endregion WelroNia-Sampler-Queries
		  nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while (true) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_Generics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Supports the same six types as WriteEepromPage_Command, with the same parameter layout
	  /// except for the top byte.
	  /// </summary>
	  public void VerifyEepromPage_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, byte[] lpOutputExtendedData,
	                       ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.Cube_AxisX:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.Cube_AxisY:
		  case WelroNiaDeviceType.Cube_AxisZ:
		  case WelroNiaDeviceType.ClinoPlus:
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 12 /*WRITE_EEPROM*/, unchecked((int)0xAA000000)+
		              (cWelroNiaDevice.nReadWriteEeprom_EepromAddress<<8)+
		                cWelroNiaDevice.nReadWriteEeprom_EepromData, 0, lpOutputExtendedData);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// The handler does not compare the page: any response routed to the slot marks it done, as
	  /// in WriteEepromPage_Response.
	  /// </summary>
	  public void VerifyEepromPage_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.Cube_AxisX:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.Cube_AxisY:
		  case WelroNiaDeviceType.Cube_AxisZ:
		  case WelroNiaDeviceType.ClinoPlus:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Uses the same page-size time extension as WriteEepromPage (1737 per byte on 57600 types,
	  /// six times that otherwise) and then the usual loop.
	  /// </summary>
	  public bool VerifyEepromPage(List<WelroNiaDevice> aDevices, byte[] lpOutputExtendedData,
	                               long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		long nStartTime, nCycleStartTime;
		int nDevicesIndex, nPendingIndex;
		const int WRITE_EEPROM_PAGE_RETRY_ANZ = (1);
		long nWriteData = 0;
		if ( lpOutputExtendedData!=null )
		switch ( aDevices[0].cPort.eMsgType ) {
		  case WelroNiaMsgType.WelroNia_57600_OverTC:
		  case WelroNiaMsgType.WelroNia_57600:
		    nWriteData = lpOutputExtendedData.Length*1737;
		    break;
		  case WelroNiaMsgType.Levelmeter2000:
		  default:
		    nWriteData = lpOutputExtendedData.Length*1737*6;
		    break; }
		nCycleExecTimeSpan += nWriteData;
		nTotalExecTimeSpan += nWriteData;
	        OpenPendingList(WRITE_EEPROM_PAGE_RETRY_ANZ, aDevices.Count);

		nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    for ( nPendingIndex=0; nPendingIndex<WRITE_EEPROM_PAGE_RETRY_ANZ; ++nPendingIndex )
		      VerifyEepromPage_Command (nPendingIndex, nDevicesIndex, aDevices,
		                                lpOutputExtendedData, new ProcessResponse_(VerifyEepromPage_Response));
		  #endregion WelroNia-Sampler-Queries
		  nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while (true) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_Generics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Sends command 1 with parameter 0, as the inline labels name them, to the six supported
	  /// types. Other types finish with no status read.
	  /// </summary>
	  public void ReadDeviceStatus_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.Cube_AxisX:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.Cube_AxisY:
		  case WelroNiaDeviceType.Cube_AxisZ:
		  case WelroNiaDeviceType.ClinoPlus:
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		              null,
		              (nPendingIndex==0), 1 /*PROTOKOLL*/, 0 /*ACTIVITY*/, 0, null);
		break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  public void ReadDeviceStatus_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.ZeroPlus:
		  case WelroNiaDeviceType.Cube_AxisX:
		  case WelroNiaDeviceType.MinilevelNT:
		  case WelroNiaDeviceType.Cube_AxisY:
		  case WelroNiaDeviceType.Cube_AxisZ:
		  case WelroNiaDeviceType.ClinoPlus:
		    // The status is bits 12 to 15 of nInputData. For example, 0x3A00 gives
		    // (0x3A00>>12)&0xF = 3. Other bits are discarded.
		    cWelroNiaDevice.nReadWriteEeprom_DeviceStatus=((cWelroNiaMsg.nInputData>>12)&0xF);
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// Each supported device's status ends up in nReadWriteEeprom_DeviceStatus. Devices of other
	  /// types keep whatever value they had before.
	  /// </summary>
	  public bool ReadDeviceStatus(List<WelroNiaDevice> aDevices,
	                               long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
		if ( aDevices.Count>0 ) aDevices[0].cPort.ClearQueues(); else return true;
		OpenPendingList(1, aDevices.Count);

		long nStartTime = WelroNiaTimer.DateTimeNow();
		while (true) {
		  if ( PendingListDone() ) { return true; }
		  if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartTime) ) {
		         ClosePendingList(); return false; }
		  #region WelroNia-Sampler-Queries
		  for ( int nDevicesIndex=0; nDevicesIndex<aDevices.Count; ++nDevicesIndex )
		    for ( int nPendingIndex=0; nPendingIndex<1; ++nPendingIndex )
		      ReadDeviceStatus_Command (nPendingIndex, nDevicesIndex, aDevices,
		                       new ProcessResponse_(ReadDeviceStatus_Response));
		  #endregion WelroNia-Sampler-Queries
		  long nCycleStartTime = WelroNiaTimer.DateTimeNow();
		  while ( true ) {
		  if ( WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleStartTime) ) { break; }
		  if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) ) return true;
		  if ( !(nCycleExecTimeSpan==nTotalExecTimeSpan) ) SendPaddingCommands(aDevices[0]);
		  Thread.Sleep(nSleepValue); } } }
	  #endregion WaitForResponseWithTimeout_State_Generics


	  #region WaitForResponseWithTimeout_State_PendingGenerics
	  /// <summary>
	  /// The two device families use different commands. Each command actually sent also increments
	  /// nSamplerCommandCount, which ReadSerialNrAndRS485Address_Response pairs with
	  /// nSamplerResponseCount.
	  /// </summary>
	  public void ReadSerialNrAndRS485Address_Command (int nPendingIndex, int nDevicesIndex,
	                       List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
		WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.NivelSWISS_D:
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
		    // The first family answers in one message, so only pending row 0 sends command 14. Any
		    // further rows are marked done at once.
		    if ( nPendingIndex==0 ) {
		    cWelroNiaDevice.nSamplerCommandCount++;
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		                null,
		                (nPendingIndex==0), 14 /*CHECK_DEVICE_ID*/, 0, 0, null);
		    } else {
		    SetDone(nPendingIndex, nDevicesIndex); } break;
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
		    // The second family needs one message per piece. Rows 0 to 2 send command 2 with
		    // parameters 0x0A00, 0x0B00 and 0x0C00 ((10+row)<<8), and each reply gives one
		    // serial-number byte.
		    if ( nPendingIndex<3 ) {
		    cWelroNiaDevice.nSamplerCommandCount++;
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		                null,
		                (nPendingIndex==0), 2 /*SERIAL_NUMBER_AND_RS485ADDRESS*/,
		                ((10+nPendingIndex)<<8), 0, null);
		    } else {
		    // Row 3 and above send parameter 0, and that reply carries the RS485 address. A
		    // pending list needs at least four rows for the second family to read its address.
		    cWelroNiaDevice.nSamplerCommandCount++;
		    SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
		                null,
		                (nPendingIndex==0), 2 /*SERIAL_NUMBER_AND_RS485ADDRESS*/,
		                0, 0, null);
		    }
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; } }

	  /// <summary>
	  /// Decodes serial number and RS485 address from the reply and records them on the device's
	  /// cSensorsEntry. The counter increment mirrors the command counter in
	  /// ReadSerialNrAndRS485Address_Command.
	  /// </summary>
	  public void ReadSerialNrAndRS485Address_Response (WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
		if ( ! ToDo(nPendingIndex, nDevicesIndex) ) return;
		WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex,nDevicesIndex];
		switch ( cWelroNiaDevice.cSensorsEntry.eType ) {
		  case WelroNiaDeviceType.NivelSWISS_D:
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
		    cWelroNiaDevice.nSamplerResponseCount++;
		    // The low 24 bits are the serial number and the top byte is the RS485 address. For
		    // example, 0x07123456 gives serial 0x123456 and address 7. The &0xFF keeps only 8 bits
		    // even if the shift sign-extends a negative value.
		    cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U24(cWelroNiaMsg.nInputData&0xFFFFFF);
		    cWelroNiaDevice.cSensorsEntry.Put_RS485Address_U8(((cWelroNiaMsg.nInputData>>24)&0xFF));
		    // For this family the entry's cRelaisNr and cParentNr are reset to null after the
		    // address is stored.
		    cWelroNiaDevice.cSensorsEntry.cRelaisNr=null;
		    cWelroNiaDevice.cSensorsEntry.cParentNr=null;
		    SetDone(nPendingIndex, nDevicesIndex);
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
		    cWelroNiaDevice.nSamplerResponseCount++;
		    // Rows 0 to 2 each pass their row index and the reply's low byte to cNumberBuilder.
		    // The builder's current value goes to Put_SerialNr_U19 after every byte, so the stored
		    // serial number is complete only after all three rows have answered.
		    if ( nPendingIndex<3 ) {
		    cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(
		    cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(nPendingIndex, ((byte)(cWelroNiaMsg.nInputData&0xFF))),
		    cWelroNiaDevice.cSensorsEntry.eType);
		    } else {
		    // Rows 3 and above carry the RS485 address in the reply's low byte.
		    cWelroNiaDevice.cSensorsEntry.Put_RS485Address_U8((cWelroNiaMsg.nInputData&0xFF));
		    }
		    // Marked done after any row's reply. Partial serial numbers stay on the entry if the
		    // total span expires before every row answers.
		    SetDone(nPendingIndex, nDevicesIndex);
		    break;
		  default:
		    SetDone(nPendingIndex, nDevicesIndex);
		    break; }
	  }
	  #endregion WaitForResponseWithTimeout_State_PendingGenerics
	}
}
