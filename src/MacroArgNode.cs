namespace Compilers
{
    /// <summary>
    /// A reference to the macro parameter at Index inside a macro's value.
    /// </summary>
    public class MacroArgNode : ExpressionNode
    {
        public int Index;

        public MacroArgNode(int Index, PString Code) : base(Code)
        {
            this.Index = Index;
        }

        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            if (Code == null) Code = this.Code;
            return Func(CopyData(new MacroArgNode(Index, Code)));
        }
    }
}
