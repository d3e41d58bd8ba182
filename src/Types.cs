/*
 * Models the compiled language's types. Each Type reports its size, which operators and
 * conversions it allows, and equality with another type. Equality and capability checks read
 * RealType, so a type that overrides RealType is handled as the type it returns.
 * CreatePointerType, CreateRefType and CreateTypeDefType derive new types and mark them as not
 * declared. The automatic and typeof types throw when their Size is read.
 */
using System;

namespace Compilers
	{
	public abstract class Type: Identifier
		{
		public int _Align;



		public abstract int Size {get;}
		public abstract Type Copy(IdContainer Container, PString Name);
		public abstract bool IsEqual(Type Tp);


		public virtual bool CanCreateRefType
			{
			get
				{
				return true;
				}
			}


		public virtual bool CanCreatePtrType
			{
			get
				{
				return true;
				}
			}


		/// <summary>
		/// Only subclasses that override this can be declared; on any other type the call throws.
		/// </summary>
		public virtual void Declare(Compiler Comp, ConstData Data)
			{
			throw new Exception("ERROR");
			}



		/// <summary>
		/// Types made by CreatePointerType, CreateRefType or CreateTypeDefType have this set to
		/// false.
		/// </summary>
		public bool DeclaredType = true;




		public Type(IdContainer Container, PString Name): base(Container, Name)
			{
			this.Name = Name;
			}



		/// <summary>
		/// By default only assignment applies; subclasses add more operators.
		/// </summary>
		public virtual bool CanOpApplied(Operator Op, Type SrcType)
			{
			return Op == Operator.Assignment;
			}



		/// <summary>
		/// By default a type converts only to an equal type, and then automatically; every other
		/// target is Nonconvertable.
		/// </summary>
		public virtual TypeConversion CanConvert(Type To)
			{
			if(IsEqual(To))
				return TypeConversion.Automatic;


			return TypeConversion.Nonconvertable;
			}



		public virtual PointerType CreatePointerType(IdContainer Container = null, PString Name = null)
			{
			// The check reads RealType, so a type whose RealType is automatic gets no pointer type
			// either.
			if(!RealType.CanCreatePtrType)
				return null;



			if(Name == null)
				Name = new PString(this.Name.String + "*");

			if(Container == null)
				Container = this.Container;


			return new PointerType(Container, Name, this){DeclaredType = false};
			}


		public virtual RefType CreateRefType(IdContainer Container = null, PString Name = null)
			{
			if(!RealType.CanCreateRefType)
				return null;



			if(Name == null)
				Name = new PString("ref " + this.Name.String);

			if(Container == null)
				Container = this.Container;
				

			return new RefType(Container, Name, this){DeclaredType = false};
			}


		public TypeDefType CreateTypeDefType(IdContainer Container, PString Name)
			{
			return new TypeDefType(Container, Name, this){DeclaredType = false};
			}



		/// <summary>
		/// Returns the type itself; a subclass may return a different type here.
		/// </summary>
		public virtual Type RealType
			{
			get
				{
				return this;
				}
			}
		}



	public class TypeOfType: Type
		{
		public TypeOfType(IdContainer Container, PString Name): base(Container, Name)
			{
			}



		public override int Size
			{
			get
				{
				throw new NotSupportedException();
				}
			}


		public override Type Copy(IdContainer Container, PString Name)
			{
			return new TypeOfType(Container, Name);
			}


		public override bool IsEqual(Type Tp)
			{
			return Tp.RealType is TypeOfType;
			}
		}




	public class AutomaticType: Type
		{
		public override bool CanCreatePtrType
			{
			get
				{
				return false;
				}
			}


		public override bool CanCreateRefType
			{
			get
				{
				return false;
				}
			}



		public AutomaticType(IdContainer Container, PString Name): base(Container, Name)
			{
			}



		public override int Size
			{
			get
				{
				throw new NotSupportedException();
				}
			}



		public override Type Copy(IdContainer Container, PString Name)
			{
			return new AutomaticType(Container, Name);
			}


		public override bool IsEqual(Type Tp)
			{
			return Tp.RealType is AutomaticType;
			}


		public override bool CanOpApplied(Operator Op, Type SrcType)
			{
			if(Op == Operator.Assignment)
				return true;

			return base.CanOpApplied(Op, SrcType);
			}


		/// <summary>
		/// From the automatic type, every target converts automatically.
		/// </summary>
		public override TypeConversion CanConvert(Type To)
			{
			return TypeConversion.Automatic;
			}
		}




	public class PointerType: Type
		{
		public Type Child;



		public PointerType(IdContainer Container, PString Name, Type Child): base(Container, Name)
			{
			this.Child = Child;
			}



		public override int Size
			{
			get
				{
				// A pointer is one register wide.
				return Arch.RegSize;
				}
			}


		public override Type Copy(IdContainer Container, PString Name)
			{
			return new PointerType(Container, Name, Child);
			}



		/// <summary>
		/// For int* with Add and an int source, this returns true; for void* the same call falls
		/// through to base, which allows only assignment.
		/// </summary>
		public override bool CanOpApplied(Operator Op, Type SrcType)
			{
			if(SrcType != null)
				SrcType = SrcType.RealType;


			if(Op == Operator.Indirection)
				return true;


			if(Operators.IsRelEqualityOp(Op) && SrcType is PointerType)
				return true;


			// Pointer arithmetic and indexing need a target size, so a void target allows neither.
			if(!(Child is VoidType))
				{
				if(Op == Operator.Add || Op == Operator.Subract)
					{
					if(SrcType is NonFltNumType)
						return true;
					}


				if(Op == Operator.Index)
					return true;
				}

			return base.CanOpApplied(Op, SrcType);
			}



		public override void SetUsed()
			{
			// Using a pointer type also marks its target type as used.
			Child.SetUsed();
			base.SetUsed();
			}



		public override bool IsEqual(Type Tp)
			{
			PointerType PtrRTp = Tp.RealType as PointerType;

			// Two pointers are equal when their targets are, checked recursively, so int** equals
			// int** at every level.
			if(PtrRTp != null)
				return Child.IsEqual(PtrRTp.Child);


			return false;
			}



		public override TypeConversion CanConvert(Type To)
			{
			// As in IsEqual, an alias of a pointer type converts as the pointer type it names.
			PointerType PtrTo = To.RealType as PointerType;


			if(PtrTo != null)
				{
				// Any pointer converts automatically to a void pointer; a pointer to any other
				// target gives Convertable instead.
				if(PtrTo.Child is VoidType)
					return TypeConversion.Automatic;
					
					
				return TypeConversion.Convertable;
				}


			return base.CanConvert(To);
			}



		public override void Declare(Compiler Comp, ConstData Data)
			{
			// The compiler's overload for pointer types emits the declaration.
			Comp.Declare(this, Data);
			}
		}
	}
