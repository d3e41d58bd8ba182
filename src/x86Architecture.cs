/*
 * Describes an x86 target in 32-bit or 64-bit mode for the compiler, and adds string helpers for
 * brackets. x86Architecture gives mode-dependent register sizes, counts, names and alignments. It
 * attaches position data to new identifiers and containers, and declares a set of AsCall helper
 * functions in every global scope. It also turns an if-statement's then/else commands into a pair
 * of branches, preferring move branches for plain casts and assignments and negating the condition
 * when it swaps the pair. BracketHelper matches (), [], {} and <> while skipping double-quoted
 * text, counts the parentheses that wrap a whole string and strips them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    /// <summary>
    /// Every size and count below depends on the x86_64 flag alone. Register ids are shared with
    /// RegStr, IsVolatileReg and the allocator sequence used by GetArgP.
    /// </summary>
    public class x86Architecture : Architecture
    {
        /// <summary>
        /// Set once by the constructor. It switches register width, register count, byte-register
        /// count, stack register name and RegExists between the two modes.
        /// </summary>
        public bool x86_64;

        /// <summary>
        /// Width in bytes of a general register: 8 in 64-bit mode, 4 otherwise. Alignment caps,
        /// argument eligibility and multi-register sizes all derive from it.
        /// </summary>
        public override int RegSize
        {
            get
            {
                if (x86_64)
                    return 8;
                return 4;
            }
        }


        /// <summary>
        /// IsCanbeReg and RegExists reject ids at or above this count. The count matches RegStr's
        /// numbering: ids 0..6 (eax..ebp) in 32-bit mode, and ids 0..14 (rax..rbp, then r8..r15) in
        /// 64-bit mode.
        /// </summary>
        public override int RegCount
        {
            get
            {
                if (x86_64)
                    return 16 - 1; // Без rsp, т.к. занято под стек
                return 8 - 1;
            }
        }

        public override int MaxStructPow2Size => 16;

        /// <summary>
        /// Name of the stack pointer register for the current mode.
        /// </summary>
        public string StackReg => x86_64 ? "rsp" : "esp";

        /// <summary>
        /// IsCanbeReg refuses 1-byte values in ids at or above this limit: 14 in 64-bit mode, and 4
        /// in 32-bit mode, which leaves ids 0..3 whose low bytes RegStr names al, cl, dl and bl.
        /// </summary>
        public int ByteRegCount
        {
            get
            {
                if (x86_64)
                    return 8+6;
                return 4;
            }
        }


        /// <summary>
        /// A constant destination always needs the load. Identifier and linking nodes need it only
        /// when Mod is set, and so do Member, Index and Condition operator nodes. Any other
        /// operator node, and any other node kind, returns false.
        /// </summary>
        public static bool NeedLoadFloatDst(ExpressionNode Dst, bool Mod)
        {
            if (Dst is IdExpressionNode || Dst is LinkingNode)
            {
                if (Mod)
                    return true;
            }
            if (Dst is ConstExpressionNode)
                return true;
            if (!(Dst is OpExpressionNode OpNode))
                return false;
            Operator Op = OpNode.Operator;
            if (Op == Operator.Member || Op == Operator.Index || Op == Operator.Condition)
            {
                if (Mod)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Classification uses the resolved RealType. Float and value types are always computed in
        /// memory, and every other type may use a general register or memory.
        /// </summary>
        public static x86DataCalcPos TypePos(Type T)
        {
            T = T.RealType;
            if (T is FloatType)
                return x86DataCalcPos.Memory;
            if (T is ValueType)
                return x86DataCalcPos.Memory;
            return x86DataCalcPos.GRegMem;
        }


        /// <summary>
        /// Reads the register id at Index in x86DataAllocator.RegAllocSequence and advances the
        /// caller's counter. Repeated calls with the same ref variable therefore walk the sequence
        /// in order, and Size only sets the width of the returned position.
        /// </summary>
        public x86RegPosition GetArgP(ref int Index, int Size)
        {
            int Reg = x86DataAllocator.RegAllocSequence[Index];
            Index++;
            return new x86RegPosition(this, Size, Reg);
        }

        /// <summary>
        /// Two passes: reference, class and pointer parameters first, then non-float number types
        /// no wider than RegSize. Count holds slots already used, and with the default of 0 at most
        /// three indices come out. Example in 32-bit mode with (int, ref X, long): pass one yields
        /// 1, pass two yields 0, and the 8-byte long is skipped.
        /// </summary>
        public IEnumerable<int> EnumFirstAsCallParams(Type[] Params, int Count = 0)
        {
            for (int I = 0; I < Params.Length; I++)
            {
                Type T = Params[I];
                if (T is RefType || T is ClassType || T is PointerType)
                {
                    yield return I;
                    Count++;
                    if (Count > 2)
                        yield break;
                }
            }
            // Stops the second pass entirely once the first pass has filled all the slots.
            if (Count > 2)
                yield break;

            for (int I = 0; I < Params.Length; I++)
            {
                Type T = Params[I];
                if (T is NonFltNumType && T.Size <= RegSize)
                {
                    yield return I;
                    Count++;
                    if (Count > 2)
                        yield break;
                }
            }

            yield break;
        }


        /// <summary>
        /// An enum aligns as its value type. Numbers and bools align to their size capped at
        /// RegSize, so in 32-bit mode an 8-byte long aligns to 4 and a 2-byte short to 2. Pointer,
        /// structured, function and reference types align to RegSize, and any other type throws
        /// NotSupportedException.
        /// </summary>
        public override int GetAlign(Type Type)
        {
            Type = Type.RealType;
            if (Type is EnumType)
                Type = (Type as EnumType).TypeOfValues.RealType;
            if (Type is NumberType || Type is BoolType)
            {
                int TypeSize = Type.Size;
                return TypeSize < RegSize ? TypeSize : RegSize;
            }
            if (Type is PointerType || Type is StructuredType || Type is FunctionType || Type is RefType)
                return RegSize;
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only global variables and functions get ArchData here, both as memory positions named by
        /// AsmName. A global variable is sized by its type, and one declared in an import scope
        /// throws. A function gets a RegSize-wide position whose boolean argument is true when its
        /// container is an import scope. Locals are left untouched.
        /// </summary>
        public override void OnNewIdentifier(Identifier Id)
        {
            string AsmName = Id.AsmName;

            if (Id is Variable Var)
            {
                Type T = Var.Type;
                if (Id is GlobalVariable)
                {
                    if (Id.Container is ImportScopeNode)
                        throw new Exception("ERROR");
                    else
                        Id.ArchData = new x86MemPosition(this, T.Size, AsmName, 0, true, 16);
                }
            }
            else if (Id is Function)
            {
                Id.ArchData = new x86MemPosition(this, RegSize, AsmName, 0, Id.Container is ImportScopeNode, 1);
            }
        }

        /// <summary>
        /// Defaults to 32-bit mode.
        /// </summary>
        public x86Architecture(bool x86_64 = false)
        {
            this.x86_64 = x86_64;
        }

        /// <summary>
        /// A new x86DataPosCalcer is built for each expression and does all the work.
        /// </summary>
        public override void CalcExprDataPos(CompilerState State, IdContainer Container, ExpressionNode Expr)
        {
            x86DataPosCalcer DataCalcer = new x86DataPosCalcer(Container, State, Expr);
            DataCalcer.Calc();
        }

        /// <summary>
        /// Function scopes get x86FuncContainerData, and non-global containers get
        /// x86IdContainerData. A global scope gets no ArchData here. Instead a fresh extern scope
        /// is appended to its ExternScopes, with the list created on first use, and the helper
        /// functions are declared in it.
        /// </summary>
        public override void OnNewContainer(IdContainer Container)
        {
            if (Container is FuncScopeNode)
                Container.ArchData = new x86FuncContainerData(Container);
            else if (Container is GlobalScopeNode)
            {
                GlobalScopeNode Global = Container as GlobalScopeNode;
                if (Global.ExternScopes == null)
                    Global.ExternScopes = new List<ExternScopeNode>();
                ExternScopeNode Extern = new ExternScopeNode(Global);
                Global.ExternScopes.Add(Extern);

                // The type names are looked up through the extern scope, so they must resolve from
                // there. Each helper is added to the extern scope's identifiers by CreateFunc, and
                // is then also listed in the global scope's identifiers.
                List<Identifier> Defs = new List<Identifier>
                {
                    CreateFunc(Extern, CallConv.AsCall, "ULongToFloat", "float", "ulong"),
                    CreateFunc(Extern, CallConv.AsCall, "FloatToULong", "ulong", "float"),
                    CreateFunc(Extern, CallConv.AsCall, "DoubleToULong", "ulong", "double"),
                    CreateFunc(Extern, CallConv.AsCall, "LongMul", "long", "long", "long"),
                    CreateFunc(Extern, CallConv.AsCall, "LongDiv", "long", "long", "long"),
                    CreateFunc(Extern, CallConv.AsCall, "ULongDiv", "ulong", "ulong", "ulong"),
                    CreateFunc(Extern, CallConv.AsCall, "LongMod", "long", "long", "long"),
                    CreateFunc(Extern, CallConv.AsCall, "ULongMod", "ulong", "ulong", "ulong"),
                    CreateFunc(Extern, CallConv.AsCall, "LongShiftLeft", "long", "long", "long"),
                    CreateFunc(Extern, CallConv.AsCall, "LongShiftRight", "long", "long", "long"),
                    CreateFunc(Extern, CallConv.AsCall, "ULongShiftRight", "ulong", "ulong", "ulong"),
                    CreateFunc(Extern, CallConv.AsCall, "Math_ArcSine", "double", "double"),
                    CreateFunc(Extern, CallConv.AsCall, "Math_ArcCosine", "double", "double"),
                };
                Global.Identifiers.AddRange(Defs);
            }
            else
                Container.ArchData = new x86IdContainerData(Container);
        }
        /// <summary>
        /// Resolves the return and parameter types by name, and throws only when the return type is
        /// missing. It builds unnamed parameter declarations, a FunctionType and a Function marked
        /// DeclInThis false. OnNewIdentifier runs before the declaration check, so the function
        /// already carries a memory position. Returns null, without adding it to the scope, when
        /// CanIdDeclared refuses.
        /// </summary>
        private Function CreateFunc(ScopeNode Scope, CallConv Conv, string FuncName, string RetType, params string[] Params)
        {
            Type RetValueType = Scope.GetId<Type>(new PString(RetType));
            if (RetValueType == null)
                throw new Exception("ERROR");
            VarDeclList Decls = new VarDeclList();
            foreach (string Param in Params)
            {
                Type ParamType = Scope.GetId<Type>(new PString(Param));
                Decls.Add(new VarDecl(null, null, ParamType));
            }
            FunctionType FuncType = new FunctionType(Scope, new PString(FuncName), Conv,
                                                     RetValueType, Decls);
            Function Func = new Function(Scope, new PString(FuncName), FuncType);
            Func.DeclInThis = false;
            OnNewIdentifier(Func);
            if (!Scope.CanIdDeclared(Func))
                return null;
            Scope.Identifiers.Add(Func);
            return Func;
        }
        public override Compiler CreateCompiler(CompilerState State)
        {
            return new x86Compiler(this, State);
        }

        public override ExprPlugIn CreatePlugIn(IdContainer Container)
        {
            return new x86PlugIn(this, Container);
        }
        /// <summary>
        /// OnNewContainer runs before returning, so the new scope already holds
        /// x86FuncContainerData when the caller receives it.
        /// </summary>
        public override FuncScopeNode CreateFuncScope(IdContainer Parent, PString Name, FunctionType Type, bool IsStatic, PString[] Source)
        {
            x86FuncScopeNode Res = new x86FuncScopeNode(this, Parent, Name, Type, IsStatic, Source);
            OnNewContainer(Res);
            return Res;
        }


        /// <summary>
        /// The id must be under RegCount and the size no wider than RegSize, and a 1-byte value
        /// also needs an id under ByteRegCount. Example in 32-bit mode: id 2 with size 4 passes, id
        /// 5 with size 1 fails, and any id with size 8 fails.
        /// </summary>
        public bool IsCanbeReg(int RegId, int Size)
        {
            return RegId < RegCount && Size <= RegSize && !(Size == 1 && RegId >= ByteRegCount);
        }

        /// <summary>
        /// False for null and for any position that is not a register. Otherwise it compares only
        /// the register id, not the width.
        /// </summary>
        public static bool IsRegPos(x86DataPosition Pos, int Index)
        {
            x86RegPosition RegPos = Pos as x86RegPosition;
            return RegPos != null && RegPos.Index == Index;
        }


        /// <summary>
        /// Ids 4 and 5 have byte forms (sil/dil) only in 64-bit mode, and no high byte. 64-bit code
        /// takes no high byte, as an instruction that names sil, dil or a 64-bit register cannot.
        /// </summary>
        public bool RegExists(int Index, int Size, bool HighBytes = false)
        {
            // Ids beyond the register count never exist; any wider size exists for every remaining
            // id.
            if (Index >= RegCount)
                return false;
            if (Size > 1)
                return true;
            // Byte forms: ids 0..3 always have a low byte, and have a high byte only in 32-bit
            // mode. Ids 4 and 5 have a low byte only in 64-bit mode. Anything else is false, for
            // example id 4 with size 1 in 32-bit mode, or id 7 with size 1 in either mode.
            if (Index < 4)
                return !(HighBytes && x86_64);
            if (Index == 4 || Index == 5)
                if (x86_64 && !HighBytes)
                    return true;
            return false;
        }
        /// <summary>
        /// Assembler size keyword for a memory operand of the given byte width; other widths such
        /// as 3 or 12 give null.
        /// </summary>
        public static string GetTypeString(int Size)
        {
            switch (Size)
            {
                case 1: return "byte";
                case 2: return "word";
                case 4: return "dword";
                case 6: return "pword";
                case 8: return "qword";
                case 10: return "tword";
                case 16: return "dqword";
            }
            return null;
        }
        /// <summary>
        /// Data-definition directive for the given byte width. Unlike GetTypeString, a width of 16
        /// gives null here.
        /// </summary>
        public static string GetDataTypeString(int Size)
        {
            switch (Size)
            {
                case 1: return "db";
                case 2: return "dw";
                case 4: return "dd";
                case 6: return "dp";
                case 8: return "dq";
                case 10: return "dt";
            }
            return null;
        }

        public static bool IsVolatileReg(int Id, CallConv Conv)
        {
            // Register ids follow RegStr order: 0..3 are ax/cx/dx/bx and 7..10 are r8..r11. StdCall
            // keeps the same registers as CDecl; AsCall additionally treats id 3 as volatile.
            if (Conv == CallConv.CDecl || Conv == CallConv.StdCall)
            {
                if (Id == 0) return true;
                if (Id == 1) return true;
                if (Id == 2) return true;
                if (Id == 7) return true;
                if (Id == 8) return true;
                if (Id == 9) return true;
                if (Id == 10) return true;
            }
            else if (Conv == CallConv.AsCall)
            {
                if (Id == 0) return true;
                if (Id == 1) return true;
                if (Id == 2) return true;
                if (Id == 3) return true;
                if (Id == 7) return true;
                if (Id == 8) return true;
                if (Id == 9) return true;
                if (Id == 10) return true;
            }
            else throw new Exception("ERROR");
            // Ids not listed above, such as 4..6 and 11..14, are reported as kept across calls
            // under either convention.
            return false;
        }
        /// <summary>
        /// Maps a register id and width to its name. Widths other than 1, 2, 4 and 8 give null, and
        /// high-byte names exist only for ids 0..3.
        /// </summary>
        public static string RegStr(int Id, int Size, bool HighBytes = false)
        {
            switch (Size)
            {
                case 1:
                    switch (Id)
                    {
                        case 0: return HighBytes ? "ah" : "al";
                        case 1: return HighBytes ? "ch" : "cl";
                        case 2: return HighBytes ? "dh" : "dl";
                        case 3: return HighBytes ? "bh" : "bl";
                        case 4: return "sil";
                        case 5: return "dil";
                    }
                    // Ids from 7 upward are r8..r15: the ids skip rsp, so id N is register N + 1.
                    if (Id > 6 && Id < 16)
                        return "r" + (Id + 1) + "b";
                    // Id 6 has no 1-byte name here, and neither does any id of 16 or more, so they
                    // reach the final null.
                    break;
                case 2:
                    switch (Id)
                    {
                        case 0: return "ax";
                        case 1: return "cx";
                        case 2: return "dx";
                        case 3: return "bx";
                        case 4: return "si";
                        case 5: return "di";
                        case 6: return "bp";
                    }
                    // For example, id 7 with size 2 gives "r8w".
                    if (Id > 6 && Id < 16)
                        return "r" + (Id + 1) + "w";
                    break;
                case 4:
                    switch (Id)
                    {
                        case 0: return "eax";
                        case 1: return "ecx";
                        case 2: return "edx";
                        case 3: return "ebx";
                        case 4: return "esi";
                        case 5: return "edi";
                        case 6: return "ebp";
                    }
                    if (Id > 6 && Id < 16)
                        return "r" + (Id + 1) + "d";
                    break;
                case 8:
                    switch (Id)
                    {
                        case 0: return "rax";
                        case 1: return "rcx";
                        case 2: return "rdx";
                        case 3: return "rbx";
                        case 4: return "rsi";
                        case 5: return "rdi";
                        case 6: return "rbp";
                    }
                    // For example, id 14 with size 8 gives "r15".
                    if (Id > 6 && Id < 16)
                        return "r" + (Id + 1);
                    break;
                default: return null;
            }
            return null;
        }
        /// <summary>
        /// Returns an x86 condition-code suffix. Unsigned comparisons use below/above forms and
        /// signed ones use less/greater, so Less gives "b" when unsigned and "l" when signed. Any
        /// non-comparison operator gives null.
        /// </summary>
        public static string OpInstruction(Operator Op, bool Signed)
        {
            if (Op == Operator.Equal)
                return "e";
            if (Op == Operator.Nonequal)
                return "ne";
            if (Op == Operator.Less)
                if (!Signed) return "b";
                else return "l";
            if (Op == Operator.LessEqual)
                if (!Signed) return "be";
                else return "le";
            if (Op == Operator.Greater)
                if (!Signed) return "a";
                else return "g";
            if (Op == Operator.GreaterEqual)
                if (!Signed) return "ae";
                else return "ge";
            return null;
        }

        /// <summary>
        /// Each id becomes a RegSize-wide register position, and the total size is their sum. For
        /// example, ids (0, 2) in 32-bit mode give eax and edx, 8 bytes in all.
        /// </summary>
        public x86MultiPosition MultiRegPos(params int[] Positions)
        {
            x86DataPosition[] Res = new x86DataPosition[Positions.Length];
            for (int I = 0; I < Positions.Length; I++)
            {
                Res[I] = new x86RegPosition(this, RegSize, Positions[I]);
            }
            return new x86MultiPosition(this, Positions.Length * RegSize, Res);
        }

        /// <summary>
        /// Returns null when there is no destination, when it is one byte or smaller, or when it is
        /// a multi-position or memory position. When ConvConst is set, a constant source is
        /// replaced by the position of a global expression constant created from its data.
        /// Signedness comes from SrcType.
        /// </summary>
        public x86MoveCondBranch GetMoveCondBranch(GlobalScopeNode Global, Type SrcType,
                                                   x86DataPosition From, x86DataPosition To, x86ExprScope Scope, bool ConvConst)
        {
            if (To == null || To.Size <= 1 || To is x86MultiPosition || To is x86MemPosition)
                return null;
            if (ConvConst && From is x86ConstPosition FromConst)
            {
                GlobalVariable ConstVar = Global.CreateExprConst(FromConst.Data, SrcType);
                From = ConstVar.ArchData as x86DataPosition;
            }
            return new x86MoveCondBranch(To, From, Scope, SrcType is SignedType);
        }

        /// <summary>
        /// Handles only casts whose child already has the node's own type, so no conversion code is
        /// involved. Both the child's position and the node's position must resolve, or the result
        /// is null.
        /// </summary>
        public x86MoveCondBranch GetCastConstBranch(Compiler Compiler, GlobalScopeNode Global,
                                                    ExpressionNode Node, bool ConvConst)
        {
            CastExpressionNode CastNode = Node as CastExpressionNode;
            if (CastNode == null)
                return null;
            ExpressionNode Child = CastNode.Child;
            if (!Child.Type.IsEqual(Node.Type))
                return null;
            x86Compiler x86Comp = Compiler as x86Compiler;
            x86DataPosition From = x86Comp.GetNodePos(Child, GetNodePosMode.RetNull);
            x86DataPosition To = x86Comp.GetNodePos(Node, GetNodePosMode.StrOnly);
            if (From != null && To != null)
            {
                x86NodeData NodeData = Node.ArchData as x86NodeData;
                return GetMoveCondBranch(Global, Child.Type, From, To, NodeData.Scope, ConvConst);
            }
            return null;
        }

        public x86MoveCondBranch GetAssignmentBranch(Compiler Compiler, GlobalScopeNode Global,
                                                     ExpressionNode Node, bool ConvConst)
        {
            OpExpressionNode OpNode = Node as OpExpressionNode;
            // Only plain assignments qualify. The left child supplies the destination and the
            // right child the source.
            if (OpNode == null || OpNode.Operator != Operator.Assignment)
                return null;
            var Children = OpNode.Children;
            x86Compiler x86Comp = Compiler as x86Compiler;
            x86DataPosition Dst = x86Comp.GetNodePos(Children[0], GetNodePosMode.RetNull);
            x86DataPosition Src = x86Comp.GetNodePos(Children[1], GetNodePosMode.RetNull);
            if (Src == null && Dst != null)
            {
                // When the source has no own position and is computed straight into the
                // destination, the move is taken from the cast inside it. A source with no
                // position at all, as an element read through a pointer in memory, is not.
                if (Dst.IsEqual(Children[1].GetPosition()))
                {
                    // Cast
                    return GetCastConstBranch(Compiler, Global, Children[1], ConvConst);

                }
            }
            // The move's signedness is taken from the type of the left child.
            if (Src != null && Dst != null)
            {
                x86NodeData NodeData = Node.ArchData as x86NodeData;
                return GetMoveCondBranch(Global, Children[0].Type, Src, Dst, NodeData.Scope, ConvConst);
            }
            return null;
        }

        /// <summary>
        /// For casts and assignments it first tries a move branch. If that fails, RetNull returns
        /// null; otherwise a CodeCondBranch is returned that emits the node's code only when
        /// invoked with a compiler. A null node skips both move attempts.
        /// </summary>
        public CondBranch GetNodeCondBrach(Compiler Compiler, GlobalScopeNode Global, ExpressionNode Node, bool ConvConst,
                                           bool RetNull = false, bool EnableMoveBranch = true)
        {
            if (EnableMoveBranch)
            {
                if (Node is CastExpressionNode)
                {
                    x86MoveCondBranch Branch = GetCastConstBranch(Compiler, Global, Node, ConvConst);
                    if (Branch != null)
                        return Branch;
                }
                else if (Node is OpExpressionNode)
                {
                    x86MoveCondBranch Branch = GetAssignmentBranch(Compiler, Global, Node, ConvConst);
                    if (Branch != null)
                        return Branch;
                }
            }
            if (RetNull)
                return null;
            return new CodeCondBranch((Comp) => Comp.GetExprCode(Node));
        }

        /// <summary>
        /// Only expression commands yield an expression. Anything else gives null, which
        /// GetNodeCondBrach turns into a null branch when RetNull is set.
        /// </summary>
        ExpressionNode GetExpr(Command Obj)
        {
            if (!(Obj is ExpressionCommand EO))
                return null;
            return EO.Expression;
        }

        /// <summary>
        /// Returns a two-element array with the then branch first. If either side is a jump, the
        /// result holds jump branches, with null for a side that is not a jump. Otherwise Condition
        /// is read as an operator node, and a condition that is not a relational or equality
        /// operator gives two nulls.
        /// </summary>
        public override CondBranch[] GetBraches(Compiler Compiler, GlobalScopeNode Global, Command Then,
                                                Command Else, ref ExpressionNode Condition)
        {
            {
                if (Then is JumpCommand || Else is JumpCommand)
                {
                    JumpCommand ThenJump = Then as JumpCommand;
                    JumpCommand ElseJump = Else as JumpCommand;
                    JumpCodeBranch ThenBranch = ThenJump != null ? new JumpCodeBranch(ThenJump.Label) : null;
                    JumpCodeBranch ElseBranch = ElseJump != null ? new JumpCodeBranch(ElseJump.Label) : null;
                    return new CondBranch[] { ThenBranch, ElseBranch };
                }
                {
                    OpExpressionNode CondOp = Condition as OpExpressionNode;
                    if (!Operators.IsRelEqualityOp(CondOp.Operator))
                        return new CondBranch[2];
                    ExpressionNode ElseExpr = GetExpr(Else);
                    // Else is evaluated first, without constant conversion, because its result
                    // decides how then-constants are handled.
                    CondBranch ElseCode = GetNodeCondBrach(Compiler, Global, ElseExpr, false, true, true);
                    x86MoveCondBranch ElseMove = ElseCode as x86MoveCondBranch;
                    // Without an else move, or when it reads a constant, then-constants are converted
                    // too, since a conditional move takes no constant source.
                    bool ConvToConst = ElseMove == null || ElseMove.Src is x86ConstPosition;
                    ExpressionNode ThenExpr = GetExpr(Then);
                    CondBranch ThenCode = GetNodeCondBrach(Compiler, Global, ThenExpr, ConvToConst, true, true);
                    x86MoveCondBranch ThenMove = ThenCode as x86MoveCondBranch;
                    // Example: with a<b, then x=5 and else x=y, the else move reads y, so the then
                    // move keeps its constant source. The condition node itself is changed to a>=b
                    // and the pair is swapped, so each side still runs under its original case.
                    if (!ConvToConst)
                        if (ThenMove != null && ThenMove.Src is x86ConstPosition)
                        {
                            CondOp.Operator = Operators.NegateOp(CondOp.Operator);
                            return new CondBranch[] { ElseCode, ThenCode };
                        }
                    return new CondBranch[] { ThenCode, ElseCode };
                }
            }
        }
    }

    /// <summary>
    /// Tracks bracket depth one character at a time. Ok turns false between double quotes, so
    /// brackets inside quoted text are ignored. With InZ false, OnChar always reports top level.
    /// </summary>
    public struct BracketHelper
    {
        public bool InZ;
        public int ZDepth;
        public bool Ok;

        public BracketHelper(bool InZ)
        {
            this.InZ = InZ;
            ZDepth = 0;
            Ok = true;
        }

        /// <summary>
        /// Returns true for a character met at depth 0 and for a closer that brings the depth back
        /// to 0. Quotes and characters inside quotes return false. With nZJ the depth still
        /// updates, but the result is false. Example for "(a)": '(' returns true, 'a' returns
        /// false, and ')' returns true.
        /// </summary>
        public bool OnChar(char Char, bool nZJ = false)
        {
            if (InZ)
            {
                if (Char == '\"')
                {
                    Ok = !Ok;
                    return false;
                }
                if (!Ok)
                    return false;
                int Diff = GetZNum(Char);
                int Old = ZDepth;
                ZDepth += Diff;
                if (nZJ)
                    return false; // Не закрывающаяся
                if (Old == 0)
                    return true;
            }
            return ZDepth == 0;
        }

        /// <summary>
        /// Finds the bracket matching the first bracket met from Pos, scanning forward or, with
        /// RightToLeft, backward. Each bracket kind, including angle brackets, keeps its own depth,
        /// and quoted text is skipped. A non-bracket character at Pos returns Pos at once. Example:
        /// "f(a[1])" from 1 returns 6, from 0 returns 0, and an unmatched bracket gives -1.
        /// </summary>
        public static int ZPos(string String, int Pos = -1, bool RightToLeft = false)
        {
            if (string.IsNullOrEmpty(String))
                return -1;
            if (Pos == -1)
            {
                Pos = RightToLeft ? String.Length - 1 : 0;
            }
            int[] Depth = { 0, 0, 0, 0 };
            int SType = -1;
            bool InStr = false;
            for (int I = Pos; ; )
            {
                char Char = String[I];
                int Type = -1;
                bool Exit = false;
                if (Char == '\"')
                {
                    InStr = !InStr;
                }
                else if (!InStr)
                {
                    if (Char == '(')
                    {
                        Type = 0;
                    }
                    else if (Char == ')')
                    {
                        Type = 0;
                        Exit = true;
                    }
                    else if (Char == '[')
                    {
                        Type = 1;
                    }
                    else if (Char == ']')
                    {
                        Type = 1;
                        Exit = true;
                    }
                    else if (Char == '{')
                    {
                        Type = 2;
                    }
                    else if (Char == '}')
                    {
                        Type = 2;
                        Exit = true;
                    }
                    else if (Char == '<')
                    {
                        Type = 3;
                    }
                    else if (Char == '>')
                    {
                        Type = 3;
                        Exit = true;
                    }

                    if (Type != -1)
                    {
                        if (SType == -1)
                        {
                            SType = Type;
                        }
                        if (Exit)
                        {
                            Depth[Type]--;
                        }
                        else
                        {
                            Depth[Type]++;
                        }

                        // Backward scans work because the first closer drives its depth to -1 and
                        // the matching opener brings it back to 0.
                        if (SType == Type && Depth[Type] == 0)
                            return I;
                    }
                    else if (Pos == I)
                    {
                        return Pos;
                    }
                }
                if (RightToLeft)
                {
                    I--;
                    if (I < 0)
                        break;
                }
                else
                {
                    I++;
                    if (I >= String.Length)
                        break;
                }
            }
            return -1;
        }

        /// <summary>
        /// Unlike ZPos, this counts only (), [] and {} and ignores angle brackets.
        /// </summary>
        public static int GetZNum(char c)
        {
            if (c == '(') return 1;
            if (c == '[') return 1;
            if (c == '{') return 1;
            if (c == ')') return -1;
            if (c == ']') return -1;
            if (c == '}') return -1;
            return 0;
        }

        /// <summary>
        /// Counts the parenthesis pairs that wrap the whole string. Leading '(' and trailing ')'
        /// are counted past whitespace, and the inner text is then scanned for the lowest depth it
        /// reaches. Example "((a)+(b))": two leading and two trailing, but the ')' after 'a' drops
        /// the depth to 1, so the result is 1. An empty string gives 0.
        /// </summary>
        public static int FZNum(string Str)
        {
            int Len = Str.Length;
            int Depth = 0;
            int LPos = 0;
            int RPos = -1;
            int RDepth = 0;
            char Char;
            for (int I = 0; I < Len; I++)
            {
                Char = Str[I];
                if (Char == '(')
                {
                    Depth++;
                    continue;
                }
                if (!char.IsWhiteSpace(Char))
                {
                    LPos = I;
                    break;
                }
            }
            for (int I = Len - 1; I >= 0; I--)
            {
                Char = Str[I];
                if (Char == ')')
                {
                    RDepth++;
                    continue;
                }
                if (!char.IsWhiteSpace(Char))
                {
                    RPos = I;
                    break;
                }
            }
            int Min = Depth < RDepth ? Depth : RDepth;
            for (int I = LPos; I <= RPos; I++)
            {
                char Char1 = Str[I];
                int Delta = GetZNum(Char1);
                if (Delta != 0)
                {
                    Depth += Delta;
                    if (Depth < Min)
                        Min = Depth;
                }
            }
            return Min;
        }

        /// <summary>
        /// Index of the znum-th '(' from the left. Closers are not counted, so with znum from FZNum
        /// it lands on the innermost wrapping parenthesis.
        /// </summary>
        private static int LZPos(string str, int znum)
        {
            int Depth = 0;
            for (int I = 0; I < str.Length; I++)
            {
                char Char = str[I];
                if (Char == '(')
                {
                    Depth++;
                    if (Depth == znum)
                        return I;
                }
            }
            return -1;
        }
        /// <summary>
        /// Mirror of LZPos: the index of the znum-th ')' counted from the right.
        /// </summary>
        private static int RZPos(string str, int znum)
        {
            int Depth = 0;
            for (int I = str.Length - 1; I >= 0; I--)
            {
                char Char = str[I];
                if (Char == ')')
                {
                    Depth++;
                    if (Depth == znum)
                        return I;
                }
            }
            return -1;
        }
        /// <summary>
        /// Removes every wrapping pair at once and trims the rest. "(( x ))" gives "x", and
        /// "((a)+(b))" gives "(a)+(b)". A string with no wrapping pair is returned as is.
        /// </summary>
        public static string TrimFZ(string str)
        {
            int Count = FZNum(str);
            if (Count <= 0)
                return str;
            int LPos = LZPos(str, Count);
            int RPos = RZPos(str, Count);
            return str.Substring(LPos + 1, RPos - LPos - 1).Trim();
        }

        /// <summary>
        /// Same computation on the PString's text, with the cut made by TrimmedSubstring.
        /// </summary>
        public static PString TrimFZ(PString str)
        {
            int Count = FZNum(str.String);
            if (Count <= 0)
                return str;
            int LPos = LZPos(str.String, Count);
            int RPos = RZPos(str.String, Count);
            return str.TrimmedSubstring(LPos + 1, RPos - LPos - 1);
        }

        /// <summary>
        /// Strips a single pair, and only when index 0 is '(' and ZPos matches it with the last
        /// character. "(a)+(b)" stays unchanged because its first '(' closes at index 2. Leading
        /// whitespace is not skipped here.
        /// </summary>
        public static string TrimOneBracket(string String)
        {
            if (String.Length > 0 && String[0] == '(' && ZPos(String, -1, false) == String.Length - 1)
            {
                return String.Substring(1, String.Length - 2).Trim();
            }
            return String;
        }

        public static PString TrimOneBracket(PString String)
        {
            if (String.StrLen > 0 && String[0] == '(' && ZPos(String.String, -1, false) == String.StrLen - 1)
            {
                return String.TrimmedSubstring(1, String.StrLen - 2);
            }
            return String;
        }
    } // struct BracketHelper


    /// <summary>
    /// Holds an index, a position and a string as one value; the constructor stores the three
    /// fields as given.
    /// </summary>
    public struct FindRes
    {
        public int Index;
        public int Position;
        public string String;

        public FindRes(int Index, int Position, string String)
        {
            this.Index = Index;
            this.Position = Position;
            this.String = String;
        }
    }
}
