using System.Collections.Generic;

namespace Calsaria {
	internal partial class WelroNiaSampler {
		// Delegate for method:
		//		protected void ProcessResponse(WelroNiaMsg msg, int nPendingListIndex, int nDevicesIndex);
		public delegate void ProcessResponse_(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex);

		/// <summary>
		/// Only the six listed types get a command. Zeromatic21_AxisX and every other type are
		/// passed over without reserving a pending slot.
		/// </summary>
		public void Enqueue_ReadRawCalibTemperature_Command(
							List<WelroNiaDevice> aDevices) {
			for (int nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++) {
				WelroNiaDevice welroNiaDevice = aDevices[nDevicesIndex];

				// Decide whether this device type uses the 4 Byte instruction read raw/calibration temperature in Factory language
				// or the 1 Byte instruction read filtered temperature in Field language
				switch (welroNiaDevice.cSensorsEntry.eType) {
				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:
				case WelroNiaDeviceType.Cube_AxisZ:
				case WelroNiaDeviceType.ClinoPlus:

					// The slot is reserved per device index just before sending, so a device that
					// sends nothing never takes a slot.
					int nPendingIndex = NextFreePendingIndex(nDevicesIndex);
					SendCommand(nPendingIndex,
							nDevicesIndex,
							aDevices,
							Dequeue_ReadRawCalibTemperature_Response,
							null,
							false,
							8,
							0x00000000,
							0x00000000,
							null);
					break;
				case WelroNiaDeviceType.Zeromatic21_AxisX:
					break;
				}
				
			}
		}

		/// <summary>
		/// Turns a temperature reply into a WelroNiaValue in degrees Celsius; only opcode 1 produces a
		/// value, any other reply just releases the pending slot.
		/// </summary>
		public void Dequeue_ReadTemperature_Response(WelroNiaMsg cWelroNiaMsg,
							int nPendingIndex,
							int nDevicesIndex) {

			// SetDone at the end runs for every opcode and every type, including types with no
			// case below, so each reply handled here reaches it.
			ToDo(nPendingIndex, nDevicesIndex);

			WelroNiaValue cWelroNiaValue = null;
			// The device comes from cResponseData at this pending/device pair. Its sensor type
			// selects the decoding, and types without a case leave cWelroNiaValue null.
			WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
			switch (cWelroNiaDevice.cSensorsEntry.eType) {
			case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
			case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
			case WelroNiaDeviceType.BlueLEVEL:
			case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
			case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
			case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
			case WelroNiaDeviceType.BlueCLINO:
				if (cWelroNiaMsg.nOpcode == 1) {
					cWelroNiaValue = new WelroNiaValue();
					cWelroNiaValue.nDeviceIndex = cWelroNiaDevice.nDeviceIndex;
					cWelroNiaValue.nStatus = 0;
					// The top four bits give a sequence number, and the shift by four multiplies
					// the value by 16. Example: nInputData 0x00001F40 (8000) gives sequence 0 and
					// 8000 * 16 / 16000 = 8.0.
					cWelroNiaValue.nSeqNr = (cWelroNiaMsg.nInputData >> 28) & 0xF;
					cWelroNiaValue.nValue = ((double)(cWelroNiaMsg.nInputData << 4) / 16000);
					// Both time fields get the same instant, taken after decoding. This is the
					// same for every type.
					cWelroNiaValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
					cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1;
				}
				break;
			case WelroNiaDeviceType.ZeroPlus:
			case WelroNiaDeviceType.Cube_AxisX:
			case WelroNiaDeviceType.MinilevelNT:
			case WelroNiaDeviceType.Cube_AxisY:
			case WelroNiaDeviceType.Cube_AxisZ:
			case WelroNiaDeviceType.ClinoPlus:

				if (cWelroNiaMsg.nOpcode == 1) {
					cWelroNiaValue = new WelroNiaValue();
					cWelroNiaValue.nDeviceIndex = cWelroNiaDevice.nDeviceIndex;
					cWelroNiaValue.nStatus = 0;
					// No sequence number is decoded for these types, so -1 is stored.
					cWelroNiaValue.nSeqNr = -1;
					
					// calculation of degrees celsius is done in one of two ways, depending on type of
					// instrument and data being read (some instruments have fixed reference temperature
					// and some can be recalibrated by the end user, in which case raw and calibrated
					// data is available for calculation.
					if (cWelroNiaDevice.nRefTemp20 > 32000) {
						cWelroNiaValue.nValue = ((cWelroNiaMsg.nInputData & 0xFFFF) -
						                                     cWelroNiaDevice.nRefTemp20) / 273 +
						                                              cWelroNiaDevice.nRefCelsius20;
					} else {
						cWelroNiaValue.nValue = ((cWelroNiaMsg.nInputData & 0xFFFF) -
						                                     cWelroNiaDevice.nRefTemp20) / 379 +
						                                              cWelroNiaDevice.nRefCelsius20;
					}

					if (cWelroNiaValue.nValue > 40 || cWelroNiaValue.nValue < 10) {
						int diag1;
						diag1 = nPendingMsgNr[nPendingIndex, nDevicesIndex];
						long diag2;
						diag2 = nTailDateTime[nPendingIndex, nDevicesIndex];
					}
					
					cWelroNiaValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
					cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1;
				}
				break;
			case WelroNiaDeviceType.NivelSWISS_D:
				if (cWelroNiaMsg.nOpcode == 1) {
					cWelroNiaValue = new WelroNiaValue();
					cWelroNiaValue.nDeviceIndex = cWelroNiaDevice.nDeviceIndex;
					cWelroNiaValue.nStatus = 0;
					cWelroNiaValue.nSeqNr = -1;
					// Decoded like the BlueLEVEL group, but the top four bits are not read as a
					// sequence number.
					cWelroNiaValue.nValue = ((double)(cWelroNiaMsg.nInputData << 4) /
					                                16000);
					cWelroNiaValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
					cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1;
				}
				break;
			case WelroNiaDeviceType.Zeromatic21_AxisX:
			case WelroNiaDeviceType.Zeromatic21_AxisY:
			case WelroNiaDeviceType.Zeromatic22_AxisX:
			case WelroNiaDeviceType.Zeromatic22_AxisY:
				if (cWelroNiaMsg.nOpcode == 1) {
					cWelroNiaValue = new WelroNiaValue();
					cWelroNiaValue.nDeviceIndex = cWelroNiaDevice.nDeviceIndex;
					cWelroNiaValue.nStatus = 0;
					cWelroNiaValue.nSeqNr = -1;
					//
					// ! Hard coding !!!!!!!!!!!!!!!!!!!!!!!!!!!!
					//
					// 1600*microseconds to inclination converter  --- instead
					// of 2000/320000,
					// local specialty by alpha firmware !!!!!!!!!!!!!!!!!!
					// ZM21f03a has a 16MHz alpha5 controller !!
					//
					cWelroNiaValue.nValue = ((double)(cWelroNiaMsg.nInputData << 4) /
					                                1600);
					cWelroNiaValue.nDateTime1 = WelroNiaTimer.DateTimeNow();
					cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1;
				}
				break;
			}

			// When a callback is stored for this slot, the value goes only to it, after the serial
			// number and port name are filled in. Otherwise the value goes to the device's sampled
			// temperatures with the slot's nTailDateTime, and the name fields stay unset.
			if (cWelroNiaValue != null) {
				if (pValueCompleted[nPendingIndex, nDevicesIndex] != null) {
					cWelroNiaValue.cDeviceName =
							cWelroNiaDevice.cSensorsEntry.cSerialNr;
					cWelroNiaValue.cPortName = cWelroNiaDevice.cPort.cName;
					pValueCompleted[nPendingIndex, nDevicesIndex](cWelroNiaValue);
				} else {
					cWelroNiaDevice.cSampledTemperatures.ProcessValue(
							nTailDateTime[nPendingIndex, nDevicesIndex],
							cWelroNiaDevice,
							cWelroNiaValue);
				}
			}

			SetDone(nPendingIndex,
					nDevicesIndex);
		}

		/// <summary>
		/// Devices on Levelmeter2000 ports, and types without a case, send nothing and reserve no
		/// slot. Every command sent here routes its reply to Dequeue_ReadTemperature_Response.
		/// pValueCompleted is passed along with each command and may be null.
		/// </summary>
		public void Enqueue_ReadTemperature_Command(List<WelroNiaDevice> aDevices,
							ValueCompleted pValueCompleted) {
			for (int nDevicesIndex = 0;
						nDevicesIndex < aDevices.Count;
						nDevicesIndex++) {
				WelroNiaDevice welroNiaDevice = aDevices[nDevicesIndex];

				if (welroNiaDevice.cPort.eMsgType == WelroNiaMsgType.Levelmeter2000) {
					// Not handled here !!!!
				} else {

					// Decide whether this device type uses the 4 Byte instruction read raw/calibration temperature in Factory language
					// or the 1 Byte instruction read filtered temperature in Field language
					int nPendingIndex;
					// NivelSWISS_D is queued with the BlueLEVEL group, although its reply is
					// decoded separately. The Zeromatic X and Y axes use SendCommandWithSubAddress
					// and differ only in the first number after false, 13 or 14.
					switch (welroNiaDevice.cSensorsEntry.eType) {
					case WelroNiaDeviceType.NivelSWISS_D:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
					case WelroNiaDeviceType.BlueCLINO:
						nPendingIndex = NextFreePendingIndex(nDevicesIndex);
						SendCommand(nPendingIndex,
								nDevicesIndex,
								aDevices,
								Dequeue_ReadTemperature_Response,
								pValueCompleted,
								false,
								13,
								0x60000000,
								0x00000000,
								null);
						break;
					// These six types use the same command arguments as in
					// Enqueue_ReadRawCalibTemperature_Command, but with this handler and the
					// caller's callback.
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.MinilevelNT:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.ClinoPlus:
						nPendingIndex = NextFreePendingIndex(nDevicesIndex);
						SendCommand(nPendingIndex,
								nDevicesIndex,
								aDevices,
								Dequeue_ReadTemperature_Response,
								pValueCompleted,
								false,
								8,
								0x00000000,
								0x00000000,
								null);
						break;
					// Zeromatic21_AxisX gets a command here, although the raw-calibration enqueue
					// passes it over.
					case WelroNiaDeviceType.Zeromatic21_AxisX:
					case WelroNiaDeviceType.Zeromatic22_AxisX:
						nPendingIndex = NextFreePendingIndex(nDevicesIndex);
						SendCommandWithSubAddress(nPendingIndex,
								nDevicesIndex,
								aDevices,
								Dequeue_ReadTemperature_Response,
								pValueCompleted,
								false,
								13,
								13,
								0,
								0x00000000,
								null);
						break;
					case WelroNiaDeviceType.Zeromatic21_AxisY:
					case WelroNiaDeviceType.Zeromatic22_AxisY:
						nPendingIndex = NextFreePendingIndex(nDevicesIndex);
						SendCommandWithSubAddress(nPendingIndex,
								nDevicesIndex,
								aDevices,
								Dequeue_ReadTemperature_Response,
								pValueCompleted,
								false,
								14,
								13,
								0,
								0x00000000,
								null);
						break;
					}
				}
			}
		}
	}
}
