/*
 * Runs request/reply rounds with a list of devices and tracks each outstanding request in a slot
 * of parallel arrays indexed by [item, device]. A driver such as ReadDeviceCode calls
 * OpenPendingList, sends one command per device through the SendCommand family, then polls the
 * first device's port. Each reply whose message number matches a slot goes to the handler stored
 * for that slot, and the handler updates the device's sensors entry and marks the slot done.
 * Unanswered slots are sent again every cycle until all are done or the total time span runs out.
 * While a round is open, padding messages may be queued to keep the output stream busy.
 */
using System.Threading;
using System.Collections.Generic;

namespace Calsaria {
	partial class WelroNiaSampler {
		/// <summary>
		/// Milliseconds passed to Thread.Sleep between two polls of the port in the driver loops.
		/// </summary>
		private const int nSleepValue = 2;
		/// <summary>
		/// Set only by the constructor.
		/// </summary>
		private WelroNia cWelroNia = null;
		private int nNumberOfItems = 0;
		private int nNumberOfDevices = 0;
		private int[,] nPendingMsgNr = null;
		/// <summary>
		/// Reply handler for each slot, called with the slot's coordinates when a matching message
		/// arrives.
		/// </summary>
		private ProcessResponse_[,] pResponseProc = null;
		/// <summary>
		/// Holds the WelroNiaDevice a slot was sent to, so a response handler can recover the
		/// device from only the slot indices.
		/// </summary>
		private object[,] cResponseData = null;
		/// <summary>
		/// Per-slot completion callback, stored alongside the handler; every call in this file
		/// passes null.
		/// </summary>
		private ValueCompleted[,] pValueCompleted = null;
		// -------------------------------------------------------------------------------------------------
		// for PSTN Line-Up
		private long[,] nTailDateTime = null;
		// -------------------------------------------------------------------------------------------------
		public WelroNiaSampler(WelroNia cWelroNia) {
			// Only stores the reference; the slot arrays stay null until OpenPendingList runs.
			this.cWelroNia = cWelroNia;
		}
		/// <summary>
		/// Must run before any method that indexes the slot arrays. It allocates new arrays each
		/// time, so entries from an earlier round are dropped rather than reused.
		/// </summary>
		public void OpenPendingList(int nItems, int nDevices) {
			this.nNumberOfItems = nItems;
			this.nNumberOfDevices = nDevices;
			// Rows are pending items and columns are devices; the drivers here use one row, so
			// each device has exactly one slot.
			nPendingMsgNr = new int[nNumberOfItems, nNumberOfDevices];
			pResponseProc = new ProcessResponse_[nNumberOfItems, nNumberOfDevices];
			cResponseData = new object[nNumberOfItems, nNumberOfDevices];
			pValueCompleted = new ValueCompleted[nNumberOfItems, nNumberOfDevices];
			// -------------------------------------------------------------------------------------------------
			// for PSTN Line-Up
			nTailDateTime = new long[nNumberOfItems, nNumberOfDevices];
			// -------------------------------------------------------------------------------------------------
			for ( int n = 0; n < nNumberOfItems; n++ )
				for ( int m = 0; m < nNumberOfDevices; m++ ) {
					nPendingMsgNr[n, m] = -1;
					pResponseProc[n, m] = null;
					cResponseData[n, m] = null;
					pValueCompleted[n, m] = null;
				}
		}
		/// <summary>
		/// Used on timeout. Marking every slot -2 makes PendingListDone true and makes every later
		/// response handler ignore its slot, while keeping the arrays allocated. If OpenPendingList
		/// never ran, both counts are 0 and the loops do nothing.
		/// </summary>
		public void ClosePendingList() {
			for ( int n = 0; n < nNumberOfItems; n++ )
				for ( int m = 0; m < nNumberOfDevices; m++ ) {
					nPendingMsgNr[n, m] = -2;
					pResponseProc[n, m] = null;
					cResponseData[n, m] = null;
					pValueCompleted[n, m] = null;
				}
		}
		/// <summary>
		/// True only when no slot is at -1 or above. With zero items or devices it returns true at
		/// once, which is why a fresh sampler counts as done.
		/// </summary>
		public bool PendingListDone() {
			for ( int n = 0; n < nNumberOfItems; n++ )
				for ( int m = 0; m < nNumberOfDevices; m++ )
					if ( nPendingMsgNr[n, m] >= -1 )
						return false;
			return true;
		}
		/// <summary>
		/// Handles at most one message per call, so the driver loops call it repeatedly. A message
		/// whose number matches no slot is dropped without any effect, and this includes replies to
		/// padding commands and to sends that were later replaced.
		/// </summary>
		public bool ReceiveAndProcessResponseAndPendingListDone(WelroNiaPort cPort) {
			// A null result means the queue is empty; the method then only reports whether the
			// list is complete.
			WelroNiaMsg cWelroNiaMsg = cPort.DequeueMessage();
			if ( cWelroNiaMsg != null ) {
				for ( int n = 0; n < nNumberOfItems; n++ )
					for ( int m = 0; m < nNumberOfDevices; m++ )
						if ( cWelroNiaMsg.nMsgNr == nPendingMsgNr[n, m] ) {
							// The first match wins and the scan stops, so a message number should
							// sit in only one slot.
							pResponseProc[n, m](cWelroNiaMsg, n, m);
							return PendingListDone();
						}
			}
			return PendingListDone();
		}
		/// <summary>
		/// Makes row 0 free for one device by moving that device's column down one row. The last
		/// row's entry is discarded. Example with 3 items: row 2 gets row 1, row 1 gets row 0, and
		/// row 0 is reset.
		/// </summary>
		public int NextFreePendingIndex(int nDevicesIndex) {
			int n;
			// The loop stops at n == 0, so after it ends n is 0 and the return value is row 0
			// whenever at least one item row exists.
			for ( n = nNumberOfItems - 1; n > 0; n-- ) {
				nPendingMsgNr[n, nDevicesIndex] = nPendingMsgNr[n - 1, nDevicesIndex];
				pResponseProc[n, nDevicesIndex] = pResponseProc[n - 1, nDevicesIndex];
				cResponseData[n, nDevicesIndex] = cResponseData[n - 1, nDevicesIndex];
				pValueCompleted[n, nDevicesIndex] = pValueCompleted[n - 1, nDevicesIndex];
				// -------------------------------------------------------------------------------------------------
				// for PSTN Line-Up
				nTailDateTime[n, nDevicesIndex] = nTailDateTime[n - 1, nDevicesIndex];
				// -------------------------------------------------------------------------------------------------
			}
			// The freed slot gets the same reset values OpenPendingList uses, so it counts as
			// to-do again.
			nPendingMsgNr[n, nDevicesIndex] = -1;
			pResponseProc[n, nDevicesIndex] = null;
			cResponseData[n, nDevicesIndex] = null;
			pValueCompleted[n, nDevicesIndex] = null;
			// -------------------------------------------------------------------------------------------------
			// for PSTN Line-Up
			nTailDateTime[n, nDevicesIndex] = 0;
			// -------------------------------------------------------------------------------------------------
			return n;
		}
		// -------------------------------------------------------------------------------------------------
		public static List<WelroNiaDevice> aDevices(WelroNiaDevice cDevice) {
			// A null device gives an empty list, and each driver returns true at once for an empty
			// list.
			List<WelroNiaDevice> cDevices = new List<WelroNiaDevice>();
			if ( cDevice != null )
				cDevices.Add(cDevice);
			return cDevices;
		}
		// -------------------------------------------------------------------------------------------------
		// for PSTN Line-Up
		public void SendPaddingCommands(WelroNiaDevice cDevice) {
			// Padding is sent only for these four port message types; any other type falls through
			// the switch and nothing is sent.
			switch ( cDevice.cPort.eMsgType ) {
				case WelroNiaMsgType.WelroNiaExtFrame_9600 :
				case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth : {
					// Nothing is sent once every slot is done or closed, so padding stops as soon
					// as the round completes or times out.
					if ( !PendingListDone() ) {
						// Sends only when the current time plus 50000 timer units is past the
						// port's output tail time, so at most one padding message is added each
						// time this test passes.
						if ( WelroNiaTimer.DateTimeNow()+50000 > cDevice.cPort.OutputTailDateTime() ) {
							// The returned message number is not stored in any slot, so any reply
							// to this message is dropped by
							// ReceiveAndProcessResponseAndPendingListDone.
							cDevice.cPort.EnqueueMessage(cDevice.cSensorsEntry.eType, cDevice.cSensorsEntry.fLocalLegacyDevice, false, cDevice.cSensorsEntry.nRS485Address,
								                             cDevice.cSensorsEntry.nSubAddress, 1, 1437226410, 0, null);
						}
					}
					break;
				}
				case WelroNiaMsgType.WelroNia_9600_OverTC :
				case WelroNiaMsgType.WelroNia_57600_OverTC : {
					if ( !PendingListDone() ) {
						// Same timing rule as the extended-frame branch, but this one uses address
						// 0, sub-address 0 and zero data instead of the device's own addresses.
						if ( WelroNiaTimer.DateTimeNow()+50000 > cDevice.cPort.OutputTailDateTime() ) {
							cDevice.cPort.EnqueueMessage(cDevice.cSensorsEntry.eType, cDevice.cSensorsEntry.fLocalLegacyDevice, false, 0, 0, 1, 0, 0, null);
						}
					}
					break;
				}
			}
		}
		// -------------------------------------------------------------------------------------------------
		// addressed by RS485 Address and Sub Address
		public void SendCommand(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc, ValueCompleted pValueCompleted, bool fStartSequence, int nOpcode, int nOutputData, int nOutputExtData, byte[] lpOutputExtraData) {
			// Throws if nDevicesIndex is outside the list, and it has to stay within the column
			// count given to OpenPendingList.
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			this.pResponseProc[nPendingIndex, nDevicesIndex] = pResponseProc;
			// The handler, device and callback are recorded for the slot before the message is
			// queued.
			cResponseData[nPendingIndex, nDevicesIndex] = cDevice;
			this.pValueCompleted[nPendingIndex, nDevicesIndex] = pValueCompleted;
			// Overwrites any earlier message number in this slot, so when a command is sent again,
			// only a reply to the newest send can complete the slot.
			nPendingMsgNr[nPendingIndex, nDevicesIndex] = cDevice.cPort.EnqueueMessage(cDevice.cSensorsEntry.eType, cDevice.cSensorsEntry.fLocalLegacyDevice, fStartSequence, cDevice.cSensorsEntry.nRS485Address,
				                                                                           cDevice.cSensorsEntry.nSubAddress, nOpcode, nOutputData, nOutputExtData, lpOutputExtraData);
			// -------------------------------------------------------------------------------------------------
			// for PSTN Line-Up
			nTailDateTime[nPendingIndex, nDevicesIndex] = cDevice.cPort.OutputTailDateTime();
			// -------------------------------------------------------------------------------------------------
		}
		// addressed by RS485 Address only
		public void SendCommandWithRS485Address(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc, ValueCompleted pValueCompleted, bool fStartSequence, int nRS485Address, int nOpcode, int nOutputData, int nOutputExtData, byte[] lpOutputExtraData) {
			// Same as SendCommand, but the RS485 address comes from the argument while the
			// sub-address still comes from the sensors entry.
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			this.pResponseProc[nPendingIndex, nDevicesIndex] = pResponseProc;
			cResponseData[nPendingIndex, nDevicesIndex] = cDevice;
			this.pValueCompleted[nPendingIndex, nDevicesIndex] = pValueCompleted;
			// The sub-address comes from the sensors entry and the RS485 address comes from the
			// caller.
			nPendingMsgNr[nPendingIndex, nDevicesIndex] = cDevice.cPort.EnqueueMessage(cDevice.cSensorsEntry.eType, cDevice.cSensorsEntry.fLocalLegacyDevice, fStartSequence, nRS485Address,
				                                                                           cDevice.cSensorsEntry.nSubAddress, nOpcode, nOutputData, nOutputExtData, lpOutputExtraData);
			// -------------------------------------------------------------------------------------------------
			// for PSTN Line-Up
			nTailDateTime[nPendingIndex, nDevicesIndex] = cDevice.cPort.OutputTailDateTime();
			// -------------------------------------------------------------------------------------------------
		}
		// addressed by RS485 Address and Sub Address
		public void SendCommandWithRS485AddressAndSubAddress(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc, ValueCompleted pValueCompleted, bool fStartSequence, int nRS485Address, int nSubAddress, int nOpcode, int nOutputData, int nOutputExtData, byte[] lpOutputExtraData) {
			// Both address fields come from the arguments, and the sensors entry supplies only the
			// type and legacy flag.
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			this.pResponseProc[nPendingIndex, nDevicesIndex] = pResponseProc;
			cResponseData[nPendingIndex, nDevicesIndex] = cDevice;
			this.pValueCompleted[nPendingIndex, nDevicesIndex] = pValueCompleted;
			nPendingMsgNr[nPendingIndex, nDevicesIndex] = cDevice.cPort.EnqueueMessage(cDevice.cSensorsEntry.eType, cDevice.cSensorsEntry.fLocalLegacyDevice, fStartSequence, nRS485Address,
				                                                                           nSubAddress, nOpcode, nOutputData, nOutputExtData, lpOutputExtraData);
			// -------------------------------------------------------------------------------------------------
			// for PSTN Line-Up
			nTailDateTime[nPendingIndex, nDevicesIndex] = cDevice.cPort.OutputTailDateTime();
			// -------------------------------------------------------------------------------------------------
		}
		// addressed by Sub Address (private)
		public void SendCommandWithSubAddress(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc, ValueCompleted pValueCompleted, bool fStartSequence, int nSubAddress, int nOpcode, int nOutputData, int nOutputExtData, byte[] lpOutputExtraData) {
			// Mirror of SendCommandWithRS485Address: the caller supplies the sub-address and the
			// RS485 address comes from the sensors entry.
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			this.pResponseProc[nPendingIndex, nDevicesIndex] = pResponseProc;
			cResponseData[nPendingIndex, nDevicesIndex] = cDevice;
			this.pValueCompleted[nPendingIndex, nDevicesIndex] = pValueCompleted;
			nPendingMsgNr[nPendingIndex, nDevicesIndex] = cDevice.cPort.EnqueueMessage(cDevice.cSensorsEntry.eType, cDevice.cSensorsEntry.fLocalLegacyDevice, fStartSequence, cDevice.cSensorsEntry.nRS485Address,
				                                                                           nSubAddress, nOpcode, nOutputData, nOutputExtData, lpOutputExtraData);
			// -------------------------------------------------------------------------------------------------
			// for PSTN Line-Up
			nTailDateTime[nPendingIndex, nDevicesIndex] = cDevice.cPort.OutputTailDateTime();
			// -------------------------------------------------------------------------------------------------
		}
		// -------------------------------------------------------------------------------------------------
		public void SetDone(int nPendingIndex, int nDevicesIndex) {
			// -2 is the only value that Done and PendingListDone treat as finished.
			nPendingMsgNr[nPendingIndex, nDevicesIndex] = -2;
		}
		public void SetToDo(int nPendingIndex, int nDevicesIndex) {
			nPendingMsgNr[nPendingIndex, nDevicesIndex] = -1;
		}
		public bool ToDo(int nPendingIndex, int nDevicesIndex) {
			// Any message number already sent counts as to-do too, so a command that got no reply
			// is sent again on the next cycle.
			return nPendingMsgNr[nPendingIndex, nDevicesIndex] >= -1;
		}
		public bool Done(int nPendingIndex, int nDevicesIndex) {
			return nPendingMsgNr[nPendingIndex, nDevicesIndex] == -2;
		}
		// -------------------------------------------------------------------------------------------------
		public void ReadDeviceCode_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
			// Runs once per device in every outer cycle, so it both sends the first request and
			// repeats it while the slot has no reply.
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			if ( ToDo(nPendingIndex, nDevicesIndex) ) {
				switch ( cDevice.cPort.eMsgType ) {
					case WelroNiaMsgType.Levelmeter2000 :
					case WelroNiaMsgType.WelroNia_9600 :
					case WelroNiaMsgType.WelroNiaExtFrame_9600 :
					case WelroNiaMsgType.Clino2000 :
					case WelroNiaMsgType.LevelmeterBluemeterLight :
					case WelroNiaMsgType.Leveladaptor :
					case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth :
					case WelroNiaMsgType.WelroNia_9600_OverTC :
					case WelroNiaMsgType.WelroNia_57600_OverTC :
					case WelroNiaMsgType.WelroNia_57600 :
					case WelroNiaMsgType.MiniTCFunk : {
						// Every listed port type sends opcode 1 with zero data. fStartSequence is
						// true for row 0, and the drivers only use row 0. Ports of any other type
						// are never sent a command, so their slot stays at -1 until the total
						// timeout.
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex==0, 1, 0, 0, null);
						break;
					}
				}
			}
		}
		/// <summary>
		/// Called only through the stored handler for a matching message number. The port's message
		/// type selects how the reply fields are read.
		/// </summary>
		public void ReadDeviceCode_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
			if ( ToDo(nPendingIndex, nDevicesIndex) ) {
				// The cast relies on SendCommand having stored the device in this slot.
				WelroNiaDevice cDevice = (WelroNiaDevice)(cResponseData[nPendingIndex, nDevicesIndex]);
				switch ( cDevice.cPort.eMsgType ) {
					case WelroNiaMsgType.Leveladaptor : {
						// For a level adaptor any opcode other than 1 sets the type to None, and
						// the slot is still marked done.
						if ( cWelroNiaMsg.nOpcode == 1 )
							cDevice.cSensorsEntry.eType = WelroNiaDeviceType.LevelAdaptor;
						else
							cDevice.cSensorsEntry.eType = WelroNiaDeviceType.None;
						break;
					}
					case WelroNiaMsgType.LevelmeterBluemeterLight : {
						// Here the reply's opcode, not its data, identifies the device. For the
						// newer codes (29 to 37) the firmware is also taken from the data bits.
						switch ( cWelroNiaMsg.nOpcode ) {
							case 11 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMeterLight;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.BluemeterLight_A;
								break;
							}
							case 12 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMeterLight;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.BluemeterLight_AminusB;
								break;
							}
							case 10 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMeterLight;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.BluemeterLight_Unknown;
								break;
							}
							case 1 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.LevelMeterLight;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.LevelmeterLight_A;
								break;
							}
							case 2 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.LevelMeterLight;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.LevelmeterLight_AminusB;
								break;
							}
							// -------------------------------------------------------------------------------------------------
							// new BlueLEVEL, BlueCLINO and type is detectable, required for new Velocity Buffer Scaling 
							case 30 : {
								// Firmware is bits 16 to 27 of the data. Example: nInputData
								// 0x00D00000 gives (0x00D00000 >> 16) & 0xFFF = 0x0D0 = 208.
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueLEVEL; 
								break;
							}
							case 29 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueCLINO; 
								break;
							}
							case 35 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.NivelSWISS_D;
								break;
							}
							case 31 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueTC;
								break;
							}
							case 32 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMETER;
								break;
							}
							case 33 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMETER_SIGMA;
								break;
							}
							case 34 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.calsariaCLINO_3D_AxisX;
								break;
							}
							case 37 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueLEVEL_2D_AxisX;
								break;
							}
							// -------------------------------------------------------------------------------------------------
							default : {
								// Any opcode not listed here still gives a LevelMeterLight type,
								// with an unknown measuring mode, instead of None.
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.LevelMeterLight;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.LevelmeterLight_Unknown;
								break;
							}
						}
						break;
					}
					case WelroNiaMsgType.Clino2000 : {
						switch ( cWelroNiaMsg.nOpcode ) {
							case 1 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Clino2000;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.Clino2000_A;
								break;
							}
							case 2 : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Clino2000;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.Clino2000_AminusB;
								break;
							}
							default : {
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Clino2000;
								cDevice.cSensorsEntry.eMessMode = WelroNiaMessMode.Clino2000_Unknown;
								break;
							}
						}
						break;
					}
					case WelroNiaMsgType.Levelmeter2000 : {
						// With address 0 the reply is taken as it is. With a nonzero address the
						// reply must come from the same RS485 address.
						if ( cDevice.cSensorsEntry.nRS485Address == 0 ) {
							// The first test compares the low 28 bits against 0x7D0010 and only
							// then checks the low 12 bits against 0x11. Any other value falls back
							// to LevelMeter2000.
							if ( (cWelroNiaMsg.nInputData&0xFFFFFFF) == 0x7D0010 )
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.MiniTCFunk;
							else if ( (cWelroNiaMsg.nInputData&0xFFF) == 0x11 )
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Clino2000;
							else
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.LevelMeter2000;
						} else {
							// A reply from another address returns early without SetDone, so the
							// slot stays open and a later matching reply or a resend can still
							// complete it.
							if ( cWelroNiaMsg.nRS485Address == cDevice.cSensorsEntry.nRS485Address ) {
								// The low 12 bits hold the device code. Example: nInputData
								// 0x00D00004 gives code 0x004, so MinilevelNT, and firmware 0x0D0
								// = 208.
								switch ( cWelroNiaMsg.nInputData & 0xFFF ) {
									case 0x03 : {
										cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
										cDevice.cSensorsEntry.eType = WelroNiaDeviceType.ZeroPlus;
										break;
									}
									case 0x04 : {
										cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
										cDevice.cSensorsEntry.eType = WelroNiaDeviceType.MinilevelNT;
										break;
									}
									case 0x06 : {
										cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
										cDevice.cSensorsEntry.eType = WelroNiaDeviceType.ClinoPlus;
										break;
									}
									default : {
										cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
										cDevice.cSensorsEntry.eType = WelroNiaDeviceType.None;
										break;
									}
								}
							} else
								return;
						}
						break;
					}
					case WelroNiaMsgType.MiniTCFunk : {
						// With address 0, a reply that does not match leaves eType unchanged, but
						// the slot is still marked done below.
						if ( cDevice.cSensorsEntry.nRS485Address == 0 ) {
							if ( (cWelroNiaMsg.nInputData&0xFFFFFFF) == 0x7D0010 )
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.MiniTCFunk;
						} else {
							// Like the Levelmeter2000 branch, a reply from another address returns
							// before SetDone.
							if ( cWelroNiaMsg.nRS485Address == cDevice.cSensorsEntry.nRS485Address ) {
								switch ( cWelroNiaMsg.nInputData & 0xFFF ) {
									case 0x04 : {
										cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
										cDevice.cSensorsEntry.eType = WelroNiaDeviceType.MinilevelNT;
										break;
									}
									default : {
										cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
										cDevice.cSensorsEntry.eType = WelroNiaDeviceType.None;
										break;
									}
								}
							} else
								return;
						}
						break;
					}
					default : {
						// Every remaining port type, the bus and TC variants included, decodes the
						// device code from the low 12 bits. Each known code stores the firmware
						// from bits 16 to 27. Example: 0x01000020 gives code 0x020 = BlueMETER
						// with firmware 0x100 = 256.
						switch ( cWelroNiaMsg.nInputData & 0xFFF ) {
							case 0x03 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.ZeroPlus;
								break;
							}
							case 0x04 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.MinilevelNT;
								break;
							}
							case 0x06 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.ClinoPlus;
								break;
							}
							
							// -------------------------------------------------------------------------------------------------
							// New BWMS and SCPLUS Devices
							case 0x15 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Zeromatic21_AxisX;
								break;
							}
							case 0x16 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Zeromatic22_AxisX;
								break;
							}
							// -------------------------------------------------------------------------------------------------   
									// Cube for WyView.CUBE
							case(0x24): {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.Cube_AxisX;
								break;
							}
								
							// new BlueLEVEL, BlueCLINO and type is detectable, required for new Velocity Buffer Scaling 
							case 0x1D : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueCLINO; 
								break;
							}
							case 0x23 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.NivelSWISS_D;
								break;
							}
							case 0x1E : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueLEVEL;
								break;
							}
							case 0x1F : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueTC;
								break;
							}
							case 0x20 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMETER;
								break;
							}
							case 0x21 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueMETER_SIGMA;
								break;
							}
							case 0x22 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.calsariaCLINO_3D_AxisX;
								break;
							}
							case 0x25 : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.BlueLEVEL_2D_AxisX;
								break;
							}
							// -------------------------------------------------------------------------------------------------
							case 255 : { //SYSTEM::MAXDEVCNUM
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.MoreThanOne;
								break;
							}
							default : {
								cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
								cDevice.cSensorsEntry.eType = WelroNiaDeviceType.None;
								break;
							}
						}
						break;
					}
				}
				// Reached for every port type except the two early returns on an address mismatch,
				// so one accepted reply always finishes the slot, even when the code was unknown
				// and eType became None.
				SetDone(nPendingIndex, nDevicesIndex);
			}
		}
		/// <summary>
		/// Returns true when every device answered, or at once for an empty list. Returns false
		/// when nTotalExecTimeSpan runs out first, after closing the list. Replies are read only
		/// from the first device's port, so this relies on all listed devices sharing that port.
		/// </summary>
		public bool ReadDeviceCode(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
			long nStartDateTime;
			// Clearing the first device's queues drops stale messages before the round starts, so
			// an old reply cannot match a new message number.
			if ( aDevices.Count > 0 )
				aDevices[0].cPort.ClearQueues();
			else
				return true;
			// One row and one column per device, so slot [0, n] belongs to aDevices[n].
			OpenPendingList(1, aDevices.Count);
			nStartDateTime = WelroNiaTimer.DateTimeNow();
			// Each pass of this loop is one cycle: check the total timeout, send again to every
			// open slot, then poll for one cycle span.
			while ( !PendingListDone() ) {
				// The timeout is checked only at the start of a cycle, so the real run time can go
				// over nTotalExecTimeSpan by up to one cycle span.
				if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartDateTime) ) {
					ClosePendingList();
					return false;
				}
				for ( int n = 0; n < aDevices.Count; n++ )
					ReadDeviceCode_Command(0, n, aDevices, new ProcessResponse_(ReadDeviceCode_Response));
				// Example: with a 200 cycle span and a 1000 total span, open devices get about
				// five sends, one every 200 timer units.
				long nCycleDateTime = WelroNiaTimer.DateTimeNow();
				while ( !WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleDateTime) ) {
					// Returns as soon as the last open slot is completed by a reply, without
					// waiting for the cycle to finish.
					if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) )
						return true;
					// Padding is sent only when the cycle span differs from the total span.
					// Passing equal spans turns it off and gives a single send cycle.
					if ( nCycleExecTimeSpan != nTotalExecTimeSpan )
						SendPaddingCommands(aDevices[0]);
					Thread.Sleep(WelroNiaSampler.nSleepValue);
				}
			}
			// Reached when the list becomes done between polls.
			return true;
		}
		// -------------------------------------------------------------------------------------------------
		public void ReadEcho_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			if ( ToDo(nPendingIndex, nDevicesIndex) ) {
				// The command depends on the port type: Leveladaptor ports send opcode 1 with data
				// 3, Levelmeter2000 and MiniTCFunk ports send opcode 13, and every other port
				// sends opcode 1 with data 0.
				if ( cDevice.cPort.eMsgType == WelroNiaMsgType.Leveladaptor ) 
					SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex==0, 1, 3, 0, null);
				else if ( cDevice.cPort.eMsgType == WelroNiaMsgType.Levelmeter2000 || cDevice.cPort.eMsgType == WelroNiaMsgType.MiniTCFunk )
					SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex==0, 13, 0, 0, null);
				else
					SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex==0, 1, 0, 0, null);
			}
		}
		/// <summary>
		/// For the single and differential variants, only certain reply opcodes complete the slot.
		/// Any other opcode leaves it open, so the command is sent again next cycle until the right
		/// reply arrives or time runs out.
		/// </summary>
		public void ReadEcho_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
			if ( ToDo(nPendingIndex, nDevicesIndex) ) {
				WelroNiaDevice cDevice = (WelroNiaDevice)(cResponseData[nPendingIndex, nDevicesIndex]);
				// Opcode 0 is also accepted for both LevelMeterLight variants, and opcode 10 for
				// both BlueMeterLight variants.
				if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelMeterLight_Single ) {
					if ( cWelroNiaMsg.nOpcode == 1 || cWelroNiaMsg.nOpcode == 0 )
						SetDone(nPendingIndex, nDevicesIndex);
				} else if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelMeterLight_Differential ) {
					if ( cWelroNiaMsg.nOpcode == 2 || cWelroNiaMsg.nOpcode == 0 )
						SetDone(nPendingIndex, nDevicesIndex);
				} else if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMeterLight_Single ) {
					if ( cWelroNiaMsg.nOpcode == 11 || cWelroNiaMsg.nOpcode == 10 )
						SetDone(nPendingIndex, nDevicesIndex);
				} else if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMeterLight_Differential ) {
					if ( cWelroNiaMsg.nOpcode == 12 || cWelroNiaMsg.nOpcode == 10 )
						SetDone(nPendingIndex, nDevicesIndex);
				} else if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.Clino2000_Single ) {
					if ( cWelroNiaMsg.nOpcode == 1 )
						SetDone(nPendingIndex, nDevicesIndex);
				} else if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.Clino2000_Differential ) {
					if ( cWelroNiaMsg.nOpcode == 2 )
						SetDone(nPendingIndex, nDevicesIndex);
				} else if ( cDevice.cSensorsEntry.eType == WelroNiaDeviceType.ClinoPlus ) {
					// The firmware is refreshed from bits 16 to 27 before the key check, because
					// the key bit is only read from firmware above 207.
					cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
					if ( cDevice.cSensorsEntry.nFirmware > 207 ) {
						// Bit 15 of the data flags a key press. Example: 0x00D08006 has firmware
						// 0x0D0 = 208 and bit 0x8000 set, so the port records a key press with the
						// current time.
						if ( (cWelroNiaMsg.nInputData&0x8000) > 0 ) {
							cDevice.cPort.fKeyPressed = true;
							cDevice.cPort.nKeyDateTime = WelroNiaTimer.DateTimeNow();
						}
					}           
					SetDone(nPendingIndex, nDevicesIndex);
				} else {
					// Any other device type completes on its first matching reply, and its
					// firmware is updated from bits 16 to 27.
					cDevice.cSensorsEntry.nFirmware = (cWelroNiaMsg.nInputData >> 16) & 0xFFF;
					SetDone(nPendingIndex, nDevicesIndex);
				}
			}
		}
		/// <summary>
		/// Same loop as ReadDeviceCode: it returns false on total timeout and true once every
		/// device has given an accepted reply. It must run after the device types are known,
		/// because ReadEcho_Response chooses its acceptance rule from eType.
		/// </summary>
		public bool ReadEcho(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
			long nStartDateTime;
			if ( aDevices.Count > 0 )
				aDevices[0].cPort.ClearQueues();
			else
				return true;
			OpenPendingList(1, aDevices.Count);
			nStartDateTime = WelroNiaTimer.DateTimeNow();
			while ( !PendingListDone() ) {
				if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartDateTime) ) {
					ClosePendingList();
					return false;
				}
				for ( int n = 0; n < aDevices.Count; n++ )
					ReadEcho_Command(0, n, aDevices, new ProcessResponse_(ReadEcho_Response));
				long nCycleDateTime = WelroNiaTimer.DateTimeNow();
				while ( !WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleDateTime) ) {
					if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) )
						return true;
					if ( nCycleExecTimeSpan != nTotalExecTimeSpan )
						SendPaddingCommands(aDevices[0]);
					Thread.Sleep(WelroNiaSampler.nSleepValue);
				}
			}
			return true;
		}
		// -------------------------------------------------------------------------------------------------
		public void EnterPassThrough_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			if ( ToDo(nPendingIndex, nDevicesIndex) ) {
				// Only Levelmeter2000 ports get a command (opcode 1, data 4). Every other port is
				// marked done right away without sending anything.
				switch ( cDevice.cPort.eMsgType ) {
					case WelroNiaMsgType.Levelmeter2000 : {
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex==0, 1, 4, 0, null);
						break;
					}
					default : {
						// Because of this, a list with no Levelmeter2000 ports finishes on the
						// first pass, and EnterPassThrough returns true without any reply.
						SetDone(nPendingIndex, nDevicesIndex); 
						break;
					}
				}
			}
		}
		/// <summary>
		/// Any matched reply completes the slot, whatever its content.
		/// </summary>
		public void EnterPassThrough_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
			if ( ToDo(nPendingIndex, nDevicesIndex) )
				SetDone(nPendingIndex, nDevicesIndex);
		}
		/// <summary>
		/// Same driver pattern as ReadDeviceCode and ReadEcho: it clears the shared port's queues,
		/// opens one slot per device, resends to open slots every cycle and returns false only when
		/// the total time span expires.
		/// </summary>
		public bool EnterPassThrough(List<WelroNiaDevice> aDevices, long nCycleExecTimeSpan, long nTotalExecTimeSpan) {
			long nStartDateTime;
			if ( aDevices.Count > 0 )
				aDevices[0].cPort.ClearQueues();
			else
				return true;
			OpenPendingList(1, aDevices.Count);
			nStartDateTime = WelroNiaTimer.DateTimeNow();
			while ( !PendingListDone() ) {
				if ( WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStartDateTime) ) {
					ClosePendingList();
					return false;
				}
				for ( int n = 0; n < aDevices.Count; n++ )
					EnterPassThrough_Command(0, n, aDevices, new ProcessResponse_(EnterPassThrough_Response));
				long nCycleDateTime = WelroNiaTimer.DateTimeNow();
				while ( !WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleDateTime) ) {
					if ( ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort) )
						return true;
					if ( nCycleExecTimeSpan != nTotalExecTimeSpan )
						SendPaddingCommands(aDevices[0]);
					Thread.Sleep(WelroNiaSampler.nSleepValue);
				}
			}
			return true;
		}
		// -------------------------------------------------------------------------------------------------
		public void LeavePassThrough_Command(int nPendingIndex, int nDevicesIndex, List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc) {
			WelroNiaDevice cDevice = aDevices[nDevicesIndex];
			if ( ToDo(nPendingIndex, nDevicesIndex) ) {
				switch ( cDevice.cPort.eMsgType ) {
					case WelroNiaMsgType.Levelmeter2000 : {
						// Same pattern as EnterPassThrough_Command but with data 5;
						// non-Levelmeter2000 ports are again marked done without sending.
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc, null, nPendingIndex==0, 1, 5, 0, null);
						break;
					}
					default : {
						SetDone(nPendingIndex, nDevicesIndex); 
						break;
					}
				}
			}
		}
		/// <summary>
		/// Like EnterPassThrough_Response, it accepts any matched reply without checking its
		/// content.
		/// </summary>
		public void LeavePassThrough_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex) {
			if ( ToDo(nPendingIndex, nDevicesIndex) )
				SetDone(nPendingIndex, nDevicesIndex);
		}
	}
}
