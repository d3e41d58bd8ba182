/*
 * Runs the program's jobs end to end: compiling a source to assembly, writing the FTest source
 * with -ftest and compiling it again, and the -pipe command loop that creates, saves, loads and
 * compiles projects. Pipe sessions work in a fresh directory from Run.Dir and write their assembly
 * under a .as folder beside the project. They are checked by their printed output and the files
 * they leave. The last case starts the loop as a separate dotnet process, so that the assembler
 * found through a changed PATH can be observed.
 */
using System;
using System.Diagnostics;
using System.IO;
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
            // The source has a global set to 4, a helper and the entry point, so the output must
            // hold the public entry, the helper's label and call, and the global in the data
            // section.
            string Asm = Run.Asm("int g = 4\n\nint Twice(int a)\n\treturn a * 2\n\nint AsEntry()\n\treturn Twice(g) + 1\n");

            Assert.StartsWith("\tformat MS COFF\n\tpublic _AsEntry\n", Asm);
            Assert.Contains("_Twice:\n", Asm);
            Assert.Contains("\tcall _Twice\n", Asm);
            Assert.Contains("section \"data\" data readable writeable\n\n_g:\n\tdd 4\n", Asm);
        }

        [Fact]
        public void FTestJobWritesASourceThatCompiles()
        {
            // The ftest job writes Txt\FTest.txt relative to the current directory, which is
            // shared by the whole process, so it is switched to the test directory and restored in
            // the finally block.
            string Old = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Run.Dir());
            try
            {
                Run.Main(null, "-ftest");
                string FTest = Path.GetFullPath("Txt\\FTest.txt");
                Assert.StartsWith("#define Func(x, y, z) (x + y) * z", File.ReadAllText(FTest));

                // The generated source has no AsEntry, so this file supplies one that calls its
                // Main.
                File.WriteAllText("entry.as", "void AsEntry()\n\tMain()\n");
                // The generated file and entry.as are compiled together into ftest.asm.
                string Output = Run.Main(null, FTest, "entry.as", "ftest.asm");
                Assert.Contains("A fordítás sikeres.", Output);
                Assert.Contains("_Main769:\n", File.ReadAllText("ftest.asm"));
            }
            finally { Directory.SetCurrentDirectory(Old); }
        }

        [Fact]
        public void PipeJobRunsAProjectSession()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn 6\n");
            string Project = Path.Combine(Dir, "tmp\\untitled1.asproj");
            // getcurrent runs before any project exists and again after save, and fly is not a
            // command, so the output is checked only at its start and its end.
            string Output = Run.Pipe(Dir, "getcurrent\nnew\naddfile prog.as\nsetsetting format console\nsave\ngetcurrent\n" +
                "compile\nload " + Project + "\ngetprojects\nfly\nexit\n");

            Assert.StartsWith("Unknown project\n" + Project + "\n", Output);
            Assert.EndsWith(Project + "\n" + Project + "\nUnknown command\n", Output);
            Assert.DoesNotContain("Exception", Output);
            Assert.True(File.Exists(Project));
            // Files written by a pipe compile use \r\n line ends, unlike the text from Run.Asm.
            string Asm = File.ReadAllText(Path.Combine(Dir, ".as", "tmp\\untitled1.release.x86.s"));
            Assert.StartsWith("\tformat PE CONSOLE 4.0\r\n\tentry _Main\r\n", Asm);
        }

        [Fact]
        public void PipeProjectByARelativePathLoadsWithItsSettingsAndWritesBesideIt()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn 6\n");
            // The first session saves the gui setting under a relative name. The second only loads
            // and compiles, so the GUI header shows that the setting came back from the file.
            Run.Pipe(Dir, "new\naddfile prog.as\nsetsetting format gui\nsaveas one.asproj\nexit\n");
            string Output = Run.Pipe(Dir, "load one.asproj\ncompile\nexit\n");

            Assert.DoesNotContain("Error", Output);
            string Asm = File.ReadAllText(Path.Combine(Dir, ".as", "one.release.x86.s"));
            Assert.StartsWith("\tformat PE GUI 4.0\r\n\tentry _Main\r\n", Asm);
        }

        [Theory]
        [InlineData("x86", "\tformat PE GUI 4.0 DLL\r\n")]
        [InlineData("x64", "\tformat PE64 GUI 4.0 DLL\r\n")]
        public void PipeDllTakesTheHeaderTheAssemblerReads(string Arch, string Header)
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "m.as"), "int Main()\n\treturn 36\n");
            Run.Pipe(Dir, "new\naddfile m.as\nsetsetting architecture " + Arch + "\nsetsetting format dll\ncompile\nexit\n");
            // Each architecture writes its own file name and header.
            Assert.StartsWith(Header, File.ReadAllText(Path.Combine(Dir, ".as", "tmp\\untitled1.release." + Arch + ".s")));
        }

        [Fact]
        public void PipeCompileThatFailsWritesNothing()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn x\n");
            string Output = Run.Pipe(Dir, "new\naddfile prog.as\ncompile\nexit\n");

            Assert.Contains("Error 1018(1,8,1): Ismeretlen megkülömböztető név: x.", Output);
            // The missing .as folder shows that a failed compile writes no assembly.
            Assert.False(Directory.Exists(Path.Combine(Dir, ".as")));
        }

        [Fact]
        public void PipeLineKeepsItsCaseAfterTheCommandAndEndsWithItsInput()
        {
            string Dir = Run.Dir();
            File.WriteAllText(Path.Combine(Dir, "Prog.as"), "int Start()\n\treturn 6\n");
            // Commands come in mixed case, the entry name keeps its case in the output, and the
            // input ends without exit.
            string Output = Run.Pipe(Dir, "NEW\naddfile Prog.as\nSetSetting entry Start\nCompile\n");

            Assert.DoesNotContain("Error", Output);
            Assert.DoesNotContain("Exception", Output);
            string Asm = File.ReadAllText(Path.Combine(Dir, ".as", "tmp\\untitled1.release.x86.s"));
            Assert.StartsWith("\tformat PE CONSOLE 4.0\r\n\tentry _Start\r\n", Asm);
        }

        [Fact]
        public void PipeHandsTheAssemblerAPathWithASpaceWhole()
        {
            string Dir = Path.Combine(Run.Dir(), "a b");
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "prog.as"), "int Main()\n\treturn 6\n");

            // The assembler writes to the output of the process, so the loop runs as a process of its own.
            ProcessStartInfo Info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            Info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Compilers.dll"));
            Info.ArgumentList.Add("-pipe");
            // The directory from Run.Stubs comes first in PATH, so the assembler the loop starts
            // is the one found there.
            Info.Environment["PATH"] = Run.Stubs() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process Loop = Process.Start(Info))
            {
                Loop.StandardInput.Write("new\naddfile prog.as\ncompile\nexit\n");
                // Closing the input ends the loop, after which its whole output can be read.
                Loop.StandardInput.Close();
                string Asm = Path.Combine(Dir, ".as", "tmp\\untitled1.release.x86.s");
                // The expected path contains the space of "a b", so finding it whole shows it was
                // passed as one argument.
                Assert.Contains("fasm stand-in: read " + Asm + " (", Loop.StandardOutput.ReadToEnd());
            }
        }
    }
}
