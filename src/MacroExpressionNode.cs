namespace Compilers
{
    /// <summary>
    /// Stands for a macro with parameters until the call around it expands it.
    /// </summary>
    public class MacroExpressionNode : ExpressionNode
    {
        public Macro Macro;

        public MacroExpressionNode(Macro Macro, PString Code) : base(Code)
        {
            this.Macro = Macro;
        }

        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            if (Code == null) Code = this.Code;
            return Func(CopyData(new MacroExpressionNode(Macro, Code)));
        }
    }
}
