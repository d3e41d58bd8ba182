using System.Collections.Generic;

namespace Compilers
{
    /// <summary>
    /// The macro table and the open conditions of the '#' lines. The lines are run once, before
    /// anything else, so expressions parsed later see the macros left at the end of the source.
    /// </summary>
    public class PreprocessorState
    {
        /// <summary>
        /// One open #if or #ifdef; its lines are kept only when the enclosing lines are kept and
        /// the current part (then or else) is the one chosen.
        /// </summary>
        class Condition
        {
            public PString Line;
            public bool ParentActive;
            public bool Value;
            public bool Else;

            public bool Active { get { return ParentActive && Value; } }
        }

        public MessageCollector Messages;
        Dictionary<string, Macro> Macros = new Dictionary<string, Macro>();
        List<Condition> Conditions = new List<Condition>();

        public PreprocessorState(MessageCollector Messages)
        {
            this.Messages = Messages;
        }

        public Macro GetMacro(string Name)
        {
            Macro Ret;
            if (Macros.TryGetValue(Name, out Ret))
                return Ret;
            return null;
        }

        /// <summary>
        /// False while a condition excludes the lines.
        /// </summary>
        bool Active
        {
            get { return Conditions.Count == 0 || Conditions[Conditions.Count - 1].Active; }
        }

        /// <summary>
        /// Reports every condition left without #endif.
        /// </summary>
        public bool CheckConditions()
        {
            foreach (Condition Cond in Conditions)
                Messages.Add(MessageId.NoEndif, Cond.Line);
            return Conditions.Count == 0;
        }

        /// <summary>
        /// Runs every line; the directive lines and the lines that a condition excludes are set to
        /// null. All lines are run even after a failure.
        /// </summary>
        public bool ProcessLines(IdContainer Container, PString[] Lines)
        {
            bool Ret = true;
            for (int i = 0; i < Lines.Length; i++)
            {
                if (Lines[i] == null)
                    continue;

                PreprocessorRes Res = ProcessLine(Container, Lines[i]);
                if (Res == PreprocessorRes.Failed)
                    Ret = false;

                if (Res != PreprocessorRes.NotPreprocLine || !Active)
                    Lines[i] = null;
            }
            return Ret;
        }

        /// <summary>
        /// Runs one line. Inside excluded lines only the condition directives are read, to keep
        /// the nesting.
        /// </summary>
        PreprocessorRes ProcessLine(IdContainer Container, PString Line)
        {
            PString Code = Line.Trim();
            if (Code.StrLen == 0 || Code[0] != '#')
                return PreprocessorRes.NotPreprocLine;

            PString Rest = Code.TrimmedSubstring(1);
            PString Cmd = Rest.Word();
            string Name = Cmd.String;

            if (Name == "if" || Name == "ifdef")
                return If(Container, Code, Rest, Name == "ifdef");
            if (Name == "else")
                return Else(Code, Rest);
            if (Name == "endif")
                return EndIf(Code, Rest);

            if (!Active)
                return PreprocessorRes.Succeed;

            if (Name == "define")
                return Define(Container, Code, Rest);
            if (Name == "undef")
                return Undef(Code, Rest);

            // The text itself is the message, its templates are empty.
            if (Name == "error")
            {
                Messages.Add(MessageId.PreprocError, Rest);
                return PreprocessorRes.Failed;
            }
            if (Name == "warning")
            {
                Messages.Add(MessageId.PreprocWarning, Rest);
                return PreprocessorRes.Succeed;
            }
            if (Name == "info")
            {
                Messages.Add(MessageId.PreprocInfo, Rest);
                return PreprocessorRes.Succeed;
            }

            Messages.Add(MessageId.UnknownCommand, Code);
            return PreprocessorRes.Failed;
        }

        #region Macros
        /// <summary>
        /// "#define NAME", "#define NAME value" or "#define NAME(a, b) value"; a parameter list
        /// must follow the name without a space.
        /// </summary>
        PreprocessorRes Define(IdContainer Container, PString Code, PString Rest)
        {
            int NameEnd = 0;
            while (NameEnd < Rest.StrLen && StringHelper.IsIdChar(Rest[NameEnd]))
                NameEnd++;

            if (Rest.StrLen == 0)
            {
                Messages.Add(MessageId.DeficientExpr, Code);
                return PreprocessorRes.Failed;
            }

            PString Name = Rest.Substring(0, NameEnd);
            if (!Helper.IsValidIdentifierName(Name.String))
            {
                Messages.Add(MessageId.NotValidName, NameEnd > 0 ? Name : Rest);
                return PreprocessorRes.Failed;
            }

            if (GetMacro(Name.String) != null)
            {
                Messages.Add(MessageId.MacroAlreadyDefined, Name);
                return PreprocessorRes.Failed;
            }

            List<string> Params = null;
            PString Value;
            if (NameEnd < Rest.StrLen && Rest[NameEnd] == '(')
            {
                int Close = Rest.IndexOf(')', NameEnd);
                if (Close == -1)
                {
                    Messages.Add(MessageId.WrongParamList, Rest.Substring(NameEnd));
                    return PreprocessorRes.Failed;
                }

                Params = GetParams(Rest.Substring(NameEnd + 1, Close - NameEnd - 1));
                if (Params == null)
                    return PreprocessorRes.Failed;
                Value = Rest.TrimmedSubstring(Close + 1);
            }
            else
            {
                Value = Rest.TrimmedSubstring(NameEnd);
            }

            ExpressionNode Node = null;
            if (Value.StrLen > 0)
            {
                Node = Expressions.NewExpressionTree(Value, new DefinePlugIn(Container, Params), true);
                if (Node == null)
                    return PreprocessorRes.Failed;
            }

            Macros.Add(Name.String, new Macro(Name, Node, Params));
            return PreprocessorRes.Succeed;
        }

        /// <summary>
        /// Splits the text between the brackets at the commas; every parameter must be a distinct
        /// name.
        /// </summary>
        List<string> GetParams(PString List)
        {
            var Ret = new List<string>();
            bool Succeeded = true;
            int Start = 0;
            for (int i = 0; i <= List.StrLen; i++)
            {
                if (i < List.StrLen && List[i] != ',')
                    continue;

                PString Param = List.TrimmedSubstring(Start, i - Start);
                Start = i + 1;
                if (Param.StrLen == 0)
                {
                    Messages.Add(MessageId.NoParamName, List);
                    Succeeded = false;
                }
                else if (!Helper.IsValidIdentifierName(Param.String) || Ret.Contains(Param.String))
                {
                    Messages.Add(MessageId.WrongParamList, Param);
                    Succeeded = false;
                }
                else
                {
                    Ret.Add(Param.String);
                }
            }
            return Succeeded ? Ret : null;
        }

        PreprocessorRes Undef(PString Code, PString Rest)
        {
            PString Name = Rest.Word();
            if (Name.StrLen == 0)
            {
                Messages.Add(MessageId.DeficientExpr, Code);
                return PreprocessorRes.Failed;
            }
            if (!ChkNotExpected(Rest))
                return PreprocessorRes.Failed;

            if (!Macros.Remove(Name.String))
            {
                Messages.Add(MessageId.NoMacro, Name);
                return PreprocessorRes.Failed;
            }
            return PreprocessorRes.Succeed;
        }
        #endregion

        #region Conditions
        /// <summary>
        /// "#ifdef expr" turns every name into whether it is a macro, so "#ifdef A and B" works;
        /// "#if expr" is a constant bool expression of macros and defined(NAME). Inside excluded
        /// lines the expression is not read.
        /// </summary>
        PreprocessorRes If(IdContainer Container, PString Code, PString Rest, bool IfDef)
        {
            var Cond = new Condition();
            Cond.Line = Code;
            Cond.ParentActive = Active;
            Conditions.Add(Cond);

            if (!Cond.ParentActive)
                return PreprocessorRes.Succeed;

            if (Rest.StrLen == 0)
            {
                Messages.Add(MessageId.DeficientExpr, Code);
                return PreprocessorRes.Failed;
            }

            MultiPlugIn PlugIn;
            if (IfDef)
            {
                PlugIn = new MultiPlugIn(Container);
                PlugIn.AddPlugIn(new PreProcPlugIn(Container, true));
                PlugIn.AddPlugIn(new CalcPlugIn(Container, true));
            }
            else
            {
                PlugIn = new GlobalPlugIn(Container);
                PlugIn.GetPlugIn<TypeMgrPlugIn>().RetType = Container.GlobalScope.BoolType;
            }

            ExpressionNode Node = Expressions.NewExpressionTree(Rest, PlugIn, true);
            if (Node == null)
                return PreprocessorRes.Failed;

            ConstExpressionNode Const = Node as ConstExpressionNode;
            if (Const == null || !(Const.Type is BoolType))
            {
                Type BoolType = Container.GlobalScope.BoolType;
                string TypeName = Node.Type == null ? "" : Node.Type.Name.String;
                Messages.Add(MessageId.CannotConvert, Node.Code, TypeName, BoolType.Name.String);
                return PreprocessorRes.Failed;
            }

            Cond.Value = Const.Bool;
            return PreprocessorRes.Succeed;
        }

        PreprocessorRes Else(PString Code, PString Rest)
        {
            Condition Cond = Conditions.Count > 0 ? Conditions[Conditions.Count - 1] : null;
            if (Cond == null || Cond.Else)
            {
                Messages.Add(MessageId.NoMatchingIf, Code);
                return PreprocessorRes.Failed;
            }

            Cond.Else = true;
            Cond.Value = !Cond.Value;
            return ChkNotExpected(Rest) ? PreprocessorRes.Succeed : PreprocessorRes.Failed;
        }

        PreprocessorRes EndIf(PString Code, PString Rest)
        {
            if (Conditions.Count == 0)
            {
                Messages.Add(MessageId.NoMatchingIf, Code);
                return PreprocessorRes.Failed;
            }

            Conditions.RemoveAt(Conditions.Count - 1);
            return ChkNotExpected(Rest) ? PreprocessorRes.Succeed : PreprocessorRes.Failed;
        }
        #endregion

        bool ChkNotExpected(PString Rest)
        {
            if (Rest.StrLen > 0)
            {
                Messages.Add(MessageId.NotExpected, Rest);
                return false;
            }
            return true;
        }
    }
}
