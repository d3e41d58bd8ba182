/*
 * Parses member access with . and ->. It splits the code at the operator, recognizes the left side
 * recursively and dereferences it for ->. If the left side is a value of structured type, the
 * result is a Member node for an instance member. If the left side names a type, the result is an
 * enum value or a static member. Every rejection adds a message to State.Messages and returns
 * Failed.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	/// <summary>
	/// ExprRecognizer for the . and -> operators.
	/// </summary>
	public class MemberRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public MemberRecognizer()
		{
			Operators = new string[] {".", "->"};
			NewLineLeft = NewLineRight = Operators;
			Init();
		}
		
		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			// Position.Index follows the order in Operators: 0 for '.', 1 for '->'.
			FindRes Position = StringHelper.Find(Code.String, Operators, Skip, true, false, null, true);
			// A match at offset 0 has no left operand, so it is treated as no member access rather
			// than an error.
			if (Position.Position > 0)
			{
				CompilerState State = PlugIn.State;
				IdContainer Container = PlugIn.Container;
				
				PString LeftStr = Code.TrimmedSubstring(0, Position.Position);
				PString RightStr = Code.TrimmedSubstring(Position.Position + Position.String.Length);
				// For "a." the right side is empty and DeficientExpr is reported.
				if (RightStr.StrLen == 0 || LeftStr.StrLen == 0)
				{
					State.Messages.Add(MessageId.DeficientExpr, Code);
					return ExprRecognizerRes.Failed;
				}
				
				// A number as well as an identifier name passes this check.
				if (!Helper.IsValidIdentifierName(RightStr.String) && !StringHelper.IsNum(RightStr.String))
				{
					State.Messages.Add(MessageId.NotValidName, RightStr);
					return ExprRecognizerRes.Failed;
				}
				
				ExpressionNode Left = Expressions.Recognize(LeftStr, PlugIn, true);
				if (Left == null) return ExprRecognizerRes.Failed;
				
				// For "p->x" the left node is dereferenced first, so the rest proceeds exactly as
				// for "(*p).x".
				if (Position.Index == 1)
				{
					// ->
					Left = Left.Indirection(State, Container, Code, PlugIn);
					if (Left == null) return ExprRecognizerRes.Failed;
				}
				
				List<ExpressionNode> ExprList = new List<ExpressionNode>() {Left};
				
				// A macro's parameter has no type until the macro is used, so its members are
				// unknown.
				if (Left.Type == null)
				{
					State.Messages.Add(MessageId.Untyped, LeftStr);
					return ExprRecognizerRes.Failed;
				}
				
				Type RType = Left.Type.RealType;
				if (RType is StructuredType)
				{
					// '.' operator between Left and Right _has to_ be the Member operator
					StructuredType SType = RType as StructuredType;
					Identifier var = null;
					if (SType == null || (var = SType.GetId<Identifier>(RightStr.String)) == null)
					{
						State.Messages.Add(MessageId.UnknownId, RightStr);
						return ExprRecognizerRes.Failed;
					}
					// Access through an instance rejects static members; the type-name branch
					// below applies the opposite rule.
					if (var.IsStatic)
					{
						State.Messages.Add(MessageId.Static, RightStr);
						return ExprRecognizerRes.Failed;
					}
					ExpressionNode Right = PlugIn.NewNode(new IdExpressionNode(var, Code));
					if (Right == null) return ExprRecognizerRes.Failed;
					
					ExprList.Add(Right);
					Ret = new OpExpressionNode(Operator.Member, ExprList, Code);
					return ExprRecognizerRes.Succeeded;
				}
				else if (RType is TypeOfType)
				{
					IdExpressionNode TypeNode = Left as IdExpressionNode;
					Identifier right;
					if (TypeNode.Id is EnumType)
					{
						EnumType en = TypeNode.Id as EnumType;
						EnumValue env = en.GetValue(RightStr.String);
						if (env == null)
						{
							State.Messages.Add(MessageId.UnknownId, RightStr);
							return ExprRecognizerRes.Failed;
						}
						Ret = env.GetNode(State, Code, PlugIn);
						// The enum value node comes from GetNode, so this returns DontCallNewNode
						// rather than Succeeded.
						return ExprRecognizerRes.DontCallNewNode;
					}
					else if (TypeNode.Id is StructuredType)
					{
						StructuredType s = TypeNode.Id as StructuredType;
						if ((right = s.GetId<Identifier>(RightStr.String)) == null)
						{
							State.Messages.Add(MessageId.UnknownId, RightStr);
							return ExprRecognizerRes.Failed;
						}
						if (!right.IsStatic)
						{
							State.Messages.Add(MessageId.NonStatic, RightStr);
							return ExprRecognizerRes.Failed;
						}
						Ret = new IdExpressionNode(right, Code);
						return ExprRecognizerRes.Succeeded;
					}
					// A type name that is neither an enum nor a structured type has no members to
					// resolve.
					State.Messages.Add(MessageId.UnknownId, RightStr);
					return ExprRecognizerRes.Failed;
				}
				else
				{
					// The message carries the left text and the type's name.
					State.Messages.Add(MessageId.HasntGotMembers, LeftStr, RType.Name.String);
					return ExprRecognizerRes.Failed;
				}
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}
}
