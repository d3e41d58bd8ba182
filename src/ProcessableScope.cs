/*
 * Turns a scope's source lines into declarations. DeclareTypes collects and declares type
 * declarations, then recurses into the scopes they declare. ProcessScope runs _ProcessScopeFunc on
 * each line through ForEachLine. That method handles import and extern blocks at global level,
 * reads modifiers, and passes the rest to ProcDeclaration. ProcDeclaration separates function
 * declarations from variable declarations and calls the overridable OnUnTypedFuncDecl and
 * OnTypedFuncDecl hooks.
 */
using System;
using System.Collections.Generic;
namespace Compilers
{
    public abstract class ProcessableScope : ScopeNode
    {
        public ProcessableScope(IdContainer Parent, PString[] Source) : base(Parent, Source)
        {}

        public TypeDeclList TypeDeclarations = new TypeDeclList();
        public bool DeclareTypes()
        {
            // The && skips Declare when AddFromString fails. Nested scopes are still visited, and
            // any failure makes the result false.
            bool Result = TypeDeclarations.AddFromString(this) && TypeDeclarations.Declare();
            foreach (var Decl in TypeDeclarations.DeclaredScopes())
            {
                if (!Decl.DeclareTypes())
                    Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Works depth-first: this scope's entries come before those of its declared scopes, and
        /// Depth grows by one per level.
        /// </summary>
        public virtual void GetTypeDeclarations(TypeDeclList List, int Depth = 0)
        {
            List.AddRange(TypeDeclarations);
            foreach (var Decl in TypeDeclarations.DeclaredScopes())
            {
                Decl.GetTypeDeclarations(List, Depth + 1);
            }
        }

        public virtual TypeDeclList GetTypeDeclarations()
        {
            var Result = new TypeDeclList();
            GetTypeDeclarations(Result);
            return Result;
        }

        public virtual bool ProcessScope()
        {
            return ForEachLine(_ProcessScopeFunc);
        }

        /// <summary>
        /// Default handling for a function declared without a type: it reports Unnamed on Name and
        /// fails. Subclasses may accept such functions instead.
        /// </summary>
        public virtual bool OnUnTypedFuncDecl(ModifierList Mods, PString Name, VarDeclList Params, PString[] Inner)
        {
            State.Messages.Add(MessageId.Unnamed, Name);
            return false;
        }

        public virtual bool OnTypedFuncDecl(ModifierList Mods, PString TypeName, PString Name, VarDeclList Params, PString[] Inner)
        {
            return DeclareFunction(TypeName, Name, Params, Inner, Mods) != null;
        }
        
        public virtual bool _ProcessScopeFunc(PString Line, int LineIndex)
        {
            // Modifiers and ProcDeclaration receive this copy, which is taken before Word is
            // called on Line.
            PString CopyLine = Line.Copy();
            PString Cmd1 = Line.Word(-1);
            if (Cmd1.String == "import")
            {
                if (!(this is GlobalScopeNode))
                {
                    State.Messages.Add(MessageId.MustBeGlobal, Line, Cmd1.String);
                    return false;
                }
                // A null block fails the line.
                var Inner = InnerScope(null, LineIndex);
                if (Inner == null)
                    return false;
                GlobalScopeNode GNode = this as GlobalScopeNode;
                GlobalPlugIn GPlugIn = new GlobalPlugIn(this);
                // Line is parsed as an expression whose expected type is the global C string type,
                // and its constant string value becomes the library name.
                GPlugIn.GetPlugIn<TypeMgrPlugIn>().RetType = GNode.CStrType;

                var Name = Expressions.NewExpressionTree(Line, GPlugIn, true);
                if (Name != null && Inner != null)
                {
                    var Const = Name as ConstExpressionNode;
                    var ConstName = Const.String;
                    // null converts to a C string, but names no library.
                    if (ConstName == null)
                    {
                        State.Messages.Add(MessageId.CannotConvertConst, Name.Code, Name.Code.String, GNode.CStrType.Name.String);
                        return false;
                    }
                    // The block's lines are processed as an import scope; the list on the global
                    // node is created on first use.
                    var IS = new ImportScopeNode(this, ConstName, Inner);
                    if (!IS.ProcessScope())
                        return false;
                    if (GNode.ImportScopes == null)
                        GNode.ImportScopes = new List<ImportScopeNode>();
                    GNode.ImportScopes.Add(IS);
                }
                else return false;
                return true;
            }
            else if (Cmd1.String == "extern")
            {
                if (!(this is GlobalScopeNode))
                {
                    State.Messages.Add(MessageId.MustBeGlobal, Line, Cmd1.String);
                    return false;
                }
                // Extern blocks need the MSCoff format; with any other format ExternNonMSCoff is
                // reported on the keyword.
                if (State.Format != ImageFormat.MSCoff)
                {
                    State.Messages.Add(MessageId.ExternNonMSCoff, Cmd1);
                    return false;
                }
                var Inner = InnerScope(null, LineIndex, true);
                if (Inner == null)
                    return false;
                GlobalScopeNode GNode = this as GlobalScopeNode;
                // Processed like an import block but without a library name, and stored in
                // ExternScopes.
                ExternScopeNode ES = new ExternScopeNode(this, Inner);
                if (!ES.ProcessScope())
                    return false;
                if (GNode.ExternScopes == null)
                    GNode.ExternScopes = new List<ExternScopeNode>();
                GNode.ExternScopes.Add(ES);
                return true;
            }

            //Function Attributes
            ModifierList Mods = Modifiers.GetModifiers(State, ref CopyLine);
            // A null modifier list ends processing of the line as a failure.
            if (Mods == null)
                return false;

            return ProcDeclaration(CopyLine, LineIndex, Mods);
        }

        public bool ProcDeclaration(PString Line, int LineIndex, ModifierList Mods = null)
        {
            // A line with no length declares nothing and counts as success.
            if (Line.Length == 0)
                return true;
            Line = Line.Trim();

            int ElsoZJ = -1;
            var Left = Line;
            // A '(' from position 1 on, before any '=', marks a function declaration; without one
            // the line is read as variable declarations.
            int EqPos = Left.IndexOf('=', 0, true);
            // In "x = f(1)" the '(' at 5 comes after the '=' at 2, so the line is a variable
            // declaration. "f(1)" has its '(' at 1, so it is a function. A '(' at position 0 is
            // not searched for.
            if ((ElsoZJ = Left.IndexOf('(', 1, true)) != -1 && (EqPos == -1 || ElsoZJ < EqPos))
            {
                var NameWithParams = Line.Copy();
                var TypeName = Line.TrimmedSubstring(0, ElsoZJ);
                Line = Line.Substring(ElsoZJ);
                // ZPos finds the ')' matching the opening bracket; a result of -1 reports ZNumErr
                // on the '(' itself.
                int CloingPos = BracketHelper.ZPos(Line.String, -1);
                if (CloingPos == -1)
                {
                    State.Messages.Add(MessageId.ZNumErr, Line.Substring(0, 1));
                    return false;
                }
                // Inlines is the parameter text between the brackets, and Line keeps whatever
                // follows the ')'.
                var Inlines = Line.Substring(1, CloingPos - 1);
                Line = Line.Substring(CloingPos + 1);
                var Name = TypeName.Word(-1, false, false, true);

                // CanBeExtern is false inside an extern scope and is passed on to FInnerScope.
                bool CanBeExtern = !(this is ExternScopeNode);

                // The body is taken before the parameters are parsed, so a body failure stops the
                // line before any parameter errors are reported.
                PString[] Inner = FInnerScope(NameWithParams, Line, LineIndex, true, CanBeExtern);
                if (Inner == null)
                    return false;
                var Params = new VarDeclList();
                if (!Params.AddFromString(this, Inlines, false))
                    return false;
                // Whether TypeName still has length after Name was taken from it decides between
                // the untyped hook and the typed hook.
                if (TypeName.StrLen == 0)
                {
                    if (!OnUnTypedFuncDecl(Mods, Name, Params, Inner))
                        return false;
                }
                else
                {
                    if (!OnTypedFuncDecl(Mods, TypeName, Name, Params, Inner))
                        return false;
                }
            }
            else
            {
                //Not function
                if (!DeclareVariables(Line, Mods, VarConvMode.Nothing, GetIdMode.Function))
                    return false;
            }

            return true;
        }
    }
}
