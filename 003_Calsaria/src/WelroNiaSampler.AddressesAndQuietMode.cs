namespace Calsaria
{
	internal partial class WelroNiaSampler
	{
		//Read Serial Nr And RS485 Address

		public
		bool
		ReadSerialNrAndRS485Address	(System.Collections.Generic.List<WelroNiaDevice> aDevices, 
									 long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// The protocol is chosen from the first device's port message type alone, so every
			// device in the list is handled as that type. Levelmeter2000 and MiniTCFunk devices
			// are read one at a time through single EEPROM byte reads. Any other type goes through
			// the pending-list cycle with four slots per device. In every branch, a serial whose
			// 19-bit value is below 10000 is afterwards replaced by 10000 plus the RS485 address,
			// combined with the device type.
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;
			int				nRetry;

			if (aDevices.Count > 0)
			{
				// The shared port buffers are cleared before anything is sent, so bytes left from
				// an earlier exchange are not processed as answers to this one.
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				// An empty list counts as success, and returning here also keeps aDevices[0] from
				// being indexed further down.
				return true;				//no Devices, ready
			}

			if (aDevices[0].cPort.eMsgType == WelroNiaMsgType.Levelmeter2000)
			{
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					WelroNiaDevice	cWelroNiaDevice;

					cWelroNiaDevice = aDevices[nDevicesIndex];

					cWelroNiaDevice.cSensorsEntry.nEntry = 0;
					// EEPROM address 0x0000 is read first, and its byte becomes the RS485 address.
					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x0000;

					// Each EEPROM read is tried up to 10 times, and every attempt gets
					// OneMessageLocalTime() as both its cycle and its total span. A success breaks
					// out with nRetry below 10, so nRetry >= 10 after the loop means all attempts
					// failed.
					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						// One failing device ends the whole call. Its serial is set to null, the
						// devices after it are not read, and the devices before it keep the values
						// already stored.
						return false;
					}
					// The byte read is taken from nReadWriteEeprom_EepromData. It has to be used
					// here, before the next address is set, because the next read fills the same
					// field.
					cWelroNiaDevice.cSensorsEntry.Put_RS485Address_U8(cWelroNiaDevice.nReadWriteEeprom_EepromData);

					// A new builder per device keeps the previous device's serial bytes out of
					// this one.
					cWelroNiaDevice.cNumberBuilder	= new WelroNiaNumberBuilder();

					// Addresses 0x000A, 0x000B and 0x000C are read in order and fed to
					// PutByteToUInt20 as positions 0, 1 and 2. After each byte the value is stored
					// again with Put_SerialNr_U19 and the device type, so the stored serial is
					// rewritten three times.
					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x000A;

					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						return false;
					}
					cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(0, cWelroNiaDevice.nReadWriteEeprom_EepromData), cWelroNiaDevice.cSensorsEntry.eType);

					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x000B;

					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						return false;
					}
					cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(1, cWelroNiaDevice.nReadWriteEeprom_EepromData), cWelroNiaDevice.cSensorsEntry.eType);

					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x000C;

					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						return false;
					}
					cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(2, cWelroNiaDevice.nReadWriteEeprom_EepromData), cWelroNiaDevice.cSensorsEntry.eType);

					// Worked example: a device at RS485 address 5 whose 19-bit serial comes out as
					// 42 is below 10000, so its serial becomes the number built from 10005 and its
					// type.
					if (WelroNiaSensorsEntry.SerialNrtoSerialNr19(cWelroNiaDevice.cSensorsEntry.cSerialNr) < 10000)
					{
						cWelroNiaDevice.cSensorsEntry.cSerialNr = 
							WelroNiaSensorsEntry.SerialNrU19andDeviceTypeToSerialNr(10000 + cWelroNiaDevice.cSensorsEntry.nRS485Address, cWelroNiaDevice.cSensorsEntry.eType);
					}
				}
				return true;	//OK Done
			}
			else if (aDevices[0].cPort.eMsgType == WelroNiaMsgType.MiniTCFunk)
			{
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					WelroNiaDevice	cWelroNiaDevice;

					cWelroNiaDevice = aDevices[nDevicesIndex];

					// This path is the same as the Levelmeter2000 path except that address 0x0000
					// is not read. nRS485Address therefore keeps whatever value it already had
					// when the fallback below uses it.
					cWelroNiaDevice.cSensorsEntry.nEntry = 0;

					cWelroNiaDevice.cNumberBuilder				= new WelroNiaNumberBuilder();
					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x000A;

					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						return false;
					}
					cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(0, cWelroNiaDevice.nReadWriteEeprom_EepromData), cWelroNiaDevice.cSensorsEntry.eType);

					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x000B;

					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						return false;
					}
					cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(1, cWelroNiaDevice.nReadWriteEeprom_EepromData), cWelroNiaDevice.cSensorsEntry.eType);

					cWelroNiaDevice.nReadWriteEeprom_EepromAddress	= 0x000C;

					for (nRetry = 0; nRetry < 10; nRetry++)
					{
						if (LM2000_ReadEepromByte(WelroNiaSampler.aDevices(cWelroNiaDevice), cWelroNiaDevice.cPort.OneMessageLocalTime(), cWelroNiaDevice.cPort.OneMessageLocalTime()))
							break;
					}
					if (nRetry >= 10)
					{
						//not detected, mark the device as not detected
						cWelroNiaDevice.cSensorsEntry.cSerialNr = null;
						return false;
					}
					cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U19(cWelroNiaDevice.cNumberBuilder.PutByteToUInt20(2, cWelroNiaDevice.nReadWriteEeprom_EepromData), cWelroNiaDevice.cSensorsEntry.eType);

					if (WelroNiaSensorsEntry.SerialNrtoSerialNr19(cWelroNiaDevice.cSensorsEntry.cSerialNr) < 10000)
					{
						cWelroNiaDevice.cSensorsEntry.cSerialNr = 
							WelroNiaSensorsEntry.SerialNrU19andDeviceTypeToSerialNr(10000 + cWelroNiaDevice.cSensorsEntry.nRS485Address, cWelroNiaDevice.cSensorsEntry.eType);
					}
				}
				return true;	//OK Done
			}
			else
			{
				// Four slots per device are opened here. Which slots actually send is decided
				// inside ReadSerialNrAndRS485Address_Command, using the device, its fresh builder
				// and its zeroed command and response counters.
				OpenPendingList(4, aDevices.Count);

				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					aDevices[nDevicesIndex].cSensorsEntry.nEntry		= 0;

					aDevices[nDevicesIndex].cNumberBuilder				= new WelroNiaNumberBuilder();
					aDevices[nDevicesIndex].nSamplerCommandCount		= 0;
					aDevices[nDevicesIndex].nSamplerResponseCount		= 0;
				}

				// The total span is measured from here and checked only once per outer pass. A
				// receive loop already running therefore finishes its cycle span before the total
				// timeout is noticed.
				nTotalExecTime	= WelroNiaTimer.DateTimeNow();

				for(;;)
				{
					// This check comes before sending, so a list that is already complete returns
					// without another send pass. The same serial fallback is applied before
					// returning.
					if (PendingListDone())
					{
						for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
						{
							if (WelroNiaSensorsEntry.SerialNrtoSerialNr19(aDevices[nDevicesIndex].cSensorsEntry.cSerialNr) < 10000)
							{
								aDevices[nDevicesIndex].cSensorsEntry.cSerialNr =
									WelroNiaSensorsEntry.SerialNrU19andDeviceTypeToSerialNr(10000 +
										aDevices[nDevicesIndex].cSensorsEntry.nRS485Address, aDevices[nDevicesIndex].cSensorsEntry.eType);
							}
						}
						return true;		//OK Done
					}
					// The total timeout is tested before the send pass, so no new commands go out
					// once time is up. ClosePendingList runs only on this failure path.
					if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
					{
						ClosePendingList();
						return false;		//Error
					}

					//Every Device on Bus 
					for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
					{
						//get his Messages
						for (nPendingIndex = 0; nPendingIndex < 4; nPendingIndex++)
						{
							ReadSerialNrAndRS485Address_Command(nPendingIndex, nDevicesIndex, aDevices, ReadSerialNrAndRS485Address_Response);
						}
					}

					// The cycle span restarts after each send pass. When it runs out without
					// completion, the inner loop breaks and the outer loop either re-sends the
					// open slots or reaches the total timeout.
					nCycleExecTime	= WelroNiaTimer.DateTimeNow();

					for (;;)
					{
						if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
						{
							break;	//Done, but not success, pu outside
						}

						// Only the first device's port is polled, so all devices in the list must
						// answer on that one port. Success here applies the same serial fallback
						// as the other exits.
						if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//pending done, success
						{
							for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
							{
								if (WelroNiaSensorsEntry.SerialNrtoSerialNr19(aDevices[nDevicesIndex].cSensorsEntry.cSerialNr) < 10000)
								{
									aDevices[nDevicesIndex].cSensorsEntry.cSerialNr =
										WelroNiaSensorsEntry.SerialNrU19andDeviceTypeToSerialNr(10000 +
											aDevices[nDevicesIndex].cSensorsEntry.nRS485Address, aDevices[nDevicesIndex].cSensorsEntry.eType);
								}
							}
							return true;		//OK Done
						}
						// Padding commands go out only when the two spans differ. With equal
						// spans, the total span, which started earlier, has also expired when the
						// first cycle ends, so exactly one send pass is made.
						if (nCycleExecTimeSpan != nTotalExecTimeSpan)
						{
							SendPaddingCommands(aDevices[0]);
						}
						System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
					}
				}
			}
		}
		//r Read Serial Nr And RS485 Address



		//Transfer Message
		public
		bool TransferMsg				(System.Collections.Generic.List<WelroNiaDevice> aDevices, 
										 long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// One caller-prepared message is sent per device, with a single slot each. The RS485
			// address, sub-address, opcode and output data come from the device's nTransferMsg_
			// fields, which must be set before the call, and the answer ends up in
			// nTransferMsg_InputData.
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;

			if (aDevices.Count > 0)
			{
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				return true;				//no Devices, ready
			}

			OpenPendingList(1, aDevices.Count);

			nTotalExecTime	= WelroNiaTimer.DateTimeNow();

			for(;;)
			{
				if (PendingListDone())
				{
					return true;		//OK Done
				}
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
				{
					ClosePendingList();
					return false;		//Error
				}

				//Every Device on Bus 
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					//get his Messages
					for (nPendingIndex = 0; nPendingIndex < 1; nPendingIndex++)
					{
						TransferMsg_Command(nPendingIndex, nDevicesIndex, aDevices, TransferMsg_Response);
					}
				}

				nCycleExecTime	= WelroNiaTimer.DateTimeNow();

				for (;;)
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
					{
						break;	//Done, but not success, pu outside
					}

					if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//all done, success
					{
						return true;	//OK Done
					}
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}
					System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
				}
			}
		}

		/// <summary>
		/// Only the ten listed device types send. Any other type is marked done without a message,
		/// and its nTransferMsg_InputData is left as it was. The flag passed as nPendingIndex == 0
		/// is always true here, because this operation opens only slot 0.
		/// </summary>
		public
		void
		TransferMsg_Command			(int nPendingIndex, int nDevicesIndex,
									 System.Collections.Generic.List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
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
						SendCommandWithRS485AddressAndSubAddress(
											  nPendingIndex, nDevicesIndex,
											  aDevices, pResponseProc, null, (nPendingIndex == 0),
											  cWelroNiaDevice.nTransferMsg_RS485Address, cWelroNiaDevice.nTransferMsg_SubAddress,
											  cWelroNiaDevice.nTransferMsg_Opcode, cWelroNiaDevice.nTransferMsg_OutputData,
											  0, null);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public
		void
		TransferMsg_Response		(WelroNiaMsg cWelroNiaMsg,
									 int nPendingIndex, int nDevicesIndex)
		{
			// The answer is accepted for the slot without comparing its address to the device's,
			// and its nInputData is copied as is. The device is found through cResponseData by
			// slot and device index, because this callback receives no device list.
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice				 cWelroNiaDevice;
				
				cWelroNiaDevice	= (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

				switch(cWelroNiaDevice.cSensorsEntry.eType)
				{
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
						cWelroNiaDevice.nTransferMsg_InputData = cWelroNiaMsg.nInputData;

						SetDone(nPendingIndex, nDevicesIndex);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}
		//r Transfer Message



		//Split Device Address
		public
		bool
		SplitDeviceAddress	(System.Collections.Generic.List<WelroNiaDevice> aDevices,
							 int nFirstRS485Address, int nCriticalDelay, int nSecondRS485Address,
							 long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// One split command is sent per device with a single slot. The three int arguments are
			// packed into one data word by SplitDeviceAddress_Command.
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;

			if (aDevices.Count > 0)
			{
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				return true;				//no Devices, ready
			}

			OpenPendingList(1, aDevices.Count);

			nTotalExecTime	= WelroNiaTimer.DateTimeNow();

			for(;;)
			{
				if (PendingListDone())
				{
					return true;		//OK Done
				}
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
				{
					ClosePendingList();
					return false;		//Error
				}

				//Every Device on Bus 
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					//get his Messages
					for (nPendingIndex = 0; nPendingIndex < 1; nPendingIndex++)
					{
						SplitDeviceAddress_Command(nPendingIndex, nDevicesIndex, aDevices, 
												   nFirstRS485Address, nCriticalDelay, nSecondRS485Address, 
												   SplitDeviceAddress_Response);
					}
				}

				nCycleExecTime	= WelroNiaTimer.DateTimeNow();

				for (;;)
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
					{
						break;	//Done, but not success, pu outside
					}

					if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//all done, success
					{
						return true;	//OK Done
					}
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}
					System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
				}
			}
		}

		public
		void
		SplitDeviceAddress_Command	(int nPendingIndex, int nDevicesIndex, 
									 System.Collections.Generic.List<WelroNiaDevice> aDevices, 
									 int nFirstRS485Address, int nCriticalDelay, int nSecondRS485Address, ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				// Only WelroNia_9600 ports send the split command; all other message types are
				// marked done at once.
				switch (cWelroNiaDevice.cPort.eMsgType)
				{
					case WelroNiaMsgType.WelroNia_9600:
						// Within a WelroNia_9600 port only these four device types send. The Cube
						// and Zeromatic axis types, among others, are marked done without a
						// message.
						switch (cWelroNiaDevice.cSensorsEntry.eType)
						{
							case WelroNiaDeviceType.ZeroPlus:
							case WelroNiaDeviceType.MinilevelNT:
							case WelroNiaDeviceType.ClinoPlus:
							case WelroNiaDeviceType.MoreThanOne:
								// The data word is formed by addition without masks:
								// nSecondRS485Address from bit 24 up, nCriticalDelay from bit 20,
								// and nFirstRS485Address in the low bits. The fields stay apart
								// only while the delay is below 16 and the first address is below
								// 0x100000. Example: second 3, delay 2 and first 1 give
								// 0x03200001.
								SendCommand(nPendingIndex,  nDevicesIndex,
											aDevices, pResponseProc, null, (nPendingIndex == 0),
											12,
											(nSecondRS485Address<<24)+(nCriticalDelay<<20)+nFirstRS485Address,
											0, null);
								break;

							default:
								SetDone(nPendingIndex, nDevicesIndex);
								break;
						}
					break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public
		void
		SplitDeviceAddress_Response	(WelroNiaMsg cWelroNiaMsg,
									 int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice	cWelroNiaDevice;

				cWelroNiaDevice = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.MinilevelNT:
					case WelroNiaDeviceType.ClinoPlus:
						// An answer counts only when its RS485 address matches the stored one, and
						// its low byte is then kept in nReadWriteEeprom_EepromData. A non-matching
						// answer leaves the slot open, so the command is sent again on the next
						// pass. MoreThanOne, which also gets the command, falls to default and is
						// marked done on any answer.
						if (cWelroNiaMsg.nRS485Address == cWelroNiaDevice.cSensorsEntry.nRS485Address)
						{
							cWelroNiaDevice.nReadWriteEeprom_EepromData = (byte)(cWelroNiaMsg.nInputData&0xFF);
							SetDone(nPendingIndex, nDevicesIndex);
						}
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}
		//r Split Device Address



		//Clear Quiet Mode
		public
		bool
		ClearQuietMode	(System.Collections.Generic.List<WelroNiaDevice> aDevices, 
					     long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// Clears quiet mode with one slot per device. Only ExtFrame ports send a command; all
			// other ports finish at once.
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;

			if (aDevices.Count > 0)
			{
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				return true;				//no Devices, ready
			}

			OpenPendingList(1, aDevices.Count);

			nTotalExecTime	= WelroNiaTimer.DateTimeNow();

			for(;;)
			{
				if (PendingListDone())
				{
					return true;		//OK Done
				}
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
				{
					ClosePendingList();
					return false;		//Error
				}

				//Every Device on Bus 
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					//get his Messages
					for (nPendingIndex = 0; nPendingIndex < 1; nPendingIndex++)
					{
						ClearQuietMode_Command(nPendingIndex, nDevicesIndex, aDevices, ClearQuietMode_Response);
					}
				}

				nCycleExecTime	= WelroNiaTimer.DateTimeNow();

				for (;;)
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
					{
						break;	//Done, but not success, pu outside
					}

					if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//all done, success
					{
						return true;	//OK Done
					}
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}
					System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
				}
			}
		}

		public
		void
		ClearQuietMode_Command	(int nPendingIndex, int nDevicesIndex,
									 System.Collections.Generic.List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (cWelroNiaDevice.cPort.eMsgType)
				{
					case WelroNiaMsgType.WelroNiaExtFrame_9600:
					case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth:
						// The type, address and sub-address are reset before the command goes out.
						// The reset therefore holds even when no answer ever arrives, and it is
						// repeated on every re-send of an open slot. The data word carries no
						// device-specific value.
						cWelroNiaDevice.cSensorsEntry.eType        = WelroNiaDeviceType.None;
						cWelroNiaDevice.cSensorsEntry.nRS485Address= 0xFF;
						cWelroNiaDevice.cSensorsEntry.nSubAddress	= 1;
						SendCommand(nPendingIndex,  nDevicesIndex,
									aDevices, pResponseProc, null, (nPendingIndex == 0),
									14, 0x01500000,
									0, null);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public
		void
		ClearQuietMode_Response	(WelroNiaMsg cWelroNiaMsg,
						  		 int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				// Any answer for an open slot marks it done; nothing in the message is checked or
				// stored.
				SetDone(nPendingIndex, nDevicesIndex);
			}
		}
		//r Clear Quiet Mode



		//Set Quiet Mode Serial Nr & Read RS485Address
		public
		bool	
		SetQuietModeSerialNrAndReadRS485Address	(System.Collections.Generic.List<WelroNiaDevice> aDevices, 
												 long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// Sends each device its own serial in quiet mode and reads back the RS485 address,
			// with one slot per device on ExtFrame ports.
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;

			if (aDevices.Count > 0)
			{
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				return true;				//no Devices, ready
			}

			OpenPendingList(1, aDevices.Count);

			nTotalExecTime	= WelroNiaTimer.DateTimeNow();

			for(;;)
			{
				if (PendingListDone())
				{
					return true;		//OK Done
				}
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
				{
					ClosePendingList();
					return false;		//Error
				}

				//Every Device on Bus 
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					//get his Messages
					for (nPendingIndex = 0; nPendingIndex < 1; nPendingIndex++)
					{
						SetQuietModeSerialNrAndReadRS485Address_Command(nPendingIndex, nDevicesIndex, aDevices, SetQuietModeSerialNrAndReadRS485Address_Response);
					}
				}

				nCycleExecTime	= WelroNiaTimer.DateTimeNow();

				for (;;)
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
					{
						break;	//Done, but not success, pu outside
					}

					if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//all done, success
					{
						return true;	//OK Done
					}
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}
					System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
				}
			}
		}

		public
		void
		SetQuietModeSerialNrAndReadRS485Address_Command	(int nPendingIndex, int nDevicesIndex,
									 					 System.Collections.Generic.List<WelroNiaDevice> aDevices, ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaMsgType eInterfaceStandard;

				eInterfaceStandard = cWelroNiaDevice.cPort.eMsgType;

				switch (eInterfaceStandard)
				{
					case WelroNiaMsgType.WelroNiaExtFrame_9600:
					case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth:
						cWelroNiaDevice.cSensorsEntry.nRS485Address   = 0xFF;
						cWelroNiaDevice.cSensorsEntry.nSubAddress	   = 1;
						SendCommand(nPendingIndex,  nDevicesIndex,
									aDevices, pResponseProc, null, (nPendingIndex == 0),
									14, 0x02500000+cWelroNiaDevice.cSensorsEntry.Get_SerialNr_U20(),
									0, null);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public
		void
		SetQuietModeSerialNrAndReadRS485Address_Response	(WelroNiaMsg cWelroNiaMsg,
													 		 int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice	cWelroNiaDevice;

				cWelroNiaDevice		   = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
					// None is accepted here because ClearQuietMode_Command resets the type to
					// None; without this case those devices would be marked done without storing
					// their address.
					case WelroNiaDeviceType.None:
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
						// Only the low byte of the answer becomes the RS485 address, and the relay
						// and parent numbers are cleared to null. Types outside this list are
						// marked done with nothing stored.
						cWelroNiaDevice.cSensorsEntry.Put_RS485Address_U8(cWelroNiaMsg.nInputData&0xFF);

						cWelroNiaDevice.cSensorsEntry.cRelaisNr		= null;
						cWelroNiaDevice.cSensorsEntry.cParentNr		= null;

						SetDone(nPendingIndex, nDevicesIndex);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}
		//r Set Quiet Mode Serial Nr & Read RS485Address



		//Read Quiet Mode Serial Nr & Read RS485Address

		public
		bool	
		ReadQuietModeSerialNrAndRS485Address	(System.Collections.Generic.List<WelroNiaDevice> aDevices,
												 int nRandomResponseWindow,
												 long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			// Same cycle as the Set variant, but nothing device-specific is sent. The device
			// answers with both its serial and its address, and nRandomResponseWindow is passed
			// through to the command word.
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;

			if (aDevices.Count > 0)
			{
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				return true;				//no Devices, ready
			}

			OpenPendingList(1, aDevices.Count);

			nTotalExecTime	= WelroNiaTimer.DateTimeNow();

			for(;;)
			{
				if (PendingListDone())
				{
					return true;		//OK Done
				}
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
				{
					ClosePendingList();
					return false;		//Error
				}

				//Every Device on Bus 
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					//get his Messages
					for (nPendingIndex = 0; nPendingIndex < 1; nPendingIndex++)
					{
						ReadQuietModeSerialNrAndRS485Address_Command(nPendingIndex, nDevicesIndex, aDevices, 
																	 nRandomResponseWindow, ReadQuietModeSerialNrAndRS485Address_Response);
					}
				}

				nCycleExecTime	= WelroNiaTimer.DateTimeNow();

				for (;;)
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
					{
						break;	//Done, but not success, pu outside
					}

					if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//all done, success
					{
						return true;	//OK Done
					}
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}
					System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
				}
			}
		}

		public
		void
		ReadQuietModeSerialNrAndRS485Address_Command	(int nPendingIndex, int nDevicesIndex,
									 					 System.Collections.Generic.List<WelroNiaDevice> aDevices,
														 int nRandomResponseWindow, ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaMsgType eInterfaceStandard;

				eInterfaceStandard = cWelroNiaDevice.cPort.eMsgType;

				switch (eInterfaceStandard)
				{
					case WelroNiaMsgType.WelroNiaExtFrame_9600:
					case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth:
						cWelroNiaDevice.cSensorsEntry.nRS485Address = 0xFF;
						cWelroNiaDevice.cSensorsEntry.nSubAddress	 = 1;
						SendCommand(nPendingIndex,  nDevicesIndex,
									aDevices, pResponseProc, null, (nPendingIndex == 0),
									14, 0x03500000+nRandomResponseWindow,
									0, null);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public
		void
		ReadQuietModeSerialNrAndRS485Address_Response	(WelroNiaMsg cWelroNiaMsg,
													 	 int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice	cWelroNiaDevice;

				cWelroNiaDevice		   = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];
				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
					case WelroNiaDeviceType.None:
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
						// The answer carries the RS485 address in its top byte and a 24-bit serial
						// below it. For example, 0x2A0186A0 gives address 0x2A (42) and serial
						// 0x0186A0 (100000). Unlike the Set variant, this path overwrites the
						// serial as well as the address.
						cWelroNiaDevice.cSensorsEntry.Put_SerialNr_U24(cWelroNiaMsg.nInputData&0x00FFFFFF);
						cWelroNiaDevice.cSensorsEntry.Put_RS485Address_U8((cWelroNiaMsg.nInputData>>24)&0xFF);

						cWelroNiaDevice.cSensorsEntry.cRelaisNr		= null;
						cWelroNiaDevice.cSensorsEntry.cParentNr		= null;

						SetDone(nPendingIndex, nDevicesIndex);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}
		//r Read Quiet Mode Serial Nr & Read RS485Address



		//Read Mess Mode Modi

		public
		bool
		ReadMessMode			(System.Collections.Generic.List<WelroNiaDevice> aDevices,
						 		 long nCycleExecTimeSpan, long nTotalExecTimeSpan)
		{
			long			nCycleExecTime, nTotalExecTime;
			int				nPendingIndex;
			int				nDevicesIndex;

			if (aDevices.Count > 0)
			{
				aDevices[0].cPort.ClearQueues();	//Clear Port Buffers
			}
			else
			{
				return true;				//no Devices, ready
			}

			// Four slots are opened per device, but the command method sends only on slot 0, so
			// slots 1 to 3 close on the first pass. The per-device nEntry and number builder are
			// reset before that pass.
			OpenPendingList(4, aDevices.Count);
			for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
			{
				aDevices[nDevicesIndex].cSensorsEntry.nEntry		= 0;
				aDevices[nDevicesIndex].cNumberBuilder	= new WelroNiaNumberBuilder();
			}

			nTotalExecTime	= WelroNiaTimer.DateTimeNow();

			for(;;)
			{
				if (PendingListDone())
				{
					return true;		//OK Done
				}
				if (WelroNiaTimer.DelayExpiredSince(nTotalExecTimeSpan, nTotalExecTime))	
				{
					ClosePendingList();
					return false;		//Error
				}

				//Every Device on Bus 
				for (nDevicesIndex = 0; nDevicesIndex < aDevices.Count; nDevicesIndex++)
				{
					//get his Messages
					for (nPendingIndex = 0; nPendingIndex < 4; nPendingIndex++)
					{
						ReadMessMode_Command(nPendingIndex, nDevicesIndex, aDevices, ReadMessMode_Response);
					}
				}

				nCycleExecTime	= WelroNiaTimer.DateTimeNow();

				for (;;)
				{
					if (WelroNiaTimer.DelayExpiredSince(nCycleExecTimeSpan, nCycleExecTime))	
					{
						break;	//Done, but not success, pu outside
					}

					if(ReceiveAndProcessResponseAndPendingListDone(aDevices[0].cPort))	//all done, success
					{
						return true;	//OK Done
					}
					if (nCycleExecTimeSpan != nTotalExecTimeSpan)
					{
						SendPaddingCommands(aDevices[0]);
					}
					System.Threading.Thread.Sleep(nSleepValue);	//give someone else CPU-Time
				}
			}
		}

		public
		void
		ReadMessMode_Command		(int nPendingIndex, int nDevicesIndex,
									 	 System.Collections.Generic.List<WelroNiaDevice> aDevices,
										 ProcessResponse_ pResponseProc)
		{
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
					case WelroNiaDeviceType.BlueMETER:
					case WelroNiaDeviceType.BlueMETER_SIGMA:
						// Only slot 0 sends 0x00450000; slots 1 to 3 are marked done without a
						// message.
						switch (nPendingIndex)
						{
							case 0:
								SendCommand(nPendingIndex,  nDevicesIndex,
											aDevices, pResponseProc, null, (nPendingIndex == 0),
											14, 0x00450000,
											0, null);
								break;
							default:
								SetDone(nPendingIndex, nDevicesIndex);
								break;
						}
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}

		public
		void
		ReadMessMode_Response	(WelroNiaMsg cWelroNiaMsg,
						  		 int nPendingIndex, int nDevicesIndex)
		{
			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				WelroNiaDevice				 cWelroNiaDevice;

				cWelroNiaDevice	 = (WelroNiaDevice)cResponseData[nPendingIndex, nDevicesIndex];

				switch(cWelroNiaDevice.cSensorsEntry.eType)
				{
					case WelroNiaDeviceType.BlueMETER:
					case WelroNiaDeviceType.BlueMETER_SIGMA:
						// The top byte is cast to WelroNiaMessMode, and nEntry1 and nEntry2 are
						// the low six bits of bytes 0 and 1. For example, 0x01000A05 gives mode
						// value 1, nEntry2 10 and nEntry1 5; bits 6 and 7 of those two bytes are
						// dropped. nEntry3 and nEntry4 are not touched here.
						cWelroNiaDevice.cSensorsEntry.eMessMode	= (WelroNiaMessMode)((cWelroNiaMsg.nInputData>>24)&0xFF);
						cWelroNiaDevice.cSensorsEntry.nEntry1 		= (cWelroNiaMsg.nInputData&0x0000003F);		//BlueMeter
						cWelroNiaDevice.cSensorsEntry.nEntry2 		= (cWelroNiaMsg.nInputData>>8)&0x3F;			//BlueMeter

						SetDone(nPendingIndex, nDevicesIndex);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}
		//r Read Mess Mode



		//Write Mess Mode Modi

		public
		void
		WriteMessMode_Command	(int nPendingIndex, int nDevicesIndex,
								 System.Collections.Generic.List<WelroNiaDevice> aDevices,
								 ProcessResponse_ pResponseProc)
		{
			// The write command is built from the values held in the sensors entry, so eMessMode
			// and nEntry1 to nEntry4 must be set before the call. Only BlueMETER and
			// BlueMETER_SIGMA send; any other type is marked done at once.
			WelroNiaDevice	cWelroNiaDevice;

			cWelroNiaDevice = aDevices[nDevicesIndex];

			if (ToDo(nPendingIndex, nDevicesIndex))
			{
				switch (cWelroNiaDevice.cSensorsEntry.eType)
				{
					case WelroNiaDeviceType.BlueMETER:
					case WelroNiaDeviceType.BlueMETER_SIGMA:
						// First data word: the mode in the top byte, nEntry2 in byte 1 and nEntry1
						// in byte 0, added to 0x00440000. Second word: nEntry4 in byte 1 and
						// nEntry3 in byte 0. For example, mode 2, nEntry2 10, nEntry1 5, nEntry4 1
						// and nEntry3 7 give 0x02440A05 and 0x0107. Nothing is masked, so each
						// entry must fit its byte.
						SendCommand(nPendingIndex,  nDevicesIndex,
									aDevices, pResponseProc, null, (nPendingIndex == 0),
									14, 
									0x00440000
									+ ((int)cWelroNiaDevice.cSensorsEntry.eMessMode<<24)
									+ (cWelroNiaDevice.cSensorsEntry.nEntry2<<8)		//BlueMeter
									+ (cWelroNiaDevice.cSensorsEntry.nEntry1),		//BlueMeter
									(cWelroNiaDevice.cSensorsEntry.nEntry4<<8)		//BlueMeter
									+ (cWelroNiaDevice.cSensorsEntry.nEntry3),		//BlueMeter
									null);
						break;

					default:
						SetDone(nPendingIndex, nDevicesIndex);
						break;
				}
			}
		}
		//r Write Mess Mode Modi
	}
}
