using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// Type names, aliases and the conversions between types.
    /// </summary>
    public class TypeTests
    {
        [Theory]
        [InlineData("struct refs\n\tint a\nint AsEntry()\n\trefs r = new refs\n\tr.a = 4\n\treturn r.a\n", "\tmov dword[esp], 4\n")]
        [InlineData("type reference = int\nint AsEntry()\n\treference r = 4\n\treturn r\n", "\tmov eax, 4\n")]
        public void TypeNameBeginningWithRefIsLookedUpAsWritten(string Source, string Code)
        {
            Assert.Contains(Code, Run.Asm(Source));
        }

        [Theory]
        // unsigned to a larger signed type: zero-extended
        [InlineData("type Big = long\nlong AsEntry()\n\tuint u = 7\n\tBig b = u\n\treturn b\n", "\tmov ecx, 0\n")]
        // integer to a floating-point type
        [InlineData("type Real = double\nint AsEntry()\n\tint i = 7\n\tReal r = i\n\treturn (int)r\n", "\tfild dword[")]
        // any pointer to void*
        [InlineData("type VP = void*\nint AsEntry()\n\tint x = 7\n\tVP v = &x\n\treturn 1\n", "\tmov eax, esp\n")]
        // void* to another pointer, with a cast
        [InlineData("type IP = int*\nint AsEntry()\n\tint x = 7\n\tvoid* q = &x\n\tIP v = (IP)q\n\treturn v[0]\n", "\tmov eax, dword[ecx]\n")]
        public void ValueConvertsToAnAliasAsToTheTypeItNames(string Source, string Code)
        {
            Assert.Contains(Code, Run.Asm(Source));
        }

        [Fact]
        public void EnumMemberNamedTwiceIsAnError()
        {
            Assert.Contains("Error 1022(1,7,1)", Run.Errors("enum E\n\tA, B, A\nint AsEntry()\n\treturn (int)E.B\n"));
        }
    }
}
