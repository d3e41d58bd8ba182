using System;
using System.Numerics;

namespace Compilers
{
    /// <summary>
    /// Base-class for all number-types
    /// </summary>
    public abstract class NumberType : Type
    {
        /// <summary>
        /// Byte count of a value. IsEqual also compares it, so two number types of one class and
        /// one size are the same type.
        /// </summary>
        public int _Size;
        /// <summary>
        /// Assembler directive for declaring data of this type. Copies made by the subclasses get
        /// null here.
        /// </summary>
        public string Code;

        /// <summary>
        /// Constructor of class NumberType
        /// </summary>
        /// <param name="Container">The parent of the object</param>
        /// <param name="Name">The name of the number-type</param>
        /// <param name="Size">Size in bytes</param>
        /// <param name="Code">Code for the assembler to declare an number of the type</param>
        public NumberType(IdContainer Container, PString Name, int Size, string Code)
            : base(Container, Name)
        {
            _Size = Size;
            this.Code = Code;
        }

        /// <summary>
        /// The size of the number-type
        /// </summary>
        public override int Size
        {
            get { return _Size; }
        }

        /// <summary>
        /// Checks if an operator can be applied to the type with an source-variable
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if &quot;SrcType1&quot; O &quot;SrcType2&quot; is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Resolve typedefs so the NumberType checks below see the underlying type.
            if (SrcType != null)
                SrcType = SrcType.RealType;

            // Abs is left out here, so among the number types only SignedType and FloatType, which
            // allow it explicitly, accept it.
            if (Operators.IsMathsOp(Op) && Op != Operator.Abs)
            {
                // A null SrcType means the unary form of the operator.
                if (SrcType == null || SrcType is NumberType)
                    return true;
            }
            // Relational, equality and arithmetical operators need a number on the other side. A
            // null SrcType is not accepted by this rule.
            if (Operators.IsRelEqualityOp(Op) || Operators.IsArithmeticalOp(Op))
            {
                if (SrcType is NumberType)
                    return true;
            }
            if (base.CanOpApplied(Op, SrcType))
                return true;

            return false;
        }

        /// <summary>
        /// Checks if an custom type is equal to number-types
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            NumberType num = Tp.RealType as NumberType;
            // Signed and unsigned types of equal size differ, because the runtime classes must
            // match before sizes are compared.
            if (num == null || !GetType().IsEquivalentTo(num.GetType()))
                return false;

            return _Size == num._Size;
        }

        /// <summary>
        /// Checks if an type can be converted to number-types-type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            // Any number converts explicitly to any number. Subclasses upgrade the widening cases
            // to Automatic before falling back here.
            NumberType num = To.RealType as NumberType;
            if (num != null)
                return TypeConversion.Convertable;
            else
                return base.CanConvert(To);
        }

        /// <summary>
        /// Declares an object variable of the number-type
        /// </summary>
        /// <param name="Comp">Used compiler object</param>
        /// <param name="Data">The constant value of the object variable</param>
        public override void Declare(Compiler Comp, ConstData Data)
        {
            // Data may be null for a value without an initializer, as DeclareInitValues passes it.
            Comp.Declare(this, Data);
        }
    }


    /// <summary>
    /// Base-class for all non-floating-point type types
    /// </summary>
    public abstract class NonFltNumType : NumberType
    {
        /// <summary>
        /// Minimum allowed value
        /// </summary>
        public BigInteger MinValue;

        /// <summary>
        /// Maximum allowed value
        /// </summary>
        public BigInteger MaxValue;

        /// <summary>
        /// Constructor of class NonFltNumType
        /// </summary>
        /// <param name="Container">Parent container of this type</param>
        /// <param name="Name">Name of this type</param>
        /// <param name="Size">Amount of bytes to store a variable of this type</param>
        /// <param name="Code">Code name for the assembler to declare variables of this type</param>
        public NonFltNumType(IdContainer Container, PString Name, int Size, string Code)
            : base(Container, Name, Size, Code)
        {
        }

        /// <summary>
        /// Checks if an operator can be applied to the nonfloatingpoint-type with an source-variable
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if &quot;SrcType1&quot; O &quot;SrcType2&quot; is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            if (SrcType != null)
                SrcType = SrcType.RealType;

            // Pointer arithmetic: an integer plus or minus a typed pointer. Void pointers are
            // excluded since void has size 0.
            if (Op == Operator.Add || Op == Operator.Subract)
            {
                if (SrcType is PointerType && !((SrcType as PointerType).Child is VoidType))
                    return true;
            }
            // Complement is unary and allowed on every integer type, whatever SrcType is.
            if (base.CanOpApplied(Op, SrcType) || Op == Operator.Complement)
                return true;
            // Shifts and bitwise operators need an integer on the other side; a float operand is
            // rejected.
            if (Operators.IsShiftOp(Op) || Operators.IsBitwiseOp(Op))
            {
                if (SrcType is NonFltNumType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if an type can be converted to nonfloatingpoint-type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            // Every integer type widens automatically to a floating-point type.
            if (To.RealType is FloatType)
                return TypeConversion.Automatic;
            else
                return base.CanConvert(To);
        }
    }


    /// <summary>
    /// Builds up a signed type
    /// </summary>
    public class SignedType : NonFltNumType
    {
        /// <summary>
        /// Constructor of class SignedType
        /// </summary>
        /// <param name="Container">Parent container of this type</param>
        /// <param name="Name">Name of this type</param>
        /// <param name="Size">Amount of bytes to store a variable of this type</param>
        /// <param name="Code">Code name for the assembler to declare variables of this type</param>
        public SignedType(IdContainer Container, PString Name, int Size, string Code)
            : base(Container, Name, Size, Code)
        {
            // Two's-complement range for Size bytes. Size 1 gives 127 down to -128; Size 4 gives
            // 2147483647 down to -2147483648.
            MaxValue = Helper.Pow(new BigInteger(2), new BigInteger(Size * 8 - 1)) - 1;
            MinValue = -Helper.Pow(new BigInteger(2), new BigInteger(Size * 8 - 1));
        }

        /// <summary>
        /// Copy-function for copying the SignedType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // Code is not carried over; the copy has a null assembler code.
            return new SignedType(Container, Name, Size, null);
        }

        /// <summary>
        /// Checks if an operator can be applied to the signed type with an source-variable
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if &quot;SrcType1&quot; Neg_Abs O &quot;SrcType2&quot; is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Neg and Abs are accepted regardless of the operand. Unsigned types lack this
            // override and reject them.
            switch (Op)
            {
                case Operator.Neg:
                case Operator.Abs:
                    return true;
            }
            return base.CanOpApplied(Op, SrcType);
        }

        /// <summary>
        /// Checks if an type can be converted to the signed type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            SignedType s = To.RealType as SignedType;
            // Automatic only when the signed target is at least as large, e.g. 2 bytes to 4.
            // Narrowing falls back to Convertable.
            if (s != null && s.Size >= Size)
                return TypeConversion.Automatic;
            else
                return base.CanConvert(To);
        }
    }

    /// <summary>
    /// Builds up an unsigned type
    /// </summary>
    public class UnsignedType : NonFltNumType
    {
        /// <summary>
        /// Constructor of class UnsignedType
        /// </summary>
        /// <param name="Container">Parent container of this type</param>
        /// <param name="Name">Name of this type</param>
        /// <param name="Size">Amount of bytes to store a variable of this type</param>
        /// <param name="Code">Code name for the assembler to declare variables of this type</param>
        public UnsignedType(IdContainer Container, PString Name, int Size, string Code)
            : base(Container, Name, Size, Code)
        {
            // Size 1 gives 0 to 255; Size 2 gives 0 to 65535.
            MaxValue = Helper.Pow(new BigInteger(2), new BigInteger(Size * 8)) - 1;
            MinValue = 0;
        }

        /// <summary>
        /// Copy-function for copying the UnsignedType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // Code is not carried over; the copy has a null assembler code.
            return new UnsignedType(Container, Name, Size, null);
        }

        /// <summary>
        /// Checks if an type can be converted to the unsigned type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            // A signed target at least as large is Automatic. Every other target follows the
            // integer and number rules.
            SignedType s = To.RealType as SignedType;
            if (s != null && s.Size >= Size)
                return TypeConversion.Automatic;
            else
                return base.CanConvert(To);
        }
    }


    /// <summary>
    /// Builds up the floating-point types
    /// </summary>
    public class FloatType : NumberType
    {
        /// <summary>
        /// Constructor of class FloatType
        /// </summary>
        /// <param name="Container">Parent container of this type</param>
        /// <param name="Name">Name of this type</param>
        /// <param name="Size">Amount of bytes to store a variable of this type</param>
        /// <param name="Code">Code name for the assembler to declare variables of this type</param>
        public FloatType(IdContainer Container, PString Name, int Size, string Code)
            : base(Container, Name, Size, Code)
        {
        }

        /// <summary>
        /// Copy-function for copying the FloatType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // Code is not carried over; the copy has a null assembler code.
            return new FloatType(Container, Name, Size, null);
        }

        /// <summary>
        /// Checks if an operator can be applied to the floatingpoint-type with an source-variable
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if &quot;SrcType1&quot; Neg &quot;SrcType2&quot; is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Checked before the base, so the generic arithmetical rule cannot allow modulus on
            // floats.
            if (Op == Operator.Modolus)
                return false;
            // Neg and Abs are added for floats here.
            return base.CanOpApplied(Op, SrcType) || Op == Operator.Neg || Op == Operator.Abs;
        }

        /// <summary>
        /// Checks if an type can be converted to floating-point type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            FloatType f = To.RealType as FloatType;
            // Widening to a float at least as large is Automatic. Narrowing falls back to
            // Convertable.
            if (f != null && f.Size >= Size)
                return TypeConversion.Automatic;
            else
                return base.CanConvert(To);
        }
    }
}
