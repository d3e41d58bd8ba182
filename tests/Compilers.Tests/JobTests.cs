using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Compilers.Tests
{
    /// <summary>
    /// The program's three jobs, from its start.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void CompileJobWritesTheAssembly()
        {
            string Asm = Run.Asm("int g = 4\n\nint Twice(int a)\n\treturn a * 2\n\nint AsEntry()\n\treturn Twice(g) + 1\n");

            Assert.StartsWith("\tformat MS COFF\n\tpublic _AsEntry\n", Asm);
            Assert.Contains("_Twice:\n", Asm);
            Assert.Contains("\tcall _Twice\n", Asm);
            Assert.Contains("section \"data\" data readable writeable\n\n_g:\n\tdd 4\n", Asm);
        }

        [Fact]
        public void FTestJobWritesASourceThatCompiles()
        {
            string Old = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Run.Dir());
            try
            {
                Run.Main(null, "-ftest");
                string FTest = Path.GetFullPath("Txt\\FTest.txt");
                Assert.StartsWith("#define Func(x, y, z) (x + y) * z", File.ReadAllText(FTest));

                File.WriteAllText("entry.as", "void AsEntry()\n\tMain()\n");
                string Output = Run.Main(null, FTest, "entry.as", "ftest.asm");
                Assert.Contains("A fordítás sikeres.", Output);
                Assert.Contains("_Main769:\n", File.ReadAllText("ftest.asm"));
            }
            finally { Directory.SetCurrentDirectory(Old); }
        }

        /// <summary>
        /// Runs the project loop on the input in the folder, with the assembler stand-in on PATH;
        /// fails if the loop does not end.
        /// </summary>
        private static string Pipe(string Dir, string Input)
        {
            string Old = Directory.GetCurrentDirectory(), Path_ = Environment.GetEnvironmentVariable("PATH");
            Directory.SetCurrentDirectory(Dir);
            string Stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Stubs, "stubs"))) Stubs = Path.GetDirectoryName(Stubs);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "stubs") + Path.PathSeparator + Path_);
            try
            {
                Task<string> Job = Task.Run(() => Run.Main(Input, "-pipe"));
                Assert.True(Job.Wait(30000), "The loop did not end.");
                return Job.Result;
            }
            finally
            {
                Directory.SetCurrentDirectory(Old);
                Environment.SetEnvironmentVariable("PATH", Path_);
            }
        }

        [Fact]
        public void PipeJobRunsAProjectSession()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn 6\n");
            string Project = Path.Combine(Dir, "tmp\\untitled1.asproj");
            string Output = Pipe(Dir, "getcurrent\nnew\naddfile prog.as\nsetsetting format console\nsave\ngetcurrent\n" +
                "compile\nload " + Project + "\ngetprojects\nfly\nexit\n");

            Assert.StartsWith("Unknown project\n" + Project + "\n", Output);
            Assert.EndsWith(Project + "\n" + Project + "\nUnknown command\n", Output);
            Assert.DoesNotContain("Exception", Output);
            Assert.True(File.Exists(Project));
            string Asm = File.ReadAllText(Path.Combine(Dir, ".as", "tmp\\untitled1.release.x86.s"));
            Assert.StartsWith("\tformat PE CONSOLE 4.0\r\n\tentry _Main\r\n", Asm);
        }

        [Fact]
        public void PipeProjectByARelativePathLoadsWithItsSettingsAndWritesBesideIt()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn 6\n");
            Pipe(Dir, "new\naddfile prog.as\nsetsetting format gui\nsaveas one.asproj\nexit\n");
            string Output = Pipe(Dir, "load one.asproj\ncompile\nexit\n");

            Assert.DoesNotContain("Error", Output);
            string Asm = File.ReadAllText(Path.Combine(Dir, ".as", "one.release.x86.s"));
            Assert.StartsWith("\tformat PE GUI 4.0\r\n\tentry _Main\r\n", Asm);
        }

        [Fact]
        public void PipeCompileThatFailsWritesNothing()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn x\n");
            string Output = Pipe(Dir, "new\naddfile prog.as\ncompile\nexit\n");

            Assert.Contains("Error 1018(1,8,1): Ismeretlen megkülömböztető név: x.", Output);
            Assert.False(Directory.Exists(Path.Combine(Dir, ".as")));
        }

        [Fact]
        public void PipeLineKeepsItsCaseAfterTheCommandAndEndsWithItsInput()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "Prog.as"), "int Start()\n\treturn 6\n");
            string Output = Pipe(Dir, "NEW\naddfile Prog.as\nSetSetting entry Start\nCompile\n");

            Assert.DoesNotContain("Error", Output);
            Assert.DoesNotContain("Exception", Output);
            string Asm = File.ReadAllText(Path.Combine(Dir, ".as", "tmp\\untitled1.release.x86.s"));
            Assert.StartsWith("\tformat PE CONSOLE 4.0\r\n\tentry _Start\r\n", Asm);
        }
    }
}
