/*
 * Folds constant subexpressions while an expression tree is built. NewNode replaces a node with a
 * computed constant in two cases: a standard-operator node whose children are all constants, or a
 * cast whose operand is a constant. The new constant goes back through Root.NewNode and NewNode
 * reports Ready. When Const was set in the constructor, End then checks that the whole finished
 * expression reduced to a single constant and reports MustConst if it did not.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public class CalcPlugIn : ExprPlugIn
    {
        /// <summary>
        /// When true, End rejects any expression that did not fold to a ConstExpressionNode.
        /// </summary>
        public bool Const;

        public CalcPlugIn(IdContainer Container, bool Const)
            : base(Container)
        {
            this.Const = Const;
        }  //end constructor CalcPlugIn


        public override PlugInRes End(ref ExpressionNode Node)
    
        {


            if (Const && (!(Node is ConstExpressionNode))) { 

                State.Messages.Add(MessageId.MustConst, Node.Code); 
                return PlugInRes.Failed; 
            }
            
                    return PlugInRes.Succeeded;
                }

        public override PlugInRes NewNode(ref ExpressionNode Node)
        {
            if (Node is OpExpressionNode)
            {
                OpExpressionNode ON = Node as OpExpressionNode;
                Operator Op=ON.Operator;
                List<ExpressionNode> LN = ON.Children;
                if (Operators.IsStdOp(Op))
                {
                    // Starts false for an operator with no operands, so a childless node is never
                    // folded.
                    bool AllConst = LN.Count > 0;
                    for(int i = 0;i<LN.Count;i++)
                        if (!(LN[i] is ConstExpressionNode))
                            AllConst = false;

                    if (AllConst)
                    {
                        ConstExpressionNode N = ConstExpressionNode.DoOps(Container, ON);
                        // A null result from DoOps leaves the node unfolded and falls through to
                        // Succeeded rather than failing.
                        if (N != null)
                        {
                            Node = Root.NewNode(N);

                            // Root.NewNode passes the new constant through the plug-in chain; a
                            // null return means that pass failed.
                            if (Node == null)
                                return PlugInRes.Failed;

                            return PlugInRes.Ready;
                        }
                    } // end if (AllConst)

                } // end if (IsStdOp)

            }//end if (Node is OpExpressionNode)
            else
                if (Node is CastExpressionNode)
                {
                    CastExpressionNode CE = Node as CastExpressionNode;

                    if (CE.Child is ConstExpressionNode)
                    {
                        ConstExpressionNode k = CE.Child as ConstExpressionNode;
                        ConstExpressionNode N = k.ConvertTo(State, CE.Type);
                        // Unlike a null from DoOps, a failed conversion fails the whole node.
                        if (N == null)
                        {
                            return PlugInRes.Failed;
                        }

                        if (N != Node)
                        {
                            Node = Root.NewNode(N);

                            if (Node == null)
                                return PlugInRes.Failed;

                            return PlugInRes.Ready;
                        }

                    }
                }

            return PlugInRes.Succeeded;
        }
    } //end class CalcPlugIn
} //end namespace Compilers
