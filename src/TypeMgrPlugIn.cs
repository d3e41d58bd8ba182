namespace Compilers
{
    public class TypeMgrPlugIn : ExprPlugIn
    {
        public Type RetType;

        public TypeMgrPlugIn(IdContainer Container) : base(Container)
        {
        }
    }
}
