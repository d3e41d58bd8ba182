using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// The layout, initial values and constructors of structs and classes.
    /// </summary>
    public class StructTests
    {
        [Theory]
        // a class member is a reference, so a class may hold its own type
        [InlineData("class N\n\tint v\n\tN next\n", null)]
        [InlineData("class C\n\tB b\nclass B\n\tC c\nclass A\n\tB b\n", null)]
        // a struct cycle, also one held by a later struct or through a typedef
        [InlineData("struct C\n\tB b\nstruct B\n\tC c\nstruct A\n\tB b\n", "Error 1089(1,3,1)")]
        [InlineData("type P = S\nstruct S\n\tint a\n\tP p\n", "Error 1089(3,3,1)")]
        public void OnlyStructMembersMakeACycle(string Types, string Message)
        {
            string Asm, Output = Run.Compile(Types + "int AsEntry()\n\treturn 1\n", out Asm);
            Assert.Equal(Message == null, Asm != null);
            if (Message != null)
                Assert.Contains(Message, Output);
        }

        [Fact]
        public void MemberOfATypedefOfAStructHoldsItsInitialValues()
        {
            string Asm = Run.Asm("struct In\n\tint q = 5\n\tint G()\n\t\treturn q\ntype P = In\nstruct Pair\n\tint a = 1\n\tP i\n\tint b = 3\n" +
                "int AsEntry()\n\tPair p = new Pair\n\treturn p.a + p.i.G() + p.b\n");
            Assert.Contains("_Pair_%InitVal:\n\tdd 1\n\tdd _In_%FuncPtrs\n\tdd 5\n\tdd 3\n", Asm);
        }

        [Fact]
        public void SecondConstructorUnderABaseConstructorIsReported()
        {
            Assert.Contains("Error 1022(8,1,1)", Run.Errors("struct B\n\tint a\n\tB()\n\t\ta = 1\nstruct D : B\n\tint d\n\tD()\n\t\td = 2\n\tD()\n\t\td = 3\n" +
                "int AsEntry()\n\tD x = new D\n\treturn x.d\n"));
        }
    }
}
