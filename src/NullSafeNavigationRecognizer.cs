/*
 * Lowers ?? and the safe-navigation operators into Condition nodes built from the operand nodes.
 * The left operand is wrapped once in a LinkedExprNode. Two LinkingNodes refer to it, one in the
 * nonzero test and one as the value used afterwards. The wrapper is recorded in the result's
 * LinkedNodes, so both uses share a single operand node instead of two copies.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	/// <summary>
	/// ExprRecognizer for the ?? operator.
	/// </summary>
	public class NullCoalescingRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public NullCoalescingRecognizer()
		{
			Operators = new string[] {"??"};
			NewLineLeft = NewLineRight = Operators;
			Init();
		}

		/// <summary>
		/// See the base class (ExprRecognizer) for documentation.
		/// </summary>
		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			// Any match counts here, including one at offset 0.
			FindRes Position = Expressions.Find2(PlugIn.State, Code.String, Operators, Skip);
			if (Position.Position != -1)
			{
				CompilerState State = PlugIn.State;
				IdContainer Container = PlugIn.Container;
				GlobalScopeNode Global = Container.GlobalScope;
				
				// TwoParamOpNode returns the operand nodes, left first; Expr[0] is tested and
				// Expr[1] is the fallback.
				List<ExpressionNode> Expr = Expressions.TwoParamOpNode(Code, Position, PlugIn);
				if (Expr == null) return ExprRecognizerRes.Failed;
				
				// The left operand is wrapped once so that the test and the chosen value both
				// reach it through LinkingNodes.
				LinkedExprNode Ptr = new LinkedExprNode(Expr[0]);
				// The constant 0, typed with the global AutoType, is what the left value is
				// compared against.
				ExpressionNode Const = PlugIn.NewNode(new ConstExpressionNode(Global.AutoType, 0ul, Code));
				if (Const == null) return ExprRecognizerRes.Failed;
				ExpressionNode Link1 = PlugIn.NewNode(new LinkingNode(Ptr, Code));
				if (Link1 == null) return ExprRecognizerRes.Failed;
				List<ExpressionNode> ExprList = new List<ExpressionNode>() {Link1, Const};
				ExpressionNode Neq = PlugIn.NewNode(new OpExpressionNode(Operator.Nonequal, ExprList, Code));
				if (Neq == null) return ExprRecognizerRes.Failed;
				ExpressionNode Link2 = PlugIn.NewNode(new LinkingNode(Ptr, Code));
				if (Link2 == null) return ExprRecognizerRes.Failed;
				// "a ?? b" becomes Condition(Link(a) != 0, Link(a), b).
				ExprList = new List<ExpressionNode>() {Neq, Link2, Expr[1]};
				Ret = new OpExpressionNode(Operator.Condition, ExprList, Code);
				// LinkedNodes records Ptr, the node both LinkingNodes point to.
				Ret.LinkedNodes = new List<LinkedExprNode>() {Ptr};
				
				return ExprRecognizerRes.Succeeded;
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}

	/// <summary>
	/// ExprRecognizer for the ?. and ?-> operators.
	/// </summary>
	public class SafeNavigationRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public SafeNavigationRecognizer()
		{
			// Index 0 is '?.' and index 1 is '?->', following this array's order.
			Operators = new string[] {"?.", "?->"};
			NewLineLeft = NewLineRight = Operators;
			Init();
		}

		/// <summary>
		/// See the base class (ExprRecognizer) for documentation.
		/// </summary>
		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			FindRes Position = Expressions.Find2(PlugIn.State, Code.String, Operators, Skip);
			if (Position.Position != -1)
			{
				CompilerState State = PlugIn.State;
				IdContainer Container = PlugIn.Container;
				GlobalScopeNode Global = Container.GlobalScope;

				// Only the left side is recognized as an expression; the right side must name a
				// member.
				PString LeftStr = Code.TrimmedSubstring(0, Position.Position);
				PString RightStr = Code.TrimmedSubstring(Position.Position + Position.String.Length);
				if (LeftStr.StrLen == 0 || RightStr.StrLen == 0)
				{
					State.Messages.Add(MessageId.DeficientExpr, Code);
					return ExprRecognizerRes.Failed;
				}
				
				ExpressionNode Left = Expressions.Recognize(LeftStr, PlugIn, true);
				if (Left == null) return ExprRecognizerRes.Failed;
				LinkedExprNode Ptr = new LinkedExprNode(Left);
				
				// The nonzero test is built on the left value itself, before any dereference.
				ExpressionNode Const = PlugIn.NewNode(new ConstExpressionNode(Global.AutoType, 0ul, Code));
				if (Const == null) return ExprRecognizerRes.Failed;
				ExpressionNode Link1 = PlugIn.NewNode(new LinkingNode(Ptr, Code));
				if (Link1 == null) return ExprRecognizerRes.Failed;
				List<ExpressionNode> ExprList = new List<ExpressionNode>() {Link1, Const};
				ExpressionNode Neq = PlugIn.NewNode(new OpExpressionNode(Operator.Nonequal, ExprList, Code));
				if (Neq == null) return ExprRecognizerRes.Failed;

				ExpressionNode Link2 = PlugIn.NewNode(new LinkingNode(Ptr, Code));
				if (Link2 == null) return ExprRecognizerRes.Failed;
				
				// For ?-> only the second link is dereferenced, so the test still compares the
				// pointer while the member is read from the pointed-to value.
				if (Position.Index == 1)
				{
					Link2 = Link2.Indirection(State, Container, Code, PlugIn);
					if (Link2 == null) return ExprRecognizerRes.Failed;
				}
				
				// The member is looked up on Link2's type, so for ?-> this is the pointed-to type.
				StructuredType Struct = Link2.Type as StructuredType;
				if (Struct == null)
				{
					State.Messages.Add(MessageId.HasntGotMembers, LeftStr, Link2.Type.Name.String);
					return ExprRecognizerRes.Failed;
				}
				Identifier Id = Struct.GetId<Identifier>(RightStr.String);
				if (Id == null)
				{
					State.Messages.Add(MessageId.UnknownId, RightStr);
					return ExprRecognizerRes.Failed;
				}
				// As with '.', static members cannot be reached through an instance.
				if (Id.IsStatic)
				{
					State.Messages.Add(MessageId.Static, RightStr);
					return ExprRecognizerRes.Failed;
				}
				ExpressionNode Right = PlugIn.NewNode(new IdExpressionNode(Id, Code));
				if (Right == null) return ExprRecognizerRes.Failed;
				ExprList = new List<ExpressionNode>() {Link2, Right};
				ExpressionNode Membr = PlugIn.NewNode(new OpExpressionNode(Operator.Member, ExprList, Code));
				if (Membr == null) return ExprRecognizerRes.Failed;
				
				ExpressionNode Const2 = PlugIn.NewNode(new ConstExpressionNode(Global.AutoType, 0ul, Code));
				if (Const2 == null) return ExprRecognizerRes.Failed;
				// "p?.x" becomes Condition(Link(p) != 0, Member(Link(p), x), 0), so the false
				// branch yields the constant 0.
				ExprList = new List<ExpressionNode>() {Neq, Membr, Const2};
				Ret = new OpExpressionNode(Operator.Condition, ExprList, Code);
				Ret.LinkedNodes = new List<LinkedExprNode>() {Ptr};
				
				return ExprRecognizerRes.Succeeded;
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}
}
