/*
 * Provides the string scanning the parser uses: identifier character tests, trailing letter
 * suffixes, substring matching with identifier-boundary and Skip rules, bracket-aware searches for
 * strings or characters, number checks, radix conversion and whitespace counts. Find drives
 * EnumFind, which walks positions through a BracketHelper and tests each with SubstringEquals,
 * which in turn relies on SubstringEqualsS.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Compilers
{
	public static class StringHelper
	{

		public static bool IsIdChar(char c)
		{
			return char.IsLetterOrDigit(c) || (c == '_');
		}

		public static string CutEndStr(this string String, LetterCase Case = LetterCase.Upper)
		{
			int Count = String.StrEndLetterCount(Case);
			if (Count == 0)
			{
				return String;
			}
			else
			{
				return String.Substring(0, String.Length - Count);
			}
		}

		public static string EndStr(this string String, LetterCase Case = LetterCase.Upper)
		{
			int Count = String.StrEndLetterCount(Case);
			if (Count == 0)
			{
				return "";
			}
			else
			{
				return String.Substring(String.Length - Count);
			}
		}

		/// <summary>
		/// Counts letters of the cases in Case from the end and stops at the first other character.
		/// For example, "12UL" with Upper gives 2, so CutEndStr returns "12" and EndStr returns
		/// "UL".
		/// </summary>
		public static int StrEndLetterCount(this string String, LetterCase Case = LetterCase.Upper)
		{
			int Count = 0;
			for (int i = String.Length - 1; i >= 0; i--)
			{
				char c = String[i];
				if (char.IsLetter(c) && ( (char.IsUpper(c) && Case.HasFlag(LetterCase.Upper)) || (char.IsLower(c) && Case.HasFlag(LetterCase.Lower)) ))
				{
					Count++;
				}
				else
				{
					break;
				}
			}
			return Count;
		}

		public static bool SubstringEqualsS(this string Self, int Index, string CmpWith, bool NotIdChar = false, Func<char, bool> Func = null)
		{
			// An out-of-range start, including the negative index EndsWith passes for a longer
			// CmpWith, simply fails.
			if (Index < 0 || CmpWith.Length + Index > Self.Length)
			{
				return false;
			}

			if (Func == null)
			{
				Func = IsIdChar;
			}

			for (int i = 0; i < CmpWith.Length; i++)
			{
				// With NotIdChar, a match fails if an identifier character just outside it touches
				// one at its edge. For example, "if" in "ifx" at 0 fails because 'f' and 'x' are
				// both identifier characters.
				if (NotIdChar)
				{
					if (i == 0 && Index > 0)
					{
						bool Char1 = Func(Self[Index - 1]);
						bool Char2 = Func(CmpWith[i]);
						if (Char1 && Char2)
						{
							return false;
						}
					}
					if (i == CmpWith.Length - 1 && i + Index + 1 < Self.Length)
					{
						bool Char1 = Func(Self[i + Index + 1]);
						bool Char2 = Func(CmpWith[CmpWith.Length - 1]);
						if (Char1 && Char2)
						{
							return false;
						}
					}
				}

				if (Self[i + Index] != CmpWith[i])
				{
					return false;
				}
			}

			return true;
		}

		public static bool StartsWith(this string Self, string CmpWith, bool NotIdChar = false, Func<char, bool> Func = null)
		{
			return Self.SubstringEqualsS(0, CmpWith, NotIdChar, Func);
		}

		public static bool EndsWith(this string Self, string CmpWith, bool NotIdChar = false, Func<char, bool> Func = null)
		{
			return Self.SubstringEqualsS(Self.Length - CmpWith.Length, CmpWith, NotIdChar, Func);
		}

		public static FindRes StartsWith(this string Self, IEnumerable<string> CmpWith, IEnumerable<string> Skip = null, bool NotIdChar = false, Func<char, bool> Func = null)
		{
			return Self.SubstringEquals(0, CmpWith, Skip, NotIdChar, Func);
		}

		public static FindRes EndsWith(this string Self, IEnumerable<string> CmpWith, IEnumerable<string> Skip = null, bool NotIdChar = false, Func<char, bool> Func = null)
		{
			return Self.SubstringEquals(Self.Length - 1, CmpWith, Skip, NotIdChar, Func, true);
		}

		public static int SubstringEquals(this string Self, int Pos, string CmpWith, IEnumerable<string> Skip = null, bool NotIdChar = false, Func<char, bool> Func = null, bool Back = false)
		{
			int i = Pos;
			// With Back, Pos is the last character of the match, so the start moves back: Pos 5
			// with a three-character CmpWith starts at 3. This start index is what gets returned.
			if (Back)
			{
				i -= CmpWith.Length - 1;
			}
			if (Self.SubstringEqualsS(i, CmpWith, NotIdChar, Func))
			{
				// Any Skip string overlapping the match and reaching past it rejects it, so "<" can be
				// refused where it is part of "<=", while "<<=" still holds "<=".
				if (Skip != null)
				{
					foreach (string Str in Skip)
					{
						for (int j = -Str.Length + 1; j < CmpWith.Length; j++)
						{
							if ((j < 0 || j + Str.Length > CmpWith.Length) && Self.SubstringEqualsS(i + j, Str))
							{
								return -1;
							}
						}
					}
				}
				return i;
			}
			return -1;
		}

		public static FindRes SubstringEquals(this string Self, int Pos, IEnumerable<string> CmpWith, IEnumerable<string> Skip = null, bool NotIdChar = false, Func<char, bool> Func = null, bool Back = false)
		{
			int i = 0;
			// Candidates are tried in CmpWith's order and the first hit wins. FindRes gives its
			// index in CmpWith, its start and the string itself.
			foreach (string CmpStr in CmpWith)
			{
				int FPos = Self.SubstringEquals(Pos, CmpStr, Skip, NotIdChar, Func, Back);
				if (FPos != -1)
				{
					return new FindRes(i, FPos, CmpStr);
				}
				i++;
			}
			return new FindRes(-1, -1, null);
		}

		/// <summary>
		/// Start and End of -1 mean the whole string; End is exclusive going forward and inclusive
		/// going back. The search runs lazily, only as far as the caller enumerates.
		/// </summary>
		public static IEnumerable<FindRes> EnumFind(this string Self, IEnumerable<string> CmpWith, IEnumerable<string> Skip = null, bool InZ = false, bool NotIdChar = false, Func<char, bool> Func = null, bool Back = false, int Start = -1, int End = -1)
		{
			BracketHelper ZHlp = new BracketHelper(InZ);
			if (Back)
			{
				if (Start == -1)
				{
					Start = Self.Length - 1;
				}
				if (End == -1)
				{
					End = 0;
				}
				for (int i = Start; i >= End; i--)
				{
					// ZHlp.OnChar is called on every visited character, and only positions for
					// which it returns true are tested.
					if (ZHlp.OnChar(Self[i]))
					{
						FindRes Res = Self.SubstringEquals(i, CmpWith, Skip, NotIdChar, Func, true);
						if (Res.Position != -1)
						{
							yield return Res;
							// Going back, i jumps to the match's start, so the scan resumes before
							// it and the matched characters are not fed to ZHlp. Going forward,
							// Position equals i, so the scan moves on by one character.
							i = Res.Position;
						}
					}
				}
			}
			else
			{
				if (Start == -1)
				{
					Start = 0;
				}
				if (End == -1)
				{
					End = Self.Length;
				}
				for (int i = Start; i < End; i++)
				{
					if (ZHlp.OnChar(Self[i]))
					{
						FindRes Res = Self.SubstringEquals(i, CmpWith, Skip, NotIdChar, Func, false);
						if (Res.Position != -1)
						{
							yield return Res;
							i = Res.Position;
						}
					}
				}
			}
		}

		public static FindRes Find(this string Self, IEnumerable<string> CmpWith, IEnumerable<string> Skip = null, bool InZ = false, bool NotIdChar = false, Func<char, bool> Func = null, bool Back = false, int Start = -1, int End = -1)
		{
			// Takes the first result EnumFind yields, so the search stops there; no match gives
			// Position -1.
			foreach (FindRes Res in EnumFind(Self, CmpWith, Skip, InZ, NotIdChar, Func, Back, Start, End))
			{
				return Res;
			}
			return new FindRes(-1, -1, null);
		}

		public static int Find(this string Self, char CmpWith, bool InZ = false, bool Back = false, int Start = -1, int End = -1)
		{
			BracketHelper ZHlp = new BracketHelper(InZ);
			if (Back)
			{
				if (Start == -1)
				{
					Start = Self.Length - 1;
				}
				if (End == -1)
				{
					End = 0;
				}
				for (int i = Start; i >= End; i--)
				{
					// Uses the same bounds and bracket gating as EnumFind, for a single character.
					if (ZHlp.OnChar(Self[i]) && Self[i] == CmpWith)
					{
						return i;
					}
				}
			}
			else
			{
				if (Start == -1)
				{
					Start = 0;
				}
				if (End == -1)
				{
					End = Self.Length;
				}
				for (int i = Start; i < End; i++)
				{
					if (ZHlp.OnChar(Self[i]) && Self[i] == CmpWith)
					{
						return i;
					}
				}
			}
			return -1;
		}

		public static bool IsNum(this string String)
		{
			if (String.Length == 0)
			{
				return false;
			}
			foreach (char c in String)
			{
				// Accepts only digits and uppercase letters, so "1F" is true and "1f" is false; a
				// leading digit is not required.
				if (!char.IsLetterOrDigit(c) || char.IsLower(c))
				{
					return false;
				}
			}
			return true;
		}

		public static bool ConvertToDec(this string String, int Radix, LetterCase Case, out BigInteger Ret)
		{
			Ret = 0;
			for (int i = 0; i < String.Length; i++)
			{
				char c = String[i];
				int Digit = -1;
				if (c >= '0' && c <= '9')
				{
					Digit = c - '0';
				}
				else if (c >= 'a' && c <= 'z' && Case.HasFlag(LetterCase.Lower))
				{
					Digit = c - 'a' + 10;
				}
				else if (c >= 'A' && c <= 'Z' && Case.HasFlag(LetterCase.Upper))
				{
					Digit = c - 'A' + 10;
				}
				if (Digit == -1)
				{
					return false;
				}

				// Digits accumulate most significant first: "1F" with radix 16 and Upper gives 1,
				// then 1 * 16 + 15 = 31. Empty text returns true with 0, and a letter whose case
				// is not in Case returns false.
				Ret = Ret * Radix + Digit;
			}
			return true;
		}

		public static int LWhiteSpaceCount(this string s, int Start = 0)
		{
			int Len = s.Length;
			for (int i = Start; i < Len; i++)
			{
				char c = s[i];
				if (c != ' ' && c != '\t' && !Char.IsWhiteSpace(c))
				{
					return i - Start;
				}
			}
			// If everything from Start on is whitespace, the remaining length is returned.
			return Len - Start;
		}

		public static int RWhiteSpaceCount(this string s, int Start = -1)
		{
			int Len = s.Length;
			if (Start == -1)
			{
				Start = Len - 1;
			}
			for (int i = Start; i >= 0; i--)
			{
				char c = s[i];
				if (c != ' ' && c != '\t' && !Char.IsWhiteSpace(c))
				{
					// Counts back from Start: "ab  " starts at 3, stops at 'b' at 1 and returns 2.
					// An all-whitespace string returns Start + 1, and an empty one returns 0.
					return Start - i;
				}
			}
			return Len == 0 ? (0) : (Start + 1);
		}

	}
}
