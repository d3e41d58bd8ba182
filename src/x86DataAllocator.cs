/*
 * Tracks which x86 general registers, SSE registers and stack bytes are taken inside one function
 * scope, and hands out new data positions from them. Alloc tries SSE registers first, then a split
 * across registers, then one general register, then a stack slot. SetUsed and IsFree mark or test
 * positions that already exist. Copy, Set, Reset and the merging SetUsed let callers snapshot,
 * restore and combine allocation states between code paths. The register lists store a byte width
 * or a taken flag for each register, and their union operations merge by maximum or logical or.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    public class x86DataAllocator
    {
        public IdContainer Container;
        public CompilerState State;
        public x86Architecture Arch;
        public x86FuncScopeNode Func;

        /// <summary>
        /// For each general register, the widest byte count in use; 0 means free. SSERegs holds one
        /// taken flag per SSE register.
        /// </summary>
        public x86RegList UsedRegs;
        public x86SSERegList SSERegs;

        /// <summary>
        /// Bytes of stack area handed out so far. Every memory slot lies below this mark, and new
        /// slots start at it after alignment.
        /// </summary>
        public int StackAlloc;

        public x86DataAllocator(IdContainer Container, bool AllocRegsLists = true)
        {
            this.Container = Container;
            State = Container.State;
            Arch = State.Arch as x86Architecture;
            Func = Container.FuncScope as x86FuncScopeNode;
            if (AllocRegsLists)
            {
                UsedRegs = new x86RegList(Arch.RegCount);
                SSERegs = new x86SSERegList(Arch.RegSize * 2);
            }
        }

        public void Set(x86DataAllocator Allocator)
        {
            // Overwrites this state with another allocator's. The list Set methods throw unless
            // both lists have the same length.
            UsedRegs.Set(Allocator.UsedRegs);
            SSERegs.Set(Allocator.SSERegs);
            StackAlloc = Allocator.StackAlloc;
        }

        public void SetUsed(x86DataPosition Pos)
        {
            if (Pos is x86RegPosition)
            {
                var pos = Pos as x86RegPosition;
                // A one-byte register in the high half is recorded as width 2 because it occupies
                // the register's second byte; the low byte alone is width 1.
                if (pos.Size == 1 && pos.HighBytes)
                    UsedRegs.SetUsed(pos.Index, 2);
                else
                    UsedRegs.SetUsed(pos.Index, pos.Size);
            }
            else if(Pos is x86SSERegPosition)
            {
                var pos = Pos as x86SSERegPosition;
                SSERegs.SetUsed(pos.Index);
            }
            else if (Pos is x86MemPosition)
            {
                var pos = Pos as x86MemPosition;
                var end = pos.Offset + pos.Size;
                // Memory is tracked by a high-water mark, so marking a slot at offset 8 of size 4
                // raises StackAlloc to at least 12.
                if (StackAlloc < end)
                    StackAlloc = end;
            }
            else if (Pos is x86MultiPosition)
            {
                var pos = Pos as x86MultiPosition;
                foreach (var it in pos.Positions)
                    SetUsed(it);
                return;
            }
            else throw new Exception("ERROR");
        }

        public bool IsFree(x86DataPosition Pos)
        {
            if (Pos is x86RegPosition)
            {
                var pos = Pos as x86RegPosition;
                // A high-byte slot is free while at most the low byte is used (width below 2); any
                // other register must be wholly unused.
                if (pos.Size == 1 && pos.HighBytes)
                    return UsedRegs[pos.Index] < 2;
                else
                    return UsedRegs[pos.Index] == 0;
            }
            else if (Pos is x86SSERegPosition)
            {
                var pos = Pos as x86SSERegPosition;
                return !SSERegs[pos.Index];
            }
            else if (Pos is x86MemPosition)
            {
                var pos = Pos as x86MemPosition;
                // A slot counts as free only if it starts at or above the high-water mark; gaps
                // below the mark are never reported as free.
                return StackAlloc <= pos.Offset;
            }
            else if (Pos is x86MultiPosition)
            {
                var pos = Pos as x86MultiPosition;
                foreach(var it in pos.Positions)
                    if (!IsFree(it))
                        return false;
                return true;
            }
            else throw new Exception("ERROR");
        }

        /// <summary>
        /// Merges another allocator's usage into this one: register widths take the larger value,
        /// SSE flags are or-ed, and the stack mark takes the higher of the two.
        /// </summary>
        public void SetUsed(x86DataAllocator Allocator)
        {
            UsedRegs.SetUsed(Allocator.UsedRegs);
            SSERegs.SetUsed(Allocator.SSERegs);
            if (StackAlloc < Allocator.StackAlloc)
                StackAlloc = Allocator.StackAlloc;
        }

        public void Reset()
        {
            // Clears every mark, making all registers and the whole stack area available again.
            StackAlloc = 0;
            for (int i = 0; i < UsedRegs.Size; i++)
                UsedRegs[i] = 0;
            for (int i = 0; i < SSERegs.Size; i++)
                SSERegs[i] = false;
        }

        /// <summary>
        /// Order in which Alloc tries general registers; the first index in this order with a
        /// fitting free register wins.
        /// </summary>
        public static int[] RegAllocSequence = new[]
        {
            0, //eax
            2, //edx
            1, //ecx
            3, //ebx
            4, //esi
            5, //edi
            6, //ebp
            7, //r8
            8, 9, 10, 11, 12, 13, 14, 15
        };

        public static bool[] HasOneByteReg = new[]
        {
            true,
            true,
            true,
            true
        };

        public int GetUsedRegSize(int Index)
        {
            // Registers holding incoming parameters, recorded in the function's container data,
            // count as used even when this allocator has not marked them.
            var data = Func.ArchData as x86FuncContainerData;
            var BP = data.UsedByParams;
            var res = UsedRegs[Index];
            // Example: if this allocator has width 0 for a register but parameters use 4 bytes of
            // it, the result is 4.
            if (BP != null && BP[Index] > res)
                res = BP[Index];
            return res;
        }

        public bool RegAvaiable()
        {
            // Returns true as soon as any register has width 0 once parameter usage is taken into
            // account.
            for (int i = 0; i < UsedRegs.Size; i++)
                if (GetUsedRegSize(i) == 0)
                    return true;
            return false;
        }

        public bool SSERegAvaiable()
        {
            for (int i = 0; i < UsedRegs.Size; i++)
                if (!SSERegs[i])
                    return true;
            return false;
        }

        /// <summary>
        /// Convenience overload: size, alignment and the allowed kinds of location all come from
        /// the type through the architecture.
        /// </summary>
        public x86DataPosition Alloc(Type T, x86RegList CantBe = null)
        {
            return Alloc(T.Size, Arch.GetAlign(T), x86Architecture.TypePos(T), CantBe);
        }

        public x86DataPosition Alloc(int Size, int Align, x86DataCalcPos DataCalcPos = x86DataCalcPos.GRegMem, x86RegList CantBe = null)
        {
            // Sizes that are multiples of 16 go to SSE when that is allowed and some SSE register
            // is free. Exactly 16 bytes take the first free register; larger sizes are split into
            // 16-byte parts.
            if(Size % 16 == 0 && DataCalcPos.HasFlag(x86DataCalcPos.SSEReg) && SSERegAvaiable())
            {
                if (Size == 16)
                {
                    for (int i = 0; i < SSERegs.Size; i++)
                        if (!SSERegs[i])
                            return new x86SSERegPosition(Arch, i);
                }
                return AllocMultiPos(Size, Align, DataCalcPos, CantBe, 16);
            }

            // Values wider than one register are spread over register-sized parts, each found by a
            // recursive Alloc call; with RegSize 4, an 8-byte value gets two 4-byte parts.
            if (Size > Arch.RegSize && DataCalcPos.HasFlag(x86DataCalcPos.GeneralReg) && RegAvaiable())
            {
                return AllocMultiPos(Size, Align, DataCalcPos, CantBe, Arch.RegSize);
            }

            if (DataCalcPos.HasFlag(x86DataCalcPos.GeneralReg) && Size <= Arch.RegSize)
            {
                // A single byte first tries the high byte of a register whose low byte alone is
                // taken, packing two byte values into one register before opening a fresh one.
                // There, CantBe only blocks a register whose width in it is 2 or more.
                if (Size == 1)
                {
                    foreach (var i in RegAllocSequence)
                        if (i < UsedRegs.Size && Arch.RegExists(i, 1, true) && GetUsedRegSize(i) == 1)
                            if (CantBe == null || CantBe[i] < 2)
                            {
                                UsedRegs.SetUsed(i, 2);
                                return new x86RegPosition(Arch, 1, i, true);
                            }
                }

                // Here the register must be wholly unused, both in this allocator and in CantBe,
                // and its recorded width becomes Size.
                foreach (var i in RegAllocSequence)
                    if (i < UsedRegs.Size && Arch.RegExists(i, Size) && GetUsedRegSize(i) == 0)
                        if (CantBe == null || CantBe[i] == 0)
                        {
                            UsedRegs.SetUsed(i, Size);
                            return new x86RegPosition(Arch, Size, i);
                        }
            }

            if (DataCalcPos.HasFlag(x86DataCalcPos.Memory))
            {
                // The slot offset is StackAlloc adjusted for Align by Helper.AdjustVarPos, and the
                // mark then moves past the new slot, so slots are laid out in allocation order.
                var Offset = Helper.AdjustVarPos(StackAlloc, Align);
                StackAlloc = Offset + Size;
                // The new slot is a stack position of the current function, not a parameter slot.
                return new x86StackPosition(Func, Size, Offset, false);
            }

            // Null means none of the permitted kinds of location could hold the value, and callers
            // must handle it.
            return null;
        }

        /// <summary>
        /// Allocates Size / PartSize parts independently, so parts may land in different kinds of
        /// location, then wraps them in one multi-position of the full Size.
        /// </summary>
        private x86DataPosition AllocMultiPos(int Size, int Align, x86DataCalcPos DataCalcPos, x86RegList CantBe, int PartSize)
        {
            var n = Size / PartSize;
            var res = new x86DataPosition[n];
            for (int i = 0; i < n; i++)
                res[i] = Alloc(PartSize, Align, DataCalcPos, CantBe);
            return new x86MultiPosition(Arch, Size, res);
        }

        public x86DataAllocator Copy()
        {
            // The copy shares the container but owns copies of both lists, so later allocations on
            // either allocator leave the other unchanged.
            return new x86DataAllocator(Container, false) { UsedRegs = UsedRegs.Copy(), SSERegs = SSERegs.Copy(), StackAlloc = StackAlloc };
        }
    }

    /// <summary>
    /// Taken flags for SSE registers, indexed by register number.
    /// </summary>
    public class x86SSERegList
    {
        public bool[] UsedRegs;

        public x86SSERegList(int Size)
        {
            UsedRegs = new bool[Size];
        }

        public int Size { get { return UsedRegs.Length; } }

        public bool this[int Pos]
        {
            get
            {
                return UsedRegs[Pos];
            }
            set
            {
                UsedRegs[Pos] = value;
            }
        }

        public void SetUsed(int Index)
        {
            UsedRegs[Index] = true;
        }

        /// <summary>
        /// Or-merges the flags: a flag already set here stays set even when Lst has it clear.
        /// </summary>
        public void SetUsed(x86SSERegList Lst)
        {
            for (int i = 0; i < Lst.Size; i++)
                if(Lst[i])
                    UsedRegs[i] = true;
        }

        /// <summary>
        /// Returns a new list as long as the longer input, with each flag set when either input
        /// sets it; neither input is modified.
        /// </summary>
        public x86SSERegList Union(x86SSERegList Other)
        {
            var n = Size;
            if (n < Other.Size)
                n = Other.Size;
            var res = new x86SSERegList(n);
            for (int i = 0; i < n; i++)
            {
                if (i < Size && this[i])
                    res[i] = true;
                else if (i < Other.Size && Other[i])
                    res[i] = true;
            }
            return res;
        }

        public x86SSERegList Copy()
        {
            var res = new x86SSERegList(Size);
            for (int i = 0; i < Size; i++)
                res[i] = this[i];
            return res;
        }

        public bool Contains(int Index)
        {
            return this[Index];
        }

        public void Set(x86SSERegList List)
        {
            if (List.Size != Size)
                throw new Exception("ERROR");
            for (int i = 0; i < Size; i++)
                UsedRegs[i] = List[i];
        }
    }

    /// <summary>
    /// Byte widths for general registers. 0 means unused, and a larger width covers a smaller one.
    /// </summary>
    public class x86RegList
    {
        public int[] UsedRegs;

        public x86RegList(int Size)
        {
            UsedRegs = new int[Size];
        }

        public int Size { get { return UsedRegs.Length; } }

        public int this[int Pos]
        {
            get
            {
                return UsedRegs[Pos];
            }
            set
            {
                UsedRegs[Pos] = value;
            }
        }

        public void SetUsed(int Index, int Size)
        {
            // Only ever raises the width, so marking 1 byte on a register already at 4 leaves it
            // at 4.
            if (UsedRegs[Index] < Size)
                UsedRegs[Index] = Size;
        }

        public void SetUsed(x86RegList Lst)
        {
            for (int i = 0; i < Lst.Size; i++)
                SetUsed(i, Lst[i]);
        }

        /// <summary>
        /// Takes the element-wise maximum into a new list sized to the longer input. Entries
        /// present in only one list are copied from that list.
        /// </summary>
        public x86RegList Union(x86RegList Other)
        {
            var n = Size;
            if (n < Other.Size)
                n = Other.Size;
            var res = new x86RegList(n);
            for (int i = 0; i < n; i++)
            {
                if (i < Size && i < Other.Size)
                    res[i] = this[i] > Other[i] ? this[i] : Other[i];
                else if (i < Size)
                    res[i] = this[i];
                else if (i < Other.Size)
                    res[i] = Other[i];
                else throw new Exception("ERROR");
            }
            return res;
        }

        public x86RegList Copy()
        {
            var res = new x86RegList(Size);
            for (int i = 0; i < Size; i++)
                res[i] = this[i];
            return res;
        }

        public bool Contains(int Index)
        {
            // Any nonzero width counts as contained.
            return this[Index] > 0;
        }

        public void Set(x86RegList List)
        {
            // Both lists must have the same register count.
            if (List.Size != Size)
                throw new Exception("ERROR");
            for (int i = 0; i < Size; i++)
                UsedRegs[i] = List[i];
        }
    }
}
