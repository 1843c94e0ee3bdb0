/*
 * Appends trace output to a text file and formats program data as short strings for it. Each write
 * opens the file for appending, or creates it, then writes, flushes and closes it within one call.
 * Any exception is swallowed, so the write methods never throw to the caller. Methods without a
 * path use WelroNiaTrace.txt relative to the current working directory; the overloads take a full
 * path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Calsaria {
	public class WelroNiaTrace {
		/// <summary>
		/// WelroNiaTrace.Object(this, "SetInclinationType", obj);
		/// </summary>
		/// <param name="cLabel"></param>
		/// <param name="cText "></param>
		/// <param name="obj  "></param>
		public static void Object(string cLabel, string cText, object obj) {
		}

		/// <summary>
		/// Because the file is reopened and closed on each call, every character reaches the file
		/// before the method returns.
		/// </summary>
		public static void TraceChar(char nData) {
			string cPath = "WelroNiaTrace.txt";
			try {
				StreamWriter tw;
				if (File.Exists(cPath))
					tw = new StreamWriter(cPath, true);
				else
					tw = File.CreateText(cPath);

				if (tw != null) {
					tw.Write(nData);
					tw.Flush();
					tw.Close();
				}
			} catch {}
		}

		/// <summary>
		/// The number is wrapped in angle brackets: 42 with fEndOfLine true writes &lt;42&gt;
		/// followed by CR LF.
		/// </summary>
		public static void TraceNumber(int nValue, bool fEndOfLine) {
			string cPath = "WelroNiaTrace.txt";
			try {
				StreamWriter tw;
				if (File.Exists(cPath))
					tw = new StreamWriter(cPath, true);
				else
					tw = File.CreateText(cPath);

				if (tw != null) {
					tw.Write('<');
					tw.Write(nValue.ToString());
					tw.Write('>');
					if (fEndOfLine) {
						tw.Write('\r');
						tw.Write('\n');
					}
					tw.Flush();
					tw.Close();
				}
			} catch {}
		}

		/// <summary>
		/// A missing file is left alone, and a delete that fails, such as on a locked file, is
		/// ignored.
		/// </summary>
		public static void ClearTraceFile() {
			string cPath = "WelroNiaTrace.txt";
			try {
				if (File.Exists(cPath)) {
					File.Delete(cPath);
				}
			} catch {}
		}

		public static void ClearTraceFile(string cFullTracePath) {
			try {
				if (File.Exists(cFullTracePath)) {
					File.Delete(cFullTracePath);
				}
			} catch {}
		}

		/// <summary>
		/// The CR LF goes before the text, so lines are started rather than ended, and the file's
		/// first line can be empty.
		/// </summary>
		public static void TraceString(bool fStartOfLine, string cText) {
			string cPath = "WelroNiaTrace.txt";
			try {
				StreamWriter tw;
				if (File.Exists(cPath))
					tw = new StreamWriter(cPath, true);
				else
					tw = File.CreateText(cPath);

				if (tw != null) {
					if (fStartOfLine) {
						tw.Write('\r');
						tw.Write('\n');
					}
					tw.Write(cText);
					tw.Flush();
					tw.Close();
				}
			} catch {}
		}
		public static void TraceString(string cFullTracePath,
								bool fStartOfLine,
								string cText) {
			try {
				StreamWriter tw;
				if (File.Exists(cFullTracePath))
					tw = new StreamWriter(cFullTracePath, true);
				else
					tw = File.CreateText(cFullTracePath);

				if (tw != null) {
					if (fStartOfLine) {
						tw.Write('\r');
						tw.Write('\n');
					}
					tw.Write(cText);
					tw.Flush();
					tw.Close();
				}
			} catch {}
		}

		/// <summary>
		/// Example: ["a", "b"] gives "{ a, b }"; null or an empty list gives "{ }".
		/// </summary>
		public static string NamesToString(List<string> aNames) {
			StringBuilder sb = new StringBuilder("{");
			if (aNames != null) {
				for (int nIndex = 0; nIndex < aNames.Count; nIndex++) {
					if (nIndex == 0) {
						sb.Append(" ");
					} else {
						sb.Append(", ");
					}
					sb.Append(aNames[nIndex]);
				}
			}
			sb.Append(" }");
			return sb.ToString();
		}

		/// <summary>
		/// Same layout as NamesToString, using each element's ToString.
		/// </summary>
		public static string SwitchBoxPowerStatesToString(
						List<WelroNiaSwitchBoxPowerState> aWelroNiaSwitchBoxPowerState) {
			StringBuilder sb = new StringBuilder("{");
			if (aWelroNiaSwitchBoxPowerState != null) {
				for (int nIndex = 0; nIndex < aWelroNiaSwitchBoxPowerState.Count; nIndex++) {
					if (nIndex == 0) {
						sb.Append(" ");
					} else {
						sb.Append(", ");
					}
					sb.Append(aWelroNiaSwitchBoxPowerState[nIndex].ToString());
				}
			}
			sb.Append(" }");
			return sb.ToString();
		}

		/// <summary>
		/// Hex digits and '~' pass through unchanged. CR shows as r and '#' as itself, each
		/// followed by a line break. A zero byte shows as '*', 'U' as '_', and '*' as 'T', which
		/// keeps it distinct from zero. Anything else shows as '?'.
		/// </summary>
		public static string ByteToString(byte nByte) {
			StringBuilder sb = new StringBuilder();
			if (nByte >= (byte)'0' && nByte <= (byte)'9') {
				sb.Append((char)nByte);
			} else if (nByte >= (byte)'A' && nByte <= (byte)'F') {
				sb.Append((char)nByte);
			} else if (nByte == (byte)'~') {
				sb.Append("~");
			} else if (nByte == (byte)'\r') {
				sb.Append("r");
				sb.Append('\r');
				sb.Append('\n');
			} else if (nByte == 0) {
				sb.Append("*");
			} else if (nByte == (byte)'#') {
				sb.Append("#");
				sb.Append('\r');
				sb.Append('\n');
			} else if (nByte == (byte)'U') {
				sb.Append("_");
			} else if (nByte == (byte)'*') {
				sb.Append("T");
			} else {
				sb.Append("?");
			}
			return sb.ToString();
		}
		/// <summary>
		/// Each byte is cut to 7 bits first, so 0xC1 reads as 'A'. Unlike ByteToString, unmatched
		/// bytes are dropped and CR shows as '#'. nSize must not exceed the array length. Example:
		/// '1', '2', CR with nSize 3 gives "{12# }".
		/// </summary>
		public static string BytesToString(byte[] lpBytes, int nSize) {
			StringBuilder sb = new StringBuilder("{");
			if (lpBytes != null) {
				for (int nIndex = 0; nIndex < nSize; nIndex++) {
					byte nByte = (byte)(lpBytes[nIndex] & 127);
					if (nByte >= (byte)'0' && nByte <= (byte)'9') {
						sb.Append((char)nByte);
					} else if (nByte >= (byte)'A' && nByte <= (byte)'F') {
						sb.Append((char)nByte);
					} else if (nByte == (byte)'~') {
						sb.Append("~");
					} else if (nByte == (byte)'\r') {
						sb.Append("#");
					} else if (nByte == 0x40) { // ~0x40 written as "i"
						sb.Append("i");
					} else if (nByte == 0x7C) { // ~0x7C written as "a"
						sb.Append("a");
					} else if (nByte == 0x78) { // ~0x78 written as "b"
						sb.Append("b");
					} else if (nByte == 0x70) { // ~0x70 written as "c"
						sb.Append("c");
					} else if (nByte == 0x60) { // ~0x60 written as "d"
						sb.Append("d");
					}
				}
			}
			sb.Append(" }");
			return sb.ToString();
		}

		/// <summary>
		/// Non-positive spans print as the raw number. Positive spans become a DateTime counted
		/// from year 1, and only the time of day is shown, so 25 hours (900000000000 ticks) prints
		/// as 01:00:00.000.
		/// </summary>
		public static string TimeSpanToString(long nTimeSpan) {
			if (nTimeSpan <= 0) {
				return nTimeSpan.ToString();
			} else {
				//
				// Bug fixed on 20091223
				// 
				// The "0" number in the word '\\0' was not suppressed.
				// This results in "Number of days::Number of hours::Number of minutes::Number of seconds.Nf milliseconds"
				// instead of "Number od seconds.Nf milliseconds". For branch by stretched file path names, this characters
				// must be avoided.
				//
				return new DateTime(nTimeSpan).ToString("HH\\:mm\\:ss\\.fff");
			}
		}

		/// <summary>
		/// The ticks are read as UTC and shown in local time, so the output shifts with the
		/// machine's time zone.
		/// </summary>
		public static string DateTimeToString(long nDateTime) {
			if (nDateTime <= 0) {
				return nDateTime.ToString();
			} else {
				//
				// Bug fixed on 20091223
				// 
				// The "0" or "-" number in the word '\\0' was not suppressed.
				// This results in "Number of days::Number of hours::Number of minutes::Number of seconds.Nf milliseconds"
				// instead of "Number od seconds.Nf milliseconds". For branch by stretched file path names, this characters
				// must be avoided.
				//
				//
				// Format is defined in UTC time ofset !!!!!!!!!!!!!!!
				//
				System.DateTime utcDateTime = new DateTime(nDateTime, System.DateTimeKind.Utc);
				System.DateTime localDateTime = utcDateTime.ToLocalTime();
				// The backslash escapes make T, the colons and the dot literal characters instead
				// of culture-dependent separators.
				return localDateTime.ToString("yyyyMMdd\\THH\\:mm\\:ss\\.fff");
			}
		}
		/// <summary>
		/// Gives lowercase text, unlike bool.ToString, which returns True or False.
		/// </summary>
		public static string BooleanToString(bool fBoolean) {
			if (fBoolean) {
				return "true";
			} else {
				return "false";
			}
		}
		public static string IntegerToString(long nInteger) {
			return nInteger.ToString();
		}
		/// <summary>
		/// Only the count is shown: three values give "[ 3 ]", and null gives "[  ]". The methods
		/// below use the same layout.
		/// </summary>
		public static string ValuesToString(List<WelroNiaValue> aValues) {
			StringBuilder sb = new StringBuilder("[ ");
			if (aValues != null) {
				sb.Append(WelroNiaTrace.IntegerToString(aValues.Count));
			}
			sb.Append(" ]");
			return sb.ToString();
		}
		public static string ValuesToString(List<WelroNiaRawCalibRecord> aValues) {
			StringBuilder sb = new StringBuilder("[ ");
			if (aValues != null) {
				sb.Append(WelroNiaTrace.IntegerToString(aValues.Count));
			}
			sb.Append(" ]");
			return sb.ToString();
		}
		public static string EepromDataToString(List<WelroNiaEepromData> aEepromData) {
			StringBuilder sb = new StringBuilder("[ ");
			if (aEepromData != null) {
				sb.Append(WelroNiaTrace.IntegerToString(aEepromData.Count));
			}
			sb.Append(" ]");
			return sb.ToString();
		}
		public static string TransferMsgToString(List<WelroNiaTransferMsg> aTransferMsg) {
			StringBuilder sb = new StringBuilder("[ ");
			if (aTransferMsg != null) {
				sb.Append(WelroNiaTrace.IntegerToString(aTransferMsg.Count));
			}
			sb.Append(" ]");
			return sb.ToString();
		}
	}
}
