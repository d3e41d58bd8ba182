using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Compilers
{
    /// <summary>
    /// Compiles source code; generate x86 assembly
    /// </summary>
    public class x86Compiler:Compiler
    {
        /// <summary>
        /// Architecture description used throughout for the general register size, 64-bit mode,
        /// argument places of the AsCall convention and for creating the extra compilers that hold
        /// else-branch code and the data section.
        /// </summary>
        public x86Architecture Arch;

        public x86Compiler(x86Architecture Arch,
            CompilerState State)
            : base(State)
        {
            this.Arch = Arch;
        }

        /// <summary>
        /// An unconditional jump is written as one tab-indented line ending in a newline; LabelStr
        /// gives the matching label line with a trailing colon, and both are plain text with no
        /// bookkeeping.
        /// </summary>
        public override string JumpStr(string Label)
        {
            return "\tjmp " + Label + "\n";
        }

        public override string LabelStr(string Label)
        {
            return Label + ":\n";
        }

        /// <summary>
        /// Unknown data
        /// </summary>
        public override void DeclareUnknownBytes(int Bytes)
        {
            // Declares Bytes of uninitialized data greedily, widest item first, with one line per
            // width that is used. For example, 13 bytes give one 8-byte item, then 13 % 8 = 5
            // leaves one 4-byte item, 5 % 4 = 1 skips the 2-byte width and ends with one 1-byte
            // item. Zero or negative sizes write nothing, and the loop stops once x halves from 1
            // to 0.
            for (var x = 8; x > 0; x /= 2)
                if (Bytes >= x)
                {
                    var s = "\t" + x86Architecture.GetDataTypeString(x) + " ?";

                    var count = Bytes / x;
                    // The first '?' is already in s, so count - 1 more follow; for three 8-byte
                    // items the line ends in '?, ?, ?'.
                    for (var y = 1; y < count; y++)
                        s += ", ?";
                    Bytes %= x;

                    Append(s + "\n");
                }
        }

        /// <summary>
        /// Declares pointer
        /// </summary>
        public override void DeclareLabelPtr(string Label)
        {
            // A pointer slot is as wide as a general register, so its data directive comes from
            // RegSize, for example 4 bytes in 32-bit code and 8 bytes in 64-bit code.
            var datastr = x86Architecture.GetDataTypeString(
                Arch.RegSize);
            Append("\t" + datastr + " " + Label + "\n");
        }
        /// <summary>
        /// A numeric label is written with a leading underscore before its number, so the same
        /// number can also be written elsewhere as a label name.
        /// </summary>
        public override void DeclareLabelPtr(int Label)
        {
            var datastr = x86Architecture.GetDataTypeString(
                Arch.RegSize);
            Append("\t" + datastr + " _" + Label + "\n");
        }

        /// <summary>
        /// Unpacks a move branch into the general MoveData. A non-null Cond turns the move into a
        /// cmov, and only the single-part path of MoveData accepts one; the wider paths throw when
        /// given a condition.
        /// </summary>
        void MoveData(x86MoveCondBranch Branch,
            string Cond = null)
        {
            MoveData(Branch.Dst, Branch.Src, Branch.Scope,
                Branch.SrcSigned, Cond);
        }

        /// <summary>
        /// Gets assembly code for condition; if result is false jump
        /// to the Else label or to the auto-generated
        /// Label 'NextLabel' if Else is -1
        /// </summary>
        public override void GetConditionCode(ExpressionNode Condition,
            CondBranch Then, CondBranch Else,
            bool ThenAllPathJumpAway = false,
            bool LinkedNodesCalced = false,
            int NextLabel = -1)
        {
            // The condition must be an operator node, because the cmov path reads its operator and
            // children directly.
            var data = (Condition.ArchData as x86NodeData);
            var OpNode = Condition as OpExpressionNode;
            if (OpNode == null)
                throw new Exception("ERROR");
            var Op = OpNode.Operator;
            var Ch = OpNode.Children;

            // Linked values are computed once here unless the caller already did so. The helpers
            // below are then called with LinkedNodesCalced set, so the same values are not moved
            // twice. The three strategies are tried in turn: a cmov that needs no labels, a jump
            // straight to a jump branch's label, and the general layout with Then, Else and Next
            // labels.
            if (!LinkedNodesCalced)
                CalcLinkedNodes(Condition);

            //Conditional move
            if (ConditionalMove(Then, Else, data, Op, Ch))
                return;

            //Jump if
            if (JumpCondition(OpNode, Then, Else))
                return;

            //Standard implementation
            StdCondition(OpNode, Then, Else,
                ThenAllPathJumpAway, NextLabel);
        }

        /// <summary>
        /// Used when at least one branch is a plain jump. The condition jumps straight to that
        /// branch's label, so no code is laid out for it, and the other branch's code is placed
        /// under a fresh label that follows the compare code. Returns false without emitting
        /// anything when neither branch is a jump.
        /// </summary>
        bool JumpCondition(OpExpressionNode OpNode,
            CondBranch Then, CondBranch Else)
        {
            var ThenJump = Then as JumpCodeBranch;
            var ElseJump = Else as JumpCodeBranch;
            if (ThenJump == null && ElseJump == null)
                return false;

            // A branch that is not a jump gets a fresh label from the state; the compare code may
            // jump to it, and it is placed just before that branch's code below.
            var ThenLabel = ThenJump == null ? State.NextLabelIndex :
                ThenJump.Label;
            var ElseLabel = ElseJump == null ? State.NextLabelIndex :
                ElseJump.Label;

            var Op = OpNode.Operator;
            // Prew becomes the Last flag of the top call. For an And node or a single compare it
            // is true exactly when Then is a jump, so the final compare jumps to Then when true
            // and otherwise falls into the Else code. For Or the flag is read the other way round
            // under an Or parent, so it starts inverted.
            var Prew = Op == Operator.Or;
            if (ThenJump != null)
                Prew = !Prew;
            CalcCondAsmCode(OpNode, ThenLabel, ElseLabel, Operator.Nothing,
                Prew, true);

            if (ThenJump == null)
            {
                Label(ThenLabel, true);
                GetBranchCode(Then);
            }
            else
            if (ElseJump == null)
            {
                Label(ElseLabel, true);
                GetBranchCode(Else);
            }
            else
            {
                // Both branches are jumps: the compare code has already jumped to Then where that
                // is due, so the else branch's jump is what the fall-through path runs.
                GetBranchCode(Else);
            }

            return true;
        }

        /// <summary>
        /// General layout: the compare code jumps between fresh Then and Else labels, GetLblsCode
        /// places both branches, and a Next label is placed after them when the caller passed -1. A
        /// caller that passes its own NextLabel must place that label itself.
        /// </summary>
        void StdCondition(OpExpressionNode OpNode,
            CondBranch Then, CondBranch Else,
            bool ThenAllPathJumpAway, int NextLabel)
        {
            var Op = OpNode.Operator;

            var ThenLabel = State.NextLabelIndex;
            var ElseLabel = State.NextLabelIndex;

            bool NextLabelNotExist = false;
            if (NextLabel == -1)
            {
                NextLabel = State.NextLabelIndex;
                NextLabelNotExist = true;
            }

            // Last is true only for an Or top node, because a compare under an Or parent reads the
            // flag inverted. In both cases the final compare jumps to Else when false and falls
            // into the Then label, which GetLblsCode places right after.
            CalcCondAsmCode(OpNode, ThenLabel, ElseLabel, Operator.Nothing,
                Op == Operator.Or,
                true);

            GetLblsCode(OpNode, ThenLabel, ElseLabel, NextLabel,
                Then, Else, ThenAllPathJumpAway);

            if (NextLabelNotExist)
                Label(NextLabel, true);
        }

        /// <summary>
        /// Emits a compare followed by cmov when the condition is one relational or equality
        /// compare of register-sized values, and both branches are moves to the same destination or
        /// the else branch is absent. When it returns false nothing has been emitted, and the
        /// caller goes on to the jump-based paths.
        /// </summary>
        bool ConditionalMove(CondBranch Then, CondBranch Else,
            x86NodeData Data, Operator Op, List<ExpressionNode> Ch)
        {
            // A value split into parts has no single compare for the move to follow.
            if (Operators.IsRelEqualityOp(Op) &&
                Then is x86MoveCondBranch &&
                !(Ch[0].Type.Size > Arch.RegSize && Ch[0].Type is NonFltNumType))
            if (Else == null || Else is x86MoveCondBranch)
            {
                var ThenMove = Then as x86MoveCondBranch;
                var ElseMove = Else as x86MoveCondBranch;

                // One cmov writes one destination, so with both moves present they must target the
                // same place, compared regardless of size; with no else-move only the then-move
                // becomes conditional.
                if (ElseMove == null ||
                    ThenMove.Dst.IsEqual(ElseMove.Dst, true))
                {
                    // When the then-move is a no-op (source equal to destination), only the
                    // else-move is emitted, with the negated condition; cmov takes no constant,
                    // so a constant or missing else-move is left to the jumps.
                    if (ThenMove.Src.IsEqual(ThenMove.Dst, true))
                    {
                        if (ElseMove == null || ElseMove.Src is x86ConstPosition)
                            return false;
                        // Negating the operator turns the else-move into the conditional one. For
                        // example, 'a < b ? x : y' with a no-op then-move becomes a compare of a
                        // with b and a cmov of y under the greater-or-equal condition.
                        Op = Operators.NegateOp(Op);
                        var cond = GetCmpCode(Ch, Data.Scope.TmpReg, Op);

                        MoveData(ElseMove, cond);
                    }
                    else
                    {
                        var cond = GetCmpCode(Ch, Data.Scope.TmpReg, Op);

                        // The else value is stored unconditionally first, then overwritten by cmov
                        // when the condition holds; reversing this order would lose the condition.
                        // A zero is moved, as xor would change the flags.
                        if (Else != null && ElseMove.Src is x86ConstPosition Zero && Zero.Unsigned == 0)
                            Append("	mov " + ElseMove.Dst.Extract() + ", 0\n");
                        else if (Else != null)
                            MoveData(ElseMove, null);

                        // The then-move is the cmov itself. MoveDataSinglePart rejects a condition
                        // when source and destination differ in size, so both branches must hold
                        // values of the destination's width.
                        MoveData(ThenMove, cond);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Emits one branch by its kind. A code branch writes its own code into this compiler, a
        /// jump branch becomes an unconditional jump, and a move branch becomes an unconditional
        /// move. A null branch, or a branch of any other kind, emits nothing.
        /// </summary>
        void GetBranchCode(CondBranch Branch)
        {
            if (Branch is CodeCondBranch)
            {
                var CodeBranch = Branch as CodeCondBranch;
                CodeBranch.GetCode(this);
            }
            else
            if (Branch is JumpCodeBranch)
            {
                var JumpBranch = Branch as JumpCodeBranch;
                Jump(JumpBranch.Label);
            }
            else
            if (Branch is x86MoveCondBranch)
            {
                MoveData(Branch as x86MoveCondBranch, null);
            }
        }

        /// <summary>
        /// Lays out Then under ThenLabel and Else under ElseLabel. The else code is first made in a
        /// separate compiler on the same state and container, so the layout can tell whether it is
        /// empty. Empty else code needs no jump over it, and only ElseLabel is placed. Otherwise
        /// Then ends with a jump to NextLabel, unless every path of Then already jumps away, and
        /// the else instructions are appended after ElseLabel.
        /// </summary>
        void GetLblsCode(ExpressionNode Condition,
            int ThenLabel, int ElseLabel, int NextLabel,
            CondBranch Then, CondBranch Else,
            bool ThenAllPathJumpAway)
        {
            if (Then != null)
            {
                Label(ThenLabel, true);

                GetBranchCode(Then);
            }

            if (Else != null)
            {
                var ElseComp = Arch.CreateCompiler(
                    State, Container) as x86Compiler;

                ElseComp.GetBranchCode(Else);

                if (ElseComp.Instructions.Count > 0)
                {
                    if (!ThenAllPathJumpAway)
                        Jump(NextLabel);

                    Label(ElseLabel, true);
                    Append(ElseComp);

                    return;
                }
            }

            // ElseLabel is still placed when there is no else code, as the compare code may jump
            // to it; the code after it then continues with whatever follows the condition.
            Label(ElseLabel, true);
        }

        /// <summary>
        /// Emits a compare and returns the condition suffix for the jump, set or cmov that follows.
        /// A float compare works on st0 against Src on the x87 stack, so Dst is not used. It then
        /// copies the FPU status word through ax into the flags with fnstsw and sahf, which
        /// overwrites ax. Those flags read like an unsigned compare, so the suffix is taken in its
        /// unsigned form.
        /// </summary>
        string GetCmpCode(x86DataPosition Dst,
            x86DataPosition Src, x86DataPosition TmpReg,
            Operator Instruction,
            Type DstType,
            Type SrcType)
        {
            if (DstType is FloatType)
            {
                // The compare pops st0: with a memory source it is fcomp or ficomp, chosen by the
                // source type, and with no source it is fcompp, which pops both stack entries.
                FloatOp("comp", Src,
                    SrcType is FloatType, false);
                Append("	fnstsw ax\n");
                Append("	sahf\n");

                return x86Architecture.OpInstruction(Instruction, false);
            }
            else
            {
                // The left operand's signedness selects the signed or unsigned form of the suffix
                // for the same operator, since the same cmp result means different orders for the
                // two.
                var signed = DstType is SignedType;

                var cond = x86Architecture.OpInstruction(
                    Instruction, signed);

                // cmp has no memory-to-memory form; StdMem2MemOp moves a memory source, or a
                // constant wider than an immediate, into TmpReg first.
                StdMem2MemOp("	cmp ", Dst, Src, TmpReg);

                return cond;
            }
        }

        /// <summary>
        /// Compares two child nodes. For floats the left child is loaded onto the x87 stack with
        /// identifiers pushed too. The right child is only located: a constant is pushed and gives
        /// no place, so the compare pops both entries, while a variable gives its memory place.
        /// Integer children are computed by GetNodePos and compared in place.
        /// </summary>
        string GetCmpCode(List<ExpressionNode> Ch,
            x86DataPosition TmpReg,
            Operator Instruction)
        {
            var DstType = Ch[0].Type;

            if (DstType is FloatType)
            {
                var Dst = GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);
                var Src = GetNodePos_Float(Ch[1]);

                return GetCmpCode(null, Src, TmpReg,
                    Instruction, DstType, Ch[1].Type);
            }
            else
            {
                var Dst = GetNodePos(Ch[0]);
                var Src = GetNodePos(Ch[1]);

                return GetCmpCode(Dst, Src,
                    TmpReg, Instruction,
                    DstType, Ch[1].Type);
            }
        }


        /// <summary>
        /// Writes a compare code
        /// </summary>
        /// <param name="Node">Node to generate code of</param>
        /// <param name="Then">Address to jump when result is true</param>
        /// <param name="Else">Address to jump when result is false</param>
        /// <param name="PrewOp">Operator whose result determines what we should do</param>
        /// <param name="Last">If is true do jump with corresponding operator, else negotiate operator</param>
        public override void CalcCondAsmCode(ExpressionNode Node,
            int Then, int Else,
            Operator PrewOp,
            bool Last,
            bool LinkedNodesCalced = false)
        {
            //Enumerating tree in pre-order

            if (!LinkedNodesCalced)
                CalcLinkedNodes(Node);

            // A node that is not a boolean-returning operator, such as a bool variable or a call,
            // is wrapped as an equality compare with the type's true constant. The rest of the
            // method then handles a single relational node.
            var OpNode = Node as OpExpressionNode;
            if (OpNode == null ||
                !Operators.IsBoolRetOp(OpNode.Operator))
            {
                var TrueNode = new ConstExpressionNode(
                    Node.Type, true, null);

                var Ch1 = new List<ExpressionNode> { Node, TrueNode };

                OpNode = new OpExpressionNode(Operator.Equal, Ch1, null);
            }

            var Op = OpNode.Operator;
            var Ch = OpNode.Children;

            var ThenLbl = Then;
            var ElseLbl = Else;
            var data = (Node.ArchData as x86NodeData);

            // For a single compare, PrewOp and Last pick the jump target. Under And, or at the
            // top, Last jumps to Then when true and otherwise jumps to Else when false. Under Or
            // it is the other way round: Last jumps to Else when false, and otherwise the code
            // jumps to Then when true. When the jump is not taken, control falls through.
            if (!Operators.IsLogicalOp(Op))
            {
                int Dst = -1;
                Operator trueOp;
                if (PrewOp == Operator.And ||
                    PrewOp == Operator.Nothing)
                {
                    if (Last)
                    {
                        Dst = ThenLbl;
                        trueOp = Op;
                    }
                    else
                    {
                        Dst = ElseLbl;
                        trueOp = Operators.NegateOp(Op);
                    }
                }
                else
                if (PrewOp == Operator.Or)
                {
                    if (Last)
                    {
                        Dst = ElseLbl;
                        trueOp = Operators.NegateOp(Op);
                    }
                    else
                    {
                        Dst = ThenLbl;
                        trueOp = Op;
                    }
                }
                else
                {
                    // Only And, Or and Nothing may reach a compare as PrewOp, because the logical
                    // branch below passes its own operator and the top calls pass Nothing.
                    throw new Exception("ERROR");
                }

                //Assembly condition code & true instruction
                string cond = null;

                var OperandsType = Ch[0].Type;
                // tmp labels the point just after the final jump. The multi-part compare jumps
                // there when a higher part already shows that Dst is not to be taken, and for a
                // single compare it is placed right after the jump, with nothing jumping to it.
                var tmp = State.NextLabelIndex;
                var TmpReg = data.Scope.TmpReg;

                //If do not have instruction to compare something like
                //QWord\DWord that can be stored only in 2 registers
                //split data to 2 parts, compare them
                //with standard instructions
                if (OperandsType.Size > Arch.RegSize &&
                    OperandsType is NonFltNumType)
                {
                    // Both operands are split into register-sized parts with the lowest part first
                    // and compared from the highest part down. For example, with 4-byte registers
                    // an 8-byte signed a < b first compares the high dwords signed. It jumps to
                    // Dst if a's is less and to tmp if it is greater, and only equal high parts
                    // reach the compare of the low dwords.
                    var Dst1 = GetSplPositions(GetNodePos(Ch[0], GetNodePosMode.Default),
                        Arch.RegSize);
                    var Src1 = GetSplPositions(GetNodePos(Ch[1], GetNodePosMode.Default),
                        Arch.RegSize);
                    var count = Dst1.Length;
                    if (count != Src1.Length)
                        throw new Exception("ERROR");

                    for (int y = 0; y < count - 1; y++)
                    {
                        cond = GetCmpCode(
                             Dst1[count - 1 - y], Src1[count - 1 - y], TmpReg, trueOp,
                             OperandsType, Ch[1].Type);

                        // For (in)equality each higher part jumps straight away on inequality, to
                        // Dst for != and past the final compare for ==. Only the last part's
                        // compare is left for the final jump.
                        if (trueOp == Operator.Equal ||
                            trueOp == Operator.Nonequal)
                        {
                            Append(new x86ConditionalJump(trueOp == Operator.Equal ? tmp : Dst, "ne"));
                        }
                        else
                        {
                            // Only the highest part carries the sign, so it alone is compared
                            // signed; lower parts are compared as unsigned magnitudes, since their
                            // top bit is an ordinary value bit.
                            var PartSigned = y == 0 &&
                                    OperandsType is SignedType;
                            var truejump = x86Architecture.OpInstruction(Operator.Greater,
                                       PartSigned);
                            var falsejump = x86Architecture.OpInstruction(Operator.Less,
                                PartSigned);

                            // For < and <=, a higher part that is greater decides false and jumps
                            // past the final compare, and one that is less decides true and jumps
                            // to Dst. For > and >= the two targets swap. Equal parts fall through
                            // to the next lower part.
                            if (trueOp == Operator.Less ||
                                trueOp == Operator.LessEqual)
                            {
                                Append(new x86ConditionalJump(tmp,
                                    truejump));
                                Append(new x86ConditionalJump(Dst, falsejump));
                            }
                            else
                            if (trueOp == Operator.Greater ||
                                trueOp == Operator.GreaterEqual)
                            {
                                Append(new x86ConditionalJump(Dst, truejump));
                                Append(new x86ConditionalJump(tmp, falsejump));
                            }
                            else
                                throw new Exception("ERROR");
                        }
                    }
                    // The lowest part decides the rest. It is compared unsigned, and its suffix,
                    // taken from trueOp with signed set to false, keeps trueOp's strictness for
                    // the final jump below.
                    GetCmpCode(
                            Dst1[0], Src1[0], TmpReg, trueOp,
                            OperandsType, Ch[1].Type);
                    cond = x86Architecture.OpInstruction(trueOp, false);
                }
                else
                    cond = GetCmpCode(Ch, TmpReg,
                        trueOp);

                // The one jump of a single compare, or the last jump of a multi-part one; when it
                // is not taken, control reaches tmp, which is placed right after it.
                Append(new x86ConditionalJump(Dst, cond));

                Label(tmp, true);
            }
            else
            {
                // For And or Or, each child is compiled in turn with this operator as PrewOp.
                // Under And the left child goes on to SecLabel when true and to Else when false;
                // under Or it goes to Then when true and on to SecLabel otherwise. SecLabel sits
                // between the two children, so the left child's fall-through reaches the right
                // one.
                var OpNode1 = Ch[0] as OpExpressionNode;
                var OpNode2 = Ch[1] as OpExpressionNode;

                var SecLabel = State.NextLabelIndex;

                // A child must be handled as a standalone condition when it is a different logical
                // operator than this one. The right child must jump the way this node does, so it
                // takes Last as it is, or inverted when it is the other logical operator.
                var Need1Open = OpNode1 != null &&
                          OpNode1.Operator != Op &&
                          Operators.IsLogicalOp(OpNode1.Operator);
                // For example, under a top-level And called with Last false, a compare or another
                // And as right child keeps Last false, while an Or as right child gets true.
                var Need2Open = Last != (OpNode2 != null &&
                    OpNode2.Operator != Op &&
                          Operators.IsLogicalOp(OpNode2.Operator));

                //& and , return because paths in them
                //    can compile separately

                if (Op == Operator.And)
                {
                    CalcCondAsmCode(Ch[0],
                        SecLabel,
                        Else,
                        Op,
                        Need1Open,
                        false);
                    Label(SecLabel, true);

                    CalcCondAsmCode(Ch[1],
                        Then,
                        Else,
                        Op,
                        Need2Open,
                        false);
                }
                else
                if (Op == Operator.Or)
                {
                    CalcCondAsmCode(Ch[0],
                        Then,
                        SecLabel,
                        Op,
                        Need1Open,
                        false);
                    Label(SecLabel, true);

                    CalcCondAsmCode(Ch[1],
                        Then,
                        Else,
                        Op,
                        Need2Open,
                        false);
                }
                else
                    throw new Exception("Not implemented operator");
            }
        }


        /// <summary>
        /// Returns where a node's value is, emitting in Default mode the code that computes it
        /// first. StrOnly returns the place a call, assignment, cast or other operator gets without
        /// computing that node, and RetNull returns null for such nodes. Linking nodes, constants
        /// and identifiers need no code at all. Calls, indexing, assignments, member access and
        /// in-place integer casts are handled here, and every other node goes through GetExprCode
        /// and its allocated output.
        /// </summary>
        public x86DataPosition GetNodePos(ExpressionNode Node,
            GetNodePosMode Mode = GetNodePosMode.Default)
        {
            var size = Node.Type.Size;

            var OpNode = Node as OpExpressionNode;
            var data = (Node.ArchData as x86NodeData);

            // A linking node reads the place its linked node was computed into, which
            // CalcLinkedNodes filled before this node's code.
            if (Node is LinkingNode)
            {
                var lnkn = Node as LinkingNode;
                var lndata = (lnkn.LinkedNode.ArchData as
                    x86LinkedNodeData);

                return lndata.Position;
            }

            if (OpNode != null)
            {
                var Op = OpNode.Operator;
                var Ch = OpNode.Children;

                // A call's code, with its linked values, is emitted only in Default mode; in every
                // mode but RetNull its result is then read from the node's allocated output.
                if (Op == Operator.Call)
                {
                    if (Mode == GetNodePosMode.Default)
                    {
                        CalcLinkedNodes(OpNode);

                        GetCallExprCode(OpNode);
                    }
                    else
                    if (Mode == GetNodePosMode.RetNull)
                        return null;

                    return Node.GetPosition();
                }
                else
                if (Op == Operator.Index)
                {
                    // An index's code is not made by GetExprCode, so the values it links, as a
                    // macro's arguments, are computed here.
                    if (Mode == GetNodePosMode.Default)
                        CalcLinkedNodes(Node);
                    var PtrAddr = GetNodePos(Ch[0]);
                    var Offset = GetNodePos(Ch[1]);
                    // MulBy on the index child's data is the element scale passed on to the
                    // address, where GetIndexNodePos multiplies a constant index by it or writes
                    // it next to a register index.
                    var MulBy = (Ch[1].ArchData as x86NodeData).MulBy;

                    return GetIndexNodePos(PtrAddr, Offset, data.Scope.IndexReg,
                        Mode, size, MulBy);
                }
                else
                if (Op == Operator.Assignment)
                {
                    if (Mode == GetNodePosMode.Default)
                        GetExprCode(Node);
                    else
                    if (Mode == GetNodePosMode.RetNull)
                        return null;

                    // An assignment leaves its value in the target, so the place is the left
                    // identifier's variable place; the left child is read as an identifier node.
                    var Left = OpNode.Children[0] as IdExpressionNode;
                    return Left.Id.ArchData as x86DataPosition;
                }
                else
                if (Op == Operator.Member)
                {
                    // The temporary register holds an address here, whatever width an earlier
                    // move gave it.
                    var memreg = data.Scope.TmpReg == null ? null : data.Scope.TmpReg.Copy(Arch.RegSize);

                    var Class = GetNodePos(Ch[0], Mode);
                    // A base that has no place without its code, in RetNull mode, gives its
                    // member none either.
                    if (Class == null)
                        return null;

                    // A class value is a reference. When it is in memory it is first loaded into
                    // the temporary register, and the object is then addressed through that
                    // pointer as a memory place of the class's VarSize with offset 0.
                    if (Ch[0].Type is ClassType)
                    {
                        var ctype = Ch[0].Type as ClassType;

                        if (Class is x86MemPosition)
                        {
                            Append("	mov " + memreg + ", " +
                                Class + "\n");
                            Class = memreg;
                        }

                        var vsize = ctype.VarSize;

                        Class = new x86MemPosition(Arch,
                            vsize, Class.ToString(), 0, true, 1);
                    }

                    var ClassData = Class as x86SplitablePosition;

                    if (ClassData == null)
                        throw new Exception("ERROR");

                    var mid = Ch[1] as IdExpressionNode;

                    if (mid == null)
                        throw new Exception("ERROR");

                    // A constructor is located by its own position, whatever the object is; the
                    // object reaches it separately as self in GetCallExprCode.
                    if (mid.Id is ConstructorFunction)
                    {
                        return mid.Id.ArchData as x86DataPosition;
                    }
                    else
                    if (mid.Id is MemberVariable)
                    {
                        var mv = mid.Id as MemberVariable;

                        // A field is the part of the object at its offset with the node's size.
                        // For example, a 4-byte field at offset 8 gives the 4-byte part starting 8
                        // bytes into the object.
                        return ClassData.GetPart(mv.Offset, size);
                    }
                    else
                    if (mid.Id is MemberFunction)
                    {
                        var mf = mid.Id as MemberFunction;

                        // A member function is called through the table whose pointer sits at
                        // FuncPtrPos of the object: the pointer is loaded and the entry is read at
                        // the function's offset.
                        var VPtr = ClassData.GetPart((mf.Container as StructuredTypeScope).Type.FuncPtrPos, size);

                        Append("	mov " + memreg + ", " +
                            VPtr + "\n");

                        // The result is the table entry itself: a register-sized memory place at
                        // the function's offset from the table pointer now held in the temporary
                        // register, which the call instruction then reads.
                        return new x86MemPosition(Arch, Arch.RegSize,
                            memreg.ToString(), mf.Offset, true, 1);
                    }
                    else
                        throw new Exception("ERROR");
                }
            }
            else
            {
                // A constant becomes an immediate position with the node's own size, carrying the
                // constant's value as it is.
                if (Node is ConstExpressionNode)
                {
                    var ConstNode = Node as ConstExpressionNode;
                    return new x86ConstPosition(Arch, size, ConstNode.Value, 0);
                }
                else
                if (Node is IdExpressionNode)
                {
                    var Id = Node as IdExpressionNode;
                    return Id.Id.ArchData as x86DataPosition;
                }
                else
                if (Node is CastExpressionNode && Node.Type is
                    NonFltNumType &&
                    data.Index == -1)
                {
                    // An integer cast with no slot of its own (Index -1) is done here: the child's
                    // value is moved into the cast node's position, with sign or zero extension
                    // taken from the child's type. Wider values than 8 bytes are not handled by
                    // this path.
                    var castnode = Node as CastExpressionNode;

                    var valnode = castnode.Child;
                    var valpos = GetNodePos(valnode, Mode);

                    if (valpos == null)
                        return null;

                    if (valpos.Size <= 8)
                    {
                        var pos = Node.GetPosition();

                        if (Mode == GetNodePosMode.Default)
                        {
                            MoveData(pos, valpos, data.Scope,
                                valnode.Type is SignedType);
                        }
                        else
                        if (Mode == GetNodePosMode.RetNull)
                            return null;

                        return pos;
                    }
                    else
                        throw new NotImplementedException();
                }
            }

            // Other nodes have their code emitted by GetExprCode, and their value is read from the
            // output that the position calculation assigned to them.
            if (Mode == GetNodePosMode.Default)
                GetExprCode(Node);
            else
            if (Mode == GetNodePosMode.RetNull)
                return null;

            return Node.GetPosition();
        }

        /// <summary>
        /// Builds the memory place of element Offset of the data at PtrAddr, scaled by MulBy;
        /// pointer and offset must be the same size. A constant offset is folded into the
        /// displacement, so index 3 with MulBy 4 gives displacement 12. A register offset is
        /// written into the address text, and a pointer or index in memory yields an
        /// x86IndexPosition that goes through IndexReg.
        /// </summary>
        x86DataPosition GetIndexNodePos(x86DataPosition PtrAddr,
            x86DataPosition Offset,
            x86DataPosition IndexReg,
            GetNodePosMode Mode,
            int Size,
            int MulBy = 1)
        {
            if (PtrAddr.Size != Offset.Size)
                throw new Exception("ERROR");
            x86IndexPosition retpos = null;

            // A pointer or an index in memory is read into IndexReg when the position is printed.
            if (PtrAddr is x86MemPosition || Offset is x86MemPosition)
            {
                if (Mode == GetNodePosMode.RetNull)
                    return null;

                if (IndexReg == null)
                    throw new Exception("ERROR");

                retpos = new x86IndexPosition(
                    this,
                    Size,
                    0,
                    null,
                    PtrAddr,
                    IndexReg);
            }

            //x86MemPosition for indexing mode and
            //x86DataPosition for reading mode

            if (Offset is x86ConstPosition)
            {
                var coffs = Offset as x86ConstPosition;
                // The constant index is read as unsigned and scaled here, so the address needs no
                // index term at all.
                var ioffs = (int)coffs.Unsigned * MulBy;

                if (retpos != null)
                {
                    retpos.Offset = ioffs;
                    return retpos;
                }
                else
                    return new x86MemPosition(Arch, Size,
                        PtrAddr.ToString(),
                        ioffs, true, 1);
            }
            else
            {
                if (Offset is x86MemPosition)
                {
                    // retpos is set here, because a memory Offset has already taken the branch
                    // above that creates it; the index is kept as a position of its own with its
                    // scale.
                    retpos.Index = Offset;
                    retpos.MulBy = MulBy;
                    return retpos;
                }

                // For example, an index in ecx with MulBy 4 reads 'ecx * 4', and with the pointer
                // in ebx the address becomes 'ebx + ecx * 4'.
                var str = MulBy == 1 ? Offset.ToString() : Offset + " * " + MulBy;

                if (retpos != null)
                {
                    retpos.str_Offset = str;

                    return retpos;
                }
                else
                    return new x86MemPosition(Arch, Size,
                        PtrAddr + " + " + str,
                    0, true, 1);
            }
        }

        /// <summary>
        /// Emits a call. Arguments are pushed from last to first, then self and the hidden return
        /// pointer are passed as the convention needs, the callee is called and, for CDecl, the
        /// pushed bytes are removed. ValueTypeRet is where a value-type result is written, and Self
        /// and RefSelf give a method's object, which is found from a member-access callee when not
        /// passed. FuncCallPushed counts the bytes pushed so far, and it is set back to its entry
        /// value at the end.
        /// </summary>
        void GetCallExprCode(OpExpressionNode OpNode,
            x86DataPosition ValueTypeRet = null,
            x86DataPosition Self = null,
            bool RefSelf = false)
        {
            var data = (OpNode.ArchData as x86NodeData);
            var fscope = Container.FuncScope as x86FuncScopeNode;

            var fcdata = fscope.ArchData as x86FuncContainerData;

            var Ch = OpNode.Children;
            var Left = Ch[0];
            var LeftType = Left.Type as FunctionType;

            var RetType = LeftType.RetType;
            var RetSize = RetType.Size;

            // The count at entry is kept so that the bytes pushed by this call alone are known,
            // both for the CDecl cleanup and for restoring the count afterwards.
            var FCPushOld = fcdata.FuncCallPushed;

            // retpos names register 0, the accumulator, at full register width and is the scratch
            // register into which an address is put before being pushed.
            var retpos = new x86RegPosition(Arch, Arch.RegSize, 0, false);

            int nextarg = 0;

            if (Self == null)
            {
                var binOp = Ch[0] as OpExpressionNode;
                if (binOp != null &&
                    binOp.Operator == Operator.Member)
                {
                    var frstop = binOp.Children[0];

                    // The object of a member-access callee is only located, as it is pushed or
                    // addressed later on, after the arguments.
                    Self = GetNodePos(frstop, GetNodePosMode.StrOnly);

                    // A value-type object is passed by its address rather than by its bytes.
                    if (frstop.Type is ValueType)
                        RefSelf = true;
                }
            }

            // For AsCall, the parameters chosen by the architecture after the hidden return pointer
            // and self are passed in registers, so they are dropped from the push list.
            var regParams = LeftType.Conv != CallConv.AsCall ? new List<int>() : Arch.EnumFirstAsCallParams(
                LeftType.Params.GetTypes(), (RetType is ValueType ? 1 : 0) + (Self != null ? 1 : 0)).ToList();
            // Children hold the callee at index 0, so argument i is child i + 1. regParams holds
            // parameter indexes, hence the test on i - 1; the callee, whose i - 1 is -1, is kept.
            List<ExpressionNode> ChCleared = Ch.Where((item, i) => !regParams.Contains(i - 1)).ToList();

            int trail = 0;
            Ch = ChCleared;

            // Arguments are pushed from the last one to child 1, so the first argument ends up
            // nearest the top of the stack.
            for (int x = Ch.Count - 1; x >= 1; x--)
            {
                if (trail == 0)
                {
                    // Adjacent float arguments that are not simple positions, or narrower than the
                    // 8-byte pushes of 64-bit code, are computed or loaded on the x87 stack; the
                    // stack space for the whole run, a register-sized slot each, is reserved once
                    // with sub esp and filled with fstp at decreasing offsets.
                    for (int y = x; y >= 1; y--)
                    {
                        var addtrail = false;

                        if (Ch[y].Type is FloatType)
                        {
                            var pos2 = GetNodePos_Float(Ch[y], GetNodePosMode.StrOnly);

                            if (pos2 == null || Ch[y].Type.Size < Arch.RegSize)
                                addtrail = true;
                        }

                        if (!addtrail)
                            break;

                        trail += Helper.AdjustVarPos(Ch[y].Type.Size, Arch.RegSize);
                    }

                    if (trail > 0)
                    {
                        Append("	sub " + Arch.StackReg + ", " + trail + "\n");
                        fcdata.FuncCallPushed += trail;
                    }
                }

                var type = Ch[x].Type;

                var IchOp = Ch[x] as OpExpressionNode;
                // An address-of argument is pushed as an address, through lea into retpos or as
                // the pointer itself. GetAddrOf counts those pushed bytes.
                if (IchOp != null &&
                    IchOp.Operator == Operator.Address)
                {
                    GetAddrOf(retpos,
                        GetNodePos(IchOp.Children[0]), true);
                    continue;
                }

                x86DataPosition itmp = null;

                if (type is FloatType)
                {
                    itmp = GetNodePos_Float(Ch[x]);

                    // A float narrower than a register slot is loaded onto the x87 stack, since
                    // push writes whole registers only, and it is then stored into the reserved
                    // block below.
                    if (itmp != null && type.Size < Arch.RegSize)
                    {
                        FltLoad(itmp, data.Scope, false);
                        itmp = null;
                    }

                    if (itmp == null)
                    {
                        // trail counts the bytes still free in the reserved block; a value is
                        // stored at [esp + trail] after trail is reduced by the value's slot.
                        trail -= Helper.AdjustVarPos(type.Size, Arch.RegSize);

                        // The store is sized by the argument's own type, not by its slot, so a
                        // narrow float fills only the low bytes of its slot.
                        var tsize = x86Architecture.GetTypeString(type.Size);

                        // For example, two doubles in a row with 8-byte slots reserve 16 bytes.
                        // The first one handled, the later argument, is stored at [esp + 8] and
                        // the next one at [esp], so the earlier argument sits nearer the top.
                        if (trail == 0)
                            Append("	fstp " + tsize + "[" + Arch.StackReg + "]\n");
                        else
                            Append("	fstp " + tsize +
                                "[" + Arch.StackReg + " + " + trail + "]\n");

                        continue;
                    }
                }

                // Anything not handled above is located or computed and pushed whole; PushData
                // splits it into register-sized parts.
                if (itmp == null)
                    itmp = GetNodePos(Ch[x]);

                PushData(itmp);
            }

            // The hidden return pointer, self and the register parameters are set after the stack
            // pushes, so their stack offsets count the pushed bytes.
            if (LeftType.Conv == CallConv.AsCall)
            {
                // A value-type result is returned through a hidden pointer, which takes the first
                // argument place; the caller must then supply ValueTypeRet, and other result types
                // must not.
                if (RetType is ValueType)
                {
                    if (ValueTypeRet == null)
                        throw new Exception("ERROR");

                    GetAddrOf(Arch.GetArgP(
                        ref nextarg, Arch.RegSize),
                        ValueTypeRet);
                    ValueTypeRet = null;
                }
                else
                    if (ValueTypeRet != null)
                    throw new Exception("ERROR");

                if (Self != null)
                {
                    // A by-value self takes an argument place of its own size, while a
                    // by-reference self takes a register-sized place holding its address.
                    var posmem = Arch.GetArgP(ref nextarg,
                        RefSelf ? Arch.RegSize : Self.Size);

                    if (!RefSelf)
                        MoveData(posmem, Self, data.Scope);
                    else
                        GetAddrOf(posmem, Self);

                    Self = null;
                }

                //Bytes for fastcall
                foreach (int i in regParams)
                {
                    // Each register parameter is read from its child at i + 1 and moved into the
                    // next argument place, extended according to the parameter's signedness.
                    var param = LeftType.Params[i];
                    var item = OpNode.Children[i + 1];

                    var pos = GetNodePos(item);
                    var posmem = Arch.GetArgP(ref nextarg,
                        param.Type.Size);

                    MoveData(posmem, pos, data.Scope,
                        param.Type is SignedType);
                }
            }

            // For the other conventions, self and then the hidden return pointer are pushed after
            // the arguments, so the return pointer is on top of the stack and self just below it.
            if (LeftType.Conv != CallConv.AsCall)
            {
                if (Self != null)
                {
                    if (!RefSelf)
                        PushData(Self);
                    else
                        GetAddrOf(retpos, Self, true);
                }

                if (RetType is ValueType)
                {
                    if (ValueTypeRet == null)
                        throw new Exception("ERROR");

                    GetAddrOf(retpos, ValueTypeRet, true);
                }
                else
                    if (ValueTypeRet != null)
                    throw new Exception("ERROR");
            }

            // The callee's position is taken last, so any code computing it runs after every
            // argument is already in place.
            var LeftPos = GetNodePos(Ch[0]);

            Append("	call " + LeftPos + "\n");

            // Only CDecl leaves removal of the arguments to the caller. The count covers
            // everything this call pushed, including the reserved float block and any pushed
            // addresses.
            if (LeftType.Conv == CallConv.CDecl)
            {
                var sizeargs = fcdata.FuncCallPushed - FCPushOld;
                if (sizeargs > 0)
                    Append("	add " + Arch.StackReg + ", " + sizeargs + "\n");
            }

            // The count is set back to its entry value, whether or not the bytes were removed
            // above.
            fcdata.FuncCallPushed = FCPushOld;
        }

        /// <summary>
        /// Pushes a value part by part, highest part first, so the lowest part ends at the lowest
        /// address as it lies in memory. Each push adds one register size to FuncCallPushed; for
        /// example, an 8-byte value with 4-byte registers takes two pushes and adds 8.
        /// </summary>
        void PushData(x86DataPosition Pos)
        {
            var FScopeNode = Container.FuncScope as x86FuncScopeNode;
            var FCData = FScopeNode.ArchData as x86FuncContainerData;

            var splpos = GetSplPositions(Pos, Arch.RegSize);

            for (int x = splpos.Length - 1; x >= 0; x--)
            {
                Append("	push " + splpos[x] + "\n");
                FCData.FuncCallPushed += Arch.RegSize;
            }
        }

        /// <summary>
        /// A pushed address counts in the pushed bytes, as PushData counts, after the text that
        /// reads the stack before the push.
        /// </summary>
        void GetAddrOf(x86DataPosition Dst, x86DataPosition Pos,
            bool Push = false)
        {
            // Puts the address of a by-reference memory place into Dst or, with Push, onto the
            // stack; any other position is rejected before anything is emitted.
            var MemPos = Pos as x86MemPosition;
            var FCData = Container.FuncScope.ArchData as x86FuncContainerData;

            if (MemPos == null || !MemPos.Ref)
                throw new Exception("ERROR");

            var IndxPos = Pos as x86IndexPosition;
            // An index place with no offset and no index term is just its pointer, so the pointer
            // is pushed directly without lea.
            if (IndxPos != null)
                if (Push && IndxPos.AllOffset == 0 &&
                    String.IsNullOrEmpty(IndxPos.str_Offset))
                {
                    Append("	push " + IndxPos.Ptr + "\n");
                    FCData.FuncCallPushed += Arch.RegSize;
                    return;
                }

            // Extract gives the place's final memory form, whose name shows whether an index term
            // was added to the address.
            var minlabel = Pos.Extract();

            // With a non-zero offset or an index the address is computed by lea, with the size
            // prefix suppressed for the operand string and restored afterwards.
            if (MemPos.AllOffset != 0 || (minlabel as x86MemPosition).Name.Contains(" + "))
            {
                var szold = minlabel.Size;
                minlabel.Size = 0;

                Append("	lea " + Dst + ", " +
                    minlabel + "\n");
                minlabel.Size = szold;

                if (Push)
                    Append("	push " + Dst + "\n");
                else
                    return;
            }
            else
                if (Push)
                Append("	push " + MemPos.Name + "\n");
            else
            {
                // With no offset, the place's name already denotes its address, so a mov suffices,
                // and it is left out when Dst already is that name.
                var strdst = Dst.ToString();
                if (strdst != MemPos.Name)
                    Append("	mov " + strdst + ", " +
                        MemPos.Name + "\n");
            }

            // Every path that pushes reaches this count except the direct pointer push above,
            // which counts for itself.
            if (Push)
                FCData.FuncCallPushed += Arch.RegSize;
        }

        /// <summary>
        /// Computes each linked value of a node, in list order, into the Position that
        /// x86DataPosCalcer gave it, before the node's own code reads it. Integer values are
        /// extended by their own signedness when moved.
        /// </summary>
        void CalcLinkedNodes(ExpressionNode Node)
        {
            if (Node.LinkedNodes != null)
            {
                var data = Node.ArchData as x86NodeData;

                foreach (var item in Node.LinkedNodes)
                {
                    var itemdata = item.ArchData as x86LinkedNodeData;

                    var srcpos = GetNodePos(item.Node);
                    var dstpos = itemdata.Position;

                    // A float computed on the x87 stack, as a call's result, has no position and
                    // is stored from there.
                    if (srcpos == null && item.Node.Type is FloatType)
                        FltStore(dstpos, data.Scope, false);
                    else
                        MoveData(dstpos, srcpos, data.Scope,
                            item.Node.Type is SignedType);
                }
            }
        }

        /// <summary>
        /// Emits code for an operator or cast node after its linked values; other node kinds need
        /// no code, as GetNodePos reads their place directly.
        /// </summary>
        public override void GetExprCode(ExpressionNode Node)
        {
            CalcLinkedNodes(Node);

            if (Node is OpExpressionNode)
            {
                GetOpExprCode(Node as OpExpressionNode);
                return;
            }
            else
                if (Node is CastExpressionNode)
            {
                GetCastExprCode(Node as CastExpressionNode);
                return;
            }
        }

        /// <summary>
        /// Dispatches a cast by its result type: float results use the x87 stack, bool results must
        /// come from bool values, and every other result is an integer move.
        /// </summary>
        void GetCastExprCode(CastExpressionNode CastNode)
        {
            var ResType = CastNode.Type;
            if (ResType is FloatType)
                GetCastExprCode_Float(CastNode);
            else
                if (ResType is BoolType)
                GetCastExprCode_Bool(CastNode);
            else
                GetCastExprCode_NonFloat(CastNode);
        }

        /// <summary>
        /// A bool cast only accepts a bool source. It is first tried as a compare written straight
        /// into the output through MoveAndOp, and otherwise the source is moved.
        /// </summary>
        void GetCastExprCode_Bool(CastExpressionNode CastNode)
        {
            var dst = CastNode.GetPosition();
            var ch = CastNode.Child;
            var data = CastNode.ArchData as x86NodeData;

            if (ch.Type == CastNode.Type)
            {
                //Just move
                if (!MoveAndOp(dst, ch, false))
                {
                    var src = GetNodePos(ch);

                    MoveData(dst, src, data.Scope);
                }
            }
            else
                throw new Exception("ERROR");
        }

        /// <summary>
        /// A float source is loaded onto the x87 stack and stored into the output as a truncated
        /// integer; with no output the value stays on the stack. An integer source is first offered
        /// to MoveAndOp, which may compute it straight into the output, and otherwise it is moved
        /// with sign or zero extension taken from its type.
        /// </summary>
        void GetCastExprCode_NonFloat(CastExpressionNode CastNode)
        {
            var Ch = CastNode.Child;
            var data = CastNode.ArchData as x86NodeData;

            var dst = CastNode.GetPosition();

            if (Ch.Type is FloatType)
            {
                GetNodePos_Float(Ch,
                    GetNodePosMode.Default, true);

                if (dst != null)
                    FltStore(dst, data.Scope, true);

                return;
            }

            //Try optimize
            if (!MoveAndOp(dst, Ch, false))
            {
                var src = GetNodePos(Ch);

                MoveData(dst, src, data.Scope,
                    Ch.Type is SignedType);
            }
        }


        /// <summary>
        /// Returns true if can move data
        /// </summary>
        bool MoveAndOp(x86DataPosition Dst,
            ExpressionNode Node,
            bool StrOnly = false)
        {
            // Tries to compute Node straight into Dst instead of into its own place followed by a
            // move. Comparisons become a setcc or a condition layout, new objects are zeroed or
            // copied from their initial value, value-type calls write through Dst, and an add,
            // multiply or bitwise operator whose right operand already is Dst is applied in place.
            // Returns false when none of these cases applies.
            var data = Node.ArchData as x86NodeData;

            var BinOp = Node as OpExpressionNode;
            if (BinOp == null) return false;

            var Ch = BinOp.Children;
            var Op = BinOp.Operator;

            if (Operators.IsBoolRetOp(Op))
            {
                CalcLinkedNodes(Node);

                if (Operators.IsRelEqualityOp(Op))
                {
                    var OpType = Ch[0].Type;

                    // Compares wider than a register need the multi-part jumps of CalcCondAsmCode,
                    // so they go through GetExprCondCode_BoolRet instead of setcc.
                    if (OpType is NonFltNumType &&
                        OpType.Size > Arch.RegSize)
                    {
                        GetExprCondCode_BoolRet(Node, Dst);
                    }
                    else
                    {
                        var cond = GetCmpCode(Ch, data.Scope.TmpReg, Op);

                        // setcc writes one byte, so for a wider Dst the low byte is set and the
                        // remaining bits are cleared by masking with 0xFF. For example, a true
                        // compare into a 4-byte Dst leaves exactly 1 there.
                        if (Dst.Size != 1)
                        {
                            var dst8bit = Dst.Copy(1);

                            Append("	set" + cond + " " + dst8bit + "\n");
                            Append("	and " + Dst + ", 0xFF" + "\n");
                        }
                        else
                            Append("	set" + cond + " " + Dst + "\n");
                    }
                }
                else
                    GetExprCondCode_BoolRet(Node, Dst);

                return true;
            }

            // A tuple or a plain value starts zeroed. A structured type is copied from its
            // '_%InitVal' data label and, when the new expression has arguments, its constructor
            // is then called with Dst passed by reference as self.
            if (Op == Operator.New)
            {
                CalcLinkedNodes(Node);

                var ResType = Node.Type;

                if (ResType is TupleType)
                {
                    ZeroMem(Dst, data.Scope);
                    return true;
                }
                else
                    if (ResType is StructuredType)
                {
                    var labelinit = ResType.AsmName + "_%InitVal";

                    var rmem = new x86MemPosition(Arch,
                        ResType.Size, labelinit, 0, true, 1);

                    MoveData(Dst, rmem, data.Scope);

                    if (BinOp.Children.Count > 0)
                    {
                        var refself = true;

                        GetCallExprCode(BinOp, null, Dst, refself);
                    }

                    return true;
                }
                else
                {
                    ZeroMem(Dst, data.Scope);
                    return true;
                }
            }
            else
                if (Op == Operator.Call)
            {
                // Only calls returning a value type are written through Dst here; other calls
                // return false and are handled through their own output.
                var left = Ch[0].Type;
                var funcdata = left as FunctionType;
                var rettype = funcdata.RetType;

                // Other calls compute their linked nodes where their position is asked for.
                if (rettype is ValueType)
                {
                    CalcLinkedNodes(Node);
                    GetCallExprCode(BinOp, Dst);

                    return true;
                }
            }
            else
                if (Op == Operator.Add ||
                    (Op == Operator.Multiply && Node.Type.Size != 1) ||
                    Operators.IsBitwiseOp(Op))
            {
                // A byte product is left in al, not in Dst.
                //If op is + * and bitwise
                //if Dst == first or second child
                //move one child to Dst with '+' op
                //else move first
                //if dst == src move neither
                //else move

                var posch1 = GetNodePos(Ch[0], GetNodePosMode.StrOnly);
                var posch2 = GetNodePos(Ch[1], GetNodePosMode.StrOnly);

                //Dst = ....
                //Store values if Src == Dst

                //need one more register to store if moves
                //    memory to memory
                var FitchTmpLimit = !(Dst is x86MemPosition) ||
                    data.DataCalcPos.HasFlag(x86DataCalcPos.Memory);
                // Dst = a op Dst is applied in place as 'op Dst, a', so no copy is needed. For
                // example, b = a + b becomes add b, a. Only add, multiply and bitwise operators
                // reach this point, all of which allow the operands to be swapped. A memory Dst is
                // accepted only when the node's calculation flags allow memory.
                if (posch2.IsEqual(Dst, true) && FitchTmpLimit)
                {
                    CalcLinkedNodes(Node);

                    if (!StrOnly)
                    {
                        // In normal use both children are computed here, so their code runs before
                        // the combining instruction; StrOnly callers take the places as they are.
                        GetNodePos(Ch[0]);
                        GetNodePos(Ch[1]);
                    }

                    GetOpBaseCode_NonFloat(Op,
                        Dst, posch1,
                        data.Scope.TmpReg,
                        Ch[0].Type is SignedType,
                        BinOp.Reverse);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits a splittable position into parts of Size bytes; any other position is returned
        /// whole as its only part.
        /// </summary>
        x86DataPosition[] GetSplPositions(
            x86DataPosition Pos, int Size)
        {
            if (Pos is x86SplitablePosition)
            {
                var splt = Pos as x86SplitablePosition;
                return splt.Split(Size);
            }
            else
                return new x86DataPosition[] { Pos };
        }

        /// <summary>
        /// Zeroes a place. A place wider than a register whose size is a multiple of 4 goes through
        /// a zeroed SSE register, and the rest through a zeroed general temporary stored part by
        /// part. For example, with 8-byte registers 16 bytes use one SSE store and 8 bytes use one
        /// mov. The scope's temporary must exist, and ChkMem2Mem requests it for new objects.
        /// </summary>
        public void ZeroMem(x86DataPosition Dst, x86ExprScope Scope)
        {
            Dst = Dst.Extract();
            if (Dst.Size > Arch.RegSize && ((Dst.Size % 4) == 0))
            {
                var sseext = Scope.SSETmpReg;

                Append("	pxor " + sseext + ", " + sseext + "\n");

                ZeroMemSSE(Dst, Scope);
            }
            else
            {
                var tmpreg = Scope.TmpReg;
                Append("	xor " + tmpreg + ", " + tmpreg + "\n");

                ZeroMemGeneral(Dst, Scope);
            }
        }

        /// <summary>
        /// A size under 16 that is not a power of two is cut to the power of two below it, for
        /// example 12 to 8. Each part is then stored with a 16-byte move, movq or movd, and a
        /// leftover that fits none of these is zeroed with general stores.
        /// </summary>
        void ZeroMemSSE(x86DataPosition Dst, x86ExprScope Scope)
        {
            var size = Dst.Size;
            if (size < 16)
            {
                var npow = (int)Helper.Pow2((uint)size);
                if (npow != size)
                    size = npow / 2;
            }

            var splpos = GetSplPositions(Dst, size);
            var sseext = Scope.SSETmpReg;

            foreach (var item in splpos)
                if (item.Size == 16)
                {
                    // A 16-byte store uses movdqa only when the place is recorded as 16-byte
                    // aligned, and movdqu otherwise.
                    Append(
                        (AlignedSSE(item) ? "	movdqa " : "	movdqu ") +
                        item + ", " + sseext + "\n");
                }
                else
                    if (item.Size == 8)
                {
                    Append(
                        "	movq " + item +
                        ", " + sseext + "\n");
                }
                else
                        if (item.Size == 4)
                {
                    Append(
                        "	movd " + item +
                        ", " + sseext + "\n");
                }
                else
                    ZeroMemGeneral(item, Scope);
        }

        /// <summary>
        /// Stores the temporary register into each register-sized part; ZeroMem zeroes that
        /// register with xor before calling this.
        /// </summary>
        void ZeroMemGeneral(x86DataPosition Dst, x86ExprScope Scope)
        {
            var regs = GetSplPositions(Dst,
                   Arch.RegSize);
            var tmpreg = Scope.TmpReg;

            foreach (var item in regs)
                Append("	mov " +
                item + ", " + tmpreg + "\n");
        }

        /// <summary>
        /// Copies Src into Dst. It uses SSE moves between same-size memory or SSE places wider than
        /// a register, a part-by-part copy for other wide destinations and a single instruction
        /// otherwise. A Cond turns the single move into a cmov and is rejected on the wider paths.
        /// Nothing is emitted when both are already the same place and Dst is no wider than Src.
        /// </summary>
        public void MoveData(x86DataPosition Dst,
            x86DataPosition Src,
            x86ExprScope Scope,
            bool SrcSigned = false,
            string Cond = null)
        {
            Dst = Dst.Extract();
            Src = Src.Extract();
            // A destination of one part takes the low part of a value held in several.
            if (Src is x86MultiPosition && Dst.Size <= Arch.RegSize)
                Src = (Src as x86MultiPosition).Positions[0];
            // Equality here ignores size, so a narrower Dst at Src's place needs no move, while a
            // wider one still needs extension and is passed on with SrcDstEqu set.
            var SrcDstEqu = Src.IsEqual(Dst, false);

            //if src size is bigger copy just size of dst
            //if equlas do not move

            if (Dst.Size > Src.Size ||
                (!SrcDstEqu))
            {
                if (CanUseSSEMove(Dst, Src))
                {
                    if (Cond != null)
                        throw new Exception("ERROR");
                    MoveDataSSE(Dst, Src, Scope);
                }
                else
                    if (Dst.Size > Arch.RegSize)
                {
                    if (Cond != null)
                        throw new Exception("ERROR");
                    MoveDataMultiParts(Dst, Src,
                        Scope, SrcSigned);
                }
                else
                    MoveDataSinglePart(Dst, Src, Scope,
                        SrcSigned, SrcDstEqu, Cond);
            }
        }

        /// <summary>
        /// SSE moves are used only between memory and SSE registers of equal size wider than a
        /// general register. For example, with 8-byte registers a 16-byte struct copy qualifies and
        /// an 8-byte one does not.
        /// </summary>
        bool CanUseSSEMove(x86DataPosition Dst,
            x86DataPosition Src)
        {
            if (!(Dst is x86MemPosition) &&
                    !(Dst is x86SSERegPosition))
                return false;
            if (!(Src is x86MemPosition) &&
                    !(Src is x86SSERegPosition))
                return false;
            if (Dst.Size <= Arch.RegSize ||
                Dst.Size != Src.Size)
                return false;

            return true;
        }

        /// <summary>
        /// Only a memory place recorded with 16-byte alignment counts as aligned; a register or any
        /// other position gives false.
        /// </summary>
        bool AlignedSSE(x86DataPosition D)
        {
            var memd = D as x86MemPosition;
            return memd != null && memd.Align == 16;
        }

        bool AlignedSSE(x86DataPosition D, x86DataPosition S)
        {
            return AlignedSSE(D) && AlignedSSE(S);
        }

        void MoveDataSSE(x86DataPosition Dst,
            x86DataPosition Src, x86ExprScope Scope)
        {
            var size = Dst.Size;
            // Same split rule as ZeroMemSSE, but a copy over 16 bytes moves in 16-byte parts. For
            // example, a 12-byte copy moves in 8-byte parts; a leftover part that is a multiple of
            // 4 recurses, and any other size falls back to a single-part mov.
            if (size > 16)
                size = 16;
            else if (size < 16)
            {
                var npow = (int)Helper.Pow2((uint)size);
                if (npow != size)
                    size = npow / 2;
            }

            var splpos = GetSplPositions(Dst, size);
            var sspl = GetSplPositions(Src, size);

            for (int x = 0; x < splpos.Length; x++)
            {
                var dstpart = splpos[x];
                var srcpart = sspl[x];

                // Each part is moved through the scope's SSE temporary when both sides are in
                // memory, since these moves have no memory-to-memory form.
                if (dstpart.Size == 16)
                {
                    StdMem2MemOp((AlignedSSE(dstpart, srcpart) ?
                        "	movdqa " : "	movdqu "),
                        dstpart, srcpart, Scope.SSETmpReg);
                }
                else
                    if (dstpart.Size == 8)
                {
                    StdMem2MemOp("	movq ",
                        dstpart, srcpart, Scope.SSETmpReg);
                }
                else
                        if (dstpart.Size == 4)
                {
                    StdMem2MemOp("	movd ",
                        dstpart, srcpart, Scope.SSETmpReg);
                }
                else
                            if (dstpart.Size % 4 == 0)
                    MoveDataSSE(dstpart, srcpart, Scope);
                else
                    MoveDataSinglePart(dstpart, srcpart, Scope);
            }
        }

        /// <summary>
        /// Moves one part of at most a register. With Cond it is a cmov of equal sizes. A zero
        /// constant into a register becomes xor. A wider Dst takes movsx, movsxd or movzx from a
        /// non-constant Src, and a same-size or narrowing move is a mov. DstSrcEqu tells that both
        /// share a place, in which case zero extension is done with and.
        /// </summary>
        void MoveDataSinglePart(x86DataPosition Dst,
            x86DataPosition Src,
            x86ExprScope Scope,
            bool SrcSigned = false,
            bool DstSrcEqu = false,
            string Cond = null)
        {
            var ssize = Src.Size;
            var dsize = Dst.Size;

            if (Cond != null)
            {
                if (dsize != ssize)
                    throw new Exception("ERROR");
                StdMem2MemOp("	cmov" + Cond + " ", Dst, Src, Scope.TmpReg);
                return;
            }

            var uco = Src as x86ConstPosition;
            // xor is shorter than a mov of zero but changes the flags, which is why the cmov
            // layout writes its zero with mov and not through this path.
            if (uco != null && uco.Unsigned == 0 &&
                !(Dst is x86MemPosition))
            {
                Append("	xor " + Dst + ", " + Dst + "\n");
                return;
            }

            string str;
            // A constant is never extended with movsx or movzx; it is resized by the mov below.
            if (dsize > ssize &&
                !(uco != null))
            {
                // movsx and movzx write a register only, so a widening into memory is done in the
                // temporary register, which is then stored.
                if (Dst is x86MemPosition)
                {
                    var Reg = Scope.TmpReg.Copy(dsize);
                    MoveDataSinglePart(Reg, Src, Scope, SrcSigned);
                    Append("	mov " + Dst + ", " + Reg + "\n");
                    return;
                }

                // 64-bit code has no movzx from 32 bits and no high byte beside a 64-bit register:
                // the 32-bit register is written, which clears the upper half, and a signed value
                // is then extended with movsxd.
                var hreg = Src as x86RegPosition;
                // For example, an unsigned 4-byte value into an 8-byte register is a 32-bit mov
                // into the register's 32-bit form, and a signed one adds movsxd of that form onto
                // the whole register.
                if (dsize == 8 && ((ssize == 4 && !SrcSigned) || (hreg != null && hreg.HighBytes)))
                {
                    MoveDataSinglePart(Dst.Copy(4), Src, Scope, SrcSigned);
                    if (SrcSigned)
                        Append("	movsxd " + Dst + ", " + Dst.Copy(4) + "\n");
                    return;
                }

                // movsxd extends a signed 4-byte source; movsx covers 1- and 2-byte sources, and
                // movzx every unsigned one.
                if (SrcSigned)
                    str = ssize == 4 ? "	movsxd " : "	movsx ";
                else
                    str = "	movzx ";
            }
            else
            {
                // A same-size or narrowing move is a plain mov with Src read at Dst's width, for
                // example the low byte of a 4-byte register for a 1-byte Dst.
                str = "	mov ";
                // A register that has no byte form, as esi in 32-bit code, is stored from a low
                // byte register that the destination does not use, exchanged with it around the
                // store; a move of the whole register would write the high byte beside the
                // destination. The whole registers are exchanged, as a 32-bit exchange clears the
                // upper halves in 64-bit code.
                var sreg = Src as x86RegPosition;
                var dreg = Dst as x86RegPosition;
                if (sreg != null && (Dst is x86MemPosition || dreg != null) && !Arch.RegExists(sreg.Index, dsize))
                {
                    var swap = ByteSwapReg(Arch.RegSize, Dst);
                    var whole = Src.Copy(Arch.RegSize);
                    Append("	xchg " + swap + ", " + whole + "\n");
                    Append("	mov " + Dst + ", " + swap.Copy(dsize) + "\n");
                    Append("	xchg " + swap + ", " + whole + "\n");
                    return;
                }
                else
                    Src = Src.Copy(dsize);
            }

            Dst.Size = dsize;

            if (str == "	movzx ")
            {
                //Use 'and' if src and dst in the same place
                if (DstSrcEqu)
                {
                    // Zero-extending in place keeps only the low ssize bytes, using the mask for
                    // that size from Helper.Str_SizeMask instead of a movzx onto itself.
                    Append("	and " + Dst + ", 0x" +
                        Helper.Str_SizeMask[ssize] + "\n");
                    return;
                }
            }

            StdMem2MemOp(str, Dst, Src, Scope.TmpReg);
        }

        /// <summary>
        /// Copies a value wider than a register part by part. Dst parts beyond Src's parts are set
        /// to zero for an unsigned source. For a signed one the last source part is sign-extended
        /// through the accumulator, and cdq spreads its sign into register 2, which fills the rest.
        /// For example, with 4-byte registers a signed 4-byte value into 8 bytes takes its low part
        /// from eax after cdq and its high part from edx.
        /// </summary>
        void MoveDataMultiParts(x86DataPosition Dst, x86DataPosition Src,
            x86ExprScope Scope, bool SrcSigned = false)
        {
            string str2;
            if (SrcSigned)
                str2 = "	movsx ";
            else
                str2 = "	movzx ";

            var maxs = Arch.RegSize;
            var neweax = new x86RegPosition(Arch, Arch.RegSize, 0, false);

            //S1 - S*
            var splpos = GetSplPositions(Dst,
                Arch.RegSize);
            var sspl = GetSplPositions(Src,
                Arch.RegSize);

            for (int x = 0; x < splpos.Length; x++)
            {
                //How src part corresponds to dst part?
                //count scheme and one example

                var dstpart = splpos[x];

                // Parts past the end of the source are fill: zero for unsigned values, the sign
                // copy left in register 2 by the cdq below for signed ones. A part that already is
                // register 2 is left as it is.
                if (x >= sspl.Length)
                {
                    if (!SrcSigned)
                        Append("	mov " + dstpart + ", 0\n");
                    else
                    {
                        if (!x86Architecture.IsRegPos(dstpart, 2))
                            Append("	mov " + dstpart + ", " +
                                x86Architecture.RegStr(
                            2, dstpart.Size, false) + "\n");
                    }
                }
                else
                {
                    var srcpart = sspl[x];

                    //Src is signed and src splitted in 2 parts
                    //Dst in 3 parts 
                    //Last dst part contains sign bits
                    if (SrcSigned &&
                        x == sspl.Length - 1 &&
                        splpos.Length > sspl.Length)
                    {
                        if (srcpart.Size < maxs)
                            Append(str2 + neweax +
                                ", " + srcpart + "\n");
                        else
                        if (!neweax.IsEqual(srcpart, true))
                            Append("	mov " +
                                neweax + ", " + srcpart + "\n");

                        // The accumulator is overwritten here and register 2 receives the sign, so
                        // both are taken by this copy.
                        Append("	cdq\n");

                        srcpart = new x86RegPosition(Arch, maxs, 0, false);
                    }

                    //Do if different data sizes or dst or src in memory
                    //If data parts have the same size or 
                    //    one of the datas has memory pos type
                    //    -> we don't need the temp register
                    var uco = srcpart as x86ConstPosition;
                    // For each part: a zero constant into a register becomes xor, a narrower
                    // source is widened with movsx or movzx, and otherwise a mov is emitted unless
                    // both are already the same place.
                    if (uco != null && uco.Unsigned == 0 &&
                        !(dstpart is x86MemPosition))
                        Append("	xor " + dstpart + ", " +
                            dstpart + "\n");
                    else
                            if (dstpart.Size > srcpart.Size)
                        WidenData(str2, dstpart, srcpart,
                            Scope.TmpReg);
                    else
                        if (!dstpart.IsEqual(srcpart, true))
                        StdMem2MemOp("	mov ", dstpart, srcpart,
                            Scope.TmpReg);
                }
            }
        }

        x86DataPosition Mem2Mem(x86DataPosition D, x86DataPosition S,
            x86DataPosition TmpReg)
        {
            // x86 has no memory-to-memory form for these instructions, so a memory source is first
            // moved into TmpReg, resized to the source width, and used as the operand; so is a
            // constant wider than an immediate of 64-bit code. With no TmpReg the source is
            // returned unchanged.
            var C = S as x86ConstPosition;
            if (((D is x86MemPosition && S is x86MemPosition) ||
                (C != null && x86Extensions.IsWideImm(Arch, C.Signed, C.Size))) && TmpReg != null)
            {
                // TmpReg's size is set to the source width, so it is printed at that width, and
                // the source is loaded with the move that suits the register kind.
                TmpReg.Size = S.Size;

                if (TmpReg is x86SSERegPosition)
                {
                    if (S.Size == 16)
                        Append("	movdqu " + TmpReg +
                            ", " + S + "\n");
                    else
                    if (S.Size == 8)
                    {
                        Append("	movq " + TmpReg +
                            ", " + S + "\n");
                    }
                    else
                    if (S.Size == 4)
                    {
                        Append("	movd " + TmpReg +
                            ", " + S + "\n");
                    }
                }
                else
                    Append("	mov " + TmpReg + ", " +
                        S + "\n");
                // The caller's instruction then reads the temporary register in place of the
                // original source.
                S = TmpReg;
            }
            return S;
        }

        /// <summary>
        /// movsx and movzx write a register only, so a widening into memory is done in the
        /// temporary register, which is then stored. Moves of one size are left to StdMem2MemOp.
        /// </summary>
        void WidenData(string Op, x86DataPosition D,
            x86DataPosition S, x86DataPosition TmpReg)
        {
            if (!(D is x86MemPosition) || D.Size <= S.Size)
                StdMem2MemOp(Op, D, S, TmpReg);
            else
            {
                var tmp = TmpReg.Copy(D.Size);
                Append(Op + tmp + ", " + S + "\n");
                Append("	mov " + D + ", " + tmp + "\n");
            }
        }

        /// <summary>
        /// A register with a low byte, eax to ebx, that no operand is or names, to exchange with a
        /// register that has no byte form.
        /// </summary>
        x86RegPosition ByteSwapReg(int Size, params x86DataPosition[] Operands)
        {
            // Picks the lowest of registers 0 to 3 that no operand is and that no operand's
            // printed form names at full register width; First throws if all four are taken.
            return new x86RegPosition(Arch, Size, Enumerable.Range(0, 4).First(i => Operands.All(P =>
                !P.ToString().Contains(x86Architecture.RegStr(i, Arch.RegSize)) && !x86Architecture.IsRegPos(P, i))));
        }

        /// <summary>
        /// Writes 'Op D, S' as one instruction, moving a memory or wide-constant source into TmpReg
        /// first when the instruction needs that.
        /// </summary>
        void StdMem2MemOp(string Op, x86DataPosition D,
            x86DataPosition S, x86DataPosition TmpReg)
        {
            // A byte is moved through a low byte register that neither operand uses, exchanged
            // with a temporary register that has no byte form, as esi in 32-bit code.
            var R = TmpReg as x86RegPosition;
            if (R != null && S.Size == 1 && D is x86MemPosition && S is x86MemPosition && !Arch.RegExists(R.Index, 1))
            {
                var swap = ByteSwapReg(Arch.RegSize, D, S);
                var whole = R.Copy(Arch.RegSize);
                Append("	xchg " + swap + ", " + whole + "\n");
                // The chosen register stands in as the temporary, so the nested call takes the
                // normal path with a register that has a byte form.
                StdMem2MemOp(Op, D, S, swap.Copy());
                Append("	xchg " + swap + ", " + whole + "\n");
                return;
            }

            // mov into a register takes any constant.
            S = Mem2Mem(D, S, Op == "	mov " && D is x86RegPosition ? null : TmpReg);

            Append(Op + D + ", " + S + "\n");
        }


        /// <summary>
        /// Pushes a value onto the x87 stack with fild for integers or fld for floats. Both read
        /// memory only, so a value in a register is first copied into the scope's TmpMem.
        /// </summary>
        void FltLoad(x86DataPosition Src, x86ExprScope Scope,
            bool Int)
        {
            if (!(Src is x86MemPosition))
            {
                var tmpmem = Scope.TmpMem.Copy(Src.Size);
                MoveData(tmpmem, Src, Scope);
                Src = tmpmem;
            }

            if (Int)
                Append("	fild " + Src + "\n");
            else
                Append("	fld " + Src + "\n");
        }

        /// <summary>
        /// Pops st0 into Dst. The store writes memory only, so a register Dst is stored through
        /// TmpMem and then moved from there to Dst.
        /// </summary>
        void FltStore(x86DataPosition Dst, x86ExprScope Scope,
            bool Int)
        {
            var newdst = Dst;

            if (!(Dst is x86MemPosition))
                newdst = Scope.TmpMem.Copy(Dst.Size);

            // fisttp truncates toward zero, as the constant conversion does; fistp would round.
            if (Int)
                Append("	fisttp " + newdst + "\n");
            else
                Append("	fstp " + newdst + "\n");

            // newdst differs from Dst only when TmpMem was used, which is what this reference
            // comparison tests.
            if (newdst != Dst)
                MoveData(Dst, newdst, Scope);
        }

        /// <summary>
        /// Converts a value to float on the x87 stack and stores it into the output when the node
        /// has one. With no output the result stays on the stack for the parent node to use.
        /// </summary>
        void GetCastExprCode_Float(CastExpressionNode CastNode)
        {
            var data = CastNode.ArchData as x86NodeData;
            var Src = CastNode.Child;
            var SrcMem = GetNodePos(Src);

            var outreq = data.Output;
            var dst = outreq == null ? null :
                CastNode.GetPosition();

            //Generate code to get value if not byte size Size
            if (!x86Architecture.NeedLoadFloatDst(Src, true))
            {
                // When NeedLoadFloatDst gives false, an integer source is loaded with fild, while
                // a float source is not loaded here and is taken to be on the stack already.
                if (Src.Type is NonFltNumType)
                    FltLoad(SrcMem, data.Scope, true);

                if (dst != null)
                    FltStore(dst, data.Scope, false);
            }
            else
            {
                // A constant source with no output is pushed with fldz, fld1 or fldpi. With an
                // output the constant is moved into the output first, and the load below then
                // reads it from there, with no store afterwards.
                if (Src is ConstExpressionNode)
                {
                    if (dst == null)
                    {
                        var ConstCh = Src as ConstExpressionNode;
                        LoadFltConst(ConstCh);
                        return;
                    }
                    else //Else just move
                    {
                        Append("	mov " + dst + ", " + SrcMem + "\n");
                        SrcMem = dst;
                        dst = null;
                    }
                }

                // The load and store are both skipped when the output already is the source's
                // place.
                if (dst == null ||
                         !dst.IsEqual(SrcMem, true))
                {
                    //Float, but not Float as source or as output
                    FltLoad(SrcMem, data.Scope, Src.Type is NonFltNumType);

                    if (dst != null)
                        FltStore(dst, data.Scope, false);
                }
            }
        }

        /// <summary>
        /// Dispatches an operator node: tuples, ?: conditions and calls have their own paths, and
        /// other operators are split by result type into x87 code and general-register code.
        /// </summary>
        void GetOpExprCode(OpExpressionNode OpNode)
        {
            var Op = OpNode.Operator;
            var Ch = OpNode.Children;
            var data = OpNode.ArchData as x86NodeData;

            // A tuple with a slot of its own is built member by member into its position: float
            // members go through the x87 stack, and others are moved with extension taken from the
            // member's type. Without a slot, each child is only computed.
            if (Op == Operator.CreateTuple)
            {
                //If assign value, the same value becomes in many places
                // ( things like (a = 0) = 0 being possible)
                if (data.Index != -1)
                {
                    var vntype = OpNode.Type as ValueType;

                    if (vntype == null)
                        throw new Exception("ERROR");

                    // i advances only on member variables, so the children are matched to the
                    // fields in their order.
                    int i = 0;
                    var mem = OpNode.GetPosition();

                    var similpos = mem as x86SplitablePosition;
                    foreach (var item in vntype.Members)
                        if (item is MemberVariable)
                        {
                            var vr = item as MemberVariable;

                            var tploccur = Ch[i];

                            var dstpart = similpos.GetPart(vr.Offset,
                                 vr.Type.Size);

                            if (tploccur.Type is FloatType)
                            {
                                GetNodePos_Float(tploccur,
                                    GetNodePosMode.Default, true);
                                FltStore(dstpart, data.Scope,
                                    vr.Type is NonFltNumType);
                            }
                            else
                            {
                                var srcpos = GetNodePos(tploccur);
                                MoveData(dstpart, srcpos, data.Scope,
                                    vr.Type is SignedType);
                            }

                            i++;
                        }
                }
                else
                    foreach (var item in Ch)
                        GetExprCode(item);
                return;
            }
            else
                if (Op == Operator.Condition)
            {
                // A ?: expression turns its two arms into branches built by the architecture and
                // hands them to GetConditionCode; the cmov path can only apply when the condition
                // is a relational or equality operator.
                var fOpNode = Ch[0] as OpExpressionNode;

                // Passes whether the condition is a relational or equality operator, as the
                // EnableMoveBranch argument, to the branch builder for both arms.
                var EnableMoveBranch = Operators.IsRelEqualityOp(fOpNode.Operator);

                var ThenBranch = Arch.GetNodeCondBrach(this, Container.GlobalScope,
                    Ch[1], true, false, EnableMoveBranch);

                var ElseBranch = Arch.GetNodeCondBrach(this, Container.GlobalScope,
                    Ch[2], false, false, EnableMoveBranch);

                GetConditionCode(
                    Ch[0],
                    ThenBranch,
                    ElseBranch);
                return;
            }
            else
                    if (Op == Operator.Call)
            {
                GetCallExprCode(OpNode);
                return;
            }

            //Operator
            var ResType = OpNode.Type;

            // A float result is computed on the x87 stack; every other result uses general
            // instructions on register-sized parts.
            if (ResType is FloatType)
            {
                GetOpBaseCode_Float(OpNode);
                return;
            }
            else
            {
                GetOpBaseCode_NonFloat(OpNode);
                return;
            }
        }

        /// <summary>
        /// Writes a boolean result by treating the condition as a choice between two moves of the
        /// bool type's true and false constants into Dst, which GetConditionCode then lays out.
        /// Linked values are passed as already computed, since MoveAndOp computed them before
        /// calling here.
        /// </summary>
        void GetExprCondCode_BoolRet(ExpressionNode Node,
            x86DataPosition Dst)
        {
            var bres = Node.Type as BoolType;

            var data = Node.ArchData as x86NodeData;

            var thenmove = new x86MoveCondBranch(
                Dst, new x86ConstPosition(Arch, Dst.Size,
                    bres.TrueData, 0),
                data.Scope, false);
            var elmove = new x86MoveCondBranch(
                Dst, new x86ConstPosition(Arch, Dst.Size,
                    bres.FalseData, 0),
                data.Scope, false);

            GetConditionCode(Node, thenmove, elmove,
                false, true);
        }

        /// <summary>
        /// Locates a float operand. A constant has no place: it is pushed by LoadFltConst in
        /// Default mode, and null is returned. An identifier gives its variable place and, with
        /// LoadIds in Default mode, is also pushed. Any other node is computed through GetNodePos,
        /// whose place may be null when the value was left on the stack, and with LoadIds a
        /// returned place is pushed too.
        /// </summary>
        x86DataPosition GetNodePos_Float(
            ExpressionNode Node,
            GetNodePosMode Mode = GetNodePosMode.Default,
            bool LoadIds = false)
        {
            var data = Node.ArchData as x86NodeData;

            if (Node is ConstExpressionNode)
            {
                var cnode = Node as ConstExpressionNode;

                if (Mode == GetNodePosMode.Default)
                    LoadFltConst(cnode);

                return null;
            }
            else
            if (Node is IdExpressionNode)
            {
                var IdNode = Node as IdExpressionNode;

                var slocation = IdNode.Id.ArchData as x86DataPosition;

                // With LoadIds, RetNull gives no place and StrOnly gives the place without loading
                // it, so only Default mode pushes the identifier, using fild for an integer
                // identifier.
                if (LoadIds)
                {
                    if (Mode == GetNodePosMode.RetNull)
                        return null;

                    if (Mode == GetNodePosMode.StrOnly)
                        return slocation;

                    FltLoad(slocation, data.Scope,
                        Node.Type is NonFltNumType);
                }

                return slocation;
            }
            else
            {
                if (Mode == GetNodePosMode.RetNull)
                    return null;

                // The node is computed or located through the general path; a float operator
                // leaves its result on the x87 stack.
                var nodepos = GetNodePos(Node, Mode);

                if (LoadIds && nodepos != null)
                {
                    if (Mode == GetNodePosMode.RetNull)
                        return null;

                    if (Mode == GetNodePosMode.StrOnly)
                        return nodepos;

                    FltLoad(nodepos, data.Scope,
                        Node.Type is NonFltNumType);
                }

                return nodepos;
            }
        }

        /// <summary>
        /// Only 0, 1 and pi have load instructions of their own; any other constant value is
        /// rejected here with an exception.
        /// </summary>
        void LoadFltConst(ConstExpressionNode ConstCh)
        {
            var val = ConstCh.Double;

            if (val == 0)
                Append("	fldz\n");
            else
            if (val == 1.0)
            {
                Append("	fld1\n");
            }
            else
                if (val == Math.PI)
            {
                Append("	fldpi\n");
            }
            else
                throw new Exception("ERROR");
        }

        /// <summary>
        /// Emits x87 code for a float operator. Operands are pushed onto the stack and the result
        /// is left in st0, unless an assignment stores it.
        /// </summary>
        void GetOpBaseCode_Float(OpExpressionNode OpNode)
        {
            var data = OpNode.ArchData as x86NodeData;
            var Ch = OpNode.Children;

            switch (OpNode.Operator)
            {
                case Operator.Assignment:
                    {
                        // An assignment to the function's return variable only leaves the value in
                        // st0 and does not store it anywhere.
                        bool returtop = false;

                        if (Ch[0] is IdExpressionNode)
                        {
                            var left = Ch[0] as IdExpressionNode;
                            var fl = left.Id as LocalVariable;
                            if (fl != null &&
                                fl.RetVar)
                                returtop = true;
                        }

                        var rconstnode = Ch[1] as ConstExpressionNode;

                        if (!returtop)
                        {
                            var idpos = GetNodePos(Ch[0]);

                            // A constant right side is moved into the target as a constant of the
                            // right side's size, without using the FPU; any other value is
                            // computed on the stack and stored.
                            if (rconstnode != null)
                            {
                                var cdata = rconstnode == null ? null :
                                    rconstnode.Value;
                                var constr = new x86ConstPosition(Arch,
                                    Ch[1].Type.Size, cdata, 0);

                                MoveData(
                                    idpos,
                                    constr,
                                    data.Scope);
                            }
                            else
                            {
                                GetNodePos_Float(
                                    Ch[1], GetNodePosMode.Default, true);

                                FltStore(idpos, data.Scope, false);
                            }
                        }
                        else
                        {
                            GetNodePos_Float(
                                Ch[1], GetNodePosMode.Default, true);
                        }
                    }
                    break;
                case Operator.Neg:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        Append("	fchs\n");
                        break;
                    }
                case Operator.Abs:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        Append("	fabs\n");
                        break;
                    }
                case Operator.Sqrt:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        Append("	fsqrt\n");
                        break;
                    }
                case Operator.Sin:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        Append("	fsin\n");
                        break;
                    }
                case Operator.Cos:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        Append("	fcos\n");
                        break;
                    }
                case Operator.Tan:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        // fptan replaces st0 with its tangent and then pushes 1.0; ffree and
                        // fincstp drop that extra entry, so st0 is the tangent again.
                        Append("	fptan\n");
                        Append("	ffree st0\n");
                        Append("	fincstp\n");
                        break;
                    }
                case Operator.ATan:
                    {
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);

                        // fpatan computes the arctangent of st1 / st0 and pops, so pushing 1 gives
                        // the arctangent of the operand alone.
                        Append("	fld1\n");
                        Append("	fpatan\n");
                        break;
                    }
                case Operator.ATan2:
                    {
                        // The children are pushed in order, so st1 holds the first and st0 the
                        // second, and fpatan gives the arctangent of first / second.
                        GetNodePos_Float(Ch[0], GetNodePosMode.Default, true);
                        GetNodePos_Float(Ch[1], GetNodePosMode.Default, true);

                        Append("	fpatan\n");
                        break;
                    }
                default:
                    // The arithmetic operators go to GetShiftArithmCode_Float, which handles add,
                    // subtract, multiply and divide.
                    if (Operators.IsBitArithmOp(OpNode.Operator))
                        GetShiftArithmCode_Float(OpNode);
                    else
                        throw new Exception("Unknown operator");
                    break;
            }
        }

        /// <summary>
        /// Takes one operand on the x87 stack and the other as a memory place or also on the stack.
        /// When only the first operand has a place, the second is in st0, so subtract and divide
        /// use the reversed form to get first op second. Reverse swaps that order. Two operands
        /// that both have places are rejected.
        /// </summary>
        void GetShiftArithmCode_Float(OpExpressionNode OpNode)
        {
            var Ch = OpNode.Children;

            var C1S = GetNodePos_Float(Ch[0]);
            var C2S = GetNodePos_Float(Ch[1]);
            var Op = OpNode.Operator;

            string strop = "";

            if (Op == Operator.Add)
                strop = "add";
            else
                if (Op == Operator.Subract)
                strop = "sub";
            else
                    if (Op == Operator.Multiply)
                strop = "mul";
            else
                        if (Op == Operator.Divide)
                strop = "div";
            else
                throw new NotImplementedException();

            if (C1S != null)
            {
                if (C2S != null)
                    throw new Exception("ERROR");
                if (!OpNode.Reverse &&
                    (Op == Operator.Subract ||
                    Op == Operator.Divide))
                    FloatOp(strop, C1S, Ch[0].Type is FloatType, true);
                else
                    FloatOp(strop, C1S, Ch[0].Type is FloatType, false);
            }
            else
            {
                // Here the first operand is on the stack, so the plain form already gives first op
                // second, with an operand from memory or, when it has no place either, from st1.
                FloatOp(strop, C2S, Ch[1].Type is FloatType, OpNode.Reverse);
            }
        }

        /// <summary>
        /// Builds the x87 mnemonic from Op. With no source it is the popping form on st1 and st0,
        /// 'f' + Op + 'p' or 'rp'. With a float memory source it is 'f' + Op, and with an integer
        /// source the 'fi' form; 'r' selects reversed order. For example, sub with an integer
        /// source reversed gives fisubr.
        /// </summary>
        void FloatOp(string Op, x86DataPosition Src, bool Float,
            bool Reverse)
        {
            if (Src == null)
            {
                if (!Reverse)
                {
                    Append("	f" + Op + "p\n");
                }
                else
                {
                    Append("	f" + Op + "rp\n");
                }

                return;
            }

            if (Float)
            {
                if (!Reverse)
                {
                    Append("	f" + Op + " " + Src + "\n");
                }
                else
                {
                    Append("	f" + Op + "r " + Src + "\n");
                }
            }
            else
            {
                if (!Reverse)
                    Append("	fi" + Op + " " + Src + "\n");
                else
                    Append("	fi" + Op + "r " + Src + "\n");
            }
        }

        /// <summary>
        /// Emits one integer operation Dst op= Src over register-sized parts. Reverse swaps the two
        /// operands first, so the result goes into the other operand. Dst and Src must split into
        /// the same number of parts.
        /// </summary>
        void GetOpBaseCode_NonFloat(Operator Op, x86DataPosition Dst,
            x86DataPosition Src, x86DataPosition TmpReg,
            bool Signed,
            bool Reverse)
        {
            if (Reverse)
            {
                var ttmp = Dst;
                Dst = Src;
                Src = ttmp;
            }

            var DstSpl = GetSplPositions(Dst, Arch.RegSize);
            var SrcSpl = Src == null ? null : GetSplPositions(Src, Arch.RegSize);

            if (DstSpl != null && SrcSpl != null &&
                DstSpl.Length != SrcSpl.Length)
                throw new Exception("ERROR");

            switch (Op)
            {
                case Operator.Neg:
                    if (DstSpl.Length == 1)
                        Append("	neg " + DstSpl[0] + "\n");
                    else
                        throw new Exception("ERROR");
                    break;
                case Operator.Complement:
                    EachPart(DstSpl, SrcSpl, TmpReg, "not");
                    break;
                case Operator.Add:
                case Operator.Subract:
                    {
                        // GetVal gives the constant's value, or ulong.MaxValue for a non-constant,
                        // so a constant 0 emits nothing and a constant 1 on a single part becomes
                        // inc or dec.
                        var usrc = GetVal(Src);
                        AddSubData(DstSpl, SrcSpl,
                            TmpReg, usrc, Op);
                        break;
                    }
                case Operator.Multiply:
                    //Check order: we can do n*m as m*n
                    //Implemented as n*m
                    // A byte is multiplied in the accumulator, where the product is left.
                    if (Dst.Size == 1)
                    {
                        // The one-operand imul multiplies al by Src and leaves the product in ax,
                        // which is where a byte product is read from.
                        var al = new x86RegPosition(Arch, 1, 0);
                        if (!Dst.IsEqual(al))
                            Append("	mov al, " + Dst + "\n");
                        Append("	imul " + Src + "\n");
                    }
                    else
                    if (SrcSpl.Length == 1)
                    {
                        var old = Dst;

                        //if Dst is memory move dst
                        //to register
                        //imul accept only second operand not memory
                        //even if src is memory

                        //imul accept 1 memory operand

                        if (Dst is x86MemPosition)
                        {
                            Dst = TmpReg.Copy(Dst.Size);
                            Append("	mov " + Dst + ", " + old + "\n");
                        }

                        // When Dst is the accumulator and Src is not a constant, the one-operand
                        // imul form is emitted, which multiplies by the accumulator. It writes the
                        // data register too, so a temporary in the accumulator takes the other form.
                        if (Dst == old && x86Architecture.IsRegPos(Dst, 0) && !(Src is x86ConstPosition))
                            Append("	imul " + Src + "\n");
                        else
                            Append("	imul " + Dst + ", " + Src + "\n");

                        // Dst differs from old only when the product was made in TmpReg, and it is
                        // then stored back into the memory place.
                        if (Dst != old)
                            Append("	mov " + old + ", " + Dst + "\n");
                    }
                    else
                        throw new NotImplementedException();
                    break;
                case Operator.Divide:
                case Operator.Modolus:
                    // After div or idiv the quotient is in the accumulator and the remainder in
                    // the data register, or in ah for bytes.
                    DivModData(DstSpl, SrcSpl, Signed);
                    // 64-bit code names no high byte beside sil, dil or r8b and up, so a byte
                    // remainder is moved from ah into al.
                    if (Op == Operator.Modolus && Arch.x86_64 && Dst.Size == 1)
                        Append("	mov al, ah\n");
                    break;
                case Operator.BitwiseAnd:
                    EachPart(DstSpl, SrcSpl, TmpReg, "and");
                    break;
                case Operator.BitwiseOr:
                    EachPart(DstSpl, SrcSpl, TmpReg, "or");
                    break;
                case Operator.BitwiseXor:
                    EachPart(DstSpl, SrcSpl, TmpReg, "xor");
                    break;
                case Operator.ShiftLeft:
                    //Src always byte value
                    if (DstSpl.Length == 1)
                        StdMem2MemOp("	shl ", DstSpl[0], SrcSpl[0], TmpReg);
                    else
                        throw new NotImplementedException();
                    break;
                case Operator.ShiftRight:
                    //Src always byte value
                    //Shift here depends on sign
                    if (DstSpl.Length == 1)
                    {
                        // Right shifts depend on the sign: shr fills the top bits with zeros, and
                        // sar copies the sign bit.
                        if (!Signed)
                            StdMem2MemOp("	shr ", DstSpl[0], SrcSpl[0], TmpReg);
                        else
                            StdMem2MemOp("	sar ", DstSpl[0], SrcSpl[0], TmpReg);
                    }
                    else
                        throw new NotImplementedException();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Applies one instruction to each part: with two operands when there is a source, else
        /// with one, as for not.
        /// </summary>
        void EachPart(x86DataPosition[] SplDst,
            x86DataPosition[] SplSrc, x86DataPosition TmpReg,
            string Ins)
        {
            Ins = "	" + Ins + " ";
            if (SplSrc != null)
            {
                for (int x = 0; x < SplDst.Length; x++)
                {
                    StdMem2MemOp(Ins, SplDst[x], SplSrc[x], TmpReg);
                }
            }
            else
            {
                for (int x = 0; x < SplDst.Length; x++)
                    Append(Ins + SplDst[x] + "\n");
            }
        }

        /// <summary>
        /// Divides one register-sized part. The dividend goes into the accumulator, and the high
        /// half is then zeroed for unsigned division or sign-extended with cbw, cwd, cdq or cqo for
        /// signed division, before div or idiv by the divisor. For example, a signed 4-byte x / y
        /// emits mov eax, x; cdq; idiv y.
        /// </summary>
        void DivModData(x86DataPosition[] SplDst,
            x86DataPosition[] SplSrc, bool Signed)
        {
            if (SplDst.Length == 1)
            {
                x86DataPosition divdPos = SplDst[0];
                x86DataPosition divrPos = SplSrc[0];

                //2 regs: eax, edx(remainder)

                var srcsize = divdPos.Size;

                // The dividend must sit in the accumulator (register index 0); it is moved there
                // unless it is already there, and from ah, where a byte remainder is.
                if (!divdPos.IsEqual(new x86RegPosition(Arch, srcsize, 0)))
                {
                    var ax = x86Architecture.RegStr(0, srcsize, false);
                    Append("	mov " + ax + ", " + divdPos + "\n");
                }

                if (!Signed)
                {
                    if (srcsize == 1)
                        Append("	xor ah, ah\n");
                    else
                    {
                        var dx = x86Architecture.RegStr(2, srcsize, false);
                        Append("	xor " + dx + ", " + dx + "\n");
                    }

                    Append("	div " + divrPos + "\n");
                }
                else
                {
                    if (srcsize == 1)
                        Append("	cbw\n");
                    else
                        if (srcsize == 2)
                        Append("	cwd\n");
                    else
                            if (srcsize == 4)
                        Append("	cdq\n");
                    else
                                if (srcsize == 8)
                        Append("	cqo\n");
                    else
                        throw new Exception("ERROR");

                    Append("	idiv " + divrPos + "\n");
                }
            }
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Multi-part add and subtract carry between parts, using adc and sbb after the first,
        /// lowest part. For example, 8 bytes with 4-byte registers give add on the low part, then
        /// adc on the high part. A constant 0 emits nothing.
        /// </summary>
        void AddSubData(x86DataPosition[] SplDst,
            x86DataPosition[] SplSrc,
            x86DataPosition TmpReg, ulong Val, Operator Op)
        {
            if (Val != 0)
            {
                if (SplDst.Length == 1
                    && Val == 1)
                {
                    if (Op == Operator.Add)
                        Append("	inc " + SplDst[0] + "\n");
                    else
                        if (Op == Operator.Subract)
                        Append("	dec " + SplDst[0] + "\n");
                    else
                        throw new NotImplementedException();
                }
                else
                {
                    for (int x = 0; x < SplDst.Length; x++)
                    {
                        string strop;
                        if (Op == Operator.Add)
                            strop = x == 0 ? "add " : "adc ";
                        else
                            if (Op == Operator.Subract)
                            strop = x == 0 ? "sub " : "sbb ";
                        else
                            throw new NotImplementedException();

                        StdMem2MemOp("	" + strop,
                            SplDst[x], SplSrc[x], TmpReg);
                    }
                }
            }
        }

        void GetOpBaseCode_NonFloat(OpExpressionNode OpNode)
        {
            var Ch = OpNode.Children;
            var Op = OpNode.Operator;

            // The left child's place is computed first, as most operators write their result
            // there.
            var Dst = GetNodePos(Ch[0]);
            var data = (OpNode.ArchData as x86NodeData);

            // An assignment first tries to compute the right side straight into the target through
            // MoveAndOp, and otherwise moves it with extension taken from its own type.
            if (Op == Operator.Assignment)
            {
                if (!MoveAndOp(Dst, Ch[1], false))
                {
                    var ch2 = GetNodePos(Ch[1]);
                    MoveData(Dst, ch2, data.Scope,
                        Ch[1].Type is SignedType);
                }
            }
            else
            //Standard operators
            {
                if (Op == Operator.Neg)
                {
                    //Neg accepts 32 bits value on x86
                    //Add all parts
                    //Single part
                    var DstSpl = GetSplPositions(Dst, Arch.RegSize);
                    // A multi-part value is negated from low to high: neg on the low part sets
                    // carry when that part was non-zero. Each higher part then adds that borrow
                    // with adc before its own neg, which gives the two's complement of the whole
                    // value.
                    for (int x = 0; x < DstSpl.Length; x++)
                    {
                        var item = DstSpl[x];
                        if (x > 0)
                            Append("	adc " + item + ", 0\n");
                        Append("	neg " + item + "\n");
                    }

                    return;
                }
                else
                    if (Op == Operator.Address)
                {
                    var lft = Dst;
                    // The result place is read in StrOnly mode, because Default mode would call
                    // GetExprCode on this same node again.
                    Dst = GetNodePos(OpNode, GetNodePosMode.StrOnly);

                    // lea writes a register only, so an address kept in memory is made in the
                    // temporary register.
                    if (Dst is x86MemPosition)
                    {
                        GetAddrOf(data.Scope.TmpReg, lft);
                        Append("	mov " + Dst + ", " + data.Scope.TmpReg + "\n");
                    }
                    else
                        GetAddrOf(Dst, lft);
                    return;
                }

                x86DataPosition Src = null;
                if (Ch.Count > 1)
                    Src = GetNodePos(Ch[1]);

                GetOpBaseCode_NonFloat(Op, Dst, Src, data.Scope.TmpReg,
                    Ch[0].Type is SignedType, OpNode.Reverse);
            }
        }

        /// <summary>
        /// Gives a constant position's value read as unsigned; any other position gives
        /// ulong.MaxValue.
        /// </summary>
        static ulong GetVal(x86DataPosition Src)
        {
            var u = Src as x86ConstPosition;
            if (u == null) return ulong.MaxValue;
            return u.Unsigned;
        }

        /// <summary>
        /// Resets the state and processes the whole source with a preprocessor that reports into
        /// the state's messages. Assembly is written only when processing and the preprocessor's
        /// condition checks both succeed, and the method returns whether they did.
        /// </summary>
        public override bool Compile(CompilerState State,
            PString[] Lines)
        {
            State.Reset();

            var PreState = new PreprocessorState(
                new MessageCollector(State.Messages));

            var GlobalScope = new GlobalScopeNode(PreState, State, Lines);

            var Success = GlobalScope.Process();

            if (!PreState.CheckConditions())
                Success = false;

            if (Success)
                GetAsmCode(State, GlobalScope);

            return Success;
        }

        /// <summary>
        /// Writes the output in a fixed order: the format directive for the image kind and bitness,
        /// extern declarations, the entry or public symbol, the code section, and then data and
        /// import sections only when they have content.
        /// </summary>
        void GetAsmCode(CompilerState State,
            GlobalScopeNode GlobalScope)
        {
            if (State.Format == ImageFormat.MSCoff)
            {
                if (Arch.x86_64)
                    Append("	format MS64 COFF\n");
                else
                    Append("	format MS COFF\n");
            }
            else
            if (State.Format == ImageFormat.GUI)
            {
                if (Arch.x86_64)
                    Append("	format PE64 GUI 4.0\n");
                else
                    Append("	format PE GUI 4.0\n");
            }
            else
            if (State.Format == ImageFormat.Console)
            {
                if (Arch.x86_64)
                    Append("	format PE64 CONSOLE 4.0\n");
                else
                    Append("	format PE CONSOLE 4.0\n");
            }
            else
            if (State.Format == ImageFormat.DLL ||
                State.Format == ImageFormat.AsDLL)
            {
                if (Arch.x86_64)
                    Append("	format PE64 GUI 4.0 DLL\n");
                else
                    Append("	format PE GUI 4.0 DLL\n");
            }
            else
                throw new Exception("ERROR");

            var Extern = GlobalScope.GetExternCode();
            if (Extern.Length > 0)
            {
                Append(Extern);
            }

            var entry = GlobalScope.GetEntry();
            if (entry != null)
            {
                // An object file exports its entry as a public symbol, while an executable image
                // names it as the entry point.
                if (State.Format == ImageFormat.MSCoff)
                    Append("	public " + entry.AsmName + "\n");
                else
                    Append("	entry " + entry.AsmName + "\n");
            }
            Append("	\n");

            Append("section \"code\" code readable executable\n\n");
            GlobalScope.GetAsmCode(this,
                GetAsmCodeMode.Code);

            // Data is gathered by a second walk into a new compiler, so the data section can
            // follow all the code in one block.
            var DataV = Arch.CreateCompiler(State);
            GlobalScope.GetAsmCode(DataV,
                GetAsmCodeMode.Data);
            var Data = DataV.GetAssembly();

            if (Data.Length > 0)
            {
                Append("section \"data\" data readable writeable\n\n");
                Append(Data);
            }

            var Import = GlobalScope.GetImportCode();

            if (Import.Length > 0)
            {
                Append("section \"idata\" import data readable writeable\n\n");
                Append(Import);
            }
        }
    }
}
