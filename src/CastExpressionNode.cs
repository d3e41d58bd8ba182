/*
 * Represents converting one child expression to a target type, and keeps that child reachable for
 * the generic tree operations. Plug-in reprocessing, node replacement, child enumeration and
 * copying each deal with the child before deferring to the base node or rebuilding it.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public class CastExpressionNode : ExpressionNode
    {
        #region ====== Variables ======

        /// <summary>
        /// The expression being converted. It may be a LinkingNode, and that decides which
        /// enumeration flag exposes it.
        /// </summary>
        public ExpressionNode Child;

        #endregion
        #region ====== Protected ======

        protected override void CallChNewNode(ExprPlugIn Settings, bool CallToLinkedNodes)
        {
            // The child is reprocessed and reassigned first, because the call may return a
            // different node; only then does the base part run.
            Child = Child.CallNewNode(Settings, false, false, CallToLinkedNodes);
            base.CallChNewNode(Settings, CallToLinkedNodes);
        }

        #endregion

        public override void ReplaceNodes(ExpressionNode From, ExpressionNode To)
        {
            if (Child == From) Child = To;
            base.ReplaceNodes(From, To);
        }

        #region ====== Constructor and Methods ======

        public CastExpressionNode(Type Type, ExpressionNode Child, PString Code) : base(Code)
        {
            this.Type = Type;
            this.Child = Child;
        }

        public override IEnumerable<ExpressionNode> EnumChildrenF(NodeEnumMode Mode)
        {
            foreach (ExpressionNode Child in base.EnumChildrenF(Mode))
                yield return Child;

            // Add Child
            if (this.Child is LinkingNode)
            {
                // A linking child is listed only under the Linking flag and any other child only
                // under Nodes, so a mode with just one of these flags sees just that kind.
                if (Mode.HasFlag(NodeEnumMode.Linking))
                    yield return this.Child;
            }
            else
            {
                if (Mode.HasFlag(NodeEnumMode.Nodes))
                    yield return this.Child;
            }
        }

        /// <summary>
        /// Copies bottom-up: the child copy exists before the new cast node, and the result goes
        /// through Func, which may substitute another node.
        /// </summary>
        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            // Copy child
            ExpressionNode Child = this.Child.Copy(State, Code, Func);

            // Use linked node's code
            if (Code == null) Code = this.Code;

            // Copy this node
            return Func(new CastExpressionNode(Type, Child, Code));
        }

        #endregion
    }
}
