/*
 * Holds a project, a list of code files and a Settings object, kept in a binary file. The
 * constructors create an empty project or read one from disk, and Save writes the same layout
 * back. Compile resets or creates a CompilerState, then lets ApplySettings choose the
 * architecture, image format and entry. It joins the files' lines with GetLines, compiles them,
 * and on success hands the assembly to Assemble, which writes it into a .as folder beside the
 * project and starts fasm.exe on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace Compilers
{
    public class Project
    {
        /// <summary>
        /// The length-prefixed path strings in project files use UTF-16, so reading and writing
        /// must share this encoding.
        /// </summary>
        public static Encoding Encoding = new UnicodeEncoding();
        public string FileName;

        public List<CodeFile> CodeFiles;
        public Settings Settings;

        public String ProjDir { get { return Path.GetDirectoryName(FileName); } }
        public String OutName 
        { 
            get 
            {
                // For game.asproj with Debug true and Architecture x86 the name is game.debug.x86;
                // a Debug value other than true or false adds nothing, giving game.x86.
                string Res = Path.GetFileNameWithoutExtension(FileName);

                if (Settings.Debug == "true")
                {
                    Res += ".debug";
                }
                else if (Settings.Debug == "false")
                {
                    Res += ".release";
                }

                Res += "." + Settings.Architecture;

                return Res;
            } 
        }

        public Project()
        {
            this.FileName = "";
            this.CodeFiles = new List<CodeFile>();
            Settings = new Settings();
        }

        public Project(string FileName)
        {
            this.FileName = FileName;

            using (BinaryReader Reader = new BinaryReader(File.OpenRead(FileName), Project.Encoding))
            {
                // The layout is an Int32 file count, then that many path strings, then the
                // Settings data, in the same order Save writes them.
                int count = Reader.ReadInt32();

                CodeFiles = new List<CodeFile>();

                for (int i = 0; i < count; i++)
                {
                    CodeFiles.Add(new CodeFile(Reader.ReadString()));
                }

                Settings = new Settings(Reader);
            }
        }

        public void Save(string Path = null)
        {
            if (Path != null)
            {
                FileName = Path;
            }

            // The old file is deleted first because File.OpenWrite does not truncate, so a shorter
            // project would otherwise keep stale bytes at its end.
            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }

            using (BinaryWriter Writer = new BinaryWriter(File.OpenWrite(FileName), Project.Encoding))
            {
                Writer.Write(CodeFiles.Count);

                foreach (var CodeFile in CodeFiles)
                {
                    Writer.Write(CodeFile.FilePath);
                }

                Settings.Save(Writer);
            }
        }

        public void SetSetting(string Name, string Value)
        {
            // Lowercasing the name lets the entry check below match any spelling, and the field is
            // found ignoring case. Every value but entry is lowercased, so setsetting Format GUI
            // stores gui, which ApplySettings matches. A field that cannot hold a string makes
            // SetValue throw.
            Name = Name.ToLower();

            System.Type type = typeof(Settings);
            System.Reflection.FieldInfo Info = type.GetField(Name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            if (Info == null)
            {
                Console.WriteLine("Unknown settings");
                return;
            }
            
            if (Name != "entry")
            {
                Value = Value.ToLower();
            }

            Info.SetValue(Settings, Value);
        }

        public PString[] GetLines()
        {
            // Returning null for a project with no files makes Compile print Nothing to compile.
            if (CodeFiles.Count == 0)
            {
                return null;
            }

            IEnumerable<PString> Res = null;
            PString[] Lns;

            foreach (var CodeFile in CodeFiles)
            {
                Lns = Helper.StrToPStrArr(CodeFile.FilePath, CodeFile.Lines);

                if (Res == null)
                {
                    Res = Lns;
                }
                else
                {
                    // Enumerable.Union keeps the files in order but drops any line that is equal,
                    // under PString's equality, to one already taken.
                    Res = Res.Union(Lns);
                }
            }

            if (Res == null)
            {
                return null;
            }

            return Res.ToArray();
        }

        public void Assemble(CompilerState State, string AsmCode)
        {
            string Dir = ProjDir;
            char c = Path.DirectorySeparatorChar;

            // Makes sure exactly one separator comes before ".as". A project named without a
            // folder has an empty ProjDir, and its ".as" is in the current folder, beside it.
            if (Dir.Length > 0 && Dir[Dir.Length - 1] != c)
            {
                Dir += Path.DirectorySeparatorChar;
            }

            Dir += ".as";

            if (!Directory.Exists(Dir))
            {
                Directory.CreateDirectory(Dir);
            }

            // For C:\p\game.asproj this gives C:\p\.as\game.debug.x86.s. fasm.exe is then started
            // on that file and not waited for, and Dispose only releases the process handle.
            string OutPath = Dir + Path.DirectorySeparatorChar + OutName;
            string AsmPath = OutPath + ".s";

            File.WriteAllText(AsmPath, AsmCode);

            ProcessStartInfo Inf = new ProcessStartInfo("fasm.exe");
            Inf.ArgumentList.Add(AsmPath);
            Inf.UseShellExecute = false;
            Process.Start(Inf).Dispose();
        }

        public bool ApplySettings(CompilerState State)
        {
            bool Res = true;
            var WSettings = new List<string>();

            // Unknown architecture or format values are gathered, and each is reported as
            // WrongSettings. Returning false then stops Compile from using the State, whose Arch
            // may still be null.
            if (Settings.Architecture == "x86")
            {
                State.Arch = new x86Architecture();
            }
            else if (Settings.Architecture == "x64")
            {
                State.Arch = new x86Architecture(true);
            }
            else
            {
                WSettings.Add("Architecture = " + Settings.Architecture);
            }

            if (Settings.Format == "gui")
            {
                State.Format = ImageFormat.GUI;
            }
            else if (Settings.Format == "console")
            {
                State.Format = ImageFormat.Console;
            }
            else if (Settings.Format == "dll")
            {
                State.Format = ImageFormat.DLL;
            }
            else if (Settings.Format == "asdll")
            {
                State.Format = ImageFormat.AsDLL;
            }
            else
            {
                WSettings.Add("Format = " + Settings.Format);
            }

            // Only GUI and Console images need an entry, and DLL formats accept an empty one. If
            // Format was unknown, this check uses whatever format State already had.
            if (Settings.Entry == "" && (State.Format == ImageFormat.GUI || State.Format == ImageFormat.Console))
            {
                State.Messages.Add(MessageId.EntryNotSpecified);

                Res = false;
            }
            else
            {
                State.Entry = Settings.Entry;
            }

            if (WSettings.Count > 0)
            {
                foreach (var WSetting in WSettings)
                {
                    State.Messages.Add(MessageId.WrongSettings, (PString)null, WSetting);
                }

                return false;
            }

            return Res;
        }

        public void Compile(CompilerState State = null, bool Asm = true)
        {
            if (State == null)
            {
                // The State is made with a null architecture, and ApplySettings sets State.Arch
                // before CreateCompiler uses it. A State passed in gets an empty message list, so
                // earlier messages are not printed again.
                State = new CompilerState(null);
            }
            else
            {
                State.Messages.Messages = new List<Message>();
            }

            if (ApplySettings(State))
            {
                var Lines = GetLines();

                if (Lines != null)
                {
                    Compiler Compiler = State.Arch.CreateCompiler(State);
                    bool Res = Compiler.Compile(State, Lines);

                    // Lines are converted to CRLF before writing.
                    string AsmCode = Compiler.GetAssembly().Replace("\n", "\r\n");

                    // As in the command-line build, nothing is written or assembled after a
                    // failed compile.
                    if (Res && AsmCode != null)
                    {
                        if (Asm)
                        {
                            Assemble(State, AsmCode);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Nothing to compile");
                    return;
                }
            }

            // Messages are printed after settings errors and after compiles alike, but not when
            // there was nothing to compile.
            State.Messages.WriteToConsole();
        }
    }
}
