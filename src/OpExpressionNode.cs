/*
 * Holds an operator and its operand list, and walks that list for the plug-in pass, node
 * enumeration, node replacement and copying. Each walk visits the children in list order and
 * leaves the shared linked nodes to the base class.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    /// <summary>
    /// An operator applied to its children. For a call, child 0 is the function and the rest are
    /// the arguments. Reverse is set by the back end's plug-in when the operands are computed in the
    /// other order.
    /// </summary>
    public class OpExpressionNode : ExpressionNode
    {
        #region ====== Variables ======

        public Operator Operator;
        public List<ExpressionNode> Children;
        public bool Reverse;

        #endregion

        public OpExpressionNode(Operator Operator, List<ExpressionNode> Children, PString Code) : base(Code)
        {
            this.Operator = Operator;
            this.Children = Children;
        }

        /// <summary>
        /// Each child is replaced by what the plug-in returns. On the first null the loop stops and
        /// leaves null in the list, so the null check in CallNewNode fails the whole node and the
        /// linked nodes are not visited.
        /// </summary>
        protected override void CallChNewNode(ExprPlugIn Settings, bool CallToLinkedNodes)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i] = Children[i].CallNewNode(Settings, false, false, CallToLinkedNodes);
                if (Children[i] == null) return;
            }
            base.CallChNewNode(Settings, CallToLinkedNodes);
        }

        public override void ReplaceNodes(ExpressionNode From, ExpressionNode To)
        {
            for (int i = 0; i < Children.Count; i++)
                if (Children[i] == From) Children[i] = To;
            base.ReplaceNodes(From, To);
        }

        /// <summary>
        /// Linked nodes come first; then a LinkingNode child is listed only with the Linking flag,
        /// and any other child only with the Nodes flag.
        /// </summary>
        public override IEnumerable<ExpressionNode> EnumChildrenF(NodeEnumMode Mode)
        {
            foreach (ExpressionNode Child in base.EnumChildrenF(Mode))
                yield return Child;

            foreach (ExpressionNode Child in Children)
            {
                if (Child is LinkingNode ? Mode.HasFlag(NodeEnumMode.Linking) : Mode.HasFlag(NodeEnumMode.Nodes))
                    yield return Child;
            }
        }

        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            List<ExpressionNode> Children = new List<ExpressionNode>();
            foreach (ExpressionNode Child in this.Children)
            {
                ExpressionNode NewChild = Child.Copy(State, Code, Func);
                // One failed child copy fails the whole copy.
                if (NewChild == null) return null;
                Children.Add(NewChild);
            }

            // The children were given Code as passed, so with null each child keeps its own text.
            if (Code == null) Code = this.Code;
            OpExpressionNode Node = new OpExpressionNode(Operator, Children, Code) { Reverse = Reverse };
            return Func(CopyData(Node));
        }
    }
}
