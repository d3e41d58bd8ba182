/*
 * Conditional branch descriptors returned by Architecture.GetBraches; the x86 form records
 * destination and source data positions, the expression scope and whether the source is signed.
 */
namespace Compilers
{
    public abstract class CondBranch
    {
        protected CondBranch() { }
    }
    public class x86MoveCondBranch : CondBranch
    {
        public x86DataPosition Dst;
        public x86DataPosition Src;
        public x86ExprScope Scope;
        public bool SrcSigned;

        public x86MoveCondBranch(x86DataPosition Dst, x86DataPosition Src, x86ExprScope Scope, bool SrcSigned = false)
            :base()
        {
            this.Dst = Dst;
            this.Src = Src;
            this.Scope = Scope;
            this.SrcSigned = SrcSigned;
        }
    }
}
