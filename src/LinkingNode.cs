/*
 * Lets several places in an expression tree refer to one shared node. A LinkedExprNode holds the
 * target, and LinkingNode instances point at that holder. Copying a LinkingNode shares the same
 * holder rather than copying the target.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public class LinkedExprNode
    {
        #region ====== Variables ======

        public ExpressionNode Node;
        public object ArchData;
        /// <summary>
        /// Starts at zero and is not changed by the code here.
        /// </summary>
        public int LinkingCount = 0;

        #endregion

        #region ====== Constructor ======

        public LinkedExprNode(ExpressionNode Node)
        {
            this.Node = Node;
        }

        #endregion
    }

    public class LinkingNode : ExpressionNode
    {
        #region ====== Variables ======

        public LinkedExprNode LinkedNode;        

        #endregion
        #region ====== Constructor and Methods ======

        public LinkingNode(LinkedExprNode Node, PString Code) : base(Code) { LinkedNode = Node; }
        /// <summary>
        /// The target is listed after the base children and only under the Linked flag, so walks
        /// without that flag stop at the link.
        /// </summary>
        public override IEnumerable<ExpressionNode> EnumChildrenF(NodeEnumMode Mode)
        {
            foreach (ExpressionNode Child in base.EnumChildrenF(Mode))
                yield return Child;

            // Add linked node
            if (Mode.HasFlag(NodeEnumMode.Linked))
                yield return LinkedNode.Node;
        }

        #endregion
        #region ====== Copy ======

        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            // Use linked node's code
            if (Code == null) Code = this.Code;

            // Copy this node
            return Func(new LinkingNode(LinkedNode, Code));
        }
        /// <summary>
        /// Resolves through the holder, so changing LinkedNode.Node redirects every link that
        /// shares it.
        /// </summary>
        public override ExpressionNode RealNode { get { return LinkedNode.Node; } }

        #endregion
    }
}
