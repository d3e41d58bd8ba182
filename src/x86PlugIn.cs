namespace Compilers
{
    public class x86PlugIn : ExprPlugIn
    {
        public x86Architecture Arch;

        public x86PlugIn(x86Architecture Arch, IdContainer Container) : base(Container)
        {
            this.Arch = Arch;
        }
    }
}
