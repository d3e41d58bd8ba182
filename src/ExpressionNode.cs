using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    /// <summary>
    /// Node of an expression tree. Code is the source text the node was built from, Type is set by
    /// the type manager, ArchData by the architecture's plug-in, and LinkedNodes holds the shared
    /// values that LinkingNodes below this node refer to.
    /// </summary>
    public abstract class ExpressionNode
    {
        #region ====== Variables ======

        public PString Code;
        public Type Type;
        public object ArchData;
        public List<LinkedExprNode> LinkedNodes;
        public NodeVariables Vars;

        #endregion

        public ExpressionNode(PString Code)
        {
            this.Code = Code;
        }

        #region ====== Children ======

        /// <summary>
        /// The children and the shared nodes this node owns. A LinkingNode is not listed: the node
        /// behind it is listed once, by its owner.
        /// </summary>
        public IEnumerable<ExpressionNode> EnumChildren
        {
            get { return EnumChildrenF(NodeEnumMode.NodesnLinked); }
        }

        public virtual IEnumerable<ExpressionNode> EnumChildrenF(NodeEnumMode Mode)
        {
            if (Mode.HasFlag(NodeEnumMode.Linked) && LinkedNodes != null)
                foreach (LinkedExprNode LNode in LinkedNodes)
                    yield return LNode.Node;
        }

        public virtual void ReplaceNodes(ExpressionNode From, ExpressionNode To)
        {
            if (LinkedNodes != null)
                foreach (LinkedExprNode LNode in LinkedNodes)
                    if (LNode.Node == From) LNode.Node = To;
        }

        /// <summary>
        /// Looks through a LinkingNode to the node it shares.
        /// </summary>
        public virtual ExpressionNode RealNode { get { return this; } }

        #endregion
        #region ====== Plug-ins ======

        protected virtual void CallChNewNode(ExprPlugIn Settings, bool CallToLinkedNodes)
        {
            if (CallToLinkedNodes && LinkedNodes != null)
                foreach (LinkedExprNode LNode in LinkedNodes)
                    LNode.Node = LNode.Node.CallNewNode(Settings, false, false, CallToLinkedNodes);
        }

        /// <summary>
        /// Runs the plug-in's NewNode over the children first and then over this node, and returns
        /// the node that comes out, or null when any of them failed. Begin and End call the
        /// plug-in's Begin before and End after.
        /// </summary>
        public ExpressionNode CallNewNode(ExprPlugIn Settings, bool Begin = false, bool End = false, bool CallToLinkedNodes = true)
        {
            if (Begin && !Settings.Begin()) return null;

            CallChNewNode(Settings, CallToLinkedNodes);
            if (EnumChildrenF(NodeEnumMode.NodesnLinked | NodeEnumMode.Linking).Contains(null)) return null;

            ExpressionNode Node = Settings.NewNode(this);
            if (Node != null && End) Node = Settings.End(Node);
            return Node;
        }

        #endregion
        #region ====== Copy ======

        /// <summary>
        /// Copies the tree; each new node goes through Func, which may replace it.
        /// </summary>
        public abstract ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func);

        /// <summary>
        /// Copies the tree through Func and then hands the copy to the plug-in, when one is given,
        /// as CallNewNode does.
        /// </summary>
        public ExpressionNode Copy(CompilerState State, PString Code, ExprPlugIn PlugIn, ReplaceNodeFunc Func = null,
            bool Begin = false, bool End = false)
        {
            if (Func == null) Func = x => x;
            ExpressionNode Node = Copy(State, Code, Func);
            if (Node == null || PlugIn == null) return Node;
            return Node.CallNewNode(PlugIn, Begin, End);
        }

        /// <summary>
        /// Gives the copy this node's type and shared nodes.
        /// </summary>
        protected ExpressionNode CopyData(ExpressionNode Node)
        {
            Node.Type = Type;
            if (LinkedNodes != null) Node.LinkedNodes = LinkedNodes.ToList();
            return Node;
        }

        #endregion
        #region ====== Others ======

        public virtual ConditionRes ConditionResult
        {
            get { return ConditionRes.Unknown; }
        }

        /// <summary>
        /// Builds "Var = this" through the plug-in.
        /// </summary>
        public ExpressionNode CreateAssignExpr(Variable Var, PString Code, ExprPlugIn PlugIn, bool End = true)
        {
            ExpressionNode Dst = PlugIn.NewNode(new IdExpressionNode(Var, Code));
            if (Dst == null) return null;

            List<ExpressionNode> Children = new List<ExpressionNode>() { Dst, this };
            ExpressionNode Node = PlugIn.NewNode(new OpExpressionNode(Operator.Assignment, Children, Code));
            if (Node != null && End) Node = PlugIn.End(Node);
            return Node;
        }

        /// <summary>
        /// True for an assignment to a variable; Var is then that variable.
        /// </summary>
        public bool GetAssignVar(ref Variable Var)
        {
            OpExpressionNode OpNode = this as OpExpressionNode;
            if (OpNode == null || OpNode.Operator != Operator.Assignment) return false;

            IdExpressionNode IdNode = OpNode.Children[0] as IdExpressionNode;
            if (IdNode == null) return false;
            Var = IdNode.Id as Variable;
            return true;
        }

        /// <summary>
        /// Whether the subtree refers to Id, or to any identifier when Id is null.
        /// </summary>
        public bool IdUsed(Identifier Id = null)
        {
            IdExpressionNode IdNode = this as IdExpressionNode;
            if (IdNode != null && (Id == null || IdNode.Id == Id)) return true;

            foreach (ExpressionNode Child in EnumChildren)
                if (Child.IdUsed(Id)) return true;
            return false;
        }

        /// <summary>
        /// Whether the node or a node in its subtree passes Test.
        /// </summary>
        public bool HasNode(Func<ExpressionNode, bool> Test)
        {
            if (Test(this)) return true;

            foreach (ExpressionNode Child in EnumChildren)
                if (Child.HasNode(Test)) return true;
            return false;
        }

        public ExpressionNode Indirection(CompilerState State, IdContainer Container, PString Code, ExprPlugIn PlugIn)
        {
            List<ExpressionNode> Children = new List<ExpressionNode>() { this };
            return PlugIn.NewNode(new OpExpressionNode(Operator.Indirection, Children, Code));
        }

        #endregion
    }
}
