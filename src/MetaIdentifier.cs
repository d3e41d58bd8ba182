/*
 * Defines identifiers that stand for an expression; PackedMemberId expands into a member-access
 * node over its Id and Member identifiers.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	public abstract class PackedId : Identifier
	{
		public Type Type;
		public abstract ExpressionNode Extract(ExprPlugIn PlugIn);

		public PackedId(IdContainer Container, PString Name, Type Type) : base(Container, Name)
		{
			this.Type = Type;
		}
	}

	public class PackedMemberId : PackedId
	{
		public Identifier Id;
		public Identifier Member;
		public PackedMemberId(IdContainer Container, PString Name, Type Type, Identifier Id, Identifier Member)
			: base(Container, Name, Type)
		{
			this.Id = Id;
			this.Member = Member;
		}

		public override ExpressionNode Extract(ExprPlugIn PlugIn)
		{
			ExpressionNode IdNode = new IdExpressionNode(Id, Name);
			ExpressionNode MemberNode = new IdExpressionNode(Member, Name);
			// When a PlugIn is given, each new node goes through PlugIn.NewNode, and a null result
			// aborts the whole extraction with null. Without a PlugIn the raw nodes are used.
			if (PlugIn != null)
			{
				if ((IdNode = PlugIn.NewNode(IdNode)) == null)
				{
					return null;
				}
			}
			if (PlugIn != null)
			{
				if ((MemberNode = PlugIn.NewNode(MemberNode)) == null)
				{
					return null;
				}
			}

			// Operands go in order: Id first, then Member.
			List<ExpressionNode> OpMemberList = new List<ExpressionNode>() { IdNode, MemberNode };


			ExpressionNode MemberOpNode = new OpExpressionNode(Operator.Member, OpMemberList, Name);
			if (PlugIn != null)
			{
				if ((MemberOpNode = PlugIn.NewNode(MemberOpNode)) == null)
				{
					return null;
				}
			}

			return MemberOpNode;
		}
	}
}
