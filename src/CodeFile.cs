/*
 * Reads a source file into its lines, keeping the file's absolute path.
 */
using System.IO;

namespace Compilers {
	public class CodeFile {
		public string		FilePath;
		public string[]		Lines;

		public CodeFile(string FilePath) {
			FilePath = Path.GetFullPath(FilePath);
			this.FilePath = FilePath;
			Lines = File.ReadAllLines(FilePath);
		}
	}
}
