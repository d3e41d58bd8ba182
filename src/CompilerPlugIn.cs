/*
 * Gathers per-expression variable information while the tree is built and checks declarations made
 * inside it. Begin must run first, since it creates the NodeVariables that NewNode fills. An
 * assignment to an identifier records its target in AssignedIds and its right side in
 * UsedBeforeAssignIds, an address-of records nothing, and any other node records its identifier
 * children as used. NewNode also replaces identifier children bound to a PackedId with the tree
 * that PackedId.Extract yields. DeclareVariable creates identifiers flagged MustBeAssigned, which
 * ChkDeclaredIds accepts only as the left side of an assignment, and End adds the declared
 * variables to the container and attaches Vars to the finished node.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    public class CompilerPlugIn : ExprPlugIn
    {
        /// <summary>
        /// Variables declared by DeclareVariable during this expression; null until the first one,
        /// and handed to Container.Identifiers only in End.
        /// </summary>
        public List<Variable> DeclaredVars;


        /// <summary>
        /// Replaced by Begin for each expression and assigned to the finished node in End, so
        /// NewNode relies on Begin having run.
        /// </summary>
        public NodeVariables Vars;

        public CompilerPlugIn(IdContainer Container)
            : base(Container)
        {
        }  //end constructor CompilerPlugIn

        public override bool Begin()
        {

            Vars = new NodeVariables();

            return true;
        }

        public override PlugInRes End(ref ExpressionNode Node)
        {
            if (!ChkDeclaredIds(Node))
                return PlugInRes.Failed;


            if (DeclaredVars != null)
            {

                // Added only here, after the finished expression has passed ChkDeclaredIds.
                Container.Identifiers.AddRange(DeclaredVars);

                // Cleared so a later End does not add the same variables again.
                DeclaredVars = null;
            }


            Node.Vars = Vars;

 
            return PlugInRes.Succeeded;
        }


        private void SetChUsed(ExpressionNode Node)
        {
            foreach (ExpressionNode Ch in Node.EnumChildren)
            {
                SetNUsed(Ch);
            }

        }

        /// <summary>
        /// Only a direct identifier node is recorded; any other kind of node is ignored.
        /// </summary>
        private void SetNUsed(ExpressionNode Ch)
        {
            IdExpressionNode IN = Ch as IdExpressionNode;
            if (IN != null)
            {
                Vars.UsedBeforeAssignIds.Add(IN);
            }
        }


        /// <summary>
        /// Returns false, after reporting MustHaveInitVal, when a MustBeAssigned identifier is a
        /// direct child of an operator node, or an element of a tuple that is such a child, except
        /// as the first operand of an assignment. A tuple node itself is skipped, so its elements
        /// are judged by the operator containing the tuple. For example, in "int x + 1" the x is
        /// flagged, while in "int x = 1" index 0 of the assignment is exempt.
        /// </summary>
        public bool ChkDeclaredIds(ExpressionNode Node)
        {
            OpExpressionNode N = Node as OpExpressionNode;

            if (N != null)
            {
                if (N.Operator != Operator.CreateTuple) 
                { 

                    List<ExpressionNode> LN = N.Children;
                    for (int i = 0; i < LN.Count; i++)

                    {

                        // Index 0 of an assignment is its target, the one place a fresh
                        // declaration may appear.
                        if (N.Operator != Operator.Assignment || (i != 0))  

                        {

                            if (
                                ((LN[i] is IdExpressionNode) && ((LN[i] as IdExpressionNode).MustBeAssigned))
                                )
                            {

                                State.Messages.Add(MessageId.MustHaveInitVal, LN[i].Code); 
                                return false; 

                            }
                            else if ((LN[i] is OpExpressionNode))

                            {
                                OpExpressionNode ChOp = LN[i] as OpExpressionNode;

                                // A tuple child, such as an assignment's right side, has its
                                // elements checked one level deep.
                                if (ChOp.Operator == Operator.CreateTuple)

                                {
                                    foreach (ExpressionNode TupleCh in ChOp.Children)

                                    {
                                        if ((TupleCh is IdExpressionNode) && ((TupleCh as IdExpressionNode).MustBeAssigned))
                                        {



                                            State.Messages.Add(MessageId.MustHaveInitVal, TupleCh.Code); 
                                            
                                            return false; 

                                        } 
                                    } 
                                } 
                            } 

                        } 
                    } 

                } //end if operator != createtuple

            } //end if (N != null)

            return true;

        }


        public override PlugInRes NewNode(ref ExpressionNode Node)
        {

            if (!ChkDeclaredIds(Node))
                return PlugInRes.Failed;

            // Stays true unless the node is an assignment to an identifier or an address-of, which
            // record usage differently.
            bool ProcEnd=true;


            if (Node is OpExpressionNode)
            {
                OpExpressionNode N = Node as OpExpressionNode;
                List<ExpressionNode> NL = N.Children;
                Operator Op = N.Operator;

                if (Op == Operator.Assignment)
                { 
                    if (NL[0] is IdExpressionNode)
                    {
                        
                        IdExpressionNode IOP = NL[0] as IdExpressionNode; Vars.AssignedIds.Add(IOP);
                    
                        // Only the right side is marked used; the target counts as assigned, not
                        // read.
                        SetNUsed(NL[1]);
                        ProcEnd=false;

                    }
                }
                else
                if (Op == Operator.Address)
                {
                    // Taking an address records the operand neither as used nor as assigned.
                    ProcEnd=false;

                }
            }

            if (ProcEnd)
            {

                SetChUsed(Node);

            }

            // ToArray takes a snapshot of the children because ReplaceNodes changes the node while
            // it is being walked.
            foreach(ExpressionNode NC in Node.EnumChildren.ToArray())
                if (NC is IdExpressionNode)
                {
                    IdExpressionNode IdN=NC as IdExpressionNode;
                    PackedId PId=IdN.Id as PackedId;
                    if (PId!=null)
                    {
                        ExpressionNode XN= PId.Extract(Root);
                        // A failed extraction fails the whole node.
                        if (XN==null)
                            return PlugInRes.Failed;
                        
                        Node.ReplaceNodes(NC,XN);

                    }
                }


            return PlugInRes.Succeeded;
        }


        /// <summary>
        /// Resolves TypeName anywhere in scope, rejects void, creates the variable and, if the
        /// container allows it to be declared, marks a local as PreAssigned, queues it for End and
        /// returns a MustBeAssigned identifier node passed through Root.NewNode. Every failure
        /// returns null.
        /// </summary>
        public override ExpressionNode DeclareVariable(PString Code, PString TypeName, PString Name)
	{
        Type T=Container.GetId<Type>(TypeName,GetIdMode.Everywhere,false,true);
        if (T==null) return null;
        if (T is VoidType) {State.Messages.Add(MessageId.CannotBeThisType,TypeName);return null;}
        Variable V=Container.CreateVariable(Name,T,null);
        if (V==null) return null;
        if (Container.CanIdDeclared(V))
        {
            LocalVariable LV=V as  LocalVariable;
            if (LV!=null)
                LV.PreAssigned=true;


            if (DeclaredVars==null)
                DeclaredVars=new List<Variable>();
            DeclaredVars.Add(V);


        IdExpressionNode IdN=new IdExpressionNode(V,Code);
        // Makes ChkDeclaredIds reject this identifier unless it is the target of an assignment.
        IdN.MustBeAssigned=true;

        	return Root.NewNode(IdN);
        }
        
        return null;
	}
} //end class
} //end namespace
