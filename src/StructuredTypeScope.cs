/*
 * Represents the scope of a structured type's body, whose declarations become that type's members.
 * The constructor aliases the type's member list to this scope's identifiers. ProcessScope
 * resolves and validates the base type before processing members, then rejects by-value struct
 * cycles and checks that a base constructor with parameters is explicitly called, and only then
 * computes member positions. Constructors are recognised as untyped functions named after the
 * type; an optional leading ': base(...)' line becomes a call node inserted into the constructor
 * body. Static modifiers decide whether created variables and functions are global or per
 * instance.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public class StructuredTypeScope : ProcessableScope
    {
        public StructuredType Type;

        /// <summary>
        /// Follows only by-value struct members: a member whose type is this scope's type, directly
        /// or through nested struct members, is reported and stops the walk with false. Non-member
        /// identifiers, class members (references) and non-structured types are accepted. A struct
        /// already in Seen is not walked again, so a cycle that does not pass through this type ends.
        /// </summary>
        public bool ChkCycleInStructs(Identifier Id, HashSet<StructuredType> Seen)
        {
            MemberVariable Mb = Id as MemberVariable;
            if (Mb == null)
                return true;
            // Only value-typed members are followed; a member of reference type holds a reference,
            // so it cannot make the struct's size infinite.
            ValueType Str = Mb.Type.RealType as ValueType;
            if (Str == null)
                return true;
            if (Str == Type)
            {
                State.Messages.Add(MessageId.CycleInStructs, Id.Name);
                return false;
            }
            // HashSet.Add returns false when the struct was already visited, so its members are
            // not walked twice.
            if (!Seen.Add(Str))
                return true;
            foreach (Identifier _Id in Str.Members)
                if (!ChkCycleInStructs(_Id, Seen))
                    return false;
            return true;
        }

        /// <summary>
        /// Each call starts with an empty Seen set and checks every member of this type until the
        /// first cycle is found.
        /// </summary>
        public bool ChkCycleInStructs()
        {
            HashSet<StructuredType> Seen = new HashSet<StructuredType>();
            foreach (Identifier Id in Type.Members)
                if (!ChkCycleInStructs(Id, Seen))
                    return false;
            return true;
        }

        public StructuredTypeScope(IdContainer Parent, PString[] Source, StructuredType Type)
            : base(Parent, Source)
        {
            this.Type = Type;
            // Members shares the scope's Identifiers collection, so anything declared here is
            // immediately visible as a member of Type.
            Type.Members = Identifiers;
        }

        public override bool CanIdDeclared(Identifier Id)
        {
            // Only a constructor may reuse the type's own name; any other member with that name is
            // refused before the base check runs.
            if (!(Id is ConstructorFunction) && Id.Name.String == Type.Name.String)
            {
                State.Messages.Add(MessageId.CantDeclare, Id.Name);
                return false;
            }
            return base.CanIdDeclared(Id);
        }

        /// <summary>
        /// Builds the name from the enclosing structured scopes outward, e.g. type Inner declared
        /// inside type Outer gives "_Outer_Inner".
        /// </summary>
        public string GetAsmName()
        {
            string A = "_" + Type.Name.String;
            StructuredTypeScope Par = Type.Container as StructuredTypeScope;
            if (Par != null)
                A = Par.GetAsmName() + A;
            return A;
        }

        public override bool OnUnTypedFuncDecl(ModifierList Mods, PString Name, VarDeclList Params, PString[] Inner)
        {
            // An untyped function carrying the type's name is taken as a constructor and never
            // reaches the base handling.
            if (Name.String == Type.Name.String)
                return CreateConstructor(Mods, Name, Params, Inner) != null;
            return base.OnUnTypedFuncDecl(Mods, Name, Params, Inner);
        }
        private Function CreateConstructor(ModifierList Mods, PString Name, VarDeclList Params, PString[] Inner)
        {
            // The constructor is declared with a void return type; DeclareFunction may return null
            // on failure, which aborts creation.
            Function Func = new ConstructorFunction(this, Name, null, null);
            Func = DeclareFunction(GlobalScope.VoidType, Name, Params, Inner, Mods, Func);
            if (Func == null)
                return null;
            State.Arch.OnNewIdentifier(Func);
            PString Str_Mem = null; ConstructorFunction BaseConstructor = null;
            PString FuncParams = null;
            // Only the first body line is examined, and only when it starts with ':' is it treated
            // as a constructor initializer.
            PString Line = Inner == null || Inner.Length == 0 ? null : Inner[0].Trim();
            if (Line != null && Line.StrLen > 0 && Line[0] == ':')
            {
                // The initializer line is cleared from the body so it is not later compiled as an
                // ordinary statement.
                Inner[0] = null;
                Str_Mem = Line.TrimmedSubstring(0);
                int ParamPos = Expressions.AsFindParamPosition(State, Str_Mem.String);
                if (ParamPos == -1)
                {
                    State.Messages.Add(MessageId.NotExpected, Line);
                    return null;
                }
                // Skips the leading ':' and takes the text up to the parameter position as the
                // callee name, then strips one bracket pair from the remainder to get the
                // arguments.
                PString _Constructor = Str_Mem.TrimmedSubstring(1, ParamPos - 1);
                FuncParams = BracketHelper.TrimOneBracket(Str_Mem.TrimmedSubstring(ParamPos));
                // 'base' is the only accepted initializer target; anything else is reported as
                // unexpected.
                if (_Constructor.String == "base")
                {
                    if (Type.Base == null)
                    {
                        State.Messages.Add(MessageId.UnknownId, Type.Str_Base);
                        return null;
                    }
                    BaseConstructor = Type.Base.Constructor;
                    // With no base constructor, 'base()' is allowed only with an empty argument
                    // list.
                    if (BaseConstructor == null)
                    {
                        if (FuncParams.StrLen > 0)
                        {
                            State.Messages.Add(MessageId.ParamCount, FuncParams);
                            return null;
                        }
                    }
                }
                else
                {
                    State.Messages.Add(MessageId.NotExpected, Str_Mem);
                    return null;
                }
            }
            else if (Type.Base != null)
            {
                // Without an initializer the base constructor is called implicitly, so it must
                // take no parameters.
                BaseConstructor = Type.Base.Constructor;
                if (BaseConstructor != null && BaseConstructor.Type.Params.Count > 0)
                {
                    State.Messages.Add(MessageId.NoParamLessConstructor, Type.Str_Base);
                    return null;
                }
            }
            // A base call is generated only when the base type actually has a constructor.
            if (BaseConstructor != null && !CreateBaseCallNode(Type, Func, Str_Mem, BaseConstructor, FuncParams))
                return null;
            return Func;
        }

        public bool CreateBaseCallNode(Type ConstructType, Function Func, PString CallingLine, ConstructorFunction BaseConstructor, PString ConstructorParams)
        {
            FuncScopeNode Scope = Func.FunctionScope;
            MultiPlugIn PlugIn = Scope.GetPlugIn();
            // Begin and End bracket all nodes created through the plug-in; each early false return
            // happens before End is reached.
            PlugIn.Begin();
            ExpressionNode Base = PlugIn.NewNode(new IdExpressionNode(Scope.Self, CallingLine));
            if (Base == null)
                return false;
            ExpressionNode FuncRef = PlugIn.NewNode(new IdExpressionNode(BaseConstructor, CallingLine));
            ExpressionNode Self = PlugIn.NewNode(new IdExpressionNode(Scope.Self, CallingLine));
            if (Self == null || FuncRef == null)
                return false;
            List<ExpressionNode> ChildNodes = new List<ExpressionNode>() { Self, FuncRef };
            // Forms the member access Self.BaseConstructor, which acts as the callee of the call.
            ExpressionNode OpNode = PlugIn.NewNode(new OpExpressionNode(Operator.Member, ChildNodes, CallingLine));
            if (OpNode == null)
                return false;
            List<ExpressionNode> Params = null;
            if (ConstructorParams != null)
            {
                Params = Expressions.CreateParamNodes(PlugIn, CallingLine, null, ConstructorParams, -1);
                if (Params == null)
                    return false;
            }
            else
                Params = new List<ExpressionNode>();
            // The callee goes first in the list, ahead of any argument nodes, to form the call
            // expression.
            Params.Insert(0, OpNode);
            ExpressionNode Node = Expressions.CreateCallIndexExpr(CallingLine, PlugIn, Operator.Call, Params);
            if (Node == null || (Node = PlugIn.End(Node)) == null)
                return false;
            if (!Scope.AddExpressionCommand(CallingLine, Node, true))
                return false;
            return true;
        }

        public override bool ProcessScope()
        {
            if (Type.Str_Base != null)
            {
                // The base name is looked up starting from the parent scope, so members of this
                // type do not hide it.
                Type Var = Parent.GetId<Type>(Type.Str_Base, GetIdMode.Everywhere, false, true);
                if (Var == null)
                    return false;
                Type.Base = Var as StructuredType;
                // The base must be structured and of exactly the same runtime kind as this type,
                // so a struct cannot derive from a class or the reverse.
                if (Type.Base == null || Type.GetType() != Var.GetType())
                {
                    State.Messages.Add(MessageId.CannotInherit, Type.Str_Base);
                    return false;
                }
                if (Type.Base.IsStatic)
                {
                    State.Messages.Add(MessageId.CannotInheritStatic, Type.Str_Base);
                    return false;
                }
                if (Type.Base.IsSealed)
                {
                    State.Messages.Add(MessageId.CannotInheritSealed, Type.Str_Base);
                    return false;
                }
                // If the resolved base chain leads back to this type, inheritance is cyclic and is
                // reported with the cycle message.
                if (Type.IsSubclassOf(Type))
                {
                    State.Messages.Add(MessageId.CycleInStructs, Type.Str_Base);
                    return false;
                }
            }
            // Member processing happens first, so member types are resolved before the struct
            // cycle walk reads them.
            if (!base.ProcessScope() || !ChkCycleInStructs())
                return false;
            // When no constructor was declared at all, the implicit base call needs a
            // parameterless base constructor, mirroring the check in CreateConstructor.
            if (Type.Members.GetIdRec<ConstructorFunction>(null) == null && Type.Base != null)
            {
                ConstructorFunction BaseConstructor = Type.Base.Constructor;
                if (BaseConstructor != null && BaseConstructor.Type.Params.Count > 0)
                {
                    State.Messages.Add(MessageId.NoParamLessConstructor, Type.Str_Base);
                    return false;
                }
            }
            // Positions are computed last, once base and member types are known and free of
            // cycles.
            Type.CalcPositions();
            return true;
        }

        public override void GetMTProcIds(List<Identifier> Ids)
        {
            // This scope's own identifiers are added ahead of those the base implementation
            // supplies.
            Ids.AddRange(Identifiers);
            base.GetMTProcIds(Ids);
        }

        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            Variable V = null;
            // Static fields become globals shared by all instances; all other fields are
            // per-instance members.
            if (Mods != null && Mods.Contains(ModifierType.Static))
                V = new GlobalVariable(this, Name, Type);
            else
                V = new MemberVariable(this, Name, Type);
            // A modifier that cannot be applied fails creation, and the architecture is then never
            // notified.
            if (Mods != null && !Mods.Apply(this, V))
                return null;
            State.Arch.OnNewIdentifier(V);
            return V;
        }

        public override Function CreateFunction(PString Name, FuncScopeNode Scope, FunctionType FuncType, ModifierList Mods = null)
        {
            Function Func = null;
            // Static methods become plain functions; others become member functions bound to an
            // instance.
            if (Mods != null && Mods.Contains(ModifierType.Static))
                Func = new Function(this, Name, FuncType, Scope);
            else
                Func = new MemberFunction(this, Name, FuncType, Scope);
            if (Mods != null && !Mods.Apply(this, Func))
                return null;
            State.Arch.OnNewIdentifier(Func);
            return Func;
        }
    }
}
