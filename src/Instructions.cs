/*
 * Models emitted instructions as objects that render their assembly text on demand. Unconditional
 * jumps hand formatting to the compiler's JumpStr, while x86 conditional jumps build their own
 * line.
 */
namespace Compilers
{
    public abstract class Instruction
    {
        public bool Skip;

        public abstract string GetCode(Compiler Comp);
    }

    public abstract class JumpInstruction : Instruction
    {
        public int Label;

        public JumpInstruction(int Label)
        {
            this.Label = Label;
        }

        public override string GetCode(Compiler Comp)
        {
            return Comp.JumpStr("_" + Label);
        }
    }

    public class x86ConditionalJump : JumpInstruction
    {
        public string Condition;

        public x86ConditionalJump(int Label, string Condition) : base(Label)
        {
            this.Condition = Condition;
        }

        public override string GetCode(Compiler Comp)
        {
            // With Condition "ne" and Label 3 this yields a tab, then "jne _3" and a newline.
            return "\tj" + Condition + " _" + Label + "\n";
        }
    }
}
