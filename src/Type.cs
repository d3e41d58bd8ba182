using System;
using System.Numerics;


namespace Compilers
{
    /// <summary>
    /// Helper class for creating typedef-object
    /// to reference the real type (C: typedef, C++: using)
    /// </summary>
    public class TypeDefType : ChildType
    {
        /// <summary>
        /// Constructor of class TypeDefType
        /// </summary>
        /// <param name="Container">The parent container of the typedef</param>
        /// <param name="Name">The name of the typedef</param>
        /// <param name="Child">The referenced type of the typedef</param>
        public TypeDefType(IdContainer Container, PString Name, Type Child)
            : base(Container, Name, Child)
        {
            // A typedef adds no behavior of its own. Size, RealType, equality, conversions and
            // SetUsed all come from ChildType and forward to Child. So an alias behaves exactly
            // like the type it names.
            this.Child = Child;
        }

        /// <summary>
        /// Copy-function for copying the TypeDefType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // The copy refers to the same Child object, so copying or renaming a typedef never
            // duplicates the aliased type.
            return new TypeDefType(Container, Name, Child);
        }

    }


    /// <summary>
    /// Helper class for creating the return-type of an function-object that has named return values
    /// </summary>
    public class NamedFuncRetType : ChildType
    {
        /// <summary>
        /// Constructor of class NamedFuncRetType
        /// </summary>
        /// <param name="Container">The parent container of the named-function-return-type</param>
        /// <param name="Name">The name of the named-function-return-type</param>
        /// <param name="Child">The return-type of the function</param>
        public NamedFuncRetType(IdContainer Container, PString Name, Type Child)
            : base(Container, Name, Child)
        {
            // Like a typedef, this forwards size, RealType, equality and conversions to the
            // function's return type through ChildType.
            this.Child = Child;
        }

        /// <summary>
        /// Copy-function for copying the NamedFuncRetType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            return new NamedFuncRetType(Container, Name, Child);
        }

    }
}
