/*
 * Scope for extern and import blocks, where only function declarations without a body are
 * accepted. Variable declarations are rejected with CannotDeclVar. Each function gets an AsCall
 * FunctionType, which is marked used before the function is declared with no function scope.
 * ImportScopeNode adds the library string it was created with.
 */
using System;

namespace Compilers
{
    public class ExternScopeNode : ProcessableScope
    {
        public ExternScopeNode(IdContainer Parent, PString[] Source = null) : base(Parent, Source) { }
        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            State.Messages.Add(MessageId.CannotDeclVar, Name);
            return null;
        }
        public override Function DeclareFunction(Type RetType, PString Name, VarDeclList Params, PString[] Inner, ModifierList Mods = null, Function Func = null)
        {
            var FT = new FunctionType(this, Name, CallConv.AsCall, RetType, Params);
            FT.SetUsed();
            // Any inner lines make the declaration fail with FuncCannotHaveInnerScope.
            if (Inner.Length > 0)
            {
                State.Messages.Add(MessageId.FuncCannotHaveInnerScope, Name);
                return null;
            }
            return DeclareFunction(FT, Name, (FuncScopeNode)null, Mods, Func);
        }
    }

    public class ImportScopeNode : ExternScopeNode
    {
        public string Library;
        public string Name;
        public ImportScopeNode(IdContainer Parent, string Library, PString[] Source) : base(Parent, Source)
        {
            this.Library = Library;
        }
    }
}
