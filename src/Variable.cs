/*
 * Defines variables as identifiers with a type and optional initializer text. CalcValue turns that
 * text into an expression and fixes an automatic type from it, and GlobalVariable emits its data
 * declaration from the constant value found there.
 */
using System;
using System.Linq;

namespace Compilers
{
	public abstract class Variable : Identifier
	{
		public Type Type;
		public ExpressionNode InitValue;
		public ConstData GlbInitVal;
		public PString InitString;
		public bool ReadOnly;

		public Variable(IdContainer Container, PString Name, Type Type)
			: base(Container, Name)
		{
			this.Type = Type;
		}

		public bool CalcValue(ExprPlugIn PlugIn, bool CreateAssignInitValues = false)
		{
			TypeMgrPlugIn TypePlugIn = PlugIn.GetPlugIn<TypeMgrPlugIn>();
			if (TypePlugIn != null)
			{
				// An automatic type gives nothing to expect yet, so RetType is cleared and the
				// type comes from the initializer.
				if (!(this.Type is AutomaticType))
				{
					TypePlugIn.RetType = this.Type;
				}
				else
				{
					TypePlugIn.RetType = null;
				}
			}

			// Cleared first, so a failed or absent initializer leaves no old expression behind.
			InitValue = null;
			if (InitString != null)
			{
				InitValue = Expressions.NewExpressionTree(InitString, PlugIn, !CreateAssignInitValues);
				if (InitValue == null)
				{
					return false;
				}
				// Only a constant initializer sets GlbInitVal; otherwise it keeps whatever it
				// held.
				if (InitValue is ConstExpressionNode)
				{
					ConstExpressionNode n = InitValue as ConstExpressionNode;
					GlbInitVal = n.Value;
				}
				if (this.Type is AutomaticType)
				{
					Type = InitValue.Type;
				}
				// The parsed value is wrapped into an assignment to this variable, after the type
				// has been fixed above.
				if (CreateAssignInitValues)
				{
					InitValue = InitValue.CreateAssignExpr(this, InitString, PlugIn, true);
					if (InitValue == null)
					{
						return false;
					}
				}
			}
			else if (this.Type is AutomaticType)
			{
				// An automatic type with no initializer cannot be inferred, so it is reported as
				// untyped.
				PlugIn.State.Messages.Add(MessageId.Untyped, Name);
				return false;
			}
			return true;
		}
	}

	public class GlobalVariable : Variable
	{
		public GlobalVariable(IdContainer Container, PString Name, Type Type)
			: base(Container, Name, Type)
		{ }

		public override void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
		{
			if (Mode == GetAsmCodeMode.Data)
			{
				Comp.Label(AsmName);

				// Declares storage for the real type, filled from GlbInitVal.
				Type.RealType.Declare(Comp, GlbInitVal);
				Comp.Append("\n");
			}
		}

	}
	
	public class LocalVariable : Variable
	{
		public bool IsParameter;
		public bool PreAssigned;
		public bool RetVar;
		
		public LocalVariable(IdContainer Container, PString Name, Type Type)
			: base(Container, Name, Type)
		{ }
	}

	public class MemberVariable : Variable
	{
		public int Offset;

		public MemberVariable(IdContainer Container, PString Name, Type Type)
			: base(Container, Name, Type)
		{ }

	}
}
