/*
 * Wraps a string with the file, line and column it came from, so slices, trims, splits and
 * extracted words keep their source position while parsing. Most operations return a copy whose
 * position UpdatePos advances over the skipped text; TrimThis and Word change the instance itself.
 * Splitting and word scanning pass characters through a BracketHelper, which can stop separators
 * and word boundaries from matching. SplitRes carries one EnumSplit piece, flagged as text or
 * separator.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Compilers
{
	public class SplitRes
	{
		public bool IsSeparator;
		public PString String;
		public SplitRes(PString String, bool IsSeparator)
		{
			this.String = String;
			this.IsSeparator = IsSeparator;
		}
	}

	public class PString
	{
		public string File;
		public int Line, Char;
		public string String;
		/// <summary>
		/// -1 means no explicit length, so Length falls back to StrLen; only the five-argument
		/// constructor sets it, and Copy does not carry it over.
		/// </summary>
		public int _Length = -1;
		public int StrLen
		{
			get
			{
				if (String == null) return 0;
				return String.Length;
			}
		}

		public int Length
		{
			get
			{
				if (_Length == -1) return StrLen;
				else return _Length;
			}
		}

		public char this[int index] { get { return String[index]; } }

		public PString Copy()
		{
			return new PString(File, Line, Char, String);
		}

		public PString(string String)
		{
			this.String = String;
		}

		public PString(int Char, string String)
		{
			this.Char = Char;
			this.String = String;
		}

		public PString(int Line, int Char, string String)
		{
			this.Line = Line;
			this.Char = Char;
			this.String = String;
		}

		public PString(string File, int Line, int Char, string String)
		{
			this.File = File;
			this.Line = Line;
			this.Char = Char;
			this.String = String;
		}

		public PString(string File, int Line, int Char, int Len, string String)
		{
			this.File = File;
			this.Line = Line;
			this.Char = Char;
			this.String = String;
			this._Length = Len;
		}

		public static explicit operator string(PString str) { return str.String; }

		public override string ToString() { return String; }

		/// <summary>
		/// Advances Line and Char past the first Index characters of the current String, so it must
		/// run before String is replaced. Each newline before Index bumps Line and sets Char to -1,
		/// which makes the column just after it 0. Example: "ab\ncd" with Index 4 passes the
		/// newline at 2, giving Char = -1 + (4 - 2) = 1, the column of 'd'.
		/// </summary>
		private void UpdatePos(int Index)
		{
			int Pos = IndexOf('\n');
			int LastPos = 0;
			while (Pos != -1 && Pos < Index)
			{
				Line++; Char = -1;
				LastPos = Pos;
				Pos = IndexOf('\n', LastPos + 1);
			}
			Char += Index - LastPos;
		}

		public PString Substring(int Index, int Length)
		{
			// Out-of-range requests give null instead of throwing.
			if (Index + Length > StrLen) return null;
			PString PStr = Copy();
			PStr.UpdatePos(Index);

			PStr.String = String.Substring(Index, Length);
			return PStr;
		}

		public PString Substring(int Index)
		{
			if (Index > StrLen) return null;
			PString PStr = Copy();
			PStr.UpdatePos(Index);
			PStr.String = String.Substring(Index);
			return PStr;
		}

		public PString TrimmedSubstring(int Index, int Length)
		{
			int Start = StringHelper.LWhiteSpaceCount(String, Index);
			if (Start >= Length) return Substring(Index, 0);

			int End = StringHelper.RWhiteSpaceCount(String, Index + Length - 1);
			return Substring(Index + Start, Length - Start - End);
		}

		public PString TrimmedSubstring(int Index)
		{
			int Start = StringHelper.LWhiteSpaceCount(String, Index);
			if (Start >= StrLen - Index) return Substring(Index, 0);
			int End = StringHelper.RWhiteSpaceCount(String, -1);
			return Substring(Index + Start, StrLen - Start - End - Index);
		}

		public PString Trim()
		{
			return TrimmedSubstring(0);
		}

		/// <summary>
		/// Trims in place and moves Line and Char to the first kept character; an all-whitespace
		/// string becomes empty without its position changing.
		/// </summary>
		public void TrimThis()
		{
			int Start = StringHelper.LWhiteSpaceCount(String, 0);
			if (Start == String.Length)
			{
				String = ""; return;
			}
			int End = StringHelper.RWhiteSpaceCount(String, -1);
			if (Start != 0 || End != 0)
			{
				UpdatePos(Start);
				String = String.Substring(Start, String.Length - Start - End);
			}
		}

		/// <summary>
		/// Yields text pieces and separators in source order, testing for the separator only where
		/// the BracketHelper's OnChar returns true. Until stops where the separator no longer fits.
		/// Because of the StrLen checks, empty pieces are never yielded, whatever SplitOptions
		/// says. Example: "a,,b" on "," yields a, separator, separator, b.
		/// </summary>
		public IEnumerable<SplitRes> EnumSplit(string Separator, StringSplitOptions SplitOptions = StringSplitOptions.None, bool InZ = false, bool Trim = false)
		{
			int SeparatorLen = Separator.Length;
			int Until = StrLen - SeparatorLen + 1;
			if (Until > StrLen) Until = StrLen;
			BracketHelper ZHlp = new BracketHelper(InZ);

			int BeginOfLast = 0;
			for (int i = 0; i < Until; i++)
			{
				if (
					ZHlp.OnChar(this[i], false) &&
					StringHelper.SubstringEqualsS(String, i, Separator, false)
				)
				{
					if (SplitOptions != StringSplitOptions.RemoveEmptyEntries || (i > BeginOfLast))
					{
						PString SubStr = Trim ? TrimmedSubstring(BeginOfLast, i - BeginOfLast) : Substring(BeginOfLast, i - BeginOfLast);
						if (SubStr.StrLen > 0) yield return new SplitRes(SubStr, false);
					}
					yield return new SplitRes(Substring(i, SeparatorLen), true);
					BeginOfLast = i + SeparatorLen;
					i += SeparatorLen - 1;
				}
			}

			// LeftToParse
			PString LeftToParse = Trim ? TrimmedSubstring(BeginOfLast) : Substring(BeginOfLast);
			if (LeftToParse.StrLen > 0) yield return new SplitRes(LeftToParse, false);
		}

		public List<PString> Split(string Separator, StringSplitOptions SplitOptions = StringSplitOptions.None, bool InZ = false)
		{
			List<PString> Strings = new List<PString>();
			foreach (SplitRes Res in EnumSplit(Separator, SplitOptions, InZ))
			{
				if (!Res.IsSeparator)
					Strings.Add(Res.String);
			}
			return Strings;
		}

		public int IndexOf(char Value, int Start = 0, bool InZ = false, bool Back = false)
		{
			return StringHelper.Find(String, Value, InZ, Back, Start, -1);
		}

		/// <summary>
		/// Returns where the word at Start ends, or begins when Back is set. The first character is
		/// taken untested, so a word is at least one character long; WordStart instead runs past
		/// the following non-word characters and stops just before the next word. Example: "int x"
		/// forward from 0 returns 2, where the space fails. Returns -1 only for an empty string.
		/// </summary>
		public int WordEnd(int Start = -1, bool WordStart = false,
			bool InZ = false, bool Back = false, Func<char, bool> Func = null)
		{
			if (Func == null) Func = StringHelper.IsIdChar;
			if (Start == -1) Start = (Back ? StrLen - 1 : 0);
			if (StrLen == 0) return -1;

			bool FirstCharFound = false;
			BracketHelper ZHlp = new BracketHelper(InZ);
			int LastId = -1;
			for (int i = Start; ; i += Back ? -1 : 1)
			{
				char Ch = this[i];
				bool Good = ZHlp.OnChar(Ch, false) && Func(Ch);
				if (LastId != -1)
				{
					if (WordStart)
					{
						if (!Good) FirstCharFound = true;
						else if (FirstCharFound)
							return LastId;
					}
					else if (!Good) return LastId;
				}
				LastId = i;
				if (Back)
				{
					if (i == 0) return LastId;
				}
				else if (i == StrLen - 1) break;
			}
			return LastId;
		}

		/// <summary>
		/// Returns the word found by WordEnd, trimmed. When ModThis is set, the trimmed remainder
		/// stays in this instance, with Line and Char updated but File not. "int x" gives "int" and
		/// leaves "x"; with Back it gives "x" and leaves "int". An empty string gives a copy and is
		/// left unchanged.
		/// </summary>
		public PString Word(int Start = -1, bool WordStart = false,
			bool InZ = false, bool Back = false, Func<char, bool> Func = null, bool ModThis = true)
		{
			//Func<char, bool> is a predicate - True if char is an identifier-char(a-z A-Z _ 0-9) or false
			int End = WordEnd(Start, WordStart, InZ, Back, Func);
			if (End == -1) return Copy();
			PString Ret = null;
			if (!Back) Ret = TrimmedSubstring(0, End + 1);
			else Ret = TrimmedSubstring(End);
			if (ModThis)
			{
				PString Rem = null;
				if (!Back) Rem = TrimmedSubstring(End + 1);
				else Rem = TrimmedSubstring(0, End);
				String = Rem.String;
				Line = Rem.Line;
				Char = Rem.Char;
			}
			return Ret;
		}
	}
}
