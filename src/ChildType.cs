using System;


namespace Compilers
{
    /// <summary>
    /// Helper class for passing the object-functions to its parent
    /// without removing the &quot;virtual-child-type-functions&quot;
    /// also storing the referenced-object
    /// </summary>
    public abstract class ChildType : Type
    {
        public Type Child;

        /// <summary>
        /// Constructor of class ChildType
        /// </summary>
        /// <param name="Container">Parent container of the object</param>
        /// <param name="Name">Name of the object</param>
        /// <param name="Child">Referenced object</param>
        public ChildType(IdContainer Container, PString Name, Type Child)
            : base(Container, Name)
        {
            this.Child = Child;
        }

        /// <summary>
        /// Size of the child-type variable in bytes
        /// </summary>
        public override int Size
        {
            // An alias occupies exactly what its target does.
            get { return Child.Size; }
        }

        /// <summary>
        /// Returns the real-type of the child-object
        /// </summary>
        public override Type RealType
        {
            get
            {
                // Resolves through chains, e.g. a typedef of a typedef of int gives int.
                return Child.RealType;
            }
        }

        /// <summary>
        /// Checks if an child-type can be converted to the target-type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities of the child-type</returns>
        public override TypeConversion CanConvert(Type To)
        {
            // Conversions are exactly those of Child.
            return Child.CanConvert(To);
        }

        /// <summary>
        /// Checks if an child-type is equal to the custom type
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if the child-type is equal to &quot;Tp&quot;, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            // Only Child is compared, so the alias name never affects equality.
            return Child.IsEqual(Tp);
        }

        /// <summary>
        /// Indicates the object as used, indicates this also to its child
        /// </summary>
        public override void SetUsed()
        {
            // Marks the target too, so using an alias keeps the aliased type used.
            Child.SetUsed();
            base.SetUsed();
        }
    }
}
