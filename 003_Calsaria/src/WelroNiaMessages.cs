/*
 * Defines the plain data objects passed to and from the device layer: an EEPROM read/write buffer,
 * a raw calibration record holding a temperature, two frequencies and two timestamps, a list of
 * those records, and a register transfer message. Each message names its target device either by
 * index or by name. A constructor taking one of these leaves the other at its default (0 or null).
 * Records put into WelroNiaRawCalibRecords are copied first, so later changes to the caller's
 * object do not reach the list.
 */
using System.Collections.Generic;
using System.Text;



namespace Calsaria
{
	/// <summary>
	/// EEPROM request or reply: nEepromAddress is where the access starts, and aEepromData holds
	/// the bytes to write or receives the bytes read.
	/// </summary>
	public class WelroNiaEepromData
	{
		// normally set by the user
		public string cDeviceName;
		public int nDeviceIndex;
		public int nStatus;

		// where in the eeprom we are reading or writing
		public int nEepromAddress;

		/// <summary>
		/// Its length is fixed by the constructor's nSize and the array starts zero-filled; a
		/// negative nSize makes the allocation throw.
		/// </summary>
		public byte[] aEepromData;



		public WelroNiaEepromData(int nDeviceIndex, int nAddress, int nSize)
		{
			this.nDeviceIndex = nDeviceIndex;
			this.cDeviceName = null;
			this.nStatus = 0;
			this.nEepromAddress = nAddress;
			this.aEepromData = new byte[nSize];
		}
		public WelroNiaEepromData(string cDeviceName, int nAddress, int nSize)
		{
			this.nDeviceIndex = 0;
			this.cDeviceName = cDeviceName;
			this.nStatus = 0;
			this.nEepromAddress = nAddress;
			this.aEepromData = new byte[nSize];
		}



		~WelroNiaEepromData()
		{
		}
		public override string ToString()
		{
			StringBuilder cStringBuilder = new StringBuilder();
			return cStringBuilder.ToString();
		}
	}

	/// <summary>
	/// One raw calibration sample. The port fields are internal, so only code in this assembly can
	/// fill them.
	/// </summary>
	public class WelroNiaRawCalibRecord
	{
		// set by the request macro
		internal string cPortName;
		internal int nPortIndex;
		internal string cDeviceName;
		public int nDeviceIndex;

		// raw data, received from the resonator circuitry
		public int nStatus;
		public int nSeqNr;
		public ushort nTemperature;
		public double nFrequency1;
		public double nFrequency2;
		public long nDateTime1;
		public long nDateTime2;

		public WelroNiaRawCalibRecord()
		{
			this.nPortIndex = 0;
			this.cPortName = null;

			this.nDeviceIndex = 0;
			this.cDeviceName = null;

			this.nStatus = 0;

			this.nTemperature = 0;
			// Only this parameterless constructor starts the frequencies at -1.0; the other
			// constructors take them from their arguments.
			this.nFrequency1 = -1.0;
			this.nFrequency2 = -1.0;
		}
		/// <summary>
		/// Copy constructor used by WelroNiaRawCalibRecords.AddValue. It copies every field,
		/// including the internal port fields; the strings are shared, which is harmless because
		/// strings are immutable.
		/// </summary>
		public WelroNiaRawCalibRecord(WelroNiaRawCalibRecord cRawCalibRecord)
		{
			this.nPortIndex = cRawCalibRecord.nPortIndex;
			this.cPortName = cRawCalibRecord.cPortName;

			this.nDeviceIndex = cRawCalibRecord.nDeviceIndex;
			this.cDeviceName = cRawCalibRecord.cDeviceName;

			this.nStatus = cRawCalibRecord.nStatus;

			this.nSeqNr = cRawCalibRecord.nSeqNr;
			this.nTemperature = cRawCalibRecord.nTemperature;
			this.nFrequency1 = cRawCalibRecord.nFrequency1;
			this.nFrequency2 = cRawCalibRecord.nFrequency2;
			this.nDateTime1 = cRawCalibRecord.nDateTime1;
			this.nDateTime2 = cRawCalibRecord.nDateTime2;
		}
		/// <summary>
		/// Port and device name stay null and the device index stays 0, so the caller must fill
		/// them in to route the record.
		/// </summary>
		public WelroNiaRawCalibRecord(int nStatus, int nSeqNr, ushort nTemperature, double nFrequency1, double nFrequency2, long nDateTime1, long nDateTime2)
		{
			this.nDeviceIndex = 0;

			this.nStatus = nStatus;

			this.nSeqNr = nSeqNr;
			this.nTemperature = nTemperature;
			this.nFrequency1 = nFrequency1;
			this.nFrequency2 = nFrequency2;
			this.nDateTime1 = nDateTime1;
			this.nDateTime2 = nDateTime2;
		}
		public WelroNiaRawCalibRecord(int nDeviceIndex, int nStatus, int nSeqNr, ushort nTemperature, double nFrequency1, double nFrequency2, long nDateTime1, long nDateTime2)
		{
			this.nDeviceIndex = nDeviceIndex;

			this.nStatus = nStatus;

			this.nSeqNr = nSeqNr;
			this.nTemperature = nTemperature;
			this.nFrequency1 = nFrequency1;
			this.nFrequency2 = nFrequency2;
			this.nDateTime1 = nDateTime1;
			this.nDateTime2 = nDateTime2;
		}
		~WelroNiaRawCalibRecord()
		{
		}
		/// <summary>
		/// Builds a single-line trace form. For example, device 2, status 0, seq 7, temperature 300
		/// and f1 1.5 gives "[dev=2:sta=0:seq=7:t1=…:t2=…:temp=300:f1=1.5:f2=…]". The doubles are
		/// formatted with the current culture.
		/// </summary>
		public override string ToString()
		{
			StringBuilder cStringBuilder = new StringBuilder();
			cStringBuilder.Append("[dev=");
			cStringBuilder.Append(nDeviceIndex.ToString());
			cStringBuilder.Append(":sta=");
			cStringBuilder.Append(nStatus.ToString());
			cStringBuilder.Append(":seq=");
			cStringBuilder.Append(nSeqNr.ToString());
			cStringBuilder.Append(":t1=");
			cStringBuilder.Append(nDateTime1.ToString());
			cStringBuilder.Append(":t2=");
			cStringBuilder.Append(nDateTime2.ToString());
			cStringBuilder.Append(":temp=");
			cStringBuilder.Append(nTemperature.ToString());
			cStringBuilder.Append(":f1=");
			cStringBuilder.Append(nFrequency1.ToString());
			cStringBuilder.Append(":f2=");
			cStringBuilder.Append(nFrequency2.ToString());
			cStringBuilder.Append("]");
			return cStringBuilder.ToString();
		}
	}

	/// <summary>
	/// List of calibration records that holds its own copies rather than the caller's instances.
	/// </summary>
	class WelroNiaRawCalibRecords : List<WelroNiaRawCalibRecord>
	{
		/* constructors */

		public WelroNiaRawCalibRecords()
			: base()
		{
		}



		/* public methods */

		// variants of the adding values to the list
		public void AddValue(WelroNiaRawCalibRecord cWelroNiaRawCalibRecord)
		{
			// A null record is skipped without error.
			if (cWelroNiaRawCalibRecord != null)
			{
				WelroNiaRawCalibRecord cWelroNiaRawCalibRecord_New = new WelroNiaRawCalibRecord(cWelroNiaRawCalibRecord);
				Add(cWelroNiaRawCalibRecord_New);
			}
		}
		// variants of the adding values to the list
		public void AddValues(WelroNiaRawCalibRecords aWelroNiaRawCalibRecords)
		{
			if (aWelroNiaRawCalibRecords != null)
			{
				// Each element goes through AddValue, so nulls inside the source are skipped too.
				// Passing this same list as the argument makes the enumerator throw once the first
				// copy is appended.
				foreach (WelroNiaRawCalibRecord cWelroNiaRawCalibRecord in aWelroNiaRawCalibRecords)
				{
					AddValue(cWelroNiaRawCalibRecord);
				}
			}
		}



		/* destructors */

		~WelroNiaRawCalibRecords()
		{
		}
	}

	/// <summary>
	/// As with WelroNiaEepromData, the device is identified either by index or by name. nStatus and
	/// nInputData start at 0.
	/// </summary>
	public class WelroNiaTransferMsg
	{
		// normally set by the user
		public string cDeviceName;
		public int nDeviceIndex;
		public int nStatus;

		// the data transfered to the device
		public int nRS485Address;
		/// <summary>
		/// Register address inside the device at nRS485Address; nOpcode selects the operation and
		/// nOutputData is its argument.
		/// </summary>
		public int nSubAddress;
		public int nOpcode;
		public int nOutputData;
		public int nInputData;



		/// <summary>
		/// Addresses the device by index, leaving cDeviceName null; the string overload below does
		/// the reverse with index 0.
		/// </summary>
		public WelroNiaTransferMsg(int nDeviceIndex, int nRS485Address, int nSubAddress, int nOpcode, int nOutputData)
		{
			this.cDeviceName = null;
			this.nDeviceIndex = nDeviceIndex;
			this.nStatus = 0;
			this.nRS485Address = nRS485Address;
			this.nSubAddress = nSubAddress;
			this.nOpcode = nOpcode;
			this.nOutputData = nOutputData;
			this.nInputData = 0;
		}
		public WelroNiaTransferMsg(string cDeviceName, int nRS485Address, int nSubAddress, int nOpcode, int nOutputData)
		{
			this.cDeviceName = cDeviceName;
			this.nDeviceIndex = 0;
			this.nStatus = 0;
			this.nRS485Address = nRS485Address;
			this.nSubAddress = nSubAddress;
			this.nOpcode = nOpcode;
			this.nOutputData = nOutputData;
			this.nInputData = 0;
		}
		~WelroNiaTransferMsg()
		{
		}
		public override string ToString()
		{
			StringBuilder cStringBuilder = new StringBuilder();
			return cStringBuilder.ToString();
		}
	}
}
