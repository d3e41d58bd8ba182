using System;
using System.Collections.Generic;

namespace Compilers
	{	
	/// <summary>
	/// Handles built-in functions written as calls. Params[0] is the function name and the rest are
	/// its raw arguments.
	/// </summary>
	public abstract class KeywordFuncRecognizer
		{
		public abstract ExprRecognizerRes Recognize(PString Code, List<PString> Params, ExprPlugIn PlugIn, ref ExpressionNode Ret);
		}



	/// <summary>
	/// defined(name) turns into a constant bool that is true if the preprocessor knows a macro with
	/// that name.
	/// </summary>
	public class IsDefinedRecognizer: KeywordFuncRecognizer
		{
		public override ExprRecognizerRes Recognize(PString Code, List<PString> Params, ExprPlugIn PlugIn, ref ExpressionNode Ret)
			{
			if(Params[0].String == "defined")
				{
				if(Params.Count != 2)
					{
					PlugIn.State.Messages.Add(MessageId.ParamCount, Code);
					return ExprRecognizerRes.Failed;
					}


				bool Result = PlugIn.PreState.GetMacro(Params[1].String) != null;

				Ret = Expressions.GetBoolValue(PlugIn.Container, Result, Code);
				if(Ret == null)
					return ExprRecognizerRes.Failed;
				else
					return ExprRecognizerRes.Succeeded;
				}


			return ExprRecognizerRes.UnknownOp;
			}
		}



	public class SizeOfRecognizer: KeywordFuncRecognizer
		{
		public override ExprRecognizerRes Recognize(PString Code, List<PString> Params, ExprPlugIn PlugIn, ref ExpressionNode Ret)
			{
			if(Params[0].String == "sizeof")
				{
				CompilerState State = PlugIn.State;

				if(Params.Count != 2)
					{
					State.Messages.Add(MessageId.ParamCount, Code);
					return ExprRecognizerRes.Failed;
					}


				IdContainer Container = PlugIn.Container;




				// -1 means the identifier is neither a type nor a variable, so no size is known.
				int Size = -1;

				Identifier Id = Container.GetId<Identifier>(Params[1], GetIdMode.Everywhere);
				if(Id == null)
					return ExprRecognizerRes.Failed;



				// A type whose Size throws, such as the automatic type, raises
				// NotSupportedException here instead of reporting a message.
				if(Id is Type)
					Size = (Id as Type).Size;

				else if(Id is Variable)
					Size = (Id as Variable).Type.Size;


				if(Size == -1)
					{
					State.Messages.Add(MessageId.CannotGetSize, Params[1]);
					return ExprRecognizerRes.Failed;
					}






				Ret = Expressions.GetIntValue(PlugIn.Container, Size, Code);

				return ExprRecognizerRes.Succeeded;
				}


			return ExprRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Maps math function names to unary operators. atan2 is the only one that takes two arguments.
	/// </summary>
	public class MathFuncsRecognizer: KeywordFuncRecognizer
		{
		public override ExprRecognizerRes Recognize(PString Code, List<PString> Params, ExprPlugIn PlugIn, ref ExpressionNode Ret)
			{
			Operator Op;

			switch(Params[0].String)
				{
				case "abs":
					{
					Op = Operator.Abs;
					break;
					}
				case "sqrt":
					{
					Op = Operator.Sqrt;
					break;
					}
				case "sin":
					{
					Op = Operator.Sin;
					break;
					}
				case "cos":
					{
					Op = Operator.Cos;
					break;
					}
				case "tan":
					{
					Op = Operator.Tan;
					break;
					}
				case "atan":
					{
					Op = Operator.ATan;
					break;
					}
				case "atan2":
					{
					Op = Operator.ATan2;
					break;
					}
				case "asin":
					{
					Op = Operator.ASin;
					break;
					}
				case "acos":
					{
					Op = Operator.ACos;
					break;
					}
				default:
					{
					return ExprRecognizerRes.UnknownOp;
					}
				}



			int ReqParCount = 1;
			if(Op == Operator.ATan2)
				ReqParCount = 2;



			CompilerState State = PlugIn.State;
			// Params includes the name, so the expected count is ReqParCount + 1. For example,
			// atan2(y, x) needs 3 entries.
			if(Params.Count != (ReqParCount + 1))
				{
				State.Messages.Add(MessageId.ParamCount, Code);
				return ExprRecognizerRes.Failed;
				}




			List<ExpressionNode> Children = new List<ExpressionNode>();
			for(int i = 0; i < ReqParCount; i++)
				{
				ExpressionNode Node2 = Expressions.Recognize(Params[i + 1], PlugIn, true);
				if(Node2 == null)
					return ExprRecognizerRes.Failed;
				
				Children.Add(Node2);
				}


			// The node is returned unfinished, without NewNode or End, and is left for the caller
			// to process.
			Ret = new OpExpressionNode(Op, Children, Code);

			return ExprRecognizerRes.Succeeded;
			}
		}
	
	/// <summary>
	/// The parser's helpers that build expression trees.
	/// </summary>
	public static class Expressions
		{
		public static ExpressionNode NewExpressionTree(PString Code, ExprPlugIn PlugIn, bool End) { throw new NotImplementedException(); }
		public static ExpressionNode Recognize(PString Code, ExprPlugIn PlugIn, bool CallNewNode) { throw new NotImplementedException(); }
		public static ConstExpressionNode GetBoolValue(IdContainer Container, bool Value, PString Code) { throw new NotImplementedException(); }
		public static ConstExpressionNode GetBoolValue(BoolType Type, bool Value, PString Code) { throw new NotImplementedException(); }
		public static ConstExpressionNode GetFloatValue(IdContainer Container, double Value, PString Code) { throw new NotImplementedException(); }
		public static ConstExpressionNode GetIntValue(IdContainer Container, int Value, PString Code) { throw new NotImplementedException(); }
		public static ConstExpressionNode ConvStrToConst(CompilerState State, PString Code, string String, Type Type, IdContainer Container, int Radix, bool Neg) { throw new NotImplementedException(); }
		public static bool IsLiteral(string String) { throw new NotImplementedException(); }
		public static ExpressionNode GetLiteral(ExprPlugIn PlugIn, PString Code) { throw new NotImplementedException(); }
		public static ExpressionNode GetId(ExprPlugIn PlugIn, PString Code, IdContainer Container) { throw new NotImplementedException(); }
		public static bool IsCastString(CompilerState State, string String) { throw new NotImplementedException(); }
		public static FindRes Find2(CompilerState State, string String, string[] Operators, string[] Skip) { throw new NotImplementedException(); }
		public static int AsFindParamPosition(CompilerState State, string String) { throw new NotImplementedException(); }
		public static List<ExpressionNode> TwoParamOpNode(PString Code, FindRes Find, ExprPlugIn PlugIn) { throw new NotImplementedException(); }
		public static ExpressionNode OneParamOpNode(PString Code, ExprPlugIn PlugIn, Operator Op, int OpLength = 1) { throw new NotImplementedException(); }
		public static ExpressionNode IncDecNode(PString Code, ExprPlugIn PlugIn, Operator Op, int OpLength) { throw new NotImplementedException(); }
		public static List<ExpressionNode> CreateParamNodes(ExprPlugIn PlugIn, PString Code, ExpressionNode First, PString Params, int Count = -1) { throw new NotImplementedException(); }
		public static List<PString> ConstructCallIndexParams(CompilerState State, PString Left, PString Right) { throw new NotImplementedException(); }
		public static ExpressionNode CreateCallIndexExpr(PString Code, ExprPlugIn PlugIn, Operator Op, List<PString> Params) { throw new NotImplementedException(); }
		public static ExpressionNode CreateCallIndexExpr(PString Code, ExprPlugIn PlugIn, Operator Op, List<ExpressionNode> Params) { throw new NotImplementedException(); }
		public static ExpressionNode CreateFuncCallNode(PString Code, ExprPlugIn PlugIn) { throw new NotImplementedException(); }
		}
}
