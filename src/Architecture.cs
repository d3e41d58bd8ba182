/*
 * Abstract target backend: a concrete architecture supplies expression plug-ins, compilers and
 * function scopes, is told about new containers and identifiers, places expression data, gives
 * type alignment, lowers conditional branches and reports its register size, register count and
 * largest power-of-two struct size.
 */
using System;

namespace Compilers
{
    public abstract class Architecture
    {
        public abstract ExprPlugIn CreatePlugIn(IdContainer Container);
        /// <summary>
        /// Builds the compiler through the abstract overload that takes only the state, then
        /// attaches the container, so an architecture overrides only that overload.
        /// </summary>
        public Compiler CreateCompiler(CompilerState State, IdContainer Container)
        {
            var c = CreateCompiler(State);
            c.Container = Container;
            return c;
        }
        public abstract Compiler CreateCompiler(CompilerState State);

        public abstract FuncScopeNode CreateFuncScope(IdContainer Parent, PString Name, FunctionType Type, bool IsStatic, PString[] Source);

        public abstract void OnNewContainer(IdContainer Container);
        public abstract void OnNewIdentifier(Identifier Id);
        public abstract void CalcExprDataPos(CompilerState State, IdContainer Container, ExpressionNode Node);

        public abstract int GetAlign(Type Type);

        public abstract CondBranch[] GetBraches(Compiler Compiler, GlobalScopeNode Global, Command Then, Command Else, ref ExpressionNode Condition);

        public abstract int RegSize { get; }
        public abstract int RegCount { get; }
        public abstract int MaxStructPow2Size { get; }
    }
}
