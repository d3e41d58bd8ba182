/*
 * Gathers general helpers for the compiler: byte-size masks, power-of-two rounding, integer
 * powers, alignment, array slicing, file saving, identifier name checks and raw bit casts between
 * floating-point values and ulong.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace Compilers
{
	public static class Helper
	{

		/// <summary>
		/// Indexed by a size in bytes: entry n has n low bytes set, so index 2 gives FFFF.
		/// Ulong_SizeMask holds the same masks as numbers.
		/// </summary>
		public static string[] Str_SizeMask = { "", "FF", "FFFF", "FFFFFF", "FFFFFFFF", "FFFFFFFFFF", "FFFFFFFFFFFF", "FFFFFFFFFFFFFF", "FFFFFFFFFFFFFFFF" };

		public static ulong[] Ulong_SizeMask =
		{
			0,
			0xFF,
			0xFFFF,
			0xFFFFFF,
			0xFFFFFFFF,
			0xFFFFFFFFFF,
			0xFFFFFFFFFFFF,
			0xFFFFFFFFFFFFFF,
			0xFFFFFFFFFFFFFFFF,
		};

		/// <summary>
		/// Doubles Base until it reaches a and counts the steps, which gives the exponent of the
		/// smallest power of two not below a. For example, a = 5 steps through 1, 2, 4 and 8 and
		/// returns 3, while 0 and 1 return 0.
		/// </summary>
		public static int Pow2Sqrt(ulong a)
		{
			ulong Base = 1;
			int Ret = 0;
			while (a > Base)
			{
				Base <<= 1;
				Ret++;
			}
			return Ret;
		}

		/// <summary>
		/// Returns that power itself, so 5 gives 8, 8 gives 8 and 0 gives 1. The uint overload
		/// works the same way.
		/// </summary>
		public static ulong Pow2(ulong a)
		{
			ulong Base = 1;
			while (a > Base)
			{
				Base <<= 1;
			}
			return Base;
		}
		public static uint Pow2(uint a)
		{
			uint Base = 1;
			while (a > Base)
			{
				Base <<= 1;
			}
			return Base;
		}

		public static BigInteger Pow(BigInteger a, BigInteger b)
		{
			BigInteger Ret = 1;
			for (ulong i = 0; i < b; i++)
			{
				Ret *= a;
			}
			return Ret;
		}

		/// <summary>
		/// Each Pow overload multiplies b times, so a b of zero or below returns 1.
		/// </summary>
		public static ulong Pow(ulong a, ulong b)
		{
			ulong Ret = 1;
			for (ulong i = 0; i < b; i++)
			{
				Ret *= a;
			}
			return Ret;
		}

		public static long Pow(long a, long b)
		{
			long Ret = 1;
			for (long i = 0; i < b; i++)
			{
				Ret *= a;
			}
			return Ret;
		}

		public static int Pow(int a, int b)
		{
			int Ret = 1;
			for (int i = 0; i < b; i++)
			{
				Ret *= a;
			}
			return Ret;
		}


		public static void RemoveSameObject<T>(List<T> List) where T : class
		{
			for (int i = 0; i < List.Count; i++)
			{
				for (int j = i + 1; j < List.Count; j++)
				{
					// T is a class, so == compares references: only repeats of the same object are
					// removed, and the first occurrence is kept. After a removal, j steps back to
					// check the item that moved into slot j.
					if (List[j] == List[i])
					{
						List.RemoveAt(j);
						j--;
					}
				}
			}
		}

		public static int AdjustVarPos(int Pos, int Align)
		{
			// Rounds Pos up to a multiple of Align. For example, Pos 5 with Align 4 gives Rem 1
			// and returns 8, while 8 stays 8.
			int Rem = Pos % Align;
			if (Rem > 0)
			{
				return Pos + (Align - Rem);
			}
			return Pos;
		}

		public static int AdjustVarPos(int Pos, Type Type)
		{
			int Align = Type.Arch.GetAlign(Type);
			return AdjustVarPos(Pos, Align);
		}

		public static T[] Slice<T>(this T[] Arr, int Index, int Count)
		{
			T[] Ret = new T[Count];
			for (int i = 0; i < Count; i++)
			{
				Ret[i] = Arr[i + Index];
			}
			return Ret;
		}

		public static string[] SplitToLines(string Source)
		{
			// Splits on "\n" only, so a "\r" before it stays at the end of the line, and empty
			// lines are kept.
			return Source.Split(new string[] { "\n" }, StringSplitOptions.None);
		}

		public static PString[] StrToPStrArr(string FileName, string[] Lines)
		{
			PString[] Ret = new PString[Lines.Length];
			for (int i = 0; i < Lines.Length; i++)
			{
				Ret[i] = new PString(FileName, i, 0, Lines[i]);
			}
			return Ret;
		}

		public static PString[] StrToPStrArr(string FileName)
		{
			return StrToPStrArr(FileName, File.ReadAllLines(FileName));
		}

		public static void SaveString(string FileName, string str)
		{
			if (File.Exists(FileName))
			{
				File.Delete(FileName);
			}
			StreamWriter wrtr = new StreamWriter(FileName);
			wrtr.Write(str);
			wrtr.Dispose();
		}

		public static void SaveLines(string FileName, string[] str)
		{
			if (File.Exists(FileName))
			{
				File.Delete(FileName);
			}
			StreamWriter wrtr = new StreamWriter(FileName);
			foreach (string s in str)
			{
				wrtr.WriteLine(s);
			}
			wrtr.Dispose();
		}

		public static void SaveData(string FileName, byte[] data)
		{
			if (File.Exists(FileName))
			{
				File.Delete(FileName);
			}
			// CreateNew fails if the file already exists, which is why any old file is deleted
			// first.
			FileStream Strm = new FileStream(FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
			BinaryWriter Wrtr = new BinaryWriter(Strm);
			Wrtr.Write(data);
			Wrtr.Dispose();
			Strm.Dispose();
		}

		public static bool IsValidIdentifierName(string Name)
		{
			if (String.IsNullOrEmpty(Name))
			{
				return false;
			}
			if (Char.IsDigit(Name[0]))
			{
				return false;
			}
			foreach (char c in Name)
			{
				if (!StringHelper.IsIdChar(c))
				{
					return false;
				}
			}
			return true;
		}

		public static unsafe double ULToDbl(ulong T)
		{
			// These casts reinterpret bits rather than convert values: the ulong's bytes are read
			// as a double, and back.
			return *(double*)&T;
		}
		public static unsafe ulong DblToUL(double T)
		{
			return (ulong) *(long*)&T;
		}

		public static unsafe float ULToFlt(ulong T)
		{
			return *(float*)&T;
		}
		public static unsafe ulong FltToUL(float T)
		{
			// Only the first four bytes of Ret receive the float's bits; the other four stay zero.
			ulong Ret = 0;
			*(float*)&Ret = T;
			return Ret;
		}

		public static IEnumerable<T> ObjToEnumable<T>(T Obj)
		{
			yield return Obj;
		}

		public static ulong ConvertDoubleToFloat(ulong Double)
		{
			// The ulong holds double bits; the value is narrowed to float and the float's bits are
			// returned.
			double Val = ULToDbl(Double);
			return FltToUL((float) Val);
		}

	}
}
