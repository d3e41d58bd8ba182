/*
 * Forms the base of the scope tree: each container owns a list of identifiers and a link to its
 * parent, and lookups, declarations and checks walk that tree. Declarations build the identifier,
 * pass CanIdDeclared against this scope only, and then join Identifiers. GetId parses type text
 * (pointer suffix, ref prefix, member access, tuple, named return value) by recursing on parts,
 * and ends in GetIdRec, which tries the basic types once and then climbs the parent chain as far
 * as the mode allows. Code checks and register calculation recurse over EnumChildren, and State
 * comes from the nearest GlobalScopeNode ancestor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
	public abstract class IdContainer
	{
		/// <summary>
		/// Only the identifiers declared directly in this container; lookups read each level's list
		/// while climbing the chain.
		/// </summary>
		public IdentifierList Identifiers = new IdentifierList();
		public IdContainer Parent;
		public object ArchData;

		public IdContainer(IdContainer Parent)
		{
			this.Parent = Parent;
		}

		public virtual MultiPlugIn GetPlugIn()
		{
			return new GlobalPlugIn(this);
		}

		public abstract Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null);

		/// <summary>
		/// Duplicates are searched in GetIdMode.Scope, meaning this container alone, so a name that
		/// already exists in an outer scope may be declared again here. Each rejection adds a
		/// message.
		/// </summary>
		public virtual bool CanIdDeclared(Identifier Id)
		{
			if (IsIdDefined<Identifier>(Id.Name.String, GetIdMode.Scope))
			{
				State.Messages.Add(MessageId.IdAlreadyDefined, Id.Name);
				return false;
			}

			if (!Helper.IsValidIdentifierName(Id.Name.String))
			{
				State.Messages.Add(MessageId.NotValidName, Id.Name);
				return false;
			}
			return true;
		}

		public bool DeclareVariables(PString Str, ModifierList Mods = null, VarConvMode Mode = VarConvMode.Nothing,
			GetIdMode IdMode = GetIdMode.Everywhere)
		{
			// A parse failure returns false before any variable is converted or declared.
			VarDeclList List = new VarDeclList();
			if (!List.AddFromString(this, Str, false, true, true))
			{
				return false;
			}

			return DeclareVariables(List, Mods, Mode, IdMode);
		}

		public bool DeclareVariables(VarDeclList List, ModifierList Mods = null, VarConvMode Mode = VarConvMode.Nothing,
			GetIdMode IdMode = GetIdMode.Everywhere)
		{
			List<Variable> Vars = List.ConvToVariables(GetPlugIn(), Mods, Mode);
			return DeclareVariables(Vars, IdMode);
		}

		/// <summary>
		/// Keeps going after a failure so that every variable is tried. Null entries, from
		/// conversions that failed, count as failures.
		/// </summary>
		public virtual bool DeclareVariables(List<Variable> Variables, GetIdMode IdMode = GetIdMode.Everywhere)
		{
			bool Suceeded = true;
			foreach (Variable Var in Variables)
			{
				if (Var == null)
				{
					Suceeded = false;
				}
				else if (CanIdDeclared(Var))
				{
					Identifiers.Add(Var);
				}
				else
				{
					Suceeded = false;
				}
			}
			return Suceeded;
		}

		public virtual Function CreateFunction(PString Name, FuncScopeNode Scope, FunctionType FuncType,
			ModifierList Mods = null)
		{
			Function Func = new Function(this, Name, FuncType, Scope);

			// Returns null when the modifiers do not apply; only a function whose modifiers
			// applied is registered with the architecture.
			if ((Mods != null) && !Mods.Apply(this, Func))
			{
				return null;
			}
			State.Arch.OnNewIdentifier(Func);

			return Func;
		}

		public Function DeclareFunction(PString TypeName, PString Name, VarDeclList Params, PString[] Inner,
			ModifierList Mods = null, Function Func = null)
		{
			Type Return;
			Return = GetId<Type>(TypeName, GetIdMode.Everywhere, true, true);
			if (Return == null)
			{
				return null;
			}

			// An automatic return type is rejected with VarFuncRetType.
			if (Return is AutomaticType)
			{
				State.Messages.Add(MessageId.VarFuncRetType, TypeName);
				return null;
			}

			return DeclareFunction(Return, Name, Params, Inner, Mods, Func);
		}

		public CodeScopeNode CreateCodeScopeNode(PString[] Inner)
		{
			CodeScopeNode Node = new CodeScopeNode(this, Inner);
			State.Arch.OnNewContainer(Node);

			return Node;
		}

		public StructuredTypeScope CreateStructuredTypeScope(PString[] Inner, StructuredType Type)
		{
			StructuredTypeScope Scope = new StructuredTypeScope(this, Inner, Type);
			State.Arch.OnNewContainer(Scope);
			return Scope;
		}

		public EnumTypeScope CreateEnumTypeScope(PString[] Inner, EnumType Type)
		{
			EnumTypeScope Scope = new EnumTypeScope(this, Inner, Type);
			State.Arch.OnNewContainer(Scope);
			return Scope;
		}

		public virtual Function DeclareFunction(FunctionType Type, PString Name, FuncScopeNode Scope,
			ModifierList Mods = null, Function Func = null)
		{
			// Either builds a new Function or refills the given one with scope, type and name; in
			// the refill case Mods is not applied here.
			if (Func == null)
			{
				Func = CreateFunction(Name, Scope, Type, Mods);
				if (Func == null)
				{
					return null;
				}
			}
			else
			{
				Func.FunctionScope = Scope;
				Func.Type = Type;
				Func.Name = Name;
			}

			// The entry-point function of the global scope is marked used when the program has a
			// main function, and this happens before the duplicate check.
			if (((this is GlobalScopeNode) && State.HasMainFunc) && (Name.String == State.Entry))
			{
				Func.SetUsed();
			}

			if (!CanIdDeclared(Func))
			{
				return null;
			}

			Identifiers.Add(Func);
			return Func;
		}

		public virtual Function DeclareFunction(Type RetType, PString Name, VarDeclList Params, PString[] Inner,
			ModifierList Mods = null, Function Func = null)
		{
			// The function type uses the AsCall convention and is marked used. Static is false
			// when there are no modifiers, and the architecture builds the matching scope.
			FunctionType Type = new FunctionType(this, Name, CallConv.AsCall, RetType, Params);
			Type.SetUsed();

			bool Static = Mods != null ? Mods.Contains(ModifierType.Static) : false;
			FuncScopeNode Scope = State.Arch.CreateFuncScope(this, Name, Type, Static, Inner);
			return DeclareFunction(Type, Name, Scope, Mods, Func);
		}

		public virtual void InitCodeChk(bool Unreachable = true)
		{
			foreach (IdContainer Container in EnumChildren)
			{
				Container.InitCodeChk(Unreachable);
			}
		}

		public virtual bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
		{
			Data.ChkVars(this);
			return false;
		}

		public virtual bool FinishCodeChk()
		{
			bool Ret = true;
			foreach (IdContainer Container in EnumChildren)
			{
				if (!Container.FinishCodeChk())
				{
					Ret = false;
				}
			}
			return Ret;
		}

		/// <summary>
		/// True when Container is this node or one of its ancestors, that is, when this node lies
		/// inside Container.
		/// </summary>
		public bool IsSubContainer(IdContainer Container)
		{
			if (this == Container)
			{
				return true;
			}

			return Parent == null ? false : Parent.IsSubContainer(Container);
		}

		public virtual IEnumerable<IdContainer> EnumChildren
		{
			get { yield break; }
		}

		/// <summary>
		/// Yields the local variables of this container only, not those of child scopes.
		/// </summary>
		public IEnumerable<LocalVariable> EnumLocals
		{
			get
			{
				foreach (Identifier Id in Identifiers)
				{
					if (Id is LocalVariable)
					{
						yield return Id as LocalVariable;
					}
				}
			}
		}

		/// <summary>
		/// Needs a GlobalScopeNode at or above this node; without one GlobalScope is null.
		/// </summary>
		public virtual CompilerState State
		{
			get { return GlobalScope.State; }
		}

		public virtual PreprocessorState PreState
		{
			get { return GlobalScope.PreState; }
		}

		public T GetScope<T>() where T : IdContainer
		{
			// The search starts at this node itself, so a container of type T returns itself. It
			// gives null when no node in the chain is a T.
			IdContainer Scope = this;
			while ((Scope != null) && !(Scope is T))
			{
				Scope = Scope.Parent;
			}
			return Scope as T;
		}

		private GlobalScopeNode _GblScope;

		public GlobalScopeNode GlobalScope
		{
			get
			{
				// Cached once found; a null result is searched for again on the next access.
				if (_GblScope == null)
				{
					_GblScope = GetScope<GlobalScopeNode>();
				}
				return _GblScope;
			}
		}

		private FuncScopeNode _FuncScope;

		public FuncScopeNode FuncScope
		{
			get
			{
				if (_FuncScope == null)
				{
					_FuncScope = GetScope<FuncScopeNode>();
				}

				return GetScope<FuncScopeNode>();
			}
		}

		/// <summary>
		/// Combines two operand types. An automatic type yields the other type. For numbers, float
		/// wins over signed and signed over unsigned, and the size is the larger one: a float of
		/// size 4 with a signed type of size 8 asks for a float of size 8, and GetType gives null
		/// if no such type exists.
		/// </summary>
		public Type GetRetType(Type Type0, Type Type1)
		{
			if (Type0 is AutomaticType)
			{
				return Type1;
			}
			if (Type1 is AutomaticType)
			{
				return Type0;
			}
			// int int -> int
			// float int -> float
			// uint int -> int
			// uint uint -> uint
			// int<8> int<64> -> int<64>
			// int<8> int<8> -> int<8>
			if ((Type0 is NumberType) && (Type1 is NumberType))
			{
				System.Type t = null;
				if ((Type0 is FloatType) || (Type1 is FloatType))
				{
					t = typeof(FloatType);
				}
				else if ((Type0 is SignedType) || (Type1 is SignedType))
				{
					t = typeof(SignedType);
				}
				else
				{
					t = typeof(UnsignedType);
				}

				int size = Type0.Size;
				if (Type1.Size > size)
				{
					size = Type1.Size;
				}

				return GetType(t, size);
			}

			// Tuples with the same member count combine member by member into a new tuple whose
			// members are named %0, %1 and so on. Any other pair returns Type0 unchanged.
			TupleType Tuple0 = Type0 as TupleType;
			TupleType Tuple1 = Type1 as TupleType;
			if ((Tuple0 != null) && (Tuple1 != null) && 
				(Tuple0.Members.Count == Tuple1.Members.Count))
			{
				IdentifierList Ids = new IdentifierList();
				for (int i = 0; i < Tuple0.Members.Count; i++)
				{
					MemberVariable Var0 = Tuple0.Members[i] as MemberVariable;
					MemberVariable Var1 = Tuple1.Members[i] as MemberVariable;
					PString Name = new PString("%" + i);
					Type Ret = GetRetType(Var0.Type, Var1.Type);
					MemberVariable MVar = new MemberVariable(this, Name, Ret);
					State.Arch.OnNewIdentifier(MVar);
					Ids.Add(MVar);
				}
				TupleType Tuple = new TupleType(this, Ids, true);
				State.Arch.OnNewIdentifier(Tuple);
				return Tuple;
			}

			return Type0;
		}

		/// <summary>
		/// Returns the first basic type whose name matches and which is a T, or null.
		/// </summary>
		private T GetBasicType<T>(string Name) where T : Identifier
		{
			foreach (Type Type in GlobalScope.BasicTypes)
			{
				if ((Type.Name.String == Name) && (Type is T))
				{
					return Type as T;
				}
			}
			return null;
		}

		/// <summary>
		/// Takes a System.Type so that IsInstanceOfType also matches subclasses of the requested
		/// number kind.
		/// </summary>
		public NumberType GetType(System.Type Type, int Size)
		{
			foreach (NumberType Num in GlobalScope.NumTypes)
			{
				if ((Num.Size == Size) && Type.IsInstanceOfType(Num))
				{
					return Num;
				}
			}
			return null;
		}

		public virtual void ChkUnusedIds()
		{
		}

		public virtual ExpressionNode GetExprRec(PString Name, ExprPlugIn PlugIn = null,
			GetIdMode Mode = GetIdMode.Everywhere)
		{
			return null;
		}

		public T GetId<T>(PString Code, GetIdMode Mode = GetIdMode.Everywhere, bool FuncRet = false,
			bool EnableMessages = true) where T : Identifier
		{
			// The order of the checks decides the parse. For "A.B*" the pointer suffix is handled
			// first, and the inner call then resolves "A.B" through the member branch.
			Code = Compilers.BracketHelper.TrimFZ(Code);

			if ((Code.StrLen > 0) && (Code[Code.StrLen - 1] == '*'))
			{
				PString Name = Code.TrimmedSubstring(0, Code.Length - 1);
				Type Type = GetId<Type>(Name, Mode, FuncRet, EnableMessages);
				if (Type == null)
				{
					return null;
				}

				T Id = Type.CreatePointerType(null, null) as T;
				if (Id == null)
				{
					if (EnableMessages)
					{
						State.Messages.Add(MessageId.UnknownId, Code);
					}
				}
				return Id;
			}

			// Only "ref" as a word of its own starts a ref type, so a name such as "refs" is looked
			// up as written.
			if (StringHelper.StartsWith(Code.String, "ref", true, null))
			{
				PString Name = Code.TrimmedSubstring(3);
				Type Type = GetId<Type>(Name, Mode, FuncRet, EnableMessages);
				if (Type == null)
				{
					return null;
				}

				T Id = Type.CreateRefType(null, null) as T;
				if (Id == null)
				{
					if (EnableMessages)
					{
						State.Messages.Add(MessageId.UnknownId, Code);
					}
				}
				return Id;
			}

			int Index = Code.String.Find('.', InZ: true);
			if (Index != -1)
			{
				// Splits at the index Find returns. The member name is passed on as a plain
				// string, so it is looked up in the structured type only and gets no further type
				// parsing here.
				PString StructuredName = Code.Substring(0, Index);
				PString MemberName = Code.Substring(Index + 1);

				StructuredType Structured = GetId<StructuredType>(StructuredName, Mode, FuncRet, EnableMessages);
				if (Structured == null)
				{
					return null;
				}

				T MemberId = Structured.GetId<T>(MemberName.String);
				if (MemberId == null)
				{
					if (EnableMessages)
					{
						State.Messages.Add(MessageId.UnknownId, MemberName);
					}
				}
				return MemberId;
			}

			Index = Code.String.Find(',', InZ: true);
			if (Index != -1)
			{
				// A comma makes the whole text a tuple type, unnamed members allowed. The cast
				// gives null when T is not a type that TupleType satisfies.
				return CreateTupleType(Code, true, EnableMessages) as T;
			}

			if (!Helper.IsValidIdentifierName(Code.String))
			{
				// Text that is not a plain name is tried as a named return value only when FuncRet
				// is set; otherwise it returns null without a message.
				if (FuncRet)
				{
					PString Name = Code.Word(-1, false, true, true, null, true);
					if (!Helper.IsValidIdentifierName(Name.String))
					{
						if (EnableMessages)
						{
							if (Name == null)
							{
								Name = Code;
							}

							State.Messages.Add(MessageId.NotValidName, Name);
						}
						return null;
					}

					Type Type = GetId<Type>(Code, Mode, FuncRet, EnableMessages);
					if (Type == null)
					{
						return null;
					}

					// Void and automatic types are rejected as the type of a named return value,
					// each with its own message.
					if (Type is VoidType)
					{
						if (EnableMessages)
						{
							State.Messages.Add(MessageId.CannotBeThisType, Code);
						}
						return null;
					}
					else if (Type is AutomaticType)
					{
						if (EnableMessages)
						{
							State.Messages.Add(MessageId.Untyped, Code);
						}
						return null;
					}

					T Id = new NamedFuncRetType(this, Name, Type) as T;
					if (Id == null)
					{
						if (EnableMessages)
						{
							State.Messages.Add(MessageId.UnknownId, Code);
						}
					}
					return Id;
				}

				return null;
			}

			// Plain names go through the full chain lookup. The message is added only when
			// enabled, so silent probes such as StartsWithType add no message.
			T Ret = GetIdRec<T>(Code, Mode);
			if (Ret == null)
			{
				if (EnableMessages)
				{
					State.Messages.Add(MessageId.UnknownId, Code);
				}
			}
			return Ret;
		}

		public virtual T GetIdRec<T>(PString Name, GetIdMode Mode = GetIdMode.Everywhere,
			bool SearchedInBasicTypes = false) where T : Identifier
		{
			// Basic types are searched only at the first level, and the flag passed upward stops
			// the search from repeating. Scope mode stops at this container. Function mode climbs
			// only while the parent has the same non-null function scope: a block inside a
			// function reaches the function scope, but not the global scope, whose FuncScope is
			// null.
			if (!SearchedInBasicTypes)
			{
				T Id = GetBasicType<T>(Name.String);
				if (Id != null)
				{
					return Id;
				}

				SearchedInBasicTypes = true;
			}

			T Ret = Identifiers.GetIdRec<T>(Name.String);
			if (Ret != null)
			{
				return Ret;
			}

			if ((Parent != null) && (Mode != GetIdMode.Scope))
			{
				FuncScopeNode This = FuncScope;
				if ((Mode != GetIdMode.Function) || ((Parent.FuncScope == This) && (This != null)))
				{
					return Parent.GetIdRec<T>(Name, Mode, SearchedInBasicTypes);
				}
			}

			return null;
		}

		public TupleType CreateTupleType(PString Name, bool EnableUnnamed = true, bool EnableMessages = true)
		{
			// Members are parsed from the text. Any initializer rejects the whole tuple, and an
			// unnamed member gets its index as its name, so an unnamed second member becomes %1.
			// One named member marks the tuple Named. Positions are computed only after all
			// members are added.
			TupleType Tuple = new TupleType(this, Name);
			Tuple.Members = new IdentifierList();
			VarDeclList List = new VarDeclList();
			
			if (!List.AddFromString(this, Name, EnableUnnamed, false, EnableMessages))
			{
				return null;
			}

			for (int i = 0; i < List.Count; i++)
			{
				VarDecl Decl = List[i];
				if (Decl.InitString != null)
				{
					if (EnableMessages)
					{
						State.Messages.Add(MessageId.NotExpected, Decl.InitString);
					}
					return null;
				}

				if (Decl.Name == null)
				{
					Decl.Name = new PString("%" + i);
				}
				else
				{
					Tuple.Named = true;
				}

				MemberVariable Var = new MemberVariable(this, Decl.Name, Decl.Type);
				State.Arch.OnNewIdentifier(Var);
				Tuple.Members.Add(Var);
			}
			Tuple.CalcPositions();
			State.Arch.OnNewIdentifier(Tuple);
			return Tuple;
		}

		public bool IsIdDefined<T>(string Name, GetIdMode Mode = GetIdMode.Everywhere) where T : Identifier
		{
			// Walks the chain the same way as GetIdRec but skips the basic types.
			T Ret = Identifiers.GetIdRec<T>(Name);
			if (Ret != null)
			{
				return true;
			}

			if ((Parent != null) && (Mode != GetIdMode.Scope))
			{
				FuncScopeNode This = FuncScope;
				if ((Mode != GetIdMode.Function) || ((Parent.FuncScope == This) && (This != null)))
				{
					return Parent.IsIdDefined<T>(Name, Mode);
				}
			}

			return false;
		}

		public bool IsIdDefined(Identifier Id)
		{
			// Compares by identity and climbs every parent, whatever the mode.
			if (Identifiers.Contains(Id))
			{
				return true;
			}

			return (Parent == null) ? false : Parent.IsIdDefined(Id);
		}

		public bool IsInFuncScope()
		{
			if (this is x86FuncScopeNode)
			{
				return true;
			}

			return (Parent == null) ? false : Parent.IsInFuncScope();
		}

		public bool StartsWithType(PString Str)
		{
			PString Word = Str.Word(-1, true, false, false, null, false);
			// "var" and "ref" count as starting a type without any lookup; other words are looked
			// up with messages turned off.
			if ((Word.String == "var") || (Word.String == "ref"))
			{
				return true;
			}

			if (this.GetId<Type>(Word, GetIdMode.Everywhere, false, false) == null)
			{
				return false;
			}
			return true;
		}

		public virtual void CalcExprRegs()
		{
			foreach (IdContainer Container in EnumChildren)
			{
				Container.CalcExprRegs();
			}
		}
	}
}
