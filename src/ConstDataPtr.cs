using System;
using System.Runtime.InteropServices;

namespace Compilers {
	public partial class ConstData {
		GCHandle Handle;

		/// <summary>
		/// Points at Size bytes of Bytes from Offset. The array is pinned once, for the life of
		/// this constant, so the pointer stays valid.
		/// </summary>
		unsafe byte* GetPtr(int Offset, int Size) {
			if (!Handle.IsAllocated)
				Handle = GCHandle.Alloc(Bytes, GCHandleType.Pinned);
			return (byte*)Handle.AddrOfPinnedObject() + Offset;
		}

		~ConstData() {
			if (Handle.IsAllocated)
				Handle.Free();
		}
	}
}
