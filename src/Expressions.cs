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



				// The automatic type has no size, so its Size is not read and CannotGetSize is
				// reported.
				if(Id is Type && !((Id as Type).RealType is AutomaticType))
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
				ExpressionNode Arg = Expressions.Recognize(Params[i + 1], PlugIn, true);
				if(Arg == null)
					return ExprRecognizerRes.Failed;
				
				Children.Add(Arg);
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
		#region Expression trees

		/// <summary>
		/// Parses a whole expression: starts the plug-ins, recognizes the text and, with End, lets
		/// the plug-ins finish the root. Null on any failure.
		/// </summary>
		public static ExpressionNode NewExpressionTree(PString Code, ExprPlugIn PlugIn, bool End)
			{
			if(!PlugIn.Begin())
				return null;

			ExpressionNode Ret = Recognize(Code, PlugIn, true);
			if(Ret == null)
				return null;

			if(End)
				Ret = PlugIn.End(Ret);

			return Ret;
			}


		/// <summary>
		/// Recognizes one sub-expression. Brackets around the whole text are removed first. A
		/// Succeeded node goes through NewNode only when CallNewNode is set.
		/// </summary>
		public static ExpressionNode Recognize(PString Code, ExprPlugIn PlugIn, bool CallNewNode)
			{
			CompilerState State = PlugIn.State;
			Code = Code.Trim();

			// "((a))" becomes "a"; "(a) + (b)" is left as it is.
			PString Inner = BracketHelper.TrimOneBracket(Code);
			while(Inner.StrLen != Code.StrLen)
				{
				Code = Inner;
				Inner = BracketHelper.TrimOneBracket(Code);
				}


			if(Code.StrLen == 0)
				{
				State.Messages.Add(MessageId.DeficientExpr, Code);
				return null;
				}


			if(!ChkBrackets(State, Code))
				return null;


			ExpressionNode Ret = null;
			ExprRecognizerRes Res = PlugIn.Recognizer.Recognize(Code, PlugIn, ref Ret);

			if(Res == ExprRecognizerRes.UnknownOp)
				{
				State.Messages.Add(MessageId.UnknownOp, Code);
				return null;
				}

			else if(Res == ExprRecognizerRes.Failed || Ret == null)
				return null;

			else if(Res == ExprRecognizerRes.Succeeded && CallNewNode)
				return PlugIn.NewNode(Ret);

			return Ret;
			}


		/// <summary>
		/// Reports ZNumErr at the first bracket without a partner. Brackets in string and character
		/// literals are not counted.
		/// </summary>
		private static bool ChkBrackets(CompilerState State, PString Code)
			{
			string String = Code.String;
			Stack<int> Open = new Stack<int>();
			char Quote = '\0';

			for(int i = 0; i < String.Length; i++)
				{
				char c = String[i];
				if(Quote != '\0')
					{
					if(c == Quote)
						Quote = '\0';
					}

				else if(c == '"' || c == '\'')
					Quote = c;

				else if(c == '(' || c == '[' || c == '{')
					Open.Push(i);

				else if(c == ')' || c == ']' || c == '}')
					{
					// A closing bracket of another kind than the last open one has no partner.
					if(Open.Count == 0 || BracketPair(String[Open.Peek()]) != c)
						{
						State.Messages.Add(MessageId.ZNumErr, Code.Substring(i, 1));
						return false;
						}

					Open.Pop();
					}
				}


			if(Open.Count > 0)
				{
				State.Messages.Add(MessageId.ZNumErr, Code.Substring(Open.Peek(), 1));
				return false;
				}

			return true;
			}


		private static char BracketPair(char Open)
			{
			if(Open == '(') return ')';
			if(Open == '[') return ']';
			return '}';
			}

		#endregion
		#region Constants

		public static ConstExpressionNode GetBoolValue(IdContainer Container, bool Value, PString Code)
			{
			return GetBoolValue(Container.GlobalScope.BoolType as BoolType, Value, Code);
			}


		public static ConstExpressionNode GetBoolValue(BoolType Type, bool Value, PString Code)
			{
			return new ConstExpressionNode(Type, Value, Code);
			}


		/// <summary>
		/// A constant of the 8 byte float type (double).
		/// </summary>
		public static ConstExpressionNode GetFloatValue(IdContainer Container, double Value, PString Code)
			{
			return new ConstExpressionNode(Container.GetType(typeof(FloatType), 8), Value, Code);
			}


		/// <summary>
		/// A constant of the 4 byte signed type (int).
		/// </summary>
		public static ConstExpressionNode GetIntValue(IdContainer Container, int Value, PString Code)
			{
			return new ConstExpressionNode(Container.GetType(typeof(SignedType), 4), (long)Value, Code);
			}


		/// <summary>
		/// Parses the digits of String in Radix into a constant of Type. A fraction or an exponent
		/// (radix 10 only) gives a float value. Without a Type, an integer gets the first of int,
		/// long and ulong that holds it, and a fraction gets double; Container is needed then.
		/// Neg negates the value. Other types than numbers give null without a message.
		/// </summary>
		public static ConstExpressionNode ConvStrToConst(CompilerState State, PString Code, string String, Type Type, IdContainer Container, int Radix, bool Neg)
			{
			Type RealType = Type == null ? null : Type.RealType;

			if(Radix == 10 && IsFloatLiteral(String))
				{
				if(RealType is NonFltNumType)
					{
					State.Messages.Add(MessageId.LitType, Code, Type.Name.String);
					return null;
					}


				double Value;
				if(!double.TryParse(String, System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out Value))
					{
					State.Messages.Add(MessageId.ConstNumErr, Code);
					return null;
					}


				if(Neg)
					Value = -Value;

				if(Type == null)
					Type = RealType = Container.GetType(typeof(FloatType), 8);

				if(RealType is FloatType)
					return NewFloatConst(State, Code, Type, Value);

				return null;
				}


			System.Numerics.BigInteger Num;
			if(String.Length == 0 || !StringHelper.ConvertToDec(String, Radix, LetterCase.Both, out Num) || !DigitsInRadix(String, Radix))
				{
				State.Messages.Add(MessageId.ConstNumErr, Code);
				return null;
				}


			if(Neg)
				Num = -Num;

			if(Type == null)
				{
				// The smallest of int, long and ulong that holds the value.
				Type = Container.GetType(typeof(SignedType), 4);
				if(!InRange(Type, Num))
					Type = Container.GetType(typeof(SignedType), 8);

				if(!InRange(Type, Num))
					Type = Container.GetType(typeof(UnsignedType), 8);

				RealType = Type;
				}


			if(RealType is FloatType)
				return NewFloatConst(State, Code, Type, (double)Num);

			else if(RealType is NonFltNumType)
				{
				if(!InRange(RealType, Num))
					{
					State.Messages.Add(MessageId.ConstOutOfRange, Code);
					return null;
					}


				if(RealType is SignedType)
					return new ConstExpressionNode(Type, (long)Num, Code);
				else
					return new ConstExpressionNode(Type, (ulong)Num, Code);
				}

			return null;
			}


		/// <summary>
		/// A 4 byte float keeps only float precision, as ConvertFloat does. A value too large for
		/// the type is reported as ConstOutOfRange.
		/// </summary>
		private static ConstExpressionNode NewFloatConst(CompilerState State, PString Code, Type Type, double Value)
			{
			if(Type.RealType.Size == 4)
				Value = (float)Value;

			if(double.IsInfinity(Value))
				{
				State.Messages.Add(MessageId.ConstOutOfRange, Code);
				return null;
				}

			return new ConstExpressionNode(Type, Value, Code);
			}


		private static bool InRange(Type Type, System.Numerics.BigInteger Value)
			{
			NonFltNumType Num = Type as NonFltNumType;
			return Value >= Num.MinValue && Value <= Num.MaxValue;
			}


		/// <summary>
		/// ConvertToDec does not check the digits against the radix, so "9" would pass at radix 8.
		/// </summary>
		private static bool DigitsInRadix(string String, int Radix)
			{
			foreach(char c in String)
				{
				int Digit = char.IsDigit(c) ? c - '0' : char.ToLowerInvariant(c) - 'a' + 10;
				if(Digit >= Radix)
					return false;
				}

			return true;
			}


		/// <summary>
		/// Digits with a fraction or an exponent or both: "1.5", "2e10", "1.5e-3".
		/// </summary>
		private static bool IsFloatLiteral(string String)
			{
			int i = SkipDigits(String, 0);
			if(i == 0)
				return false;

			bool Float = false;
			if(i < String.Length && String[i] == '.')
				{
				int j = SkipDigits(String, i + 1);
				if(j == i + 1)
					return false;

				i = j;
				Float = true;
				}


			if(i < String.Length && (String[i] == 'e' || String[i] == 'E'))
				{
				i++;
				if(i < String.Length && (String[i] == '+' || String[i] == '-'))
					i++;

				int j = SkipDigits(String, i);
				if(j == i)
					return false;

				i = j;
				Float = true;
				}

			return Float && i == String.Length;
			}


		private static int SkipDigits(string String, int Index)
			{
			while(Index < String.Length && char.IsDigit(String[Index]))
				Index++;

			return Index;
			}


		/// <summary>
		/// Whether the whole text is one literal: a decimal, hex (0x..) or binary (0b..) integer, a
		/// float ("1.5", "2e10"), a character ('a'), a string ("abc"), true, false or null.
		/// </summary>
		public static bool IsLiteral(string String)
			{
			int Len = String.Length;
			if(Len == 0)
				return false;

			if(String == "true" || String == "false" || String == "null")
				return true;

			if(String[0] == '"')
				return Len >= 2 && String[Len - 1] == '"' && String.IndexOf('"', 1) == Len - 1;

			if(String[0] == '\'')
				return Len == 3 && String[2] == '\'';

			if(Len > 2 && String[0] == '0' && (String[1] == 'x' || String[1] == 'X'))
				{
				for(int i = 2; i < Len; i++)
					if(!Uri.IsHexDigit(String[i]))
						return false;

				return true;
				}


			if(Len > 2 && String[0] == '0' && (String[1] == 'b' || String[1] == 'B'))
				{
				for(int i = 2; i < Len; i++)
					if(String[i] != '0' && String[i] != '1')
						return false;

				return true;
				}


			return SkipDigits(String, 0) == Len || IsFloatLiteral(String);
			}


		/// <summary>
		/// Builds the constant of a literal accepted by IsLiteral. The node is not passed through
		/// NewNode.
		/// </summary>
		public static ExpressionNode GetLiteral(ExprPlugIn PlugIn, PString Code)
			{
			CompilerState State = PlugIn.State;
			IdContainer Container = PlugIn.Container;
			GlobalScopeNode Global = Container.GlobalScope;
			string String = Code.String;

			if(String == "true")
				return GetBoolValue(Container, true, Code);

			else if(String == "false")
				return GetBoolValue(Container, false, Code);

			else if(String == "null")
				return new ConstExpressionNode(Global.AutoType, 0ul, Code);

			else if(String[0] == '"')
				return new ConstExpressionNode(Global.CStrType, String.Substring(1, String.Length - 2), Code);

			else if(String[0] == '\'')
				{
				Type CharType = null;
				foreach(NumberType Item in Global.NumTypes)
					if(Item.Name.String == "char")
						CharType = Item;

				// The char type holds one byte.
				if(String[1] > 255)
					{
					State.Messages.Add(MessageId.ConstOutOfRange, Code);
					return null;
					}

				return new ConstExpressionNode(CharType, (ulong)String[1], Code);
				}

			else if(String.Length > 2 && String[0] == '0' && (String[1] == 'x' || String[1] == 'X'))
				return ConvStrToConst(State, Code, String.Substring(2), null, Container, 16, false);

			else if(String.Length > 2 && String[0] == '0' && (String[1] == 'b' || String[1] == 'B'))
				return ConvStrToConst(State, Code, String.Substring(2), null, Container, 2, false);

			return ConvStrToConst(State, Code, String, null, Container, 10, false);
			}

		#endregion
		#region Names and operators

		/// <summary>
		/// Turns a name into a node. The container may resolve it itself (enum values inside an
		/// enum body); otherwise a StrExpressionNode is left for the plug-ins to resolve.
		/// </summary>
		public static ExpressionNode GetId(ExprPlugIn PlugIn, PString Code, IdContainer Container)
			{
			if(Container == null)
				Container = PlugIn.Container;

			ExpressionNode Ret = Container.GetExprRec(Code, PlugIn);
			if(Ret != null)
				return Ret;

			return PlugIn.NewNode(new StrExpressionNode(Code));
			}


		/// <summary>
		/// "(type)operand": the bracket at the start closes before the end, and its content has the
		/// shape of a type name: an identifier (dots allowed), optionally after "ref", optionally
		/// followed by '*'s. An operand starting with '.', '[', '?' or "->", or a lone "++" or "--",
		/// belongs to the bracket instead.
		/// </summary>
		public static bool IsCastString(CompilerState State, string String)
			{
			if(String.Length == 0 || String[0] != '(')
				return false;

			int End = BracketHelper.ZPos(String, 0, false);
			if(End == -1 || End >= String.Length - 1)
				return false;


			string Operand = String.Substring(End + 1).Trim();
			if(Operand.Length == 0 || Operand[0] == '.' || Operand[0] == '[' || Operand[0] == '?' ||
				Operand.StartsWith("->") || Operand == "++" || Operand == "--")
				return false;


			string Name = String.Substring(1, End - 1).Trim();
			if(StringHelper.StartsWith(Name, "ref", true, null))
				Name = Name.Substring(3).Trim();

			Name = Name.TrimEnd('*', ' ', '\t');

			foreach(string Part in Name.Split('.'))
				if(!Helper.IsValidIdentifierName(Part))
					return false;

			return true;
			}


		/// <summary>
		/// Finds the binary operator to split at: the rightmost occurrence outside brackets and
		/// strings, so the operators are left-associative. An occurrence at the start, after another
		/// operator or after an opening bracket is unary and skipped, as is the sign of an exponent
		/// in "1e-5".
		/// </summary>
		public static FindRes Find2(CompilerState State, string String, string[] Operators, string[] Skip)
			{
			foreach(FindRes Res in StringHelper.EnumFind(String, Operators, Skip, true, false, null, true))
				{
				int i = Res.Position - 1;
				while(i >= 0 && char.IsWhiteSpace(String[i]))
					i--;

				if(i < 0)
					continue;

				char c = String[i];
				bool Operand = StringHelper.IsIdChar(c) || c == ')' || c == ']' || c == '}' || c == '"' || c == '\'';
				if(Operand && !IsExponentSign(String, Res.Position))
					return Res;
				}

			return new FindRes(-1, -1, null);
			}


		/// <summary>
		/// Whether the character at Pos is the '+' or '-' of a decimal literal's exponent.
		/// </summary>
		private static bool IsExponentSign(string String, int Pos)
			{
			char c = String[Pos];
			if((c != '+' && c != '-') || Pos < 2 || (String[Pos - 1] != 'e' && String[Pos - 1] != 'E'))
				return false;

			int Start = Pos - 1;
			while(Start > 0 && (StringHelper.IsIdChar(String[Start - 1]) || String[Start - 1] == '.'))
				Start--;

			string Number = String.Substring(Start, Pos - 1 - Start);
			if(Number.Length == 0 || !char.IsDigit(Number[0]))
				return false;

			// In "0x1e+2" the 'e' is a hex digit.
			return Number.Length < 2 || (Number[1] != 'x' && Number[1] != 'X');
			}


		/// <summary>
		/// For a base initializer line such as ": base(x, y)", the index of the bracket of the
		/// parameters; -1 when the line does not end in a bracket.
		/// </summary>
		public static int AsFindParamPosition(CompilerState State, string String)
			{
			int Pos = StringHelper.Find(String, '(', true, false);
			if(Pos <= 0 || BracketHelper.ZPos(String, Pos, false) != String.TrimEnd().Length - 1)
				return -1;

			return Pos;
			}


		/// <summary>
		/// Recognizes the operands on both sides of the found operator. A missing one is reported
		/// as DeficientExpr.
		/// </summary>
		public static List<ExpressionNode> TwoParamOpNode(PString Code, FindRes Find, ExprPlugIn PlugIn)
			{
			PString Left = Code.TrimmedSubstring(0, Find.Position);
			PString Right = Code.TrimmedSubstring(Find.Position + Find.String.Length);
			if(Left.StrLen == 0 || Right.StrLen == 0)
				{
				PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code);
				return null;
				}


			ExpressionNode LeftNode = Recognize(Left, PlugIn, true);
			if(LeftNode == null)
				return null;

			ExpressionNode RightNode = Recognize(Right, PlugIn, true);
			if(RightNode == null)
				return null;

			return new List<ExpressionNode>() {LeftNode, RightNode};
			}


		/// <summary>
		/// A prefix operator: the operand after the first OpLength characters, wrapped in an Op
		/// node that has not been through NewNode yet.
		/// </summary>
		public static ExpressionNode OneParamOpNode(PString Code, ExprPlugIn PlugIn, Operator Op, int OpLength = 1)
			{
			PString Rest = Code.TrimmedSubstring(OpLength);
			if(Rest.StrLen == 0)
				{
				PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code);
				return null;
				}


			ExpressionNode Child = Recognize(Rest, PlugIn, true);
			if(Child == null)
				return null;

			return new OpExpressionNode(Op, new List<ExpressionNode>() {Child}, Code);
			}


		/// <summary>
		/// Postfix "i++" and "i--" become "i = i + 1" and "i = i - 1". The operand node is shared
		/// by both operators, as in compound assignment. Every node is passed through NewNode.
		/// </summary>
		public static ExpressionNode IncDecNode(PString Code, ExprPlugIn PlugIn, Operator Op, int OpLength)
			{
			PString Operand = Code.TrimmedSubstring(0, Code.StrLen - OpLength);
			if(Operand.StrLen == 0)
				{
				PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code);
				return null;
				}


			ExpressionNode Dst = Recognize(Operand, PlugIn, true);
			if(Dst == null)
				return null;

			ExpressionNode One = PlugIn.NewNode(Dst.Type.RealType is NonFltNumType ? new ConstExpressionNode(Dst.Type, 1, Code) : GetIntValue(PlugIn.Container, 1, Code));
			if(One == null)
				return null;

			List<ExpressionNode> Children = new List<ExpressionNode>() {Dst, One};
			ExpressionNode Value = PlugIn.NewNode(new OpExpressionNode(Op, Children, Code));
			if(Value == null)
				return null;

			Children = new List<ExpressionNode>() {Dst, Value};
			return PlugIn.NewNode(new OpExpressionNode(Operator.Assignment, Children, Code));
			}

		#endregion
		#region Calls

		/// <summary>
		/// Recognizes the comma separated Params after First (when given). Count, when not -1, is
		/// the number of parameters Params must hold.
		/// </summary>
		public static List<ExpressionNode> CreateParamNodes(ExprPlugIn PlugIn, PString Code, ExpressionNode First, PString Params, int Count = -1)
			{
			CompilerState State = PlugIn.State;
			List<ExpressionNode> Ret = new List<ExpressionNode>();
			if(First != null)
				Ret.Add(First);

			List<PString> Strings = new List<PString>();
			Params = Params.Trim();
			if(Params.StrLen > 0 && !State.OpRecognizer.GetRecognizer<ArgRecognizer>().SplitArgs(State, Params, Strings))
				return null;


			if(Count != -1 && Strings.Count != Count)
				{
				State.Messages.Add(MessageId.ParamCount, Code);
				return null;
				}


			foreach(PString Item in Strings)
				{
				ExpressionNode Node = Recognize(Item, PlugIn, true);
				if(Node == null)
					return null;

				Ret.Add(Node);
				}

			return Ret;
			}


		/// <summary>
		/// The text before the bracket followed by the raw arguments inside it. A missing argument
		/// ("f(a,,b)") is reported, but the list is still returned, because the keyword function
		/// recognizers read Params[0].
		/// </summary>
		public static List<PString> ConstructCallIndexParams(CompilerState State, PString Left, PString Right)
			{
			List<PString> Ret = new List<PString>() {Left};

			Right = Right.Trim();
			if(Right.StrLen > 0)
				State.OpRecognizer.GetRecognizer<ArgRecognizer>().SplitArgs(State, Right, Ret);

			return Ret;
			}


		/// <summary>
		/// Params[0] is the function or the array, the rest are the arguments or indices.
		/// </summary>
		public static ExpressionNode CreateCallIndexExpr(PString Code, ExprPlugIn PlugIn, Operator Op, List<PString> Params)
			{
			if(Op == Operator.Index && Params.Count < 2)
				{
				PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code);
				return null;
				}


			List<ExpressionNode> Nodes = new List<ExpressionNode>();
			foreach(PString Item in Params)
				{
				ExpressionNode Node = Recognize(Item, PlugIn, true);
				if(Node == null)
					return null;

				Nodes.Add(Node);
				}

			return CreateCallIndexExpr(Code, PlugIn, Op, Nodes);
			}


		/// <summary>
		/// Builds the Call or Index node from the callee or array and its arguments, through
		/// NewNode.
		/// </summary>
		public static ExpressionNode CreateCallIndexExpr(PString Code, ExprPlugIn PlugIn, Operator Op, List<ExpressionNode> Params)
			{
			return PlugIn.NewNode(new OpExpressionNode(Op, Params, Code));
			}


		/// <summary>
		/// A statement that must be a function call. A bare name is called without arguments; any
		/// other expression than a call is reported as NotExpected.
		/// </summary>
		public static ExpressionNode CreateFuncCallNode(PString Code, ExprPlugIn PlugIn)
			{
			if(!PlugIn.Begin())
				return null;

			ExpressionNode Node = Recognize(Code, PlugIn, true);
			if(Node == null)
				return null;


			OpExpressionNode OpNode = Node as OpExpressionNode;
			if(OpNode == null || OpNode.Operator != Operator.Call)
				{
				if(!Helper.IsValidIdentifierName(Code.Trim().String))
					{
					PlugIn.State.Messages.Add(MessageId.NotExpected, Code);
					return null;
					}


				Node = CreateCallIndexExpr(Code, PlugIn, Operator.Call, new List<ExpressionNode>() {Node});
				if(Node == null)
					return null;
				}

			return PlugIn.End(Node);
			}

		#endregion
		}
}
