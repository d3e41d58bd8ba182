/*
 * Defines the places an x86 value can live (constants, registers, memory, indexed memory, stack
 * slots and multi-part groups) and how each prints as an assembly operand. Splittable positions
 * can be cut into sub-positions by byte offset, which is how wide values are handled piece by
 * piece. IsEqual compares two locations, optionally ignoring size, and Copy re-creates one with a
 * different size. Indexed positions append address setup instructions to the compiler while they
 * are printed. Stack positions adjust their offset at print time from the function's pushed-byte
 * counts.
 */
using System;
using System.Linq;

namespace Compilers
{
    public abstract class x86SplitablePosition : x86DataPosition
    {
        /// <summary>
        /// Byte offset of this position within its base; each part adds its own offset to it.
        /// </summary>
        public int Offset;

        public abstract x86DataPosition GetPart(int Offset, int Size);

        /// <summary>
        /// Offset used when printing; stack positions add the bytes pushed since the slot was
        /// assigned.
        /// </summary>
        public virtual int AllOffset { get { return Offset; } }

        public x86SplitablePosition(x86Architecture Arch, int Size, int Offset) : base(Arch, Size)
        {
            this.Offset = Offset;
        }

        //Splits the position in chunks of size
        public x86DataPosition[] Split(int Size)
        {
            //Calculates the number of submemories
            int n = (this.Size - 1) / Size + 1;
            // This is ceiling division: splitting a 10-byte position by 4 gives n = 9 / 4 + 1 = 3
            // parts, at offsets 0, 4 and 8.
            var res = new x86DataPosition[n];
            for (int i = 0; i < n; i++)
            {
                //Calculates the offset of this submemory
                var offset = i * Size;
                // Only the last part can be short; in the example above it is 10 - 8 = 2 bytes.
                if (offset + Size > this.Size)
                    res[i] = GetPart(offset, this.Size - offset);
                else
                    res[i] = GetPart(offset, Size);
            }
            return res;
        }
    }

    public class x86ConstPosition : x86SplitablePosition
    {
        public ConstData Data;

        public ConstDataType Type { get { return Data.Type; } }

        /// <summary>
        /// Reads Size bytes of the constant starting at Offset, so each part of a split constant
        /// yields its own slice.
        /// </summary>
        public ulong Unsigned { get { return Data.GetUnsigned(Offset, Size); } }
        public long Signed { get { return Data.GetSigned(Offset, Size); } }
        /// <summary>
        /// Not sliced: every part of the constant returns the whole floating value.
        /// </summary>
        public double Double { get { return Data.DoubleData; } }

        public x86ConstPosition(x86Architecture Arch, int Size, ConstData Data, int Offset) : base(Arch, Size, Offset)
        {
            this.Data = Data;
        }

        public override x86DataPosition GetPart(int Offset, int Size)
        {
            return new x86ConstPosition(Arch, Size, Data, this.Offset + Offset);
        }

        public override string ToString()
        {
            // Prints according to the constant's declared signedness, so a signed part shows
            // negative values.
            if (Data.Type == ConstDataType.Signed)
                return Signed.ToString();
            else return Unsigned.ToString();
        }

        public override bool IsEqual(x86DataPosition Pos, bool Size = true)
        {
            var pos = Pos as x86ConstPosition;
            // With Size false, only the offset and the constant data have to match.
            if (pos != null && pos.Offset == Offset && (!Size || pos.Size == this.Size))
                return pos.Data.IsEqual(Data);
            return false;
        }

        public override x86DataPosition Copy(int Size = -1)
        {
            if (Size == -1)
                Size = this.Size;
            return new x86ConstPosition(Arch, Size, Data, Offset);
        }
    }

    public class x86RegPosition : x86DataPosition
    {
        public int Index;
        public bool HighBytes;

        public x86RegPosition(x86Architecture Arch, int Size, int Index, bool HighBytes = false) : base(Arch, Size)
        {
            this.Index = Index;
            this.HighBytes = HighBytes;
        }

        public override string ToString()
        {
            // Register names come from the architecture, chosen by index, width and the high-byte
            // flag.
            return x86Architecture.RegStr(Index, Size, HighBytes);
        }

        public override bool IsEqual(x86DataPosition Pos, bool Size = true)
        {
            var pos = Pos as x86RegPosition;
            return pos != null && pos.Index == Index && pos.HighBytes == HighBytes && (!Size || pos.Size == this.Size);
        }

        public override x86DataPosition Copy(int Size = -1)
        {
            if (Size == -1)
                Size = this.Size;
            return new x86RegPosition(Arch, Size, Index, HighBytes);
        }

        public override x86RegList GetRegs()
        {
            var res = new x86RegList(Arch.RegCount);
            if (HighBytes)
                res.SetUsed(Index, Size * 2);
            else
                res.SetUsed(Index, Size);
            return res;
        }
    }

    public class x86MemPosition : x86SplitablePosition
    {
        public bool Ref;
        /// <summary>
        /// Base address expression: the stack register name for stack slots, and filled in at print
        /// time for indexed positions.
        /// </summary>
        public string Name;
        public int Align;

        public x86MemPosition(x86Architecture Arch, int Size, string Name, int Offset, bool Ref = true, int Align = 1) : base(Arch, Size, Offset)
        {
            this.Name = Name;
            this.Ref = Ref;
            this.Align = Align;
        }

        public override string ToString()
        {
            var Offset = AllOffset;
            string res;
            // Example: Name "a", offset 8 and Ref true give the size keyword for Size followed by
            // [a + 8]. With offset 0 the plus term is left out, and with Ref false only a + 8 is
            // written.
            if (Offset == 0)
                res = Name;
            else
                res = Name + " + " + Offset;
            if (Ref)
            {
                string type = x86Architecture.GetTypeString(Size);
                return type + "[" + res + "]";
            }
            else return res;
        }

        public override x86DataPosition GetPart(int Offset, int Size)
        {
            return new x86MemPosition(Arch, Size, Name, this.Offset + Offset);
        }

        public override bool IsEqual(x86DataPosition Pos, bool Size = true)
        {
            var pos = Pos as x86MemPosition;
            if (pos != null && pos.Offset == Offset && (!Size || pos.Size == this.Size))
                return pos.Name == Name;
            return false;
        }

        public override x86DataPosition Copy(int Size = -1)
        {
            if (Size == -1)
                Size = this.Size;
            return new x86MemPosition(Arch, Size, Name, Offset, Ref);
        }
    }

    public class x86IndexPosition : x86MemPosition
    {
        public x86Compiler Compiler;
        /// <summary>
        /// Base address, which may itself be a register or a memory location.
        /// </summary>
        public x86DataPosition Ptr;
        public x86DataPosition TmpReg;
        /// <summary>
        /// Extra text term appended after the base when no Index is set.
        /// </summary>
        public string str_Offset;
        // An index that lies in memory, multiplied by MulBy.
        public x86DataPosition Index;
        public int MulBy = 1;

        /// <summary>
        /// Name starts empty and is recomputed by Address every time the operand is printed or
        /// extracted.
        /// </summary>
        public x86IndexPosition(x86Compiler Compiler, int Size, int Offset, string str_Offset, x86DataPosition Ptr, x86DataPosition TmpReg) : base(Compiler.Arch, Size, null, Offset)
        {
            this.Ptr = Ptr;
            this.TmpReg = TmpReg;
            this.Compiler = Compiler;
            this.str_Offset = str_Offset;
        }

        /// <summary>
        /// The address text. x86 cannot use a memory value in an address, so a pointer or an index
        /// held in memory is read into TmpReg first; with both there, TmpReg gets the whole address.
        /// </summary>
        string Address()
        {
            var ptr = Ptr;
            if (Index != null)
            {
                // The index is always loaded into TmpReg first.
                Compiler.Append("\tmov " + TmpReg + ", " + Index + "\n");
                // A non-memory base can take the scaled index directly in the address, for example
                // base + tmp * 4 when MulBy is 4.
                if (!(ptr is x86MemPosition))
                    return ptr + " + " + TmpReg + (MulBy == 1 ? "" : " * " + MulBy);
                // For a memory base, the scaling and the addition are done with instructions, and
                // TmpReg alone becomes the address.
                if (MulBy != 1)
                    Compiler.Append("\timul " + TmpReg + ", " + TmpReg + ", " + MulBy + "\n");
                Compiler.Append("\tadd " + TmpReg + ", " + ptr + "\n");
                return TmpReg.ToString();
            }
            if (ptr is x86MemPosition)
            {
                Compiler.Append("\tmov " + TmpReg + ", " + ptr + "\n");
                ptr = TmpReg;
            }
            if (str_Offset == null)
                return ptr.ToString();
            else
                return ptr.ToString() + " + " + str_Offset;
        }

        public override x86DataPosition Extract()
        {
            // Each Address call appends its setup instructions again. Extract runs the setup once
            // and returns a plain memory position whose name is fixed, so callers can reuse it
            // without emitting more code.
            Name = Address();
            return new x86MemPosition(Arch, Size, Name, Offset);
        }

        public override string ToString()
        {
            // Printing emits the setup instructions as a side effect, so it must happen exactly
            // where the operand is used in the output.
            Name = Address();
            return base.ToString();
        }

        public override x86DataPosition Copy(int Size = -1)
        {
            if (Size == -1)
                Size = this.Size;
            // Copies share the same Ptr, TmpReg and Index objects.
            return new x86IndexPosition(Compiler, Size, Offset, str_Offset, Ptr, TmpReg) { Index = Index, MulBy = MulBy };
        }

        public override x86DataPosition GetPart(int Offset, int Size)
        {
            return new x86IndexPosition(Compiler, Size, this.Offset + Offset, str_Offset, Ptr, TmpReg) { Index = Index, MulBy = MulBy };
        }

        public override bool IsEqual(x86DataPosition Pos, bool Size = true)
        {
            var pos = Pos as x86IndexPosition;
            if (pos == null)
                return false;
            // Index is compared by reference, while Ptr and TmpReg are compared as positions,
            // including their size.
            return base.IsEqual(Pos, Size) && Ptr.IsEqual(pos.Ptr, true) &&
                TmpReg.IsEqual(pos.TmpReg, true) && str_Offset == pos.str_Offset && Index == pos.Index && MulBy == pos.MulBy;
        }
    }

    /// <summary>
    /// Stack slot addressed from the stack pointer; the printed offset is corrected for everything
    /// pushed since the slot was assigned.
    /// </summary>
    public class x86StackPosition : x86MemPosition
    {
        public x86FuncScopeNode FuncScope;
        public bool FuncParam; //The value is a param to push

        public override int AllOffset
        {
            get
            {
                return base.AllOffset + StackOffset;
            }
        }

        public int StackOffset
        {
            get
            {
                var data = FuncScope.ArchData as x86FuncContainerData;
                // Bytes pushed for a pending call shift every stack slot, parameter slots
                // included.
                var add = data.FuncCallPushed;
                // Parameters sit above the saved registers, the local area and the register-sized
                // return address. For example 8 pushed bytes and 16 allocated give param offset + 28
                // in 32-bit code.
                if (FuncParam)
                    add += data.PushedBytes + data.StackAlloc + FuncScope.Arch.RegSize;
                return add;
            }
        }

        /// <summary>
        /// The base name is the architecture's stack register, so slots print relative to it.
        /// </summary>
        public x86StackPosition(x86FuncScopeNode FuncScope, int Size, int Offset, bool FuncParam) : base(FuncScope.Arch, Size, FuncScope.Arch.StackReg, Offset)
        {
            this.FuncScope = FuncScope;
            this.FuncParam = FuncParam;
        }

        public override x86DataPosition GetPart(int Offset, int Size)
        {
            return new x86StackPosition(FuncScope, Size, this.Offset + Offset, FuncParam);
        }

        public override x86DataPosition Copy(int Size = -1)
        {
            if (Size == - 1)
                Size = this.Size;
            return new x86StackPosition(FuncScope, Size, Offset, FuncParam);
        }

        public override bool IsEqual(x86DataPosition Pos, bool Size = true)
        {
            var pos = Pos as x86StackPosition;
            if (pos == null)
                return false;
            // A parameter slot never equals a local slot, even at the same offset.
            return pos.FuncParam == FuncParam && base.IsEqual(Pos, Size);
        }
    }

    //A data position that cannot be incorporated into another instruction
    public class x86MultiPosition : x86SplitablePosition
    {
        /// <summary>
        /// Parts in order of increasing offset; the allocator makes them all the same size.
        /// </summary>
        public x86DataPosition[] Positions;

        public x86MultiPosition(x86Architecture Arch, int Size, x86DataPosition[] Positions) : base(Arch, Size, 0)
        {
            this.Positions = Positions;
        }

        public override x86DataPosition Copy(int Size = -1)
        {
            if (Size == -1)
                Size = this.Size;
            // Asking for less than one part returns a copy of the first part cut to Size.
            // Otherwise whole leading parts are kept: Copy(8) of four 4-byte parts keeps parts 0
            // and 1.
            if (Size < Positions[0].Size)
                return Positions[0].Copy(Size);
            var n = Size / Positions[0].Size;
            var np = new x86DataPosition[n];
            for (int i = 0; i < n; i++)
                np[i] = Positions[i].Copy();
            return new x86MultiPosition(Arch, Size, np);
        }

        public override x86DataPosition GetPart(int Offset, int Size)
        {
            // Parts can only be selected whole: offset 8 with size 4 picks Positions[2], and a
            // misaligned or mismatched request throws. The part object itself is returned, not a
            // copy.
            if (Offset % Size != 0)
                throw new Exception("ERROR");
            var pos = Positions[Offset / Size];
            if (pos.Size != Size)
                throw new Exception("ERROR");
            return pos;
        }

        public override bool IsEqual(x86DataPosition Pos, bool Size = true)
        {
            var pos = Pos as x86MultiPosition;
            if (pos == null)
                return false;
            var n = Positions.Length;
            if (n != pos.Positions.Length)
            {
                // With Size false, groups of different length are compared over their common
                // leading parts; each part comparison still checks sizes.
                if (!Size)
                {
                    if (n > pos.Positions.Length)
                        n = pos.Positions.Length;
                }
                else
                    return false;
            }
            for (int i = 0; i < n; i++)
                if (!Positions[i].IsEqual(pos.Positions[i]))
                    return false;
            return true;
        }

        public override string ToString()
        {
            // A group has no single operand text, so code must handle its parts one by one.
            throw new Exception("ERROR");
        }

        /// <summary>
        /// Lets callers detect groups in which some part lives in memory.
        /// </summary>
        public bool HasMemPart()
        {
            foreach (var pos in Positions)
                if (pos is x86MemPosition)
                    return true;
            return false;
        }

        public override x86RegList GetRegs()
        {
            // Collects register widths from register parts and nested groups. Memory, constant and
            // SSE parts add nothing.
            var res = new x86RegList(Arch.RegCount);
            foreach (var pos in Positions)
                if (pos is x86RegPosition)
                {
                    var pos1 = pos as x86RegPosition;
                    if (pos1.HighBytes)
                        res.SetUsed(pos1.Index, pos1.Size * 2);
                    else
                        res.SetUsed(pos1.Index, pos1.Size);
                }
                else if (pos is x86MultiPosition)
                {
                    var pos1 = pos as x86MultiPosition;
                    var regs = pos1.GetRegs();
                    if (regs != null)
                        res.SetUsed(regs);
                }
            return res;
        }
    }
}
