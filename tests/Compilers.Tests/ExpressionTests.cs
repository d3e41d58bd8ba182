/*
 * Compiles short programs through Run and checks the text that comes back: constant folding and
 * its wrap-around, error codes for malformed expressions and mismatched types, automatic operand
 * conversions, and the instructions chosen for longs, bytes, doubles, tuples and struct elements.
 * Most cases wrap their lines in an AsEntry function with Body. They then look for an exact
 * instruction sequence in Run.Asm or a message code in Run.Errors. The assertions name literal
 * registers, stack offsets and label numbers, so a change in register choice or layout can fail a
 * test even when the feature still works.
 */
using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// Parsing, folding and the type rules of expressions.
    /// </summary>
    public class ExpressionTests
    {
        /// <summary>
        /// Makes the lines the body of an int AsEntry function by putting a tab before each one;
        /// for example "a\nb" becomes "int AsEntry()\n\ta\n\tb\n". A trailing newline in Lines
        /// would leave an indented empty line before the final newline.
        /// </summary>
        static string Body(string Lines)
        {
            return "int AsEntry()\n\t" + Lines.Replace("\n", "\n\t") + "\n";
        }

        /// <summary>
        /// Each expected value is the fold done by hand: 1 + 2 * 3 is 7, and 10 - 4 - 3 groups from
        /// the left to 3. 0x10 + 0b11 + 'a' is 16 + 3 + 97 = 116, and sizeof(long) +
        /// (int)sqrt(16.0) is 8 + 4 = 12.
        /// </summary>
        [Theory]
        [InlineData("return 1 + 2 * 3", "\tmov eax, 7\n")]
        [InlineData("return 10 - 4 - 3", "\tmov eax, 3\n")]
        [InlineData("return (2 + 3) * 4", "\tmov eax, 20\n")]
        [InlineData("return 0x10 + 0b11 + 'a'", "\tmov eax, 116\n")]
        [InlineData("return if 2 > 1 and !(3 < 2) then 5 else 6", "\tmov eax, 5\n")]
        [InlineData("return sizeof(long) + (int)sqrt(16.0)", "\tmov eax, 12\n")]
        [InlineData("return 1 << 3", "\tmov eax, 8\n")]
        public void ConstantsFoldByPrecedence(string Line, string Code)
        {
            Assert.Contains(Code, Run.Asm(Body(Line)));
        }

        /// <summary>
        /// Folding keeps the width of the type. 670 as a byte is 670 - 512 = 158. 9 + 2147483647
        /// overflows an int to -2147483640, so adding 1 gives -2147483639 and abs gives 2147483639.
        /// </summary>
        [Theory]
        [InlineData("return (byte)670", "\tmov eax, 158\n")]
        [InlineData("return abs(1 + (9 + 2147483647))", "\tmov eax, 2147483639\n")]
        public void ConstantsWrapToTheirType(string Line, string Code)
        {
            Assert.Contains(Code, Run.Asm(Body(Line)));
        }

        /// <summary>
        /// Only the code and the figures printed in parentheses are compared, so a change in how
        /// positions are counted fails these cases.
        /// </summary>
        [Theory]
        [InlineData("return 1 +", "Error 1023(1,8,3)")]
        [InlineData("return (1 + 2", "Error 1010(1,8,1)")]
        [InlineData("return 1 $ 2", "Error 1013(1,8,5)")]
        [InlineData("return y", "Error 1018(1,8,1)")]
        [InlineData("return 99999999999999999999", "Error 1066")]
        public void MalformedExpressionsAreReported(string Line, string Message)
        {
            Assert.Contains(Message, Run.Errors(Body(Line)));
        }

        [Theory]
        [InlineData("long l = 5\nint i = 2\nl = l + i", "\tcdq\n")]
        [InlineData("double d = 2\nint i = 3\nd = d * i", "\tfild dword[esp]\n")]
        [InlineData("int* p = null\nint x = 1\np = &x\nreturn p[0]", "\tmov eax, esp\n")]
        public void OperandsConvertAutomatically(string Lines, string Code)
        {
            // A return 0 is appended when the lines have none, so the body always ends by
            // returning an int. The expected instruction is the conversion: cdq sign-extends the
            // int for the long sum, and fild loads the int for the double product.
            Assert.Contains(Code, Run.Asm(Body(Lines + (Lines.Contains("return") ? "" : "\nreturn 0"))));
        }

        [Fact]
        public void TuplesWorkMemberByMember()
        {
            // b is (3, 4) + (1, 2) = (4, 6) and c is (1, 2) * (3, 4) = (3, 8), so c.1 folds to the
            // 8 stored at esp + 4.
            string Asm = Run.Asm("(int, int) P()\n\treturn 1, 2\n\nint AsEntry()\n\tvar a = (3, 4)\n\tvar b = a + P()\n" +
                "\tvar c = (1, 2) * (3, 4)\n\treturn b.0 + b.1 + c.1\n");
            Assert.Contains("\tcall _P\n", Asm);
            // Two separate adds to stack slots and no adc show that the int members are added one
            // by one, not as one wide value.
            Assert.Matches(@"\tadd dword\[esp \+ (\d+)\], \w+\n(?s:.*)\tadd dword\[esp \+ \d+\], \w+\n", Asm);
            Assert.Contains("\tmov dword[esp + 4], 8\n", Asm);
            Assert.DoesNotContain("adc", Asm);
        }

        /// <summary>
        /// Each case breaks one type rule once and is checked only by its error code.
        /// </summary>
        [Theory]
        [InlineData("float f = 1\ndouble d = 2\nf = d\nreturn 0", "Error 1037")]
        [InlineData("bool b = true\nreturn b + 1", "Error 1053")]
        [InlineData("int x = 1\nx = true\nreturn x", "Error 1016")]
        [InlineData("return 1 = 2", "Error 1034")]
        [InlineData("return int", "Error 1030")]
        [InlineData("return *int", "Error 1030")]
        [InlineData("return sizeof(var)", "Error 1079")]
        [InlineData("int x = 1\nreturn x(2)", "Error 1028")]
        public void MismatchedTypesAreReported(string Lines, string Message)
        {
            Assert.Contains(Message, Run.Errors(Body(Lines)));
        }

        [Fact]
        public void ImportNameMustBeAString()
        {
            // The import is given null where a name string is expected, which raises the error
            // even though the rest of the program is valid.
            Assert.Contains("Error 1047", Run.Errors("import null\n\tint F()\n" + Body("return F()")));
        }

        [Fact]
        public void IncrementAndDecrementKeepTheIntegerType()
        {
            string Asm = Run.Asm(Body("uint u = 5\nu++\nbyte b = 5\nb++\nshort s = 3\ns--\nreturn (int)u + b + s"));
            // u is a uint kept in a register, so it takes a 32-bit inc; b is a byte at esp and is
            // incremented in place as a byte.
            Assert.Matches(@"\tinc e\w+\n(?s:.*)\tinc byte\[esp\]\n(?s:.*)\tdec \w+\n", Asm);
        }

        [Fact]
        public void CompoundAssignmentsOfBitsAndShifts()
        {
            string Asm = Run.Asm(Body("int a = 10\na |= 1\na &= 3\na ^= 2\na <<= 1\na >>= 1\nreturn a"));
            // Starting from 10 the chain runs 11, 3, 1, 2, 1, all on eax with no reload between
            // the steps.
            Assert.Contains("\tor eax, 1\n\tand eax, 3\n\txor eax, 2\n\tshl eax, 1\n\tsar eax, 1\n", Asm);
        }

        [Fact]
        public void ComplementHasNoSource()
        {
            string Asm = Run.Asm(Body("int a = 10\nlong l = 5\nl = ~l\nreturn ~a + (int)l"));
            // The two nots in a row complement the halves of the long; the last not complements
            // the int a in eax.
            Assert.Matches(@"\tnot \w+\n\tnot \w+\n(?s:.*)\tnot eax\n", Asm);
        }

        [Fact]
        public void LongComparisonsDecideOnTheHighPartFirst()
        {
            string Asm = Run.Asm(Body("long a = 5, b = 0x100000000\nif a < b then return 1\nreturn 0"));
            // For 5 against 0x100000000 the high parts differ, so jg or jl decide. Only on equal
            // high parts are the low parts compared, unsigned, with jae leaving for the false
            // case.
            Assert.Matches(@"\tcmp edx, ebx\n\tjg _\d+\n\tjl _\d+\n\tcmp eax, ecx\n\tjae _\d+\n", Asm);
            // an equal high part alone does not make the values equal
            Asm = Run.Asm(Body("long a = 5, b = 0x100000005\nint c = 0\nif a == b or c == 1 then return 1\nreturn 0"));
            // For ==, unequal high parts jump past the low compare to the label captured as \1,
            // where the or's second test begins.
            Assert.Matches(@"\tcmp edx, ebx\n\tjne (_\d+)\n\tcmp eax, ecx\n\tje _\d+\n\1:\n", Asm);
            // a conditional value takes the same compare, not a conditional move
            Asm = Run.Asm(Body("long a = 5, b = 7\nreturn if a < b then 1 else 0"));
            Assert.Matches(@"\tcmp \w+, \w+\n\tjg _\d+\n\tjl _\d+\n\tcmp \w+, \w+\n\tjae _\d+\n", Asm);
        }

        [Fact]
        public void LongResultIsNotBuiltInRegistersAWideningDestroys()
        {
            string Asm = Run.Asm("long AsEntry()\n\tlong a = 5\n\tint g = 6\n\treturn a + g\n");
            // cdq writes edx, so the high half of the sum is built in another register and moved
            // to edx only after the adc.
            Assert.Matches(@"\tcdq\n(?s:.*)\tadc (\w+), \w+\n(?s:.*)\tmov edx, \1\n", Asm);
        }

        [Fact]
        public void ByteDivisionKeepsItsDividendAByte()
        {
            string Asm = Run.Asm(Body("byte a = 200, b = 7\nbyte c = a / b\nbyte d = a % b\nreturn c + d"));
            // 200 / 7 and 200 % 7 both load the dividend into al and clear ah, so div sees 200 and
            // not whatever ah held. The backreferences require the same registers in both
            // divisions.
            Assert.Matches(@"\tmov al, (\w[lh])\n\txor ah, ah\n\tdiv (\w[lh])\n(?s:.*)\tmov al, \1\n\txor ah, ah\n\tdiv \2\n", Asm);
        }

        [Fact]
        public void ByteInAHighByteRegisterIsMovedToTheLowByte()
        {
            // a and b share al and ah here, so the byte in ah is moved to al before it is widened
            // for the int sum.
            Assert.Contains("\tmov al, ah\n", Run.Asm(Body("byte a = 20\nbyte b = 10\nint t = a + b\nreturn t")));
        }

        [Theory]
        [InlineData("int AsEntry()\n\tshort a = -5\n\tshort b = 2\n\tint t = a + b\n\tint* p = &t\n\treturn *p\n")]
        [InlineData("long F(int x)\n\treturn x\nint AsEntry()\n\tlong p = F(1)\n\tlong q = F(2)\n\tlong r = F(3)\n" +
            "\tint i = 4\n\tbyte y = 5\n\treturn (int)(p + q + r + i + y)\n")]
        public void WideningIntoMemoryGoesThroughARegister(string Source)
        {
            string Asm = Run.Asm(Source);
            // movsx and movzx only write a register, so the widened value must land in a register
            // before it is stored to the dword slot; the second check refuses any memory
            // destination.
            Assert.Matches(@"\tmov[sz]x (\w+), [^\n]+\n\tmov dword\[esp( \+ \d+)?\], \1\n", Asm);
            Assert.DoesNotMatch(@"\tmov[sz]x \w+\[", Asm);
        }

        [Fact]
        public void ByteIsStoredFromEsiThroughALowByteRegister()
        {
            string Asm = Run.Asm("int G(byte c)\n\treturn c\nint AsEntry()\n\tint s = 0\n\tfor int i = 0 until 3\n" +
                "\t\ts += G((byte)(65 + i))\n\treturn s\n");
            // esi has no byte-sized part in 32-bit code, so the byte argument is swapped into eax,
            // stored from al and swapped back.
            Assert.Contains("\txchg eax, esi\n\tmov byte[esp], al\n\txchg eax, esi\n", Asm);
        }

        [Theory]
        [InlineData("double d = 3.75\nlong L = (long)d\nreturn a + b + c + e + (int)L", @"\tfisttp qword\[esp\]\n")]
        [InlineData("long L = 3750\ndouble back = L\nreturn a + b + c + e + (int)back", @"\tfild qword\[esp\]\n")]
        public void LongSplitOverRegisterAndMemoryConvertsThroughMemory(string Lines, string Code)
        {
            // Four int locals come first, so L no longer fits wholly in registers; the x87
            // conversion then goes through the qword at esp.
            Assert.Matches(Code, Run.Asm(Body("int a = 1\nint b = 2\nint c = 3\nint e = 4\n" + Lines)));
        }

        [Fact]
        public void AbsOfADoubleIsAccepted()
        {
            Assert.Contains("\tfabs\n", Run.Asm(Body("double d = -2.5\nreturn (int)abs(d)")));
        }

        [Fact]
        public void DoubleConditionalValueIsReadFromItsSlot()
        {
            // on the right of a comparison, 0.5 stays on the x87 stack and is compared with it
            string Asm = Run.Asm(Body("int v = 1\nif 0.5 >= (if v > 0 then -1.5 else -2.5) then return 1\nreturn 2"));
            // The double conditional's result sits at esp + 8, and fcomp compares it directly with
            // 0.5 on the x87 stack.
            Assert.Contains("\tfcomp qword[esp + 8]\n\tfnstsw ax\n\tsahf\n\tjb _4\n", Asm);
            // as an operand of arithmetic, with the other one in memory too
            Asm = Run.Asm(Body("int h = 3\nreturn (int)(((if h > 2 then 1.5 else 2.5) - 2.0) * 4.0)"));
            // The slot is loaded first, then 2.0 is subtracted from its constant in memory.
            Assert.Contains("\tfld qword[esp + 8]\n\tfsub qword[_%Const2]\n", Asm);
        }

        [Fact]
        public void ConstantConvertsToAnAliasAsTheTypeItNames()
        {
            string Asm = Run.Asm("type Num = long\ntype Real = double\n" + Body("Num x = 5\nReal r = 2\nr = r + 1\nreturn (int)x + (int)(r * 3.0)"));
            // Num names long, so 5 fills ecx and the high half in ebx is cleared.
            Assert.Contains("\tmov ecx, 5\n\txor ebx, ebx\n", Asm);
            // Real names double, so 1 becomes a double constant added with fadd.
            Assert.Contains("\tfld qword[esp + 4]\n\tfadd qword[_%Const1]\n\tfstp qword[esp + 4]\n", Asm);
        }

        [Fact]
        public void StructElementAtAVariableIndexIsAddressedThroughAProduct()
        {
            string Asm = Run.Asm("struct P\n\tint a, b, c\n" + Body("P x = new P\nP* p = &x\nint i = 0\nreturn p[i].b"));
            // The variable index in edx is multiplied by 16, the element size used for P, and b is
            // read at offset 4 from the base in ecx.
            Assert.Contains("\timul edx, 16\n\tmov eax, edx\n\tmov eax, dword[ecx + eax + 4]\n", Asm);
        }
    }
}
