using System.Diagnostics;
using System.IO;

namespace Compilers {
	public class Settings {
		public string Architecture;
		public string Debug;
		public string Format;
		public string Entry;

		/// <summary>
		/// Reads all four settings in the same order that Save writes them.
		/// </summary>
		public Settings(BinaryReader br) {
			Architecture = br.ReadString();
			Debug = br.ReadString();
			Format = br.ReadString();
			Entry = br.ReadString();
		}

		public Settings() {
			Architecture = "x86";
			Debug = "false";
			Format = "console";
			Entry = "Main";
		}

		/// <summary>
		/// The write order must match the BinaryReader constructor.
		/// </summary>
		public void Save(BinaryWriter bw) {
			bw.Write(Architecture);
			bw.Write(Debug);
			bw.Write(Format);
			bw.Write(Entry);
		}
	}
}
