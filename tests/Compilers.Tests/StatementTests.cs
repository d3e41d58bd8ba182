/*
 * Each test compiles a short source through Run.Asm or Run.Errors and checks the assembly text
 * with regular expressions or substrings, or checks the error messages of a source that must fail.
 * Patterns use numbered groups to tie a jump to the label it targets, so a test proves where
 * control goes rather than only which instructions appear. (?s:.*) lets any code sit between the
 * two ends of such a pair.
 */
using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// The statements of a function body and the code they give.
    /// </summary>
    public class StatementTests
    {
        [Fact]
        public void IfElseChainsBranch()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint x = 3, r\n\tif x > 5\n\t\tr = 1\n\telse if x > 2 then r = 2\n" +
                "\telse\n\t\tr = 3\n\treturn r\n");
            // Group 1 is the register holding x and group 2 the label that jle targets; the
            // pattern requires that label to begin the else-if's compare of the same register with
            // 2.
            Assert.Matches(@"\tcmp (\w+), 5\n\tjle (_\d+)\n(?s:.*)\2:\n\tcmp \1, 2\n", Asm);
        }

        [Fact]
        public void LoopsJumpToTheirLabels()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint i = 0, r = 0\n\twhile i < 10\n\t\ti++\n\t\tif i == 3 then continue\n" +
                "\t\tif i == 8 then break\n\t\tr += i\n\tdo\n\t\ti--\n\twhile i > 0\n\treturn r\n");
            // continue goes to the test at the end of the loop, break past it
            Assert.Matches(@"\tje (_\d+)\n(?s:.*)\tadd \w+, \w+\n\1:\n\tcmp \w+, 10\n", Asm);
            // The label captured before dec must be the target of the jg after the compare with 0,
            // so the do body runs before its test.
            Assert.Matches(@"(_\d+):\n\tdec \w+\n(?s:.*)\tcmp \w+, 0\n\tjg \1\n", Asm);
        }

        [Fact]
        public void SwitchComparesEachCase()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint x = 2, r = 0\n\tswitch x\n\tcase 1: r = 10\n\tcase 2:\n\t\tr = 20\n" +
                "\tdefault: r = 30\n\treturn r\n");
            // Each case is compared with its value, and jne skips to the next clause when it
            // differs.
            Assert.Contains(", 1\n\tjne _", Asm);
            Assert.Contains(", 2\n\tjne _", Asm);
            Assert.Contains(", 30\n", Asm);
        }

        [Fact]
        public void LabelsAsmAndGoto()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint r = 200\n\tlabel top\n\tr = r - 1\n\tif r > 100 then goto top\n" +
                "\tasm mov eax, $r\n\treturn r\n");
            // r = r - 1 shows as dec, and the conditional goto as a jg back to the label of top.
            Assert.Matches(@"(_\d+):\n\tdec (\w+)\n\tcmp \2, 100\n\tjg \1\n", Asm);
            Assert.Contains("\tmov eax, ", Asm);
        }

        [Fact]
        public void StatementBeginsWithADereference()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint a = 1\n\tint* p = &a\n\tint** pp = &p\n\t**pp = 5\n\t* p = 4\n\treturn **pp + a\n");
            // Group 1 is the register loaded through pp's first dereference, and 5 must be stored
            // through it; "* p" with a space still parses as a store.
            Assert.Matches(@"\tmov (\w+), dword\[\w+\]\n\tmov dword\[\1\], 5\n(?s:.*)\tmov dword\[\w+\], 4\n", Asm);
            Assert.Contains("Error 1023", Run.Errors("int AsEntry()\n\t*\n\treturn 1\n"));
        }

        [Theory]
        [InlineData("\telse\n\t\treturn 1\n\treturn 2", "Error 1003")]
        [InlineData("\tgoto nowhere\n\treturn 1", "Error 1065")]
        [InlineData("\tlabel a\n\tlabel a\n\treturn 1", "Error 1064")]
        [InlineData("\tint x = 1\n\tif x > 0\n\treturn 1", "Error 1031")]
        [InlineData("\tbreak\n\treturn 1", "Error 1058")]
        [InlineData("\tint x\n\treturn x", "Error 1048")]
        [InlineData("\tint x = 1", "Error 1033")]
        [InlineData("\tint r = 0\n\tfor int i = 0 eachin 5\n\t\tr++\n\treturn r", "Error 1038")]
        [InlineData("\tasm mov eax, $int\n\treturn 1", "Error 1032")]
        [InlineData("\treturn 1\nstruct P\n\tint x\n\tint Get()\n\t\tasm mov eax, $x\n\t\treturn 0", "Error 1032")]
        public void MisplacedStatementsAreReported(string Lines, string Message)
        {
            // Each line set becomes the body of AsEntry, and Errors also asserts that no assembly
            // file was written.
            Assert.Contains(Message, Run.Errors("int AsEntry()\n" + Lines + "\n"));
        }

        [Fact]
        public void SwitchValueIsComputedOnceAndDefaultClosesIt()
        {
            // every path returns through a case or the default, the first clause may be the default,
            // F runs once for both cases, and a double value is never copied memory to memory
            string Asm = Run.Asm("int G\nint F()\n\tG++\n\treturn G\nint Pick(double d)\n\tswitch d\n" +
                "\tdefault: return 0\n\tcase 1.5: return 1\nint AsEntry()\n\tswitch F()\n\tcase 1: return 10\n" +
                "\tcase 2: return 20\n\tdefault:\n\t\treturn Pick(1.5)\n");
            // Regex.Matches must find exactly one call, though two cases test F's value.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Asm, @"\tcall _F\n"));
            // A movq whose destination and source are both memory would mean a double was copied
            // memory to memory.
            Assert.DoesNotMatch(@"\tmovq qword\[.*\], qword", Asm);
        }

        [Fact]
        public void LoopsEndThroughTheirConditionOrABreak()
        {
            string Asm = Run.Asm("int F(int x)\n\trepeat\n\t\tx++\n\t\tif x > 3 then return x\nint AsEntry()\n" +
                "\tint x = F(0)\n\twhile x < 5\n\t\tx++\n\t\tcontinue\n\treturn x + 100\n");
            // The add after the while shows its code is reached, so the loop can end through its
            // condition despite the continue.
            Assert.Matches(@"\tadd \w+, 100\n", Asm);
            // A while whose body only returns gives the same message as a body with no return.
            Assert.Contains("Error 1033", Run.Errors("int AsEntry()\n\tint x = 1\n\twhile x > 0\n\t\treturn 1\n"));
        }

        [Fact]
        public void GotoReachesTheBlockThatHoldsItsLabel()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint r = 0\n\tgoto a\n\tif r == 5\n\t\tlabel a\n\t\tr++\n" +
                "\treturn r + 7\n");
            // The jmp's target label must be followed by r++ inside the if block, before the add
            // of 7 after it.
            Assert.Matches(@"\tjmp (_\d+)\n(?s:.*)\n\1:\n\tinc \w+\n(?s:.*)\tadd \w+, 7\n", Asm);
        }

        [Fact]
        public void UnclosedLastStatementOfABlockIsReported()
        {
            // An unclosed switch or do as the last statement of the if block is each reported.
            Assert.Contains("Error 1061", Run.Errors("int AsEntry()\n\tint i = 0\n\tif i == 0\n\t\tswitch i\n\treturn i\n"));
            Assert.Contains("Error 1024", Run.Errors("int AsEntry()\n\tint i = 0\n\tif i == 0\n\t\tdo\n\t\t\ti++\n\treturn i\n"));
        }

        [Theory]
        [InlineData("a == 5 or (a == 0 and b == 0)", "jne", 7)]
        [InlineData("(a == 1 and b == 1) or (a == 0 and b == 0)", "jne", 7)]
        [InlineData("(a == 1 and (b == 1 or b == 0)) or a == 5", "je", 1)]
        public void LastCompareOfAnInnerAndOrJumps(string Condition, string Jump, int Value)
        {
            string Asm = Run.Asm("int F(int a, int b)\n\tif " + Condition + " then return 1\n\treturn 7\n" +
                "int AsEntry()\n\treturn F(0, 1)\n");
            // After a compare of edx with 0, the jump must land on a label, perhaps after other
            // labels, whose code loads Value into eax. In the first row, a failing b == 0 jumps
            // with jne to return 7; in the third, a true b == 0 jumps with je to return 1.
            Assert.Matches(@"\tcmp edx, 0\n\t" + Jump + @" (_\d+)\n(?s:.*)\n\1:\n(?:_\d+:\n)*\tmov eax, " + Value + @"\n", Asm);
        }
    }
}
