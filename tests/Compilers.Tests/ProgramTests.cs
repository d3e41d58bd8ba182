/*
 * Compiles whole programs to check the preprocessor, declarations of types, externs and functions,
 * struct layouts and their initial-value tables, calling conventions, and 64-bit output. Most
 * cases use Run.Asm or Run.Errors on a source string. The x64 cases go through X64, which runs a
 * pipe session with the architecture set to x64 and reads back the .s file it writes. Assertions
 * match exact labels, offsets and registers, so the expected layouts also record where members,
 * gaps and function table pointers are placed.
 */
using System.IO;
using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// The preprocessor and the declarations of a whole program.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void MacrosAndConditionsChooseTheLines()
        {
            // DEBUG is defined, so Mode takes the first branch and is 1. The #if holds too, and
            // Sq(3) expands to 3 * 3, folded to 9.
            string Asm = Run.Asm("#define Sq(x) x * x\n#define DEBUG\n#ifdef DEBUG\nint Mode = 1\n#else\nint Mode = 2\n#endif\n" +
                "#if defined(DEBUG) and !defined(NONE)\nint On = Sq(3)\n#endif\nint AsEntry()\n\treturn Mode + On\n");
            Assert.Contains("_Mode:\n\tdd 1\n", Asm);
            Assert.Contains("_On:\n\tdd 9\n", Asm);
        }

        [Fact]
        public void MacroHandsItsParameterToAnotherMacro()
        {
            // B(2) expands to A(2) and then to 2, folded into the return.
            Assert.Contains("_AsEntry:\n\tmov eax, 2\n", Run.Asm("#define A(x) x\n#define B(y) A(y)\nint AsEntry()\n\treturn B(2)\n"));
        }

        [Fact]
        public void MacroHandsAnExpressionOfItsParameterToAnotherMacro()
        {
            // B(4) gives A(4 + 1), and the argument stays grouped: (4 + 1) * 2 = 10, where plain
            // text substitution would give 4 + 1 * 2 = 6.
            Assert.Contains("_AsEntry:\n\tmov eax, 10\n", Run.Asm("#define A(x) x * 2\n#define B(y) A(y + 1)\nint AsEntry()\n\treturn B(4)\n"));
        }

        [Theory]
        // an index, computed before the element is read
        [InlineData("#define At(q, k) q[k]\n", "int i = 0\n\treturn At(p, i + 1)", "\tinc edx\n\tmov eax, edx\n\tmov eax, dword[ecx + eax * 4]\n")]
        // a pointer sum, scaled once
        [InlineData("#define Inc(q) q[0] + 1\n", "int i = 1\n\treturn Inc(p + i)", "\tmov ebx, edi\n\timul ebx, 4\n\tmov ecx, ebx\n\tadd edx, ecx\n")]
        // a double used twice, loaded before it is multiplied
        [InlineData("#define Sq(x) x * x\n", "double d = 2\n\treturn (int)(Sq(d + 0.5) * 4.0)", "\tfstp qword[esp + 4]\n\tfld qword[esp + 4]\n\tfmul qword[esp + 4]\n")]
        // a body that is only its parameter
        [InlineData("#define Wrap(k) k\n", "int i = 5\n\treturn Wrap(i + 7)", "\tmov ecx, 5\n\tmov eax, ecx\n\tadd eax, 7\n")]
        public void MacroArgumentThatIsAnExpressionIsComputedOnce(string Define, string Lines, string Code)
        {
            // A2 has two ints and p points at the first, so p[1] and p + 1 stay inside a. Each
            // case's instructions show the argument evaluated once, before the macro body uses it.
            string Asm = Run.Asm(Define + "struct A2\n\tint a0, a1\nint AsEntry()\n\tA2 a = new A2\n\tint* p = &a.a0\n\t" + Lines + "\n");
            Assert.Contains(Code, Asm);
        }

        [Theory]
        [InlineData("#define GetX(p) p.x\n", "Error 1051(0,16,1)")]
        [InlineData("#error stop here\n", "Error 1054(0,7,9): : stop here.")]
        [InlineData("#if defined(X)\n", "Error 1007(0,0,14)")]
        [InlineData("#endif\n", "Error 1003")]
        [InlineData("#undef X\n", "Error 1000")]
        [InlineData("#define A 1\n#define A 2\n", "Error 1004")]
        [InlineData("#define F(a,) a\n", "Error 1005")]
        public void DirectivesReportTheirErrors(string Lines, string Message)
        {
            // A valid AsEntry follows each directive, so the only error reported is the
            // directive's own.
            Assert.Contains(Message, Run.Errors(Lines + "int AsEntry()\n\treturn 1\n"));
        }

        [Fact]
        public void WarningsAndInformationDoNotStopTheCompile()
        {
            string Asm;
            // Run.Compile returns the messages and passes the assembly out through Asm, which
            // stays non-null when only a warning and an info are reported.
            string Output = Run.Compile("#warning careful\n#info note\nint AsEntry()\n\treturn 1\n", out Asm);
            Assert.NotNull(Asm);
            Assert.Contains("Warning 2007(0,9,7): : careful.", Output);
            Assert.Contains("Info 3000(1,6,4): : note.", Output);
        }

        [Fact]
        public void TypesAndExternsAreDeclared()
        {
            string Asm = Run.Asm("enum Color\n\tRed, Green = 5, Blue\n\nstruct Point\n\tint x, y\n\tint Sum()\n\t\treturn x + y\n\n" +
                "extern\n\tint Ext(int a)\n\tint Unused()\n\nint AsEntry()\n\tPoint p = new Point\n\tp.y = Ext(2)\n" +
                "\treturn p.Sum() + (int)Color.Blue\n");
            // Only the extern that is called is declared to the assembler; Unused is left out
            // entirely.
            Assert.Contains("\textrn _Ext\n", Asm);
            Assert.DoesNotContain("_Unused", Asm);
            // Sum reads y at offset 8 from the struct addressed by edx.
            Assert.Contains("\tadd eax, dword[edx + 8]\n", Asm);
            Assert.Contains("_Point_%InitVal:\n\tdd _", Asm);
        }

        [Fact]
        public void FunctionReturnsAnEnum()
        {
            // E.B is the second member; it is returned as the constant 1 in eax.
            Assert.Contains("_F:\n\tmov eax, 1\n", Run.Asm("enum E\n\tA, B\nE F()\n\treturn E.B\nint AsEntry()\n\treturn (int)F()\n"));
        }

        [Fact]
        public void NestedTypesConstructorsAndTupleResults()
        {
            string Asm = Run.Asm("int g = (1 + 2) * 3\n\nstruct Outer\n\tstruct Inner\n\t\tint q\n\tInner i\n\tint w\n\n" +
                "struct Base\n\tint v\n\tBase(int x)\n\t\tv = x\n\nstruct Derived : Base\n\tDerived(int y)\n\t\t: base(y + 1)\n\n" +
                "(int q, int r) DivMod(int a, int b)\n\tq = a / b\n\tr = a % b\n\n" +
                "int AsEntry()\n\tOuter o = new Outer\n\tOuter* p = &o\n\tp[0].w = 2\n\tvar t = DivMod(7, 2)\n" +
                "\tDerived d = new Derived(3)\n\treturn g + t.q + p[0].w + o.i.q\n");
            // (1 + 2) * 3 is folded to the 9 stored for g.
            Assert.Contains("_g:\n\tdd 9\n", Asm);
            // The derived constructor computes y + 1 with inc and passes it to the base
            // constructor in edx.
            Assert.Matches(@"_Derived_Derived:\n(?s:.*)\tinc (\w+)\n\tmov edx, \1\n\tcall _Base_Base\n", Asm);
            // w is at offset 4 of Outer; it is written through p and read back through the same
            // register, and the last add reads dword[esp].
            Assert.Matches(@"\tmov dword\[(\w+) \+ 4\], 2\n(?s:.*)\tadd eax, dword\[\1 \+ 4\]\n\tadd eax, dword\[esp\]\n", Asm);
            // The remainder that idiv leaves in edx is stored as r, at offset 4 of the tuple
            // result.
            Assert.Contains("\tidiv ecx\n\tmov dword[ebx + 4], edx\n", Asm);
        }

        /// <summary>
        /// Each source breaks one rule of a whole program: no AsEntry, an assignment outside any
        /// function, and a struct given to an int.
        /// </summary>
        [Theory]
        [InlineData("int Main()\n\treturn 1\n", "Error 1044: Nem található a kezdő függvény ('AsEntry').")]
        [InlineData("x = 5\nint AsEntry()\n\treturn 1\n", "Error 1019")]
        [InlineData("struct S\n\tint a\nint AsEntry()\n\tS s = new S\n\tint x = s\n\treturn x\n", "Error 1016")]
        public void ProgramErrorsAreReported(string Source, string Message)
        {
            Assert.Contains(Message, Run.Errors(Source));
        }

        [Fact]
        public void InitialValuesHoldInnerTablesAndFollowTheBase()
        {
            string Asm = Run.Asm("struct Inner\n\tint q = 5\n\tint Get()\n\t\treturn q\nstruct Outer\n\tInner i\n\tint w = 9\n" +
                "struct D : Outer\n\tint z = 7\nint AsEntry()\n\tD d = new D\n\treturn d.z + d.w + d.i.Get()\n");
            // Inner has a member function, so a table label whose first entry is _Inner_Get begins
            // the embedded Inner in D's initial values. Then come q = 5, Outer's w = 9 and D's own
            // z = 7, base members before derived ones.
            Assert.Matches(@"(_\S+):\n\tdd _Inner_Get\n(?s:.*)_D_%InitVal:\n\tdd \1\n\tdd 5\n\tdd 9\n\tdd 7\n\n", Asm);
        }

        [Fact]
        public void LargeStructsAreCopiedIn16ByteParts()
        {
            string Asm = Run.Asm("struct S\n\tint a, b, c, d, e = 5\nint AsEntry()\n\tS s = new S\n\treturn s.e\n");
            // S holds five ints, so its initial values are copied from _S_%InitVal to the local in
            // 16-byte xmm0 moves, the second at offset 16.
            Assert.Contains("\tmovdqu dqword[esp], xmm0\n\tmovdqu xmm0, dqword[_S_%InitVal + 16]\n\tmovdqu dqword[esp + 16], xmm0\n", Asm);
        }

        [Fact]
        public void TypedefOfAStructIsALocalInMemory()
        {
            string Asm = Run.Asm("struct S\n\tint a\ntype P = S\nint AsEntry()\n\tP p = new S\n\tp.a = 2\n\treturn p.a\n");
            // Through the alias P, the local still lives at esp, and a is written and read there
            // rather than kept in a register.
            Assert.Contains("\tmov dword[esp], 2\n\tmov eax, dword[esp]\n", Asm);
        }

        [Fact]
        public void MemberFunctionNamesABaseMemberAlone()
        {
            string Asm = Run.Asm("struct B\n\tint v\nstruct D : B\n\tint w\n\tint Both()\n\t\treturn v + w\n" +
                "int AsEntry()\n\tD d = new D\n\treturn d.Both()\n");
            // The object pointer arrives in eax and moves to edx; the base member v is at offset 0
            // and w at offset 8.
            Assert.Contains("_D_Both:\n\tmov edx, eax\n\tmov eax, dword[edx]\n\tadd eax, dword[edx + 8]\n", Asm);
        }

        [Fact]
        public void InitialValuesFillTheGapsBeforeMembers()
        {
            string Asm = Run.Asm("struct In\n\tint q = 5\nstruct Pair\n\tint a = 1\n\tshort b = 2\n\tlong c = 3\n\tbyte k\n\tIn i\n" +
                "long AsEntry()\n\tPair p = new Pair\n\treturn p.c + p.b + p.i.q\n");
            // The offsets are: a at 0 to 3, b at 4 to 5, and a 2-byte gap so that c starts at 8. c
            // fills 8 to 15 and k is at 16. A 3-byte gap follows, written as dw and db, and In's q
            // is at 20.
            Assert.Contains("_Pair_%InitVal:\n\tdd 1\n\tdw 2\n\tdw ?\n\tdq 3\n\tdb ?\n\tdw ?\n\tdb ?\n\tdd 5\n", Asm);
        }

        [Fact]
        public void GlobalStructTakesItsWholeLayout()
        {
            string Asm = Run.Asm("struct P\n\tbyte a\n\tint b\nP g\nint h = 5\nint AsEntry()\n\tg.b = 7\n\treturn g.b + h\n");
            // byte a, 3 bytes of gap and int b make 8 bytes, reserved as one dq for g.
            Assert.Contains("_g:\n\tdq ?\n\n_h:\n", Asm);
        }

        [Fact]
        public void FunctionTablePointerFollowsTheBaseVariables()
        {
            string Asm = Run.Asm("struct B\n\tint v\nstruct D : B\n\tint w\n\tint Both()\n\t\treturn v + w\n" +
                "int AsEntry()\n\tD d = new D\n\td.v = 3\n\td.w = 4\n\treturn d.Both()\n");
            // D's layout is B's v, then the function table pointer, then w, so v is at esp and w
            // at esp + 8.
            Assert.Contains("_D_%InitVal:\n\tdd ?\n\tdd _D_%FuncPtrs\n\tdd ?\n", Asm);
            // The call loads the table pointer from esp + 4 into a register and calls through its
            // first entry.
            Assert.Matches(@"\tmov dword\[esp\], 3\n\tmov dword\[esp \+ 8\], 4\n(?s:.*)\tmov (\w+), dword\[esp \+ 4\]\n\tcall dword\[\1\]\n", Asm);
        }

        [Fact]
        public void ExternVariableIsRefused()
        {
            // A variable declared inside extern is refused, with its name in the message.
            Assert.Contains("Error 1052(1,5,1): Nem lehet itt deklarálni a változót: x.", Run.Errors("extern\n\tint x\nint AsEntry()\n\treturn 1\n"));
        }

        [Fact]
        public void StdCallFunctionSavesTheRegistersCDeclSaves()
        {
            string Asm = Run.Asm("stdcall int F(int a, int b, int c, int d)\n\tint e = a * b\n\tint f = c * d\n\tint g = a + d\n" +
                "\tint h = b + c\n\treturn e + f * g - h\nint AsEntry()\n\treturn F(1, 2, 3, 4)\n");
            // The stdcall function saves ebx, esi, edi and ebp on entry.
            Assert.Contains("_F:\n\tpush ebx\n\tpush esi\n\tpush edi\n\tpush ebp\n", Asm);
            // ret 16 removes the four 4-byte arguments, so the callee clears them from the stack.
            Assert.Contains("\tpop ebx\n\tret 16\n", Asm);
        }

        [Fact]
        public void X64ProjectWritesRegistersOf64BitCode()
        {
            string Asm = X64("int Main()\n\tint a = 1, b = 2, c = 3, d = 4\n\treturn a * b + c * d\n");
            // With four ints in registers, d takes r8d, and rsi is saved and restored around the
            // body.
            Assert.Matches(@"_Main:\r\n\tpush rsi\r\n(?s:.*)\tmov r8d, 4\r\n(?s:.*)\timul \w+, r8d\r\n(?s:.*)\tpop rsi\r\n\tret\r\n", Asm);
        }

        [Fact]
        public void X64ProjectWritesStackAndWideningOf64BitCode()
        {
            string Asm = X64("long Many(int a, long b, short c, byte d, int e, long f, int g, int h)\n\tlong s = b + f\n" +
                "\tint i = a + c + d + e + g + h\n\treturn s + i\ndouble Avg(double a, double b)\n\treturn (a + b) / 2\n" +
                "float Half(float x)\n\treturn x / 2\nlong Wide(uint u)\n\treturn u\nuint UDiv(uint a, uint b)\n\treturn a / b\n" +
                "sbyte SbMod(sbyte a, sbyte b)\n\treturn a % b\nint Main()\n\tint v = 5\n\tint* p = &v\n\t*p += 1\n" +
                "\tint r = v + (int)Many(1, 2, 3, 4, SbMod(-7, 3), 6000000000, 7, 8)\n\tr += (int)Avg(3.0, 5.0) + (int)(Half(3.0) * 2)\n" +
                "\tlong w = Wide(4000000000) * 3000000000 - 3999999000\n\tlong x = UDiv(100, 7)\n\tlong* q = &x\n\tr += (int)(w + *q)\n" +
                "\tsbyte m = SbMod(-7, 3)\n\treturn r + m\n", "setsetting format console\n");
            // Parameters lie above the 8-byte return address; a float argument takes an 8-byte slot.
            // A call result is pushed whole; only mov into a register takes a constant over 32 bits.
            Assert.DoesNotMatch(@"\besp\b|push (dword|e)|mov[sz]x r\w+, (e\w+|r\d+d|dword\[.*|ah)\r|0xFFFFFFFF|\t(?!mov)\w+ .*\d{10}\r", Asm);
            // The byte parameter d lies at rsp + 32 and the first double at rsp + 8. Half's float
            // argument gets an 8-byte slot and is stored into it as a dword.
            Assert.Matches(@"byte\[rsp \+ 32\](?s:.*)\tfld qword\[rsp \+ 8\](?s:.*)\tsub rsp, 8\r\n\tfld dword\[_%Const\d\]\r\n\tfstp dword\[rsp\]\r\n\tcall _Half\r\n", Asm);
            // sbyte % leaves the remainder in ah, which is moved to al before it is sign-extended
            // into rax.
            Assert.Matches(@"\tidiv \w+\r\n\tmov al, ah\r\n\tmovsx rax, al\r\n", Asm);
        }

        /// <summary>
        /// Writes m.as into a fresh directory and compiles it as x64. Settings must be whole lines
        /// ending in a newline, because they go between the setsetting and compile commands.
        /// </summary>
        static string X64(string Source, string Settings = "")
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "m.as"), Source);
            Run.Pipe(Dir, "new\naddfile m.as\nsetsetting architecture x64\n" + Settings + "compile\nexit\n");
            return File.ReadAllText(Path.Combine(Dir, ".as", "tmp\\untitled1.release.x64.s"));
        }

        [Fact]
        public void X64ProjectGivesEachByteItsOwnRegister()
        {
            string Asm = X64("int Add(byte a, byte b)\n\treturn a * 10 + b\nint Pick(int i)\n\tint s = 0\n\tbyte b = (byte)i\n" +
                "\tswitch b\n\tcase 1: s += 1\n\treturn s\nint Main()\n\tbyte x = 1\n\tbyte y = 2\n\treturn Add(x, y) + Pick(1)\n");
            // x and y are set in different registers; the lookahead refuses a second mov into the
            // register captured first.
            Assert.Matches(@"\tmov (\S+), 1\r\n\tmov (?!\1)\S+, 2\r\n", Asm);
            // nor a high byte, which no instruction that names sil or dil can take
            Assert.DoesNotMatch(@"\b[a-d]h\b", Asm);
        }

        [Fact]
        public void X64ProjectMultipliesASpilledIntInA32BitRegister()
        {
            string Asm = X64("int F0(int p0, int p1, int p2, int p3, int p4, int p5)\n\treturn 1\nint Main()\n\tint m0 = 1\n\tint m1 = 1\n" +
                "\tint m2 = 1\n\tint m3 = 1\n\tint m4 = 1\n" +
                "\tint m5 = (if ((m1 * m0) + (m4 + 1)) <= (1 + (if 1 > m4 then m0 else m3)) then (F0(1, m2, m2, m3, m0, m2) * m4) else 1)\n" +
                "\treturn m5\n");
            // The spilled int is loaded into a 32-bit register and multiplied against its stack
            // slot.
            Assert.Matches(@"\tmov (e\w+), dword\[rsp\]\r\n\timul \1, dword\[rsp \+ \d+\]\r\n", Asm);
        }

        [Fact]
        public void X64ProjectExchangesWholeRegistersToNarrowAnArgument()
        {
            // a 32-bit exchange would clear the upper half of the 64-bit argument in rax
            string Asm = X64("long F(long a, byte c)\n\treturn a + c\nlong Main()\n\tlong v = 5000000001\n\tint k = 50\n" +
                "\treturn F(v, (byte)(k * 5)) - 5000000000\n");
            // Each xchg names rax and a 64-bit register, and the byte is stored from al between
            // them.
            Assert.Matches(@"\txchg rax, r\w+\r\n\tmov byte\[rsp\], al\r\n\txchg rax, r\w+\r\n", Asm);
        }

        [Fact]
        public void X64ProjectReadsTheFunctionTableIntoA64BitRegister()
        {
            string Asm = X64("struct S\n\tlong t\n\tvoid Add(int a, int b, byte c, short d)\n\t\tt += a + b + c + d\nlong Main()\n\tS x = new S\n" +
                "\tint k = 50\n\tx.Add(k / 3, 0, (byte)(k * 5), (short)(k - 100))\n\treturn x.t\n");
            // The table pointer is loaded as a qword into a 64-bit register, and the call goes
            // through it.
            Assert.Matches(@"\tmov (r\w+), qword\[rsp \+ \d+\]\r\n\tcall qword\[\1\]\r\n", Asm);
        }
    }
}
