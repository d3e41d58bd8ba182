/*
 * Holds a compile-time constant as a type tag plus either a 16-byte buffer for numbers or a
 * string. The typed properties read and write through GetPtr at offset 0 with size 8. GetSigned
 * and GetUnsigned read 1, 2, 4 or 8 bytes at a given offset.
 */
using System;

namespace Compilers {
	public partial class ConstData {
		public const int BuffSize = 8;
		public ConstDataType	Type;
		public byte[]			Bytes;
		public string			String;

		public ConstData(long Data) {
			Bytes = new byte[2 * BuffSize];
			SignedData = Data;
			Type = ConstDataType.Signed;
		}

		public ConstData(ulong Data) {
			Bytes = new byte[2 * BuffSize];
			UnsignedData = Data;
			Type = ConstDataType.Unsigned;
		}

		public ConstData(double Data) {
			Bytes = new byte[2 * BuffSize];
			DoubleData = Data;
			Type = ConstDataType.Double;
		}

		/// <summary>
		/// Bytes stays null here; IsEqual compares string constants by their text before it would
		/// touch Bytes.
		/// </summary>
		public ConstData(string String) {
			this.String = String;
			Type = ConstDataType.String;
		}

		/// <summary>
		/// Zero-extends to 64 bits; any Size but 1, 2, 4 or 8 throws.
		/// </summary>
		public unsafe ulong GetUnsigned(int Offset, int Size) {
			unsafe {
				byte* ptr = GetPtr(Offset, Size);
				if (Size == 1)
					return *ptr;
				else if (Size == 2)
					return *(ushort*)ptr;
				else if (Size == 4)
					return *(uint*)ptr;
				else if (Size == 8)
					return *(ulong*)ptr;
				throw new Exception("ERROR");
			}
		}

		/// <summary>
		/// Sign-extends instead: a byte 0xFF reads as -1 here but as 255 through GetUnsigned.
		/// </summary>
		public unsafe long GetSigned(int Offset, int Size) {
			unsafe {
				byte* ptr = GetPtr(Offset, Size);
				if (Size == 1)
					return *(sbyte*)ptr;
				else if (Size == 2)
					return *(short*)ptr;
				else if (Size == 4)
					return *(int*)ptr;
				else if (Size == 8)
					return *(long*)ptr;
				throw new Exception("ERROR");
			}
		}

		public unsafe ulong UnsignedData {
			get {
				unsafe {
					return *(ulong*)GetPtr(0, 8);
				}
			}
			set {
				unsafe {
					*(ulong*)GetPtr(0, 8) = value;
				}
			}
		}

		/// <summary>
		/// Every tag but Signed, Double included, is printed as an unsigned integer.
		/// </summary>
		public string GetDefString(int Offset = 0, int Size = 8) {
			if (Type == ConstDataType.Signed)
				return GetSigned(Offset, Size).ToString();
			else
				return GetUnsigned(Offset, Size).ToString();
		}

		public unsafe long SignedData {
			get {
				unsafe {
					return *(long*)GetPtr(0, 8);
				}
			}
			set {
				unsafe {
					*(long*)GetPtr(0, 8) = value;
				}
			}
		}

		public unsafe double DoubleData {
			get {
				unsafe {
					return *(double*)GetPtr(0, 8);
				}
			}
			set {
				unsafe {
					*(double*)GetPtr(0, 8) = value;
				}
			}
		}

		/// <summary>
		/// Converts by tag: integers numerically, a string through Convert.ToInt64, and a Double as
		/// stored. The setter casts back the same way, truncating toward zero for integer tags, so
		/// 2.7 stored under Signed becomes 2.
		/// </summary>
		public unsafe double CDoubleData {
			get {
				unsafe {
					if (Type == ConstDataType.Signed)
						return SignedData;
					else if (Type == ConstDataType.Unsigned)
						return UnsignedData;
					else if (Type == ConstDataType.String)
						return Convert.ToInt64(String);
					return *(double*)GetPtr(0, 8);
				}
			}
			set {
				unsafe {
					if (Type == ConstDataType.Signed)
						SignedData = (long)value;
					else if (Type == ConstDataType.Unsigned)
						UnsignedData = (ulong)value;
					else if (Type == ConstDataType.String)
						String = value.ToString();
					else
						*(double*)GetPtr(0, 8) = value;
				}
			}
		}

		public override string ToString() {
			if (Type == ConstDataType.Unsigned)
				return UnsignedData.ToString();
			else if (Type == ConstDataType.Signed)
				return SignedData.ToString();
			else if (Type == ConstDataType.Double)
				return DoubleData.ToString();
			else if (Type == ConstDataType.String)
				return String;
			throw new Exception("ERROR");
		}

		/// <summary>
		/// Different tags are never equal, so signed 1 differs from unsigned 1; numeric constants
		/// compare every buffer byte and throw if the buffer lengths differ.
		/// </summary>
		public bool IsEqual(ConstData Data) {
			if (Type != Data.Type)
				return false;
			else if (Type == ConstDataType.String)
				return Data.String == String;
			else {
				if (Data.Bytes.Length != Bytes.Length)
					throw new Exception("ERROR");
				for (int i = 0; i < Bytes.Length; i++)
					if (Data.Bytes[i] != Bytes[i])
						return false;
				return true;
			}
		}
	}
}
