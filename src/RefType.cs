using System;


namespace Compilers
{
    /// <summary>
    /// Represents an reference-type of an another type
    /// </summary>
    public class RefType : Type
    {
        public Type Child;

        /// <summary>
        /// No pointer can be created to an reference
        /// ref int* not allowed
        /// </summary>
        public override bool CanCreatePtrType
        {
            get { return false; }
        }

        /// <summary>
        /// No reference can be created to an reference
        /// ref ref int not allowed
        /// </summary>
        public override bool CanCreateRefType
        {
            get { return false; }
        }

        /// <summary>
        /// Constructor of class RefType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        /// <param name="Child">Referenced type of the type</param>
        public RefType(IdContainer Container, PString Name, Type Child)
            : base(Container, Name)
        {
            this.Child = Child;
        }

        /// <summary>
        /// Copy-function for copying the RefType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            return new RefType(Container, Name, Child);
        }

        /// <summary>
        /// Size of a pointer-type in bytes, based on the arch register size
        /// </summary>
        public override int Size
        {
            // A reference takes one register whatever Child's size.
            get { return Arch.RegSize; }
        }

        /// <summary>
        /// Indicates this object was used
        /// </summary>
        public override void SetUsed()
        {
            // Marking a reference used also marks the referenced type.
            Child.SetUsed();
            base.SetUsed();
        }

        /// <summary>
        /// Checks if an custom type is equal to the RefType
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            // Tp must not be null; typedefs of a reference type resolve through RealType.
            RefType Other = Tp.RealType as RefType;

            if (Other == null)
                return false;

            // Two references are equal exactly when their referenced types are equal.
            return Child.IsEqual(Other.Child);
        }
    }
}
