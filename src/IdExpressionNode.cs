namespace Compilers
{
    /// <summary>
    /// A reference to a declared identifier. MustBeAssigned marks a variable declared inside the
    /// expression, which may only stand as the target of an assignment.
    /// </summary>
    public class IdExpressionNode : ExpressionNode
    {
        public Identifier Id;
        public bool MustBeAssigned;

        public IdExpressionNode(Identifier Id, PString Code) : base(Code)
        {
            this.Id = Id;
        }

        public override ExpressionNode Copy(CompilerState State, PString Code, ReplaceNodeFunc Func)
        {
            if (Code == null) Code = this.Code;
            return Func(CopyData(new IdExpressionNode(Id, Code)));
        }
    }
}
