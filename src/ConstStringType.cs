using System;

namespace Compilers
{
    /// <summary>
    /// Type of an constant string (e.g. "Test")
    /// </summary>
    public class ConstStringType : Type
    {
        /// <summary>
        /// Never a reference-object by default.
        /// Shouldn't be able to have an pointer to an constant string
        /// </summary>
        public override bool CanCreatePtrType
        {
            get { return false; }
        }

        /// <summary>
        /// Never a reference-object by default.
        /// Shouldn't be able to have an reference to an constant string
        /// </summary>
        public override bool CanCreateRefType
        {
            get { return false; }
        }

        /// <summary>
        /// Constructor of class ConstStringType
        /// </summary>
        /// <param name="Container">The parent of the object</param>
        /// <param name="Name">The name of the object, null for an constant string</param>
        public ConstStringType(IdContainer Container, PString Name)
            :base(Container, Name)
        {
        }

        /// <summary>
        /// Size of an constant string, not available
        /// </summary>
        public override int Size
        {
            // A constant string has no storable size. Any layout code that asks for it throws, so
            // this type must not reach member layout or variable declarations.
            get { throw new Exception("ERROR"); }
        }

        /// <summary>
        /// Writes the assembler code of the object to the compiler-code
        /// </summary>
        /// <param name="Comp">Compiler object</param>
        /// <param name="Mode">Mode how to create the code</param>
        public override void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
        {
            // No assembler declaration exists for this type; emitting it always throws.
            throw new Exception("ERROR");
        }

        /// <summary>
        /// Copy-function for copying the ConstStringType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            return new ConstStringType(Container, Name);
        }

        /// <summary>
        /// Checks if an operator can be applied with an hard-coded string and an source-type
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if &quot;ConstString O SrcType&quot; is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Resolve typedefs first so an alias of a constant string still matches the
            // ConstStringType check below.
            if (SrcType != null)
                SrcType = SrcType.RealType;

            // Beyond the base rules, only Add, Equal and Nonequal with another constant string are
            // allowed. E.g. "a" + "b" passes, "a" - "b" does not.
            return base.CanOpApplied(Op, SrcType) ||
                   ((Op == Operator.Add || Op == Operator.Equal || Op == Operator.Nonequal) && SrcType is ConstStringType);
        }

        /// <summary>
        /// Checks if an custom type is equal to the hard-coded string
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            // Every constant string type equals every other, whatever its Name. Tp must not be
            // null.
            return Tp.RealType is ConstStringType;
        }
    }
}
