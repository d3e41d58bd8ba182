/*
 * Declares the delegate types and enums shared across the compiler. Recognizers report outcomes
 * through ExprRecognizerRes, and expression nodes are tagged with Operator values. Three enums are
 * flag sets whose combined members are the bitwise OR of their single members.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	public delegate ExpressionNode BEFunc();

	public enum CallConv
	{
		StdCall = 0,
		CDecl = 1,
		AsCall = 2,
	}

	public delegate void CodeCondBranchFunc(Compiler Compiler);
	public delegate bool CommFunc(CodeScopeNode Scope);

	public enum CommRecognizerRes
	{
		UnknownOp = 0,
		Succeeded = 1,
		Failed = 2,
	}

	public enum ConditionRes
	{
		True = 0,
		Unknown = 1,
		False = 2,
	}

	public enum ConstDataType
	{
		Signed = 0,
		Unsigned = 1,
		Double = 2,
		String = 3,
	}

	/// <summary>
	/// UnknownOp lets the caller try other recognizers. In the recognizers shown, Succeeded
	/// accompanies a node not yet passed through PlugIn.NewNode. DontCallNewNode accompanies nodes
	/// already produced by a helper such as Indirection, DeclareVariable or GetNode.
	/// </summary>
	public enum ExprRecognizerRes
	{
		UnknownOp = 0,
		DontCallNewNode = 1,
		Succeeded = 2,
		Failed = 3,
	}

	public delegate ExpressionNode ExtractTupleOpFunc(int Index, List<ExpressionNode> Ch);
	public delegate bool ForEachLineFunc(PString Line, int LineIndex);

	public enum GetAsmCodeMode
	{
		Code = 0,
		Data = 1,
	}

	public enum GetIdMode
	{
		Scope = 0,
		Function = 1,
		Everywhere = 2,
	}

	public enum GetNodePosMode
	{
		Default = 0,
		StrOnly = 1,
		RetNull = 2,
	}

	public enum ImageFormat
	{
		GUI = 0,
		Console = 1,
		AsDLL = 2,
		DLL = 3,
		MSCoff = 4,
	}

	/// <summary>
	/// Both = 3 = Lower | Upper.
	/// </summary>
	[Flags]
	public enum LetterCase
	{
		Lower = 1,
		Upper = 2,
		Both = 3,
	}

	public enum MessageSeverity
	{
		Error = 0,
		Warning = 1,
		Info = 2,
	}

	public enum ModifierType
	{
		Static = 0,
		Final = 1,
		Public = 2,
		Private = 3,
		Protected = 4,
		StdCall = 5,
		CDecl = 6,
		AsCall = 7,
		AsmName = 8,
	}

	/// <summary>
	/// NodesnLinked = 5 = Nodes (1) | Linked (4), leaving Linking out.
	/// </summary>
	[Flags]
	public enum NodeEnumMode
	{
		Nodes = 1,
		Linking = 2,
		Linked = 4,
		NodesnLinked = 5,
	}

	public delegate bool OnVarCreatedFunc(Variable Var);

	public enum Operator
	{
		Nothing = 0,
		Assignment = 1,
		/// <summary>
		/// Condition nodes take three children in the order test, value if true, value if false, as
		/// the ?? and ?. recognizers build them.
		/// </summary>
		Condition = 2,
		CreateTuple = 3,
		New = 4,
		Ref = 5,
		Indirection = 6,
		Call = 7,
		Index = 8,
		/// <summary>
		/// Member nodes have two children, the object and an IdExpressionNode for the member; -&gt;
		/// produces Indirection on the left followed by Member, so no separate arrow operator
		/// exists.
		/// </summary>
		Member = 9,
		Neg = 10,
		Not = 11,
		Address = 12,
		Complement = 13,
		And = 14,
		Or = 15,
		Xor = 16,
		Less = 17,
		Greater = 18,
		Equal = 19,
		Nonequal = 20,
		LessEqual = 21,
		GreaterEqual = 22,
		Add = 23,
		Subract = 24,
		Multiply = 25,
		Divide = 26,
		Modolus = 27,
		ShiftLeft = 28,
		ShiftRight = 29,
		BitwiseAnd = 30,
		BitwiseOr = 31,
		BitwiseXor = 32,
		Abs = 33,
		Sqrt = 34,
		Sin = 35,
		Cos = 36,
		Tan = 37,
		ATan = 38,
		ATan2 = 39,
		ASin = 40,
		ACos = 41,
	}

	public enum PlugInRes
	{
		Failed = 0,
		Succeeded = 1,
		Ready = 2,
	}

	public enum PreprocessorRes
	{
		Succeed = 0,
		Failed = 1,
		NotPreprocLine = 2,
	}

	public delegate void ReplaceJumpsFunc(Compiler Compiler);
	public delegate ExpressionNode ReplaceNodeFunc(ExpressionNode Node);
	public delegate ExpressionNode ReplaceVarsFunc(string Name);

	public enum ScopeRelation
	{
		Or = 0,
		And = 1,
		Other = 2,
	}

	public enum TypeConversion
	{
		Automatic = 0,
		Convertable = 1,
		Nonconvertable = 2,
	}

	public enum TypeDeclRes
	{
		Failed = 0,
		UnkownTypeDef = 1,
		Succeeded = 2,
	}

	public enum TypeDeclType
	{
		Enum = 0,
		Flag = 1,
		Class = 2,
		Struct = 3,
		TypeDef = 4,
	}

	public enum VarConvMode
	{
		Nothing = 0,
		Normal = 1,
		Assignment = 2,
	}

	/// <summary>
	/// GRegMem = 3 = Memory | GeneralReg and SSEMem = 5 = Memory | SSEReg.
	/// </summary>
	[Flags]
	public enum x86DataCalcPos
	{
		Memory = 1,
		GeneralReg = 2,
		SSEReg = 4,
		GRegMem = 3,
		SSEMem = 5,
	}
}
