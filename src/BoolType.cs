using System;

namespace Compilers
{
    /// <summary>
    /// Type of boolean values
    /// </summary>
    public class BoolType : Type
    {
        public int _Size;
        /// <summary>
        /// Machine values written for true and false. IsEqual compares them, so they are part of
        /// the type's identity.
        /// </summary>
        public ulong TrueVal, FalseVal;
        public ConstData TrueData, FalseData;

        /// <summary>
        /// Constructor of class BoolType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        /// <param name="Size">Memory-size of the type</param>
        /// <param name="TrueVal">Code-value for true</param>
        /// <param name="FalseVal">Code-value for false</param>
        public BoolType(IdContainer Container, PString Name, int Size, ulong TrueVal, ulong FalseVal)
            : base(Container, Name)
        {
            _Size = Size;
            this.TrueVal = TrueVal;
            this.FalseVal = FalseVal;

            // Built once from the code values. They do not follow later changes to TrueVal or
            // FalseVal.
            TrueData = new ConstData(TrueVal);
            FalseData = new ConstData(FalseVal);
        }

        /// <summary>
        /// Copy-function for copying the BoolType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            return new BoolType(Container, Name, _Size, TrueVal, FalseVal);
        }

        /// <summary>
        /// Size of a boolean value in bytes
        /// </summary>
        public override int Size
        {
            get { return _Size; }
        }

        /// <summary>
        /// Checks if an operator can be applied to the BoolType with an source-variable
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if &quot;!SrcType&quot; or &quot;SrcType1&quot; O &quot;SrcType2&quot; is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            if (SrcType != null)
                SrcType = SrcType.RealType;

            // Not is allowed for every operand, including the unary null SrcType.
            if (Op == Operator.Not)
                return true;

            // Logical operators, Equal and Nonequal need another boolean operand. Ordering
            // operators get nothing extra here.
            if (SrcType is BoolType && (Operators.IsLogicalOp(Op) || Op == Operator.Equal || Op == Operator.Nonequal))
                return true;

            return base.CanOpApplied(Op, SrcType);
        }

        /// <summary>
        /// Checks if an custom type is equal to BoolType
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            BoolType b = Tp.RealType as BoolType;
            // Two boolean types match only with the same size and the same true and false
            // encodings.
            return b != null && _Size == b._Size && TrueVal == b.TrueVal && FalseVal == b.FalseVal;
        }

        /// <summary>
        /// Declares an object variable of the BoolType
        /// </summary>
        /// <param name="Comp">Used compiler object</param>
        /// <param name="Data">The constant value of the object variable</param>
        public override void Declare(Compiler Comp, ConstData Data)
        {
            Comp.Declare(this, Data);
        }
    }
}
