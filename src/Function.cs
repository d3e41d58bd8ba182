/*
 * Represents functions, member functions and constructors as identifiers whose GetAsmCode emits a
 * label and the body code only in code mode.
 */
using System;
using System.Linq;

namespace Compilers
{
	public class Function : Identifier
	{
		public FuncScopeNode FunctionScope;
		public FunctionType Type;

		public Function(IdContainer Container, PString Name, FunctionType Type, FuncScopeNode Scope = null)
			: base(Container, Name)
		{
			this.Type = Type;
			this.FunctionScope = Scope;
		}

		public override void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
		{
			// Without a FunctionScope there is no body, so nothing is emitted, not even the label.
			if (Mode == GetAsmCodeMode.Code && FunctionScope != null)
			{
				Comp.Label(this.AsmName);

				// The body text comes whole from FunctionScope, right after the AsmName label.
				Comp.Append(FunctionScope.GetFunctionCode());
				Comp.Append("\n");
			}
		}
	}

	public class MemberFunction : Function
	{
		public int Offset = -1;

		public MemberFunction(IdContainer Container, PString Name, FunctionType Type, FuncScopeNode Scope)
			: base(Container, Name, Type, Scope)
		{ }
	}

	public class ConstructorFunction : Function
	{
		public ConstructorFunction(IdContainer Container, PString Name, FunctionType Type, FuncScopeNode Scope)
			: base(Container, Name, Type, Scope)
		{ }
	}
}
