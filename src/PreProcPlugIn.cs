/*
 * Expands macros inside expressions. In IfDef mode each identifier becomes a boolean constant
 * telling whether a macro of that name exists. Otherwise an identifier naming a macro becomes a
 * copy of its body. For a macro with parameters it becomes a MacroExpressionNode placeholder,
 * which the enclosing Call node later replaces by the body with the arguments substituted. A
 * placeholder found anywhere else is reported as a ParamCount error, either as an operand in
 * ChkMacroNodes or when it is left over in End.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public class PreProcPlugIn : ExprPlugIn
    {
        public bool IfDef;

        public PreProcPlugIn(IdContainer Container, bool IfDef) : base(Container)
        {
            this.IfDef = IfDef;
        }

        /// <summary>
        /// Yields a call's arguments and skips Children[0], which holds the callee.
        /// </summary>
        public static IEnumerable<ExpressionNode> GetParams(OpExpressionNode Node)
        {
            for (int i = 1; i < Node.Children.Count; i++)
            {
                yield return Node.Children[i];
            }

            yield break;
        }

        /// <summary>
        /// Reports each child that is a macro with parameters used without being called, and
        /// reports all of them before returning false. For a Call node only the arguments are
        /// checked, because NewNode has already returned on a Call whose callee is a macro
        /// placeholder.
        /// </summary>
        public bool ChkMacroNodes(ExpressionNode Node)
        {
            bool Ok = true;
            OpExpressionNode oNode = Node as OpExpressionNode;
            IEnumerable<ExpressionNode> Params = null;

            if (oNode != null && oNode.Operator == Operator.Call)
            {
                Params = GetParams(oNode);
            }
            else
            {
                Params = Node.EnumChildren;
            }

            foreach (var ChNode in Params)
            {
                if (ChNode is MacroExpressionNode)
                {
                    MacroExpressionNode ChMacroNode = ChNode as MacroExpressionNode;

                    if (ChMacroNode.Macro.Parameters.Count != 0)
                    {
                        State.Messages.Add(MessageId.ParamCount, ChMacroNode.Code);
                        Ok = false;
                    }
                }
            }

            return Ok;
        }

        public override PlugInRes NewNode(ref ExpressionNode Node)
        {
            if (IfDef && Node is StrExpressionNode)
            {
                StrExpressionNode StrNode = Node as StrExpressionNode;
                Macro Macro = PreState.GetMacro(StrNode.Code.String);

                // A macro found gives true and a missing one gives false; a null from Root.NewNode
                // fails the node.
                Node = Root.NewNode(Expressions.GetBoolValue(Container, Macro != null, Node.Code));

                if (Node == null)
                {
                    return PlugInRes.Failed;
                }

                return PlugInRes.Ready;
            }

            if (!IfDef && Node is StrExpressionNode)
            {
                StrExpressionNode StrNode = Node as StrExpressionNode;
                Macro Macro = PreState.GetMacro(StrNode.Code.String);

                if (Macro != null)
                {
                    // A macro declared with no body can be tested in IfDef mode but cannot be
                    // expanded here.
                    if (Macro.Value == null)
                    {
                        State.Messages.Add(MessageId.MacroWithoutValue, Node.Code);
                        return PlugInRes.Failed;
                    }

                    Macro.Used = true;

                    // A plain macro is replaced by a copy of its body, while a macro with
                    // parameters waits as a placeholder until its call node is reached.
                    if (Macro.Parameters == null || Macro.Parameters.Count == 0)
                    {
                        Node = Macro.Value.Copy(State, null, Root);
                    }
                    else
                    {
                        Node = Root.NewNode(new MacroExpressionNode(Macro, Node.Code));
                    }

                    if (Node == null)
                    {
                        return PlugInRes.Failed;
                    }

                    return PlugInRes.Ready;
                }
            }

            // Without preprocessor state, call expansion and the operand check below are skipped.
            if (PreState == null)
            {
                return PlugInRes.Succeeded;
            }

            if (Node is OpExpressionNode)
            {
                OpExpressionNode oNode = Node as OpExpressionNode;
                var Children = oNode.Children;
                Operator Op = oNode.Operator;

                if (Op == Operator.Call && Children[0] is MacroExpressionNode)
                {
                    MacroExpressionNode MacroNode = Children[0] as MacroExpressionNode;
                    Macro Macro = MacroNode.Macro;
                    Macro.Used = true;

                    // Func(x, y, z) needs four children, the placeholder plus three arguments;
                    // Func(1, 2) has only three and gives ParamCount.
                    if (Children.Count == Macro.Parameters.Count + 1)
                    {
                        var Nodes = new List<ExpressionNode>();
                        List<LinkedExprNode> LinkedNodes = null;

                        for (int i = 1; i < Children.Count; i++)
                        {
                            // Identifiers and constants are copied into each use. Other arguments
                            // are wrapped once in a LinkedExprNode, and every use refers to it
                            // through a LinkingNode. An argument holding a parameter of the macro
                            // being defined is copied too, as expanding that macro replaces the
                            // parameter only in copied nodes, never inside a linked one.
                            if (Children[i] is IdExpressionNode || Children[i] is ConstExpressionNode || Children[i].HasNode(N => N is MacroArgNode))
                            {
                                Nodes.Add(Children[i]);
                            }
                            else
                            {
                                // The list is made only when some argument needs linking, so a
                                // call with plain arguments leaves the root's LinkedNodes
                                // untouched.
                                if (LinkedNodes == null)
                                {
                                    LinkedNodes = new List<LinkedExprNode>();
                                }

                                LinkedExprNode LinkedNode = new LinkedExprNode(Children[i]);
                                LinkedNodes.Add(LinkedNode);

                                Nodes.Add(new LinkingNode(LinkedNode, Node.Code));
                            }
                        }
                        
                        // Each MacroArgNode in the body is replaced by a new copy of the argument
                        // at its index. So with #define Func(x, y, z) (x + y) * z, the call
                        // Func(1, a + b, 3) expands to (1 + L) * 3, where L is a LinkingNode to
                        // one shared a + b.
                        ReplaceNodeFunc Repl = (ChNode) =>
                        {
                            if (ChNode is MacroArgNode)
                            {
                                int Index = (ChNode as MacroArgNode).Index;

                                return Nodes[Index].Copy(State, null, null, null, true, true);
                            }

                            return ChNode;
                        };

                        Node = Macro.Value.Copy(State, Node.Code, null, Repl);

                        if (Node == null)
                        {
                            return PlugInRes.Failed;
                        }

                        // CallNewNode hands the substituted tree to Root; a null result fails the
                        // call in the same way as a failed copy.
                        Node = Node.CallNewNode(Root);
                        if (Node == null)
                        {
                            return PlugInRes.Failed;
                        }

                        // The expansion root owns the linked argument nodes, which the plug-ins
                        // have already seen as the call's arguments. A body that is only its
                        // parameter gives the argument itself.
                        if (Node is LinkingNode)
                            Node = (Node as LinkingNode).LinkedNode.Node;
                        else if (LinkedNodes != null)
                        {
                            if (Node.LinkedNodes != null)
                                LinkedNodes.AddRange(Node.LinkedNodes);
                            Node.LinkedNodes = LinkedNodes;
                        }

                        return PlugInRes.Ready;
                    }
                    else
                    {
                        State.Messages.Add(MessageId.ParamCount, Node.Code);
                        return PlugInRes.Failed;
                    }
                }
            }

            // Runs for every other node, including calls whose callee is not a macro.
            if (!ChkMacroNodes(Node))
            {
                return PlugInRes.Failed;
            }

            return PlugInRes.Succeeded;
        }

        /// <summary>
        /// A placeholder that reaches End was never replaced by a call, for example a bare Func
        /// standing alone, so it is a ParamCount error.
        /// </summary>
        public override PlugInRes End(ref ExpressionNode Node)
        {
            if (Node is MacroExpressionNode)
            {
                MacroExpressionNode MacroNode = Node as MacroExpressionNode;
                State.Messages.Add(MessageId.ParamCount, MacroNode.Code);
                return PlugInRes.Failed;
            }

            return PlugInRes.Succeeded;
        }
    }
}
