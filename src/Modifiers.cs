/*
 * Reads leading modifier keywords such as static or asmname(...) off a line into a ModifierList,
 * then applies them to an identifier. GetModifiers consumes words until one is not a known
 * modifier and returns null on any syntax error. Apply checks each modifier against the identifier
 * and sets its flags, asm name and calling convention, reporting problems to State.Messages and
 * returning false at the first rejected static, final or asmname.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
	public class Modifier
	{
		public ModifierType Type;
		public PString FLine;
		public PString Name;
		public List<PString> Params;
		public Modifier(ModifierType Type, PString Name, PString FLine, List<PString> Params = null)
		{
			this.Type = Type;
			this.Name = Name;
			this.FLine = FLine;
			this.Params = Params;
		}
	}

	public class ModifierList : List<Modifier>
	{
		public Modifier GetModifier(ModifierType ModType)
		{
			foreach (Modifier Mdfr in this)
			{
				if (Mdfr.Type == ModType)
				{
					return Mdfr;
				}
			}
			return null;
		}

		public bool Contains(ModifierType ModType)
		{
			return GetModifier(ModType) != null;
		}

		/// <summary>
		/// Returns true only when the modifier is present, the identifier is a Function and no
		/// convention has been taken yet. CallConv is then set, so later calls for other
		/// conventions are refused.
		/// </summary>
		private bool ChkCallConv(CompilerState State, Identifier Id, ModifierType ModType, ref bool CallConv)
		{
			Modifier Mdfr = GetModifier(ModType);
			if (Mdfr == null)
			{
				return false;
			}
			if (!(Id is Function))
			{
				State.Messages.Add(MessageId.CallConvErr, Mdfr.Name);
				return false;
			}
			if (CallConv)
			{
				State.Messages.Add(MessageId.NotExpected, Mdfr.Name);
				return false;
			}
			CallConv = true;
			return true;
		}
		public bool Apply(IdContainer Container, Identifier Id)
		{
			CompilerState State = Container.State;
			bool HasCallConv = false;
			Modifier Mdfr = null;

			if ((Mdfr = GetModifier(ModifierType.Static)) != null)
			{
				// Static is allowed on a ClassType or on a member of a structured type scope.
				if (!(Id is ClassType) && !(Id.Container is StructuredTypeScope))
				{
					State.Messages.Add(MessageId.StaticErr, Mdfr.Name);
					return false;
				}
				Id.IsStatic = true;
			}
			else
			{
				StructuredTypeScope Scope = (Id.Container as StructuredTypeScope);
				// Without static, a member of a static structured type is rejected.
				if (Scope != null && Scope.Type.IsStatic)
				{
					State.Messages.Add(MessageId.NonStaticInStaticClass, Id.Name);
					return false;
				}
			}
			if ((Mdfr = GetModifier(ModifierType.Final)) != null)
			{
				if (!(Id is StructuredType) && (Id.Container as StructuredTypeScope) == null)
				{
					State.Messages.Add(MessageId.SealedErr, Mdfr.Name);
					return false;
				}
				// This check depends on Static having been applied above.
				if (Id.IsStatic)
				{
					State.Messages.Add(MessageId.StaticSealed, Mdfr.Name);
					return false;
				}
				Id.IsSealed = true;
			}
			if ((Mdfr = GetModifier(ModifierType.AsmName)) != null)
			{
				if (Mdfr.Params.Count != 1)
				{
					State.Messages.Add(MessageId.ParamCount, Mdfr.FLine);
					return false;
				}
				GlobalPlugIn PlugIn = new GlobalPlugIn(Container);
				TypeMgrPlugIn TypePlugIn = PlugIn.GetPlugIn<TypeMgrPlugIn>();
				// The single parameter is parsed as an expression expected to have the global C
				// string type, and the resulting constant's String becomes the asm name.
				TypePlugIn.RetType = Container.GlobalScope.CStrType;
				ExpressionNode Node = Expressions.Recognize(Mdfr.Params[0], PlugIn, false);
				if (Node == null)
				{
					return false;
				}
				Id.AsmName = (Node as ConstExpressionNode).String;
			}
			// Conventions are tried in the order stdcall, cdecl, ascall. With "cdecl stdcall",
			// StdCall is set and cdecl is reported as not expected, and that report does not make
			// Apply return false.
			if (ChkCallConv(State, Id, ModifierType.StdCall, ref HasCallConv))
			{
				Function Func = Id as Function;
				Func.Type.Conv = CallConv.StdCall;
			}
			if (ChkCallConv(State, Id, ModifierType.CDecl, ref HasCallConv))
			{
				Function Func = Id as Function;
				Func.Type.Conv = CallConv.CDecl;
			}
			if (ChkCallConv(State, Id, ModifierType.AsCall, ref HasCallConv))
			{
				Function Func = Id as Function;
				Func.Type.Conv = CallConv.AsCall;
			}
			return true;
		}
	}


	public class ModifierAttributes
	{
		public ModifierType Type;
		public string Name;
		public bool AllowParameters;
		public ModifierAttributes(ModifierType Type, string Name, bool AllowParameters = false)
		{
			this.Type = Type;
			this.Name = Name;
			this.AllowParameters = AllowParameters;
		}
	}

	public static class Modifiers
	{
		public static List<ModifierAttributes> ModifiersLst;
		/// <summary>
		/// Names are matched exactly and case-sensitively; only asmname takes parameters, and it
		/// requires them.
		/// </summary>
		static Modifiers()
		{
			ModifiersLst = new List<ModifierAttributes>();
			ModifiersLst.Add(new ModifierAttributes(ModifierType.Static, "static"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.Final, "final"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.Public, "public"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.Protected, "protected"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.Private, "private"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.StdCall, "stdcall"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.CDecl, "cdecl"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.AsCall, "ascall"));
			ModifiersLst.Add(new ModifierAttributes(ModifierType.AsmName, "asmname", true));
		}

		public static ModifierList GetModifiers(CompilerState State, ref PString Line)
		{
			ModifierList Out = new ModifierList();
			PString LastLine;
			do
			{
				// This snapshot, taken before the next word is read, becomes the new Line when the
				// loop ends, so the first word that is not a modifier stays unread.
				LastLine = Line.Copy();

				// Mdfr is the leading word with any bracket group after it, kept whole in FLine for
				// messages; Mdfr2 is the plain word.
				PString Mdfr = Line.Word(-1, true, true, false, null, true);
				PString FLine = Mdfr.Copy();
				PString Mdfr2 = Mdfr.Word(-1, false, false, false, null, true);

				bool Break = false;
				foreach (ModifierAttributes Attr in ModifiersLst)
				{
					if (Attr.Name == Mdfr2.String)
					{
						// A repeated modifier is an error, and the whole parse returns null.
						if (Out.Contains(Attr.Type))
						{
							State.Messages.Add(MessageId.NotExpected, Mdfr2);
							return null;
						}

						List<PString> Params = null;

						// Once the plain word is taken out, Mdfr holds what followed it, and a
						// leading "(" starts the parameter group.
						if (Mdfr.StrLen > 0 && Mdfr[0] == '(')
						{

							// ZPos gives the matching closing bracket; whatever follows it stays
							// in Mdfr and must be empty.
							int Pos = BracketHelper.ZPos(Mdfr.String, -1, false);
							if (Pos == -1)
							{
								State.Messages.Add(MessageId.ZNumErr, LastLine);
								return null;
							}

							PString PSubStr = Mdfr.TrimmedSubstring(1, Pos - 1);
							Mdfr = Mdfr.TrimmedSubstring(Pos + 1);

							Params = new List<PString>();
							ArgRecognizer Plg = State.OpRecognizer.GetRecognizer<ArgRecognizer>();
							// Arguments are split before the AllowParameters check, so a split
							// error is reported first.
							if (!Plg.SplitArgs(State, PSubStr, Params, true))
							{
								return null;
							}
							if (!Attr.AllowParameters)
							{
								State.Messages.Add(MessageId.ModParamsNotAllowed, PSubStr);
								return null;
							}
						
						}
						else if (Attr.AllowParameters)
						{
							State.Messages.Add(MessageId.MissingParam, Mdfr2);
							return null;
						}

						if (Mdfr.StrLen > 0)
						{
							State.Messages.Add(MessageId.NotExpected, Mdfr);
							return null;
						}

						Out.Add(new Modifier(Attr.Type, Mdfr2, FLine, Params));
						Break = true;
						break;
					}
				}
				// Break stays false when the word matches no modifier, which ends the loop.
				if (!Break)
				{
					break;
				}

			} while (true);

			Line = LastLine;
			// With no modifiers the result is an empty list, not null; null means an error was
			// reported.
			return Out;
		}
	}
}
