/*
 * Describes one measuring or interface device and converts its identity between wire codes, text
 * names and device types. The Put_* methods unpack incoming values: a 24-bit code holds a type
 * value in bits 19 to 23 above a 19-bit serial number, and a status byte holds the port, the radio
 * flag and the member index. Plain devices are named by a letter and four digits plus a type
 * suffix. Prefixed adaptor devices are named by a prefix such as "@LA", two enumerator digits and
 * a suffix, and DeviceTypeOfDeviceName reads either form back into a type. The classification
 * helpers all switch on the same enum, so a new device type has to be added to each switch for the
 * helpers to agree.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Calsaria
{
	/// <summary>
	/// One entry of the device list: identity (type, name, relay name), status bits, RS485
	/// addressing and firmware, plus static helpers shared by all entries. All fields are public
	/// and mutable, and the instance methods only read or write fields of this one entry.
	/// </summary>
	internal class WelroNiaSensorsEntry
	{
		/// <summary>
		/// Put_SerialNr_U24 sets this from the wire code, and IsValid, IsMeasuringDevice,
		/// IsBlueSYSTEMDevice and IsLegacyDevice all decide by it. Put_SerialNr_U19 does not change
		/// it.
		/// </summary>
		public WelroNiaDeviceType eType = WelroNiaDeviceType.None;
		/// <summary>
		/// The default constructor sets this from WelroNiaTimer.DateTimeNow(). The copy constructor
		/// carries the source's value over instead of taking a new one.
		/// </summary>
		public long nAnchorTag = 0;
		public int nEntry = 0;
		/// <summary>
		/// Put_Status_U8 takes this from bits 4 to 7 of the status byte, so it lies in 0..15.
		/// </summary>
		public int nMember = 0;

		/// <summary>
		/// Name built from a wire code, such as "A2345m" for number 12345 with the BlueMETER
		/// suffix. It is null after a zero code, or when the type is outside the list
		/// SerialNrU19andDeviceTypeToSerialNr formats.
		/// </summary>
		public string cSerialNr = null;
		/// <summary>
		/// Same text format as cSerialNr, filled by Put_RelaisNr_U24. It is null for a zero code.
		/// </summary>
		public string cRelaisNr = null;
		/// <summary>
		/// No method of this class fills cParentNr, cSource1Nr or cSource2Nr except the copy
		/// constructor, which makes the copy refer to the same string instances.
		/// </summary>
		public string cParentNr = null;
		public string cSource1Nr = null;
		public string cSource2Nr = null;

		/// <summary>
		/// The copy constructor does not copy this, so a copy holds WelroNiaMessMode.None here.
		/// </summary>
		public WelroNiaMessMode eMessMode = WelroNiaMessMode.None;

		/// <summary>
		/// The copy constructor also leaves nEntry1 to nEntry4 at 0 in the copy.
		/// </summary>
		public int nEntry1 = 0;
		public int nEntry2 = 0;
		public int nEntry3 = 0;
		public int nEntry4 = 0;
		/// <summary>
		/// Put_Status_U8 takes this from bits 0 and 1 of the status byte, so it lies in 0..3.
		/// </summary>
		public int nPort = 0;

		/// <summary>
		/// Put_Status_U8 sets this from bit 3 (mask 0x08) of the status byte.
		/// </summary>
		public bool fRadioEnable = false;

		public int nGroupID = 0;

		// Informations for additional RS485 balck devices

		// GroupID == 0 : local device, or RS485 port of CALSARIA black device
		public bool fLocalLegacyDevice = false;

		// RS485Address 
		//		10 .. 99 : black device to answer on Wby24a WelroNia requests
		//					compability mode "old WelroNia"
		//		0 : Initial state of black device when black device is found first time
		//			after power up. this device is in this state only when it is the
		//			only device on RS485 bus and their power up, everytime other devices
		//			on bus should be connected
		//			device in this state is not accessible for CALSARIA WelroNia.
		//		1 : First RS485-address of device (standard). idle mode
		//		2 .. 9 : extended RS485-addresses for layout mode of device
		//			includes address 0 to give instruction to initialize to standard address. 
		//	
		//	other possible RS485-address not specified / reserved
		//	Details see spec for WelroNia over RS485
		public int nRS485Address = 255;

		// RS485 subaddresses
		//	most elementary devices have only one RS485 address nSubAddress = 1 
		//	alias devices on one elementary device always use subaddresses
		//	e.g. blue meter on port1 has nSubAddress = 1
		//	e.g. blue meter on port2 has nSubAddress = 2
		public int nSubAddress = 1;

		// Firmware version of device
		public int nFirmware = 0;

		/// <summary>
		/// Every field other than nAnchorTag keeps its initializer, so nRS485Address starts at 255
		/// and nSubAddress at 1.
		/// </summary>
		public WelroNiaSensorsEntry()
		{
			nAnchorTag = WelroNiaTimer.DateTimeNow();
		}

		/// <summary>
		/// Copies the fields one by one into a new entry, so changing one entry later does not
		/// affect the other. String fields point at the same instances, and strings cannot be
		/// changed in place. A null argument throws NullReferenceException on the first read.
		/// </summary>
		public WelroNiaSensorsEntry(WelroNiaSensorsEntry cSensorsEntry)
		{
			eType = cSensorsEntry.eType;
			nAnchorTag = cSensorsEntry.nAnchorTag;
			nEntry = cSensorsEntry.nEntry;
			nMember = cSensorsEntry.nMember;

			cSerialNr = cSensorsEntry.cSerialNr;
			cRelaisNr = cSensorsEntry.cRelaisNr;
			cParentNr = cSensorsEntry.cParentNr;
			cSource1Nr = cSensorsEntry.cSource1Nr;
			cSource2Nr = cSensorsEntry.cSource2Nr;

			nPort = cSensorsEntry.nPort;

			fRadioEnable = cSensorsEntry.fRadioEnable;

			nGroupID = cSensorsEntry.nGroupID;

			fLocalLegacyDevice = cSensorsEntry.fLocalLegacyDevice;
			nRS485Address = cSensorsEntry.nRS485Address;
			nSubAddress = cSensorsEntry.nSubAddress;

			nFirmware = cSensorsEntry.nFirmware;
		}

		/// <summary>
		/// Maps a device type to the suffix that ends its name. DeviceTypeOfDeviceName compares
		/// this suffix with the text from index 5 onward. Suffixes are not unique: the adaptor
		/// families share "#", "#s" and "#ab" and are told apart by their prefix. "m" serves both
		/// BlueMETER and VirtualDevice_Minus.
		/// </summary>
		public static string PostfixStringOfDeviceType(WelroNiaDeviceType eDeviceType)
		{
			switch (eDeviceType)
			{
				case WelroNiaDeviceType.BlueMETER_SIGMA:
					return "S";
				case WelroNiaDeviceType.BlueMETER_SIGMA_Single:
					return "Ss";
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
					return "Sab";
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
					return "Scd";
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:
					return "Sa";
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:
					return "Sb";
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:
					return "Sc";
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
					return "Sd";
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
					return "Dx";
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
					return "Dy";
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
					return "Qx";
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
					return "Qy";
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
					return "Qz";
				case WelroNiaDeviceType.BlueMETER:
					return "m";
				case WelroNiaDeviceType.BlueMETER_Single:
					return "ms";
				case WelroNiaDeviceType.BlueMETER_Differential:
					return "mab";
				case WelroNiaDeviceType.BlueMETER_PortA:
					return "ma";
				case WelroNiaDeviceType.BlueMETER_PortB:
					return "mb";
				case WelroNiaDeviceType.BlueTC:
					return "t";
				case WelroNiaDeviceType.BlueLEVEL:
					return "B";
				case WelroNiaDeviceType.BlueCLINO:
					return "L";
				case WelroNiaDeviceType.ZeroPlus:
					return "Z";
				case WelroNiaDeviceType.MinilevelNT:
					return "M";
				case WelroNiaDeviceType.Zeromatic21_AxisX:
					return "Rx";
				case WelroNiaDeviceType.Zeromatic21_AxisY:
					return "Ry";
				case WelroNiaDeviceType.Zeromatic22_AxisX:
					return "RX";
				case WelroNiaDeviceType.Zeromatic22_AxisY:
					return "RY";
				case WelroNiaDeviceType.ClinoPlus:
					return "C";
				case WelroNiaDeviceType.NivelSWISS_D:
					return "N";
				case WelroNiaDeviceType.Cube_AxisX:
					return "qx";
				case WelroNiaDeviceType.Cube_AxisY:
					return "qy";
				case WelroNiaDeviceType.Cube_AxisZ:
					return "qz";
				case WelroNiaDeviceType.LevelAdaptor:
					return "#";
				case WelroNiaDeviceType.LevelAdaptor_Single:
					return "#s";
				case WelroNiaDeviceType.LevelAdaptor_Differential:
					return "#ab";
				case WelroNiaDeviceType.LevelMeter2000:
					return "#";
				case WelroNiaDeviceType.Clino2000:
					return "#";
				case WelroNiaDeviceType.Clino2000_Single:
					return "#s";
				case WelroNiaDeviceType.Clino2000_Differential:
					return "#ab";
				case WelroNiaDeviceType.LevelMeterLight:
					return "#";
				case WelroNiaDeviceType.LevelMeterLight_Single:
					return "#s";
				case WelroNiaDeviceType.LevelMeterLight_Differential:
					return "#ab";
				case WelroNiaDeviceType.BlueMeterLight:
					return "#";
				case WelroNiaDeviceType.BlueMeterLight_Single:
					return "#s";
				case WelroNiaDeviceType.BlueMeterLight_Differential:
					return "#ab";
				case WelroNiaDeviceType.TC:
					return "#";
				case WelroNiaDeviceType.MiniTC:
					return "#";
				case WelroNiaDeviceType.MultiTC:
					return "#";
				case WelroNiaDeviceType.MiniTCFunk:
					return "#";
				case WelroNiaDeviceType.BlueUSBAdaptor:
					return "#";
				case WelroNiaDeviceType.BlueUSBAdaptor2:
					return "#";
				case WelroNiaDeviceType.ResistorToRS485Adaptor:
					return "#";
				case WelroNiaDeviceType.BluetoothSerialPort:
					return "#";
				// Same suffix as BlueMETER. The leading "=" returned by PrefixStringOfDeviceType
				// keeps the two name forms apart when parsed.
				case WelroNiaDeviceType.VirtualDevice_Minus:
					return "m";
				// Any other type gives "?". This includes NoOrWrongAliasDeviceType, so
				// ConvertBasicSerialNrAndAliasDeviceTypeToAliasSerialNr ends a failed alias name
				// with "?".
				default:
					return "?";
			}
		}

		/// <summary>
		/// Returns the fixed leading text for adaptor, interface and virtual devices, whose names
		/// carry an enumerator instead of a serial number. Null means the type is named by a plain
		/// letter-and-digits serial. DeviceTypeOfDeviceName compares the first three characters of
		/// a name against these three-character values.
		/// </summary>
		public static string PrefixStringOfDeviceType(WelroNiaDeviceType eDeviceType)
		{
			switch (eDeviceType)
			{
				case WelroNiaDeviceType.LevelAdaptor:
					return "@LA";
				case WelroNiaDeviceType.LevelAdaptor_Single:	// Multiple variants of same device
					return "@LA";
				case WelroNiaDeviceType.LevelAdaptor_Differential:	// Multiple variants of same device
					return "@LA";
				case WelroNiaDeviceType.LevelMeter2000:
					return "@L2";
				case WelroNiaDeviceType.Clino2000:
					return "@C2";
				case WelroNiaDeviceType.Clino2000_Single:	// Multiple variants of same device
					return "@C2";
				case WelroNiaDeviceType.Clino2000_Differential:	// Multiple variants of same device
					return "@C2";
				case WelroNiaDeviceType.LevelMeterLight:
					return "@LL";
				case WelroNiaDeviceType.LevelMeterLight_Single:	// Multiple variants of same device
					return "@LL";
				case WelroNiaDeviceType.LevelMeterLight_Differential:	// Multiple variants of same device
					return "@LL";
				case WelroNiaDeviceType.BlueMeterLight:
					return "@BL";
				case WelroNiaDeviceType.BlueMeterLight_Single:	// Multiple variants of same device
					return "@BL";
				case WelroNiaDeviceType.BlueMeterLight_Differential:	// Multiple variants of same device
					return "@BL";
				case WelroNiaDeviceType.TC:
					return "@TC";
				case WelroNiaDeviceType.MiniTC:
					return "@MT";
				case WelroNiaDeviceType.MultiTC:
					return "@MT";
				case WelroNiaDeviceType.MiniTCFunk:
					return "@MF";
				case WelroNiaDeviceType.BlueUSBAdaptor:
					return "@UA";
				case WelroNiaDeviceType.BlueUSBAdaptor2:
					return "@UA";
				case WelroNiaDeviceType.ResistorToRS485Adaptor:
					return "@DA";
				case WelroNiaDeviceType.BluetoothSerialPort:
					return "@BT";
				// This is the only one-character prefix. DeviceTypeOfDeviceName therefore tests
				// just the first character for it instead of comparing three characters.
				case WelroNiaDeviceType.VirtualDevice_Minus:
					return "=";
				// ConvertBasicSerialNrAndAliasDeviceTypeToAliasSerialNr and
				// DeviceTypeAndEnumeratorToSerialNr use null to choose their plain-serial path.
				default:
					return null;
			}
		}

		/// <summary>
		/// Keeps only the low 8 bits of the argument, because the cast truncates in the default
		/// unchecked context. So 0x1FF stores 255 and 256 stores 0.
		/// </summary>
		public void Put_RS485Address_U8(int nByte)
		{
			nRS485Address = (byte)nByte;
		}

		/// <summary>
		/// Sets cSerialNr from a 19-bit number that has already been split off, together with a
		/// type given by the caller, and then derives nSubAddress. A type outside the formatter's
		/// list leaves cSerialNr null.
		/// </summary>
		public void Put_SerialNr_U19(UInt32 nSerialNr19, WelroNiaDeviceType eType)
		{
			// The formatter adds 64 to n / 10000 to get the leading letter. Values below 270000
			// therefore give '@' for 0..9999 and 'A'..'Z' up to 269999. Larger values, up to
			// 524287 for 19 bits, would give characters past 'Z' and are replaced by 0, which
			// formats as "@0000".
			if (nSerialNr19 >= 270000)	// wrong
			{
				nSerialNr19 = 0;
			}
			cSerialNr = SerialNrU19andDeviceTypeToSerialNr((int)nSerialNr19, eType);
			// The sub-address comes from the entry's own eType field, not from the eType argument.
			// The field is not updated here, so a caller that needs both to match sets eType
			// before this call.
			nSubAddress = DeviceTypeToSubAddress(this.eType);
		}


		/// <summary>
		/// Decodes a full 24-bit wire code into both the name and the type. A zero code clears the
		/// name and the type but leaves nSubAddress at its previous value.
		/// </summary>
		public void Put_SerialNr_U24(int nSerialNr24)
		{
			if (nSerialNr24 == 0)
			{
				cSerialNr = null;
				eType = WelroNiaDeviceType.None;
			}
			else
			{
				cSerialNr = SerialNrU24toSerialNr(nSerialNr24);
				// Type and serial string come from the same 24-bit code, so an unsupported type
				// gives both a null serial string and WelroNiaDeviceType.None.
				eType = SerialNrU24toDeviceType(nSerialNr24);
				// The sub-address follows the decoded type: a Zeromatic21_AxisY code sets 2, and
				// None sets 1.
				nSubAddress = DeviceTypeToSubAddress(eType);
			}
		}

		/// <summary>
		/// Decodes like the name part of Put_SerialNr_U24 but keeps only the string. Here the type
		/// bits decide only the suffix and whether the result is null.
		/// </summary>
		public void Put_RelaisNr_U24(int nRelaisNr24)
		{
			if (nRelaisNr24 == 0)
			{
				cRelaisNr = null;
			}
			else
			{
				cRelaisNr = SerialNrU24toSerialNr(nRelaisNr24);
			}
		}

		/// <summary>
		/// Unpacks the status byte: bits 0 and 1 give the port, bit 3 the radio flag and bits 4 to
		/// 7 the member, while bit 2 is not read. Example: 0x5B (0101 1011) gives nPort 3,
		/// fRadioEnable true and nMember 5. Because &gt;&gt; binds tighter than &amp;, the member
		/// line evaluates as (nStatus &gt;&gt; 4) &amp; 0x0f.
		/// </summary>
		public void Put_Status_U8(int nStatus)
		{
			nPort = nStatus & 0x03;
			fRadioEnable = (nStatus & 0x08) > 0;
			nMember = nStatus >> 4 & 0x0f;
		}

		/// <summary>
		/// Returns the number carried in the first five characters of cSerialNr, the inverse of
		/// what SerialNrU19andDeviceTypeToSerialNr builds. It returns 0 when the name is null or
		/// shorter than five characters.
		/// </summary>
		public int Get_SerialNr_U20()
		{
			return SerialNrtoSerialNr19(cSerialNr);
		}


		public static int SerialNrtoSerialNr19(string cSerialNr)
		{
			int SerialNr19 = 0;

			if (cSerialNr != null)
			{
				if (cSerialNr.Length >= 5)
				{
					// Example: "A2345m" gives (65 - 64) * 10000 + 2 * 1000 + 3 * 100 + 4 * 10 + 5
					// = 12345, and the suffix is ignored.
					SerialNr19 =
						(cSerialNr[0] - (char)64) * 10000 +
						(cSerialNr[1] - (char)48) * 1000 +
						(cSerialNr[2] - (char)48) * 100 +
						(cSerialNr[3] - (char)48) * 10 +
						(cSerialNr[4] - (char)48);
				}
			}
			return SerialNr19;
		}


		/// <summary>
		/// Builds a plain device name: one letter and four digits from the number, then the suffix
		/// of the type. It returns null for types not in the switch, which covers None and every
		/// prefixed adaptor or interface type. The callers in this class keep the number below
		/// 270000, so the first character stays within '@'..'Z'.
		/// </summary>
		public static string SerialNrU19andDeviceTypeToSerialNr(int nSerialNr19, WelroNiaDeviceType eType)
		{
			StringBuilder psbSerialNr = new StringBuilder();

			// Ten-thousands become a letter: 12345 / 10000 = 1, plus 64 gives 'A'. The next four
			// lines emit the decimal digits, so 12345 with BlueMETER becomes "A2345m".
			psbSerialNr.Append((char)(nSerialNr19 / 10000 + 64));
			psbSerialNr.Append((char)(nSerialNr19 / 1000 % 10 + 48));
			psbSerialNr.Append((char)(nSerialNr19 / 100 % 10 + 48));
			psbSerialNr.Append((char)(nSerialNr19 / 10 % 10 + 48));
			psbSerialNr.Append((char)(nSerialNr19 % 10 + 48));

			// Port, axis and variant types are accepted here as well as basic types. This lets
			// ConvertBasicSerialNrAndAliasDeviceTypeToAliasSerialNr format alias names through
			// this method.
			switch (eType)
			{
				case WelroNiaDeviceType.NivelSWISS_D:
				case WelroNiaDeviceType.BlueMETER:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
				case WelroNiaDeviceType.BlueTC:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
				case WelroNiaDeviceType.BlueLEVEL:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:
				case WelroNiaDeviceType.Zeromatic21_AxisX:
				case WelroNiaDeviceType.Cube_AxisZ:
				case WelroNiaDeviceType.Zeromatic21_AxisY:
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
				case WelroNiaDeviceType.Zeromatic22_AxisX:
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
				case WelroNiaDeviceType.Zeromatic22_AxisY:
				case WelroNiaDeviceType.ClinoPlus:
				case WelroNiaDeviceType.BlueCLINO:
				case WelroNiaDeviceType.BlueMETER_SIGMA:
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
					psbSerialNr.Append(PostfixStringOfDeviceType(eType));
					break;
				// The five characters already built are dropped on this path.
				default:
					return null;
			}
			return psbSerialNr.ToString();
		}

		/// <summary>
		/// Splits a 24-bit code into the serial number (bits 0 to 18) and the type value (bits 19
		/// to 23) and formats them. Example: for a code of (T &lt;&lt; 19) | 12345, where T is the
		/// numeric value of a listed type, the result is "A2345" followed by that type's suffix.
		/// </summary>
		public static string SerialNrU24toSerialNr(int nSerialNrU24)
		{
			int nSerialNr19;
			int n;

			// Bits above 23 are dropped, so the type value taken below lies in 0..31.
			nSerialNrU24 &= 0xffffff;	// ignore upper bit

			// The mask 0x07ffff keeps the low 19 bits (range 0..524287), and the check below
			// narrows this to the range the formatter can show.
			nSerialNr19 = (nSerialNrU24 & 0x07ffff);

			if (nSerialNr19 >= 270000)	// wrong
			{
				nSerialNr19 = 0;
			}

			// Any value in 0..31 is cast. A value that is not one of the formatter's listed types
			// leads to a null name.
			n = (nSerialNrU24 >> 19);
			return SerialNrU19andDeviceTypeToSerialNr(nSerialNr19, (WelroNiaDeviceType)n);
		}

		public static string DeviceTypeAndEnumeratorToSerialNr(WelroNiaDeviceType eDeviceType, int nEnumerator)
		{
			StringBuilder psbSerialNr = new StringBuilder();
			string PrefixString;

			PrefixString = PrefixStringOfDeviceType(eDeviceType);
			if (PrefixString != null)
			{
				psbSerialNr.Append(PrefixString);
				// The tens and units digits are taken separately, so only the last two decimal
				// digits survive: 107 gives "07", like 7.
				psbSerialNr.Append((char)(nEnumerator / 10 % 10 + 48));
				psbSerialNr.Append((char)(nEnumerator % 10 + 48));
				psbSerialNr.Append(PostfixStringOfDeviceType(eDeviceType));
			}
			else
			{
				// A type without a prefix, such as BlueMETER, gives this fixed six-character text,
				// so this method never returns null.
				psbSerialNr.Append("XXXXXX");
			}
			return psbSerialNr.ToString();
		}

		public static int SerialNrToEnumerator(string cSerialNr)
		{
			return Int32.Parse(cSerialNr.Substring(3, 2));
		}

		/// <summary>
		/// Parses a device name back to its type from its prefix and the exact text from index 5 to
		/// the end. Fewer than five characters give Unknown_Type, exactly five give
		/// SerialNumber_UnknownExtension, and a null name throws. Longer names are tried in a fixed
		/// order: a leading '=', then each three-character prefix, then the plain suffixes.
		/// </summary>
		public static WelroNiaDeviceType DeviceTypeOfDeviceName(string cDeviceName)
		{
			WelroNiaDeviceType eDeviceType;

			if (cDeviceName.Length < 5)
			{
				eDeviceType = WelroNiaDeviceType.Unknown_Type;
			}
			else if (cDeviceName.Length == 5)
			{
				eDeviceType = WelroNiaDeviceType.SerialNumber_UnknownExtension;
			}
			else if (cDeviceName.Length >= 6)
			{
				// the first five digits are serial number without type extensions A..Z
				// e.g. Level12345A

				// alias types are devices of which the SerialNumber 
				// gets from a basic sensor (e.g. real sensor on a cable)
				// e.g. LA12345


				eDeviceType = WelroNiaDeviceType.Unknown_Type;

				// Virtual names are recognized by the first character alone. Their suffix is still
				// read from index 5, so '=' followed by any four characters and then "m" is
				// VirtualDevice_Minus.
				if (cDeviceName[0] == '=')
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.VirtualDevice_Minus)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.VirtualDevice_Minus;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.VirtualDevice_UnknownExtension;
					}
				}

				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.LevelAdaptor)) == 0)
				{
					// Suffix checks compare the whole rest of the name, not just its start. So
					// "@LA07#" is LevelAdaptor, "@LA07#ab" is LevelAdaptor_Differential, and
					// "@LA07#x" is LevelAdaptor_UnknownExtension because a matched prefix never
					// falls through to the plain suffixes.
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelAdaptor)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelAdaptor;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelAdaptor_Single)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelAdaptor_Single;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelAdaptor_Differential)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelAdaptor_Differential;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.LevelAdaptor_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.LevelMeter2000)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelMeter2000)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelMeter2000;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.LevelMeter2000_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.LevelMeterLight)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelMeterLight)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelMeterLight;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelMeterLight_Single)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelMeterLight_Single;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.LevelMeterLight_Differential)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.LevelMeterLight_Differential;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.LevelMeterLight_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.BlueMeterLight)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMeterLight)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.BlueMeterLight;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMeterLight_Single)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.BlueMeterLight_Single;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMeterLight_Differential)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.BlueMeterLight_Differential;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.BlueMeterLight_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.Clino2000)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Clino2000)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.Clino2000;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Clino2000_Single)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.Clino2000_Single;
					}
					else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Clino2000_Differential)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.Clino2000_Differential;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.Clino2000_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.TC)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.TC)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.TC;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.TC_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.MiniTC)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.MiniTC)) == 0)
					{
						// MultiTC shares both the "@MT" prefix and the "#" suffix with MiniTC, so
						// its names are reported as MiniTC. No branch of this method returns
						// MultiTC.
						eDeviceType = WelroNiaDeviceType.MiniTC;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.MiniTC_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.MiniTCFunk)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.MiniTCFunk)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.MiniTCFunk;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.MiniTCFunk_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.BlueUSBAdaptor)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueUSBAdaptor)) == 0)
					{
						// BlueUSBAdaptor2 shares "@UA" and "#" with BlueUSBAdaptor, so its names
						// come back as BlueUSBAdaptor.
						eDeviceType = WelroNiaDeviceType.BlueUSBAdaptor;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.BlueUSBAdaptor_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.ResistorToRS485Adaptor)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.ResistorToRS485Adaptor)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.ResistorToRS485Adaptor;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.ResistorToRS485Adaptor_UnknownExtension;
					}
				}
				else if (String.Compare(cDeviceName.Substring(0, 3), PrefixStringOfDeviceType(WelroNiaDeviceType.BluetoothSerialPort)) == 0)
				{
					if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BluetoothSerialPort)) == 0)
					{
						eDeviceType = WelroNiaDeviceType.BluetoothSerialPort;
					}
					else
					{
						eDeviceType = WelroNiaDeviceType.BluetoothSerialPort_UnknownExtension;
					}
				}

				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA)) == 0)
				{
					// A name without a known prefix is classified only by its suffix, whatever its
					// first five characters are: "A2345S" is BlueMETER_SIGMA and "A2345Ss" is
					// BlueMETER_SIGMA_Single. Because the prefix branches come first, "@LA07m"
					// stays LevelAdaptor_UnknownExtension instead of being read as BlueMETER by
					// its "m" suffix.
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_Single)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_Single;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_Differential1)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_Differential1;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_Differential2)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_Differential2;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_PortA)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_PortA;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_PortB)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_PortB;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_PortC)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_PortC;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_SIGMA_PortD)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_SIGMA_PortD;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueLEVEL_2D_AxisX)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueLEVEL_2D_AxisX;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueLEVEL_2D_AxisY)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueLEVEL_2D_AxisY;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.calsariaCLINO_3D_AxisX)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.calsariaCLINO_3D_AxisX;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.calsariaCLINO_3D_AxisY)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.calsariaCLINO_3D_AxisY;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.calsariaCLINO_3D_AxisZ)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.calsariaCLINO_3D_AxisZ;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_Single)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_Single;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_Differential)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_Differential;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_PortA)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_PortA;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueMETER_PortB)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueMETER_PortB;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueTC)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueTC;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueLEVEL)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueLEVEL;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.BlueCLINO)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.BlueCLINO;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.ZeroPlus)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.ZeroPlus;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.MinilevelNT)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.MinilevelNT;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Zeromatic21_AxisX)) == 0)
				{
					// String.Compare with no options is case-sensitive. That keeps "Rx"
					// (Zeromatic21) apart from "RX" (Zeromatic22), and "Qx" apart from "qx".
					eDeviceType = WelroNiaDeviceType.Zeromatic21_AxisX;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Zeromatic21_AxisY)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.Zeromatic21_AxisY;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Zeromatic22_AxisX)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.Zeromatic22_AxisX;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Zeromatic22_AxisY)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.Zeromatic22_AxisY;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.NivelSWISS_D)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.NivelSWISS_D;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Cube_AxisX)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.Cube_AxisX;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Cube_AxisY)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.Cube_AxisY;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.Cube_AxisZ)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.Cube_AxisZ;
				}
				else if (String.Compare(cDeviceName.Substring(5), PostfixStringOfDeviceType(WelroNiaDeviceType.ClinoPlus)) == 0)
				{
					eDeviceType = WelroNiaDeviceType.ClinoPlus;
				}
				else
				{
					// This also catches the adaptor suffixes "#", "#s" and "#ab" on a name without
					// a known prefix.
					eDeviceType = WelroNiaDeviceType.SerialNumber_UnknownExtension;	// unknown extension or whatever
				}
			}
			else
			{
				eDeviceType = WelroNiaDeviceType.Unknown_Type;
			}
			return eDeviceType;
		}

		/// <summary>
		/// Collapses each variant, port or axis type to one representative of its device, so two
		/// names can be compared by device. Example: BlueMETER_SIGMA_PortC and
		/// BlueMETER_SIGMA_Differential1 both give BlueMETER_SIGMA, and Cube_AxisZ gives
		/// Cube_AxisX.
		/// </summary>
		public static WelroNiaDeviceType DeviceTypeToBasicDeviceType(WelroNiaDeviceType eDeviceType)
		{
			switch (eDeviceType)
			{
				case WelroNiaDeviceType.BlueMETER_SIGMA:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_Single:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:	// Multiple variants of same device
					return WelroNiaDeviceType.BlueMETER_SIGMA;
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:	// Multiple variants of same device
					// Multi-axis devices are represented by their X-axis type, not by a separate
					// base value.
					return WelroNiaDeviceType.BlueLEVEL_2D_AxisX;
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:	// Multiple variants of same device
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:	// Multiple variants of same device
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:	// Multiple variants of same device
					return WelroNiaDeviceType.calsariaCLINO_3D_AxisX;
				case WelroNiaDeviceType.BlueMETER:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_Differential:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_PortA:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_PortB:		// Multiple variants of same device
					return WelroNiaDeviceType.BlueMETER;
				case WelroNiaDeviceType.BlueTC:								// BlueMIX
					return WelroNiaDeviceType.BlueTC;
				case WelroNiaDeviceType.BlueLEVEL:
					return WelroNiaDeviceType.BlueLEVEL;
				case WelroNiaDeviceType.BlueCLINO:
					return WelroNiaDeviceType.BlueCLINO;
				case WelroNiaDeviceType.ZeroPlus:
					return WelroNiaDeviceType.ZeroPlus;
				case WelroNiaDeviceType.MinilevelNT:
					return WelroNiaDeviceType.MinilevelNT;
				case WelroNiaDeviceType.Zeromatic21_AxisX:	// Multiple axis of same device
				case WelroNiaDeviceType.Zeromatic21_AxisY:	// Multiple axis of same device
					return WelroNiaDeviceType.Zeromatic21_AxisX;
				case WelroNiaDeviceType.Zeromatic22_AxisX:	// Multiple axis of same device
				case WelroNiaDeviceType.Zeromatic22_AxisY:	// Multiple axis of same device
					return WelroNiaDeviceType.Zeromatic22_AxisX;
				case WelroNiaDeviceType.ClinoPlus:
					return WelroNiaDeviceType.ClinoPlus;
				case WelroNiaDeviceType.NivelSWISS_D:
					return WelroNiaDeviceType.NivelSWISS_D;
				case WelroNiaDeviceType.Cube_AxisX:	// Multiple axis of same device
				case WelroNiaDeviceType.Cube_AxisY:	// Multiple axis of same device
				case WelroNiaDeviceType.Cube_AxisZ:	// Multiple axis of same device
					return WelroNiaDeviceType.Cube_AxisX;
				case WelroNiaDeviceType.LevelAdaptor:
				case WelroNiaDeviceType.LevelAdaptor_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.LevelAdaptor_Differential:	// Multiple variants of same device
					return WelroNiaDeviceType.LevelAdaptor;
				case WelroNiaDeviceType.LevelMeter2000:
					return WelroNiaDeviceType.LevelMeter2000;
				case WelroNiaDeviceType.Clino2000:
				case WelroNiaDeviceType.Clino2000_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.Clino2000_Differential:	// Multiple variants of same device
					return WelroNiaDeviceType.Clino2000;
				case WelroNiaDeviceType.LevelMeterLight:
				case WelroNiaDeviceType.LevelMeterLight_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.LevelMeterLight_Differential:	// Multiple variants of same device
					return WelroNiaDeviceType.LevelMeterLight;
				case WelroNiaDeviceType.BlueMeterLight:
				case WelroNiaDeviceType.BlueMeterLight_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMeterLight_Differential:	// Multiple variants of same device
					return WelroNiaDeviceType.BlueMeterLight;
				case WelroNiaDeviceType.TC:
					return WelroNiaDeviceType.TC;
				case WelroNiaDeviceType.MiniTC:
				case WelroNiaDeviceType.MultiTC:		// Multiple variants of same device
					// MultiTC collapses to MiniTC, which is also what DeviceTypeOfDeviceName
					// reports for its names.
					return WelroNiaDeviceType.MiniTC;
				case WelroNiaDeviceType.BlueUSBAdaptor:
				case WelroNiaDeviceType.BlueUSBAdaptor2:
					return WelroNiaDeviceType.BlueUSBAdaptor;
				case WelroNiaDeviceType.ResistorToRS485Adaptor:		// @DA
					return WelroNiaDeviceType.ResistorToRS485Adaptor;
				case WelroNiaDeviceType.BluetoothSerialPort:	// Multiple device types
					return WelroNiaDeviceType.BluetoothSerialPort;
				case WelroNiaDeviceType.VirtualDevice_Minus:	// =m
					return WelroNiaDeviceType.VirtualDevice_Minus;
				default:
					// None and the _UnknownExtension types land here as well, so two names that
					// cannot be parsed reduce to the same value.
					return WelroNiaDeviceType.Unknown_Type;
			}
		}

		/// <summary>
		/// Takes the type value from bit 19 upward and keeps it only if it is one of the 21 types
		/// listed, otherwise returns None. Those 21 are exactly the types for which
		/// IsBlueSYSTEMDevice or IsLegacyDevice returns true. Port and variant values, which
		/// SerialNrU19andDeviceTypeToSerialNr can format, give None here. The code is not masked to
		/// 24 bits first, so higher bits take part in the value.
		/// </summary>
		public static WelroNiaDeviceType SerialNrU24toDeviceType(int nSerialNrU24)
		{
			WelroNiaDeviceType eDeviceType = (WelroNiaDeviceType)(nSerialNrU24 >> 19);

			switch (eDeviceType)
			{
				case WelroNiaDeviceType.NivelSWISS_D:
				case WelroNiaDeviceType.BlueMETER:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
				case WelroNiaDeviceType.BlueTC:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
				case WelroNiaDeviceType.BlueLEVEL:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:
				case WelroNiaDeviceType.Zeromatic21_AxisX:
				case WelroNiaDeviceType.Cube_AxisZ:
				case WelroNiaDeviceType.Zeromatic21_AxisY:
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
				case WelroNiaDeviceType.Zeromatic22_AxisX:
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:
				case WelroNiaDeviceType.Zeromatic22_AxisY:
				case WelroNiaDeviceType.ClinoPlus:
				case WelroNiaDeviceType.BlueCLINO:
				case WelroNiaDeviceType.BlueMETER_SIGMA:
					break;
				default:
					eDeviceType = WelroNiaDeviceType.None;
					break;
			}
			return eDeviceType;
		}

		/// <summary>
		/// Derives the name of an alias entry (a port, axis or variant) from the name of its basic
		/// device. Both types are reduced with DeviceTypeToBasicDeviceType. If they differ, or the
		/// device has no alias form, the result is the first five characters of the basic name plus
		/// "?". A name shorter than five characters always ends in ArgumentOutOfRangeException from
		/// the StringBuilder constructor, and a null name throws in DeviceTypeOfDeviceName.
		/// </summary>
		public static string ConvertBasicSerialNrAndAliasDeviceTypeToAliasSerialNr(string cBasicSerialNr, WelroNiaDeviceType eAliasDeviceType)
		{
			WelroNiaDeviceType eBasicDeviceType;
			int nSerialNr19;

			// Example: "A2345m" parses as BlueMETER, which is already its own basic type.
			eBasicDeviceType = DeviceTypeToBasicDeviceType(DeviceTypeOfDeviceName(cBasicSerialNr));

			if (eBasicDeviceType == DeviceTypeToBasicDeviceType(eAliasDeviceType))
			{
				// A null prefix marks a plain-serial device. Its alias keeps the serial number and
				// takes the alias type's own suffix.
				if (PrefixStringOfDeviceType(eBasicDeviceType) == null)
				{
					switch (eBasicDeviceType)
					{
						case WelroNiaDeviceType.BlueMETER:
						case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
						case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
						case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
						case WelroNiaDeviceType.Cube_AxisX:
						case WelroNiaDeviceType.Cube_AxisY:
						case WelroNiaDeviceType.Zeromatic21_AxisX:
						case WelroNiaDeviceType.Cube_AxisZ:
						case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
						case WelroNiaDeviceType.Zeromatic22_AxisX:
						case WelroNiaDeviceType.BlueMETER_SIGMA:
								// Example: basic "A2345m" with alias BlueMETER_PortB rebuilds
								// 12345 into "A2345mb". Basic "A2345S" with alias
								// BlueMETER_SIGMA_PortC gives "A2345Sc".
								nSerialNr19 = SerialNrtoSerialNr19(cBasicSerialNr);
								return SerialNrU19andDeviceTypeToSerialNr(nSerialNr19, eAliasDeviceType);
						default:
							// Plain-serial devices with no alias form here get "?": "A2345B"
							// (BlueLEVEL) with alias BlueLEVEL gives "A2345?". Unknown_Type on
							// both sides also ends here.
							StringBuilder psbAliasSerialNr = new StringBuilder(cBasicSerialNr, 0, 5, 8);
							psbAliasSerialNr.Append(PostfixStringOfDeviceType(WelroNiaDeviceType.NoOrWrongAliasDeviceType));
							return psbAliasSerialNr.ToString();
					}
				}
				else
				{
					switch (eBasicDeviceType)
					{
						case WelroNiaDeviceType.LevelAdaptor:
						case WelroNiaDeviceType.LevelMeter2000:
						case WelroNiaDeviceType.Clino2000:
						case WelroNiaDeviceType.LevelMeterLight:
						case WelroNiaDeviceType.BlueMeterLight:
							// Prefixed adaptor families keep the prefix and the two enumerator
							// digits and swap the suffix, so "@LA07#" with
							// LevelAdaptor_Differential gives "@LA07#ab". A capacity of 8 fits
							// five characters plus "#ab".
							StringBuilder psbAliasSerialNr = new StringBuilder(cBasicSerialNr, 0, 5, 8);
							psbAliasSerialNr.Append(PostfixStringOfDeviceType(eAliasDeviceType));
							return psbAliasSerialNr.ToString();
						default:
							// The other prefixed types have no alias form and get "?". These are
							// TC, MiniTC, MiniTCFunk, the USB, resistor and Bluetooth adaptors,
							// and the virtual device.
							psbAliasSerialNr = new StringBuilder(cBasicSerialNr, 0, 5, 8);
							psbAliasSerialNr.Append(PostfixStringOfDeviceType(WelroNiaDeviceType.NoOrWrongAliasDeviceType));
							return psbAliasSerialNr.ToString();
					}
				}
			}
			else
			{
				// Example of a mismatch: "A2345m" with alias Cube_AxisY gives "A2345?".
				StringBuilder psbAliasSerialNr = new StringBuilder(cBasicSerialNr, 0, 5, 8);
				psbAliasSerialNr.Append(PostfixStringOfDeviceType(WelroNiaDeviceType.NoOrWrongAliasDeviceType));
				return psbAliasSerialNr.ToString();
			}
		}

		/// <summary>
		/// Chooses the distinct message types needed for the named devices. Each name is parsed
		/// with DeviceTypeOfDeviceName and mapped to a message type, names that map to None are
		/// skipped, and the list is sorted with MsgTypeComparer. A null list, or one in which no
		/// name maps to a type, yields all nine message types instead. A null element throws inside
		/// DeviceTypeOfDeviceName.
		/// </summary>
		public static List<WelroNiaMsgType> InterfaceDeviceNamesToMsgTypes(List<string> aDeviceNames)
		{
			int i;
			WelroNiaMsgType eMsgType;

			List<WelroNiaMsgType> aMsgTypes = new List<WelroNiaMsgType>();

			if (aDeviceNames != null)
			{
				for (i = 0; i < aDeviceNames.Count; i++)
				{
					// Only exact types count. The _UnknownExtension results, MiniTC,
					// BlueUSBAdaptor and the other unlisted types fall to None.
					switch (DeviceTypeOfDeviceName(aDeviceNames[i]))
					{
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
							eMsgType = WelroNiaMsgType.WelroNiaExtFrame_9600;
							break;
						case WelroNiaDeviceType.ZeroPlus:
						case WelroNiaDeviceType.MinilevelNT:
						case WelroNiaDeviceType.Zeromatic21_AxisX:
						case WelroNiaDeviceType.Zeromatic21_AxisY:
						case WelroNiaDeviceType.Zeromatic22_AxisX:
						case WelroNiaDeviceType.Zeromatic22_AxisY:
						case WelroNiaDeviceType.ClinoPlus:
						case WelroNiaDeviceType.BlueUSBAdaptor2:
							eMsgType = WelroNiaMsgType.WelroNia_9600;
							break;
						case WelroNiaDeviceType.LevelAdaptor:
						case WelroNiaDeviceType.LevelAdaptor_Single:
						case WelroNiaDeviceType.LevelAdaptor_Differential:
							eMsgType = WelroNiaMsgType.Leveladaptor;
							break;
						case WelroNiaDeviceType.LevelMeter2000:
							eMsgType = WelroNiaMsgType.Levelmeter2000;
							break;
						case WelroNiaDeviceType.Clino2000:
						case WelroNiaDeviceType.Clino2000_Single:
						case WelroNiaDeviceType.Clino2000_Differential:
							eMsgType = WelroNiaMsgType.Clino2000;
							break;
						case WelroNiaDeviceType.LevelMeterLight:
						case WelroNiaDeviceType.LevelMeterLight_Single:
						case WelroNiaDeviceType.LevelMeterLight_Differential:
						case WelroNiaDeviceType.BlueMeterLight:
						case WelroNiaDeviceType.BlueMeterLight_Single:
						case WelroNiaDeviceType.BlueMeterLight_Differential:
							eMsgType = WelroNiaMsgType.LevelmeterBluemeterLight;
							break;
						case WelroNiaDeviceType.TC:
							eMsgType = WelroNiaMsgType.WelroNia_9600_OverTC;
							break;
						case WelroNiaDeviceType.MiniTCFunk:
							eMsgType = WelroNiaMsgType.MiniTCFunk;
							break;
						case WelroNiaDeviceType.BluetoothSerialPort:
							eMsgType = WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth;
							break;
						default:
							eMsgType = WelroNiaMsgType.None;
							break;
					}
					// This step drops None and duplicates. For example, ["A2345m", "B0001S",
					// "@LA07#s"] yields only WelroNiaExtFrame_9600 and Leveladaptor.
					switch (eMsgType)
					{
						case WelroNiaMsgType.Levelmeter2000:
						case WelroNiaMsgType.WelroNia_9600:
						case WelroNiaMsgType.WelroNiaExtFrame_9600:
						case WelroNiaMsgType.Clino2000:
						case WelroNiaMsgType.LevelmeterBluemeterLight:
						case WelroNiaMsgType.Leveladaptor:
						case WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth:
						case WelroNiaMsgType.WelroNia_9600_OverTC:
						case WelroNiaMsgType.MiniTCFunk:
							if (!aMsgTypes.Contains(eMsgType))
							{
								aMsgTypes.Add(eMsgType);
							}
							break;
					}
				}
			}

			// The fallback is the same nine message types that the mapping above can produce.
			if (aMsgTypes.Count == 0)
			{
				aMsgTypes.Add(WelroNiaMsgType.Levelmeter2000);
				aMsgTypes.Add(WelroNiaMsgType.Clino2000);
				aMsgTypes.Add(WelroNiaMsgType.LevelmeterBluemeterLight);
				aMsgTypes.Add(WelroNiaMsgType.Leveladaptor);
				aMsgTypes.Add(WelroNiaMsgType.WelroNia_9600_OverTC);
				aMsgTypes.Add(WelroNiaMsgType.WelroNia_9600);
				aMsgTypes.Add(WelroNiaMsgType.WelroNiaExtFrame_9600);
				aMsgTypes.Add(WelroNiaMsgType.WelroNiaExtFrame_9600_OverBluetooth);
				aMsgTypes.Add(WelroNiaMsgType.MiniTCFunk);
			}

			// After sorting, the order depends only on the enum values, not on the order of the
			// names or of the fallback list.
			aMsgTypes.Sort(new MsgTypeComparer());

			return aMsgTypes;
		}


		/// <summary>
		/// Orders message types by their underlying enum values, in ascending order, and returns 0
		/// for equal values.
		/// </summary>
		internal class MsgTypeComparer : IComparer<WelroNiaMsgType>
		{
			public int Compare(WelroNiaMsgType x, WelroNiaMsgType y)
			{
				if (x < y)
				{
					return -1;
				}
				else if (x > y)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Gives the RS485 sub-address of an alias on its elementary device: port or axis A/X is 1,
		/// B/Y is 2, C/Z is 3 and D is 4. BlueMETER_SIGMA_Differential2 shares 3 with PortC.
		/// </summary>
		public static int DeviceTypeToSubAddress(WelroNiaDeviceType eDeviceType)
		{
			switch (eDeviceType)
			{
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
					return 4;
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:	// three axis device
				case WelroNiaDeviceType.Cube_AxisZ:	// three axis device
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:	// dual device, PortC
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:	// dual device, PortC
					return 3;
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:	// dual axis device / dual sensor device
				case WelroNiaDeviceType.Cube_AxisY:	// dual axis device / dual sensor device
				case WelroNiaDeviceType.Zeromatic21_AxisY:	// dual axis device / dual sensor device
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:	// dual device, dual axis
				case WelroNiaDeviceType.Zeromatic22_AxisY:	// dual axis device / dual sensor device
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:	// dual device, PortB
				case WelroNiaDeviceType.BlueMETER_PortB:	// dual device, PortB
					return 2;
				case WelroNiaDeviceType.BlueLEVEL:	// dual axis device
				case WelroNiaDeviceType.Zeromatic21_AxisX:		// two axis sensories
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:	// dual device, dual axis
				case WelroNiaDeviceType.Zeromatic22_AxisX:		// two axis sensories
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:	// dual device, PortA	Single port
				case WelroNiaDeviceType.BlueMETER_Single:		// dual device, PortA	Single port
				case WelroNiaDeviceType.BlueMETER_Differential:	// dual device, PortA
				case WelroNiaDeviceType.BlueMETER_PortA:		// dual device, PortA
				// The cases above this default change nothing, because the default returns 1 for
				// every other type, None included.
				default:
					return 1;
			}
		}
		/// <summary>
		/// Tells whether the entry is a basic device with a name. Port and variant types return
		/// false. The listed basic types return true only when cSerialNr is set. Every other type
		/// returns false, including None, the _UnknownExtension types and the interface adaptors.
		/// </summary>
		public bool IsValid()
		{
			switch (eType)
			{
				case WelroNiaDeviceType.BlueMETER_SIGMA_Single:
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
				case WelroNiaDeviceType.BlueMETER_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_Differential:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_PortA:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_PortB:		// Multiple variants of same device
				case WelroNiaDeviceType.LevelAdaptor_Single:			// Multiple variants of same device
				case WelroNiaDeviceType.LevelAdaptor_Differential:		// Multiple variants of same device
					return false;

				case WelroNiaDeviceType.NivelSWISS_D:
				case WelroNiaDeviceType.BlueMETER:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
				case WelroNiaDeviceType.BlueTC:								// BlueMIX
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
				case WelroNiaDeviceType.BlueLEVEL:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:
				case WelroNiaDeviceType.Zeromatic21_AxisX:		// two axis sensories
				case WelroNiaDeviceType.Cube_AxisZ:
				case WelroNiaDeviceType.Zeromatic21_AxisY:		// two axis sensories
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:	// dual device, dual axis
				case WelroNiaDeviceType.Zeromatic22_AxisX:		// two axis sensories, two sensors
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:	// dual device, dual axis
				case WelroNiaDeviceType.Zeromatic22_AxisY:		// two axis sensories, two sensors
				case WelroNiaDeviceType.ClinoPlus:
				case WelroNiaDeviceType.BlueCLINO:
				case WelroNiaDeviceType.BlueMETER_SIGMA:
				case WelroNiaDeviceType.LevelAdaptor:
				case WelroNiaDeviceType.LevelMeter2000:
				case WelroNiaDeviceType.Clino2000:
				case WelroNiaDeviceType.LevelMeterLight:
				case WelroNiaDeviceType.BlueMeterLight:
					// A listed basic type still fails here when its name is null, for example
					// after Put_SerialNr_U19 was given a type the formatter does not list.
					if (this.cSerialNr != null)
						return true;
					else
						return false;

				default:
					return false;
			}
		}
		/// <summary>
		/// Tells whether the type counts as a measuring device. For the multi-port families
		/// (BlueMETER, BlueMETER_SIGMA, LevelAdaptor, Clino2000, LevelMeterLight, BlueMeterLight),
		/// only the variant types count and the basic type does not. This is the reverse of
		/// IsValid, which accepts only the basic type. LevelMeter2000, BlueTC, the adaptors and
		/// None return false.
		/// </summary>
		public bool IsMeasuringDevice()
		{
			switch (eType)
			{
				case WelroNiaDeviceType.NivelSWISS_D:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
				case WelroNiaDeviceType.BlueLEVEL:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:						// three axis device
				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:								// dual axis device / dual sensor device
				case WelroNiaDeviceType.Zeromatic21_AxisX:		// two axis sensories
				case WelroNiaDeviceType.Cube_AxisZ:								// three axis device
				case WelroNiaDeviceType.Zeromatic21_AxisY:		// two axis sensories
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:	// dual device, dual axis
				case WelroNiaDeviceType.Zeromatic22_AxisX:		// two axis sensories, two sensors
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:	// dual device, dual axis
				case WelroNiaDeviceType.Zeromatic22_AxisY:		// two axis sensories, two sensors
				case WelroNiaDeviceType.ClinoPlus:
				case WelroNiaDeviceType.BlueCLINO:
				case WelroNiaDeviceType.BlueMETER_SIGMA_Single:
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential1:
				case WelroNiaDeviceType.BlueMETER_SIGMA_Differential2:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortA:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortB:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortC:
				case WelroNiaDeviceType.BlueMETER_SIGMA_PortD:
				case WelroNiaDeviceType.BlueMETER_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_Differential:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_PortA:		// Multiple variants of same device
				case WelroNiaDeviceType.BlueMETER_PortB:		// Multiple variants of same device
				case WelroNiaDeviceType.LevelAdaptor_Single:			// Multiple variants of same device
				case WelroNiaDeviceType.LevelAdaptor_Differential:		// Multiple variants of same device

				case WelroNiaDeviceType.Clino2000_Single:				// Multiple port/ variants of same device
				case WelroNiaDeviceType.Clino2000_Differential:		// Multiple variants of same device
				case WelroNiaDeviceType.LevelMeterLight_Single:		// Multiple variants of same device
				case WelroNiaDeviceType.LevelMeterLight_Differential:	// Multiple variants of same device
				case WelroNiaDeviceType.BlueMeterLight_Single:			// Multiple variants of same device
				case WelroNiaDeviceType.BlueMeterLight_Differential:	// Multiple variants of same device
				case WelroNiaDeviceType.VirtualDevice_Minus:	// m
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Returns true for 11 types. Together with the 10 types of IsLegacyDevice, these make up
		/// the 21 types that SerialNrU24toDeviceType accepts, with no type in both sets. Variant,
		/// port and adaptor types return false from both methods.
		/// </summary>
		public bool IsBlueSYSTEMDevice()
		{
			switch (eType)
			{
				case WelroNiaDeviceType.NivelSWISS_D:
				case WelroNiaDeviceType.BlueMETER:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
				case WelroNiaDeviceType.BlueTC:								// BlueMIX
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
				case WelroNiaDeviceType.BlueLEVEL:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:	// dual device, dual axis
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:	// dual device, dual axis
				case WelroNiaDeviceType.BlueCLINO:
				case WelroNiaDeviceType.BlueMETER_SIGMA:
					return true;

				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:
				case WelroNiaDeviceType.Zeromatic21_AxisX:		// two axis sensories
				case WelroNiaDeviceType.Cube_AxisZ:
				case WelroNiaDeviceType.Zeromatic21_AxisY:		// two axis sensories
				case WelroNiaDeviceType.Zeromatic22_AxisX:		// two axis sensories, two sensors
				case WelroNiaDeviceType.Zeromatic22_AxisY:		// two axis sensories, two sensors
				case WelroNiaDeviceType.ClinoPlus:
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns true for the 10 types that complete the SerialNrU24toDeviceType set: ZeroPlus,
		/// MinilevelNT, ClinoPlus and the Cube and Zeromatic axes. It looks only at eType and does
		/// not read fLocalLegacyDevice.
		/// </summary>
		public bool IsLegacyDevice()
		{
			switch (eType)
			{
				case WelroNiaDeviceType.ZeroPlus:
				case WelroNiaDeviceType.Cube_AxisX:
				case WelroNiaDeviceType.MinilevelNT:
				case WelroNiaDeviceType.Cube_AxisY:
				case WelroNiaDeviceType.Zeromatic21_AxisX:		// two axis sensories
				case WelroNiaDeviceType.Cube_AxisZ:
				case WelroNiaDeviceType.Zeromatic21_AxisY:		// two axis sensories
				case WelroNiaDeviceType.Zeromatic22_AxisX:		// two axis sensories, two sensors
				case WelroNiaDeviceType.Zeromatic22_AxisY:		// two axis sensories, two sensors
				case WelroNiaDeviceType.ClinoPlus:
					return true;

				case WelroNiaDeviceType.NivelSWISS_D:
				case WelroNiaDeviceType.BlueMETER:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
				case WelroNiaDeviceType.BlueTC:								// BlueMIX
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisY:
				case WelroNiaDeviceType.BlueLEVEL:
				case WelroNiaDeviceType.calsariaCLINO_3D_AxisZ:
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:	// dual device, dual axis
				case WelroNiaDeviceType.BlueLEVEL_2D_AxisY:	// dual device, dual axis
				case WelroNiaDeviceType.BlueCLINO:
				case WelroNiaDeviceType.BlueMETER_SIGMA:
				default:
					return false;
			}
		}
	}
}
