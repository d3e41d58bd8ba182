/*
 * Runs the compiler in one of three ways chosen by Main's arguments. Given source files and an
 * output path, it reads every line into PStrings tagged with file and line index, compiles them
 * for x86 as MS COFF with entry AsEntry, and writes the assembly text. The -pipe switch starts
 * Pipe, a line-based command loop on standard input that manages Project objects and calls their
 * Save and Compile. The -ftest switch writes Txt\FTest.txt, a large generated source built around
 * one macro.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Compilers
{
    public class Program
    {
        public static void MakeFTest()
        {
            // The Txt folder must already exist, or the StreamWriter below throws.
            if (File.Exists("Txt\\FTest.txt"))
            {
                File.Delete("Txt\\FTest.txt");
            }

            var Writer = new StreamWriter("Txt\\FTest.txt");
            Writer.WriteLine("#define Func(x, y, z) (x + y) * z");
            Writer.WriteLine();

            // The variable i only counts iterations: it runs 2, 15, 28 up to 9999, giving 770
            // functions named Main, Main1 up to Main769, each calling Func three times.
            int i = 2;
            int j = 0;
            while (i < 10000)
            {
                string k = (j > 0) ? j.ToString() : "";
                Writer.WriteLine("void Main" + k + "()");
                Writer.WriteLine("\tint x = Func(1, 2, 3),");
                Writer.WriteLine("\t    y = Func(2, 3, 4),");
                Writer.WriteLine("\t    z = Func(5, 6, 7)");
                Writer.WriteLine();
                Writer.WriteLine("\tint w = x + y + z");
                Writer.WriteLine();

                Writer.WriteLine("\tfor int i = 0 until x");
                Writer.WriteLine("\t\tfor int j = 0 until y");
                Writer.WriteLine("\t\t\tfor int k = 0 until z");
                Writer.WriteLine("\t\t\t\tif i > j and i > k and j > k");
                Writer.WriteLine("\t\t\t\t\ti = 0");
                Writer.WriteLine();

                i += 13;
                j++;
            }

            Writer.Close();
        }


        /// <summary>
        /// Keeps every created or loaded project in Projects, plus one current project. The
        /// commands setsetting, save, saveas, compile, addfile and getcurrent print Unknown project
        /// when there is no current project.
        /// </summary>
        public static void Pipe()
        {
            List<Project> Projects = new List<Project>();
            Project CurrProj = null;
            int UntitledCount = 0;
            PString String;
            
            bool Exit = false;
            while (!Exit)
            {
                try
                {
                    // The loop ends at the end of its input. Only the command word is lowercased,
                    // so file paths and the entry keep their case.
                    string Line = Console.ReadLine();
                    if (Line == null)
                    {
                        break;
                    }

                    String = new PString(Line);
                    // Cmd takes the first word, and after TrimThis the code uses the rest of
                    // String as the command's argument, such as a path.
                    PString Cmd = String.Word(-1, false, false, false, null, true);
                    Cmd.String = Cmd.String.ToLower();
                    String.TrimThis();

                    if (Cmd.String == "new")
                    {
                        if (!Directory.Exists("tmp"))
                        {
                            Directory.CreateDirectory("tmp");
                        }

                        var proj = new Project();
                        proj.FileName = Path.GetFullPath("tmp\\untitled" + (++UntitledCount) + ".asproj");
                        CurrProj = proj;
                        Projects.Add(proj);
                    }
                    else if (Cmd.String == "load")
                    {
                        // Reads the project file at once. A missing or bad file throws, and the
                        // catch below prints the error without adding a project. The path is kept
                        // as typed, not made full.
                        CurrProj = new Project(String.String);
                        Projects.Add(CurrProj);
                    }
                    else if (Cmd.String == "setproj")
                    {
                        bool Ok = false;

                        foreach (var Proj in Projects)
                        {
                            // This is an exact, case-sensitive comparison, so the path must be
                            // spelled the way new or load stored it.
                            if (Proj.FileName == String.String)
                            {
                                CurrProj = Proj;
                                Ok = true;
                                break;
                            }
                        }

                        if (!Ok)
                        {
                            Console.WriteLine("Unloaded project");
                        }
                    }
                    else if (Cmd.String == "setsetting")
                    {
                        if (CurrProj == null)
                        {
                            Console.WriteLine("Unknown project");
                            continue;
                        }

                        // Two more words follow: the setting name, then its value, as in
                        // setsetting format console.
                        string Param = String.Word(-1, false, false, false, null, true).String.Trim();
                        string Value = String.Word(-1, false, false, false, null, true).String.Trim();

                        CurrProj.SetSetting(Param, Value);
                    }
                    else if (Cmd.String == "save")
                    {
                        if (CurrProj == null)
                        {
                            Console.WriteLine("Unknown project");
                            continue;
                        }

                        CurrProj.Save();
                    }
                    else if (Cmd.String == "saveas")
                    {
                        if (CurrProj == null)
                        {
                            Console.WriteLine("Unknown project");
                            continue;
                        }

                        CurrProj.Save(String.String);
                    }
                    else if (Cmd.String == "compile")
                    {
                        if (CurrProj == null)
                        {
                            Console.WriteLine("Unknown project");
                            continue;
                        }

                        CurrProj.Compile();
                    }
                    else if (Cmd.String == "addfile")
                    {
                        if (CurrProj == null)
                        {
                            Console.WriteLine("Unknown project");
                            continue;
                        }

                        CurrProj.CodeFiles.Add(new CodeFile(String.String));
                    }
                    else if (Cmd.String == "getcurrent")
                    {
                        if (CurrProj == null)
                        {
                            Console.WriteLine("Unknown project");
                            continue;
                        }

                        Console.WriteLine(CurrProj.FileName);
                    }
                    else if (Cmd.String == "getprojects")
                    {
                        foreach (var Proj in Projects)
                        {
                            Console.WriteLine(Proj.FileName);
                        }
                    }
                    else if (Cmd.String == "exit")
                    {
                        Exit = true;
                    }
                    else
                    {
                        Console.WriteLine("Unknown command");
                    }
                }
                catch (Exception Ex)
                {
                    // Any exception from a command is printed with its stack trace, and the loop
                    // goes on to the next input line.
                    Console.WriteLine(Ex.Message);
                    Console.WriteLine(Ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Every argument but the last is a source file, and the last is the output assembly path.
        /// At least one input and one output are required; a single -pipe starts the project loop
        /// and a single -ftest writes the stress source.
        /// </summary>
        public static void Main(string[] Args)
        {
            // Each switch counts only when it is the sole argument; with more arguments, -pipe is
            // read as a source file named -pipe.
            if (Args.Length == 1 && Args[0] == "-pipe") { Pipe(); return; }
            if (Args.Length == 1 && Args[0] == "-ftest") { MakeFTest(); return; }

            if (Args.Length < 2)
            {
                Console.WriteLine("Command line error");
                return;
            }

            // Each source line becomes a PString carrying its file path and zero-based line index,
            // with the files taken in argument order.
            List<PString> el = new List<PString>(1024);

            for (int i = 0; i < Args.Length - 1; i++)
            {
                string[] lines = File.ReadAllLines(Args[i]);

                for (int j = 0; j < lines.Length; j++)
                {
                    el.Add(new PString(Args[i], j, 0, lines[j]));
                }
            }

            PString[] ss = el.ToArray();

            el = null;

            // Unlike Project.Compile, this path ignores project settings: x86, MS COFF and the
            // entry AsEntry are fixed here.
            x86Architecture Arch = new x86Architecture();
            CompilerState State = new CompilerState(Arch);
            State.Entry = "AsEntry";
            State.Format = ImageFormat.MSCoff;
            Compiler Compiler = Arch.CreateCompiler(State);

            bool Res = Compiler.Compile(State, ss);

            // The assembly is written only on success, while messages are printed either way,
            // after the result line.
            if (Res)
            {
                Console.WriteLine("A fordítás sikeres.");

                State.Messages.WriteToConsole();

                // GetAssembly's text is written as it is, without the CRLF conversion that
                // Project.Compile applies.
                File.WriteAllText(Args[Args.Length - 1], Compiler.GetAssembly());
            }
            else
            {
                Console.WriteLine("A fordítás sikertelen.");

                State.Messages.WriteToConsole();
            }
        }
    }
}
