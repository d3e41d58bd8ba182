using System;
using System.Collections.Generic;

namespace Compilers
{
	/// <summary>
	/// ExprRecognizer for the ~ operator.
	/// </summary>
	public class ComplementRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ComplementRecognizer()
		{
			NewLineRight = new string[] {"~"};
			Init();
		}

		/// <summary>
		/// Recognizes the given expression if it starts with the ~ operator.
		/// </summary>
		/// <param name="Code">Expression to be recognized.</param>
		/// <param name="PlugIn">The PlugIn where the expression has been parsed.</param>
		/// <param name="Ret">Recognized expression.</param>
		/// <returns></returns>
		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			if (Code.String.Length > 0 && Code.String[0] == '~')
			{
				// The last argument matches the operator's length: 1 here for "~", and 2 for "++"
				// and "--" below.
				Ret = Expressions.OneParamOpNode(Code, PlugIn, Operator.Complement, 1);
				if (Ret == null) return ExprRecognizerRes.Failed;
				return ExprRecognizerRes.Succeeded;
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}

	/// <summary>
	/// ExprRecognizer for the ++ and -- operators.
	/// </summary>
	public class IncDecRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public IncDecRecognizer()
		{
			Operators = new string[] {"++", "--"};
			NewLineLeft = Operators;
			Init();
		}

		/// <summary>
		/// Recognizes the given expression if it ends with either ++ or -- operator.
		/// </summary>
		/// <param name="Code">Expression to be recognized.</param>
		/// <param name="PlugIn">The PlugIn where the expression has been parsed.</param>
		/// <param name="Ret">Recognized expression.</param>
		/// <returns></returns>
		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			// Only the string's end is checked, so this recognizer handles the postfix form, as in
			// "i++".
			if (Code.String.EndsWith("++"))
			{
				Ret = Expressions.IncDecNode(Code, PlugIn, Operator.Add, 2);
				if (Ret == null) return ExprRecognizerRes.Failed;
				else return ExprRecognizerRes.DontCallNewNode;
			}
			else if (Code.String.EndsWith("--"))
			{
				Ret = Expressions.IncDecNode(Code, PlugIn, Operator.Subract, 2);
				if (Ret == null) return ExprRecognizerRes.Failed;
				else return ExprRecognizerRes.DontCallNewNode;
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}

	/// <summary>
	/// ExprRecognizer for the * operator.
	/// </summary>
	public class IndirectionRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public IndirectionRecognizer()
		{
			NewLineRight = new string[] {"*"};
			Init();
		}

		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			if (Code.String.Length > 0 && Code.String[0] == '*')
			{
				PString Expr = Code.TrimmedSubstring(1);
				ExpressionNode Node = Expressions.Recognize(Expr, PlugIn, true);
				if (Node == null) return ExprRecognizerRes.Failed;

				IdExpressionNode IdExpr = Node as IdExpressionNode;
				// When the operand names a type, "*T" builds the pointer type to T rather than
				// dereferencing a value.
				if (Node.Type is TypeOfType && IdExpr != null)
				{
					PointerType PType = (IdExpr.Id as Type).CreatePointerType(null, null);
					Ret = new IdExpressionNode(PType, Code);
					return ExprRecognizerRes.Succeeded;
				}
				else
				{
					Ret = Node.Indirection(PlugIn.State, PlugIn.Container, Code, PlugIn);
					if (Ret == null) return ExprRecognizerRes.Failed;
					else return ExprRecognizerRes.DontCallNewNode;
				}
			}
			
			return ExprRecognizerRes.UnknownOp;
		}
	}
	
	/// <summary>
	/// ExprRecognizer for the (...) and [...] operators.
	/// </summary>
	public class CallIndexRecognizer : ExprRecognizer
	{
		/// <summary>
		/// List containing the KeywordFuncRecognizers.
		/// </summary>
		public List<KeywordFuncRecognizer> Recognizers;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CallIndexRecognizer(List<KeywordFuncRecognizer> Recognizers)
		{
			this.Recognizers = Recognizers;
			Operators = new string[] {"(", "["};
			NewLineRight = Operators;
			Init();
		}

		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			FindRes Ops = StringHelper.Find(Code.String, Operators, Skip);
			// A bracket at position 0 has nothing before it to call or index, so it is left to
			// other recognizers.
			if (Ops.Position > 0)
			{
				CompilerState State = PlugIn.State;
				
				// ZPos is the matching closing bracket; -1 means the brackets are unbalanced, and
				// the error points at the opening one.
				int ZPos = BracketHelper.ZPos(Code.String, Ops.Position);
				if (ZPos == -1)
				{
					PString MError = Code.TrimmedSubstring(Ops.Position, 1);
					State.Messages.Add(MessageId.ZNumErr, MError);
					return ExprRecognizerRes.Failed;
				}
				// Text after the closing bracket, as in "f(x).y", is left to the later recognizers.
				if (ZPos != Code.StrLen - 1) return ExprRecognizerRes.UnknownOp;

				Operator Op;

				if (Ops.Index == 0) // (
					Op = Operator.Call;
				else if (Ops.Index == 1) // [
					Op = Operator.Index;
				else throw new Exception("ERROR");

				// -----
				PString LeftStr = Code.TrimmedSubstring(0, Ops.Position);
				// This drops both brackets. For "f(a,b)", Ops.Position is 1 and ZPos is 5, so
				// Substring(2, 3) gives "a,b".
				PString RightStr = Code.Substring(Ops.Position + 1, ZPos - Ops.Position - 1);
				
				List<PString> Params = Expressions.ConstructCallIndexParams(State, LeftStr, RightStr);
				
				if (Recognizers != null)
				{
					// Keyword functions get the first chance. The first result other than
					// UnknownOp ends recognition, and that includes Failed.
					foreach (KeywordFuncRecognizer r in Recognizers)
					{
						ExprRecognizerRes res = r.Recognize(Code, Params, PlugIn, ref Ret);
						if (res != ExprRecognizerRes.UnknownOp) return res;
					}
				}
				Ret = Expressions.CreateCallIndexExpr(Code, PlugIn, Op, Params);
				if (Ret == null) return ExprRecognizerRes.Failed;
				else return ExprRecognizerRes.DontCallNewNode;
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}
}
