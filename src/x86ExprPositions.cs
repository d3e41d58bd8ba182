/*
 * Holds the back-end data attached to expression nodes, and the passes that decide where each
 * value lives before code is emitted. x86DataPosCalcer.Calc resets the expression's scope, then
 * Init ties slots to assignment targets, inputs and linked values. PreCalc allocates register-only
 * slots, CalcLinkedNodes gives linked values free places, and CalcRec gives each node its output.
 * ChkMem2Mem separately records on scopes the temporaries nodes need, which AllocTmpRegs turns
 * into places. x86ExprScope keeps slots by index with an allocator, marking used places up and
 * down its tree, and the position classes describe registers and places resolved after allocation.
 */
using System;
using System.Collections.Generic;

namespace Compilers 
{
	//**************************************x86Extensions
	
	public static class x86Extensions
	{
		/// <summary>
		/// Counts memory-to-memory conflicts against the assignment or linked value that owns this
		/// value's position. On the second conflict it caches CanUseAssignVar as false, so later checks
		/// stop putting the value straight into the assigned variable. It returns true only at that
		/// moment.
		/// </summary>
		public static bool DontUseThisVar(this ExpressionNode Self)
		{
			// A node without x86 data, or whose output is not a memory place set through an
			// assignment or a linked value, has no owner to count against.
			if(!(Self.ArchData is x86NodeData ND)) return false;
			
			// The counter lives on the owner's data, so conflicts found on different operands of
			// the same owner add up.
			if(ND.Output is x86PostCalcedPosition)
			{
				var UD = ND.Output as x86PostCalcedPosition;
				if(!(UD.Position is x86MemPosition)) return false;
				x86NodeData ND2 = UD.AssignNode.ArchData as x86NodeData;
				ND2.DontUseCount++;
				if(ND2.DontUseCount >= 2)
				{
					ND2.CanUseAssignVar_Calced = true;
					ND2.CanUseAssignVar = false;
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Gives the identifier a node stands for: its own identifier for an identifier node, or
		/// the assigned variable when its output was placed in that variable; otherwise null.
		/// </summary>
		public static Identifier GetId(this ExpressionNode Self)
		{
			if(Self is IdExpressionNode)
			{
				var N = Self as IdExpressionNode;
				return N.Id;
			}
			
			if(!(Self.ArchData is x86NodeData ND)) return null;
			
			var PN = ND.Output as x86AssignVarPos;
			if(PN != null) return PN.AssignVar;
			return null;
		}
		
		/// <summary>
		/// Two nodes share a place when they name the same non-null identifier, or when both places
		/// are known and equal; with Size false the places are compared regardless of width.
		/// </summary>
		public static bool SamePosition(this ExpressionNode Self,ExpressionNode Node,bool Size = true)
		{
			var ID = GetId(Self);
			if(ID == GetId(Node) && ID != null) return true;
			
			var DP1 = GetPosition(Self);
			var DP2 = GetPosition(Node);
			if(DP1 == null || DP2 == null) return false;
			return DP1.IsEqual(DP2,Size);
		}
		
		public static x86DataPosition GetPosition(this ExpressionNode Node)
		{
			// A linking node's value is where its linked node was put.
			if(Node is LinkingNode L) return (L.LinkedNode.ArchData as x86LinkedNodeData).Position;
			// A place fixed after allocation is resolved now and resized to the node's type; for
			// example, a 1-byte value placed in a 4-byte variable reads as that variable's 1-byte
			// part.
			if(!(Node.ArchData is x86NodeData ND)) return null;
			if(ND.Output is x86PostCalcedPosition)
			{
				var APND = ND.Output as x86PostCalcedPosition;
				return APND.Position.Copy(Node.Type.Size);
			}
			return ND.Output;
		}
		
		/// <summary>
		/// Shifts the slot index of this node and its children by Count. It stops at a node that
		/// opens a new scope, and nodes with index -1 keep it.
		/// </summary>
		public static void IncRegs(this ExpressionNode Node,int Count = 1)
		{
			x86NodeData ND = Node.ArchData as x86NodeData;
			if(ND.NewScope) return;
			
			if(ND.Index != -1)
			{
				ND.Index += Count;
			}
			
			foreach(var C in Node.EnumChildren)
			{
				IncRegs(C,Count);
			}
		}
		
		/// <summary>
		/// Decides from the tree whether a value lives in memory. Member access, indexing and
		/// value-type calls count as memory, an assignment is where its target is, and otherwise
		/// the allocated place decides. A place split over registers and memory counts as memory.
		/// </summary>
		public static bool IsMem(this ExpressionNode Node,x86Architecture Arch)
		{
			if(Node is IdExpressionNode)
			{
				var N = Node as IdExpressionNode;
				var Id = N.Id;
				if(Id.ArchData is x86MemPosition) return true;
				if(Id.ArchData is x86MultiPosition MP) return MP.HasMemPart();
				return false;
			}
			else if(Node is ConstExpressionNode) return false;
			// A linking node is found where GetPosition puts it, below.
			else if(Node is OpExpressionNode)
			{
				var N = Node as OpExpressionNode;
				var Op = N.Operator;
				if(Op == Operator.Member) return true;
				else if(Op == Operator.Index) return true;
				else if(Op == Operator.Assignment)
					return IsMem(N.Children[0],Arch);
				else if(Op == Operator.Call && Node.Type is ValueType) return true;
			}
			
			var DP = GetPosition(Node);
			if(DP as x86MemPosition != null) return true;
			if(DP as x86MultiPosition != null)
			{
				var MDP = DP as x86MultiPosition;
				if(MDP.HasMemPart()) return true;
			}
			
			return false;
		}
		
		public static bool IsMultiPos(this ExpressionNode Node)
		{
			return (Node is IdExpressionNode N ? N.Id.ArchData : GetPosition(Node)) is x86MultiPosition;
		}
		
		/// <summary>
		/// Two memory places need a register between them. Two split places need one when any pair
		/// of parts at the same index is memory on both sides; for example, [register, memory] into
		/// [memory, memory] needs one for the second part.
		/// </summary>
		public static bool NeedTmpReg(x86DataPosition Dst,x86DataPosition Src)
		{
			if(Dst is x86MemPosition && Src is x86MemPosition) return true;
			var MPDst = Dst as x86MultiPosition;
			var MPSrc = Src as x86MultiPosition;
			if(MPDst == null || MPSrc == null) return false;
			
			int Size = MPDst.Positions.Length;
			if(MPSrc.Positions.Length < Size) Size = MPSrc.Positions.Length;
			for(int i = 0; i < Size; i++)
			{
				if(MPDst.Positions[i] is x86MemPosition && MPSrc.Positions[i] is x86MemPosition) return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Checks this node's output against Src, using the part-wise test when both are split, and
		/// otherwise asking whether both sides have a memory part.
		/// </summary>
		public static bool NeedTmpReg(this ExpressionNode Self,x86Architecture Arch,x86DataPosition Src)
		{
			var ND = Self.ArchData as x86NodeData;
			if(ND.Output is x86MultiPosition && Src is x86MultiPosition)
			{
				return NeedTmpReg(ND.Output,Src);
			}
			
			bool HasMem = Src is x86MemPosition;
			if(Src is x86MultiPosition)
			{
				var MP = Src as x86MultiPosition;
				HasMem = MP.HasMemPart();
			}
			return (HasMem && Self.IsMem(Arch));
		}
		
		public static bool NeedTmpReg(this ExpressionNode Self,x86Architecture Arch,ExpressionNode Node)
		{
			var ND = Self.ArchData as x86NodeData;
			var ND2 = Node.ArchData as x86NodeData;
			if(ND.Output is x86MultiPosition && ND2.Output is x86MultiPosition)
			{
				return NeedTmpReg(ND.Output,ND2.Output);
			}
			// Besides two memory operands, a constant that no 32-bit immediate holds needs the
			// temporary register.
			return (Self.IsMem(Arch) && Node.IsMem(Arch)) || (Node is ConstExpressionNode C && IsWideImm(Arch,C.Signed,C.Type.Size));
		}
		
		/// <summary>
		/// 64-bit instructions take a 32-bit immediate and extend its sign; only mov into a register
		/// takes a wider one, so a wider constant is first moved into the temporary register.
		/// </summary>
		public static bool IsWideImm(x86Architecture Arch,long Value,int Size)
		{
			// For example, 0x100000000 needs a register in 64-bit code, while -1 fits the
			// sign-extended immediate; 32-bit code never needs one.
			return Arch.x86_64 && Size == 8 && Value != (int)Value;
		}
		
		/// <summary>
		/// Checks whether writing the result into AssignVar before the expression ends could be
		/// read back wrongly. Once a child uses a data slot, any later sibling that reads AssignVar
		/// fails the check. For a variable that is not a register-capable local, a later sibling
		/// that may read memory through a call or index also fails it. Children are checked
		/// recursively.
		/// </summary>
		public static bool _CanUseAssignVar(this ExpressionNode Node,Identifier AssignVar)
		{
			bool Depends = false;
			foreach(var C in Node.EnumChildren)
			{
				if(!Depends && DataRegUsed(C)) Depends = true;
				// A call or a read through a pointer may read a global, or a variable whose address
				// was taken.
				else if(Depends && (C.IdUsed(AssignVar) || (!(AssignVar is LocalVariable) || !AssignVar.CanBeInReg) && MayReadAny(C))) return false;
				
				if(!_CanUseAssignVar(C,AssignVar)) return false;
			}
			return true;
		}
		
		static bool MayReadAny(ExpressionNode Node)
		{
			return Node.HasNode(N => N is OpExpressionNode Op && (Op.Operator == Operator.Call || Op.Operator == Operator.Index));
		}
		
		/// <summary>
		/// Fails if any node in the subtree shares slot Index and is wider than T, as a place of
		/// T's size could not hold it.
		/// </summary>
		public static bool CanUseDataPosNoSave(this ExpressionNode Node,Type T,int Index)
		{
			var ND = Node.ArchData as x86NodeData;
			if(T.Size < Node.Type.Size && ND.Index == Index) return false;
			foreach(var C in Node.EnumChildren)
			{
				if(!CanUseDataPosNoSave(C,T,Index)) return false;
			}
			return true;
		}
		
		/// <summary>
		/// The answer is cached in the node's data, and a cached value wins, including a false set
		/// earlier by DontUseThisVar.
		/// </summary>
		public static bool CanUseDataPos(this ExpressionNode Node,Type T,int Index)
		{
			var ND = Node.ArchData as x86NodeData;
			if(ND.CanUseAssignVar_Calced) return ND.CanUseAssignVar;
			bool CanUse = CanUseDataPosNoSave(Node,T,Index);
			ND.CanUseAssignVar_Calced = true;
			ND.CanUseAssignVar = CanUse;
			return CanUse;
		}
		
		public static bool CanUseAssignVar(this ExpressionNode Node,Variable Var,x86RegList CantBe,int Index)
		{
			var ND = Node.ArchData as x86NodeData;
			
			if(ND.CanUseAssignVar_Calced) return ND.CanUseAssignVar;
			bool CanUse = true;
			// The cache is shared with CanUseDataPos and DontUseThisVar, so whichever check runs
			// first decides for this node until the cache is cleared.
			if(!CanUseDataPosNoSave(Node,Var.Type,Index))
			{
				CanUse = false;
			}
			else if(!_CanUseAssignVar(Node,Var))
			{
				CanUse = false;
			}
			
			if(CanUse && CantBe != null)
			{
				var Pos = Var.ArchData as x86DataPosition;
				// CantBe is indexed by register number, and a positive entry marks that register
				// as forbidden for this slot; each register of a pair is checked.
				var Regs = Pos != null ? Pos.GetRegs() : null;
				if(Regs != null) for(int i = 0; i < Regs.Size; i++) if(Regs.Contains(i) && CantBe.Contains(i)) CanUse = false;
			}
			
			ND.CanUseAssignVar_Calced = true;
			ND.CanUseAssignVar = CanUse;
			return CanUse;
		}
		
		/// <summary>
		/// True when the node or any node below it has a slot, that is, an Index other than -1.
		/// </summary>
		public static bool DataRegUsed(this ExpressionNode Node)
		{
			var ND = Node.ArchData as x86NodeData;
			if(ND.Index != -1) return true;
			foreach(var C in Node.EnumChildren)
			{
				if(DataRegUsed(C)) return true;
			}
			return false;
		}
		
		/// <summary>
		/// Marks in Allocator every register and place a subtree uses: its recorded used registers
		/// and the allocators of the scopes it opens. The root must open a scope of its own, or an
		/// exception is thrown.
		/// </summary>
		public static void GetUsed(this ExpressionNode Node,x86DataAllocator Allocator,bool Root = true)
		{
			var ND = Node.ArchData as x86NodeData;
			var Sc = ND.Scope;
			if(ND.UsedRegs != null)
			{
				Allocator.UsedRegs.SetUsed(ND.UsedRegs);
			}
			if(ND.NewScope)
			{
				Allocator.SetUsed(Sc.Allocator);
			}
			else if(Root)
			{
				throw new Exception("ERROR");
			}
			
			foreach(var C in Node.EnumChildren)
			{
				GetUsed(C,Allocator,false);
			}
		}
	}
	
	#region x86ArchitectureData
	
	/// <summary>
	/// Back-end data for one expression node: its slot index, its input and output places, its
	/// scope and register limits, and the cached answers about writing into the assigned variable.
	/// </summary>
	public class x86NodeData
	{
		public bool NewScope;
		/// <summary>
		/// Scale applied to this node's value when it is used as an index, as read by GetNodePos.
		/// </summary>
		public int MulBy = 1;
		/// <summary>
		/// Slot number in the scope's DataPositions; -1 means the node has no slot of its own.
		/// </summary>
		public int Index = int.MaxValue;
		public int FPUItemsOnStack = 0;
		public int UsedFPUStack = 0;
		/// <summary>
		/// A place given from outside; Init puts it into slot 0 when that slot may be a general
		/// register.
		/// </summary>
		public x86DataPosition Input;
		/// <summary>
		/// Where the value is, possibly a place resolved after allocation, which GetPosition looks
		/// up and resizes.
		/// </summary>
		public x86DataPosition Output;
		public x86RegList UsedRegs;
		/// <summary>
		/// Registers this node's slot must avoid; NewDataPosition merges them into the shared slot.
		/// </summary>
		public x86RegList CantBe;
		public x86ExprScope Scope;
		public x86RegList PreAllocate;
		
		/// <summary>
		/// The kinds of place the value may take; all nodes sharing a slot are intersected.
		/// </summary>
		public x86DataCalcPos DataCalcPos = x86DataCalcPos.GRegMem;
		
		public bool CanUseAssignVar_Calced = false;
		public bool CanUseAssignVar = false;
		/// <summary>
		/// Memory-to-memory conflicts counted against this node as an owner; two of them stop it
		/// from using its assigned variable.
		/// </summary>
		public int DontUseCount = 0;
		
		/// <summary>
		/// Every scope of the expression and all registers it uses, which Calc marks in the
		/// container's allocator.
		/// </summary>
		public List<x86ExprScope> AllScopes;
		public x86RegList AllUsedRegs;
		
		public x86NodeData(bool NewScope = false)
		{
			this.NewScope = NewScope;
		}
		
		/// <summary>
		/// A copy keeps only NewScope and its own copy of CantBe; places, indexes and cached
		/// answers start fresh.
		/// </summary>
		public x86NodeData Copy()
		{
			x86RegList UR = CantBe != null ? CantBe.Copy() : null;
			return new x86NodeData(NewScope)
			{
				CantBe = UR,
			};
		}
	}
	
	/// <summary>
	/// Specified is a place fixed from outside for a linked value; Position is where it is actually
	/// computed, set by CalcLinkedNodes.
	/// </summary>
	public class x86LinkedNodeData
	{
		public x86DataPosition Specified;
		public x86DataPosition Position;
		
		public x86LinkedNodeData(x86DataPosition Specified)
		{
			this.Specified = Specified;
		}
	}
	
	/// <summary>
	/// One slot shared by every node with the same index. It holds the slot's place once allocated,
	/// the registers it must avoid, the largest size and alignment asked for, and the kinds of
	/// place allowed.
	/// </summary>
	public class x86ExprDataPos
	{
		public x86DataPosition DataPos;
		public x86RegList CantBe;
		public int MinSize;
		public int MinAlign;
		public x86DataCalcPos DataCalcPos = x86DataCalcPos.GRegMem;
		
		public x86ExprDataPos(int RegCount)
		{
			CantBe = new x86RegList(RegCount);
		}
	}
	
	/// <summary>
	/// A scope of slots and temporaries for part of an expression. Its allocator tracks what is
	/// taken, and used places are marked into child scopes, computed while this scope's values are
	/// live, and into parent scopes.
	/// </summary>
	public class x86ExprScope
	{
		public x86Architecture Arch;
		
		public x86ExprScope Parent;
		public List<x86ExprScope> Children = new List<x86ExprScope>();
		
		public Dictionary<int,x86ExprDataPos> DataPositions = new Dictionary<int, x86ExprDataPos>();
		
		public int NeededStack;
		public x86DataAllocator PreAllocated;
		public x86DataAllocator Allocator;
		
		public bool NeedSSETmpReg = false;
		public bool NeedTmpReg = false;
		public bool NeedIndexReg = false;
		public int NeedTmpMem = 0;
		
		public x86DataPosition TmpReg;
		public x86DataPosition IndexReg;
		public x86DataPosition SSETmpReg;
		public x86DataPosition TmpMem;

		/// <summary>
		/// Looks a slot up by index, giving null rather than throwing for an index not registered.
		/// </summary>
		public x86ExprDataPos this[int a]
		{
			get
			{
				x86ExprDataPos ADP;
				if(!DataPositions.TryGetValue(a,out ADP)) return null;
				return ADP;
			}
		}

		public x86ExprScope(x86ExprScope Parent,IdContainer Container)
		{
			Arch = Container.State.Arch as x86Architecture;
			Allocator = new x86DataAllocator(Container,true);
			this.Parent = Parent;
		}

		/// <summary>
		/// Marks a place used here and, by default, in every scope below.
		/// </summary>
		public void SetUsed(x86DataPosition Pos,bool Rec = true)
		{
			Allocator.SetUsed(Pos);
			
			if(Rec)
				foreach(var C in Children)
				{
					C.SetUsed(Pos,true);
				}
		}

		/// <summary>
		/// Marks registers in this scope and in the scopes below, which are computed while the
		/// registers hold a value of this one.
		/// </summary>
		public void SetUsedRegs(x86RegList Regs)
		{
			Allocator.UsedRegs.SetUsed(Regs);
			foreach(var C in Children) C.SetUsedRegs(Regs);
		}

		/// <summary>
		/// Marks a place of this scope in the scopes above, whose slots may hold values while this
		/// scope is computed.
		/// </summary>
		public void SetUsedAbove(x86DataPosition Pos)
		{
			if(Pos != null)
				for(var P = Parent; P != null; P = P.Parent) P.Allocator.SetUsed(Pos);
		}

		/// <summary>
		/// Registers a node in its scope. The slot for its index is created on first use and merged
		/// on later uses, taking the union of forbidden registers, the largest size and alignment,
		/// and only the kinds of place every node allows. For example, a 1-byte and a 4-byte node
		/// on one index give a 4-byte slot.
		/// </summary>
		public void NewDataPosition(ExpressionNode Node)
		{
			x86NodeData ND = Node.ArchData as x86NodeData;
			ND.Scope = this;
			
			int Index = ND.Index;
			if(Index == -1) return;

			x86ExprDataPos DP = this[Index];
			if(DP != null)
			{
				if(ND.CantBe != null)
				{
					if(DP.CantBe == null) DP.CantBe = ND.CantBe.Copy();
					else DP.CantBe.SetUsed(ND.CantBe);
				}
			}
			else
			{
				DP = new x86ExprDataPos(Arch.RegCount);
				
				if(ND.CantBe != null)
				{
					DP.CantBe = ND.CantBe.Copy();
				}
				
				DataPositions.Add(Index,DP);
			}

			int Size = Node.Type.Size;
			int Align = Arch.GetAlign(Node.Type);
			if(DP.MinSize < Size) DP.MinSize = Size;
			if(DP.MinAlign < Align) DP.MinAlign = Align;
			DP.DataCalcPos &= ND.DataCalcPos;
		}
		
		/// <summary>
		/// Forgets slot places and the temporary and index registers, and restores the allocator to
		/// its preallocated state if there is one, so a new calculation starts clean; child scopes
		/// are reset too by default.
		/// </summary>
		public void Reset(bool Rec = true)
		{
			foreach(var I in DataPositions.Keys)
			{
				DataPositions[I].DataPos = null;
			}
			
			if(PreAllocated != null)
			{
				Allocator.Set(PreAllocated);
			}
			else
			{
				Allocator.Reset();
			}
			
			TmpReg = null;
			IndexReg = null;
			
			if(Rec)
				foreach(var C in Children)
				{
					C.Reset(true);
				}
		}

		/// <summary>
		/// Allocates a slot's place once and keeps it. Strict false adds memory to the allowed
		/// kinds, and the new place is marked used in child and parent scopes.
		/// </summary>
		public x86DataPosition AllocData(x86ExprDataPos P,bool Strict = true)
		{
			if(P.DataPos == null)
			{
				x86DataCalcPos CalcPos;
				if(Strict)
				{
					CalcPos = P.DataCalcPos;
				}
				else
				{
					CalcPos = P.DataCalcPos | x86DataCalcPos.Memory;
				}
				P.DataPos = Allocator.Alloc(P.MinSize,P.MinAlign,CalcPos,P.CantBe);
				// A linked value of a scope below may be computed while the slot holds its value.
				if(P.DataPos != null) foreach(var C in Children) C.SetUsed(P.DataPos);
				SetUsedAbove(P.DataPos);
			}
			return P.DataPos;
		}

		public x86DataPosition AllocData(int Index,bool Strict = true)
		{
			x86ExprDataPos P = this[Index];
			if(P == null) throw new Exception("ERROR");
			return AllocData(P,Strict);
		}
		
		/// <summary>
		/// Returns the slot's place resized to the asking node's own size, while the slot keeps its
		/// full size.
		/// </summary>
		public x86DataPosition AllocData(int Index,int Size,bool Strict = true)
		{
			return AllocData(Index,Strict).Copy(Size);
		}
		
		/// <summary>
		/// Turns needs recorded by ChkMem2Mem into places: TmpMem of the needed size, aligned to
		/// that size, register-sized general and index registers, and a 16-byte SSE register. Each
		/// is marked used in the scopes above.
		/// </summary>
		public void AllocTmpRegs()
		{
			int RegSize = Arch.RegSize;
			if(NeedTmpMem > 0) TmpMem = Allocator.Alloc(NeedTmpMem,NeedTmpMem,x86DataCalcPos.Memory,null);
			if(NeedTmpReg) TmpReg = Allocator.Alloc(RegSize,RegSize,x86DataCalcPos.GeneralReg,null);
			if(NeedIndexReg) IndexReg = Allocator.Alloc(RegSize,RegSize,x86DataCalcPos.GeneralReg,null);
			if(NeedSSETmpReg) SSETmpReg = Allocator.Alloc(16,16,x86DataCalcPos.SSEReg,null);
			foreach(var Pos in new[] { TmpMem, TmpReg, IndexReg, SSETmpReg }) SetUsedAbove(Pos);
		}
	}
	
	#endregion
	#region x86DataPosCalcer
	
	/// <summary>
	/// Runs the placement passes over one expression tree and the temporary check.
	/// ChkMem2Mem_Recheck and its index carry the pass state between the recursive calls of
	/// ChkMem2Mem.
	/// </summary>
	public class x86DataPosCalcer
	{
		[Flags]
		enum TmpRegAllocType
		{
			General = (1 << 0),
			Index = (1 << 1),
			SSE = (1 << 2),
			Mem = (1 << 3),
		}
		
		public CompilerState State;
		public ExpressionNode ExprNode;
		public x86Architecture Arch;
		public IdContainer Container;
		public x86FuncScopeNode FuncScope;
		
		bool ChkMem2Mem_Recheck;
		int ChkMem2Mem_Recheck_Index;
		
		public x86DataPosCalcer(IdContainer Container,CompilerState State,ExpressionNode ExprNode)
		{
			this.State = State;
			this.ExprNode = ExprNode;
			Arch = State.Arch as x86Architecture;
			this.Container = Container;
			this.FuncScope = Container.FuncScope as x86FuncScopeNode;
		}
		
		/// <summary>
		/// The passes run in this order because each reads what the one before set. Init ties slots
		/// to variables and linked values, PreCalc skips those and fills the other register-only
		/// slots, linked values take free places, and CalcRec gives every node its output.
		/// </summary>
		public void Calc()
		{
			var ExprND = ExprNode.ArchData as x86NodeData;
			ExprND.Scope.Reset();
			
			Init(ExprNode);
			PreCalc(ExprNode);
			CalcLinkedNodes(ExprNode);
			CalcRec(ExprNode);
			
			var DD = Container.ArchData as x86IdContainerData;
			var DDT = DD.Allocator;
			// The places used by every scope of the expression are marked used in the container's
			// allocator.
			DDT.UsedRegs.SetUsed(ExprND.AllUsedRegs);
			foreach(var S in ExprND.AllScopes) DDT.SetUsed(S.Allocator);
		}
		
		void Init(ExpressionNode Node)
		{
			var ND = Node.ArchData as x86NodeData;
			var Sc = ND.Scope;
			Variable AssVar = null;
			// For an assignment, the slot of its right-hand side, at that side's Index or 0, gets
			// the target variable's place when CanUseAssignVar allows it.
			if(Node.GetAssignVar(ref AssVar) && AssVar != null)
			{
				var N2 = Node as OpExpressionNode;
				var ND_2 = N2.Children[1].ArchData as x86NodeData;
				int Index_2 = ND_2.Index != -1 ? ND_2.Index : 0;
				var ND_1 = Sc[Index_2];
				
				// The assignment target doubles as the right-hand side's slot. Its registers are
				// then marked used so nothing else in the scope, or in a scope below, takes them.
				if(ND_1 != null && Node.CanUseAssignVar(AssVar,ND_1.CantBe,Index_2))
				{
					ND_1.DataPos = new x86AssignVarPos(Arch,AssVar,Node);
					ND.DontUseCount = 0;
					if(AssVar.ArchData != null)
					{
						var DP = AssVar.ArchData as x86DataPosition;
						Sc.SetUsedRegs(DP.GetRegs());
					}
				}
			}
			else if(ND.Input != null)
			{
				// An input place goes into slot 0 only when that slot may be a general register,
				// and its registers are then marked used.
				var DD = Sc[0];
				if(DD != null)
				{
					if(DD.DataCalcPos.HasFlag(x86DataCalcPos.GeneralReg))
					{
						x86DataPosition DP = ND.Input;
						DD.DataPos = DP;
						Sc.SetUsedRegs(DP.GetRegs());
					}
				}
			}
			if(Node.LinkedNodes != null)
			{
				foreach(LinkedExprNode LiN in Node.LinkedNodes)
				{
					var LND = LiN.ArchData as x86LinkedNodeData;
					LND.Position = null;

					var Node2 = LiN.Node;
					var ND2 = Node2.ArchData as x86NodeData;
					
					var Sc2 = ND2.Scope;
					// A linked value's slot is pointed at the linked node's place, resolved later,
					// when the subtree can use it.
					int Index = (ND2.Index != -1) ? ND2.Index : 0;
					var DP2 = Sc2[Index];
					if(DP2 != null && Node2.CanUseDataPos(Node2.Type,Index))
					{
						DP2.DataPos = new x86LinkedNodePosition(Arch,LiN);
						ND2.DontUseCount = 0;
					}
				}
			}
			
			// A node opening a scope gets its temporaries here, before its children use the scope.
			if(ND.NewScope)
				Sc.AllocTmpRegs();
				
			foreach(var C in Node.EnumChildren)
			{
				Init(C);
			}
		}
		
		void PreCalc(ExpressionNode Node)
		{
			var ND = Node.ArchData as x86NodeData;
			var Sc = ND.Scope;
			if(ND.NewScope)
			{
				foreach(var DI in Sc.DataPositions.Values)
				{
					if(!DI.DataCalcPos.HasFlag(x86DataCalcPos.Memory))
					{
						Sc.AllocData(DI,true);
					}
				}
			}
			
			foreach(var C in Node.EnumChildren)
			{
				PreCalc(C);
			}
		}
		
		/// <summary>
		/// Gives each linked value a place, last to first, with an allocator that starts from the
		/// scope's used places. A Specified place is taken as it is. Otherwise the linked node's
		/// own output is reused when it is known and free, and a new place is allocated if not. The
		/// allocator is restored after the subtree, so siblings may reuse those places.
		/// </summary>
		void CalcLinkedNodes(ExpressionNode Node,x86DataAllocator Allocator = null)
		{
			var ND = Node.ArchData as x86NodeData;
			var Sc = ND.Scope;
			x86DataAllocator SD = null;
			if(ND.NewScope)
			{
				Allocator = new x86DataAllocator(Container,true);
				Allocator.SetUsed(Sc.Allocator);
			}
			if(Node.LinkedNodes != null)
			{
				SD = Allocator.Copy();
				for(int i = Node.LinkedNodes.Count-1; i >= 0; i--)
				{
					var LiN = Node.LinkedNodes[i];
					var LND = LiN.ArchData as x86LinkedNodeData;
					var Node2 = LiN.Node;
					var ND2 = Node2.ArchData as x86NodeData;
					// The value is computed in this place, which its own temporaries must not share.
					LiN.Node.GetUsed(Allocator);

					if(LND.Specified != null)
					{
						LND.Position = LND.Specified;
						Allocator.SetUsed(LND.Specified);
					}
					else
					{
						var Output = ND2.Output;
						if(Output != null && !(Output is x86PostCalcedPosition) && Allocator.IsFree(Output))
						{
							Allocator.SetUsed(ND2.Output);
							LND.Position = ND2.Output;
							
						}
						else
						{
							LND.Position = Allocator.Alloc(Node2.Type,null);
						}
						
						Sc.SetUsed(LND.Position);
						Sc.SetUsedAbove(LND.Position);
					}
				}
			}
			
			foreach(var C in Node.EnumChildren)
			{
				CalcLinkedNodes(C,Allocator);
			}
			if(SD != null) Allocator.Set(SD);
		}
		
		/// <summary>
		/// Gives each slotted node its output, allowing memory. A tuple member whose slot is at the
		/// tuple's index + 1 + i is pointed at the tuple's own part, so it is computed in place;
		/// for example, a 4-byte member at offset 4 writes bytes 4 to 7 of the tuple.
		/// </summary>
		void CalcRec(ExpressionNode Node)
		{
			var ND = Node.ArchData as x86NodeData;
			var Sc = ND.Scope;
			if(ND.Index != -1)
			{
				ND.Output = Sc.AllocData(ND.Index,Node.Type.Size,false);
			}
			
			var Op = Node as OpExpressionNode;
			var OpEr = Op != null ? Op.Operator : Operator.Nothing;
			if(OpEr == Operator.CreateTuple)
			{
				var Children = Op.Children;
				var TT = Op.Type as TupleType;

				for(int i = 0; i < Children.Count; i++)
				{
					var ND2 = Children[i].ArchData as x86NodeData;
					var Sc2 = ND2.Scope;
					var M = TT.Members[i] as MemberVariable;
					int Index = ND.Index + i +1;
					var DP = Sc2[Index];
					if(DP != null && Children[i].CanUseDataPos(M.Type,Index))
					{
						var SP = ND.Output as x86SplitablePosition;
						var DP2 = SP.GetPart(M.Offset,M.Type.Size);
						DP.DataPos = DP2;
					}
				}
			}
			
			foreach(var C in Node.EnumChildren)
			{
				CalcRec(C);
			}
		}
		
		/// <summary>
		/// Runs at most two passes. Pass 0 only looks for needs, and fails when an assigned
		/// variable has just been given up. Pass 1 then records the missing temporaries on the
		/// scopes and returns false while any is missing, so the caller must allocate and check
		/// again.
		/// </summary>
		public bool ChkMem2Mem()
		{
			bool CanCalc = true;
			ChkMem2Mem_Recheck_Index = 0;
			do
			{
				ChkMem2Mem_Recheck = false;
				CanCalc = ChkMem2Mem_Rec(ExprNode);
				ChkMem2Mem_Recheck_Index++;
			}
			while(ChkMem2Mem_Recheck && CanCalc != false);
			return CanCalc;
		}
		
		/// <summary>
		/// After the first pass, every node asks for what it lacks in the same pass, so a long
		/// expression does not need a pass for each temporary.
		/// </summary>
		bool ChkMem2Mem_Rec(ExpressionNode Node)
		{
			bool Res = ChkMem2Mem_Func(Node);
			// In the first pass a failure stops the walk at once; later passes keep walking so
			// every node records its need.
			if(!Res && ChkMem2Mem_Recheck_Index == 0) return false;
			
			foreach(var C in Node.EnumChildren)
			{
				if(!ChkMem2Mem_Rec(C))
				{
					if(ChkMem2Mem_Recheck_Index == 0) return false;
					Res = false;
				}
			}
			return Res;
		}

		/// <summary>
		/// Works out which temporary, and of what size, one node needs: memory for float and
		/// integer conversions, and general, index or SSE registers for memory-to-memory moves and
		/// compares, new objects, indexing and member calls. This is joined with what its linked
		/// values need.
		/// </summary>
		bool ChkMem2Mem_Func(ExpressionNode Node)
		{
			int Size = -1;
			var AllocType = TmpRegAllocType.General;
			// What the linked values need is joined to the node's own need at the end.
			int LinkedSize = -1;
			var LinkedAlloc = TmpRegAllocType.General;
			bool DontUseVar = false;
			var ND = Node.ArchData as x86NodeData;
			
			if(Node.LinkedNodes != null)
			{
				foreach(var LiN in Node.LinkedNodes)
				{
					if(LiN.Node.NeedTmpReg(Arch,(LiN.ArchData as x86LinkedNodeData).Position))
					{
						int Size2 = LiN.Node.Type.Size;
						// Values that are multiples of 4 bytes and wider than a general register
						// are copied through an SSE register. For example, 16 bytes with 4-byte
						// registers. Others, and values split over several places, need a general
						// one, so linked values of both kinds need both.
						var Type2 = Size2 % 4 == 0 && Size2 > Arch.RegSize && !LiN.Node.IsMultiPos() &&
							!((LiN.ArchData as x86LinkedNodeData).Position is x86MultiPosition) ? TmpRegAllocType.SSE : TmpRegAllocType.General;
						LinkedAlloc = LinkedSize == -1 ? Type2 : LinkedAlloc | Type2;
						LinkedSize = Size2;
					}
				}
			}
			
			if(Node is CastExpressionNode)
			{
				var N = Node as CastExpressionNode;
				var NewT = N.Type;
				var Child = N.Child;

				if(NewT is NonFltNumType)
				{
					// Float/integer conversion goes through memory when the other side is not in
					// memory already. A value split over registers and memory is not in memory
					// either; its memory part is copied through a general register.
					if((Child.Type is FloatType) && (!N.IsMem(Arch) || N.IsMultiPos()))
					{
						Size = NewT.Size;
						AllocType = TmpRegAllocType.Mem;
						if(N.IsMem(Arch)) AllocType |= TmpRegAllocType.General;
					}
				}
				else if(NewT is FloatType && (!Child.IsMem(Arch) || Child.IsMultiPos()))
				{
					Size = Child.Type.Size;
					AllocType = TmpRegAllocType.Mem;
					if(Child.IsMem(Arch)) AllocType |= TmpRegAllocType.General;
				}
				
				// movsx and movzx write a register only, so a widening into memory needs one too. A
				// conversion through memory has asked for all it needs above.
				bool Widen = !(NewT is FloatType) && !(Child.Type is FloatType) && NewT.Size > Child.Type.Size && N.IsMem(Arch);
				if(!AllocType.HasFlag(TmpRegAllocType.Mem) && ND.Index != -1 && !Child.SamePosition(N) && (Widen || N.NeedTmpReg(Arch,Child)))
				{
					Size = Child.Type.Size;
					// As in an assignment, a value in several parts is copied through a general register.
					if(NewT.Size == Size && Size % 4 == 0 && Size > Arch.RegSize && !N.IsMultiPos() && !Child.IsMultiPos())
					{
						AllocType = TmpRegAllocType.SSE;
					}
				}
			}
			else if(Node is OpExpressionNode)
			{
				var N = Node as OpExpressionNode;
				var Op = N.Operator;
				var Children = N.Children;
				var SubT = Children.Count > 0 ? Children[0].Type : null;

				// A tuple built in memory copies each member that is in memory through a register,
				// SSE for wide multiples of 4 and general otherwise; Size is the largest such
				// member.
				if(Op == Operator.CreateTuple)
				{
					if(Node.IsMem(Arch))
						foreach(ExpressionNode C in Children)
						{
							if(C.IsMem(Arch))
							{
								int Size2 = C.Type.Size;
								if(Size < Size2) Size = Size2;
								if(Size2 % 4 == 0 && Size2 > Arch.RegSize)
									AllocType |= TmpRegAllocType.SSE;
								else
									AllocType |= TmpRegAllocType.General;
							}
						}
				}
				else if(Op == Operator.New)
				{
					Size = Node.Type.Size;
					if(Size % 4 == 0 && Size > Arch.RegSize) AllocType = TmpRegAllocType.SSE;
				}
				else if(Op == Operator.Multiply && SubT.Size != 1)
				{
					// A two-operand imul writes a register only, so a left operand in memory needs
					// a register of its size.
					if(Children[0].IsMem(Arch))
					{
						Size = SubT.Size;
						if(ChkMem2Mem_Recheck_Index == 0 && Children[0].DontUseThisVar())
							DontUseVar = true;
					}
				}
				else if(Op == Operator.Index)
				{
					// An index whose pointer or offset is in memory needs the index register,
					// which GetIndexNodePos uses to reach it.
					if(Children[0].IsMem(Arch) || Children[1].IsMem(Arch))
					{
						Size = Arch.RegSize;
						AllocType = TmpRegAllocType.Index;
						if(ChkMem2Mem_Recheck_Index == 0 && Children[0].DontUseThisVar())
							DontUseVar = true;
					}
				}
				else if(Op == Operator.Address && Node.IsMem(Arch))
				{
					// lea writes a register only, so an address-of node placed in memory needs a
					// register.
					Size = Arch.RegSize;
				}
				else if(Op == Operator.Member)
				{
					// A member function call loads the table pointer into a register-sized
					// temporary.
					var ID = Children[1] as IdExpressionNode;
					if(ID != null && ID.Id is MemberFunction)
					{
						Size = Arch.RegSize;
					}
				}
				else if(
					Operators.IsRelEqualityOp(Op) ||
					Operators.IsBitArithmOp(Op) || Op == Operator.Assignment)
				{
					// An assignment between places that already match needs no move at all.
					if(!(Op == Operator.Assignment && Children[0].SamePosition(Children[1])))
					{
						if(!(Node.Type is FloatType) && Children[0].NeedTmpReg(Arch,Children[1]))
						{
							
							Size = SubT.Size;
							
							// A value in several parts is copied part by part through a general register.
							if(Op == Operator.Assignment && Size % 4 == 0 && Size > Arch.RegSize &&
								!Children[0].IsMultiPos() && !Children[1].IsMultiPos())
								AllocType = TmpRegAllocType.SSE;
								
							if(ChkMem2Mem_Recheck_Index == 0)
							{
								if(Children[0].DontUseThisVar() || Children[1].DontUseThisVar())
									DontUseVar = true;
							}
						}
					}
				}
			}

			if(LinkedSize > 0)
			{
				AllocType = Size > 0 ? AllocType | LinkedAlloc : LinkedAlloc;
				Size = Math.Max(Size, LinkedSize);
			}
			// No need here, so the node passes.
			if(Size <= 0) return true;
			if(ChkMem2Mem_Recheck_Index == 0)
			{
				if(DontUseVar) return false;
				ChkMem2Mem_Recheck = true;
				return true;
			}
			
			// Only one missing temporary is requested per call, checked in the order memory,
			// general, index, then SSE; the others are requested on later runs.
			var Sc = ND.Scope;
			if(AllocType.HasFlag(TmpRegAllocType.Mem) && Sc.TmpMem == null)
			{
				Sc.NeedTmpMem = Size;
				return false;
			}
			else if(AllocType.HasFlag(TmpRegAllocType.General) && Sc.TmpReg == null)
			{
				Sc.NeedTmpReg = true;
				return false;
			}
			else if(AllocType.HasFlag(TmpRegAllocType.Index) && Sc.IndexReg == null)
			{
				Sc.NeedIndexReg = true;
				return false;
			}
			else if(AllocType.HasFlag(TmpRegAllocType.SSE) && Sc.SSETmpReg == null)
			{
				Sc.NeedSSETmpReg = true;
				return false;
			}
			
			return true;
		}
	}
	
	#endregion
	#region x86DataPosition
	
	/// <summary>
	/// Base of every place a value can be in. Size is in bytes, or -1 for x87 and SSE registers,
	/// whose width is not tracked. Extract gives the final concrete place, and IsEqual with Size
	/// false compares places regardless of width.
	/// </summary>
	public abstract class x86DataPosition
	{
		public x86Architecture Arch;
		public int Size;
		
		public x86DataPosition(x86Architecture Arch,int Size)
		{
			this.Arch = Arch;
			this.Size = Size;
		}
		
		public virtual x86DataPosition Extract()
		{
			return this;
		}
		
		public virtual x86RegList GetRegs()
		{
			return new x86RegList(0);
		}
		
		public abstract bool IsEqual(x86DataPosition Pos,bool Size = true);
		public abstract x86DataPosition Copy(int Size = -1);
	}
	
	/// <summary>
	/// An SSE register printed as xmm with its index; equality compares the index only, and a copy
	/// keeps only the index.
	/// </summary>
	public class x86SSERegPosition : x86DataPosition
	{
		public int Index;
		
		public x86SSERegPosition(x86Architecture Arch,int Index) : base(Arch,-1)
		{
			this.Index = Index;
		}
		
		public override string ToString()
		{
			return "xmm" + Index;
		}
		
		public override bool IsEqual(x86DataPosition Pos,bool Size = true)
		{
			var re = Pos as x86SSERegPosition;
			if(re == null) return false;
			if(re.Index != Index) return false;
			return true;
		}
		
		public override x86DataPosition Copy(int Size = -1)
		{
			return new x86SSERegPosition(Arch,Index);
		}
	}
	
	/// <summary>
	/// An x87 stack register printed as st with its index; equality compares the index only.
	/// </summary>
	public class x86FPRegPosition : x86DataPosition
	{
		public int Index;
		
		public x86FPRegPosition(x86Architecture Arch,int Index) : base(Arch,-1)
		{
			this.Index = Index;
		}
		
		public override string ToString()
		{
			return "st" + Index;
		}
		
		public override bool IsEqual(x86DataPosition Pos,bool Size = true)
		{
			var re = Pos as x86FPRegPosition;
			if(re == null) return false;
			if(re.Index != Index) return false;
			return true;
		}
		
		public override x86DataPosition Copy(int Size = -1)
		{
			return new x86FPRegPosition(Arch,Index);
		}
	}
	
	/// <summary>
	/// A place known only after allocation. It is compared through Position and cannot be printed,
	/// so GetPosition resolves it first.
	/// </summary>
	public abstract class x86PostCalcedPosition : x86DataPosition
	{
		public ExpressionNode AssignNode;
		
		public x86PostCalcedPosition(x86Architecture Arch,ExpressionNode AssignNode,int Size) : base(Arch,Size)
		{
			this.AssignNode = AssignNode;
		}
		
		public abstract x86DataPosition Position
		{
			get;
		}
		
		public override bool IsEqual(x86DataPosition Pos,bool Size = true)
		{
			return Position.IsEqual(Pos,Size);
		}
		
		public override string ToString()
		{
			throw new Exception("ERROR");
		}
	}
	
	/// <summary>
	/// Resolves to the assigned variable's own place at the time it is read.
	/// </summary>
	public class x86AssignVarPos : x86PostCalcedPosition
	{
		public Variable AssignVar;
		
		public x86AssignVarPos(x86Architecture Arch,Variable AssignVar,ExpressionNode AssignNode) : base(Arch,AssignNode,AssignVar.Type.Size)
		{
			this.AssignVar = AssignVar;
		}
		
		public override x86DataPosition Position
		{
			get
			{
				return AssignVar.ArchData as x86DataPosition;
			}
		}
		
		public override x86DataPosition Copy(int Size = -1)
		{
			if(Size == -1) Size = this.Size;
			return new x86AssignVarPos(Arch,AssignVar,AssignNode);
		}
	}
	
	/// <summary>
	/// Resolves to the linked value's Position, as set by CalcLinkedNodes.
	/// </summary>
	public class x86LinkedNodePosition : x86PostCalcedPosition
	{
		public LinkedExprNode LNode;
		
		public x86LinkedNodePosition(x86Architecture Arch,LinkedExprNode LNode) : base(Arch,LNode.Node,LNode.Node.Type.Size)
		{
			this.LNode = LNode;
		}
		
		public override x86DataPosition Position
		{
			get
			{
				var LND = LNode.ArchData as x86LinkedNodeData;
				return LND.Position;
			}
		}
		
		public override x86DataPosition Copy(int Size = -1)
		{
			if(Size == -1) Size = this.Size;
			return new x86LinkedNodePosition(Arch,LNode);
		}
	}

	#endregion
}
