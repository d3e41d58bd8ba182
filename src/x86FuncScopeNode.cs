/*
 * Places parameters, the return value and locals for an x86 function, then emits its assembly.
 * CreateAsmCode first places parameters by calling convention. CalcPositions then repeats register
 * and local allocation until no parameter register is released and no expression needs a
 * memory-to-memory move. BeginFunction saves callee-saved registers, reserves stack and moves
 * spilled register parameters. EndFunction undoes this in reverse order and returns, and is also
 * registered for jumps to the return label. The x86FuncContainerData in ArchData carries stack
 * size, pushed bytes, parameter length and parameter registers between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    public class x86FuncScopeNode : FuncScopeNode
    {
        #region Init
        public x86Architecture Arch;

        public bool AllocTmpRetVal;

        /// <summary>
        /// A value-type return becomes a hidden by-reference parameter inserted at index 0 after
        /// the base inserted this, so the order is return reference, this, arguments.
        /// Register-sized scalar and reference returns use register 0, float and void get no
        /// position here, and any other type throws.
        /// </summary>
        public x86FuncScopeNode(x86Architecture Arch, IdContainer Parent, PString Name, FunctionType Type, bool IsStatic, PString[] Source)
            :base(Parent, Name, Type, IsStatic, Source)
        {
            this.Arch = Arch;

            Type type = Type.RetType.RealType;

            if (type is ValueType)
            {
                RetVar.Type = RetVar.Type.CreateRefType(null, null);
                RetVar.PreAssigned = true;
                Params.Insert(0, RetVar);
            }
            else
            {
                if (TmpRetVal != null)
                {
                    // Only in this branch does the named return value get its own slot in
                    // CalcPositions; for value-type returns OnParamCalced makes it an alias of the
                    // hidden return parameter.
                    AllocTmpRetVal = true;
                }

                if ((type is NumberType) || (type is PointerType) || (type is BoolType) || (type is RefType) || (type is ClassType) || (type is EnumType))
                {
                    var tsize = Type.RetType.Size;
                    var rsize = Arch.RegSize;
                    if (tsize > rsize)
                    {
                        if (tsize == 2 * rsize)
                        {
                            // A return twice the register size is split across registers 0 and 2,
                            // for example an 8-byte value with RegSize 4. Any other oversize
                            // throws.
                            RetVar.ArchData = Arch.MultiRegPos(new int[] { 0, 2 });
                        }
                        else
                        {
                            throw new Exception("ERROR");
                        }

                    }
                    else
                    {
                        RetVar.ArchData = new x86RegPosition(Arch, rsize, 0, false);
                    }
                }
                else if ((type is FloatType) || (type is VoidType))
                {
                    //do nothing
                }
                else
                {
                    throw new Exception("ERROR");
                }
            }
        }
        /// <summary>
        /// Returns false when any expression in this scope or a nested one needs a
        /// memory-to-memory move under the current placement. Every expression is checked, so
        /// each asks for the temporary it lacks in the same pass.
        /// </summary>
        public bool ChkMem2Mem(CodeScopeNode Scope)
        {
            bool ok = true;
            int n = Scope.Commands.Count;
            for (int i = 0; i < n; i++)
            {
                var cmd = Scope.Commands[i];
                
                foreach (ExpressionNode expr in cmd.EnumExpressions)
                {
                    x86DataPosCalcer calcer = new x86DataPosCalcer(cmd, State, expr);
                    if (!calcer.ChkMem2Mem())
                        ok = false;
                }

                foreach (CodeScopeNode childScope in cmd.EnumScopes)
                {
                    if (!ChkMem2Mem(childScope))
                        ok = false;
                }
            }
            return ok;
        }
        /// <summary>
        /// Clears each container's allocator state and every local's placement, recursively, so
        /// each pass of CalcPositions starts from scratch.
        /// </summary>
        private void Reset(IdContainer Container)
        {
            var contData = Container.ArchData as x86IdContainerData;
            contData.Reset();

            foreach (var local in Container.EnumLocals)
            {
                local.ArchData = null;
            }
            foreach (var child in Container.EnumChildren)
            {
                Reset(child);
            }
        }
        /// <summary>
        /// Allocates child containers first and marks everything they use as used in a copy of this
        /// container's allocator. This container's locals therefore avoid all of the children's
        /// storage, and the returned allocator covers the whole subtree.
        /// </summary>
        private x86DataAllocator CalcLocals(IdContainer Container)
        {
            var contData = Container.ArchData as x86IdContainerData;
            x86DataAllocator alloc = contData.Allocator.Copy();


            foreach (var child in Container.EnumChildren)
            {
                var childAlloc = CalcLocals(child);
                alloc.SetUsed(childAlloc);
            }

            foreach (var local in Container.EnumLocals)
            {
                Type type = local.Type.RealType;
                // Value types and locals that cannot live in registers go to memory; others get a
                // general register while one is free.
                var flags = (type is ValueType) || local.CanBeInReg == false ? x86DataCalcPos.Memory : x86DataCalcPos.GRegMem;
                local.ArchData = alloc.Alloc(type.Size, Arch.GetAlign(type), flags, null);
            }

            return alloc;
        }
        /// <summary>
        /// Pushes in ascending register index and pops in descending index, so the stack unwinds in
        /// reverse. Returns how many registers were emitted, skipping unused and volatile ones.
        /// </summary>
        private int PushPopRegs(Compiler Compiler, x86DataAllocator ContainerData, bool Push, CallConv Conv)
        {
            var used = ContainerData.UsedRegs;
            int ret = 0;
            if (Push)
            {
                for (int i = 0; i < used.Size; i++)
                {
                    if (PushPopReg(Compiler, Push, i, used[i], Conv))
                        ret += 1;
                }
            }
            else
            {
                for (int i = used.Size - 1; i >= 0; i--)
                {
                    if (PushPopReg(Compiler, Push, i, used[i], Conv))
                        ret += 1;
                }
            }
            return ret;
        }
        private bool PushPopReg(Compiler Compiler, bool Push, int Index, int Size, CallConv Conv)
        {
            // Only registers the body uses and that Conv does not treat as volatile are saved.
            if ((Size > 0) && (!x86Architecture.IsVolatileReg(Index, Conv)))
            {
                if (Push)
                    Compiler.Append("\tpush ");
                else
                    Compiler.Append("\tpop ");

                // Push and pop take the whole register, as PushedBytes counts a register's size
                // for each; 64-bit code has no 32-bit push.
                Size = Arch.RegSize;

                Compiler.Append(x86Architecture.RegStr(Index, Size));

                Compiler.Append("\n");

                return true;
            }
            return false;
        }
        #endregion Init

        /// <summary>
        /// Parameter placement must come first: CalcPositions keeps the positions it finds on its
        /// first pass and restores them on each later one.
        /// </summary>
        public override void CreateAsmCode()
        {
            CalcParamDataPos();            
            Compiler Compiler = State.Arch.CreateCompiler(State);

            x86DataAllocator ContainerData = null;
            var paramsRegPos = CalcPositions(ref ContainerData);

            // The epilogue emitter is registered for jumps to RetLabel and captures ContainerData
            // as CalcPositions left it.
            ReplaceJumpsFunc replaceFunc = ((C) =>
                {
                    EndFunction(C, ContainerData);
                });

            Compiler.SetJumpReplacing(RetLabel, replaceFunc);

            BeginFunction(Compiler, ContainerData, paramsRegPos);

            GetAsmCode(Compiler);

            // Epilogue for falling off the end of the body.
            EndFunction(Compiler, ContainerData);

            Compiler.Optimize();

            AsmCode = Compiler.GetAssembly();
        }
        /// <summary>
        /// Mirrors BeginFunction: frees the reserved stack, restores saved registers in reverse,
        /// then returns. StdCall and AsCall pop ParamsLength bytes of stack arguments (ParamsLength
        /// 12 gives ret 12), CDecl leaves them to the caller, and other conventions get no ret
        /// here.
        /// </summary>
        private void EndFunction(Compiler Compiler, x86DataAllocator ContainerData)
        {
            var funcData = ArchData as x86FuncContainerData;

            if (funcData.StackAlloc > 0)
            {
                Compiler.Append("\tadd " + Arch.StackReg + ", " + funcData.StackAlloc + "\n");
            }

            PushPopRegs(Compiler, ContainerData, false, Type.Conv);

            if ((Type.Conv == CallConv.StdCall) || (Type.Conv == CallConv.AsCall))
            {
                if (funcData.ParamsLength > 0)
                {
                    Compiler.Append("\tret " + funcData.ParamsLength + "\n");
                }
                else
                {
                    Compiler.Append("\tret\n");
                }
            }
            else if (Type.Conv == CallConv.CDecl)
            {
                Compiler.Append("\tret\n");
            }
        }
        private void BeginFunction(Compiler Compiler, x86DataAllocator ContainerData, Dictionary<x86DataPosition, x86DataPosition> ParamsRegPos)
        {
            var funcData = ArchData as x86FuncContainerData;

            // Saved register count times RegSize; for example three saved registers with RegSize 8
            // give 24.
            funcData.PushedBytes = PushPopRegs(Compiler, ContainerData, true, Type.Conv) * Arch.RegSize;

            funcData.StackAlloc = ContainerData.StackAlloc;
            if (funcData.StackAlloc > 0)
            {
                // Adjusted with RegSize by Helper.AdjustVarPos before the sub, and EndFunction
                // adds back this same adjusted amount.
                funcData.StackAlloc = Helper.AdjustVarPos(funcData.StackAlloc, Arch.RegSize);
                Compiler.Append("\tsub " + Arch.StackReg + ", " + funcData.StackAlloc + "\n");
            }

            // Copies each spilled register parameter from its incoming register (key) to its new
            // place (value) before any body code runs.
            foreach (var param in ParamsRegPos)
            {
                Compiler.Append("\tmov " + param.Value + ", " + param.Key + "\n");
            }
        }
        /// <summary>
        /// Each pass resets placements and reallocates expression registers and locals. It then
        /// moves each register parameter whose register the body uses, or whose address is taken,
        /// to a new position. Another pass runs when a parameter releases a register still marked
        /// in UsedByParams, or when any expression needs a memory-to-memory move. More than 32
        /// passes throws.
        /// </summary>
        private Dictionary<x86DataPosition, x86DataPosition> CalcPositions(ref x86DataAllocator ContainerData)
        {
            var funcData = ArchData as x86FuncContainerData;

            Dictionary<x86DataPosition, x86DataPosition> paramsRegPos = null;
            Dictionary<LocalVariable, object> paramsRegPosBefore = null;

            // The registers the parameters arrive in; no spilled parameter is moved into one, as
            // that would destroy a parameter still to be moved.
            var paramRegs = funcData.UsedByParams == null ? null : funcData.UsedByParams.Copy();

            int iter = 0;
            bool changed = false;
            do
            {
                changed = false;

                Reset(this);
                CalcExprRegs();
                ContainerData = CalcLocals(this);

                if (AllocTmpRetVal)
                {
                    // Allocated after the locals, from the same allocator, so it cannot overlap
                    // them.
                    TmpRetVal.ArchData = ContainerData.Alloc(TmpRetVal.Type, null);
                }

                if (paramsRegPos == null)
                {
                    paramsRegPos = new Dictionary<x86DataPosition, x86DataPosition>();
                    paramsRegPosBefore = new Dictionary<LocalVariable, object>();

                    foreach (var param in Params)
                    {
                        // Snapshot of the positions CalcParamDataPos set, restored at the start of
                        // each later pass.
                        paramsRegPosBefore.Add(param, param.ArchData);
                    }
                }
                else
                {
                    paramsRegPos.Clear();

                    foreach (var param in Params)
                    {
                        param.ArchData = paramsRegPosBefore[param];
                    }
                }

                foreach (var param in Params)
                {
                    var regPos = param.ArchData as x86RegPosition;
                    // A register parameter whose register the body also uses is spilled to a new
                    // slot, and one whose address is taken to memory.
                    if ((regPos != null) && (ContainerData.UsedRegs[regPos.Index] > 0 || param.CanBeInReg == false))
                    {
                        var flags = param.CanBeInReg == false ? x86DataCalcPos.Memory : x86DataCalcPos.GRegMem;
                        var stackPos = ContainerData.Alloc(regPos.Size, regPos.Size, flags, paramRegs);
                        param.ArchData = stackPos;
                        paramsRegPos.Add(regPos, stackPos);
                        // Releasing a register still marked as holding a parameter lets the next
                        // allocation use it, so another pass is needed.
                        if (funcData.UsedByParams[regPos.Index] != 0)
                        {
                            changed = true;
                        }
                        funcData.UsedByParams[regPos.Index] = 0;
                    }
                }

                iter++;

                if (iter > 32)
                    throw new Exception("ERROR");

            } while (changed || (!ChkMem2Mem(this)));

            return paramsRegPos;
        }
        /// <summary>
        /// Called as each parameter gets its position; when that parameter is the hidden return
        /// reference, the named return value takes its type and position and counts as assigned.
        /// </summary>
        private void OnParamCalced(Variable Var)
        {
            if ((Var == RetVar) && (TmpRetVal != null))
            {
                TmpRetVal.PreAssigned = true;
                TmpRetVal.Type = Var.Type;
                TmpRetVal.ArchData = Var.ArchData;
            }
        }
        /// <summary>
        /// Under AsCall, the parameters chosen by EnumFirstAsCallParams go into registers in
        /// RegAllocSequence order and are recorded in UsedByParams. The rest, or all parameters
        /// under other conventions, go on the stack at increasing offsets adjusted with RegSize.
        /// The adjusted total becomes ParamsLength.
        /// </summary>
        protected void CalcParamDataPos()
        {
            var funcData = ArchData as x86FuncContainerData;

            var restParams = Params;

            if (Type.Conv == CallConv.AsCall)
            {
                funcData.UsedByParams = new x86RegList(Arch.RegCount);
                // A copy, so removing register parameters leaves Params itself intact.
                restParams = Params.ToList();
                int asCallPos = 0;

                Type[] paramTypes = new Type[Params.Count];
                for (int i = 0; i < Params.Count; i++)
                {
                    paramTypes[i] = Params[i].Type;
                }

                foreach (int index in Arch.EnumFirstAsCallParams(paramTypes, 0))
                {
                    var param = Params[index];
                    // The n-th chosen parameter takes the n-th register of the allocation
                    // sequence.
                    var reg = x86DataAllocator.RegAllocSequence[asCallPos];
                    funcData.UsedByParams.SetUsed(reg, param.Type.Size);
                    param.ArchData = new x86RegPosition(Arch, param.Type.Size, reg, false);
                    OnParamCalced(param);
                    restParams.Remove(param);
                    asCallPos++;
                }
            }

            {
                int pos = 0;
                foreach (var param in restParams)
                {
                    pos = Helper.AdjustVarPos(pos, Arch.RegSize);
                    var size = param.Type.Size;
                    param.ArchData = new x86StackPosition(this, size, pos, true);
                    OnParamCalced(param);
                    pos += size;
                }

                pos = Helper.AdjustVarPos(pos, Arch.RegSize);
                funcData.ParamsLength = pos;
            }
        }
    }
}
