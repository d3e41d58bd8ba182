/*
 * Represents a function body as a code scope. The constructor turns the function type into locals:
 * the parameters, an implicit this, a return variable and, for named tuple or named returns,
 * identifiers that name lookup finds before the enclosing scopes. ProcessCode processes the body,
 * binds gotos to labels and appends the return label. It then checks that no path falls off the
 * end without returning a required value or assigning a named return member. Assembly text is
 * produced on demand by the subclass's CreateAsmCode and kept in AsmCode.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public abstract class FuncScopeNode : CodeScopeNode
    {
        public PString Name;
        public FunctionType Type;
        public string AsmCode;
        public LocalVariable Self;

        public List<LocalVariable> Params;
        /// <summary>
        /// Label index taken from State.NextLabelIndex at construction; ProcessCode appends a label
        /// command with this index after the body.
        /// </summary>
        public int RetLabel;
        public LocalVariable RetVar;
        /// <summary>
        /// Set only when the return type is NamedFuncRetType: a local under the return's own name
        /// with its child type.
        /// </summary>
        public LocalVariable TmpRetVal;
        /// <summary>
        /// Set only for a named tuple return: one PackedMemberId per member, bound to RetVar, so
        /// the body can assign members by name.
        /// </summary>
        public List<Identifier> RetMembers;

        public abstract void CreateAsmCode();

        #region Code
        /// <summary>
        /// Labels by name, and every goto met in the body; ProcessLabels binds the gotos only after
        /// the whole body is processed, so forward jumps resolve.
        /// </summary>
        public Dictionary<string, LabelCommand> Labels = new Dictionary<string, LabelCommand>();
        public List<GotoCommand> Gotos = new List<GotoCommand>();

        public FuncScopeNode(IdContainer Parent, PString Name, FunctionType Type, bool IsStatic, PString[] Source)
            :base(Parent, Source)
        {
            this.Type = Type;
            this.Name = Name;

            RetLabel = State.NextLabelIndex;
            RetVar = new LocalVariable(this, new PString("__ret_value_"), Type.RetType);
            RetVar.RetVar = true;
            Params = new List<LocalVariable>();
            foreach (var param in Type.Params)
            {
                var loc = new LocalVariable(this, param.Name, param.Type);
                // Parameters count as assigned on entry, so assignment checks accept reading them.
                loc.PreAssigned = true;
                loc.IsParameter = true;
                Params.Add(loc);
            }

            // Non-static members get an implicit read-only "this" parameter, first, as the caller
            // passes it before the arguments; a value-type owner is passed by reference.
            if ((Parent is StructuredTypeScope) && !IsStatic)
            {
                var structDef = Parent as StructuredTypeScope;
                Type selfType = structDef.Type;
                if (selfType is ValueType) selfType = selfType.CreateRefType(null, null);
                Self = CreateVariable(new PString("this"), selfType, null) as LocalVariable;
                Self.ReadOnly = true;
                Self.PreAssigned = true;
                Params.Insert(0, Self);
            }

            if (RetVar.Type is TupleType)
            {
                var tupleType = RetVar.Type as TupleType;
                if (tupleType.Named)
                {
                    RetMembers = new List<Identifier>();
                    foreach (var member in tupleType.Members)
                    {
                        RetMembers.Add(new PackedMemberId(this, member.Name, (member as MemberVariable).Type, RetVar, member));
                    }
                }
            }
            else if (RetVar.Type is NamedFuncRetType)
            {
                var named = RetVar.Type as NamedFuncRetType;
                TmpRetVal = new LocalVariable(this, named.Name, named.Child);
                State.Arch.OnNewIdentifier(TmpRetVal);
            }
        }
        /// <summary>
        /// Binds every goto to the label of the same name. Each unknown name adds an UnknownLabel
        /// message and makes the result false, but the remaining gotos are still bound.
        /// </summary>
        public bool ProcessLabels()
        {
            bool ret = true;
            LabelCommand lbl;
            foreach (GotoCommand gotoCmd in Gotos)
            {
                lbl = GetLabelCmd(gotoCmd.LabelName.String);
                if (lbl == null)
                {
                    State.Messages.Add(MessageId.UnknownLabel, gotoCmd.LabelName);
                    ret = false;
                }
                else
                {
                    gotoCmd.JumpTo = lbl;
                    gotoCmd.Label = lbl.Label;
                }
            }
            return ret;
        }
        /// <summary>
        /// Linear search with ordinal string equality over the label names; returns null when no
        /// label has that name.
        /// </summary>
        public LabelCommand GetLabelCmd(string Name)
        {
            foreach (string lname in Labels.Keys)
            {
                if (lname == Name)
                {
                    return Labels[lname];
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Lookup order is this, named return members, the named return variable, parameters, then
        /// the base scope chain, so a named return member hides a parameter of the same name.
        /// </summary>
        public override T GetIdRec<T>(PString Name, GetIdMode Mode = GetIdMode.Everywhere, bool SearchedInBasicTypes = false)
        {
            if ((Name.String == "this") && (Self != null)) return Self as T;

            if (RetMembers != null)
            {
                foreach (var id in RetMembers)
                {
                    if ((id.Name.String == Name.String) && (id is T))
                        return id as T;
                }
            }

            if ((TmpRetVal != null) && (TmpRetVal is T) && (TmpRetVal.Name.String == Name.String)) return TmpRetVal as T;

            foreach (var param in Params)
            {
                if ((param.Name.String == Name.String) && (param is T))
                {
                    return param as T;
                }
            }

            return base.GetIdRec<T>(Name, Mode, SearchedInBasicTypes);
        }

        /// <summary>
        /// Generates the assembly on the first call only; later calls return the stored text.
        /// </summary>
        public string GetFunctionCode()
        {
            if (AsmCode == null)
                CreateAsmCode();
            return AsmCode;
        }

        /// <summary>
        /// Reports each named return member that Data does not mark as assigned. Given a Command,
        /// the message also names that command. Returns true when there are no named members.
        /// </summary>
        public bool ChkRetMembers(CodeChkData Data, PString Command = null)
        {
            if (RetMembers == null) return true;

            bool ret = true;
            foreach (var member in RetMembers)
            {
                if (!Data.IsAssigned(member))
                {
                    if (Command == null)
                        State.Messages.Add(MessageId.UnassignedVar, member.Name);
                    else
                        State.Messages.Add(MessageId.UnassignedVar2, Command, member.Name.String);
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Steps run in a fixed order: body, goto binding, copying the named return value, then the
        /// return label after everything else. Flow checks run only if all of these succeeded.
        /// </summary>
        public override bool ProcessCode()
        {
            var retval = base.ProcessCode();

            if (!ProcessLabels()) retval = false;

            if (TmpRetVal != null)
            {
                if (!CopyRetVal(Name)) retval = false;
            }

            var lbl = CreateLabelCommand(RetLabel);
            if (!AddCommand(null, lbl)) retval = false;

            if (retval)
            {
                InitCodeChk(true);
                CodeChkData data = new CodeChkData();
                ChkCodeRec(data, ref retval);
                // A reachable return label means control can fall off the end of the body, so a
                // required return value or an unassigned named member is an error.
                if (!lbl.Unreachable)
                {
                    if (NeedReturnVal(Type.RetType))
                    {
                        State.Messages.Add(MessageId.NotAllPathReturn, Name);
                        retval = false;
                    }

                    if (!ChkRetMembers(data)) retval = false;
                }
                // Whatever the analysis found, the return label is left marked reachable before
                // FinishCodeChk.
                lbl.Unreachable = false;
                if (!FinishCodeChk()) retval = false;
            }

            return retval;
        }
    }
}
