using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    /// <summary>
    /// The last plug-in of a function's expressions. At End it rewrites what the x86 back end has
    /// no code for into what it has, and gives every node its x86NodeData: the expression's
    /// x86ExprScope, the data slot the node's value is computed in (Index, -1 for none) and the
    /// registers that the node destroys or must not use.
    /// </summary>
    public class x86PlugIn : ExprPlugIn
    {
        public x86Architecture Arch;

        x86ExprScope Scope;
        int NextIndex;
        x86RegList Clobbered;
        List<x86ExprScope> Scopes;
        HashSet<ExpressionNode> Placed;
        Dictionary<ExpressionNode, ExpressionNode> Lowered;

        public x86PlugIn(x86Architecture Arch, IdContainer Container) : base(Container)
        {
            this.Arch = Arch;
        }

        public override PlugInRes End(ref ExpressionNode Node)
        {
            NodeVariables Vars = Node.Vars;
            Lowered = new Dictionary<ExpressionNode, ExpressionNode>();
            Node = Lower(Node);

            Clobbered = new x86RegList(Arch.RegCount);
            Scopes = new List<x86ExprScope>();
            Placed = new HashSet<ExpressionNode>();

            OpExpressionNode Op = Node as OpExpressionNode;
            if (Node.Type is BoolType && (Op == null || (Op.Operator != Operator.Assignment && Op.Operator != Operator.Call)))
                Node = Condition(Node);
            Adopt(Node, Node, new HashSet<LinkedExprNode>());
            Node = NewScope(Node, true);

            // No slot, linked value or temporary register may be held in a register that a call
            // or a division inside the expression destroys.
            x86NodeData Data = Node.ArchData as x86NodeData;
            Data.AllScopes = Scopes;
            Data.AllUsedRegs = Clobbered;
            foreach (x86ExprScope Sc in Scopes)
            {
                foreach (x86ExprDataPos Pos in Sc.DataPositions.Values)
                    Pos.CantBe.SetUsed(Clobbered);
                Sc.PreAllocated = new x86DataAllocator(Container, true);
                Sc.PreAllocated.UsedRegs.SetUsed(Clobbered);
            }

            Node.Vars = Vars;
            return PlugInRes.Succeeded;
        }

        #region ====== Lowering ======

        Type IntType { get { return Container.GetType(typeof(SignedType), Arch.RegSize); } }

        OpExpressionNode NewOp(Operator Op, Type Type, PString Code, params ExpressionNode[] Children)
        {
            return new OpExpressionNode(Op, Children.ToList(), Code) { Type = Type };
        }

        /// <summary>
        /// A call of one of the runtime helpers that the architecture declares in every global
        /// scope.
        /// </summary>
        ExpressionNode RuntimeCall(string Name, Type Type, PString Code, params ExpressionNode[] Args)
        {
            Function Func = Container.GlobalScope.GetIdRec<Function>(new PString(Name));
            Func.SetUsed();
            ExpressionNode FuncNode = new IdExpressionNode(Func, Code) { Type = Func.Type };
            List<ExpressionNode> Children = new List<ExpressionNode>() { FuncNode };
            for (int i = 0; i < Args.Length; i++)
            {
                Type ParamType = Func.Type.Params[i].Type;
                ConstExpressionNode Const = Args[i] as ConstExpressionNode;
                if (Args[i].Type.Size == ParamType.Size) Children.Add(Args[i]);
                else if (Const != null) Children.Add(Const.ConvertTo(State, ParamType));
                else Children.Add(new CastExpressionNode(ParamType, Args[i], Code));
            }
            return new OpExpressionNode(Operator.Call, Children, Code) { Type = Type };
        }

        /// <summary>
        /// Rewrites the operators that the back end does not compile itself. A node that two
        /// parents share, as the target of a compound assignment, is rewritten once for both.
        /// </summary>
        ExpressionNode Lower(ExpressionNode Node)
        {
            ExpressionNode Res;
            if (!Lowered.TryGetValue(Node, out Res)) Lowered[Node] = Res = LowerNode(Node);
            return Res;
        }

        ExpressionNode LowerNode(ExpressionNode Node)
        {
            // The back end tests a value's type itself, so an alias gives way to the type it names.
            Node.Type = Node.Type.RealType;
            if (Node.LinkedNodes != null)
                foreach (LinkedExprNode LNode in Node.LinkedNodes) LNode.Node = Lower(LNode.Node);

            if (Node is IdExpressionNode)
            {
                // The x87 unit reads and writes floating point values only in memory.
                LocalVariable Var = (Node as IdExpressionNode).Id as LocalVariable;
                if (Var != null && Var.Type.RealType is FloatType) Var.CanBeInReg = false;
                return Node;
            }

            if (Node is ConstExpressionNode)
            {
                // The x87 unit loads a constant from memory, except 0, 1 and pi, which it pushes;
                // one in memory also serves as a compared or pushed operand.
                ConstExpressionNode Const = Node as ConstExpressionNode;
                if (!(Node.Type.RealType is FloatType)) return Node;
                GlobalVariable Var = Container.GlobalScope.CreateExprConst(Const.Value, Node.Type);
                return new IdExpressionNode(Var, Node.Code) { Type = Node.Type };
            }

            if (Node is CastExpressionNode)
            {
                CastExpressionNode Cast = Node as CastExpressionNode;
                Cast.Child = Lower(Cast.Child);
                Type From = Cast.Child.Type.RealType, To = Cast.Type.RealType;
                if (From is UnsignedType && From.Size > Arch.RegSize && To is FloatType)
                {
                    ExpressionNode Call = RuntimeCall("ULongToFloat", Container.GetType(typeof(FloatType), 4), Node.Code, Cast.Child);
                    return To.Size == 4 ? Call : new CastExpressionNode(Cast.Type, Call, Node.Code);
                }
                // fild and fisttp take only signed words and wider, so a byte or an unsigned value
                // on the integer side goes through the signed type of twice its size.
                Type Int = To is FloatType ? From : From is FloatType ? To : null;
                if (Int is NonFltNumType && (Int.Size == 1 || Int is UnsignedType) && Int.Size < 8)
                    Cast.Child = new CastExpressionNode(Container.GetType(typeof(SignedType), Int.Size * 2), Cast.Child, Node.Code);
                if (From is FloatType && To is UnsignedType && To.Size > Arch.RegSize)
                    return RuntimeCall(From.Size == 4 ? "FloatToULong" : "DoubleToULong", Cast.Type, Node.Code, Cast.Child);
                return Node;
            }

            OpExpressionNode Op = Node as OpExpressionNode;
            if (Op == null) return Node;
            List<ExpressionNode> Ch = Op.Children;
            for (int i = 0; i < Ch.Count; i++) Ch[i] = Lower(Ch[i]);
            Type T = Op.Type.RealType;
            bool Long = T is NonFltNumType && T.Size > Arch.RegSize;
            bool Signed = T is SignedType;

            // A floating point comparison with two computed operands compares them the other way.
            if (Operators.IsRelEqualityOp(Op.Operator) && Ch[0].Type.RealType is FloatType && !InMemory(Ch[1]))
                Op.Operator = Mirror(Op.Operator);

            // The runtime takes the count of a long shift as a long, widened here from the count's own
            // value: a byte between them would lie in memory, as a call leaves no byte register.
            if (Long && Operators.IsShiftOp(Op.Operator) && Ch[1] is CastExpressionNode) Ch[1] = (Ch[1] as CastExpressionNode).Child;

            switch (Op.Operator)
            {
                case Operator.Not:
                    return NewOp(Operator.Equal, Op.Type, Op.Code, Ch[0], new ConstExpressionNode(Ch[0].Type, false, Op.Code));
                case Operator.Ref:
                    Op.Operator = Operator.Address;
                    goto case Operator.Address;
                case Operator.Indirection:
                    return NewOp(Operator.Index, Op.Type, Op.Code, Ch[0], new ConstExpressionNode(IntType, 0L, Op.Code));
                case Operator.Abs:
                    if (T is FloatType) break;
                    {
                        // An integer's absolute value: x < 0 ? -x : x, with x computed once.
                        LinkedExprNode Value = new LinkedExprNode(Ch[0]);
                        ExpressionNode Link() => new LinkingNode(Value, Op.Code) { Type = Op.Type };
                        ExpressionNode Less = NewOp(Operator.Less, Container.GlobalScope.BoolType, Op.Code,
                            Link(), new ConstExpressionNode(Op.Type, 0L, Op.Code));
                        ExpressionNode Abs = NewOp(Operator.Condition, Op.Type, Op.Code, Less, NewOp(Operator.Neg, Op.Type, Op.Code, Link()), Link());
                        Abs.LinkedNodes = new List<LinkedExprNode>() { Value };
                        return Abs;
                    }
                case Operator.ASin:
                    return RuntimeCall("Math_ArcSine", Op.Type, Op.Code, Ch[0]);
                case Operator.ACos:
                    return RuntimeCall("Math_ArcCosine", Op.Type, Op.Code, Ch[0]);
                case Operator.Multiply:
                    if (Long) return RuntimeCall("LongMul", Op.Type, Op.Code, Ch[0], Ch[1]);
                    break;
                case Operator.Divide:
                    if (Long) return RuntimeCall(Signed ? "LongDiv" : "ULongDiv", Op.Type, Op.Code, Ch[0], Ch[1]);
                    break;
                case Operator.Modolus:
                    if (Long) return RuntimeCall(Signed ? "LongMod" : "ULongMod", Op.Type, Op.Code, Ch[0], Ch[1]);
                    break;
                case Operator.ShiftLeft:
                    if (Long) return RuntimeCall("LongShiftLeft", Op.Type, Op.Code, Ch[0], Ch[1]);
                    break;
                case Operator.ShiftRight:
                    if (Long) return RuntimeCall(Signed ? "LongShiftRight" : "ULongShiftRight", Op.Type, Op.Code, Ch[0], Ch[1]);
                    break;
                case Operator.Address:
                    // A variable whose address is taken must live in memory.
                    IdExpressionNode IdNode = Ch[0] as IdExpressionNode;
                    if (IdNode != null) IdNode.Id.CanBeInReg = false;
                    break;
                case Operator.Call:
                    // An argument that calls a function, divides, multiplies bytes, widens with cdq
                    // or compares floats is computed before the others are passed, so its code
                    // cannot destroy the registers that hold them.
                    for (int i = 1; i < Ch.Count; i++)
                        if (HasCall(Ch[i]))
                        {
                            LinkedExprNode LNode = new LinkedExprNode(Ch[i]);
                            if (Op.LinkedNodes == null) Op.LinkedNodes = new List<LinkedExprNode>();
                            Op.LinkedNodes.Add(LNode);
                            Ch[i] = new LinkingNode(LNode, Ch[i].Code) { Type = Ch[i].Type };
                        }
                    break;
            }
            return Node;
        }

        /// <summary>
        /// A LinkingNode whose shared node no node of the expression owns, as a case's link to its
        /// switch value, gets a copy of that node owned by the root, so the value is computed first.
        /// </summary>
        void Adopt(ExpressionNode Root, ExpressionNode Node, HashSet<LinkedExprNode> Owned)
        {
            if (Node.LinkedNodes != null)
                foreach (LinkedExprNode LNode in Node.LinkedNodes)
                    if (Owned.Add(LNode)) Adopt(Root, LNode.Node, Owned);

            LinkingNode Link = Node as LinkingNode;
            if (Link != null && Owned.Add(Link.LinkedNode))
            {
                Link.LinkedNode.Node = Link.LinkedNode.Node.Copy(State, null, x => x);
                if (Root.LinkedNodes == null) Root.LinkedNodes = new List<LinkedExprNode>();
                Root.LinkedNodes.Add(Link.LinkedNode);
            }

            foreach (ExpressionNode Child in Node.EnumChildrenF(NodeEnumMode.Nodes | NodeEnumMode.Linking))
                Adopt(Root, Child, Owned);
        }

        static Operator Mirror(Operator Op)
        {
            switch (Op)
            {
                case Operator.Less: return Operator.Greater;
                case Operator.Greater: return Operator.Less;
                case Operator.LessEqual: return Operator.GreaterEqual;
                case Operator.GreaterEqual: return Operator.LessEqual;
            }
            return Op;
        }

        /// <summary>
        /// Whether the node's code calls a function, divides integers, multiplies bytes, widens a
        /// signed value over two registers with cdq or compares floats with fnstsw, which writes
        /// the accumulator.
        /// </summary>
        bool HasCall(ExpressionNode Node)
        {
            return Node.HasNode(N =>
            {
                OpExpressionNode Op = N as OpExpressionNode;
                if (Op != null && (Op.Operator == Operator.Call ||
                    Operators.IsRelEqualityOp(Op.Operator) && Op.Children[0].Type.RealType is FloatType)) return true;
                CastExpressionNode Cast = N as CastExpressionNode;
                if (Cast != null && Cast.Type.Size > Arch.RegSize && Cast.Child.Type.RealType is SignedType && Cast.Child.Type.Size <= Arch.RegSize) return true;
                return Op != null && !(Op.Type.RealType is FloatType) && (Op.Operator == Operator.Divide ||
                    Op.Operator == Operator.Modolus || Op.Operator == Operator.Multiply && Op.Type.Size == 1);
            });
        }

        /// <summary>
        /// The back end compiles a condition only as an operator that returns bool.
        /// </summary>
        ExpressionNode Condition(ExpressionNode Node)
        {
            OpExpressionNode Op = Node as OpExpressionNode;
            if (Op != null && Operators.IsBoolRetOp(Op.Operator)) return Node;
            return NewOp(Operator.Equal, Node.Type, Node.Code, Node, new ConstExpressionNode(Node.Type, true, Node.Code));
        }

        #endregion
        #region ====== Data slots ======

        /// <summary>
        /// Places a node that opens a scope: the root of the expression or a linked node, whose
        /// value is computed in a slot.
        /// </summary>
        ExpressionNode NewScope(ExpressionNode Node, bool Root)
        {
            x86ExprScope Parent = Scope;
            int Index = NextIndex;

            Scope = new x86ExprScope(Parent, Container);
            if (Parent != null) Parent.Children.Add(Scope);
            Scopes.Add(Scope);
            // Slot 0 is left free: the data position calculator reads it as the value of an
            // assignment whose right side has no slot of its own.
            NextIndex = 1;

            // A call that returns a structure needs a place for it even when its value is unused.
            if (!Root || Node.Type is ValueType && Node is OpExpressionNode && (Node as OpExpressionNode).Operator == Operator.Call)
                Node = Value(Node);
            else Node = Place(Node, -1);

            (Node.ArchData as x86NodeData).NewScope = true;
            Scope = Parent;
            NextIndex = Index;
            return Node;
        }

        int NewSlot()
        {
            return NextIndex++;
        }

        x86NodeData SetData(ExpressionNode Node, int Index, x86DataCalcPos Pos = x86DataCalcPos.GRegMem, x86RegList CantBe = null)
        {
            x86NodeData Data = new x86NodeData() { Index = Index, CantBe = CantBe };
            if (Index != -1) Data.DataCalcPos = Pos & x86Architecture.TypePos(Node.Type);
            Node.ArchData = Data;
            Scope.NewDataPosition(Node);
            return Data;
        }

        void SetOutput(ExpressionNode Node, x86DataPosition Output, params int[] Used)
        {
            x86NodeData Data = SetData(Node, -1);
            Data.Output = Output;
            Destroys(Data, Used);
        }

        /// <summary>
        /// Records the registers the node's code writes besides its value.
        /// </summary>
        void Destroys(x86NodeData Data, params int[] Indexes)
        {
            Data.UsedRegs = Regs(Indexes);
            Clobbered.SetUsed(Data.UsedRegs);
        }

        x86RegList Regs(params int[] Indexes)
        {
            x86RegList List = new x86RegList(Arch.RegCount);
            foreach (int Index in Indexes)
                List.SetUsed(Index, Arch.RegSize);
            return List;
        }

        /// <summary>
        /// A cast to the node's own type: the back end compiles it as a move into its slot.
        /// </summary>
        ExpressionNode Move(ExpressionNode Node, int Index, x86DataCalcPos Pos = x86DataCalcPos.GRegMem, x86RegList CantBe = null)
        {
            CastExpressionNode Cast = new CastExpressionNode(Node.Type, Node, Node.Code);
            SetData(Cast, Index, Pos, CantBe);
            return Cast;
        }

        /// <summary>
        /// Whether the back end finds the node's value where the node is, without a slot: in a
        /// variable, a constant, memory, a fixed register or on the x87 stack.
        /// </summary>
        bool IsNatural(ExpressionNode Node)
        {
            if (Node is CastExpressionNode) return Node.Type.RealType is FloatType;
            OpExpressionNode Op = Node as OpExpressionNode;
            if (Op == null) return true;
            switch (Op.Operator)
            {
                case Operator.Multiply:
                    if (Node.Type.Size == 1) return true;
                    break;
                case Operator.Index:
                case Operator.Member:
                case Operator.Assignment:
                case Operator.Divide:
                case Operator.Modolus:
                    return true;
                case Operator.Call:
                    return !(Node.Type is ValueType);
            }
            return Node.Type.RealType is FloatType && !Operators.IsBoolRetOp(Op.Operator) && Op.Operator != Operator.Condition;
        }

        /// <summary>
        /// The node's value where the back end can read it: where it is, or in a new slot.
        /// </summary>
        ExpressionNode Value(ExpressionNode Node, x86DataCalcPos Pos = x86DataCalcPos.GRegMem)
        {
            bool Address = Node is OpExpressionNode && (Node as OpExpressionNode).Operator == Operator.Address;
            if ((IsNatural(Node) || Address) && Pos == x86DataCalcPos.GRegMem) return Place(Node, -1);
            return Place(Node, NewSlot(), Pos);
        }

        /// <summary>
        /// Gives the node and its children their data. Target is the slot the value must end in,
        /// or -1 when the node may keep it where it is.
        /// </summary>
        ExpressionNode Place(ExpressionNode Node, int Target, x86DataCalcPos Pos = x86DataCalcPos.GRegMem, x86RegList CantBe = null)
        {
            if (!Placed.Add(Node))
                return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);

            if (Node.LinkedNodes != null)
                foreach (LinkedExprNode LNode in Node.LinkedNodes)
                {
                    LNode.ArchData = new x86LinkedNodeData(null);
                    LNode.Node = NewScope(LNode.Node, false);
                    if (IsNatural(LNode.Node)) Scope.NeedTmpReg = true;
                }

            OpExpressionNode Op = Node as OpExpressionNode;
            CastExpressionNode Cast = Node as CastExpressionNode;

            if (Cast != null)
            {
                bool ToFloat = Cast.Type.RealType is FloatType;
                if (Cast.Child.Type.RealType is FloatType || ToFloat) Cast.Child = Place(Cast.Child, -1);
                else Cast.Child = Value(Cast.Child);
                if (ToFloat && Target == -1)
                {
                    SetData(Node, -1);
                    return Node;
                }

                x86NodeData Data = SetData(Node, Target != -1 ? Target : NewSlot(), Pos, CantBe);
                // Widening a signed value over two registers uses cdq.
                if (Cast.Type.Size > Arch.RegSize && Cast.Child.Type.RealType is SignedType && Cast.Child.Type.Size <= Arch.RegSize)
                    Destroys(Data, 0, 2);
                return Node;
            }

            if (Op == null)
            {
                if (Target != -1) return Move(PlaceLeaf(Node), Target, Pos, CantBe);
                return PlaceLeaf(Node);
            }

            List<ExpressionNode> Ch = Op.Children;
            Operator Operator = Op.Operator;
            bool Float = Node.Type.RealType is FloatType;

            if (Operators.IsBoolRetOp(Operator))
            {
                if (Target != -1) return Move(PlaceCondition(Op), Target, Pos, CantBe);
                return PlaceCondition(Op);
            }

            switch (Operator)
            {
                case Operator.Call:
                    return Target == -1 ? PlaceCall(Op) : Move(PlaceCall(Op), Target, Pos, CantBe);

                case Operator.New:
                    for (int i = 0; i < Ch.Count; i++) Ch[i] = i == 0 && Ch[i] is IdExpressionNode ? Place(Ch[i], -1) : Value(Ch[i]);
                    SetData(Node, -1);
                    return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);

                case Operator.Index:
                    Ch[0] = Value(Ch[0]);
                    int Scale = Node.Type.Size;
                    // An address scales an index by 1, 2, 4 or 8 only; by another size it is
                    // multiplied first.
                    if (!(Ch[1] is ConstExpressionNode) && Scale != 1 && Scale != 2 && Scale != 4 && Scale != 8)
                    {
                        Ch[1] = NewOp(Operator.Multiply, Ch[1].Type, Ch[1].Code, Ch[1], new ConstExpressionNode(Ch[1].Type, (long)Scale, Ch[1].Code));
                        Scale = 1;
                    }
                    if (!(Ch[1] is ConstExpressionNode))
                        Ch[1] = Place(Ch[1], NewSlot(), x86DataCalcPos.GeneralReg);
                    else Ch[1] = Place(Ch[1], -1);
                    (Ch[1].ArchData as x86NodeData).MulBy = Scale;
                    SetData(Node, -1);
                    return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);

                case Operator.Member:
                    Ch[0] = Value(Ch[0]);
                    if (Ch[0].Type.RealType is ClassType) Scope.NeedTmpReg = true;
                    Ch[1] = Place(Ch[1], -1);
                    SetData(Node, -1);
                    return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);

                case Operator.Assignment:
                    Ch[0] = Place(Ch[0], -1);
                    OpExpressionNode Src = Ch[1] as OpExpressionNode;
                    if (Src != null && (Operators.IsBoolRetOp(Src.Operator) || Src.Operator == Operator.New || Src.Operator == Operator.Call))
                        Ch[1] = Place(Ch[1], -1);
                    // The slot of the right side may become the variable itself, which lea cannot
                    // write when it is in memory.
                    else if (Src != null && Src.Operator == Operator.Address)
                        Ch[1] = Place(Ch[1], NewSlot());
                    // A value read through a pointer is read before the target's address is made,
                    // as both may need the index register.
                    else if (Src != null && (Src.Operator == Operator.Index || Src.Operator == Operator.Member) &&
                        Ch[0] is OpExpressionNode && !(Src.Type.RealType is FloatType || Src.Type.RealType is ValueType))
                        Ch[1] = Place(Ch[1], NewSlot());
                    else Ch[1] = Value(Ch[1]);
                    SetData(Node, -1);
                    return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);

                case Operator.Address:
                    // lea writes a register only.
                    Ch[0] = Place(Ch[0], -1);
                    SetData(Node, NewSlot(), x86DataCalcPos.GeneralReg);
                    return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);

                case Operator.Condition:
                {
                    int Slot = Target != -1 ? Target : NewSlot();
                    // The x87 unit stores a float branch to memory only, and the slot may be
                    // registers, as that of a returned value.
                    if (Float && Scope.NeedTmpMem < Node.Type.Size) Scope.NeedTmpMem = Node.Type.Size;
                    Ch[0] = PlaceCondition(Condition(Ch[0]) as OpExpressionNode);
                    // The back end reads an operator of a branch as an assignment unless it is
                    // moved into the slot; a float branch is stored into the slot by its own code.
                    for (int i = 1; i < 3; i++)
                        Ch[i] = !Float && Ch[i] is OpExpressionNode && (Ch[i] as OpExpressionNode).Children.Count < 2 ?
                            Move(Place(Ch[i], NewSlot()), Slot, Pos, CantBe) : Place(Ch[i], Slot, Pos, CantBe);
                    SetData(Node, Slot, Pos, CantBe);
                    return Node;
                }

                case Operator.CreateTuple:
                {
                    int Slot = NewSlot();
                    NextIndex += Ch.Count;
                    for (int i = 0; i < Ch.Count; i++)
                        Ch[i] = IsNatural(Ch[i]) ? Place(Ch[i], -1) : Place(Ch[i], Slot + 1 + i);
                    SetData(Node, Slot, x86DataCalcPos.Memory);
                    return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);
                }

                case Operator.Multiply:
                case Operator.Divide:
                case Operator.Modolus:
                    if (Float || Operator == Operator.Multiply && Node.Type.Size != 1) break;
                    {
                        // The dividend, or a byte factor, goes to the accumulator; the quotient or
                        // the product stays there and the remainder in the data register (ah for
                        // bytes, moved to al in 64-bit code). A divisor or factor left in one of
                        // them is moved into a slot, and so is a first operand left there when the
                        // second one's code writes it.
                        Ch[1] = Ch[1] is ConstExpressionNode ? Place(Ch[1], NewSlot()) : Value(Ch[1]);
                        if (FixedReg(Ch[1]) != null) Ch[1] = Move(Ch[1], NewSlot());
                        Ch[0] = Keep(Value(Ch[0]), Ch[1]);
                        int Size = Node.Type.Size;
                        bool Mod = Operator == Operator.Modolus;
                        x86DataPosition Output = Size == 1 && Mod && !Arch.x86_64 ? new x86RegPosition(Arch, 1, 0, true) :
                            new x86RegPosition(Arch, Size, Mod && Size > 1 ? 2 : 0);
                        SetOutput(Node, Output, 0, 2);
                        return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);
                    }
            }

            if (Float)
            {
                // One operand may be read from memory, the other must be on the x87 stack.
                for (int i = 0; i < Ch.Count; i++) Ch[i] = Place(Ch[i], -1);
                if (Ch.Count == 2 && InMemory(Ch[0]) && InMemory(Ch[1]))
                {
                    CastExpressionNode Load = new CastExpressionNode(Ch[0].Type, Ch[0], Ch[0].Code);
                    SetData(Load, -1);
                    Ch[0] = Load;
                }
                SetData(Node, -1);
                return Target == -1 ? Node : Move(Node, Target, Pos, CantBe);
            }

            {
                // The operation is done in the place of the first operand. imul has a two operand
                // form only for words and wider; the one operand form multiplies the accumulator
                // and writes the data register too. So a product is made in a slot of its own,
                // not in a variable that may be the accumulator.
                bool Mul = Operator == Operator.Multiply;
                int Slot = Target != -1 && !Mul ? Target : NewSlot();
                x86DataCalcPos SlotPos = Mul ? x86DataCalcPos.GRegMem : Pos;
                x86RegList SlotCantBe = Mul ? Regs(0) : CantBe;
                if (Operators.IsShiftOp(Operator)) SlotCantBe = Union(SlotCantBe, Regs(1));

                if (Ch.Count > 1)
                {
                    if (Operators.IsShiftOp(Operator) && !(Ch[1] is ConstExpressionNode))
                    {
                        // The count of a shift is read from cl, so no other slot may be in ecx.
                        CastExpressionNode Count = Ch[1] as CastExpressionNode ?? new CastExpressionNode(Ch[1].Type, Ch[1], Ch[1].Code);
                        Count.Child = Value(Count.Child);
                        SetOutput(Count, new x86RegPosition(Arch, 1, 1), 1);
                        Ch[1] = Count;
                    }
                    // imul takes no constant wider than an immediate of 64-bit code.
                    else if (Ch[1] is ConstExpressionNode C && Mul && x86Extensions.IsWideImm(Arch, C.Signed, C.Type.Size)) Ch[1] = Place(Ch[1], NewSlot());
                    else Ch[1] = Value(Ch[1]);
                }
                Ch[0] = Place(Ch[0], Slot, SlotPos, SlotCantBe);
                SetData(Node, Slot, SlotPos, SlotCantBe);
                return Mul && Target != -1 ? Move(Node, Target, Pos, CantBe) : Node;
            }
        }

        /// <summary>
        /// The register that a node's own code leaves its value in, as a call's result or a
        /// quotient; null for a value in a slot or where it is.
        /// </summary>
        static x86DataPosition FixedReg(ExpressionNode Node)
        {
            x86NodeData Data = Node.ArchData as x86NodeData;
            return Data.Index == -1 ? Data.Output : null;
        }

        /// <summary>
        /// A value left in a fixed register is moved into a slot when the code of Later, which
        /// runs before the value is read, writes that register.
        /// </summary>
        ExpressionNode Keep(ExpressionNode Node, ExpressionNode Later)
        {
            x86DataPosition Reg = FixedReg(Node);
            return Reg != null && Overwrites(Later, Reg.GetRegs()) ? Move(Node, NewSlot()) : Node;
        }

        static bool Overwrites(ExpressionNode Node, x86RegList Regs)
        {
            return Node.HasNode(N =>
            {
                x86RegList Used = (N.ArchData as x86NodeData).UsedRegs;
                return Used != null && Enumerable.Range(0, Regs.Size).Any(i => Regs.Contains(i) && Used.Contains(i));
            });
        }

        static x86RegList Union(x86RegList A, x86RegList B)
        {
            return A == null ? B : A.Union(B);
        }

        static bool InMemory(ExpressionNode Node)
        {
            if (Node is CastExpressionNode) return false;
            OpExpressionNode Op = Node as OpExpressionNode;
            if (Op == null) return !(Node is ConstExpressionNode);
            return Op.Operator == Operator.Index || Op.Operator == Operator.Member || Op.Operator == Operator.Condition;
        }

        ExpressionNode PlaceLeaf(ExpressionNode Node)
        {
            SetData(Node, -1);
            return Node;
        }

        /// <summary>
        /// A comparison or logical operator compiled as jumps; a compared value cannot be an
        /// immediate on the left.
        /// </summary>
        ExpressionNode PlaceCondition(OpExpressionNode Node)
        {
            Placed.Add(Node);
            List<ExpressionNode> Ch = Node.Children;
            if (Operators.IsLogicalOp(Node.Operator))
            {
                for (int i = 0; i < Ch.Count; i++) Ch[i] = Place(Condition(Ch[i]), -1);
            }
            else
            {
                bool Float = Ch[0].Type.RealType is FloatType;
                Ch[1] = Value(Ch[1]);
                Ch[0] = Ch[0] is ConstExpressionNode && !Float ? Place(Ch[0], NewSlot()) : Keep(Value(Ch[0]), Ch[1]);
            }

            x86NodeData Data = SetData(Node, -1);
            // fnstsw writes the accumulator.
            if (Ch[0].Type.RealType is FloatType) Destroys(Data, 0);
            return Node;
        }

        ExpressionNode PlaceCall(OpExpressionNode Node)
        {
            List<ExpressionNode> Ch = Node.Children;
            FunctionType Func = Ch[0].Type.RealType as FunctionType;
            Type Ret = Func.RetType.RealType;

            // The arguments that AsCall passes in registers, after the hidden result address and
            // self.
            HashSet<int> InRegs = new HashSet<int>();
            if (Func.Conv == CallConv.AsCall)
            {
                OpExpressionNode Member = Ch[0] as OpExpressionNode;
                int First = (Ret is ValueType ? 1 : 0) + (Member != null && Member.Operator == Operator.Member ? 1 : 0);
                foreach (int i in Arch.EnumFirstAsCallParams(Func.Params.GetTypes(), First)) InRegs.Add(i + 1);
            }

            Ch[0] = Place(Ch[0], -1);
            for (int i = 1; i < Ch.Count; i++)
            {
                // Arguments are pushed a register at a time.
                if (!InRegs.Contains(i) && Ch[i].Type.Size < Arch.RegSize && !(Ch[i].Type.RealType is FloatType))
                {
                    CastExpressionNode Widen = new CastExpressionNode(Container.GetType(typeof(UnsignedType), Arch.RegSize), Ch[i], Ch[i].Code);
                    Widen.Child = Value(Widen.Child);
                    SetData(Widen, NewSlot());
                    Ch[i] = Widen;
                }
                // push takes no constant wider than an immediate of 64-bit code.
                else if (!InRegs.Contains(i) && Ch[i] is ConstExpressionNode C && x86Extensions.IsWideImm(Arch, C.Signed, C.Type.Size)) Ch[i] = Place(Ch[i], NewSlot());
                else Ch[i] = Value(Ch[i]);
            }

            // A floating point result is on the x87 stack, and a structure at the address passed.
            x86DataPosition Output = null;
            if (!(Ret is FloatType || Ret is VoidType || Ret is ValueType))
                Output = Ret.Size > Arch.RegSize ? Arch.MultiRegPos(0, 2) : new x86RegPosition(Arch, Ret.Size, 0);

            List<int> Volatile = new List<int>();
            for (int i = 0; i < Arch.RegCount; i++)
                if (x86Architecture.IsVolatileReg(i, Func.Conv == CallConv.AsCall ? CallConv.AsCall : CallConv.CDecl)) Volatile.Add(i);
            SetOutput(Node, Output, Volatile.ToArray());
            return Node;
        }

        #endregion
    }
}
