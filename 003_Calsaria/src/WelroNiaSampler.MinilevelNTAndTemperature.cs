/*
 * Reads raw angle, temperature and temperature coefficient from sensor devices, and writes the
 * coefficient back. Each device type carries its value in one of two ways: as a single fixed-point
 * reply word, or as one byte per pending slot that a WelroNiaNumberBuilder joins into a
 * single-precision number. Every high-level call opens a pending list indexed by slot and device.
 * It then loops: it sends a _Command for each slot and polls the port for one cycle span while the
 * matching _Response fills the device and closes its slot. The loop ends when all slots are done,
 * or when an overall timeout closes the list and returns false. MinilevelNT has its own raw-angle
 * path and its own coefficient-write sequence.
 */
using System;
using System.Collections.Generic;

namespace Calsaria
{
	partial class WelroNiaSampler
	{
		// --- READ RAW ANGLE ---
		public void ReadRawAngle_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				// The device is taken from cResponseData at this slot rather than from a device
				// list, so the handler needs only the message and the two indexes.
				WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)(cResponseData[nPendingIndex, nDevicesIndex]);
				WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.NivelSWISS_D:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
					case WelroNiaDeviceType.BlueCLINO:
						// Shifting left by 4 and dividing by 2^28 scales the word by 1/2^24; if
						// nInputData is a 32-bit int the shift also drops the top nibble and moves
						// bit 27 into the sign bit. Example: 0x01000000 becomes 0x10000000, and
						// dividing by 268435456 gives 1.0.
						cWelroNiaDevice.nRawAngle = ((cWelroNiaMsg.nInputData << 4) / ((double)(1 << 28)));
						cWelroNiaDevice.fOperationCompleted = true;
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.ClinoPlus:
						// Each reply carries one byte, put at position nPendingIndex of the
						// device's builder. nRawAngle is overwritten with the partial result on
						// every byte and holds the final number only once SingleBuilt reports
						// true.
						cWelroNiaDevice.nRawAngle = cWelroNiaDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), false);
						cWelroNiaDevice.fOperationCompleted = cWelroNiaDevice.cNumberBuilder.SingleBuilt(false);
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					case WelroNiaDeviceType.MinilevelNT:
						// MinilevelNT replies are only stored here, one byte for each of slots 0
						// to 15; ReadRawAngle decodes the 16 bytes once every slot is done.
						cWelroNiaDevice.nRawAngleByteValue[nPendingIndex] = (byte)(cWelroNiaMsg.nInputData & 0xFF);
						cWelroNiaDevice.nRawAngleByteReceived[nPendingIndex] = true;
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					default:
						// A type not listed closes its slot without touching the device, so the
						// pending list can still finish.
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		/// <summary>
		/// Returns true when the raw angle was read and false on the overall timeout, which here is
		/// three times nTotalExecTimeSpan. An empty list returns true at once. The type of the
		/// first device decides which of the two paths runs.
		/// </summary>
		public bool ReadRawAngle(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			if (aDevices.Count <= 0)
			{
				return true;
			}
			else
			{
				aDevices[0].cPort.ClearQueues();
			}
			
			if (aDevices[0].cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
			{
				// The caller's spans are ignored on this path and replaced by four times the
				// port's own timings; the pending list below has 16 slots rather than the 4 used
				// elsewhere.
				nCycleExecTimeSpan = 4 * aDevices[0].cPort.FourMessagesRoundtripTime();
				nTotalExecTimeSpan = 4 * aDevices[0].cPort.CommandExecutionTime();

				// Only aDevices[0] is read on this path, through slots 0 to 15 of device index 0.
				OpenPendingList(16, aDevices.Count);

				aDevices[0].nRawAngle = 0;
				
				// New arrays for each call, so bytes from an earlier read cannot complete this
				// one; ReadRawAngle_Response fills them by slot index.
				aDevices[0].nRawAngleByteValue = new byte[16];
				aDevices[0].nRawAngleByteReceived = new bool[16];
				
				for (int i = 0; i < 16; i++)
				{
					aDevices[0].nRawAngleByteValue[i] = 0;
					aDevices[0].nRawAngleByteReceived[i] = false;
				}
				
				aDevices[0].fOperationCompleted = false;

				// Start of the overall timeout; each cycle below also keeps its own start.
				long nStart = WelroNiaTimer.DateTimeNow();

				// wait until all repeishes are received
				while (true) 
				{	
					// abort due to overall timeout
					if (WelroNiaTimer.DelayExpiredSince(3 * nTotalExecTimeSpan, nStart)) 
					{	
						ClosePendingList();
						return false;
					}
					
					// All 16 requests are issued again on every cycle until the list is done or
					// the overall timeout hits.
					for (int i = 0; i < 16; i++)
					{
						ReadRawAngle_Command(i, 0, aDevices, ReadRawAngle_Response);
					}
					
					long nThisCycleStart = WelroNiaTimer.DateTimeNow();
					
					while (true) 
					{
						// cycle complete, continue with next cycle
						if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nThisCycleStart)) 
						{
							break;
						}

						// Once all 16 slots are done, bytes 0-3, 4-7, 8-11 and 12-15 each form one
						// float, giving four readings of the angle.
						if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
						{
							// One local builder is reused for all four readings; each group writes
							// positions 0 to 3 again before GetSingle.
							WelroNiaNumberBuilder cNumberBuilder = new WelroNiaNumberBuilder();
							
							cNumberBuilder.PutByteToSingle(0, aDevices[0].nRawAngleByteValue[0 + 0], false);
							cNumberBuilder.PutByteToSingle(1, aDevices[0].nRawAngleByteValue[0 + 1], false);
							cNumberBuilder.PutByteToSingle(2, aDevices[0].nRawAngleByteValue[0 + 2], false);
							cNumberBuilder.PutByteToSingle(3, aDevices[0].nRawAngleByteValue[0 + 3], false);
							double nAngle1 = cNumberBuilder.GetSingle(false);

							cNumberBuilder.PutByteToSingle(0, aDevices[0].nRawAngleByteValue[4 + 0], false);
							cNumberBuilder.PutByteToSingle(1, aDevices[0].nRawAngleByteValue[4 + 1], false);
							cNumberBuilder.PutByteToSingle(2, aDevices[0].nRawAngleByteValue[4 + 2], false);
							cNumberBuilder.PutByteToSingle(3, aDevices[0].nRawAngleByteValue[4 + 3], false);
							double nAngle2 = cNumberBuilder.GetSingle(false);

							cNumberBuilder.PutByteToSingle(0, aDevices[0].nRawAngleByteValue[8 + 0], false);
							cNumberBuilder.PutByteToSingle(1, aDevices[0].nRawAngleByteValue[8 + 1], false);
							cNumberBuilder.PutByteToSingle(2, aDevices[0].nRawAngleByteValue[8 + 2], false);
							cNumberBuilder.PutByteToSingle(3, aDevices[0].nRawAngleByteValue[8 + 3], false);
							double nAngle3 = cNumberBuilder.GetSingle(false);

							cNumberBuilder.PutByteToSingle(0, aDevices[0].nRawAngleByteValue[12 + 0], false);
							cNumberBuilder.PutByteToSingle(1, aDevices[0].nRawAngleByteValue[12 + 1], false);
							cNumberBuilder.PutByteToSingle(2, aDevices[0].nRawAngleByteValue[12 + 2], false);
							cNumberBuilder.PutByteToSingle(3, aDevices[0].nRawAngleByteValue[12 + 3], false);
							double nAngle4 = cNumberBuilder.GetSingle(false);

							// The two readings closest to each other are averaged and the other
							// two are dropped, so one outlying reading does not move the result.
							// Example: readings 10, 12, 50, 11 give deltas 2, 40, 1, 38, 1, 39, so
							// pair 1-4 wins with delta 1 and the angle becomes 10.5.
							double nDelta12 = Math.Abs(nAngle1 - nAngle2);
							double nDelta13 = Math.Abs(nAngle1 - nAngle3);
							double nDelta14 = Math.Abs(nAngle1 - nAngle4);
							double nDelta23 = Math.Abs(nAngle2 - nAngle3);
							double nDelta24 = Math.Abs(nAngle2 - nAngle4);
							double nDelta34 = Math.Abs(nAngle3 - nAngle4);

							double nAverage12 = (nAngle1 + nAngle2) / 2;
							double nAverage13 = (nAngle1 + nAngle3) / 2;
							double nAverage14 = (nAngle1 + nAngle4) / 2;
							double nAverage23 = (nAngle2 + nAngle3) / 2;
							double nAverage24 = (nAngle2 + nAngle4) / 2;
							double nAverage34 = (nAngle3 + nAngle4) / 2;
							
							double nDeltaLowest = nDelta12;

							aDevices[0].nRawAngle = nAverage12;

							// The comparisons are strict, so on a tie the earlier pair in the
							// order 12, 13, 14, 23, 24, 34 is kept. In the example, pair 2-4 also
							// has delta 1 but does not replace pair 1-4.
							if (nDelta13 < nDeltaLowest)
							{
								nDeltaLowest = nDelta13;
								aDevices[0].nRawAngle = nAverage13;
							}

							if (nDelta14 < nDeltaLowest)
							{
								nDeltaLowest = nDelta14;
								aDevices[0].nRawAngle = nAverage14;
							}

							if (nDelta23 < nDeltaLowest)
							{
								nDeltaLowest = nDelta23;
								aDevices[0].nRawAngle = nAverage23;
							}

							if (nDelta24 < nDeltaLowest)
							{
								nDeltaLowest = nDelta24;
								aDevices[0].nRawAngle = nAverage24;
							}

							if (nDelta34 < nDeltaLowest)
							{
								nDeltaLowest = nDelta34;
								aDevices[0].nRawAngle = nAverage34;
							}

							aDevices[0].fOperationCompleted = true;
							ClosePendingList();
							return true;
						}
						
						// Padding commands go out between polls only when the cycle span differs
						// from the total span.
						if (nCycleExecTimeSpan != nTotalExecTimeSpan)
						{
							SendPaddingCommands(aDevices[0]);
						}

						// nSleepValue sets the interval between polls inside a cycle.
						System.Threading.Thread.Sleep(nSleepValue);
					}
				}
			}
			else
			{
				// Four slots per device. Each device gets a fresh builder so that bytes from an
				// earlier read are not mixed into this one.
				OpenPendingList(4, aDevices.Count);

				for (int i = 0; i < aDevices.Count; i++)
				{
					aDevices[i].nRawAngle = 0;
					aDevices[i].cNumberBuilder = new WelroNiaNumberBuilder();
					aDevices[i].fOperationCompleted = false;
				}

				long nStart = WelroNiaTimer.DateTimeNow();

				// wait until all repeishes are received
				while (true) 
				{
					// everything received, return
					if (PendingListDone()) 
					{
						// A finished pending list is not enough on its own. A builder-type device
						// can have all its slots done while SingleBuilt is still false, so
						// completion is checked device by device.
						bool all = true;

						for (int i = 0; i < aDevices.Count; i++)
						{
							all = all && aDevices[i].fOperationCompleted;
						}

						if (all)
						{
							return true;
						}
					}

					// abort due to overall timeout
					if (WelroNiaTimer.DelayExpiredSince(3 * nTotalExecTimeSpan, nStart)) 
					{	
						ClosePendingList();
						return false;
					}

					for (int i = 0; i < aDevices.Count; i++)
					{
						// A device whose value is still incomplete has all four slots re-armed
						// with SetToDo and requested again, even slots already done; complete
						// devices are left alone.
						if (false == aDevices[i].fOperationCompleted)
						{
							// hack to support slow sensors
							for (int j = 0; j < 4; j++)
							{
								if (Done(j, i))
								{
									SetToDo(j, i);
								}

								ReadRawAngle_Command(j, i, aDevices, ReadRawAngle_Response);
							}
						}
					}
				
					// this cycle's start
					long nThisCycleStart = WelroNiaTimer.DateTimeNow();
					
					while (true) 
					{
						// cycle complete, continue with next cycle
						if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nThisCycleStart)) 
						{
							break;
						}

						if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
						{
							bool all = true;

							for (int i = 0; i < aDevices.Count; i++)
							{
								all = all && aDevices[i].fOperationCompleted;
							}

							if (all)
							{
								return true;
							}
						}
						
						if (nCycleExecTimeSpan != nTotalExecTimeSpan)
						{
							SendPaddingCommands(aDevices[0]);
						}

						System.Threading.Thread.Sleep(nSleepValue);
					}
				}
			}
		}

		/// <summary>
		/// Sends the temperature request for one slot, but only while that slot is still to do.
		/// Fixed-point types send one request from slot 0 and close slots 1 to 3 at once. Byte-wise
		/// types request byte nPendingIndex by putting 6 + nPendingIndex, or 163 + nPendingIndex
		/// for MinilevelNT, in bits 8 and up; for example, MinilevelNT slot 2 gives 165 &lt;&lt; 8.
		/// </summary>
		public void ReadTemperature_Command(int nPendingIndex, int nDevicesIndex,
			List<WelroNiaDevice> aDevices, WelroNiaSampler.ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
			WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.NivelSWISS_D:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
					case WelroNiaDeviceType.BlueCLINO:
						if (nPendingIndex == 0)
						{
							SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
								null, (0 == nPendingIndex), 1 + 12, (6 << 28) | (0 << 8) | 0,
								0, null);
						}
						else
						{
							SetDone(nPendingIndex, nDevicesIndex);
						}
						break;
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.ClinoPlus:
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
							null, (0 == nPendingIndex), 1 + 1, (6 + nPendingIndex) << 8, 0,
							null);
						break;
					case WelroNiaDeviceType.MinilevelNT:
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
							null, (0 == nPendingIndex), 1 + 1, (163 + nPendingIndex) << 8, 0,
							null);
						break;
					default:
						// An unlisted type is marked complete at once, so it never blocks the
						// all-devices check in ReadTemperature, and its nTemperature stays 0.
						cWelroNiaDevice.fOperationCompleted = true;
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public void ReadTemperature_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)(cResponseData[nPendingIndex, nDevicesIndex]);
				WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.NivelSWISS_D:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
					case WelroNiaDeviceType.BlueCLINO:
						// Same shift by 4 as the raw angle, but divided by 16000; for example,
						// nInputData 20000 gives 320000 / 16000 = 20.0.
						cWelroNiaDevice.nTemperature = ((cWelroNiaMsg.nInputData << 4) / 16000.0);
						cWelroNiaDevice.fOperationCompleted = true;
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.ClinoPlus:
						cWelroNiaDevice.nTemperature = cWelroNiaDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), false);
						cWelroNiaDevice.fOperationCompleted = cWelroNiaDevice.cNumberBuilder.SingleBuilt(false);
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					case WelroNiaDeviceType.MinilevelNT:
						// MinilevelNT adds 20 to the assembled value, so an assembled 1.5 reads as
						// 21.5. Both builder calls pass true here, where the other byte-wise types
						// pass false.
						cWelroNiaDevice.nTemperature = 20 + cWelroNiaDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), true);
						cWelroNiaDevice.fOperationCompleted = cWelroNiaDevice.cNumberBuilder.SingleBuilt(true);
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		/// <summary>
		/// Same send, poll and re-arm loop as the four-slot raw angle path, but the overall timeout
		/// is nTotalExecTimeSpan itself rather than three times it.
		/// </summary>
		public bool ReadTemperature(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			if (aDevices.Count <= 0)
			{
				return true;
			}
			else
			{
				aDevices[0].cPort.ClearQueues();
			}

			OpenPendingList(4, aDevices.Count);
			
			for (int i = 0; i < aDevices.Count; i++)
			{
				// Values are zeroed before sending, so a device that never got a reply keeps 0
				// after a timeout.
				aDevices[i].nTemperature = 0;
				aDevices[i].cNumberBuilder = new WelroNiaNumberBuilder();
				aDevices[i].fOperationCompleted = false;
			}

			long nStart = WelroNiaTimer.DateTimeNow();

			// wait until all repeishes are received
			while (true) 
			{
				// everything received, return
				if (PendingListDone()) 
				{
					bool all = true;

					for (int i = 0; i < aDevices.Count; i++)
					{
						all = all && aDevices[i].fOperationCompleted;
					}

					if (all)
					{
						return true;
					}
				}

				// abort due to overall timeout
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStart)) 
				{	
					ClosePendingList();
					return false;
				}

				for (int i = 0; i < aDevices.Count; i++)
				{
					if (false == aDevices[i].fOperationCompleted)
					{
						// hack to support slow sensors
						
						for (int j = 0; j < 4; j++)
						{
							if (Done(j, i))
							{
								SetToDo(j, i);
							}

							ReadTemperature_Command(j, i, aDevices, ReadTemperature_Response);
						}
					}
				}
				
				// this cycle's start
				long nThisCycleStart = WelroNiaTimer.DateTimeNow();
				
				while (true) 
				{
					// cycle complete, continue with next cycle
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nThisCycleStart)) 
					{
						break;
					}

					if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
					{
						bool all = true;

						for (int i = 0; i < aDevices.Count; i++)
						{
							all = all && aDevices[i].fOperationCompleted;
						}

						if (all)
						{
							return true;
						}
					}
						
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}

					System.Threading.Thread.Sleep(nSleepValue);
				}
			}
		}

		/// <summary>
		/// Coefficient requests exist only for the listed types. NivelSWISS_D, BlueCLINO and the
		/// builder types other than MinilevelNT fall to default, which closes the slot without
		/// marking the device complete.
		/// </summary>
		public void ReadTemperatureCoefficient_Command(int nPendingIndex, int nDevicesIndex,
			List<WelroNiaDevice> aDevices, WelroNiaSampler.ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
			WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
						if (nPendingIndex == 0)
						{
							SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
								null, (0 == nPendingIndex), 1 + 12, (5 << 28),
								0, null);
						}
						else
						{
							SetDone(nPendingIndex, nDevicesIndex);
						}
						break;
					case WelroNiaDeviceType.MinilevelNT:
						// Four bytes are requested, with 83 + slot in bits 8 and up; these are the
						// same values the write side uses.
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
							null, (0 == nPendingIndex), 1 + 1, (83 + nPendingIndex) << 8, 0,
							null);
						break;
					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public void ReadTemperatureCoefficient_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)(cResponseData[nPendingIndex, nDevicesIndex]);
				WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
						// Same 2^28 scaling as the raw angle. For example, 0x00800000 shifts to
						// 0x08000000 and gives 0.5.
						cWelroNiaDevice.nTemperatureCoefficient = ((cWelroNiaMsg.nInputData << 4) / ((double)(1 << 28)));
						cWelroNiaDevice.fOperationCompleted = true;
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					case WelroNiaDeviceType.MinilevelNT:
						cWelroNiaDevice.nTemperatureCoefficient = cWelroNiaDevice.cNumberBuilder.PutByteToSingle(nPendingIndex, (byte)(cWelroNiaMsg.nInputData & 0xFF), false);
						cWelroNiaDevice.fOperationCompleted = cWelroNiaDevice.cNumberBuilder.SingleBuilt(false);
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		/// <summary>
		/// Works on exactly one device; any other count, including zero, returns true without
		/// reading anything. Success here only means the pending list finished, so callers read
		/// fOperationCompleted to learn whether a value was built.
		/// </summary>
		public bool ReadTemperatureCoefficient(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			if (aDevices.Count == 1)
			{
				aDevices[0].cPort.ClearQueues();
			}
			else
			{
				return true;
			}

			OpenPendingList(4, aDevices.Count);
			
			// The coefficient is zeroed and a new builder is made so the read-back starts clean;
			// WriteTemperatureCoefficient compares this value with the one it wrote.
			aDevices[0].nTemperatureCoefficient = 0;
			aDevices[0].cNumberBuilder = new WelroNiaNumberBuilder();
			aDevices[0].fOperationCompleted = false;
			
			long nStart = WelroNiaTimer.DateTimeNow();

			// wait until all repeishes are received
			while (true) 
			{
				// everything received, return
				if (PendingListDone()) 
				{
					return true;
				}

				// abort due to overall timeout
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStart)) 
				{	
					ClosePendingList();
					return false;
				}
				
				// All four slots are offered on each cycle; ReadTemperatureCoefficient_Command
				// sends only those still to do.
				for (int j = 0; j < 4; j++)
				{
					ReadTemperatureCoefficient_Command(j, 0, aDevices, ReadTemperatureCoefficient_Response);
				}
				
				// this cycle's start
				long nThisCycleStart = WelroNiaTimer.DateTimeNow();
				
				while (true) 
				{
					// cycle complete, continue with next cycle
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nThisCycleStart)) 
					{
						break;
					}

					// Here a finished pending list alone means success; fOperationCompleted is not
					// checked.
					if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
					{
						return true;
					}
						
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}

					System.Threading.Thread.Sleep(nSleepValue);
				}
			}
		}

		// --- WRITE Minilevel NT ---
		public bool WriteMinilevelNT_Command(List<WelroNiaDevice> aDevices, int nCommand,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// The command code is written as the data byte at address 200 through WriteEepromByte,
			// and the (byte) cast keeps only the low 8 bits, so 300 becomes 44. The cycle and
			// total spans passed in are not used; each attempt uses the port's own timings
			// instead.
			aDevices[0].nReadWriteEeprom_EepromAddress = 200;
			aDevices[0].nReadWriteEeprom_EepromData = (byte)nCommand;

			int nIter = 0;
			bool fSuccess = true;

			// Up to 10 attempts, each on a new sampler built with cWelroNia. nIter reaches 10 only
			// when every attempt failed, which makes the result false.
			for (; nIter < 10; nIter++)
			{
				WelroNiaSampler cSampler = new WelroNiaSampler(cWelroNia);

				if (cSampler.WriteEepromByte(aDevices,
					aDevices[0].cPort.FourMessagesRoundtripTime(), aDevices[0].cPort.CommandExecutionTime()))
				{
					break;
				}
			}

			if (nIter == 10)
			{
				fSuccess = false;
			}

			return fSuccess;
		}

		public bool WriteMinilevelNT_CommandWriteCommonEEPROM(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// Command code 8; the wrappers below send 16, 2, 4 and 38 through the same path.
			return WriteMinilevelNT_Command(aDevices, 8,
				nCycleExecTimeSpan, nTotalExecTimeSpan);
		}

		public bool WriteMinilevelNT_CommandWriteRangeEEPROM(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			return WriteMinilevelNT_Command(aDevices, 16,
				nCycleExecTimeSpan, nTotalExecTimeSpan);
		}

		public bool WriteMinilevelNT_CommandReadCommonEEPROM(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			return WriteMinilevelNT_Command(aDevices, 2,
				nCycleExecTimeSpan, nTotalExecTimeSpan);
		}

		public bool WriteMinilevelNT_CommandReadRangeEEPROM(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			return WriteMinilevelNT_Command(aDevices, 4,
				nCycleExecTimeSpan, nTotalExecTimeSpan);
		}

		public bool WriteMinilevelNT_CommandRestart(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			return WriteMinilevelNT_Command(aDevices, 38,
				nCycleExecTimeSpan, nTotalExecTimeSpan);
		}

		public bool WriteMinilevelNT_Range(List<WelroNiaDevice> aDevices, int nRange,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// The range goes to address 14 and only its low bit is kept, so 0 and 2 write 0 while
			// 1 and 3 write 1.
			aDevices[0].nReadWriteEeprom_EepromAddress = 14;
			aDevices[0].nReadWriteEeprom_EepromData = (byte)(nRange & 0x01);

			int nIter = 0;
			bool fSuccess = true;

			for (; nIter < 10; nIter++)
			{
				WelroNiaSampler cSampler = new WelroNiaSampler(cWelroNia);

				if (cSampler.WriteEepromByte(aDevices,
					aDevices[0].cPort.FourMessagesRoundtripTime(), aDevices[0].cPort.CommandExecutionTime()))
				{
					break;
				}
			}

			if (nIter == 10)
			{
				fSuccess = false;
			}

			return fSuccess;
		}

		public bool ReadMinilevelNT_Range(List<WelroNiaDevice> aDevices, int[] lpRange,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			aDevices[0].nReadWriteEeprom_EepromAddress = 14;

			int nIter = 0;
			bool fSuccess = true;
			// lpRange[0] is cleared first, so after ten failed reads it holds 0 alongside a false
			// result. lpRange needs at least one element.
			lpRange[0] = 0;

			for (; nIter < 10; nIter++)
			{
				WelroNiaSampler cSampler = new WelroNiaSampler(cWelroNia);

				if (cSampler.ReadEepromByte(aDevices,
					aDevices[0].cPort.FourMessagesRoundtripTime(), aDevices[0].cPort.CommandExecutionTime()))
				{
					// After a successful read, the byte is taken from nReadWriteEeprom_EepromData.
					lpRange[0] = aDevices[0].nReadWriteEeprom_EepromData;
					break;
				}
			}

			if (nIter == 10)
			{
				fSuccess = false;
			}

			return fSuccess;
		}

		public void MinilevelNT_Delay()
		{
			long nStart = WelroNiaTimer.DateTimeNow();

			// This busy-waits for 20*1000*1000 WelroNiaTimer units without sleeping, so the thread
			// holds a CPU for the whole delay.
			while (false == WelroNiaTimer.DelayExpiredSince(20 * 1000 * 1000, nStart))
			{ 
			}
		}

		// --- WRITE TEMPERATURE COEFFICIENT ---
		public void WriteTemperatureCoefficient_Command(int nPendingIndex, int nDevicesIndex,
			List<WelroNiaDevice> aDevices, WelroNiaSampler.ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice cWelroNiaDevice = aDevices[nDevicesIndex];
			WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
						if (nPendingIndex == 0)
						{
							// The coefficient is scaled by 2^24, masked to 28 bits and tagged with
							// 12 in the top nibble; & binds tighter than |. Example: 0.5 gives
							// 0x00800000 | 0xC0000000, and the read side turns 0x00800000 back
							// into 0.5.
							SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
								null, (0 == nPendingIndex), 1 + 12,
								(int)(cWelroNiaDevice.nTemperatureCoefficient * (1 << 24)) & 0x0FFFFFFF | (12 << 28),
								0, null);
						}
						else
						{
							SetDone(nPendingIndex, nDevicesIndex);
						}
						break;
					case WelroNiaDeviceType.MinilevelNT:
						// Each slot sends one byte of the coefficient, taken from the builder that
						// WriteTemperatureCoefficient_ made from nTemperatureCoefficient, with 83
						// + slot in bits 8 and up. For example, slot 1 sends 84 << 8 ORed with
						// byte 1.
						SendCommand(nPendingIndex, nDevicesIndex, aDevices, pResponseProc,
							null, (0 == nPendingIndex), 12, (83 + nPendingIndex) << 8 | cWelroNiaDevice.cNumberBuilder.GetByte(nPendingIndex),
							0, null);
						break;
					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		/// <summary>
		/// The write reply carries nothing that is used: every type just closes its slot, and
		/// fOperationCompleted is left unchanged.
		/// </summary>
		public void WriteTemperatureCoefficient_Response(WelroNiaMsg cWelroNiaMsg, int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice cWelroNiaDevice = (WelroNiaDevice)(cResponseData[nPendingIndex, nDevicesIndex]);
				WelroNiaDeviceType eWelroNiaDeviceType = cWelroNiaDevice.cSensorsEntry.eType;

				switch (eWelroNiaDeviceType)
				{
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					case WelroNiaDeviceType.BlueLEVEL:
					case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					case WelroNiaDeviceType.MinilevelNT:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		/// <summary>
		/// Runs only for exactly one device; any other count returns true at once. Otherwise
		/// returns true as soon as all four slots are done, and false on the overall timeout.
		/// </summary>
		public bool WriteTemperatureCoefficient_(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			if (aDevices.Count == 1)
			{
				aDevices[0].cPort.ClearQueues();
			}
			else
			{
				return true;
			}

			OpenPendingList(4, aDevices.Count);
			
			long nStart = WelroNiaTimer.DateTimeNow();

			// wait until all repeishes are received
			while (true) 
			{
				// everything received, return
				if (PendingListDone()) 
				{
					return true;
				}

				// abort due to overall timeout
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nStart)) 
				{	
					ClosePendingList();
					return false;
				}
				
				// The builder is rebuilt from the current coefficient on every cycle, before the
				// four byte commands are issued.
				aDevices[0].cNumberBuilder = new WelroNiaNumberBuilder(aDevices[0].nTemperatureCoefficient);

				for (int j = 0; j < 4; j++)
				{
					WriteTemperatureCoefficient_Command(j, 0, aDevices, WriteTemperatureCoefficient_Response);
				}
				
				// this cycle's start
				long nThisCycleStart = WelroNiaTimer.DateTimeNow();
				
				while (true) 
				{
					// cycle complete, continue with next cycle
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nThisCycleStart)) 
					{
						break;
					}

					if (ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))
					{
						return true;
					}
						
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}

					System.Threading.Thread.Sleep(nSleepValue);
				}
			}
		}

		/// <summary>
		/// Writes and verifies the coefficient up to five times and stops at the first read-back
		/// within 5e-7 of the requested value. It returns true for every device count and every
		/// outcome; the result shows only in aDevices[0].fOperationCompleted.
		/// </summary>
		public bool WriteTemperatureCoefficient(List<WelroNiaDevice> aDevices,
			long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			if (aDevices.Count != 1)
			{
				return true;
			}

			double nTemperatureCoefficientOriginal = aDevices[0].nTemperatureCoefficient;

			for (int i = 0; i < 5; i++)
			{
				// Restored before each attempt because ReadTemperatureCoefficient overwrites
				// nTemperatureCoefficient with the read-back. After five failed attempts the field
				// holds the last read-back value.
				aDevices[0].nTemperatureCoefficient = nTemperatureCoefficientOriginal;

				// MinilevelNT writes the coefficient twice, once with range 0 and once with range
				// 1. Each pass sets the range, sends command 8 and then 38, writes the coefficient
				// and sends 16, with a MinilevelNT_Delay between steps. The boolean results of
				// these steps are not used.
				if (aDevices[0].cSensorsEntry.eType == WelroNiaDeviceType.MinilevelNT)
				{
					// write range = 0
					WriteMinilevelNT_Range(aDevices, 0, nCycleExecTimeSpan, nTotalExecTimeSpan);

					// Each MinilevelNT_Delay busy-waits, so one attempt on this path holds the
					// thread through eight delays.
					MinilevelNT_Delay();

					// write common eeprom
					WriteMinilevelNT_CommandWriteCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();
					
					// restart
					WriteMinilevelNT_CommandRestart(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();

					// write TempCoef for iter = 0, range = 0
					WriteTemperatureCoefficient_(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					// update range eeprom and temp coef eeprom iter 0, range 0
					WriteMinilevelNT_CommandWriteRangeEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();

					// write range = 1
					WriteMinilevelNT_Range(aDevices, 1, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();

					// write common eeprom
					WriteMinilevelNT_CommandWriteCommonEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();
					
					// restart
					WriteMinilevelNT_CommandRestart(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();

					// write TempCoef for iter = 0, range = 1
					WriteTemperatureCoefficient_(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					// update range eeprom and temp coef eeprom iter 0, range 1
					WriteMinilevelNT_CommandWriteRangeEEPROM(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					MinilevelNT_Delay();

					// verify
					ReadTemperatureCoefficient(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
				}
				else
				{
					// if not Minilevel NT
					WriteTemperatureCoefficient_(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);

					// if not Minilevel NT
					ReadTemperatureCoefficient(aDevices, nCycleExecTimeSpan, nTotalExecTimeSpan);
				}

				// Success needs a completed read-back within 5e-7 of the original. Writing 0.5 and
				// reading back 0.5000004 passes, while 0.500001 fails and clears
				// fOperationCompleted.
				bool fSuccess = aDevices[0].fOperationCompleted;

				if (fSuccess)
				{
					double nDelta = aDevices[0].nTemperatureCoefficient - nTemperatureCoefficientOriginal;

					if (nDelta < 0)
					{
						nDelta = -nDelta;
					}

					if (nDelta > 5e-7)
					{
						fSuccess = false;
						aDevices[0].fOperationCompleted = false;
					}
				}

				if (fSuccess)
				{
					break;
				}
			}

			return true;
		}
	}
}
