/*
 * Defines the base of every named entity the compiler declares, with a container, an architecture,
 * flags and a lazily built assembly name, plus a list that finds identifiers by name and type.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	public class IdentifierList : List<Identifier>
	{
		public T GetIdRec<T>(string Name) where T : Identifier
		{
			foreach (Identifier Id in this)
			{
				// A null Name matches any name, so the first identifier of type T is returned.
				if ((Name == null || (Id.Name.String == Name)) && (Id is T))
				{
					return Id as T;
				}
			}
			return null;
		}
	}
	public abstract class Identifier
	{
		public IdContainer Container;
		public Architecture Arch;

		public PString Name;
		public object ArchData;
		public bool IsStatic;
		public bool IsSealed;
		public bool CanBeInReg;

		public bool Used;
		public virtual void SetUsed()
		{
			this.Used = true;
		}

		private string _AsmName;
		public string AsmName
		{
			get
			{
				// Built once and then cached: "_" plus the name, so a top-level "foo" becomes
				// "_foo", prefixed with Scope.GetAsmName() when Container is a
				// StructuredTypeScope. A value assigned through the setter is used instead.
				if (_AsmName == null)
				{
					_AsmName = "_" + Name.String;
					StructuredTypeScope Scope = Container as StructuredTypeScope;
					if (Scope != null)
					{
						_AsmName = Scope.GetAsmName() + _AsmName;
					}
				}
				return _AsmName;
			}
			set { _AsmName = value; }
		}


		public bool DeclInThis = true;

		public Identifier(IdContainer Container, PString Name)
		{
			this.Name = Name;
			this.CanBeInReg = true;
			this.IsStatic = false;
			this.Container = Container;
			if (Container != null)
			{
				this.Arch = Container.State.Arch;
			}
		}


		public virtual void GetAsmCode(Compiler Comp, GetAsmCodeMode Mode)
		{ }
	}
}
