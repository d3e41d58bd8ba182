using System;
using System.Collections.Generic;
using System.Linq;


namespace Compilers
{
    /// <summary>
    /// Builds up an structured type
    /// </summary>
    public abstract class StructuredType : Type
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Container">Container that contains this</param>
        /// <param name="Name">Name of this</param>
        public StructuredType(IdContainer Container, PString Name)
            : base(Container, Name)
        {
        }

        /// <summary>
        /// Base type of the structured type
        /// </summary>
        public StructuredType Base;

        /// <summary>
        /// String of the base-type, that isn't calculated yet
        /// </summary>
        /// <remarks>
        /// needs to be calculated before anything
        /// </remarks>
        public PString Str_Base;

        /// <summary>
        /// List with all structured type members
        /// </summary>
        public IdentifierList Members;

        /// <summary>
        /// Size of the object rounded up to a power of 2 or aligned to Arch.MaxStructPow2Size
        /// </summary>
        public int Pow2Size;

        /// <summary>
        /// Checks if the member-positions were calculated
        /// </summary>
        public bool Calced;

        /// <summary>
        /// Calculates the size of the structured type
        /// </summary>
        public void CalcPositions()
        {
            // Skipped when Calced is set or DeclInThis is false. Offsets from an earlier run are
            // then kept as they are.
            if (Calced || !DeclInThis)
                return;

            CompilerState State = Container.State;

            /* Calculate the amount of bytes of the object */
            VarSize = 0;
            FuncSize = 0;

            // The base is laid out first and this type continues after its bytes, so base member
            // offsets stay valid in derived objects.
            if (Base != null)
            {
                Base.CalcPositions();
                /* Build up on these bytes in the base objects */
                VarSize = Base.VarSize;
                FuncSize = Base.FuncSize;
                FuncPtrPos = Base.FuncPtrPos;
            }

            /* Calculate space of member functions */
            foreach (Identifier Id in Members)
            {
                // Only non-static functions get slots, placed in a separate pointer table whose
                // size is FuncSize. Functions are handled before variables because the first one
                // reserves the table pointer after the base's variables, at the start of the
                // object when there are none.
                if (Id is MemberFunction && !Id.IsStatic)
                {
                    MemberFunction Func = Id as MemberFunction;
                    /* Add required spaces to the current property */
                    Func.Offset = Helper.AdjustVarPos(FuncSize, Func.Type);
                    // The first function in the hierarchy adds one slot of its type's size to
                    // VarSize for the table pointer; a base with functions has already reserved
                    // it. E.g. two 8-byte functions without padding give FuncSize 16 and VarSize 8
                    // before any variable.
                    int Size = Func.Type.Size;

                    /* Reserve space for the function pointer list at the first function */
                    if (FuncSize == 0)
                    {
                        FuncPtrPos = VarSize;
                        VarSize += Size;
                    }

                    /* Calculate new size of bytes */
                    FuncSize = Func.Offset + Size;
                }
            }

            /* Calculate space of member variables */
            foreach (Identifier Id in Members)
            {
                // Static members take no space in the object. Variable offsets start after the
                // base data and the table pointer.
                if (Id is MemberVariable && !Id.IsStatic)
                {
                    MemberVariable MemberVar = Id as MemberVariable;
                    /* Add required spaces to the current property */
                    MemberVar.Offset = Helper.AdjustVarPos(VarSize, MemberVar.Type);

                    /* Calculate new size of bytes */
                    VarSize = MemberVar.Offset + MemberVar.Type.Size;
                }
            }

            // Pow2Size is the padded size that value types report as Size. VarSize stays the
            // unpadded end of the last member.
            Pow2Size = VarSize;

            /* Align to powers of 2 */
            int Align = State.Arch.MaxStructPow2Size;
            // Below Align the size is rounded by Helper.Pow2. At or above it, the size goes up to
            // a multiple of Align, e.g. with Align 8, VarSize 20 gives 24 and 16 stays 16.
            if (VarSize < Align)
                Pow2Size = (int)Helper.Pow2((uint)VarSize);
            else if (VarSize % Align != 0)
                Pow2Size = VarSize + (Align - (VarSize % Align));
        }
        /// <summary>
        /// Size of the declared functions
        /// </summary>
        public int FuncSize;

        /// <summary>
        /// Offset of the function table pointer in the object, valid when FuncSize is not 0
        /// </summary>
        public int FuncPtrPos;

        /// <summary>
        /// The size of all declared member-variables
        /// </summary>
        public int VarSize;


        /// <summary>
        /// Gets the constructor-function of this Type or its base-type
        /// </summary>
        public ConstructorFunction Constructor
        {
            get
            {
                // Own constructor first, then the nearest base constructor. Null when no type in
                // the chain has one.
                ConstructorFunction Func = Members.GetIdRec<ConstructorFunction>(null);
                if (Func != null)
                    return Func;
                if (Base != null)
                    return Base.Constructor;
                return null;
            }
        }

        /// <summary>
        /// Checks if this is a subclass of Type
        /// </summary>
        /// <param name="Type">Type of the class</param>
        /// <returns>true if this is subclass of Type, false otherwise</returns>
        public bool IsSubclassOf(StructuredType Type)
        {
            // Strict: a type is not a subclass of itself. The base chain is walked recursively.
            if (Base == Type)
                return true;

            return Base != null && Base.IsSubclassOf(Type);
        }

        /// <summary>
        /// Checks if this structured type is equal to Tp
        /// </summary>
        /// <param name="Tp">Second type to compare to</param>
        /// <returns>true if they are equal, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            // Compares the resolved type by identity, so typedefs of this type compare equal.
            return Tp.RealType == this;
        }

        /// <summary>
        /// Checks if an binary operator with this as first operand and SrcType as second operand is valid
        /// </summary>
        /// <param name="Op">Binary operator, Member or New</param>
        /// <param name="SrcType">Second operand type</param>
        /// <returns>true if the operator can be applied, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            // Member access and New are allowed on every structured type regardless of SrcType.
            if (Op == Operator.Member)
                return true;
            else if (Op == Operator.New)
                return true;
            return base.CanOpApplied(Op, SrcType);
        }

        /// <summary>
        /// Gets an member with the given name from the structure and all base classes
        /// </summary>
        /// <typeparam name="T">Any inherited object for Identifier</typeparam>
        /// <param name="Name">Name of the member object</param>
        /// <returns>The member object</returns>
        public virtual T GetId<T>(string Name) where T : Identifier
        {
            // Own members hide base members of the same name. Null when no type in the chain has
            // one.
            T Id = Members.GetIdRec<T>(Name);
            if (Id != null)
                return Id;

            if (Base != null)
                return Base.GetId<T>(Name);
            return Id;
        }

        /// <summary>
        /// Declares label pointers to all member functions, including those of the base types
        /// </summary>
        /// <param name="Comp">The compiler object</param>
        public void DeclareFuncPtrs(Compiler Comp)
        {
            // Base pointers are emitted first, matching the layout where derived functions follow
            // the base ones in the table.
            if (Base != null)
                Base.DeclareFuncPtrs(Comp);

            foreach (Identifier Id in Members)
            {
                if (Id is MemberFunction)
                    Comp.DeclareLabelPtr(Id.AsmName);
            }
        }

        /// <summary>
        /// Declares the initial values of all member variables, including those of the base types
        /// </summary>
        /// <param name="Comp">The compiler object</param>
        /// <param name="Object">The type of the whole object, whose function table is pointed to</param>
        public void DeclareInitValues(Compiler Comp, StructuredType Object, bool AsBase = false)
        {
            // Base values come first, matching the layout where derived members follow the base
            // bytes. The base's end padding is left out, as derived members start at its VarSize.
            if (Base != null)
                Base.DeclareInitValues(Comp, Object, true);

            // The first type in the chain with functions puts the table pointer at FuncPtrPos,
            // right after the base's bytes.
            int Pos = Base != null ? Base.VarSize : 0;
            if (FuncSize > 0 && (Base == null || Base.FuncSize == 0))
            {
                Comp.DeclareLabelPtr(Object.AsmName + "_%FuncPtrs");
                Pos += Arch.RegSize;
            }

            foreach (Identifier Id in Members)
            {
                if (Id is MemberVariable)
                {
                    MemberVariable Var = Id as MemberVariable;
                    // The alignment gap before the member's offset is left unknown.
                    if (Var.Offset > Pos)
                        Comp.DeclareUnknownBytes(Var.Offset - Pos);
                    Pos = Var.Offset + Var.Type.Size;

                    // Value-type members are stored inline, so their own table pointer, member
                    // values and padding are emitted in place.
                    if (Var.Type.RealType is ValueType)
                    {
                        StructuredType Str = Var.Type.RealType as StructuredType;
                        Str.DeclareInitValues(Comp, Str);
                    }
                    else
                    {
                        ConstExpressionNode Const = Var.InitValue as ConstExpressionNode;

                        // A missing or non-constant initial value leaves the slot declared without
                        // data.
                        if (Const == null)
                            Comp.Declare(Var.Type, null);
                        else
                            Comp.Declare(Const.Type, Const.Value);
                    }
                }
            }
            
            /* Unknown memory space */
            int Unknown = Pow2Size - VarSize;
            // Padding up to Pow2Size, e.g. VarSize 20 with Pow2Size 24 adds 4 unknown bytes.
            if (Unknown > 0 && !AsBase)
                Comp.DeclareUnknownBytes(Unknown);
        }

        /// <summary>
        /// Returns the assembler code of the structured type object
        /// </summary>
        /// <param name="Comp">The compiler object</param>
        /// <param name="Mode">The mode how to build</param>
        /// <remarks>
        /// in data-mode: Declares all used members, function-pointers and initial values
        /// </remarks>
        public override void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
        {
            // Members are emitted in every mode. Only data mode adds this type's own table and
            // initial object.
            foreach (Identifier Id in Members)
                Id.GetAsmCode(Comp, Mode);

            if (Mode == GetAsmCodeMode.Data && !IsStatic)
            {
                // With a function table, the table is emitted first under the _%FuncPtrs label. The
                // _%InitVal object holds a pointer to it in the slot CalcPositions reserved.
                if (FuncSize > 0)
                {
                    /* Declare object for function pointer list */
                    Comp.Label(AsmName + "_%FuncPtrs");
                    DeclareFuncPtrs(Comp);
                    Comp.Append("\n");
                }
                Comp.Label(AsmName + "_%InitVal");

                DeclareInitValues(Comp, this);

                Comp.Append("\n");
            }
        }
    }


    /// <summary>
    /// Builds up the structure for class objects
    /// </summary>
    public class ClassType : StructuredType
    {
        /// <summary>
        /// Constructor of class ClassType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        public ClassType(IdContainer Container, PString Name)
            : base(Container, Name)
        {
        }

        /// <summary>
        /// Copy-function for copying the ClassType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // The copy shares the same Members list object. Its other fields start at their
            // defaults.
            return new ClassType(Container, Name) { Members = Members };
        }

        /// <summary>
        /// Size of class-object in bytes, based on the arch register size
        /// </summary>
        public override int Size
        {
            // A class variable takes one register whatever its members need. VarSize and Pow2Size
            // describe the object, not the variable.
            get { return Arch.RegSize; }
        }

        /// <summary>
        /// Declares an object variable of the ClassType
        /// </summary>
        /// <param name="Comp">Used compiler object</param>
        /// <param name="Data">The constant value of the object variable</param>
        public override void Declare(Compiler Comp, ConstData Data)
        {
            Comp.Declare(this, Data);
        }

        /// <summary>
        /// Checks if an referenced type can be converted to an class-type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            StructuredType S = To.RealType as StructuredType;
            // Casts up to any base in the chain are Automatic. Conversion to the same class is
            // left to the base rules, because IsSubclassOf is strict.
            if (S != null && IsSubclassOf(S))
                return TypeConversion.Automatic;

            return base.CanConvert(To);
        }
    }


    /// <summary>
    /// Builds up the structure for value objects
    /// </summary>
    public class ValueType : StructuredType
    {
        /// <summary>
        /// Constructor of class ValueType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        public ValueType(IdContainer Container, PString Name)
            : base(Container, Name)
        {
        }

        /// <summary>
        /// Copy-function for copying the ValueType-object
        /// </summary>
        /// <param name="Container">New parent of copied object</param>
        /// <param name="Name">New name of copied object</param>
        /// <returns>Copied object</returns>
        public override Type Copy(IdContainer Container, PString Name)
        {
            // The copy shares the same Members list object. Its other fields start at their
            // defaults.
            return new ValueType(Container, Name) { Members = Members };
        }

        /// <summary>
        /// Size of value-object in bytes, the aligned size of its members
        /// </summary>
        public override int Size
        {
            // Only meaningful after CalcPositions; before that it is 0.
            get { return Pow2Size; }
        }

        /// <summary>
        /// Declares an object variable of the ValueType
        /// </summary>
        /// <param name="Comp">Used compiler object</param>
        /// <param name="Data">The constant value of the object variable</param>
        public override void Declare(Compiler Comp, ConstData Data)
        {
            // Value types have no constant data form, so any non-null Data throws.
            if (Data != null)
                throw new Exception("ERROR");

            // The object's bytes are left unknown, as CalcPositions lays them out with the base
            // members, the table pointer, the gaps and the padding to Pow2Size.
            if (Size > 0)
                Comp.DeclareUnknownBytes(Size);
        }
    }


    /// <summary>
    /// Builds up the structure for tuple objects
    /// </summary>
    public class TupleType : ValueType
    {
        /// <summary>
        /// Tuple objects could have named members
        /// </summary>
        public bool Named;

        /// <summary>
        /// Constructor of class TupleType
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Name">Name of the type</param>
        public TupleType(IdContainer Container, PString Name)
            : base(Container, Name)
        {
        }

        /// <summary>
        /// Constructor of class TupleType with calc offset
        /// </summary>
        /// <param name="Container">Parent container of the type</param>
        /// <param name="Members">Member-variables in the type</param>
        /// <param name="Calc">Should the offsets be calculated</param>
        public TupleType(IdContainer Container, IdentifierList Members, bool Calc = true)
            : base(Container, null)
        {
            // The name lists the member type names, e.g. int and bool give "{int, bool}". With no
            // members it stays "{". Every member must be a MemberVariable.
            string NameS = "{";
            for (int i = 0; i < Members.Count; i++)
            {
                NameS += ((Members[i] as MemberVariable).Type.Name.String);

                if (i < Members.Count - 1)
                    NameS += ", ";
                else
                    NameS += "}";
            }
            Name = new PString(NameS);

            this.Members = Members;
            // Pass Calc false to defer layout; Size stays 0 until CalcPositions runs.
            if (Calc)
                CalcPositions();
        }

        /// <summary>
        /// Gets an member with the given name from the structure and all base classes
        /// </summary>
        /// <param name="Name">Name of the member object</param>
        /// <returns>The member object</returns>
        public override T GetId<T>(string Name)
        {
            // Numeric names index members by position, so "0" is the first member. An index out of
            // range gives null.
            if (StringHelper.IsNum(Name))
            {
                int Num = Convert.ToInt32(Name);
                if (Num >= Members.Count || Num < 0)
                    return null;

                // Null when the member at that position is not a T.
                return Members[Num] as T;
            }
            else
                return base.GetId<T>(Name);
        }

        /// <summary>
        /// Checks if this tuple is equal to Tp
        /// </summary>
        /// <param name="Tp">Second type to compare to</param>
        /// <returns>true if they are equal, false otherwise</returns>
        public override bool IsEqual(Type Tp)
        {
            TupleType Tuple = Tp.RealType as TupleType;
            if (Tuple != null)
            {
                // Structural: same count and pairwise equal member types. Member names are
                // ignored.
                if (Tuple.Members.Count != Members.Count)
                    return false;
                for (int i = 0; i < Members.Count; i++)
                {
                    MemberVariable M1 = Tuple.Members[i] as MemberVariable;
                    MemberVariable M0 = Members[i] as MemberVariable;
                    if (M1 == null || M0 == null)
                        return false;

                    if (!M0.Type.IsEqual(M1.Type))
                        return false;
                }
                return true;
            }
            // Non-tuple targets fall back to identity.
            return base.IsEqual(Tp);
        }

        /// <summary>
        /// Checks if a custom type can be converted to an tuple-type
        /// </summary>
        /// <param name="To">Target type</param>
        /// <returns>Conversion-possibilities</returns>
        public override TypeConversion CanConvert(Type To)
        {
            TupleType Tuple = To.RealType as TupleType;
            if (Tuple != null)
            {
                if (Tuple.Members.Count != Members.Count)
                    return TypeConversion.Nonconvertable;

                // Automatic only if every member converts automatically. One Convertable member
                // makes the whole tuple Convertable; one Nonconvertable member ends the check.
                bool Automatic = true;
                for (int i = 0; i < Members.Count; i++)
                {
                    MemberVariable M1 = Tuple.Members[i] as MemberVariable;
                    MemberVariable M0 = Members[i] as MemberVariable;
                    if (M1 == null || M0 == null)
                        return TypeConversion.Nonconvertable;

                    TypeConversion Conv = M0.Type.CanConvert(M1.Type);
                    if (Conv == TypeConversion.Convertable)
                        Automatic = false;
                    else if (Conv == TypeConversion.Nonconvertable)
                        return Conv;
                }
                if (Automatic)
                    return TypeConversion.Automatic;
                else
                    return TypeConversion.Convertable;
            }
            return base.CanConvert(To);
        }


        /// <summary>
        /// Checks if an operator can be applied with an tuple object and SrcType
        /// </summary>
        /// <param name="Op">Operator, they can only be one of the bitwise-arithmetical-operators, Neg, or Compl</param>
        /// <param name="SrcType">Source tuple type</param>
        /// <returns>true if &quot;SrcTuple O Tuple&quot; (for the bit-ops), &quot;SrcTuple O &quot;, (for the unaries) is valid, false otherwise</returns>
        public override bool CanOpApplied(Operator Op, Type SrcType)
        {
            /* Binary operators */
            TupleType Tuple = SrcType != null ? SrcType.RealType as TupleType : null;
            // Bit-arithmetic operators work member by member. Both tuples need the same count, and
            // each pair must accept the operator.
            if (Tuple != null && Operators.IsBitArithmOp(Op))
            {
                if (Tuple.Members.Count != Members.Count)
                    return false;

                for (int i = 0; i < Members.Count; i++)
                {
                    MemberVariable M1 = Tuple.Members[i] as MemberVariable;
                    MemberVariable M0 = Members[i] as MemberVariable;

                    if (M1 == null || M0 == null)
                        return false;

                    if (!M0.Type.CanOpApplied(Op, M1.Type))
                        return false;
                }
                return true;
            }
            /* Unary operators */
            else if (Op == Operator.Neg || Op == Operator.Complement)
            {
                // Unary Neg and Complement must apply to every member; an empty tuple accepts
                // them.
                for (int i = 0; i < Members.Count; i++)
                {
                    MemberVariable M = Members[i] as MemberVariable;

                    if (M == null || !M.Type.CanOpApplied(Op, null))
                        return false;
                }
                return true;
            }
            return base.CanOpApplied(Op, SrcType);
        }
    }
}
