/*
 * Assembles a 32-bit value one byte at a time and reads it as a float, a 16-bit number or a 20-bit
 * number through WelroNiaUNION32 fields. Each byte slot has a flag and a timestamp. On the float
 * path, a byte written to an occupied slot first moves the previous byte, flag and time into the
 * matching old slot. The static helpers convert between four-byte arrays and floats without using
 * instance state.
 */
namespace Calsaria {
	internal class WelroNiaNumberBuilder {
		WelroNiaUNION32 uNewUNION32;
		public bool fNewU8_0;
		public bool fNewU8_1;
		public bool fNewU8_2;
		public bool fNewU8_3;
		long nNewTIME_0;
		long nNewTIME_1;
		long nNewTIME_2;
		long nNewTIME_3;
		WelroNiaUNION32 uOldUNION32;
		public bool fOldU8_0;
		public bool fOldU8_1;
		public bool fOldU8_2;
		public bool fOldU8_3;
		long nOldTIME_0;
		long nOldTIME_1;
		long nOldTIME_2;
		long nOldTIME_3;
		public WelroNiaNumberBuilder() {
			uNewUNION32.nF32 = 0;
			fNewU8_0 = false;
			fNewU8_1 = false;
			fNewU8_2 = false;
			fNewU8_3 = false;
		}
		/// <summary>
		/// The value is narrowed to float and all four flags are set, so SingleBuilt(false) is true
		/// at once. Integrity mode still fails, because no old bytes or times exist yet.
		/// </summary>
		public WelroNiaNumberBuilder(double nValue) {
			uNewUNION32.nF32 = (float)nValue;
			fNewU8_0 = true;
			fNewU8_1 = true;
			fNewU8_2 = true;
			fNewU8_3 = true;
		}
		/// <summary>
		/// Without the check, this is true once bytes 0 to 3 are all flagged. With it, an old set
		/// must exist for all four slots with strictly rising times 0&lt;1&lt;2&lt;3, followed by a
		/// newer byte 0 equal to the old one. Two writes within one timer tick fail this test.
		/// GetSingle repeats the condition, so change both together.
		/// </summary>
		public bool SingleBuilt(bool fCheckIntegrity) {
			if (fCheckIntegrity) {
				if (fOldU8_0 &&
					fOldU8_1 &&
					fOldU8_2 &&
					fOldU8_3 &&
					fNewU8_0 &&
					(nOldTIME_0 < nOldTIME_1) &&
					(nOldTIME_1 < nOldTIME_2) &&
					(nOldTIME_2 < nOldTIME_3) &&
					(nOldTIME_3 < nNewTIME_0) &&
					(uOldUNION32.nU8_0 == uNewUNION32.nU8_0)) {
					return true;
				} else {
					return false;
				}
			} else {
				if (fNewU8_0 &&
					fNewU8_1 &&
					fNewU8_2 &&
					fNewU8_3) {
					return true;
				} else {
					return false;
				}
			}
		}
		public double GetSingle(bool fCheckIntegrity) {
			if (fCheckIntegrity) {
				if (fOldU8_0 &&
					fOldU8_1 &&
					fOldU8_2 &&
					fOldU8_3 &&
					fNewU8_0 &&
					(nOldTIME_0 < nOldTIME_1) &&
					(nOldTIME_1 < nOldTIME_2) &&
					(nOldTIME_2 < nOldTIME_3) &&
					(nOldTIME_3 < nNewTIME_0) &&
					(uOldUNION32.nU8_0 == uNewUNION32.nU8_0)) {
					// Integrity mode returns the completed older set, because the current bytes
					// may be partly replaced.
					return uOldUNION32.nF32;
				} else {
					return 0;
				}
			} else {
				if (SingleBuilt(fCheckIntegrity)) {
					return uNewUNION32.nF32;
				} else {
					return 0;
				}
			}
		}
		/// <summary>
		/// Indices outside 0 to 3 store nothing. The result is 0 until a value is complete, which a
		/// real 0.0 also gives, so use SingleBuilt to tell them apart.
		/// </summary>
		public double PutByteToSingle(int nIndex, byte nByte, bool fCheckIntegrity) {
			if (nIndex == 0) {
				if (fNewU8_0) {
					fOldU8_0 = true;
					uOldUNION32.nU8_0 = uNewUNION32.nU8_0;
					nOldTIME_0 = nNewTIME_0;
				}
				fNewU8_0 = true;
				uNewUNION32.nU8_0 = nByte;
				nNewTIME_0 = WelroNiaTimer.DateTimeNow();
			} else if (nIndex == 1) {
				if (fNewU8_1) {
					fOldU8_1 = true;
					uOldUNION32.nU8_1 = uNewUNION32.nU8_1;
					nOldTIME_1 = nNewTIME_1;
				}
				fNewU8_1 = true;
				uNewUNION32.nU8_1 = nByte;
				nNewTIME_1 = WelroNiaTimer.DateTimeNow();
			} else if (nIndex == 2) {
				if (fNewU8_2) {
					fOldU8_2 = true;
					uOldUNION32.nU8_2 = uNewUNION32.nU8_2;
					nOldTIME_2 = nNewTIME_2;
				}
				fNewU8_2 = true;
				uNewUNION32.nU8_2 = nByte;
				nNewTIME_2 = WelroNiaTimer.DateTimeNow();
			} else if (nIndex == 3) {
				if (fNewU8_3) {
					fOldU8_3 = true;
					uOldUNION32.nU8_3 = uNewUNION32.nU8_3;
					nOldTIME_3 = nNewTIME_3;
				}
				fNewU8_3 = true;
				uNewUNION32.nU8_3 = nByte;
				nNewTIME_3 = WelroNiaTimer.DateTimeNow();
			}

			return GetSingle(fCheckIntegrity);
		}
		/// <summary>
		/// Uses the same slots and flags as the float path but never fills the old slots. Returns 0
		/// until bytes 0 and 1 are both flagged.
		/// </summary>
		public ushort PutByteToUInt16(int nIndex, byte nByte) {
			if (nIndex == 0) {
				fNewU8_0 = true;
				uNewUNION32.nU8_0 = nByte;
			} else if (nIndex == 1) {
				fNewU8_1 = true;
				uNewUNION32.nU8_1 = nByte;
			}

			if (fNewU8_0 &&
				fNewU8_1) {
				return uNewUNION32.nU16;
			} else {
				return 0;
			}
		}

		public bool UInt16Built() {
			if (fNewU8_0 &&
				fNewU8_1) {
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Byte 2 keeps only its low four bits (0xAB becomes 0x0B) and byte 3 is cleared, so the
		/// result has at most 20 significant bits.
		/// </summary>
		public uint PutByteToUInt20(int nIndex, byte nByte) {
			if (nIndex == 0) {
				fNewU8_0 = true;
				uNewUNION32.nU8_0 = nByte;
			} else if (nIndex == 1) {
				fNewU8_1 = true;
				uNewUNION32.nU8_1 = nByte;
			} else if (nIndex == 2) {
				fNewU8_2 = true;
				uNewUNION32.nU8_2 = (byte)(nByte & 0x0F);
			}

			if (fNewU8_0 &&
				fNewU8_1 &&
				fNewU8_2) {
				uNewUNION32.nU8_3 = 0;
				return uNewUNION32.nU32;
			} else {
				return 0;
			}
		}
		public byte GetByte(int nIndex) {
			if (nIndex == 0) {
				return uNewUNION32.nU8_0;
			} else if (nIndex == 1) {
				return uNewUNION32.nU8_1;
			} else if (nIndex == 2) {
				return uNewUNION32.nU8_2;
			} else if (nIndex == 3) {
				return uNewUNION32.nU8_3;
			} else {
				return 0;
			}
		}
		/// <summary>
		/// Same as FourBytesSeenAsSingle but widened to double; null or a length other than 4 gives
		/// 0.
		/// </summary>
		public static double ToDouble(byte[] aByte) {
			WelroNiaUNION32 sUnion = new WelroNiaUNION32();
			if (aByte != null) {
				if (aByte.Length == 4) {
					sUnion.nF32 = 0;
					sUnion.nU8_0 = aByte[0];
					sUnion.nU8_1 = aByte[1];
					sUnion.nU8_2 = aByte[2];
					sUnion.nU8_3 = aByte[3];
					return sUnion.nF32;
				}
			}
			return 0;
		}

		public static float FourBytesSeenAsSingle(byte[] aByte) {
			WelroNiaUNION32 sUnion = new WelroNiaUNION32();
			if (aByte != null) {
				if (aByte.Length == 4) {
					sUnion.nF32 = 0;
					sUnion.nU8_0 = aByte[0];
					sUnion.nU8_1 = aByte[1];
					sUnion.nU8_2 = aByte[2];
					sUnion.nU8_3 = aByte[3];
					return sUnion.nF32;
				} else {
					return 0;
				}
			} else return 0;
		}

		/// <summary>
		/// Bytes come out in the index order that FourBytesSeenAsSingle reads, so the array
		/// converts back to the same float.
		/// </summary>
		public static byte[] SingleSeenAsFourBytes(float nValue) {
			WelroNiaUNION32 sUnion = new WelroNiaUNION32();
			sUnion.nU8_0 = 0;
			sUnion.nU8_1 = 0;
			sUnion.nU8_2 = 0;
			sUnion.nU8_3 = 0;
			sUnion.nF32 = nValue;
			byte[] aByte = new byte[4];
			aByte[0] = sUnion.nU8_0;
			aByte[1] = sUnion.nU8_1;
			aByte[2] = sUnion.nU8_2;
			aByte[3] = sUnion.nU8_3;
			return aByte;
		}
	}
}
