/*
 * Collects the type declarations found at one indentation level of a scope's source, then declares
 * them. AddFromString parses the lines, and ResolveTypedefs declares aliases repeatedly until
 * their bases exist. Declare registers the other kinds, and DeclaredScopes then yields the child
 * scopes those created.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	public class TypeDeclList : List<TypeDecl>
	{
		public TypeDeclList() { }

		/// <summary>
		/// Only a declaration in the same scope counts as a duplicate.
		/// </summary>
		public bool IsDefined(string Name, ScopeNode Scope)
		{
			foreach (TypeDecl Decl in this) if (Decl.Name.String == Name && Decl.Scope == Scope) return true;
			return false;
		}

		public bool AddFromString(ScopeNode Scope)
		{
			CompilerState State = Scope.State;
			PString[] Code = Scope.Source;

			// The first non-blank line fixes the indentation; lines at any other depth are skipped
			// here.
			int LastIndent = -1;
			bool Success = true;
			if (Code == null) return true;

			for (int i = 0; i < Code.Length; i++)
			{
				if (Code[i] == null) continue;
				int Indent = State.GetIndent(Code[i]);
				PString Str = Code[i].Trim();
				if (Str.StrLen == 0) continue;

				if (LastIndent == -1) LastIndent = Indent;
				else if (LastIndent != Indent) continue;

				ModifierList Mods = Modifiers.GetModifiers(State, ref Str);
				if (Mods == null) { Success = false; continue; }

				PString DeclStr = Str.Copy();
				// Word consumes the keyword from Str, and the next call consumes the name.
				// Example: "class Foo : Bar" gives First "class" and Name "Foo", and the ':' found
				// with InZ set gives Base "Bar".
				PString First = Str.Word();

				TypeDeclType Keyword;
				if (First.String == "class") Keyword = TypeDeclType.Class;
				else if (First.String == "struct") Keyword = TypeDeclType.Struct;
				else if (First.String == "enum") Keyword = TypeDeclType.Enum;
				else if (First.String == "flag") Keyword = TypeDeclType.Flag;
				else if (First.String == "type") Keyword = TypeDeclType.TypeDef;
				else continue;

				if (Keyword != TypeDeclType.TypeDef)
				{
					PString Name = Str.Word();
					if (Name == null || Name.StrLen == 0)
					{
						State.Messages.Add(MessageId.Unnamed, DeclStr);
						Success = false; continue;
					}

					if (IsDefined(Name.String, Scope))
					{
						State.Messages.Add(MessageId.IdAlreadyDefined, Name);
						Success = false; continue;
					}

					PString Base = null;
					int BasePos = Str.IndexOf(':', 0, true);
					if (BasePos != -1)
					{
						Base = Str.TrimmedSubstring(BasePos + 1);
						Str = Str.TrimmedSubstring(0, BasePos);
						// A failure here returns at once, leaving later lines unprocessed.
						if (!State.ChkNotExpected(Str)) return false;
					}

					PString[] Inner = Scope.InnerScope(null, i, true);
					if (Inner == null) { Success = false; continue; }

					Add(new TypeDecl(
						this, Scope, Name, Keyword, Base, Inner, Mods));
				}
				else
				{
					// Consumed lines are nulled so later passes over the same source skip them;
					// InnerScope does this for the declarations with a body.
					Code[i] = null;
					List<PString> Args = new List<PString>();
					ArgRecognizer ArgS = State.OpRecognizer.GetRecognizer<ArgRecognizer>();
					if (!ArgS.SplitArgs(State, Str, Args, true)) Success = false;
					foreach (PString Str_ in Args)
					{

						// Each alias needs the form Name = Base. For "type X = int" Left is "X",
						// and the backward Word takes it as the name and leaves Left empty;
						// anything still in Left means something was written before the name.
						int PosEq = Str_.IndexOf('=', 0, true);
						if (PosEq == -1)
						{
							State.Messages.Add(MessageId.DeficientExpr, Str_);
							Success = false;
							continue;
						}

						PString Base = Str_.TrimmedSubstring(PosEq + 1);
						PString Left = Str_.TrimmedSubstring(0, PosEq);

						PString Name = Left.Word(-1, false, false, true);

						Base.TrimThis();
						if (Left.StrLen > 0)
						{
							State.Messages.Add(MessageId.TypeCannotBeSpecified, Left);
							Success = false;
							continue;
						}
						else if (IsDefined(Name.String, Scope))
						{
							State.Messages.Add(MessageId.IdAlreadyDefined, Name);
							Success = false;
							continue;
						}

						Add(new TypeDecl(
							this, Scope, Name, Keyword, Base, null, Mods));
					}

				}
			}
			return Success;
		}

		/// <summary>
		/// Declares aliases in passes until a pass declares none. Aliases that succeed, or fail for
		/// another reason, leave the pending list; those whose base is still unknown stay. Example:
		/// with "type A = B" and "type B = int", pass one declares B only, pass two declares A, and
		/// pass three has nothing left. Any alias still pending is looked up once more and makes
		/// the result false.
		/// </summary>
		public bool ResolveTypedefs()
		{
			bool Success = true;
			int LastSucc = 1;

			List<TypeDecl> Typedefs = new List<TypeDecl>();
			foreach (TypeDecl TDecl in this)
				if (TDecl.Type == TypeDeclType.TypeDef) Typedefs.Add(TDecl);

			while (LastSucc > 0)
			{
				LastSucc = 0;
				for (int i = 0; i < Typedefs.Count; i++)
				{
					TypeDeclRes Res = Typedefs[i].Declare();
					if (Res == TypeDeclRes.Succeeded) LastSucc++;
					if (Res != TypeDeclRes.UnkownTypeDef)
					{
						Typedefs.RemoveAt(i);
						i--;
					}
				}
			}
			foreach (TypeDecl TDecl in Typedefs)
			{
				Type Ident = TDecl.Scope.GetId<Type>(TDecl.Base, GetIdMode.Everywhere, false, true);
				if (Ident != null) throw new Exception("ERROR");
				else Success = false;
			}
			return Success;
		}

		public IEnumerable<ProcessableScope> DeclaredScopes()
		{
			foreach (TypeDecl Decl in this)
				if (Decl.NewScope != null) yield return Decl.NewScope;
		}

		public IEnumerable<TypeDecl> EnumDeclarations(TypeDeclType Type)
		{
			foreach (TypeDecl Decl in this)
				if (Decl.Type == Type) yield return Decl;
		}

		/// <summary>
		/// Aliases are skipped here, as ResolveTypedefs handles them.
		/// </summary>
		public bool Declare()
		{
			bool Success = true;
			foreach (TypeDecl Decl in this)
				if (Decl.Type != TypeDeclType.TypeDef &&
					Decl.Declare() != TypeDeclRes.Succeeded)
					Success = false;
			return Success;
		}
	}
}
