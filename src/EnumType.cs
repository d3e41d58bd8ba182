using System;

using System.Numerics;


namespace Compilers
{
    /// <summary>
    /// Represents an value of an enum type
    /// </summary>
    public class EnumValue
    {
        /// <summary>
        /// The name of the enum-type value
        /// </summary>
        public string Name;

        /// <summary>
        /// The value of the enum-type value
        /// </summary>
        public ConstExpressionNode Value;

        /// <summary>
        /// Constructor of class EnumValue
        /// </summary>
        /// <param name="Name">The name of the enumtype value</param>
        /// <param name="Value">The value of the enumtype value</param>
        public EnumValue(string Name, ConstExpressionNode Value)
        {
            this.Name = Name;
            this.Value = Value;
        }

        /// <summary>
        /// Copy-function for replacing ExpressionNodes
        /// </summary>
        /// <param name="State">Current parser state</param>
        /// <param name="Code">Code of the replace node</param>
        /// <param name="PlugIn">Returned expression-plugin</param>
        /// <param name="Type">Type of the enumtype</param>
        /// <returns>Replaced ExpressionNode-object</returns>
        public ExpressionNode GetNode(CompilerState State, PString Code, ExprPlugIn PlugIn = null, Type Type = null)
        {
            // The stored constant is copied for each use; the delegate hands every copied node
            // back unchanged.
            ExpressionNode Node = Value.Copy(State, Code, delegate(ExpressionNode x)
            {
                return x;
            });
            // A failed copy yields null, which is passed on to the caller.
            if (Node == null)
                return null;

            // Type is set before the plug-in runs, so the plug-in sees the enum type rather than
            // the value type.
            if (Type != null)
                Node.Type = Type;

            if (PlugIn != null)
                Node = PlugIn.NewNode(Node);
            return Node;
        }
    }


    /// <summary>
    /// Builds up the enum-type structure
    /// </summary>
    public class EnumType : Type
    {
        public Type TypeOfValues;
        public EnumValue[] Values;

        /// <summary>
        /// Constructor of class EnumType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        /// <param name="TypeOfValues">Definition-type of the enum-type values</param>
        /// <param name="Values">The definition-values of the enum-type</param>
        public EnumType(IdContainer Container, PString Name, Type TypeOfValues, EnumValue[] Values = null)
            : base(Container, Name)
        {
            this.TypeOfValues = TypeOfValues;
            this.Values = Values;
        }

        /// <summary>
        /// Searches for an enum-value with the given name
        /// </summary>
        /// <param name="Name">Name of the enum-value</param>
        /// <returns>Enum-value</returns>
        public EnumValue GetValue(string Name)
        {
            // Linear search that returns the first match, or null when absent. With duplicate
            // names, later entries are unreachable.
            foreach (EnumValue Val in Values)
            {
                if (Val.Name == Name)
                    return Val;
            }
            return null;
        }

        /// <summary>
        /// Searches for an enum-value with the given value
        /// </summary>
        /// <param name="Value">Enum-value</param>
        /// <returns>Enum-value</returns>
        public EnumValue GetValue(ulong Value)
        {
            foreach (EnumValue Val in Values)
            {
                // Compares the constant read as unsigned. With duplicate values, the first
                // declared entry wins.
                if (Val.Value.Unsigned == Value)
                    return Val;
            }
            return null;
        }

        /// <summary>
        /// Copy-function for copying the EnumType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // The copy shares the Values array and TypeOfValues with this type.
            return new EnumType(Container, Name, TypeOfValues, Values);
        }

        /// <summary>
        /// Size of the enum-type in bytes, the same size of the TypeOfValue-type
        /// </summary>
        public override int Size
        {
            // Same storage as the value type, e.g. 4 bytes for a 4-byte integer.
            get { return TypeOfValues.Size; }
        }

        /// <summary>
        /// Checks if an operator can be applied
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if the operator-code of an enum-type system is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Equal and Nonequal are accepted without checking SrcType. Ordering and arithmetic
            // come only from the base.
            return base.CanOpApplied(Op, SrcType) ||
                   Op == Operator.Equal || Op == Operator.Nonequal;
        }

        /// <summary>
        /// Checks if an custom type is equal to the enum-type
        /// </summary>
        /// <param name="Tp">Custom type object</param>
        /// <returns>true if &quot;Tp&quot; is equal to this, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            // Compares the resolved type by identity, so two enum declarations with identical
            // values are different types.
            return Tp.RealType == this;
        }

        /// <summary>
        /// Checks if an type can be converted to an enum-type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>If the enum-type is convertable, automatic, convertable or nonconvertable</returns>
        public override TypeConversion CanConvert(Type To)
        {
            // Conversions follow the underlying value type, so an enum converts wherever its
            // integer would.
            return TypeOfValues.CanConvert(To);
        }

        /// <summary>
        /// Declares an object variable of the EnumType
        /// </summary>
        /// <param name="Comp">Used compiler object</param>
        /// <param name="Data">The constant value of the object variable</param>
        public override void Declare(Compiler Comp, ConstData Data)
        {
            Comp.Declare(this, Data);
        }
    }


    /// <summary>
    /// Represents an enum type that can be used as an flag-type
    /// </summary>
    public class FlagType : EnumType
    {
        /// <summary>
        /// Constructor of class FlagType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        /// <param name="TypeOfValues">Definition-type of the flag-type values</param>
        /// <param name="Values">The definition-values of the flag-type</param>
        public FlagType(IdContainer Container, PString Name, Type TypeOfValues, EnumValue[] Values = null)
            : base(Container, Name, TypeOfValues, Values)
        {
        }

        /// <summary>
        /// Checks if an operator can be applied
        /// </summary>
        /// <param name="Op">Operator</param>
        /// <param name="SrcType">Source-type</param>
        /// <returns>true if the operator-code of an flag-type system is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Flags add the bitwise operators to the enum rules, so flag values can be combined
            // and masked.
            return base.CanOpApplied(Op, SrcType) || Operators.IsBitwiseOp(Op);
        }
    }
}
