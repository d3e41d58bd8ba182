/*
 * Holds one parsed type declaration; Declare turns it into a type registered in its scope. Aliases
 * find their base by lookup. Structs and classes get a new structured type, and enums and flags
 * get a type over the 4-byte signed integer type. Each of these last four kinds also gets a child
 * scope, stored in NewScope and built from its body lines.
 */
using System;

namespace Compilers
{
	public class TypeDecl
	{
		public TypeDeclList Parent;
		public ModifierList Mods;

		public TypeDeclType Type;
		public ScopeNode Scope;
		public PString Name;
		public PString Base;
		/// <summary>
		/// Body lines of the declaration; null for type aliases.
		/// </summary>
		public PString[] Inner;
		public ProcessableScope NewScope;

		public TypeDecl(TypeDeclList Parent, ScopeNode Scope, PString Name, TypeDeclType Type, PString Base, PString[] Inner, ModifierList Mods)
		{
			this.Parent = Parent;
			this.Scope = Scope;
			this.Name = Name;
			this.Type = Type;
			this.Base = Base;
			this.Inner = Inner;
			this.Mods = Mods;
		}

		/// <summary>
		/// CanIdDeclared and Mods.Apply run before registration, so a failure there adds nothing to
		/// Scope.Identifiers. UnkownTypeDef is kept apart from Failed because it means the alias's
		/// base cannot be found yet, and ResolveTypedefs retries those.
		/// </summary>
		public TypeDeclRes Declare()
		{
			if (Scope.IsIdDefined<Identifier>(Name.String, GetIdMode.Scope))
			{
				Scope.State.Messages.Add(MessageId.IdAlreadyDefined, Name);
				return TypeDeclRes.Failed;
			}

			if (Type == TypeDeclType.TypeDef)
			{
				Type NewType = Scope.GetId<Type>(Base, GetIdMode.Everywhere, false, false);
				if(NewType != null)
				{
					NewType = NewType.CreateTypeDefType(Scope, Name);

					if (!Scope.CanIdDeclared(NewType)) return TypeDeclRes.Failed;
					if (!Mods.Apply(Scope, NewType)) return TypeDeclRes.Failed;

					Scope.State.Arch.OnNewIdentifier(NewType);
					Scope.Identifiers.Add(NewType);

					NewType.DeclaredType = true;

					return TypeDeclRes.Succeeded;
				}else return TypeDeclRes.UnkownTypeDef;
			}
			else if (Type == TypeDeclType.Struct || Type == TypeDeclType.Class)
			{
				StructuredType StructType = null;
				if (Type == TypeDeclType.Struct)
					StructType = new ValueType(Scope, Name);
				else
					StructType = new ClassType(Scope, Name);

				StructType.Str_Base = Base;
				if (!Scope.CanIdDeclared(StructType)) return TypeDeclRes.Failed;
				if (!Mods.Apply(Scope, StructType)) return TypeDeclRes.Failed;

				NewScope = Scope.CreateStructuredTypeScope(Inner, StructType);

				Scope.State.Arch.OnNewIdentifier(StructType);
				Scope.Identifiers.Add(StructType);

				return TypeDeclRes.Succeeded;
			}
			else if(Type == TypeDeclType.Enum || Type == TypeDeclType.Flag)
			{
				// Enums and flags accept no base; their underlying type is fixed below.
				if (Base != null)
				{
					Scope.State.Messages.Add(MessageId.CannotInherit, Base);
					return TypeDeclRes.Failed;
				}

				NumberType IntType = Scope.GetType(typeof(SignedType), 4);
				EnumType EType = null;
				if (Type == TypeDeclType.Flag)
					EType = new FlagType(Scope, Name, IntType);
				else
					EType = new EnumType(Scope, Name, IntType);

				if (!Scope.CanIdDeclared(EType)) return TypeDeclRes.Failed;
				if (!Mods.Apply(Scope, EType)) return TypeDeclRes.Failed;

				NewScope = Scope.CreateEnumTypeScope(Inner, EType);

				Scope.State.Arch.OnNewIdentifier(EType);
				Scope.Identifiers.Add(EType);
				return TypeDeclRes.Succeeded;
			}
			else throw new Exception("ERROR");
		}
	}
	
}
