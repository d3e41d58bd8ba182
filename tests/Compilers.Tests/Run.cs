using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Compilers.Tests
{
    /// <summary>
    /// Runs the program's start as the command line does, in a scratch folder, and gives back what
    /// it printed and the assembly it wrote.
    /// </summary>
    public static class Run
    {
        public static string Main(string Input, params string[] Args)
        {
            TextWriter Out = Console.Out;
            TextReader In = Console.In;
            StringWriter Writer = new StringWriter();
            Console.SetOut(Writer);
            Console.SetIn(new StringReader(Input ?? ""));
            try { Program.Main(Args); }
            finally { Console.SetOut(Out); Console.SetIn(In); }
            return Writer.ToString();
        }

        public static string Dir()
        {
            string Dir = Path.Combine(Path.GetTempPath(), "compilers-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            return Dir;
        }

        /// <summary>
        /// The folder of the stand-ins.
        /// </summary>
        public static string Stubs()
        {
            string Stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Stubs, "stubs"))) Stubs = Path.GetDirectoryName(Stubs);
            return Path.Combine(Stubs, "stubs");
        }

        /// <summary>
        /// Runs the project loop on the input in the folder, with the assembler stand-in on PATH;
        /// fails if the loop does not end.
        /// </summary>
        public static string Pipe(string Dir, string Input)
        {
            string Old = Directory.GetCurrentDirectory(), Path_ = Environment.GetEnvironmentVariable("PATH");
            Directory.SetCurrentDirectory(Dir);
            Environment.SetEnvironmentVariable("PATH", Stubs() + Path.PathSeparator + Path_);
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

        /// <summary>
        /// Compiles the source; Asm is null when no assembly was written.
        /// </summary>
        public static string Compile(string Source, out string Asm)
        {
            string Folder = Dir();
            string Src = Path.Combine(Folder, "prog.as"), Dst = Path.Combine(Folder, "out.asm");
            File.WriteAllText(Src, Source.Replace("\r", ""));
            string Output = Main(null, Src, Dst);
            Asm = File.Exists(Dst) ? File.ReadAllText(Dst) : null;
            return Output;
        }

        /// <summary>
        /// The assembly of a source that must compile.
        /// </summary>
        public static string Asm(string Source)
        {
            string Asm;
            string Output = Compile(Source, out Asm);
            Assert.True(Asm != null, Output);
            return Asm;
        }

        /// <summary>
        /// The messages of a source that must fail.
        /// </summary>
        public static string Errors(string Source)
        {
            string Asm;
            string Output = Compile(Source, out Asm);
            Assert.Null(Asm);
            return Output;
        }
    }
}
