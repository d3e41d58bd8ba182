using System;

namespace Compilers
{
    /// <summary>
    /// Type of an void variable (without any value)
    /// </summary>
    public class VoidType : Type
    {
        /// <summary>
        /// Never a reference-object by default.
        /// Shouldn't be able to have an reference to an void variable
        /// </summary>
        public override bool CanCreateRefType
        {
            get { return false; }
        }

        /// <summary>
        /// Constructor of class VoidType
        /// </summary>
        /// <param name="Container">The parent of the object</param>
        /// <param name="Name">The name of the object</param>
        public VoidType(IdContainer Container, PString Name)
            : base(Container, Name)
        {
        }

        /// <summary>
        /// Copy-function for copying the VoidType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            return new VoidType(Container, Name);
        }

        /// <summary>
        /// Size of an void variable, currently 0
        /// </summary>
        public override int Size
        {
            // Zero bytes, so a void member adds nothing to a structure's VarSize.
            get { return 0; }
        }

        /// <summary>
        /// Checks if an custom type is equal to VoidType
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            // Any void type equals any other, including typedefs of void through RealType.
            return Tp.RealType is VoidType;
        }

        /// <summary>
        /// Checks if an variable can be converted to VoidType
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Nonconvertable</returns>
        public override TypeConversion CanConvert(Type To)
        {
            // Void converts to nothing, not even to another void type.
            return TypeConversion.Nonconvertable;
        }

        /// <summary>
        /// Checks if an operator can be applied with type VoidType
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>false, no operator can be applied to VoidType</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Rejects every operator, including the unary forms passed with a null SrcType.
            return false;
        }
    }
}
