/*
 * Type checker for expression trees. NewNode handles each node after its children, which it needs
 * because it reads their Type. It turns a name left as a string node into an identifier node,
 * gives every node its Type, and converts or casts operands to the type an operator or call needs.
 * Where it replaces a node with a rebuilt one, the new nodes have already gone through
 * Root.NewNode and it returns Ready; otherwise it returns Succeeded or Failed. End runs once on
 * the finished tree: it rejects a bare type name, then converts to RetType when RetType is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    /// <summary>
    /// The type checker. It resolves the names that are left, gives every node its Type, converts
    /// operands where a value converts automatically, and at End converts the whole expression to
    /// RetType when that is set.
    /// </summary>
    public class TypeMgrPlugIn : ExprPlugIn
    {
        /// <summary>
        /// When set before End runs, the whole expression must convert to this type; when null, the
        /// expression keeps the type it was given.
        /// </summary>
        public Type RetType;

        public TypeMgrPlugIn(IdContainer Container) : base(Container)
        {
        }

        #region ====== Conversion ======

        /// <summary>
        /// Wraps the node in a cast to To when it converts automatically; a conversion that needs a
        /// cast, or none at all, is reported and gives null.
        /// </summary>
        public ExpressionNode Convert(ExpressionNode Node, Type To)
        {
            // Equal types need nothing: the same node is returned and no cast node is added.
            if (Node.Type.IsEqual(To)) return Node;

            // A constant is converted at compile time, so it needs no cast where one could be written.
            TypeConversion Conv = Node.Type.CanConvert(To);
            // A constant that needs an explicit cast counts as automatic, so it gets a cast node
            // and no message; a non-constant in the same case is reported with ImplicitlyCast
            // below.
            if (Conv == TypeConversion.Convertable && Node is ConstExpressionNode) Conv = TypeConversion.Automatic;
            if (Conv == TypeConversion.Automatic)
            {
                OpExpressionNode Tuple = Node as OpExpressionNode;
                // A tuple literal converted to a tuple type is converted member by member in
                // place, so each member gets its own conversion; Members is indexed by the child's
                // position.
                if (Tuple != null && Tuple.Operator == Operator.CreateTuple && To.RealType is TupleType)
                {
                    IdentifierList Members = (To.RealType as TupleType).Members;
                    for (int i = 0; i < Tuple.Children.Count; i++)
                    {
                        Tuple.Children[i] = Convert(Tuple.Children[i], (Members[i] as MemberVariable).Type);
                        // The recursive call has already reported the failure; returning stops at
                        // the first failing member and leaves the earlier members converted.
                        if (Tuple.Children[i] == null) return null;
                    }
                    // The literal takes the tuple type only after every member has converted.
                    Node.Type = To;
                    return Node;
                }
                // Any other automatic conversion wraps the node in a cast that goes through
                // Root.NewNode; a null from there comes back as null.
                return Root.NewNode(new CastExpressionNode(To, Node, Node.Code));
            }

            // Convertable means an explicit cast would work, so ImplicitlyCast is reported;
            // Nonconvertable gives CannotConvert. Both messages name the source and target type.
            MessageId Id = Conv == TypeConversion.Convertable ? MessageId.ImplicitlyCast : MessageId.CannotConvert;
            State.Messages.Add(Id, Node.Code, Node.Type.Name.String, To.Name.String);
            return null;
        }

        bool Convert(List<ExpressionNode> Nodes, int Index, Type To)
        {
            // The result is stored back at Index, so the caller's list holds the cast node, or
            // null after a failure.
            return (Nodes[Index] = Convert(Nodes[Index], To)) != null;
        }

        /// <summary>
        /// Casts an integer operand to the size an operation needs, narrowing it if need be.
        /// </summary>
        bool Cast(List<ExpressionNode> Nodes, int Index, Type To)
        {
            // Unlike Convert, this asks no CanConvert and reports nothing: the cast is always
            // built, which lets an index or offset narrow to a pointer-sized integer.
            if (Nodes[Index].Type.IsEqual(To)) return true;
            return (Nodes[Index] = Root.NewNode(new CastExpressionNode(To, Nodes[Index], Nodes[Index].Code))) != null;
        }

        static bool IsLValue(ExpressionNode Node)
        {
            // A named variable or packed id can be assigned or addressed; a function or type name
            // cannot.
            if (Node is IdExpressionNode)
                return (Node as IdExpressionNode).Id is Variable || (Node as IdExpressionNode).Id is PackedId;

            OpExpressionNode OpNode = Node as OpExpressionNode;
            // A member access, an index or a dereference also denotes storage; any other operator
            // result does not.
            return OpNode != null && (OpNode.Operator == Operator.Member || OpNode.Operator == Operator.Index ||
                OpNode.Operator == Operator.Indirection);
        }

        #endregion
        #region ====== New Node ======

        public override PlugInRes NewNode(ref ExpressionNode Node)
        {
            if (Node is StrExpressionNode)
            {
                // The first lookup goes through Container; the second, in a member function, goes
                // through the type of the enclosing scope.
                Identifier Id = Container.GetIdRec<Identifier>(Node.Code);
                FuncScopeNode Func = Container.FuncScope;
                // A base member named alone in a member function is found through the type.
                if (Id == null && Func != null && Func.Self != null)
                    Id = (Func.Parent as StructuredTypeScope).Type.GetId<Identifier>(Node.Code.String);
                // An unresolved name stays a string node and Succeeded is returned, so later
                // plug-ins still see it.
                if (Id == null) return PlugInRes.Succeeded;
                Node = new IdExpressionNode(Id, Node.Code);

                // A member named alone in a member function is a member of "this".
                if ((Id is MemberVariable || Id is MemberFunction) && !Id.IsStatic && Func != null && Func.Self != null)
                {
                    // For example a field x written alone in a member function becomes Self.x: an
                    // id node for Self and one for x, each passed through Root.NewNode, under a
                    // new Member node.
                    ExpressionNode Self = Root.NewNode(new IdExpressionNode(Func.Self, Node.Code));
                    ExpressionNode Member = Self == null ? null : Root.NewNode(Node);
                    if (Member == null) return PlugInRes.Failed;
                    List<ExpressionNode> Children = new List<ExpressionNode>() { Self, Member };
                    Node = Root.NewNode(new OpExpressionNode(Operator.Member, Children, Node.Code));
                    return Node == null ? PlugInRes.Failed : PlugInRes.Ready;
                }
            }

            // A resolved id node, whether just made above or given, is typed by IdNode.
            if (Node is IdExpressionNode) return IdNode(ref Node);
            // A link takes the type of the node it links to, then falls through to the checks
            // below.
            if (Node is LinkingNode) Node.Type = (Node as LinkingNode).LinkedNode.Node.Type;
            if (Node is CastExpressionNode) return CastNode(Node as CastExpressionNode);
            if (Node is OpExpressionNode)
            {
                OpExpressionNode OpNode = Node as OpExpressionNode;
                // A child typed TypeOfType is a type name used as a value, such as a type name as
                // an operand of +, and is reported as NotVariable.
                foreach (ExpressionNode Child in OpNode.Children)
                    if (Child.Type is TypeOfType)
                    {
                        State.Messages.Add(MessageId.NotVariable, Child.Code, Child.Code.String);
                        return PlugInRes.Failed;
                    }
                return OperatorNode(ref Node, OpNode);
            }

            return PlugInRes.Succeeded;
        }

        PlugInRes IdNode(ref ExpressionNode Node)
        {
            Identifier Id = (Node as IdExpressionNode).Id;
            Id.SetUsed();

            // Variables, packed ids and functions take their declared type; any other identifier
            // leaves Node.Type as it was.
            if (Id is Variable) Node.Type = (Id as Variable).Type;
            else if (Id is PackedId) Node.Type = (Id as PackedId).Type;
            else if (Id is Function) Node.Type = (Id as Function).Type;
            else if (Id is Type) Node.Type = new TypeOfType(Container, Id.Name);

            // A reference is read through: the node stands for the value it refers to.
            if (Node.Type is RefType && Id is Variable)
            {
                // A reference variable is replaced by its Indirection node, so operators see the
                // referred value's type.
                Node = Node.Indirection(State, Container, Node.Code, Root);
                return Node == null ? PlugInRes.Failed : PlugInRes.Ready;
            }
            return PlugInRes.Succeeded;
        }

        PlugInRes CastNode(CastExpressionNode Node)
        {
            Type From = Node.Child.Type;
            if (From.IsEqual(Node.Type))
            {
                // A cast to the same type is reported but still succeeds, and the cast node stays
                // in the tree.
                State.Messages.Add(MessageId.CastToSameType, Node.Code);
                return PlugInRes.Succeeded;
            }

            // Only Nonconvertable fails: an explicit cast accepts both the Automatic and the
            // Convertable cases.
            if (From.CanConvert(Node.Type) == TypeConversion.Nonconvertable)
            {
                State.Messages.Add(MessageId.CannotConvert, Node.Code, From.Name.String, Node.Type.Name.String);
                return PlugInRes.Failed;
            }
            return PlugInRes.Succeeded;
        }

        PlugInRes CantOpApplied(OpExpressionNode Node, Type T0, Type T1)
        {
            // A null T1 selects the one-type message used for unary operators.
            if (T1 == null) State.Messages.Add(MessageId.CantOpApplied, Node.Code, T0.Name.String);
            else State.Messages.Add(MessageId.CantOpApplied2, Node.Code, T0.Name.String, T1.Name.String);
            return PlugInRes.Failed;
        }

        PlugInRes OperatorNode(ref ExpressionNode Node, OpExpressionNode OpNode)
        {
            Operator Op = OpNode.Operator;
            List<ExpressionNode> Ch = OpNode.Children;
            // The operand types are RealType; T0 and T1 are null when there are fewer children.
            Type T0 = Ch.Count > 0 ? Ch[0].Type.RealType : null;
            Type T1 = Ch.Count > 1 ? Ch[1].Type.RealType : null;
            GlobalScopeNode Global = Container.GlobalScope;

            switch (Op)
            {
                case Operator.Assignment:
                    // Assignment needs an lvalue; a read-only variable named directly is refused,
                    // while x = x is only reported with AssignSameVar.
                    if (!IsLValue(Ch[0]))
                    {
                        State.Messages.Add(MessageId.AssignRValue, Ch[0].Code);
                        return PlugInRes.Failed;
                    }
                    IdExpressionNode Dst = Ch[0] as IdExpressionNode;
                    if (Dst != null && Dst.Id is Variable && (Dst.Id as Variable).ReadOnly)
                    {
                        State.Messages.Add(MessageId.ReadOnly, Dst.Code);
                        return PlugInRes.Failed;
                    }
                    if (Dst != null && Ch[1] is IdExpressionNode && (Ch[1] as IdExpressionNode).Id == Dst.Id)
                        State.Messages.Add(MessageId.AssignSameVar, OpNode.Code);
                    // The right side converts to the left side's declared type, which is also the
                    // assignment's type.
                    if (!Convert(Ch, 1, Ch[0].Type)) return PlugInRes.Failed;
                    OpNode.Type = Ch[0].Type;
                    return PlugInRes.Succeeded;

                case Operator.Call:
                case Operator.New:
                    return CallNode(OpNode);

                case Operator.Member:
                    OpNode.Type = Ch[1].Type;
                    return PlugInRes.Succeeded;

                case Operator.Index:
                case Operator.Indirection:
                    // Index and Indirection both need a pointer or reference to a non-void type;
                    // for example indexing a pointer to int gives int.
                    Type Child = T0 is PointerType ? (T0 as PointerType).Child : T0 is RefType ? (T0 as RefType).Child : null;
                    if (Child == null || Child.RealType is VoidType) return CantOpApplied(OpNode, T0, null);
                    if (Op == Operator.Index)
                    {
                        if (Ch.Count != 2)
                        {
                            State.Messages.Add(MessageId.ParamCount, OpNode.Code);
                            return PlugInRes.Failed;
                        }
                        if (!(T1 is NonFltNumType)) return CantOpApplied(OpNode, T0, T1);
                        // The index is cast to a signed integer of the pointer type's size,
                        // narrowing it if need be.
                        if (!Cast(Ch, 1, Container.GetType(typeof(SignedType), T0.Size))) return PlugInRes.Failed;
                    }
                    OpNode.Type = Child;
                    return PlugInRes.Succeeded;

                case Operator.Address:
                case Operator.Ref:
                    if (!IsLValue(Ch[0]))
                    {
                        State.Messages.Add(MessageId.AddressOfRValue, Ch[0].Code);
                        return PlugInRes.Failed;
                    }
                    // Address gives a pointer type and Ref a reference type; a null from either
                    // means the type has no such form and is reported as CantOpApplied.
                    OpNode.Type = Op == Operator.Address ? Ch[0].Type.CreatePointerType() : (Type)Ch[0].Type.CreateRefType();
                    if (OpNode.Type == null) return CantOpApplied(OpNode, T0, null);
                    return PlugInRes.Succeeded;

                case Operator.Condition:
                    // The condition converts to bool, and both branches convert to the common type
                    // that GetRetType picks; a null common type fails.
                    if (!Convert(Ch, 0, Global.BoolType)) return PlugInRes.Failed;
                    Type Res = Container.GetRetType(Ch[1].Type.RealType, Ch[2].Type.RealType);
                    if (Res == null || !Convert(Ch, 1, Res) || !Convert(Ch, 2, Res)) return PlugInRes.Failed;
                    OpNode.Type = Res;
                    return PlugInRes.Succeeded;

                case Operator.CreateTuple:
                    IdentifierList Members = new IdentifierList();
                    for (int i = 0; i < Ch.Count; i++)
                    {
                        // The tuple literal's type is built from members named %0, %1 and so on,
                        // each of its child's type, and each is passed to State.Arch.
                        MemberVariable Member = new MemberVariable(Container, new PString("%" + i), Ch[i].Type);
                        State.Arch.OnNewIdentifier(Member);
                        Members.Add(Member);
                    }
                    OpNode.Type = new TupleType(Container, Members, true);
                    State.Arch.OnNewIdentifier(OpNode.Type);
                    return PlugInRes.Succeeded;
            }

            // ATan2 has two operands but goes through UnaryNode, so both of them become floating
            // point there.
            if (Ch.Count == 1 || Op == Operator.ATan2) return UnaryNode(OpNode, T0, T1);
            // For example (a, b) + (c, d) becomes (a + c, b + d), where each member operation is
            // type-checked as a node of its own.
            if (T0 is TupleType && T1 is TupleType && Operators.IsBitArithmOp(Op))
            {
                if (!T0.CanOpApplied(Op, T1)) return CantOpApplied(OpNode, T0, T1);
                ExtractTupleOpFunc Extract = (Index, Children) => Root.NewNode(new OpExpressionNode(Op, Children, OpNode.Code));
                Node = TupleOp(OpNode, Extract);
                return Node == null ? PlugInRes.Failed : PlugInRes.Ready;
            }
            return BinaryNode(OpNode, T0, T1);
        }

        /// <summary>
        /// An operator on two tuples works member by member; the result is the tuple of the
        /// members' results. An operand that is not written as a tuple is computed once and its
        /// members are read through a link to it.
        /// </summary>
        ExpressionNode TupleOp(OpExpressionNode Node, ExtractTupleOpFunc Extract)
        {
            List<LinkedExprNode> Linked = new List<LinkedExprNode>();
            LinkedExprNode[] Operands = new LinkedExprNode[2];
            List<ExpressionNode> Members = new List<ExpressionNode>();
            // The member count comes from the first operand's tuple type.
            IdentifierList Ids = (Node.Children[0].Type.RealType as TupleType).Members;

            for (int i = 0; i < Ids.Count; i++)
            {
                List<ExpressionNode> Args = new List<ExpressionNode>();
                for (int j = 0; j < 2; j++)
                {
                    OpExpressionNode Tuple = Node.Children[j] as OpExpressionNode;
                    if (Tuple != null && Tuple.Operator == Operator.CreateTuple)
                    {
                        // A tuple literal gives its i-th child directly.
                        Args.Add(Tuple.Children[i]);
                        continue;
                    }
                    // Any other operand is wrapped in one LinkedExprNode on first use; every
                    // member then reads it through a new LinkingNode, so the operand is not
                    // repeated once per member.
                    if (Operands[j] == null) Linked.Add(Operands[j] = new LinkedExprNode(Node.Children[j]));
                    IdentifierList JIds = (Node.Children[j].Type.RealType as TupleType).Members;
                    ExpressionNode Link = Root.NewNode(new LinkingNode(Operands[j], Node.Code));
                    ExpressionNode Member = Link == null ? null : Root.NewNode(new IdExpressionNode(JIds[i], Node.Code));
                    if (Member == null) return null;
                    List<ExpressionNode> MemberCh = new List<ExpressionNode>() { Link, Member };
                    Args.Add(Root.NewNode(new OpExpressionNode(Operator.Member, MemberCh, Node.Code)));
                    if (Args[Args.Count - 1] == null) return null;
                }
                // Extract builds the node for member i from its two arguments; OperatorNode passes
                // a new node with the same operator through Root.NewNode.
                Members.Add(Extract(i, Args));
                if (Members[i] == null) return null;
            }

            ExpressionNode Ret = new OpExpressionNode(Operator.CreateTuple, Members, Node.Code);
            // The links inside the members refer to these nodes, so they are attached to the tuple
            // that replaces the operation.
            if (Linked.Count > 0) Ret.LinkedNodes = Linked;
            return Root.NewNode(Ret);
        }

        PlugInRes CallNode(OpExpressionNode Node)
        {
            List<ExpressionNode> Ch = Node.Children;
            // The callee is the first child, and its type must be a function type.
            FunctionType Func = Ch.Count > 0 ? Ch[0].Type.RealType as FunctionType : null;
            if (Node.Operator == Operator.New)
            {
                // New on a type that is not a function type is left as it is.
                if (Func == null) return PlugInRes.Succeeded;
            }
            else if (Func == null)
            {
                State.Messages.Add(MessageId.CallingNotFunc, Ch[0].Code);
                return PlugInRes.Failed;
            }

            // The remaining children are the arguments; their count must equal the parameter
            // count, and each converts to its parameter's type.
            if (Func.Params.Count != Ch.Count - 1)
            {
                State.Messages.Add(MessageId.ParamCount, Node.Code);
                return PlugInRes.Failed;
            }
            for (int i = 1; i < Ch.Count; i++)
                if (!Convert(Ch, i, Func.Params[i - 1].Type)) return PlugInRes.Failed;

            // Only a call takes the function's return type; New keeps the type it already has.
            if (Node.Operator == Operator.Call) Node.Type = Func.RetType;
            return PlugInRes.Succeeded;
        }

        PlugInRes UnaryNode(OpExpressionNode Node, Type T0, Type T1)
        {
            Operator Op = Node.Operator;
            if (!T0.CanOpApplied(Op, T1)) return CantOpApplied(Node, T0, T1);

            // The math functions work on floating point values.
            if (Operators.IsMathsOp(Op) && !(T0 is FloatType) && Op != Operator.Abs)
            {
                // For example ACos on an integer converts every child to the 8-byte float type,
                // while Abs keeps an integer operand's type.
                Type Double = Container.GetType(typeof(FloatType), 8);
                for (int i = 0; i < Node.Children.Count; i++)
                    if (!Convert(Node.Children, i, Double)) return PlugInRes.Failed;
                T0 = Double;
            }
            else if (T1 != null && !Convert(Node.Children, 1, T0)) return PlugInRes.Failed;

            // Not gives bool; every other unary operator gives the operand type.
            Node.Type = Op == Operator.Not ? Container.GlobalScope.BoolType : T0;
            return PlugInRes.Succeeded;
        }

        PlugInRes BinaryNode(OpExpressionNode Node, Type T0, Type T1)
        {
            Operator Op = Node.Operator;
            List<ExpressionNode> Ch = Node.Children;
            // An untyped operand, such as null, takes the other operand's type.
            if (T0 is AutomaticType != T1 is AutomaticType)
            {
                // For example in p == null, where the null side has the automatic type, it
                // converts to the pointer's type, and both types are read again.
                int Auto = T0 is AutomaticType ? 0 : 1;
                if (!Convert(Ch, Auto, Ch[1 - Auto].Type)) return PlugInRes.Failed;
                T0 = Ch[0].Type.RealType;
                T1 = Ch[1].Type.RealType;
            }
            if (!T0.CanOpApplied(Op, T1)) return CantOpApplied(Node, T0, T1);

            // A comparison of a variable with itself is reported but still checked.
            if (Operators.IsRelEqualityOp(Op) && Ch[0] is IdExpressionNode && Ch[1] is IdExpressionNode &&
                (Ch[0] as IdExpressionNode).Id == (Ch[1] as IdExpressionNode).Id)
                State.Messages.Add(MessageId.CmpSameVariable, Node.Code);

            Type Res;
            if (T0 is PointerType || T1 is PointerType)
            {
                // Two pointer operands keep the first pointer type, which becomes bool below for a
                // comparison.
                if (T0 is PointerType && T1 is PointerType)
                    Res = T0;
                else
                {
                    // Pointer arithmetic counts in elements of the pointed type.
                    int Ptr = T0 is PointerType ? 0 : 1;
                    PointerType PtrType = Ch[Ptr].Type.RealType as PointerType;
                    // For example p + i, where p is an 8-byte pointer to 4-byte values: i is cast
                    // to an 8-byte signed value and multiplied by the constant 4.
                    Type Offset = Container.GetType(typeof(SignedType), PtrType.Size);
                    if (!Cast(Ch, 1 - Ptr, Offset)) return PlugInRes.Failed;
                    if (PtrType.Child.Size != 1)
                    {
                        ExpressionNode Size = Root.NewNode(new ConstExpressionNode(Offset, (long)PtrType.Child.Size, Node.Code));
                        List<ExpressionNode> MulCh = new List<ExpressionNode>() { Ch[1 - Ptr], Size };
                        Ch[1 - Ptr] = Size == null ? null : Root.NewNode(new OpExpressionNode(Operator.Multiply, MulCh, Node.Code));
                        if (Ch[1 - Ptr] == null) return PlugInRes.Failed;
                    }
                    // The result is the pointer type, and this returns early, so the operands get
                    // no further conversion.
                    Node.Type = PtrType;
                    return PlugInRes.Succeeded;
                }
            }
            else if (Operators.IsShiftOp(Op))
            {
                Res = T0;
                // A shift keeps the left operand's type, and the shift count is cast to a 1-byte
                // unsigned value.
                if (!Cast(Ch, 1, Container.GetType(typeof(UnsignedType), 1))) return PlugInRes.Failed;
            }
            else
            {
                // Other operators work in the common type from GetRetType; a null common type
                // means the operator does not apply.
                Res = Container.GetRetType(T0, T1);
                if (Res == null) return CantOpApplied(Node, T0, T1);
            }

            // Shifts are skipped here so the left operand keeps its type and the count keeps its
            // cast.
            if (!Operators.IsShiftOp(Op) && (!Convert(Ch, 0, Res) || !Convert(Ch, 1, Res))) return PlugInRes.Failed;

            // Comparisons and And or Or convert their operands to Res but give bool.
            Node.Type = Operators.IsBoolRetOp(Op) ? Container.GlobalScope.BoolType : Res;
            return PlugInRes.Succeeded;
        }

        #endregion
        #region ====== End ======

        public override PlugInRes End(ref ExpressionNode Node)
        {
            // An expression that is only a type name is not a value.
            if (Node.Type is TypeOfType)
            {
                State.Messages.Add(MessageId.NotVariable, Node.Code, Node.Code.String);
                return PlugInRes.Failed;
            }

            if (RetType != null)
            {
                // When RetType is set, the finished expression must convert to it; for example a
                // #if expression whose RetType is bool.
                Node = Convert(Node, RetType);
                if (Node == null) return PlugInRes.Failed;
            }
            return PlugInRes.Succeeded;
        }

        #endregion
    }
}
