/*
 * Parses comma-separated variable declarations such as "int a = 1, b" into VarDecl records and
 * turns them into Variables. AsVarRecognizer splits the text and gives each entry a type and an
 * optional initializer. VarDeclList.AddFromString checks the names and types and stores the
 * entries. ConvToVar or ConvToVariables then creates the variables through the container,
 * optionally computing their initial values.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	public abstract class VarRecognizer
	{
		public abstract List<VarDecl> Recognize(IdContainer Container, PString Code, bool EnableMessages);
	}

	public class AsVarRecognizer : VarRecognizer
	{
		/// <summary>
		/// Returns an empty list for blank code and null if splitting or any entry fails; errors
		/// are collected across all entries before returning.
		/// </summary>
		public override List<VarDecl> Recognize(IdContainer Container, PString Code, bool EnableMessages)
		{
			CompilerState State = Container.State;

			Code = Code.Trim();
			if (Code.String == "") return new List<VarDecl>();

			List<PString> Args = new List<PString>();
			ArgRecognizer Recognizer = State.OpRecognizer.GetRecognizer<ArgRecognizer>();
			if (!Recognizer.SplitArgs(State, Code, Args, EnableMessages)) return null;

			bool Success = true;

			bool Unnamed = false;
			Type FirstType = null;
			PString FirstName = null;
			List<VarDecl> Decls = new List<VarDecl>();
			for (int a = 0; a < Args.Count; a++)
			{
				PString Arg = Args[a];

				int VarEqPos = Arg.IndexOf('=', 0, true);
				if (VarEqPos == -1) VarEqPos = Arg.StrLen;
				PString Pref = Arg.TrimmedSubstring(0, VarEqPos);

				// The last word before '=' is the name, and whatever precedes it is the type; for
				// "int a", Name is "a" and Pref is "int".
				PString Name = Pref.Word(-1, false, true, true);
				Pref.TrimThis();

				//Named declaration
				bool NamedFinished = false;
				if (Pref.StrLen > 0)
				{
					if (Unnamed)
					{
						if (EnableMessages)
							State.Messages.Add(MessageId.MustBeUnnamed, Arg);
						return null;
					}

					FirstName = Pref;
					NamedFinished = true;
				}

				//Unnamed declaration
				else
				{
					// If the first entry is a single word, the whole list is unnamed. Each single
					// word is then a type with a null Name, as in "int, float", and a later entry
					// with both type and name is rejected.
					if (a == 0) Unnamed = true;
					if (Unnamed)
					{
						FirstName = Name;
						Name = null;
						NamedFinished = true;
					}
				}

				if (NamedFinished)
				{
					if ((FirstType = Container.GetId<Type>(FirstName, GetIdMode.Everywhere, false, true)) == null)
						Success = false;
					else FirstType.SetUsed();
				}

				//Type not specified
				else if (FirstName == null)
				{
					if (EnableMessages) State.Messages.Add(MessageId.TypeNotSpecified, Name);
					Success = false;
				}

				PString Val = null;
				if (VarEqPos != Arg.Length)
				{
					Val = Arg.TrimmedSubstring(VarEqPos + 1);
					if (Val.StrLen == 0)
					{
						if (EnableMessages) State.Messages.Add(MessageId.DeficientExpr, Arg);
						Success = false;
					}
				}

				// Only entries that wrote a type get a TypeName; a bare name after a typed entry
				// keeps FirstType, so in "int a, b" b is int with a null TypeName.
				PString TypeName = NamedFinished ? FirstName : null;
				Decls.Add(new VarDecl(Arg, TypeName, FirstType, Name, Val));
			}
			if (!Success) return null;
			return Decls;
		}
	}

	public class VarDecl
	{
		public PString Declaration, Name, InitString, TypeName;
		public Type Type;

		public VarDecl(PString Declaration, PString TypeName, Type Type, PString Name = null, PString InitString = null)
		{
			this.Declaration = Declaration;
			this.TypeName = TypeName;
			this.Type = Type;
			this.Name = Name;
			this.InitString = InitString;
		}

		public ExpressionNode GetVal(ExprPlugIn PlugIn, bool End = true)
		{ return Expressions.NewExpressionTree(InitString, PlugIn, End); }

		/// <summary>
		/// With any Mode other than Nothing the initial value is computed at once, passing whether
		/// it is an assignment; failure then returns null.
		/// </summary>
		public Variable ConvToVar(ExprPlugIn PlugIn, ModifierList Mods = null, VarConvMode Mode = VarConvMode.Nothing)
		{
			IdContainer Container = PlugIn.Container;
			Variable Var = Container.CreateVariable(Name, Type, Mods);
			if (Var == null) return null;

			Var.InitString = InitString;
			if (Mode != VarConvMode.Nothing)
			{
				if (!Var.CalcValue(PlugIn, Mode == VarConvMode.Assignment)) return null;
			}

			return Var;
		}
	}

	public class VarDeclList : List<VarDecl>
	{
		public VarDeclList() { }

		public bool IsDefined(string Name)
		{
			foreach (VarDecl Var in this) if (Var.Name.String == Name) return true;
			return false;
		}

		/// <summary>
		/// Entries are added even when a check fails; only the return value reports failure.
		/// Duplicate names are checked only against entries already in this list.
		/// </summary>
		public bool AddFromString(
			IdContainer Container,
			PString String,
			bool EnableUnnamed = false,
			bool EnableAutoType = true,
			bool EnableMessages = true
		)
		{
			//float a = 5 * 5 , b = 10 + 30;

			bool Success = true;
			CompilerState State = Container.State;
			VarRecognizer Recognizer = State.VarRecognizer;
			List<VarDecl> Decls = Recognizer.Recognize(Container, String, EnableMessages);
			if (Decls == null) return false;

			Type PrevType = null;
			foreach (VarDecl Decl in Decls)
			{
				//Name
				if (Decl.Name != null)
				{
					if (!Helper.IsValidIdentifierName(Decl.Name.String))
					{
						if (EnableMessages) State.Messages.Add(MessageId.NotValidName, Decl.Name);
						Success = false;
					}

					if (IsDefined(Decl.Name.String))
					{
						if (EnableMessages) State.Messages.Add(MessageId.IdAlreadyDefined, Decl.Name.String);
						Success = false;
					}
				}
				else if (!EnableUnnamed)
				{
					if (EnableMessages) State.Messages.Add(MessageId.MustBeNamed, Decl.Declaration);
					Success = false;
				}

				if (Decl.TypeName != null)
				{
					PrevType = Decl.Type;
					PrevType.SetUsed();

					if (PrevType is VoidType)
					{
						if (EnableMessages) State.Messages.Add(MessageId.CannotBeThisType, Decl.TypeName);
						Success = false;
					}
					else if (PrevType is AutomaticType && !EnableAutoType)
					{
						if (EnableMessages) State.Messages.Add(MessageId.Untyped, Decl.TypeName);
						Success = false;
					}
				}
				else
				{
					// An entry without TypeName must carry the type of the preceding typed entry,
					// as AsVarRecognizer produces.
					if (PrevType != Decl.Type) throw new Exception("ERROR");
				}

				Add(Decl);
			}
			return Success;
		}

		/// <summary>
		/// A failed conversion adds null, so positions in the result match the declarations.
		/// </summary>
		public List<Variable> ConvToVariables(ExprPlugIn PlugIn, ModifierList Mods = null, VarConvMode Mode = VarConvMode.Nothing)
		{
			List<Variable> Vars = new List<Variable>();
			foreach (VarDecl Decl in this)
				Vars.Add(Decl.ConvToVar(PlugIn, Mods, Mode));
			return Vars;
		}

		public Type[] GetTypes()
		{
			Type[] Types = new Type[Count];
			for (int a = 0; a < Count; a++) Types[a] = this[a].Type;
			return Types;
		}
	}
}
