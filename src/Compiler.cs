/*
 * Gathers the instructions of one function or data section and turns them into assembly text.
 * Code, labels and jumps are appended in order, and Append(Compiler) merges another compiler's
 * list together with its removable labels and jump replacements. Optimize must run before
 * GetAssembly for its changes to show: it marks jumps and labels Skip or splices in replacement
 * code, and GetAssembly then writes every instruction not marked Skip. Declare writes one data
 * directive, and the abstract members leave the target's syntax and the code for expressions and
 * conditions to a derived class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Compilers
{
    /// <summary>
    /// Collects the output of one function or data section as a list of instructions: text, labels
    /// and jumps. A jump to a label registered with SetJumpReplacing is replaced by the code that
    /// the label's function writes, when the code is optimized.
    /// </summary>
    public abstract class Compiler
    {
        public CompilerState State;
        public IdContainer Container;
        public List<Instruction> Instructions = new List<Instruction>();

        /// <summary>
        /// Code writer for each label; Optimize calls it in place of each remaining jump to that
        /// label. A later registration for the same label overwrites the earlier one, also when it
        /// comes in through Append.
        /// </summary>
        Dictionary<int, ReplaceJumpsFunc> JumpReplacing = new Dictionary<int, ReplaceJumpsFunc>();
        HashSet<LabelInstruction> RemovableLabels = new HashSet<LabelInstruction>();

        public Compiler(CompilerState State)
        {
            this.State = State;
        }

        #region ====== Code ======

        public void Append(string Code)
        {
            Instructions.Add(new StrInstruction(Code));
        }

        public void Append(Instruction Instruction)
        {
            Instructions.Add(Instruction);
        }

        public void Append(Compiler Compiler)
        {
            // The instruction objects themselves are shared, so a Skip set on them later shows in
            // both lists.
            Instructions.AddRange(Compiler.Instructions);
            RemovableLabels.UnionWith(Compiler.RemovableLabels);
            foreach (var Item in Compiler.JumpReplacing)
                JumpReplacing[Item.Key] = Item.Value;
        }

        /// <summary>
        /// A removable label is dropped by Optimize when no jump leads to it.
        /// </summary>
        public void Label(int Label, bool Removable = false)
        {
            LabelInstruction Instruction = new LabelInstruction(Label);
            if (Removable) RemovableLabels.Add(Instruction);
            Instructions.Add(Instruction);
        }

        public void Label(string Label)
        {
            Append(LabelStr(Label));
        }

        public void Jump(int Label)
        {
            Instructions.Add(new ReplaceableJumpInstruction(Label));
        }

        public void SetJumpReplacing(int Label, ReplaceJumpsFunc Func)
        {
            JumpReplacing[Label] = Func;
        }

        #endregion
        #region ====== Optimize and output ======

        /// <summary>
        /// Leaves out the jumps to the label right after them, puts the registered code in place of
        /// the other jumps to its label, and leaves out the removable labels that nothing jumps to.
        /// </summary>
        public void Optimize()
        {
            // Runs first so that a jump falling straight into its own label is skipped rather than
            // expanded into replacement code.
            SkipJumpsToNext();
            for (int i = 0; i < Instructions.Count; i++)
            {
                ReplaceableJumpInstruction Jump = Instructions[i] as ReplaceableJumpInstruction;
                ReplaceJumpsFunc Func;
                if (Jump == null || Jump.Skip || !JumpReplacing.TryGetValue(Jump.Label, out Func)) continue;

                // Each replacement is written into a fresh compiler for the same state and
                // container, so its instructions can be spliced in as one block.
                Compiler Comp = State.Arch.CreateCompiler(State, Container);
                Func(Comp);

                Instructions.RemoveAt(i);
                Instructions.InsertRange(i, Comp.Instructions);
                RemovableLabels.UnionWith(Comp.RemovableLabels);
                // Moves past the inserted code, which is not scanned for further replacement. A
                // jump at 5 replaced by 3 instructions leaves i at 7, and the loop resumes at 8;
                // with no instructions, i drops to 4 and the loop resumes at 5, the next original
                // instruction.
                i += Comp.Instructions.Count - 1;
            }
            // Inserted code may end in a jump to the label that follows it, so this runs again.
            SkipJumpsToNext();

            // A removable label stays only when some jump that is not skipped names it.
            HashSet<int> Targets = new HashSet<int>();
            foreach (JumpInstruction Jump in Instructions.OfType<JumpInstruction>())
                if (!Jump.Skip) Targets.Add(Jump.Label);
            foreach (LabelInstruction Label in RemovableLabels)
                if (!Targets.Contains(Label.Label)) Label.Skip = true;
        }

        void SkipJumpsToNext()
        {
            for (int i = 0; i < Instructions.Count; i++)
            {
                JumpInstruction Jump = Instructions[i] as JumpInstruction;
                if (Jump == null) continue;
                // Looks across the whole run of labels that directly follows the jump: in "jmp L3;
                // L2:; L3:" the jump is skipped, while any other instruction in between ends the
                // search.
                for (int j = i + 1; j < Instructions.Count && Instructions[j] is LabelInstruction Next; j++)
                    if (Next.Label == Jump.Label) { Jump.Skip = true; break; }
            }
        }

        public string GetAssembly()
        {
            StringBuilder Builder = new StringBuilder();
            foreach (Instruction Instruction in Instructions)
                if (!Instruction.Skip) Builder.Append(Instruction.GetCode(this));
            return Builder.ToString();
        }

        #endregion
        #region ====== Data ======

        /// <summary>
        /// Declares one value of the type; a null Data leaves it undefined.
        /// </summary>
        public void Declare(Type Type, ConstData Data)
        {
            Type RealType = Type.RealType;
            // An enum is written as its value type.
            if (RealType is EnumType) RealType = (RealType as EnumType).TypeOfValues.RealType;

            NumberType Number = RealType as NumberType;
            // A number type with its own directive keeps it; any other type gets a directive
            // chosen by its size.
            string Directive = Number != null && Number.Code != null ? Number.Code :
                x86Architecture.GetDataTypeString(RealType.Size);

            string Value = "?";
            if (Data != null)
            {
                if (RealType is FloatType)
                {
                    Value = Data.CDoubleData.ToString("R", CultureInfo.InvariantCulture);
                    // Makes the text read as a floating value: "1" becomes "1.0" and "1E+20"
                    // becomes "1.0E+20".
                    if (!Value.Contains('.'))
                        Value = Value.Contains('E') ? Value.Replace("E", ".0E") : Value + ".0";
                }
                else Value = Data.GetDefString(0, RealType.Size);
            }

            Append("\t" + Directive + " " + Value + "\n");
        }

        #endregion
        #region ====== Architecture ======

        public abstract string JumpStr(string Label);
        public abstract string LabelStr(string Label);
        public abstract void DeclareUnknownBytes(int Bytes);
        public abstract void DeclareLabelPtr(string Label);
        public abstract void DeclareLabelPtr(int Label);

        public abstract void GetConditionCode(ExpressionNode Condition, CondBranch Then, CondBranch Else,
            bool ThenAllPathJumpAway = false, bool LinkedNodesCalced = false, int NextLabel = -1);
        public abstract void CalcCondAsmCode(ExpressionNode Node, int Then, int Else, Operator PrewOp, bool Last,
            bool LinkedNodesCalced = false);
        public abstract void GetExprCode(ExpressionNode Node);
        public abstract bool Compile(CompilerState State, PString[] Lines);

        #endregion
    }
}
