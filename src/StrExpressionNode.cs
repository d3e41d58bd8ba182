namespace Compilers
{
    /// <summary>
    /// A name not yet resolved. The plug-ins replace it with a macro, a macro parameter or the
    /// identifier it names; one that is left is reported as unknown.
    /// </summary>
    public class StrExpressionNode : ExpressionNode
    {
        public StrExpressionNode(PString Code) : base(Code)
        {
        }

        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            return Func(CopyData(new StrExpressionNode(this.Code)));
        }
    }
}
