/*
 * Each test hands a small program, written as source text with newlines and tab indentation
 * marking blocks, to Run.Asm and checks the assembly text it returns, either for an exact fragment
 * with Assert.Contains or for a pattern with Assert.Matches and Assert.DoesNotMatch. The checks
 * cover register choice, stack slot offsets, jumps, and the order in which values are computed
 * around calls, divisions and byte operations. The tests share no state. Patterns in verbatim
 * strings spell tabs and newlines as regex escapes, while plain strings hold real tab and newline
 * characters.
 */
using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// What the x86 plug-in and the Compiler base give the back end: registers, slots, jumps.
    /// </summary>
    public class BackEndTests
    {
        [Fact]
        public void EveryReturnGetsTheEpilogue()
        {
            // The if branch and the final line each hold a return, so two returns are expected to
            // carry the full epilogue that the count below matches.
            string Asm = Run.Asm("int AsEntry()\n\tint a = 1, b = 2, c = 3, d = 4, e = 5, f = 6, g = 7, h = 8\n" +
                "\tif a > 0 then return a + b + c + d\n\treturn e + f + g + h\n");
            // eight locals do not fit in the registers; the stack frame is freed before each ret
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Asm, @"\tadd esp, \d+\n\tpop ebp\n\tpop edi\n\tpop esi\n\tret\n").Count);
            // Each return carries its own epilogue rather than jumping to a shared exit, so no
            // jump to label _1 may appear.
            Assert.DoesNotContain("\tjmp _1\n", Asm);
        }

        [Fact]
        public void DivisionUsesTheAccumulator()
        {
            // Assert.Matches searches the whole text, so a pattern may match anywhere, not only at
            // the start.
            string Asm = Run.Asm("int AsEntry()\n\tint a = 7, b = 2\n\treturn a / b + a % 3\n");
            // The dividend goes into eax and cdq sign-extends it into edx, because idiv divides
            // edx:eax; the quotient is then copied out of eax.
            Assert.Matches(@"\tmov eax, \w+\n\tcdq\n\tidiv (\w+)\n\tmov (\w+), eax\n", Asm);
            // idiv takes no immediate operand, so the constant 3 is loaded into a register first;
            // the backreference \1 requires idiv to use that same register, and the remainder is
            // read from edx.
            Assert.Matches(@"\tmov (\w+), 3\n\tmov eax, \w+\n\tcdq\n\tidiv \1\n\tadd \w+, edx\n", Asm);
            // a byte remainder, in ah, is moved to al to be divided
            Asm = Run.Asm("int AsEntry()\n\tbyte a = 87\n\tbyte b = 10\n\tbyte c = 4\n\treturn (a % b) % c\n");
            // An 8-bit div divides all of ax, so ah is cleared after the first remainder moves to
            // al; traced with the source values, 87 % 10 is 7 and then 7 % 4 is 3.
            Assert.Contains("\tdiv bh\n\tmov al, ah\n\txor ah, ah\n\tdiv byte[esp]\n", Asm);
        }

        [Fact]
        public void ValuesOutliveTheCallsBetween()
        {
            // The partial results are 1 and F(2), and F(3) must still be multiplied into the
            // product after a second call.
            string Asm = Run.Asm("int F(int a)\n\treturn a\n\nint AsEntry()\n\treturn 1 + F(2) * F(3)\n");
            // the partial results are kept in registers that calls do not destroy
            Assert.Matches(@"\tcall _F\n\tmov (esi|edi|ebp), eax\n(?s:.*)\tcall _F\n\timul \1, eax\n", Asm);
        }

        [Fact]
        public void NestedCallsRunOnce()
        {
            string Asm = Run.Asm("int F(int a, int b)\n\treturn a - b\n\nint AsEntry()\n\treturn F(F(1, 2), F(3, F(4, 5)))\n");
            // The source holds four textual calls to F, so exactly four call instructions show
            // that no nested call is emitted twice.
            Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(Asm, "\tcall _F\n").Count);
        }

        [Fact]
        public void BytesAreMultipliedInTheAccumulator()
        {
            string Asm = Run.Asm("int AsEntry()\n\tbyte a = 3, b = 4\n\tbyte c = a * b\n\treturn c\n");
            // One-operand imul on a byte multiplies al by its operand and leaves the product in
            // ax, so the first factor is loaded into al.
            Assert.Matches(@"\tmov al, (\w+)\n\timul (\w+)\n", Asm);
        }

        /// <summary>
        /// The first case expects abs as a compare, a skip when the value is not negative, and a
        /// negated copy. The second expects the low half of the long taken into eax after the carry
        /// from adding 1. The third expects one argument pushed and the character x, code 120, set
        /// in al just before the call.
        /// </summary>
        [Theory]
        [InlineData("int AsEntry()\n\tint a = -5\n\treturn abs(a)\n", @"\tcmp (\w+), 0\n\tjge _\d+\n\tmov (\w+), \1\n\tneg \2\n")]
        [InlineData("int AsEntry()\n\tlong a = 5\n\treturn (int)(a + 1)\n", @"\tadc (\w+), 0\n\tmov eax, \w+\n")]
        [InlineData("void P(bool b, char c)\n\treturn\n\nint AsEntry()\n\tP(true, 'x')\n\treturn 0\n", @"\tpush (\w+)\n\tmov al, 120\n\tcall _P\n")]
        public void ValuesTakeTheFormTheInstructionsNeed(string Source, string Code)
        {
            // xUnit's Matches takes the pattern first and the text second.
            Assert.Matches(Code, Run.Asm(Source));
        }

        [Fact]
        public void FloatComparisonsKeepTheirDirection()
        {
            string Asm = Run.Asm("int AsEntry()\n\tdouble d = 2\n\tif d > 1.5 then return 1\n\treturn 0\n");
            // fnstsw and sahf copy the x87 compare result into CF and ZF, which behave as an
            // unsigned compare, so jbe skips the then branch when d is not above 1.5.
            Assert.Matches(@"\tfld qword\[esp\]\n\tfcomp qword\[_%Const\d\]\n\tfnstsw ax\n\tsahf\n\tjbe _", Asm);
        }

        [Fact]
        public void LongArithmeticCallsTheRuntime()
        {
            string Asm = Run.Asm("long AsEntry()\n\tlong a = 5, b = 3\n\treturn a * b + a / b - (a << 2)\n");
            // The three runtime routines are expected to be declared together, in this order.
            Assert.Contains("\textrn _LongMul\n\textrn _LongDiv\n\textrn _LongShiftLeft\n", Asm);
            // Subtraction of longs is expected inline, with sbb carrying the borrow into the high
            // half.
            Assert.Contains("\tsbb ", Asm);
        }

        [Fact]
        public void AddressedVariablesLiveInMemory()
        {
            string Asm = Run.Asm("void Inc(ref int a)\n\ta = a + 1\n\nint AsEntry()\n\tint x = 1\n\tInc(ref x)\n\treturn x\n");
            // x is given a stack slot at [esp] because its address is taken; that address, esp, is
            // passed in eax.
            Assert.Matches(@"\tmov dword\[esp\], 1\n\tmov (\w+), esp\n\tmov eax, \1\n\tcall _Inc\n", Asm);
            // Inside _Inc the value is read through eax, incremented in edx and written back to
            // the same address.
            Assert.Contains("_Inc:\n\tmov edx, dword[eax]\n\tinc edx\n\tmov dword[eax], edx\n", Asm);
        }

        [Fact]
        public void FloatToIntegerTruncates()
        {
            string Asm = Run.Asm("int AsEntry()\n\tdouble d = -7.9\n\treturn (int)d\n");
            // fisttp always truncates toward zero whatever the rounding mode, so -7.9 becomes -7.
            Assert.Contains("\tfisttp dword[esp]\n\tmov eax, dword[esp]\n", Asm);
            // a byte goes through a word, as no x87 store writes a byte
            Asm = Run.Asm("int AsEntry()\n\tdouble d = 5.5\n\tbyte b = (byte)d\n\treturn b\n");
            // x87 integer stores have no byte form, so the byte is truncated into a 16-bit slot.
            Assert.Contains("\tfisttp word[esp]\n", Asm);
        }

        /// <summary>
        /// 4000000000 does not fit a signed 32-bit int, so the value is zero-extended through edx
        /// into a 64-bit slot and loaded with fild qword, which reads a signed 64-bit integer and
        /// keeps it positive. A byte is zero-extended with movzx and loaded as a word, because fild
        /// has no byte form.
        /// </summary>
        [Theory]
        [InlineData("double AsEntry()\n\tuint u = 4000000000\n\treturn (double)u\n", @"\tmov edx, 0\n\tmov dword\[esp\], eax\n\tmov dword\[esp \+ 4\], edx\n\tfild qword\[esp\]\n")]
        [InlineData("double AsEntry()\n\tbyte b = 5\n\tdouble d = b\n\treturn d\n", @"\tmovzx (\w+), \w+\n\tmov word\[esp\], \1\n\tfild word\[esp\]\n")]
        public void IntegersLoadAsSignedWordsOrWider(string Source, string Code)
        {
            Assert.Matches(Code, Run.Asm(Source));
        }

        /// <summary>
        /// x86 shifts by a variable count only through cl. In the first case the count sits in a
        /// register without a byte form, so it is swapped into eax, copied from al to cl, and
        /// swapped back. The second expects a count held in eax, ebx, ecx or edx to be copied
        /// straight from its low byte, with the add using the full register of the same letter. The
        /// third expects a 32-bit value sign-extended with cdq before the runtime shift is called.
        /// </summary>
        [Theory]
        [InlineData("int AsEntry()\n\tint a = -64, n = 3\n\treturn (a >> n) + (a << n)\n", @"\txchg eax, (\w+)\n\tmov cl, al\n\txchg eax, \1\n\tsar eax, cl\n(?s:.*)\tmov cl, al\n\txchg eax, \1\n\tshl \w+, cl\n")]
        [InlineData("int AsEntry()\n\tint n = 3, a = -64\n\treturn (a >> n) + n\n", @"\tmov cl, ([a-d])l\n\tsar eax, cl\n\tadd eax, e\1x\n")]
        [InlineData("long AsEntry()\n\tlong a = -64\n\tint n = 3\n\treturn a << n\n", @"\tmov eax, dword\[esp \+ 4\]\n\tcdq\n(?s:.*)\tcall _LongShiftLeft\n")]
        public void ShiftCountsAreReadFromCl(string Source, string Code)
        {
            Assert.Matches(Code, Run.Asm(Source));
        }

        [Fact]
        public void CompoundAssignmentThroughAPointer()
        {
            string Asm = Run.Asm("int AsEntry()\n\tint v = 5\n\tint* p = &v\n\t*p += 1\n\treturn v\n");
            // The backreferences require the load, the increment and the store to use the same
            // value register and the same address register.
            Assert.Matches(@"\tmov (\w+), dword\[(\w+)\]\n\tinc \1\n\tmov dword\[\2\], \1\n", Asm);
        }

        [Fact]
        public void FloatConditionReturnsThroughMemory()
        {
            string Asm = Run.Asm("double AsEntry()\n\tdouble a = 3, b = 9\n\tint i = 1\n\treturn if i > 0 then a else b\n");
            // A double is read from the FPU stack into eax and edx as its low and high dwords
            // through the stack slot.
            Assert.Matches(@"\tfstp qword\[esp\]\n\tmov eax, dword\[esp\]\n\tmov edx, dword\[esp \+ 4\]\n", Asm);
            // At the join label _1 the value is loaded back onto the FPU stack from the slot that
            // both branches filled.
            Assert.Contains("\tmov dword[esp + 4], edx\n\tfld qword[esp]\n_1:\n", Asm);
            // a one-operand float branch is stored once, straight into the slot
            Asm = Run.Asm("double AsEntry()\n\tdouble a = 3, b = 9\n\treturn if a < b then a else -b\n");
            // The negated b is stored once with fstp directly before the join label, with no extra
            // copy.
            Assert.Matches(@"\tfchs\n\tfstp qword\[esp \+ \d+\]\n_\d+:\n", Asm);
        }

        [Fact]
        public void LongHalfInRegisterHalfInMemoryCopiesThroughARegister()
        {
            // The loop and the many ints use up the registers, so the long m ends up half in a
            // register and half in memory.
            string Asm = Run.Asm("int AsEntry()\n\tint r = 0\n\tfor int i = 0 until 3\n\t\tr += i\n\tint a = r, b = r, c = r\n\tlong l = 5\n\tlong m = l\n\treturn r + a + b + c + (int)m\n");
            // x86 mov cannot take two memory operands, so the half in memory is copied through a
            // register after ebp is stored.
            Assert.Matches(@"\tmov dword\[esp \+ 4\], ebp\n\tmov (\w+), dword\[esp\]\n\tmov dword\[esp \+ 8\], \1\n", Asm);
        }

        /// <summary>
        /// Each esp-relative offset made after a push must add the bytes already pushed. In the
        /// first case the address of x is taken after a dword of the double is pushed. In the
        /// second the return slot's address is taken after the struct argument is pushed.
        /// </summary>
        [Theory]
        [InlineData("int H(int* p, double v)\n\treturn *p\nint AsEntry()\n\tint x = 10\n\treturn H(&x, 2.0)\n", "\tpush dword[_%Const0]\n\tlea esi, [esp + 8]\n\tmov eax, esi\n")]
        [InlineData("struct V\n\tint x, y\nV Twice(V v)\n\treturn v\nint AsEntry()\n\tV a = new V\n\tV c = Twice(a)\n\treturn c.x\n", "\tpush dword[esp + 4]\n\tlea eax, [esp + 16]\n\tcall _Twice\n")]
        public void RegisterArgumentsCountThePushedBytes(string Source, string Code)
        {
            Assert.Contains(Code, Run.Asm(Source));
        }

        [Fact]
        public void ByteParametersKeepEachOther()
        {
            string Asm = Run.Asm("byte BAdd(byte a, byte b)\n\treturn a + b\nint AsEntry()\n\treturn BAdd(20, 10)\n");
            // The regex expects a copied into a byte register with a low byte form and then back
            // into al, and b read from dl.
            Assert.Matches(@"_BAdd:\n\tmov ([abc]l), al\n\tmov al, \1\n\tadd al, dl\n", Asm);
            // a byte moved from a high byte register to the low one of the same register
            Asm = Run.Asm("int F(byte a, sbyte b)\n\treturn a + b\nint AsEntry()\n\treturn F(20, -3)\n");
            // a arrives in al and b in dl; dl is overwritten with a only after b has been copied
            // out to cl.
            Assert.Contains("_F:\n\tmov dh, al\n\tmov cl, dl\n\tmov dl, dh\n\tadd dl, cl\n", Asm);
        }

        [Fact]
        public void FloatCallArgumentIsStoredFromTheFpuStack()
        {
            string Asm = Run.Asm("float G(float x)\n\treturn x\nint F(int d, float e)\n\treturn d + (int)e\nint AsEntry()\n\tfloat f = 2\n\treturn F(1, G(f))\n");
            // G's float result is on the FPU stack, so it is stored with fstp into a slot and then
            // pushed as the argument.
            Assert.Contains("\tcall _G\n\tfstp dword[esp]\n\tpush dword[esp]\n", Asm);
        }

        [Fact]
        public void MemberOfAReturnedStructIsReadFromItsTemporary()
        {
            string Asm = Run.Asm("struct V\n\tint x, y\nV Mk()\n\tV v = new V\n\tv.x = 2\n\treturn v\nint AsEntry()\n\treturn Mk().x\n");
            // The caller passes the address of the temporary for the returned struct in eax; x is
            // at offset 0, so it is read from [esp] after the call.
            Assert.Contains("\tmov eax, esp\n\tcall _Mk\n\tmov eax, dword[esp]\n", Asm);
        }

        [Fact]
        public void BoolArgumentComputedAheadIsPushedWidened()
        {
            string Asm = Run.Asm("float G(float x)\n\treturn x\nint F(int d, bool e)\n\treturn if e then d else 0\nint AsEntry()\n\tfloat f = 2\n\treturn F(3, G(f) > 1)\n");
            // seta matches the unsigned-style flags of an x87 compare, and the byte result is
            // widened with movzx so that a full dword is pushed.
            Assert.Matches(@"\tseta byte\[esp\]\n\tmovzx (\w+), byte\[esp\]\n\tpush \1\n", Asm);
        }

        [Fact]
        public void RegisterArgumentsAndSelfOutliveADivisionInALaterArgument()
        {
            // x % y leaves the remainder in edx, the register that also passes the second
            // argument.
            string Asm = Run.Asm("int F(int a, int b)\n\treturn a * 100 + b\nint AsEntry()\n\tint x = 7\n\tint y = 3\n\treturn F(y, x % y)\n");
            // the remainder is computed before the registers of the arguments are set
            Assert.Matches(@"\tidiv [^\n]+\n\tmov (\w+), edx\n\tmov eax, [^\n]+\n\tmov edx, \1\n\tcall _F\n", Asm);
            Asm = Run.Asm("struct S\n\tint v\n\tvoid Set(int x)\n\t\tv = x\nint AsEntry()\n\tS s = new S\n\tint x = 17\n\tint y = 5\n\ts.Set(x / y)\n\treturn s.v\n");
            // For a method call, the address of s, which is esp, goes in eax and the quotient in
            // edx; the quotient is saved from eax before this is set.
            Assert.Matches(@"\tidiv [^\n]+\n\tmov (\w+), eax\n\tmov eax, esp\n\tmov edx, \1\n", Asm);
        }

        [Fact]
        public void OperandsInTheAccumulatorOutliveTheOtherOperand()
        {
            string Asm = Run.Asm("int G()\n\treturn 7\nint AsEntry()\n\treturn 100 / G()\n");
            // G's result in eax is moved to esi before eax is loaded with the dividend 100.
            Assert.Contains("\tcall _G\n\tmov esi, eax\n\tmov eax, 100\n\tcdq\n\tidiv esi\n", Asm);
            Asm = Run.Asm("int AsEntry()\n\tint a = 9, b = 5, c = 100, d = 30\n\tif (a % b) < (c % d) then return 1\n\treturn 0\n");
            // Both idivs write edx, so the first remainder is saved in a register before the
            // second division and compared with the second remainder afterwards.
            Assert.Matches(@"\tmov (\w+), edx\n\tmov eax, [^\n]+\n\tcdq\n\tidiv [^\n]+\n\tcmp \1, edx\n", Asm);
        }

        [Fact]
        public void NestedCallArgumentsKeepOffTheRegistersInUse()
        {
            // the register of 100 is not written while the arguments of the inner call are computed
            string Asm = Run.Asm("int F(int a, int b)\n\treturn a\nint AsEntry()\n\tint x = 1, y = 2, z = 3\n\treturn 100 + F(5, F(z + x, x + y))\n");
            // The repeated group (?:(?!\t\w+ \1,).*\n)* allows only lines that do not begin with
            // an instruction whose first operand is the captured register, so that register keeps
            // its value until the add.
            Assert.Matches(@"\tmov (\w+), 100\n(?:(?!\t\w+ \1,).*\n)*\tadd eax, \1\n", Asm);
            // nor is a call's result taken as the temporary register of the compare after it
            Asm = Run.Asm("int F0(int p0, int p1, int p2)\n\treturn (p2 - p1)\nint AsEntry()\n\tint m0 = 1\n\tint m3 = 1\n" +
                "\treturn F0(1, (F0(1, 1, (m3 * 1)) + (if 1 <> m3 then 1 else m0)), m3)\n");
            // The captured register holds the inner call's result and must not be written before
            // it is added.
            Assert.Matches(@"\tcall _F0\n\tmov (\w+), eax\n(?:(?!\t\w+ \1,).*\n)*\tadd \1, ", Asm);
            // nor is the place of a value computed ahead inside a linked argument taken by the dividend
            Asm = Run.Asm("int F(int a, int b)\n\treturn a + b\nint G(int a)\n\treturn a\nint AsEntry()\n\tint x = 1, y = 20\n" +
                "\treturn (x + y) * 10 / G(F(1, F(x, 5)))\n");
            // The value saved from esi must stay untouched until it is loaded into eax as the
            // dividend.
            Assert.Matches(@"\tmov (\S+), esi\n(?:(?!\t\w+ \1,).*\n)*\tmov eax, \1\n\tcdq\n\tidiv ", Asm);
            // nor the temporary register of a linked argument by the other operand of its call
            Asm = Run.Asm("int F0(int p0, int p1)\n\treturn (int)(byte)p1\nint AsEntry()\n\tbyte m0 = 191\n\tint m1 = 2\n\tbyte m2 = 70\n" +
                "\tint m3 = m1\n\treturn m1 | F0(m3, (m1 % 5) + (m0 | m2))\n");
            // The value loaded from [esp + 12] must survive until it is or-ed into eax.
            Assert.Matches(@"\tmov (\w+), dword\[esp \+ 12\]\n(?:(?!\t\w+ \1,).*\n)*\tor eax, \1\n", Asm);
        }

        [Fact]
        public void CallResultInMemoryAsALinkedArgument()
        {
            string Asm = Run.Asm("int G(int a)\n\treturn a\nint F(int a, int b)\n\treturn a\nint AsEntry()\n\tint x = 1\n\treturn F(G(1), F(x + x, G(x) | x))\n");
            // G's result is stored in a stack slot, and x is then loaded into a register to be
            // or-ed into that slot.
            Assert.Matches(@"\tcall _G\n\tmov dword\[esp\], eax\n\tmov (\w+), dword\[esp \+ 8\]\n\tor dword\[esp\], \1\n", Asm);
        }

        [Fact]
        public void ConditionalMoveOfZeroKeepsTheFlags()
        {
            string Asm = Run.Asm("int F(int a)\n\treturn if a > 3 then 7 else 0\nint AsEntry()\n\treturn F(5)\n");
            // mov eax, 0 is used instead of xor eax, eax because xor would change the flags set by
            // cmp before cmovg reads them.
            Assert.Contains("\tcmp edx, 3\n\tmov eax, 0\n\tcmovg eax, ", Asm);
        }

        [Fact]
        public void BytesGoThroughRegistersWithAByteForm()
        {
            // a byte from memory to memory goes through a low byte register exchanged with esi
            string Asm = Run.Asm("int F(int v)\n\treturn v\nint AsEntry()\n\tbyte x = 20\n\tbyte y = 2\n\treturn F(x + y) + F(x * y)\n");
            // In 32-bit mode only eax, ebx, ecx and edx have byte forms, so esi's value is set
            // aside by swapping while al carries the byte.
            Assert.Contains("\txchg eax, esi\n\tmov al, byte[esp + 5]\n\tmov byte[esp + 4], al\n\txchg eax, esi\n", Asm);
            // a product of bytes is made in al, also when eax is the variable it is assigned to
            Assert.Contains("\tmov al, bl\n\timul bh\n", Run.Asm("int AsEntry()\n\tbyte x = 5\n\tbyte y = 4\n\treturn x * y\n"));
            // and before the registers of the arguments are set
            Asm = Run.Asm("int F(byte a, byte b, byte c)\n\treturn a + b + c\nint AsEntry()\n\tint k = 4\n\tbyte q = 3\n\treturn F((byte)(k + 100), q, q * q)\n");
            // The byte product is saved out of al before al, dl and cl are loaded with the three
            // arguments, and the saved value is then moved into cl.
            Assert.Matches(@"\timul [^\n]+\n\tmov (\S+), al\n(?:.*\n)*\tmov al, [^\n]+\n\tmov dl, [^\n]+\n\tmov cl, \1\n\tcall _F\n", Asm);
            // esi is narrowed into a high byte through a low one
            Asm = Run.Asm("int AsEntry()\n\tint s = 0\n\tint i = 1\n\tbyte b = (byte)i\n\tswitch b\n\tcase 1: s += 1\n\treturn s\n");
            // The exchange with eax gives esi's low byte through al, because esi has no byte form.
            Assert.Contains("\txchg eax, esi\n\tmov dh, al\n\txchg eax, esi\n", Asm);
            // and into a low byte beside a value in the high one
            Asm = Run.Asm("int AsEntry()\n\tbyte m0 = 69\n\tint m1 = m0 * 5\n\treturn ((if (byte)m1 < m0 then (int)m0 else m1) & m0) * m1\n");
            // The byte reaches cl through al, leaving ch, which the compare then reads, unchanged.
            Assert.Contains("\txchg eax, esi\n\tmov cl, al\n\txchg eax, esi\n\tcmp cl, ch\n", Asm);
        }

        [Fact]
        public void LongSplitOverRegisterAndMemoryIsCopiedThroughARegister()
        {
            string Asm = Run.Asm("long AsEntry()\n\tlong a = 5\n\treturn a + (a ^ 1) + (a ^ 2) + (a ^ 3)\n");
            // No mov may have two memory operands, a form x86 cannot encode.
            Assert.DoesNotMatch(@"\tmov dword\[.*\], dword", Asm);
        }

        [Fact]
        public void ConstantRightShiftRoundsDown()
        {
            // (-17) >> 1 is an arithmetic shift that rounds down to -9, and -9 * 10 gives the
            // folded constant -90.
            Assert.Contains("\tmov eax, -90\n", Run.Asm("int AsEntry()\n\tint x = -17\n\treturn ((-17) >> 1) * 10 - (x >> 1)\n"));
        }

        /// <summary>
        /// In the method, this arrives in eax and the pointer o in edx, so *o is read through edx
        /// straight into eax.
        /// </summary>
        [Fact]
        public void MethodTakesThisBeforeAPointerParameter()
        {
            // the caller puts this in eax and the pointer in edx
            Assert.Contains("_P_Get:\n\tmov eax, dword[edx]\n", Run.Asm("struct P\n\tint a\n\tint Get(int* o)\n\t\treturn *o\n" +
                "int AsEntry()\n\tP x = new P\n\tint y = 15\n\treturn x.Get(&y)\n"));
        }

        [Fact]
        public void ResultRegisterIsKeptFromTheScopesBelow()
        {
            // the first absolute value, made in eax, the result, is not overwritten by the pointer reloaded for the second
            string Asm = Run.Asm("int F(int* p)\n\treturn abs(*p) + abs(*p - 10)\nint AsEntry()\n\tint a = -3\n\treturn F(&a)\n");
            // A reload of the pointer into eax from its slot would overwrite the first absolute
            // value.
            Assert.DoesNotContain("\tmov eax, dword[esp]\n", Asm);
        }

        [Fact]
        public void ProductInATemporaryAccumulatorKeepsTheDataRegister()
        {
            string Asm = Run.Asm("uint g = 1048576\nint F(int a, int b, int c)\n\tif 2 > (if c <= (if 5 > b * g then 2 else 100) then 3 else 4) then return c / 100\n" +
                "\treturn 2\nint AsEntry()\n\treturn F(1, 1048576, 1)\n");
            // Two-operand imul writes only its destination, unlike the one-operand form, which
            // also writes edx.
            Assert.Contains("\timul eax, dword[esp + 4]\n", Asm);
        }

        [Fact]
        public void AddressOfAnElementAtAVariableIndexIsTakenWithLea()
        {
            string Asm = Run.Asm("int F(int* p, int i)\n\tint* q = &p[i]\n\treturn *q\nint AsEntry()\n\tint a = 7\n\treturn F(&a, 0)\n");
            // The element's address is formed with a scale of 4, the size of an int.
            Assert.Contains("\tlea ebx, [eax + ecx * 4]\n", Asm);
        }

        [Fact]
        public void AddressKeptInMemoryIsMadeInARegister()
        {
            string Asm = Run.Asm("int F(int* a, int* b)\n\treturn *a - *b\nint AsEntry()\n\tint x = 5\n\tint y = 2\n\treturn F(&x, &y) + F(&y, &x)\n");
            // lea can only write a register, so the address is made in one and then stored to the
            // argument slot.
            Assert.Matches(@"\tlea (\w+), \[esp \+ 16\]\n\tmov dword\[esp \+ 8\], \1\n", Asm);
        }

        [Fact]
        public void IndexKeptInMemoryIsReadIntoARegister()
        {
            string Asm = Run.Asm("int F(int a)\n\treturn a\nint G(int* q, int i)\n\treturn q[i] + F(q[i])\nint AsEntry()\n\tint x = 5\n\treturn G(&x, 0)\n");
            // the pointer is in memory too: the register gets the whole address
            Assert.Contains("\tmov edi, dword[esp + 4]\n\timul edi, edi, 4\n\tadd edi, dword[esp + 8]\n\tmov esi, dword[edi]\n", Asm);
            // The pattern rejects a memory operand nested inside another, which x86 cannot encode.
            Assert.DoesNotMatch(@"\[[^\]\n]*\[", Asm);
        }

        [Fact]
        public void AddressedRegisterParameterIsMovedToMemory()
        {
            string Asm = Run.Asm("int F(int a)\n\tint* p = &a\n\t*p = 7\n\treturn a\nint AsEntry()\n\treturn F(1)\n");
            // a arrives in eax; because its address is taken, four bytes are reserved, a is stored
            // there, and esp serves as its address.
            Assert.Contains("_F:\n\tsub esp, 4\n\tmov dword[esp], eax\n\tmov eax, esp\n", Asm);
        }

        [Fact]
        public void AssignmentUnderAConditionFromAPointerInMemory()
        {
            // the element has no place of its own to move conditionally, so the assignment is jumped over
            string Asm = Run.Asm("int AsEntry()\n\tint a = 5\n\tint b = 1, c = 2, d = 3, e = 4, f = 6\n\tint* q = &a\n\tfor int i = 0 to 0\n" +
                "\t\tif b <= 9\n\t\t\tb = q[i]\n\treturn a + b + c + d + e + f\n");
            // jg skips the assignment when b is above 9; the element is loaded through the pointer
            // taken from [esp + 8].
            Assert.Contains("\tcmp ebx, 9\n\tjg _8\n\tmov edx, ecx\n\tmov eax, dword[esp + 8]\n\tmov ebx, dword[eax + edx * 4]\n_8:\n", Asm);
        }

        [Fact]
        public void EveryExpressionAsksForItsTemporariesInOnePass()
        {
            // forty moves between globals, each needing a temporary register, more than the passes allowed
            string Asm = Run.Asm("int a = 1\nint b = 2\nint AsEntry()\n" + string.Concat(System.Linq.Enumerable.Repeat("\ta = b\n", 40)) + "\treturn a\n");
            // Each statement moves global b to global a through eax, since mov cannot copy memory
            // to memory.
            Assert.Contains("\tmov eax, dword[_b]\n\tmov dword[_a], eax\n", Asm);
        }

        [Fact]
        public void ConditionalMoveIsTriedOnlyForAnAssignmentWithPlaces()
        {
            // a call beside an assignment in the branches of an if
            string Asm = Run.Asm("struct S\n\tuint m = 9\n\tint M()\n\t\treturn 0\nint AsEntry()\n\tS s = new S\n\tif 5 > 0\n\t\ts.m = (uint)0\n" +
                "\telse\n\t\ts.M()\n\treturn (int)s.m\n");
            // The call to M goes through its function table: this is in eax, the table pointer is
            // read from [esp] into esi, and the call is indirect through it.
            Assert.Contains("\tmov eax, esp\n\tmov esi, dword[esp]\n\tcall dword[esi]\n", Asm);
            // a member of this, whose pointer is in memory, in a conditional value
            Asm = Run.Asm("struct S\n\tlong m = 6\n\tint M(int k)\n\t\tm = (0 * k) & (k + 2)\n\t\treturn (int)(if 0 == 0 then 4 else m)\n" +
                "int AsEntry()\n\tS s = new S\n\treturn s.M(3)\n");
            // This case only checks that S.M is emitted.
            Assert.Contains("_S_M:\n", Asm);
        }

        [Fact]
        public void ArgumentWidenedWithCdqIsComputedBeforeTheRegistersAreSet()
        {
            string Asm = Run.Asm("struct S\n\tshort m\n\tint G(int a, int b)\n\t\treturn b\nint AsEntry()\n\tS s = new S\n\tint v = 0\n" +
                "\treturn s.G(0, (int)((long)v))\n");
            // cdq writes edx, so it comes before edx is cleared for the first argument and ecx is
            // set for the second.
            Assert.Matches(@"\tcdq\n(?:.*\n)*\tmov eax, esp\n\txor edx, edx\n\tmov ecx, ", Asm);
        }

        [Fact]
        public void ByteProductAssignedToItsOperandIsStoredFromAl()
        {
            // v lives in cl; imul cl multiplies al by cl, and the low byte of the product is
            // stored back from al.
            Assert.Contains("\timul cl\n\tmov cl, al\n", Run.Asm("int AsEntry()\n\tbyte v = 10\n\tv *= v\n\treturn v\n"));
        }

        [Fact]
        public void ConditionalMoveBesideANoOpTakesNoConstantAndNeedsAnElse()
        {
            string Asm = Run.Asm("int F(int a, int b)\n\tb = (if b == 0 then b else 4)\n\treturn b\nint AsEntry()\n\treturn F(0, 5)\n");
            // cmov cannot take an immediate, and one branch leaves b unchanged, so the expected
            // code jumps over mov edx, 4 instead.
            Assert.Contains("\tcmp edx, 0\n\tjne _4\n\tjmp _5\n_4:\n\tmov edx, 4\n", Asm);
            // This case only needs the compile to finish without an exception.
            Run.Asm("int AsEntry()\n\tint v = 0\n\tif 0 == 0 then v = v\n\treturn v\n");
        }

        [Fact]
        public void LinkedArgumentsOfBothSizesGetBothTemporaries()
        {
            // a long widened ahead asks for an SSE register, and a call's result beside it for a general one
            string Asm = Run.Asm("int F(long a, long b, uint c)\n\treturn 0\nint AsEntry()\n\tint n = 6\n\tint w = 1\n" +
                "\tif F(w, n, (uint)F(w, 0, (uint)0)) <= 0 then return 4\n\treturn 5\n");
            // No mov may copy memory to memory.
            Assert.DoesNotMatch(@"\tmov dword\[[^\n]*\], dword\[", Asm);
        }

        [Fact]
        public void VariableIsNotWrittenEarlyBeforeCodeThatMayReadIt()
        {
            // a global before a call
            string Asm = Run.Asm("int G = 112\nint F(int a)\n\treturn G\nint AsEntry()\n\tG = 9 - F(0)\n\treturn G\n");
            // F reads G, so the new value is built in esi and stored to G only after the call.
            Assert.Contains("\tcall _F\n\tsub esi, eax\n\tmov dword[_G], esi\n", Asm);
            // a variable before a read through a pointer to it
            Asm = Run.Asm("int AsEntry()\n\tint a = 1\n\tint* p = &a\n\ta = 5 + *p\n\treturn a\n");
            // p points at a, so the sum is stored to a's slot only after *p has been read through
            // edx.
            Assert.Contains("\tmov eax, 5\n\tadd eax, dword[edx]\n\tmov dword[esp], eax\n", Asm);
        }

        [Fact]
        public void LinkedValueSplitOverRegisterAndMemoryIsCopiedThroughARegister()
        {
            string Asm = Run.Asm("short G = 8\nint F(int a0, int a1, int a2, long a3)\n\tlong* p = &a3\n\ta2 *= 0\n\ta2 &= (int)(abs(abs(p[0] + G)))\n" +
                "\treturn 0\nint AsEntry()\n\treturn G\n");
            // No mov may copy memory to memory.
            Assert.DoesNotMatch(@"\tmov dword\[[^\n]*\], dword\[", Asm);
        }

        [Fact]
        public void AddressArgumentsAfterAPushCountThePush()
        {
            string Asm = Run.Asm("void Set4(int* a, int* b, int* c, int* d)\n\t*d = 4\nint AsEntry()\n\tint a = 0, b = 0, c = 0, d = 0\n" +
                "\tSet4(&a, &b, &c, &d)\n\treturn a + d\n");
            // The push moved esp by 4 bytes, so the offset of the address taken after it grows by
            // 4.
            Assert.Contains("\tpush eax\n\tlea edi, [esp + 12]\n", Asm);
            // The argument is passed through a slot and reloaded into ecx just before the call.
            Assert.Contains("\tmov dword[esp + 4], esi\n\tmov ecx, dword[esp + 4]\n\tcall _Set4\n", Asm);
            // self of a method, and its function table
            Asm = Run.Asm("struct S\n\tint x\n\tint Get(int* b, int* c, int* d)\n\t\treturn x + *d\nint AsEntry()\n\tS s = new S\n" +
                "\tint b = 2, c = 3, d = 4\n\treturn s.Get(&b, &c, &d)\n");
            // After the push, the address of s for this is taken 4 bytes further from esp.
            Assert.Contains("\tpush eax\n\tlea eax, [esp + 8]\n", Asm);
            // The function table pointer is read from s's slot into esi for the indirect call.
            Assert.Contains("\tmov esi, dword[esp + 8]\n\tcall dword[esi]\n", Asm);
        }

        [Fact]
        public void FloatComparedInAnArgumentIsComputedBeforeTheRegisterArguments()
        {
            // fnstsw writes ax, where the pointer argument is passed
            string Asm = Run.Asm("int F(int a, int* p)\n\treturn *p + a\nint AsEntry()\n\tint x = 40\n\tdouble d = 0.0\n" +
                "\treturn F((if d < 1.0 then 1 else 2), &x)\n");
            // cmovb selects 1 when d is below 1.0, loading the 1 from a memory constant because
            // cmov takes no immediate; ebp holds the result before eax is set to the pointer.
            Assert.Contains("\tfnstsw ax\n\tsahf\n\tmov ebp, 2\n\tcmovb ebp, dword[_%Const2]\n\tmov edi, esp\n\tmov eax, edi\n", Asm);
        }

        [Fact]
        public void ValueReadThroughAPointerIsReadBeforeTheTargetAddressIsMade()
        {
            // with esi, edi and ebp taken, both pointers lie in memory and need the index register
            string Asm = Run.Asm("struct P\n\tint a, b, c\nint AsEntry()\n\tint k = 5, m = 6, n = 7\n\tP x = new P\n\tint v = 1\n" +
                "\tP* p = &x\n\tint* q = &v\n\tint i = 0\n\tp[i].b = *q\n\treturn x.b + k + m + n\n");
            // *q is read into ebx before eax is reloaded with p's address, which the store then
            // uses with the index in edx.
            Assert.Contains("\tmov ebx, dword[eax]\n\tmov eax, dword[esp + 20]\n\tmov dword[eax + edx + 4], ebx\n", Asm);
        }

        [Fact]
        public void NodeWithLinkedValuesAsksForItsOwnTemporaryToo()
        {
            // the linked long asks for an SSE register, the subtraction from memory for a general one
            string Asm = Run.Asm("#define Dif(x, y) x - y\nint F(int a)\n\treturn 0\nint AsEntry()\n\tlong g = 5\n\tint x = 0\n\tint* w = &x\n" +
                "\tlong v = Dif((if w[F(1)] == 0 then (long)1 else (long)2), -g)\n\treturn (int)v\n");
            // The long is subtracted in memory with sub and sbb; the high half is loaded into esi
            // first, since sbb cannot take two memory operands.
            Assert.Contains("\tsub dword[esp + 28], ebp\n\tmov esi, dword[esp]\n\tsbb dword[esp + 32], esi\n", Asm);
        }

        /// <summary>
        /// This test asserts nothing about the text; it passes if Run.Asm returns without throwing.
        /// </summary>
        [Fact]
        public void LongExpressionAsksForAllItsTemporariesInAFewPasses()
        {
            // each scope of the call asked for one temporary a pass, more than the 32 passes allowed
            Run.Asm("type Num = long\ntype Real = double\n#define Sq(x) x * x\n#define Dif(x, y) x - y\n#define Lin(a, b, c) a * b + c\n" +
                "struct P\n\tint a = 8\n\tint b = 4\n\tint c = 7\nstruct Arr\n\tP e0, e1, e2\nNum g0 = (-438187516814) * 6163125011\n" +
                "int g1 = 15 + 28357\nNum g2 = (long)21 - 7620758063\n" +
                "int F5(double a0, int a1, double a2, int a3, long a4, double a5, int* a6)\n\treturn 1\nint AsEntry()\n\tint v18 = 1\n" +
                "\tint v19 = 81949\n\tNum v21 = 8905082627\n\tReal v22 = 4.75\n\tArr arr24 = new Arr\n\tP* p25 = &arr24.e0\n" +
                "\tint* q26 = &v19\n" +
                "\tv18 = F5(Dif((if 1 >= *q26 then 81409.25 else 1.0), (if (long)33 <> 4677302872 then -7.0 else v22)), Lin((if " +
                "1 == *q26 then 1 else Lin(-1, 1 & p25[2].c, 1 - p25[1].b + Sq(v18))), (26 ^ (int)(v21)) ^ *q26, (int)(v21 - " +
                "(long)17) * (if p25[0].c < 1 then v19 % 24068 else 1)), (double)(1 & p25[g1 & 1].a), 1, Dif(((long)1 ^ g0) ^ " +
                "(g2 - (long)1), (long)1 + v21 - Dif(((long)31 + v21) | (g2 + (long)1), (long)1 & (g0 - (long)1))), 1.0, q26)\n" +
                "\tint h = 7\n\treturn h\n");
        }

        [Fact]
        public void LinkedValueSplitOverRegisterAndMemoryAsksForAGeneralTemporary()
        {
            // not an SSE one, which a value in several places cannot be moved through
            string Asm = Run.Asm("#define Dif(x, y) x - y\nstruct P\n\tint a = 1\n\tint b = -2\nlong g0 = 18\n" +
                "long F2(byte a0, long a1, long a2, long a3)\n\treturn 1\nint F4(int a0, int a1, long a2, P* a3, int a4)\n" +
                "\tlong v17 = -739309804171\n\tv17 += F2(1, (if 1 >= 1 then v17 ^ a2 else (long)(a3[1].b) + g0), v17 - 1 - " +
                "(if 1 >= (-(a3[g0 & 1].a)) then Dif(1, 1) else Dif(1, 1) - F2(1, 1, 1, 1)), 1)\n\treturn 4\nint AsEntry()\n\treturn 7\n");
            // No mov may copy memory to memory, which shows that the split value went through a
            // general register.
            Assert.DoesNotMatch(@"\tmov dword\[[^\n]*\], dword\[", Asm);
        }
    }
}
