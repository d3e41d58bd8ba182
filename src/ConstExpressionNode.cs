/*
 * Represents a constant in an expression tree as a language Type paired with a ConstData value,
 * and exposes typed views of that value. ConvertTo turns a constant into another type by sending
 * it to a private converter chosen by its current type. It reports a message when the converter
 * returns null and trims integer results to the target size with Wrap. DoOps folds an operator
 * node whose children are constants, choosing an ops helper by the first operand's type and
 * wrapping signed and unsigned results the same way. Each ops helper throws
 * NotImplementedException for an operator it lacks.
 */
using System;
using System.Collections.Generic;

namespace Compilers {
	public class ConstExpressionNode : ExpressionNode {
		/// <summary>
		/// Stored by reference: the ConstData constructor and Copy share one instance between nodes
		/// rather than duplicating the buffer.
		/// </summary>
		public ConstData Value;

		public ulong Unsigned {
			get {
				return Value.UnsignedData;
			}
		}

		public long Signed {
			get {
				return Value.SignedData;
			}
		}

		/// <summary>
		/// Reads the stored bits as a double without looking at the tag; CDouble is the view that
		/// converts an integer or string value numerically.
		/// </summary>
		public double Double {
			get {
				return Value.DoubleData;
			}
		}

		public double CDouble {
			get {
				return Value.CDoubleData;
			}
		}

		/// <summary>
		/// Null for numeric constants, because ConstData assigns it only under a string tag.
		/// </summary>
		public string String {
			get {
				return Value.String;
			}
		}

		/// <summary>
		/// A constant condition is settled at compile time as True or False; a non-bool constant
		/// throws through Bool.
		/// </summary>
		public override ConditionRes ConditionResult {
			get {
				if (Bool)
					return ConditionRes.True;
				else
					return ConditionRes.False;
			}
		}

		/// <summary>
		/// Any stored value other than FalseVal counts as true, not only the bool type's own true
		/// value.
		/// </summary>
		public bool Bool {
			get {
				if (Type is BoolType)
					return Unsigned != (Type as BoolType).FalseVal;
				throw new Exception("Not boolean type");
			}
		}

		public ConstExpressionNode(Type Type, ConstData Value, PString Code) : base(Code) {
			this.Type = Type;
			this.Value = Value;
		}

		public ConstExpressionNode(Type Type, ulong Value, PString Code) : base(Code) {
			this.Type = Type;
			this.Value = new ConstData(Value);
		}

		public ConstExpressionNode(Type Type, long Value, PString Code) : base(Code) {
			this.Type = Type;
			this.Value = new ConstData(Value);
		}

		public ConstExpressionNode(Type Type, double Value, PString Code) : base(Code) {
			this.Type = Type;
			this.Value = new ConstData(Value);
		}

		public ConstExpressionNode(Type Type, string Value, PString Code) : base(Code) {
			this.Type = Type;
			this.Value = new ConstData(Value);
		}

		/// <summary>
		/// The node takes the bool type's own TrueData or FalseData instance, so every node built
		/// here for that type shares one ConstData; a non-bool type throws.
		/// </summary>
		public ConstExpressionNode(Type Type, bool Value, PString Code) : base(Code) {
			if (Type is BoolType) {
				BoolType BoolType = Type as BoolType;
				this.Type = Type;
				this.Value = Value ? BoolType.TrueData : BoolType.FalseData;
			}
			else
				throw new Exception("Not boolean type");
		}

		/// <summary>
		/// A null Code keeps this node's source text; the copy shares Value and goes through Func,
		/// whose return value is what the caller gets.
		/// </summary>
		public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func) {
			if (Code == null)
				Code = this.Code;
			if (Value != null)
				return Func(new ConstExpressionNode(Type, Value, Code));
			if (String != null)
				return Func(new ConstExpressionNode(Type, String, Code));
			throw new Exception("Unknown constant type");
		}

		/// <summary>
		/// Formats by the language type rather than the ConstData tag: a bool compares against
		/// FalseVal, an enum prints the name of the member found for its value, and an unlisted
		/// type throws.
		/// </summary>
		public override string ToString() {
			if (Type is SignedType)
				return Signed.ToString();
			else if (Type is UnsignedType)
				return Unsigned.ToString();
			else if (Type is FloatType)
				return Double.ToString();
			else if (Type is BoolType)
				return ((Type as BoolType).FalseVal != Unsigned).ToString();
			else if (Type is EnumType)
				return (Type as EnumType).GetValue(Unsigned).Name;
			else if (Type is ConstStringType)
				return String;
			else if (Type is AutomaticType) {
				// A zero automatic-typed constant prints as null; any other value prints as its
				// number.
				if (Unsigned != 0)
					return Unsigned.ToString();
				return "null";
			}
			else if (Type is PointerType)
				return Unsigned.ToString();
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Only the listed kinds of this constant's own type have converters; any other, such as a
		/// pointer, comes back as this same node, unconverted and unwrapped.
		/// </summary>
		public ConstExpressionNode ConvertTo(CompilerState State, Type To) {
			ConstExpressionNode Node;
			// An alias converts as the type it names.
			Type Real = To.RealType;
			if (Type is EnumType)
				Node = ConvertEnum(Real);
			else if (Type is SignedType)
				Node = ConvertSigned(Real);
			else if (Type is UnsignedType)
				Node = ConvertUnsigned(Real);
			else if (Type is FloatType)
				Node = ConvertFloat(Real);
			else if (Type is BoolType)
				Node = ConvertBool(Real);
			else if (Type is ConstStringType)
				Node = ConvertConstStr(State, Real);
			else if (Type is AutomaticType)
				Node = ConvertAuto(Real);
			else
				return this;

			// A null result means there is no constant conversion for this pair of types. The
			// message names the target as written, and null still passes through Wrap back to the
			// caller, which must check for it.
			if (Node == null)
				State.Messages.Add(MessageId.CannotConvertConst, Code, ToString(), To.Name.String);

			// Wrap trims the converted value to the target size: signed 300 converted to a 1-byte
			// unsigned type keeps the low byte, 0x2C, giving 44.
			return Wrap(Node);
		}

		/// <summary>
		/// An integer constant keeps only the bits of its type, as the value would at run time: a
		/// signed one is sign-extended from them. For example, 670 as a byte is 158.
		/// </summary>
		private static ConstExpressionNode Wrap(ConstExpressionNode Node) {
			// Null, types that are not NonFltNumType, and integers of 8 bytes pass through
			// unchanged, since 64-bit arithmetic already wraps at that width.
			if (Node == null || !(Node.Type is NonFltNumType) || Node.Type.Size >= 8)
				return Node;
			// Bits counts the high bits to drop, 56 for a 1-byte type and 32 for a 4-byte one.
			// Shifting left then right refills them with the sign bit for long and with zeros for
			// ulong, so signed byte 200 becomes -56.
			int Bits = 64 - Node.Type.Size * 8;
			if (Node.Type is SignedType)
				return new ConstExpressionNode(Node.Type, (Node.Signed << Bits) >> Bits, Node.Code);
			return new ConstExpressionNode(Node.Type, (Node.Unsigned << Bits) >> Bits, Node.Code);
		}
		
		/// <summary>
		/// Keeps the raw 64-bit value and only relabels it with the target type; nothing about that
		/// type is checked here.
		/// </summary>
		private ConstExpressionNode ConvertAuto(Type To) {
			return new ConstExpressionNode(To, Unsigned, Code);
		}

		/// <summary>
		/// A bool target accepts only the exact texts true and false, and other targets reject an
		/// empty string; each rejection returns null for ConvertTo to report.
		/// </summary>
		private ConstExpressionNode ConvertConstStr(CompilerState State, Type To) {
			if (To is BoolType) {
				BoolType Bool = To as BoolType;
				if (String == "true")
					return Expressions.GetBoolValue(Bool, true, Code);
				else if (String == "false")
					return Expressions.GetBoolValue(Bool, false, Code);
			}
			else {
				if (String.Length > 0) {
					string Text = String;
					// A leading minus is removed and passed as the Neg flag instead, so "-12" is
					// handed on as "12" with Neg true.
					bool Neg = Text[0] == '-';
					if (Neg)
						Text = Text.Substring(1);
					return Expressions.ConvStrToConst(State, null, Text, To, null, 10, Neg);
				}
			}
			return null;
		}

		/// <summary>
		/// A bool converts only to a bool type or a constant string; the string is the capitalised
		/// True or False of bool.ToString.
		/// </summary>
		private ConstExpressionNode ConvertBool(Type To) {
			if (To is BoolType)
				return new ConstExpressionNode(To, Bool, Code);
			else if (To is ConstStringType)
				return new ConstExpressionNode(To, Bool.ToString(), Code);
			return null;
		}

		/// <summary>
		/// Casts to integers truncate toward zero, so 2.9 gives 2 and -2.9 gives -2, before
		/// ConvertTo wraps them. A 4-byte float target rounds the value through float but still
		/// stores it as a double; other float sizes throw.
		/// </summary>
		private ConstExpressionNode ConvertFloat(Type To) {
			if (To is SignedType)
				return new ConstExpressionNode(To, (long)Double, Code);
			else if (To is UnsignedType)
				return new ConstExpressionNode(To, (ulong)Double, Code);
			else if (To is FloatType) {
				FloatType Type = To as FloatType;
				if (Type.Size == 8)
					return new ConstExpressionNode(To, Double, Code);
				else if (Type.Size == 4)
					return new ConstExpressionNode(To, (float)Double, Code);
				else
					throw new NotImplementedException();
			}
			else if (To is ConstStringType)
				return new ConstExpressionNode(To, Double.ToString(), Code);
			return null;
		}

		private ConstExpressionNode ConvertUnsigned(Type To) {
			// Unsigned to signed keeps the bits: 18446744073709551615 becomes -1, and Wrap then
			// fits it to the target size.
			if (To is SignedType)
				return new ConstExpressionNode(To, (long)Unsigned, Code);
			else if (To is UnsignedType)
				return new ConstExpressionNode(To, Unsigned, Code);
			else if (To is FloatType) {
				FloatType Type = To as FloatType;
				if (Type.Size == 8)
					return new ConstExpressionNode(To, (double)Unsigned, Code);
				else if (Type.Size == 4)
					return new ConstExpressionNode(To, (float)Unsigned, Code);
				else
					throw new NotImplementedException();
			}
			else if (To is ConstStringType)
				return new ConstExpressionNode(To, Unsigned.ToString(), Code);
			else if (To is EnumType) {
				// An enum target converts according to the type of its values; one whose values
				// are neither signed nor unsigned falls through to null.
				Type Type = (To as EnumType).TypeOfValues;
				if (Type is SignedType)
					return new ConstExpressionNode(To, (long)Unsigned, Code);
				else if (Type is UnsignedType)
					return new ConstExpressionNode(To, Unsigned, Code);
			}
			return null;
		}

		/// <summary>
		/// Signed to unsigned keeps the two's-complement bits, so -1 becomes 18446744073709551615,
		/// which Wrap trims to 255 for a 1-byte target.
		/// </summary>
		private ConstExpressionNode ConvertSigned(Type To) {
			if (To is SignedType)
				return new ConstExpressionNode(To, Signed, Code);
			else if (To is UnsignedType)
				return new ConstExpressionNode(To, (ulong)Signed, Code);
			else if (To is FloatType) {
				FloatType Type = To as FloatType;
				if (Type.Size == 8)
					return new ConstExpressionNode(To, (double)Signed, Code);
				else if (Type.Size == 4)
					return new ConstExpressionNode(To, (float)Signed, Code);
				else
					throw new NotImplementedException();
			}
			else if (To is ConstStringType)
				return new ConstExpressionNode(To, Signed.ToString(), Code);
			else if (To is EnumType) {
				Type Type = (To as EnumType).TypeOfValues;
				if (Type is SignedType)
					return new ConstExpressionNode(To, Signed, Code);
				else if (Type is UnsignedType)
					return new ConstExpressionNode(To, (ulong)Signed, Code);
			}
			return null;
		}

		/// <summary>
		/// An enum converts only to a NumberType, reading its stored value as signed or unsigned by
		/// the enum's value type; any other target gives null.
		/// </summary>
		private ConstExpressionNode ConvertEnum(Type To) {
			if (To is NumberType) {
				Type Type = (this.Type as EnumType).TypeOfValues;
				if (Type is UnsignedType)
					return new ConstExpressionNode(To, Unsigned, Code);
				else if (Type is SignedType)
					return new ConstExpressionNode(To, Signed, Code);
			}
			return null;
		}

		/// <summary>
		/// Every child is expected to be a constant already. Src is null for an operator with one
		/// child, and unary cases such as Neg, Complement, Not and Abs read only Dst.
		/// </summary>
		public static ConstExpressionNode DoOps(IdContainer Container, OpExpressionNode OpNode) {
			List<ExpressionNode> Children = OpNode.Children;
			Operator Op = OpNode.Operator;

			ConstExpressionNode Dst = Children[0] as ConstExpressionNode;
			ConstExpressionNode Src = Children.Count > 1 ? Children[1] as ConstExpressionNode : null;

			// The chosen branch node itself is returned, neither copied nor wrapped, so the result
			// has that branch's type.
			if (Op == Operator.Condition) {
				if (Dst.Bool)
					return Children[1] as ConstExpressionNode;
				else
					return Children[2] as ConstExpressionNode;
			}

			// The first operand's type picks the helper, and Src is read through the same view as
			// Dst. Integer results are wrapped here, so signed byte 100 + 100 gives 200 and comes
			// back as -56.
			if (Dst.Type is SignedType)
				return Wrap(SignedOps(Container, OpNode, Dst, Src));
			else if (Dst.Type is UnsignedType)
				return Wrap(UnsignedOps(Container, OpNode, Dst, Src));
			else if (Dst.Type is FloatType)
				return FloatOps(Container, OpNode, Dst, Src);
			else if (Dst.Type is BoolType)
				return BoolOps(OpNode, Dst, Src);
			else if (Dst.Type is ConstStringType)
				return ConstStrOps(Container, OpNode, Dst, Src);
			else if (Dst.Type is EnumType)
				return EnumOps(Container, OpNode, Dst, Src);
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Enum values are compared and combined as raw unsigned bits; a bitwise result keeps Dst's
		/// enum type even if no member has that value.
		/// </summary>
		private static ConstExpressionNode EnumOps(IdContainer Container, OpExpressionNode OpNode, ConstExpressionNode Dst, ConstExpressionNode Src) {
			switch (OpNode.Operator) {
				case Operator.Equal: return Expressions.GetBoolValue(Container, Dst.Unsigned == Src.Unsigned, OpNode.Code);
				case Operator.Nonequal: return Expressions.GetBoolValue(Container, Dst.Unsigned != Src.Unsigned, OpNode.Code);
				case Operator.BitwiseAnd: return new ConstExpressionNode(Dst.Type, Dst.Unsigned & Src.Unsigned, OpNode.Code);
				case Operator.BitwiseOr: return new ConstExpressionNode(Dst.Type, Dst.Unsigned | Src.Unsigned, OpNode.Code);
				// (a | b) & ~(a & b) is exclusive or: for 6 and 3 it is 7 & ~2, which is 5; the
				// integer helpers use the same form.
				case Operator.BitwiseXor: return new ConstExpressionNode(Dst.Type, (Dst.Unsigned | Src.Unsigned) & ~(Dst.Unsigned & Src.Unsigned), OpNode.Code);
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Add concatenates, and == and != on C# strings compare ordinally, case included.
		/// </summary>
		private static ConstExpressionNode ConstStrOps(IdContainer Container, OpExpressionNode OpNode, ConstExpressionNode Dst, ConstExpressionNode Src) {
			switch (OpNode.Operator) {
				case Operator.Add: return new ConstExpressionNode(Dst.Type, Dst.String + Src.String, OpNode.Code);
				case Operator.Equal: return Expressions.GetBoolValue(Container, Dst.String == Src.String, OpNode.Code);
				case Operator.Nonequal: return Expressions.GetBoolValue(Container, Dst.String != Src.String, OpNode.Code);
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Values are compared through Bool, so two constants that differ only in which non-false
		/// value they store compare equal. Results use Dst's bool type rather than one looked up
		/// from a container.
		/// </summary>
		private static ConstExpressionNode BoolOps(OpExpressionNode OpNode, ConstExpressionNode Dst, ConstExpressionNode Src) {
			BoolType BoolType = Dst.Type as BoolType;
			switch (OpNode.Operator) {
				case Operator.Equal: return Expressions.GetBoolValue(BoolType, Dst.Bool == Src.Bool, OpNode.Code);
				case Operator.Nonequal: return Expressions.GetBoolValue(BoolType, Dst.Bool != Src.Bool, OpNode.Code);
				case Operator.And: return Expressions.GetBoolValue(BoolType, Dst.Bool && Src.Bool, OpNode.Code);
				case Operator.Or: return Expressions.GetBoolValue(BoolType, Dst.Bool || Src.Bool, OpNode.Code);
				// True when exactly one side is true.
				case Operator.Xor: return Expressions.GetBoolValue(BoolType, (Dst.Bool || Src.Bool) && (!Dst.Bool || !Src.Bool), OpNode.Code);
				case Operator.Not: return new ConstExpressionNode(Dst.Type, !Dst.Bool, OpNode.Code);
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Double arithmetic follows IEEE rules: dividing by zero gives infinity or NaN instead of
		/// throwing, and % keeps the dividend's sign. Results keep Dst's type with no narrowing,
		/// even for a 4-byte float, since DoOps does not wrap floats.
		/// </summary>
		private static ConstExpressionNode FloatOps(IdContainer Container, OpExpressionNode OpNode, ConstExpressionNode Dst, ConstExpressionNode Src) {
			switch (OpNode.Operator) {
				case Operator.Add: return new ConstExpressionNode(Dst.Type, Dst.Double + Src.Double, OpNode.Code);
				case Operator.Subract: return new ConstExpressionNode(Dst.Type, Dst.Double - Src.Double, OpNode.Code);
				case Operator.Multiply: return new ConstExpressionNode(Dst.Type, Dst.Double * Src.Double, OpNode.Code);
				case Operator.Divide: return new ConstExpressionNode(Dst.Type, Dst.Double / Src.Double, OpNode.Code);
				case Operator.Modolus: return new ConstExpressionNode(Dst.Type, Dst.Double % Src.Double, OpNode.Code);
				case Operator.Equal: return Expressions.GetBoolValue(Container, Dst.Double == Src.Double, OpNode.Code);
				case Operator.Nonequal: return Expressions.GetBoolValue(Container, Dst.Double != Src.Double, OpNode.Code);
				case Operator.Greater: return Expressions.GetBoolValue(Container, Dst.Double > Src.Double, OpNode.Code);
				case Operator.GreaterEqual: return Expressions.GetBoolValue(Container, Dst.Double >= Src.Double, OpNode.Code);
				case Operator.Less: return Expressions.GetBoolValue(Container, Dst.Double < Src.Double, OpNode.Code);
				case Operator.LessEqual: return Expressions.GetBoolValue(Container, Dst.Double <= Src.Double, OpNode.Code);
				case Operator.Neg: return new ConstExpressionNode(Dst.Type, -Dst.Double, OpNode.Code);
				case Operator.Abs: return new ConstExpressionNode(Dst.Type, Dst.Double < 0 ? -Dst.Double : Dst.Double, OpNode.Code);
				case Operator.Sqrt: return new ConstExpressionNode(Dst.Type, Math.Sqrt(Dst.Double), OpNode.Code);
				case Operator.Sin: return new ConstExpressionNode(Dst.Type, Math.Sin(Dst.Double), OpNode.Code);
				case Operator.Cos: return new ConstExpressionNode(Dst.Type, Math.Cos(Dst.Double), OpNode.Code);
				case Operator.Tan: return new ConstExpressionNode(Dst.Type, Math.Tan(Dst.Double), OpNode.Code);
				case Operator.ATan: return new ConstExpressionNode(Dst.Type, Math.Atan(Dst.Double), OpNode.Code);
				// Src is read through CDouble here, which converts an integer tag, while every
				// other case reads the raw Double.
				case Operator.ATan2: return new ConstExpressionNode(Dst.Type, Math.Atan2(Dst.Double, Src.CDouble), OpNode.Code);
				case Operator.ASin: return new ConstExpressionNode(Dst.Type, Math.Asin(Dst.Double), OpNode.Code);
				case Operator.ACos: return new ConstExpressionNode(Dst.Type, Math.Acos(Dst.Double), OpNode.Code);
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Unsigned arithmetic is done on 64-bit values, and DoOps wraps the result to the type.
		/// </summary>
		private static ConstExpressionNode UnsignedOps(IdContainer Container, OpExpressionNode OpNode, ConstExpressionNode Dst, ConstExpressionNode Src) {
			switch (OpNode.Operator) {
				case Operator.Add: return new ConstExpressionNode(Dst.Type, Dst.Unsigned + Src.Unsigned, OpNode.Code);
				case Operator.Subract: return new ConstExpressionNode(Dst.Type, Dst.Unsigned - Src.Unsigned, OpNode.Code);
				case Operator.Multiply: return new ConstExpressionNode(Dst.Type, Dst.Unsigned * Src.Unsigned, OpNode.Code);
				// A zero divisor throws DivideByZeroException from the ulong division.
				case Operator.Divide: return new ConstExpressionNode(Dst.Type, Dst.Unsigned / Src.Unsigned, OpNode.Code);
				case Operator.Modolus: return new ConstExpressionNode(Dst.Type, Dst.Unsigned % Src.Unsigned, OpNode.Code);
				// Shifts are written as a multiply or divide by Helper.Pow(2, n) instead of with
				// shift operators; the product wraps at 64 bits before DoOps trims it to the type.
				case Operator.ShiftLeft: return new ConstExpressionNode(Dst.Type, Dst.Unsigned * Helper.Pow(2, Src.Unsigned), OpNode.Code);
				case Operator.ShiftRight: return new ConstExpressionNode(Dst.Type, Dst.Unsigned / Helper.Pow(2, Src.Unsigned), OpNode.Code);
				case Operator.Equal: return Expressions.GetBoolValue(Container, Dst.Unsigned == Src.Unsigned, OpNode.Code);
				case Operator.Nonequal: return Expressions.GetBoolValue(Container, Dst.Unsigned != Src.Unsigned, OpNode.Code);
				case Operator.Greater: return Expressions.GetBoolValue(Container, Dst.Unsigned > Src.Unsigned, OpNode.Code);
				case Operator.GreaterEqual: return Expressions.GetBoolValue(Container, Dst.Unsigned >= Src.Unsigned, OpNode.Code);
				case Operator.Less: return Expressions.GetBoolValue(Container, Dst.Unsigned < Src.Unsigned, OpNode.Code);
				case Operator.LessEqual: return Expressions.GetBoolValue(Container, Dst.Unsigned <= Src.Unsigned, OpNode.Code);
				// ~ flips all 64 bits, so ~0 is 18446744073709551615, which Wrap trims to 255 for
				// a 1-byte type.
				case Operator.Complement: return new ConstExpressionNode(Dst.Type, ~Dst.Unsigned, OpNode.Code);
				case Operator.BitwiseAnd: return new ConstExpressionNode(Dst.Type, Dst.Unsigned & Src.Unsigned, OpNode.Code);
				case Operator.BitwiseOr: return new ConstExpressionNode(Dst.Type, Dst.Unsigned | Src.Unsigned, OpNode.Code);
				case Operator.BitwiseXor: return new ConstExpressionNode(Dst.Type, (Dst.Unsigned | Src.Unsigned) & ~(Dst.Unsigned & Src.Unsigned), OpNode.Code);
				// The math functions read Dst through CDouble so the integer is converted
				// numerically, and they build their result with Expressions.GetFloatValue from
				// Container rather than keeping Dst's type.
				case Operator.Sqrt: return Expressions.GetFloatValue(Container, Math.Sqrt(Dst.CDouble), OpNode.Code);
				case Operator.Sin: return Expressions.GetFloatValue(Container, Math.Sin(Dst.CDouble), OpNode.Code);
				case Operator.Cos: return Expressions.GetFloatValue(Container, Math.Cos(Dst.CDouble), OpNode.Code);
				case Operator.Tan:return Expressions.GetFloatValue(Container, Math.Tan(Dst.CDouble), OpNode.Code);
				case Operator.ATan: return Expressions.GetFloatValue(Container, Math.Atan(Dst.CDouble), OpNode.Code);
				case Operator.ATan2: return Expressions.GetFloatValue(Container, Math.Atan2(Dst.CDouble, Src.CDouble), OpNode.Code);
				case Operator.ASin: return Expressions.GetFloatValue(Container, Math.Asin(Dst.CDouble), OpNode.Code);
				case Operator.ACos: return Expressions.GetFloatValue(Container, Math.Acos(Dst.CDouble), OpNode.Code);
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Signed arithmetic is done on 64-bit values, and DoOps wraps the result to the type.
		/// Comparisons give a bool from Container, and arithmetic keeps Dst's type.
		/// </summary>
		private static ConstExpressionNode SignedOps(IdContainer Container, OpExpressionNode OpNode, ConstExpressionNode Dst, ConstExpressionNode Src) {
			switch (OpNode.Operator) {
				case Operator.Add: return new ConstExpressionNode(Dst.Type, Dst.Signed + Src.Signed, OpNode.Code);
				case Operator.Subract: return new ConstExpressionNode(Dst.Type, Dst.Signed - Src.Signed, OpNode.Code);
				case Operator.Multiply: return new ConstExpressionNode(Dst.Type, Dst.Signed * Src.Signed, OpNode.Code);
				// Division and remainder truncate toward zero: -7 / 2 is -3 and -7 % 2 is -1; a
				// zero divisor throws DivideByZeroException.
				case Operator.Divide: return new ConstExpressionNode(Dst.Type, Dst.Signed / Src.Signed, OpNode.Code);
				case Operator.Modolus: return new ConstExpressionNode(Dst.Type, Dst.Signed % Src.Signed, OpNode.Code);
				// Left shift multiplies by Helper.Pow(2, n), while right shift uses C#'s
				// arithmetic >>, which keeps the sign and takes the count modulo 64: -8 >> 1 is
				// -4.
				case Operator.ShiftLeft: return new ConstExpressionNode(Dst.Type, Dst.Signed * Helper.Pow(2, Src.Signed), OpNode.Code);
				case Operator.ShiftRight: return new ConstExpressionNode(Dst.Type, Dst.Signed >> (int)Src.Signed, OpNode.Code);
				case Operator.Equal: return Expressions.GetBoolValue(Container, Dst.Signed == Src.Signed, OpNode.Code);
				case Operator.Nonequal: return Expressions.GetBoolValue(Container, Dst.Signed != Src.Signed, OpNode.Code);
				case Operator.Greater: return Expressions.GetBoolValue(Container, Dst.Signed > Src.Signed, OpNode.Code);
				case Operator.GreaterEqual: return Expressions.GetBoolValue(Container, Dst.Signed >= Src.Signed, OpNode.Code);
				case Operator.Less: return Expressions.GetBoolValue(Container, Dst.Signed < Src.Signed, OpNode.Code);
				case Operator.LessEqual: return Expressions.GetBoolValue(Container, Dst.Signed <= Src.Signed, OpNode.Code);
				case Operator.Complement: return new ConstExpressionNode(Dst.Type, ~Dst.Signed, OpNode.Code);
				case Operator.Neg: return new ConstExpressionNode(Dst.Type, -Dst.Signed, OpNode.Code);
				case Operator.BitwiseAnd: return new ConstExpressionNode(Dst.Type, Dst.Signed & Src.Signed, OpNode.Code);
				case Operator.BitwiseOr: return new ConstExpressionNode(Dst.Type, Dst.Signed | Src.Signed, OpNode.Code);
				case Operator.BitwiseXor: return new ConstExpressionNode(Dst.Type, (Dst.Signed | Src.Signed) & ~(Dst.Signed & Src.Signed), OpNode.Code);
				// Neg and Abs work at 64 bits, so a signed byte -128 gives 128, which Wrap turns
				// back into -128.
				case Operator.Abs: return new ConstExpressionNode(Dst.Type, Dst.Signed < 0 ? -Dst.Signed : Dst.Signed, OpNode.Code);
				case Operator.Sqrt: return Expressions.GetFloatValue(Container, Math.Sqrt(Dst.CDouble), OpNode.Code);
				case Operator.Sin: return Expressions.GetFloatValue(Container, Math.Sin(Dst.CDouble), OpNode.Code);
				case Operator.Cos: return Expressions.GetFloatValue(Container, Math.Cos(Dst.CDouble), OpNode.Code);
				case Operator.Tan: return Expressions.GetFloatValue(Container, Math.Tan(Dst.CDouble), OpNode.Code);
				case Operator.ATan: return Expressions.GetFloatValue(Container, Math.Atan(Dst.CDouble), OpNode.Code);
				case Operator.ATan2: return Expressions.GetFloatValue(Container, Math.Atan2(Dst.CDouble, Src.CDouble), OpNode.Code);
				case Operator.ASin: return Expressions.GetFloatValue(Container, Math.Asin(Dst.CDouble), OpNode.Code);
				case Operator.ACos: return Expressions.GetFloatValue(Container, Math.Acos(Dst.CDouble), OpNode.Code);
			}
			throw new NotImplementedException();
		}
	}
}
