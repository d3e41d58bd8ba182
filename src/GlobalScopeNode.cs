using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Compilers
{
    public class GlobalScopeNode : ProcessableScope
    {
        CompilerState _State;
        PreprocessorState _PreState;

        public List<ExternScopeNode> ExternScopes;
        public List<ImportScopeNode> ImportScopes;
        public List<Type> BasicTypes = new List<Type>();
        public List<NumberType> NumTypes = new List<NumberType>();
        public Type AutoType, BoolType, VoidType, CStrType;

        public GlobalScopeNode(PreprocessorState PreState, CompilerState State, PString[] Lines) : base(null, Lines)
        {
            _State = State;
            _PreState = PreState;

            NumTypes.Add(new SignedType(this, new PString("sbyte"), 1, "db"));
            NumTypes.Add(new UnsignedType(this, new PString("byte"), 1, "db"));
            NumTypes.Add(new SignedType(this, new PString("short"), 2, "dw"));
            NumTypes.Add(new UnsignedType(this, new PString("ushort"), 2, "dw"));
            NumTypes.Add(new SignedType(this, new PString("int"), 4, "dd"));
            NumTypes.Add(new UnsignedType(this, new PString("uint"), 4, "dd"));
            NumTypes.Add(new SignedType(this, new PString("long"), 8, "dq"));
            NumTypes.Add(new UnsignedType(this, new PString("ulong"), 8, "dq"));
            NumTypes.Add(new FloatType(this, new PString("float"), 4, "dd"));
            NumTypes.Add(new FloatType(this, new PString("double"), 8, "dq"));
            NumTypes.Add(new UnsignedType(this, new PString("char"), 1, "db"));

            AutoType = new AutomaticType(this, new PString("var"));
            BoolType = new BoolType(this, new PString("bool"), 1, 1, 0);
            VoidType = new VoidType(this, new PString("void"));
            CStrType = new ConstStringType(this, new PString("string"));
            BasicTypes.AddRange(NumTypes);
            BasicTypes.AddRange(new Type[] { AutoType, BoolType, VoidType });

            State.Arch.OnNewContainer(this);
        }

        public override CompilerState State { get { return _State; } }
        public override PreprocessorState PreState { get { return _PreState; } }

        /// <summary>
        /// Constants that an instruction cannot take as an immediate; they are written to the data
        /// section after the identifiers.
        /// </summary>
        List<GlobalVariable> ExprConsts = new List<GlobalVariable>();

        /// <summary>
        /// An automatic (var) variable gets its position only when its type is known from the
        /// initial value, in Process.
        /// </summary>
        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            GlobalVariable Var = new GlobalVariable(this, Name, Type);
            if (Mods != null && !Mods.Apply(this, Var))
                return null;
            if (!(Type is AutomaticType))
                State.Arch.OnNewIdentifier(Var);
            return Var;
        }

        /// <summary>
        /// Returns a read-only global holding Data, reusing one with equal data and type. Called
        /// while the functions' code is created, possibly from several threads.
        /// </summary>
        public GlobalVariable CreateExprConst(ConstData Data, Type Type)
        {
            lock (ExprConsts)
            {
                foreach (GlobalVariable Const in ExprConsts)
                {
                    if (Const.Type.IsEqual(Type) && Const.GlbInitVal.IsEqual(Data))
                        return Const;
                }

                // Not a valid name, so it cannot clash with a declared identifier.
                GlobalVariable Var = new GlobalVariable(this, new PString("%Const" + ExprConsts.Count), Type);
                Var.GlbInitVal = Data;
                Var.ReadOnly = true;
                State.Arch.OnNewIdentifier(Var);
                ExprConsts.Add(Var);
                return Var;
            }
        }

        public override void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
        {
            base.GetAsmCode(Comp, Mode);
            if (Mode == GetAsmCodeMode.Data)
            {
                foreach (GlobalVariable Const in ExprConsts)
                    Const.GetAsmCode(Comp, Mode);
            }
        }

        /// <summary>
        /// The functions of the extern and import blocks are found after the global identifiers.
        /// </summary>
        public override T GetIdRec<T>(PString Name, GetIdMode Mode = GetIdMode.Everywhere,
            bool SearchedInBasicTypes = false)
        {
            T Ret = base.GetIdRec<T>(Name, Mode, SearchedInBasicTypes);
            if (Ret != null)
                return Ret;

            IEnumerable<ExternScopeNode> Blocks = (ExternScopes ?? new List<ExternScopeNode>())
                .Concat(ImportScopes ?? new List<ImportScopeNode>());
            foreach (ExternScopeNode Scope in Blocks)
            {
                Ret = Scope.Identifiers.GetIdRec<T>(Name.String);
                if (Ret != null)
                    return Ret;
            }
            return null;
        }

        /// <summary>
        /// The identifiers of this scope and of every declared type scope, nested ones included.
        /// </summary>
        public override void GetMTProcIds(List<Identifier> Ids)
        {
            Ids.AddRange(Identifiers);
            foreach (TypeDecl Decl in GetTypeDeclarations())
            {
                if (Decl.NewScope != null)
                    Decl.NewScope.GetMTProcIds(Ids);
            }
        }

        /// <summary>
        /// A line that starts with neither a type, a bracketed tuple type, a modifier, import,
        /// extern nor a function name with its parameters is a statement, which only a function
        /// can hold.
        /// </summary>
        public override bool _ProcessScopeFunc(PString Line, int LineIndex)
        {
            int End = 0;
            while (End < Line.StrLen && StringHelper.IsIdChar(Line[End]))
                End++;
            string First = Line.String.Substring(0, End);
            PString After = Line.TrimmedSubstring(End);

            // The first word alone is looked up too, for a nested type such as "A.B x".
            bool Decl = First == "import" || First == "extern" || StartsWithType(Line) ||
                (End > 0 && StartsWithType(Line.Substring(0, End))) ||
                Modifiers.ModifiersLst.Exists(Attr => Attr.Name == First) ||
                (End > 0 && After.StrLen > 0 && After[0] == '(') || Line[0] == '(';
            if (!Decl)
            {
                // Its indented lines are taken too, so they are not reported again.
                State.Messages.Add(MessageId.OpsInGblScope, Line);
                InnerScope(null, LineIndex);
                return false;
            }
            return base._ProcessScopeFunc(Line, LineIndex);
        }

        /// <summary>
        /// Type scopes are processed before the scope that declares them (a nested type's size is
        /// needed by its parent) and before the globals, whose positions need the types' sizes.
        /// </summary>
        static bool ProcessTypeScopes(ProcessableScope Scope)
        {
            bool Ret = true;
            foreach (ProcessableScope Decl in Scope.TypeDeclarations.DeclaredScopes())
            {
                if (!ProcessTypeScopes(Decl) || !Decl.ProcessScope())
                    Ret = false;
            }
            return Ret;
        }

        /// <summary>
        /// Runs the preprocessor, declares the types and the globals, then processes the code of
        /// every function. The declaration steps run on after a failure so all their errors are
        /// reported; the functions are processed only when they all succeeded.
        /// </summary>
        public bool Process()
        {
            if (!PreState.ProcessLines(this, Source))
                return false;
            JoinLines();

            bool Ret = DeclareTypes();
            if (!GetTypeDeclarations().ResolveTypedefs())
                Ret = false;
            if (!ProcessTypeScopes(this))
                Ret = false;
            if (!ProcessScope())
                Ret = false;
            if (Ret && State.HasMainFunc && GetEntry() == null)
                Ret = false;
            if (!Ret)
                return false;

            // Automatic variables take their type from the initial value.
            MultiPlugIn PlugIn = GetPlugIn();
            foreach (Identifier Id in Identifiers)
            {
                GlobalVariable Var = Id as GlobalVariable;
                if (Var == null || !(Var.Type is AutomaticType))
                    continue;
                if (Var.CalcValue(PlugIn))
                    State.Arch.OnNewIdentifier(Var);
                else
                    Ret = false;
            }
            if (!Ret)
                return false;

            MTCompiler MT = new MTCompiler(State, this);
            GetMTProcIds(MT.Identifiers);
            if (!MT.Run())
                return false;

            ChkUnusedIds();
            return true;
        }

        /// <summary>
        /// Joins an expression broken over lines: a line that ends with an operator goes on in the
        /// next line when that is indented deeper. An operator that only starts a line, such as
        /// "++", ends none.
        /// </summary>
        void JoinLines()
        {
            ExprRecognizer Rec = State.OpRecognizer;
            for (int i = 0; i < Source.Length; i++)
            {
                if (Source[i] == null) continue;
                int Next = i + 1;
                while (Next < Source.Length && (Source[Next] == null || Source[Next].Trim().StrLen == 0)) Next++;
                if (Next == Source.Length) break;

                string Line = Source[i].String.TrimEnd();
                if (State.GetIndent(Source[Next]) <= State.GetIndent(Source[i]) ||
                    Rec.OnlyLeft.Any(x => Line.EndsWith(x)) ||
                    !Rec.NewLineRight.Any(x => !char.IsLetter(x[0]) && Line.EndsWith(x))) continue;

                Source[i] = new PString(Source[i].File, Source[i].Line, Source[i].Char, Line + " " + Source[Next].String.Trim());
                Source[Next] = null;
                i--;
            }
        }

        /// <summary>
        /// The function named State.Entry; null without a message when the format needs none.
        /// </summary>
        public Function GetEntry()
        {
            if (!State.HasMainFunc)
                return null;

            Function Entry = Identifiers.GetIdRec<Function>(State.Entry);
            if (Entry == null)
                State.Messages.Add(MessageId.EntryNotFound, (PString)null, State.Entry);
            return Entry;
        }

        /// <summary>
        /// An extrn line for every used extern function; only MS COFF objects can have them.
        /// </summary>
        public string GetExternCode()
        {
            if (State.Format != ImageFormat.MSCoff || ExternScopes == null)
                return "";

            StringBuilder Code = new StringBuilder();
            foreach (ExternScopeNode Scope in ExternScopes)
            {
                foreach (Identifier Id in Scope.Identifiers)
                {
                    if (Id is Function && Id.Used)
                        Code.Append("\textrn " + Id.AsmName + "\n");
                }
            }
            return Code.ToString();
        }

        /// <summary>
        /// The PE import table: the directory, then each library's address table, whose entries
        /// carry the functions' AsmName (calls go through [AsmName]), then the hint/name entries and
        /// the library names. MS COFF objects have no import table.
        /// </summary>
        public string GetImportCode()
        {
            if (State.Format == ImageFormat.MSCoff || ImportScopes == null)
                return "";

            int RegSize = State.Arch.RegSize;
            string Ptr = RegSize == 8 ? "dq" : "dd";
            StringBuilder Code = new StringBuilder();

            for (int i = 0; i < ImportScopes.Count; i++)
                Code.Append("\tdd 0, 0, 0, RVA _%ImportLib" + i + ", RVA _%ImportTable" + i + "\n");
            Code.Append("\tdd 0, 0, 0, 0, 0\n\n");

            int Index = 0;
            for (int i = 0; i < ImportScopes.Count; i++)
            {
                Code.Append("\talign " + RegSize + "\n");
                Code.Append("_%ImportTable" + i + ":\n");
                foreach (Identifier Id in ImportScopes[i].Identifiers)
                {
                    if (Id is Function)
                        Code.Append(Id.AsmName + " " + Ptr + " RVA _%ImportName" + Index++ + "\n");
                }
                Code.Append("\t" + Ptr + " 0\n\n");
            }

            Index = 0;
            foreach (ImportScopeNode Scope in ImportScopes)
            {
                foreach (Identifier Id in Scope.Identifiers)
                {
                    if (!(Id is Function))
                        continue;
                    Code.Append("\talign 2\n");
                    Code.Append("_%ImportName" + Index++ + " dw 0\n");
                    Code.Append("\tdb '" + Id.Name.String + "', 0\n");
                }
            }

            // A quote inside a fasm string is written twice.
            for (int i = 0; i < ImportScopes.Count; i++)
                Code.Append("_%ImportLib" + i + " db '" + ImportScopes[i].Library.Replace("'", "''") + "', 0\n");
            return Code.ToString();
        }
    }
}
