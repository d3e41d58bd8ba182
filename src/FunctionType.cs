using System;
using System.Linq;


namespace Compilers
{
    /// <summary>
    /// Represents an function-pointer-type of an another type and parameters
    /// </summary>
    public class FunctionType : Type
    {
        public CallConv Conv;
        public Type RetType;
        public VarDeclList Params;


        /// <summary>
        /// Constructor of class FunctionType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        /// <param name="Conv">Calling-convention of the function</param>
        /// <param name="RetType">Return-type of the function</param>
        /// <param name="Params">Parameters of the function</param>
        public FunctionType(IdContainer Container, PString Name, CallConv Conv, Type RetType, VarDeclList Params)
            : base(Container, Name)
        {
            this.Conv = Conv;
            this.RetType = RetType;
            this.Params = Params;
        }

        /// <summary>
        /// Copy-function for copying the FunctionType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // The copy shares RetType and the Params list.
            return new FunctionType(Container, Name, Conv, RetType, Params);
        }

        /// <summary>
        /// Size of a functionpointer-type in bytes, based on the arch register size
        /// </summary>
        public override int Size
        {
            // A function pointer takes one register whatever its signature.
            get { return Arch.RegSize; }
        }

        /// <summary>
        /// Checks if an custom type is equal to this.
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            FunctionType Tp1 = Tp.RealType as FunctionType;
            if (Tp1 == null)
                return false;

            // Signature identity: calling convention, return type, parameter count and each
            // parameter type must match. Parameter names are ignored.
            if (Conv != Tp1.Conv)
                return false;

            if (!RetType.IsEqual(Tp1.RetType))
                return false;

            int Count = Params.Count;
            if (Count != Tp1.Params.Count)
                return false;

            for (int i = 0; i < Count; i++)
            {
                if (!Params[i].Type.IsEqual(Tp1.Params[i].Type))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Defines all param-types as used
        /// </summary>
        public override void SetUsed()
        {
            base.SetUsed();
            // Return and parameter types are marked too, so a used function pointer keeps its
            // whole signature used.
            RetType.SetUsed();
            foreach (VarDecl Param in Params)
                Param.Type.SetUsed();
        }

        /// <summary>
        /// Calling a function pointer counts as an allowed operation
        /// </summary>
        /// <param name="Op">Operator(Call)</param>
        /// <param name="SrcType">Target type</param>
        /// <returns>true, because calling a function pointer is always allowed</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Call is accepted for any SrcType; other operators follow the base rules.
            if (Op == Operator.Call)
                return true;
            else
                return base.CanOpApplied(Op, SrcType);
        }
    }
}
