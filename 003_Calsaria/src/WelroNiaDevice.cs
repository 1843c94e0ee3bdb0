/*
 * Holds the state of one sensor device reached through a port. This includes its own copy of a
 * sensors entry, angle, temperature and group or EEPROM working fields, and five buffers of
 * time-stamped samples. Every constructor that takes arguments builds the entry in its own way,
 * allocates the five buffers and clears the three current values. The read methods take a time
 * window from a buffer and stamp each result with this device's index and its port's index. The
 * raw calibration read merges three buffers by timestamp, DisposeSampledValues empties the
 * buffers, and ToString gives a one-line label.
 */
using System.Text;

namespace Calsaria
{
	/// <summary>
	/// All fields are public and are filled in by code outside the constructors. An instance made
	/// with the parameterless constructor has no sample buffers and no sensors entry, so the read
	/// methods and ToString depend on one of the other constructors having been used.
	/// </summary>
	class WelroNiaDevice
	{
		//################################################################################################
		//	members
		//################################################################################################
		public int nDeviceIndex;

		public WelroNiaPort cPort;

		public int nSamplerCommandCount;

		public int nSamplerResponseCount;

		public WelroNiaSensorsEntry cSensorsEntry;

		public double nRefTemp20;

		public double nRefCelsius20;

		public double nAbsZeroAngle;

		public double nRelZeroAngle;

		public double nRawAngle;

		public byte[] nRawAngleByteValue;

		public bool[] nRawAngleByteReceived;

		public double nTemperature;

		public double nTemperatureCoefficient;

		public bool fRelative;

		public WelroNiaDisplayUnit eDisplayUnit;

		public bool fReadyForSampling;

		public bool fOperationCompleted;

		public bool fSynchronousDevice;

		public long nSynchronousDateTimeStart;

		public long nSynchronousTimeSpanRequested;

		public long nSynchronousTimeSpanApplied;

		public double nSynchronousTimeSpanEncountered;

		public long nApproxDeviceTimeSpan;

		/// <summary>
		/// Allocated by every constructor that takes arguments. The read methods return null when a
		/// buffer they need is missing.
		/// </summary>
		public WelroNiaSampledValues cSampledDisplayAngles;

		public WelroNiaSampledValues cSampledTemperatures;

		public WelroNiaSampledValues cSampledRawCalibTemperatures;

		public WelroNiaSampledValues cSampledRawCalibFrequencies1;

		public WelroNiaSampledValues cSampledRawCalibFrequencies2;

		/// <summary>
		/// Current values start as null in every constructor that takes arguments and are only
		/// assigned elsewhere.
		/// </summary>
		public WelroNiaValue cDisplayAngle;

		public WelroNiaValue cRawAngle;

		public WelroNiaValue cTemperature;

		public bool[] fReadEntryBits;

		public WelroNiaSensorsEntry cReadSensorsEntry;

		public int nGroupHandling_GroupID;

		public int nGroupHandling_MemberBits;

		public int nGroupHandling_Member;

		public int nGroupHandling_SerialNr24;

		public long nGroupHandling_BTADDR48;

		public int nReadWriteEeprom_EepromAddress;

		public byte nReadWriteEeprom_EepromData;

		public int nReadWriteEeprom_DeviceStatus;

		public int nTransferMsg_RS485Address;

		public int nTransferMsg_SubAddress;

		public int nTransferMsg_Opcode;

		public int nTransferMsg_OutputData;

		public int nTransferMsg_InputData;

		public WelroNiaNumberBuilder cNumberBuilder;



		//################################################################################################
		//	public methods
		//################################################################################################

		public	WelroNiaDevice()
		{
		}

		/// <summary>
		/// Builds a fresh entry from the given name, type and addresses, with no relais number. The
		/// parent number and group ID keep whatever defaults the entry's own constructor gives
		/// them.
		/// </summary>
		public WelroNiaDevice(string aDeviceName, WelroNiaDeviceType eDeviceType, WelroNiaPort cPort, int nRS485Address, int nSubAddress)
		{
			this.cSensorsEntry = new WelroNiaSensorsEntry();
			this.cSensorsEntry.cSerialNr		=aDeviceName;
			this.cSensorsEntry.cRelaisNr		=null;
			this.cSensorsEntry.eType			=eDeviceType;
			this.cSensorsEntry.nRS485Address	=nRS485Address;
			this.cSensorsEntry.nSubAddress		=nSubAddress;
			this.cPort							=cPort;
			this.nDeviceIndex=0;
			this.cSampledDisplayAngles = new WelroNiaSampledValues();
			this.cSampledTemperatures   = new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies1 = new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies2 = new WelroNiaSampledValues();
			this.cSampledRawCalibTemperatures = new WelroNiaSampledValues();
			this.cDisplayAngle = null;
			this.cRawAngle = null;
			this.cTemperature = null;
		}

		/// <summary>
		/// Works on a copy, so later changes to the device's entry never touch the caller's entry.
		/// For entry 0 the copied parent and group are kept. cAnchorDevice is only read when nEntry
		/// is above 0 and the entry has no relais number, so it may be null otherwise.
		/// </summary>
		public WelroNiaDevice(WelroNiaPort cPort, WelroNiaDevice cAnchorDevice, int nEntry, WelroNiaSensorsEntry cSensorsEntry)
		{
			this.cSensorsEntry = new WelroNiaSensorsEntry(cSensorsEntry);

			if (nEntry>0)
			{
				// No relais number: the device hangs under the anchor and takes the anchor's
				// serial number as its parent and the anchor's group ID. With a relais number: the
				// relais number becomes the parent and the group ID comes from the given entry.
				if (this.cSensorsEntry.cRelaisNr==null)
				{
					this.cSensorsEntry.cParentNr=cAnchorDevice.cSensorsEntry.cSerialNr;
					this.cSensorsEntry.nGroupID=cAnchorDevice.cSensorsEntry.nGroupID;
				}
				else
				{
					this.cSensorsEntry.cParentNr=cSensorsEntry.cRelaisNr;
					this.cSensorsEntry.nGroupID=cSensorsEntry.nGroupID;
				}
			}

			this.cPort							=cPort;
			this.nDeviceIndex					=0;
			this.cSampledDisplayAngles 			= new WelroNiaSampledValues();
			this.cSampledTemperatures   		= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies1 	= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies2 	= new WelroNiaSampledValues();
			this.cSampledRawCalibTemperatures 	= new WelroNiaSampledValues();
			this.cDisplayAngle 					= null;
			this.cRawAngle 						= null;
			this.cTemperature 					= null;
		}

		/// <summary>
		/// Plain copy of the given entry, with no parent or group adjustment.
		/// </summary>
		public WelroNiaDevice(WelroNiaPort cPort, WelroNiaSensorsEntry cSensorsEntry)
		{
			this.cSensorsEntry = new WelroNiaSensorsEntry(cSensorsEntry);
			this.cPort							=cPort;
			this.nDeviceIndex					=0;
			this.cSampledDisplayAngles 			= new WelroNiaSampledValues();
			this.cSampledTemperatures   		= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies1 	= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies2 	= new WelroNiaSampledValues();
			this.cSampledRawCalibTemperatures 	= new WelroNiaSampledValues();
			this.cDisplayAngle 					= null;
			this.cRawAngle 						= null;
			this.cTemperature 					= null;
		}

		/// <summary>
		/// Derives an alias device from a basic entry. Type, serial number and subaddress are
		/// replaced from the alias type, and all other entry fields come from the basic entry.
		/// </summary>
		public WelroNiaDevice(WelroNiaPort cPort, WelroNiaSensorsEntry cBasicSensorsEntry, WelroNiaDeviceType eAliasDeviceType)
		{
			this.cSensorsEntry 					= new WelroNiaSensorsEntry(cBasicSensorsEntry);
			this.cSensorsEntry.eType			=eAliasDeviceType;
			this.cSensorsEntry.cSerialNr		=WelroNiaSensorsEntry.ConvertBasicSerialNrAndAliasDeviceTypeToAliasSerialNr(cBasicSensorsEntry.cSerialNr,eAliasDeviceType);
			this.cSensorsEntry.nSubAddress		=WelroNiaSensorsEntry.DeviceTypeToSubAddress(eAliasDeviceType);
			this.cPort							=cPort;
			this.nDeviceIndex					=0;
			this.cSampledDisplayAngles 			= new WelroNiaSampledValues();
			this.cSampledTemperatures   		= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies1 	= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies2 	= new WelroNiaSampledValues();
			this.cSampledRawCalibTemperatures 	= new WelroNiaSampledValues();
			this.cDisplayAngle 					= null;
			this.cRawAngle 						= null;
			this.cTemperature 					= null;
		}

		/// <summary>
		/// Placeholder device with type None and no serial, relais or parent number, so ToString
		/// prints "-" for both the device and the parent.
		/// </summary>
		public WelroNiaDevice(WelroNiaPort cPort)
		{
			this.cSensorsEntry 					= new WelroNiaSensorsEntry();
			this.cPort							=cPort;
			this.cSensorsEntry.eType			=WelroNiaDeviceType.None;
			this.cSensorsEntry.cSerialNr		=null;
			this.cSensorsEntry.cRelaisNr		=null;
			this.cSensorsEntry.cParentNr		=null;
			this.nDeviceIndex					=0;
			this.cSampledDisplayAngles 			= new WelroNiaSampledValues();
			this.cSampledTemperatures   		= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies1 	= new WelroNiaSampledValues();
			this.cSampledRawCalibFrequencies2 	= new WelroNiaSampledValues();
			this.cSampledRawCalibTemperatures 	= new WelroNiaSampledValues();
			this.cDisplayAngle 					= null;
			this.cRawAngle 						= null;
			this.cTemperature 					= null;
		}



		//
		//	Read one or more entities from list of values.
		//
		public WelroNiaValues ReadSampledDisplayAngle(long nDateTime1, long nDateTime2, long nTimeSpan, EnqueueMessages_ pEnqueueMessages)
		{
			WelroNiaValues cValues;

			// Called before the read here as well as being passed into Read. The temperature read
			// does not make this extra call.
			pEnqueueMessages();

			if (this.cSampledDisplayAngles!=null)
			{
				// The loop below enumerates the result, so Read must return a collection and not
				// null.
				cValues = this.cSampledDisplayAngles.aValues.Read(nDateTime1,nDateTime2,nTimeSpan,pEnqueueMessages);

				foreach(WelroNiaValue cValue in cValues)
				{
					// Stamping the indices lets callers that merge results from many devices and
					// ports tell each value's origin.
					cValue.nDeviceIndex=this.nDeviceIndex;
					cValue.nPortIndex=this.cPort.nPortIndex;
				}
			}
			else
			{
				cValues=null;
			}

			return cValues;
		}

		public WelroNiaValues ReadSampledTemperature(long nDateTime1, long nDateTime2, long nTimeSpan, EnqueueMessages_ pEnqueueMessages)
		{
			WelroNiaValues cValues;

			if (this.cSampledTemperatures!=null)
			{
				cValues = this.cSampledTemperatures.aValues.Read(nDateTime1,nDateTime2,nTimeSpan,pEnqueueMessages);

				foreach(WelroNiaValue cValue in cValues)
				{
					cValue.nDeviceIndex=this.nDeviceIndex;
					cValue.nPortIndex=this.cPort.nPortIndex;
				}
			}
			else
			{
				cValues=null;
			}

			return cValues;
		}

		public WelroNiaRawCalibRecords ReadSampledRawCalibRecord(long nDateTime1, long nDateTime2, long nTimeSpan, EnqueueMessages_ pEnqueueMessages)
		{
			int i,j,k;
			long nLastRawCalibDateTime;
			WelroNiaValues cFrequenciesSensor1;
			WelroNiaValues cFrequenciesSensor2;
			WelroNiaValues cTemperatures;
			WelroNiaRawCalibRecords cRecords = new WelroNiaRawCalibRecords();

			if (this.cSampledRawCalibFrequencies1!=null && this.cSampledRawCalibFrequencies2!=null && this.cSampledRawCalibTemperatures!=null)
			{
				// The three series are read over the same window and time span so that their
				// timestamps can be matched one to one.
				cFrequenciesSensor1 = this.cSampledRawCalibFrequencies1.aValues.Read(nDateTime1,nDateTime2,nTimeSpan,pEnqueueMessages);
				cFrequenciesSensor2 = this.cSampledRawCalibFrequencies2.aValues.Read(nDateTime1,nDateTime2,nTimeSpan,pEnqueueMessages);
				cTemperatures = this.cSampledRawCalibTemperatures.aValues.Read(nDateTime1,nDateTime2,nTimeSpan,pEnqueueMessages);
			
				// If any series is empty, the merge is skipped and an empty collection is
				// returned; null is returned only when a buffer is missing.
				if (cFrequenciesSensor1.Count>=1 && cFrequenciesSensor2.Count>=1 && cTemperatures.Count>=1)
				{
					i=0;
					j=0;
					k=0;
					// Series 1 drives the merge: a record is emitted only when series 2 and the
					// temperature series both hold an entry whose nDateTime1 equals series1[i].
					// The walk finds every match only when each series is in ascending nDateTime1
					// order. Example: series 1 has times 10,20,30, series 2 has 20,30 and
					// temperatures have 10,20,30. At 10, series 2 overshoots, so i moves on to 20.
					// Then k catches up to 20, and records are emitted at 20 and 30.
					nLastRawCalibDateTime=cFrequenciesSensor1[i].nDateTime1;

					for(;;)
					{
						if (nLastRawCalibDateTime==cFrequenciesSensor2[j].nDateTime1 && nLastRawCalibDateTime==cTemperatures[k].nDateTime1)
						{
							// The temperature is cast to ushort, and the record takes both dates
							// from series 1.
							cRecords.AddValue(new WelroNiaRawCalibRecord(0,0,(ushort)cTemperatures[k].nValue,cFrequenciesSensor1[i].nValue,cFrequenciesSensor2[j].nValue,cFrequenciesSensor1[i].nDateTime1,cFrequenciesSensor1[i].nDateTime2));

							i++;
							j++;
							k++;

							// Stop as soon as any series is used up; no further triple can match.
							if (i>=cFrequenciesSensor1.Count || j>=cFrequenciesSensor2.Count || k>=cTemperatures.Count)
							{
								break;
							}

							nLastRawCalibDateTime=cFrequenciesSensor1[i].nDateTime1;
						}
						else 
						{
							// forward j
							for (;nLastRawCalibDateTime>cFrequenciesSensor2[j].nDateTime1;)						
							{
								j++;
					
								if (i>=cFrequenciesSensor1.Count || j>=cFrequenciesSensor2.Count || k>=cTemperatures.Count)
								{
									break;
								}
							}

							// The break inside the inner loop only leaves that loop. This repeated
							// bound check leaves the outer loop before the indices are used as
							// subscripts again.
							if (i>=cFrequenciesSensor1.Count || j>=cFrequenciesSensor2.Count || k>=cTemperatures.Count)
							{
								break;
							}

							// forward k
							for (;nLastRawCalibDateTime>cTemperatures[k].nDateTime1;)						
							{
								k++;
					
								if (i>=cFrequenciesSensor1.Count || j>=cFrequenciesSensor2.Count || k>=cTemperatures.Count)
								{
									break;
								}
							}

							if (i>=cFrequenciesSensor1.Count || j>=cFrequenciesSensor2.Count || k>=cTemperatures.Count)
							{
								break;
							}

							// After catching up, if series 2 or the temperatures now lie past the
							// current time, series 1 has no partner there and i moves on. If both
							// are equal, the next pass emits the record.
							if (nLastRawCalibDateTime<cFrequenciesSensor2[j].nDateTime1 || nLastRawCalibDateTime<cTemperatures[k].nDateTime1)
							{
								// forward i
								i++;

								if (i>=cFrequenciesSensor1.Count || j>=cFrequenciesSensor2.Count || k>=cTemperatures.Count)
								{
									break;
								}

								nLastRawCalibDateTime=cFrequenciesSensor1[i].nDateTime1;
							}
						}
					}
				}

				// Stamped after merging, so every record carries this device's and port's index,
				// as in the other read methods.
				foreach(WelroNiaRawCalibRecord cRecord in cRecords)
				{
					cRecord.nDeviceIndex=this.nDeviceIndex;
					cRecord.nPortIndex=this.cPort.nPortIndex;
				}
			}
			else
			{
				cRecords=null;
			}

			return cRecords;
		}

		/// <summary>
		/// Empties the buffers but keeps them allocated, so later reads return empty collections.
		/// All five buffers must exist.
		/// </summary>
		public void DisposeSampledValues()
		{
			this.cSampledDisplayAngles.aValues.RemoveAllValues();
			this.cSampledTemperatures.aValues.RemoveAllValues();
			this.cSampledRawCalibTemperatures.aValues.RemoveAllValues();
			this.cSampledRawCalibFrequencies1.aValues.RemoveAllValues();
			this.cSampledRawCalibFrequencies2.aValues.RemoveAllValues();
		}

		public bool ReadKeyStatus(int nUserState, int nMaxTryCount, bool[] lpPressed, bool[] lpLevelSoftOrMTSoftActive,int[] lpSensorAddressLabel,long nExecTimeSpan)
		{
			return false;
		}

		/// <summary>
		/// Produces "[dev=S:com=P:parent=R]". A null or empty serial or parent prints "-". With
		/// both source numbers set, the serial reads like "S=[A]-[B]". With only one set, the null
		/// one adds nothing, giving "S=[A]".
		/// </summary>
		public override string ToString()
		{
			StringBuilder cBuf = new StringBuilder();

			cBuf.Append("[dev=");

			if (this.cSensorsEntry.cSerialNr!=null)
			{
				if (this.cSensorsEntry.cSerialNr.Length>0)
				{
					if (this.cSensorsEntry.cSource1Nr!=null && this.cSensorsEntry.cSource2Nr!=null)
					{
						cBuf.Append(this.cSensorsEntry.cSerialNr+"=["+this.cSensorsEntry.cSource1Nr+"]-["+this.cSensorsEntry.cSource2Nr+"]");
					}
					else if (this.cSensorsEntry.cSource1Nr==null && this.cSensorsEntry.cSource2Nr==null)
					{
						cBuf.Append(this.cSensorsEntry.cSerialNr);
					}
					else
					{
						cBuf.Append(this.cSensorsEntry.cSerialNr+"=["+this.cSensorsEntry.cSource1Nr+this.cSensorsEntry.cSource2Nr+"]");
					}
				}
				else
				{
					cBuf.Append("-");
				}
			}
			else
			{
				cBuf.Append("-");
			}

			cBuf.Append(":com=");

			// cPort must be set, or this throws, which the parameterless constructor does not
			// ensure.
			cBuf.Append(this.cPort.cName);
			cBuf.Append(":parent=");

			if (this.cSensorsEntry.cParentNr!=null)
			{
				if (this.cSensorsEntry.cParentNr.Length>0)
				{
					cBuf.Append(this.cSensorsEntry.cParentNr);
				}
				else
				{
					cBuf.Append("-");
				}
			}
			else
			{
				cBuf.Append("-");
			}

			cBuf.Append("]");

			return cBuf.ToString();
		}
	}
}
