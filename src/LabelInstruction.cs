using System;

namespace Compilers
{
    /// <summary>
    /// Represents an label-instruction
    /// </summary>
    public class LabelInstruction : Instruction
    {
        public int Label;

        public LabelInstruction(int Label)
        {
            this.Label = Label;
        }

        /// <summary>
        /// Gets the corresponding label-code
        /// </summary>
        /// <param name="Comp">Compiler object</param>
        /// <returns>Label-code</returns>
        public override string GetCode(Compiler Comp)
        {
            // Labels are named by index with a "_" prefix, e.g. Label 5 gives LabelStr("_5").
            return Comp.LabelStr("_" + Label);
        }
    }

    /// <summary>
    /// Represents an jump-instruction that can be replaced with an &lt;assemble_only&gt;-instruction
    /// </summary>
    public class ReplaceableJumpInstruction : JumpInstruction
    {
        /// <summary>
        /// Behaves as a JumpInstruction; only its type marks it as replaceable.
        /// </summary>
        public ReplaceableJumpInstruction(int Label) : base(Label) { }
    }

    /// <summary>
    /// Placeholder class for compiled string-instructions
    /// </summary>
    public class StrInstruction : Instruction
    {
        public string Instruction;

        public StrInstruction(string Instruction)
        {
            this.Instruction = Instruction;
        }

        /// <summary>
        /// Gets the instruction-code
        /// </summary>
        /// <param name="Comp">Compiler object</param>
        /// <returns>String-code</returns>
        public override string GetCode(Compiler Comp)
        {
            // The stored text is returned unchanged.
            return Instruction;
        }
    }
}
