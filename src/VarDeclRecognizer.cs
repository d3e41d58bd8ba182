/*
 * Recognizes a declaration written as a type, whitespace and a name. It splits the code at a
 * whitespace match and hands both parts to PlugIn.DeclareVariable.
 */
using System;

namespace Compilers
{
	/// <summary>
	/// ExprRecognizer for declaring a variable.
	/// </summary>
	public class VarDeclRecognizer : ExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public VarDeclRecognizer()
		{
			Operators = new string[] {" ", "\t", "\r", "\n"};
			Init();
		}

		/// <summary>
		/// See the base class (ExprRecognizer) for documentation.
		/// </summary>
		public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret)
		{
			FindRes Position = StringHelper.Find(Code.String, Operators, null, true);
			if (Position.Position != -1)
			{
				// For "int x", Id is "x" and Type is "int". A trailing part that is not a valid
				// name returns UnknownOp, not an error.
				PString Id = Code.TrimmedSubstring(Position.Position);
				if (!Helper.IsValidIdentifierName(Id.String))
				{
					return ExprRecognizerRes.UnknownOp;
				}
				
				PString Type = Code.TrimmedSubstring(0, Position.Position);
				
				Ret = PlugIn.DeclareVariable(Code, Type, Id);
				if (Ret == null) return ExprRecognizerRes.Failed;
				
				return ExprRecognizerRes.DontCallNewNode;
			}
			else return ExprRecognizerRes.UnknownOp;
		}
	}
}
