using System.Linq;

namespace Compilers
{
    /// <summary>
    /// Helper class for creating an conditionial branch
    /// </summary>
    public class JumpCodeBranch : CondBranch
    {
        /// <summary>
        /// Numeric label index of the branch target.
        /// </summary>
        public int Label;

        public JumpCodeBranch(int Label)
        {
            this.Label = Label;
        }
    }

    /// <summary>
    /// Helper class for creating an conditionial branch from an function
    /// </summary>
    public class CodeCondBranch : CondBranch
    {
        /// <summary>
        /// Delegate that produces the branch code.
        /// </summary>
        public CodeCondBranchFunc GetCode;

        public CodeCondBranch(CodeCondBranchFunc GetCode)
        {
            this.GetCode = GetCode;
        }
    }
}
