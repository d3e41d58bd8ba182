/*
 * Adds the block's source lines to a container and provides the line-by-line walk that code
 * processing uses. ForEachLine trims each line, skips null and blank ones, and requires every
 * remaining line to have the indentation of the first. FInnerScope wraps the shared inner-scope
 * recognizer and can reject empty blocks. Child enumeration adds the scopes of functions declared
 * here, and GetAsmCode emits the identifiers declared in this scope.
 */
using System.Collections.Generic;

namespace Compilers
{
	public abstract class ScopeNode : IdContainer
	{
		public PString[] Source;

		public ScopeNode(IdContainer Parent, PString[] Source)
			: base(Parent)
		{
			this.Source = Source;
		}

		public int CalcSourceLength()
		{
			// Sums StrLen over non-null lines; a null source gives 0.
			if (Source == null)
			{
				return 0;
			}

			int Length = 0;
			foreach (PString Line in Source)
			{
				if (Line != null)
				{
					Length += Line.StrLen;
				}
			}
			return Length;
		}

		public override IEnumerable<IdContainer> EnumChildren
		{
			get
			{
				foreach (Identifier Id in Identifiers)
				{
					Function Func = Id as Function;
					if ((Func != null) && (Func.FunctionScope != null))
					{
						yield return Func.FunctionScope;
					}
				}

				foreach (IdContainer Container in base.EnumChildren)
				{
					yield return Container;
				}
			}
		}

		public virtual void GetMTProcIds(List<Identifier> Ids)
		{
		}

		public bool ChkIndent(PString Line, ref int Indent, bool Err)
		{
			int CurrIndent = State.GetIndent(Line.String);
			// -1 means that no indentation has been seen yet, so the first checked line sets it. A
			// mismatch fails only when Err is set.
			if (Indent == -1)
			{
				Indent = CurrIndent;
			}
			else if (Indent != CurrIndent)
			{
				if (Err)
				{
					State.Messages.Add(MessageId.InvalidScopeIndent, Line);
					return false;
				}
			}
			return true;
		}

		public bool ForEachLine(ForEachLineFunc Func, bool ChkIndent = true)
		{
			bool Res = true;

			if (Source != null)
			{
				int Indent = -1;
				for (int i = 0; i < Source.Length; i++)
				{
					// The index passed to Func is the position in Source, skipped lines included.
					PString OLine = Source[i];
					if (OLine == null) 
					{
						continue;
					}

					PString Line = OLine.Trim();
					if (Line.String == "")
					{
						continue;
					}

					// Indentation is measured on the untrimmed line. A failure here does not stop
					// the loop, so later lines are still processed.
					if (!this.ChkIndent(OLine, ref Indent, ChkIndent))
					{
						Res = false;
					}

					if (!Func(Line, i))
					{
						Res = false;
					}
				}
			}

			return Res;
		}

		public PString[] InnerScope(PString Line, int Index, bool Mod = true)
		{
			return State.InnerScopeRecognizer.GetInnerScope(this, Line, Index, Mod, null);
		}

		public PString[] FInnerScope(PString Command, PString Line, int Index, bool Mod = true, bool Warning = true)
		{
			PString[] Scope = InnerScope(Line, Index, Mod);
			if (Scope == null)
			{
				return null;
			}

			// An empty block is an error only when Warning is set; otherwise the empty array is
			// returned.
			if (Scope.Length == 0)
			{
				if (Warning)
				{
					State.Messages.Add(MessageId.EmptyScope, Command);
					return null;
				}
			}

			return Scope;
		}

		public virtual void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
		{
			foreach (Identifier Id in Identifiers)
			{
				// Only identifiers whose DeclInThis is set emit code here.
				if (Id.DeclInThis)
				{
					Id.GetAsmCode(Comp, Mode);
				}
			}
		}
	}
}
