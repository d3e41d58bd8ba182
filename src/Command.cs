/*
 * Defines the statement nodes of a function body and the two passes they take part in: a path
 * check and code emission. The path check runs through ChkCodeRec. It returns true when control
 * cannot fall through to the next command, marks reached commands, and records assigned variables
 * in the CodeChkData it is handed. Goto and break carry that check on from the place they lead to.
 * Code emission runs through GetAsmCode, which writes labels, jumps and condition code through the
 * Compiler, taking label indices from State.NextLabelIndex. Conditions and loops also report which
 * of their scopes can run when their conditions are known constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    /// <summary>
    /// Base of every statement; as an IdContainer it can hold declarations, which become local
    /// variables of this command.
    /// </summary>
    public abstract class Command : IdContainer
    {
        public PString Code;
        public bool ChkUnreachable = true;
        /// <summary>
        /// Starts true and is cleared when the path check reaches the command; InitCodeChk sets it
        /// again before a check.
        /// </summary>
        public bool Unreachable = true;
        /// <summary>
        /// Goto and break resume the path check at CommIndex + 1 of the parent scope, which is the
        /// command right after this one.
        /// </summary>
        public int CommIndex = 0; // Index to the command in the parent scope

        public Command(IdContainer Parent) : base(Parent)
        {            
        }

        public override MultiPlugIn GetPlugIn()
        {
            return new LocalPlugIn(this);
        }

        /// <summary>
        /// A declaration inside a command becomes a LocalVariable owned by this command; when
        /// modifiers are given and cannot be applied, null is returned and the variable is dropped.
        /// </summary>
        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            LocalVariable Var = new LocalVariable(this, Name, Type);
            if(Mods != null && !Mods.Apply(this, Var)) // Apply Modifieres
                return null;
            return Var;            
        }


        /// <summary>
        /// Only children that are CodeScopeNode are yielded, in EnumChildren order; these are the
        /// nested blocks that the path check and the default GetRunScopes walk.
        /// </summary>
        public virtual IEnumerable<CodeScopeNode> EnumScopes
        {
            get 
            {
                foreach(IdContainer Child in EnumChildren)
                {
                    CodeScopeNode Scope = Child as CodeScopeNode;
                    if(Scope != null)
                        yield return Scope;
                }    
            }
        }

        /// <summary>
        /// The expressions this command evaluates itself, not those of nested scopes; they get data
        /// placement and take part in the assignment check.
        /// </summary>
        public abstract IEnumerable<ExpressionNode> EnumExpressions {get;}

        public virtual void GetAsmCode(Compiler Compiler)
        {
        }

        /// <summary>
        /// The default treats every nested scope as run: all are yielded for RunScopes true and
        /// none for false. Conditions and loops override this when a condition is known.
        /// </summary>
        public virtual IEnumerable<CodeScopeNode> GetRunScopes(bool RunScopes = true)
        {
            if(RunScopes)
                foreach(CodeScopeNode Scope in EnumScopes)
                    yield return Scope;
        }


        /// <summary>
        /// Each own expression gets its data placement from the architecture before the base class
        /// handles the children.
        /// </summary>
        public override void CalcExprRegs()
        {
            foreach(ExpressionNode Node in EnumExpressions)
                State.Arch.CalcExprDataPos(State, this, Node);
            base.CalcExprRegs();
        }        

        /// <summary>
        /// The base always receives true whatever the argument, so the children start out
        /// unreachable; only this command's own flag takes the argument.
        /// </summary>
        public override void InitCodeChk(bool Unreachable = true)
        {
            base.InitCodeChk(true);
            this.Unreachable = Unreachable;
        }

        /// <summary>
        /// Returns true when every path through this command jumps away and false when control may
        /// fall through; Succeeded is only ever set to false, never back to true.
        /// </summary>
        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {
            base.ChkCodeRec(Data, ref Succeeded);
            foreach(ExpressionNode Node in EnumExpressions) // Mark all assigned variables as assiged in codechk
            {
                NodeVariables Vars = Node.Vars;

                foreach(IdExpressionNode IdNode in Vars.AssignedIds)
                {
                    // Each assigned identifier is recorded in Data, so later commands on the same
                    // path see it as assigned.
                    Data.OnAssign(State, IdNode.Id, IdNode);
                }

                foreach(IdExpressionNode IdNode in Vars.UsedBeforeAssignIds)
                {
                    // An error is raised only when Data has no record of the identifier and it is
                    // a local variable that is not PreAssigned; identifiers of any other kind
                    // pass.
                    ChkAssignedId CheckId = Data.GetId(IdNode.Id);
                    if(CheckId == null)
                    {
                        LocalVariable Var = IdNode.Id as LocalVariable;
                        if(Var != null && !Var.PreAssigned)
                        {
                            State.Messages.Add(MessageId.UnassignedVar, IdNode.Code);
                            Succeeded = false;
                        }
                    }
                }                
            }

            // The command counts as reached from here on. Nested scopes are checked in order, and
            // the first one whose paths all jump away ends the check with true, leaving later
            // scopes unchecked by this call.
            this.Unreachable = false;
            foreach(CodeScopeNode Scope in EnumScopes)
            {
                if(Scope.ChkCodeRec(Data, ref Succeeded))
                    return true;
            }
            return false;            
        }
    }


    public class EmptyCommand : Command
    {
        public EmptyCommand(IdContainer Parent) : base(Parent)
        {            
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield break; }
        }
    }


    public class LabelCommand : Command
    {
        public int Label;
        public LabelCommand(IdContainer Parent, int Label) : base(Parent)
        {
            this.Label = Label;
        }

        /// <summary>
        /// Writes this command's label index at the current place in the output.
        /// </summary>
        public override void GetAsmCode(Compiler Compiler)
        {
            Compiler.Label(Label);
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield break; }
        }
    }







    public abstract class JumpCommand : Command
    {
        public int Label;
        /// <summary>
        /// Guard set while a goto or break follows its path, so a path that comes back to the same
        /// jump stops there instead of recursing without end.
        /// </summary>
        public bool CodeChk = false;
        public JumpCommand(IdContainer Parent, int Label) : base(Parent)
        {
            this.Label = Label;
        }

        public override void GetAsmCode(Compiler Compiler)
        {
            Compiler.Jump(Label);
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield break; }
        }
    }


    public class GotoCommand : JumpCommand
    {
        public LabelCommand JumpTo;
        public PString LabelName;
        /// <summary>
        /// Passes -1 as the label index; the path check follows JumpTo, which must be set before
        /// ChkCodeRec runs.
        /// </summary>
        public GotoCommand(IdContainer Parent, PString LabelName) : base(Parent, -1)
        {
            this.LabelName = LabelName;
        }

        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {
            base.ChkCodeRec(Data, ref Succeeded);
            if(!CodeChk)
            {
                Unreachable = false;
                CodeChk = true;
                CodeScopeNode Scope = JumpTo.Parent as CodeScopeNode;
                // The check resumes at the label's own position in its scope with the same Data,
                // so assignments made before the goto count after the label.
                bool JumpsAway = Scope.ChkCodeRec(Data, JumpTo.CommIndex, ref Succeeded);
                // The commands that hold the label are reached too. Where the label's block falls
                // through, the path goes on after them; a loop may run its whole body again.
                for(Command Holder = Scope.GetScope<Command>(); Holder != null; Holder = Holder.Parent.GetScope<Command>())
                {
                    // Each enclosing command, up to the outermost one, is marked reached.
                    Holder.Unreachable = false;
                    // When the holder is a loop, its whole check is run again and that result
                    // replaces JumpsAway.
                    if(Holder is LoopCommand)
                        JumpsAway = Holder.ChkCodeRec(Data, ref Succeeded);
                    if(!JumpsAway)
                        JumpsAway = (Holder.Parent as CodeScopeNode).ChkCodeRec(Data, Holder.CommIndex + 1, ref Succeeded);
                }
                // Cleared so that a later, separate path can follow this goto again.
                CodeChk = false;                
            }
            // A goto never falls through to the next command, so true is returned even when the
            // guard skipped the walk.
            return true;
        }
    }

    public class BreakCommand : JumpCommand
    {
        public BreakCommand(IdContainer Parent, int Label) : base(Parent, Label)
        {
        }

        /// <summary>
        /// Unlike goto, the base check is not run here.
        /// </summary>
        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {            
            if(!CodeChk)
            {
                Unreachable = false;
                CodeChk = true;
                // The nearest enclosing breakable command is flagged so its loop check knows a
                // break exists, and the path goes on from the command after it in that command's
                // parent scope.
                BreakableCommand Com = GetScope<BreakableCommand>();
                Com.BreakReached = true;
                CodeScopeNode Scope = Com.Parent as CodeScopeNode;
                Scope.ChkCodeRec(Data, Com.CommIndex + 1, ref Succeeded);
                CodeChk = false;
            }
            // Returns true: the commands after the break in its own block are not reached through
            // it.
            return true;
        }
    }


    public class ContinueCommand : JumpCommand
    {
        public ContinueCommand(IdContainer Parent, int Label) : base(Parent, Label)
        {
        }

        /// <summary>
        /// Continue marks itself reachable, tells its loop that the loop condition is reached, and
        /// reports no fall-through; the loop condition is not followed again here.
        /// </summary>
        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {
            Unreachable = false;
            CodeChk = true;
            GetScope<BreakableCommand>().ContinueReached = true;
            return true;
        }
    }

    public class RetCommand : JumpCommand
    {
        public bool Chk;
        public RetCommand(IdContainer Parent, int Label, bool Chk) : base(Parent, Label)
        {
            this.Chk = Chk;
        }      

        /// <summary>
        /// With Chk set, the function's return members are checked against Data as it stands at
        /// this return; a null RetMembers skips that check. A return always ends the path.
        /// </summary>
        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {
            base.ChkCodeRec(Data, ref Succeeded);
            if(Chk)
            {
                FuncScopeNode Func = FuncScope;
                if(Func.RetMembers != null && !Func.ChkRetMembers(Data, Code))
                    Succeeded = false;
            }
            return true;
        }
    }








    /// <summary>
    /// An if / else-if / else chain, also the base of switch, made of CondPart entries in order; a
    /// part with no condition is kept last.
    /// </summary>
    public class ConditionCommand : Command
    {        
        /// <summary>
        /// Label placed after the whole chain in GetAsmCode and handed to the compiler for each
        /// part whose condition is unknown.
        /// </summary>
        private int NextLabel;
        public List<CondPart> Conditions = new List<CondPart>();
        public CondPart LastCondition
        {
            get 
            {
                if(Conditions.Count > 0)
                    return Conditions[Conditions.Count-1];
                return null;
            }
        }

        public ConditionCommand(IdContainer Parent) : base(Parent)
        {            
        }
        
        /// <summary>
        /// Checks one branch on its own copy of Data, so assignments made in one branch are not
        /// seen by a sibling; the copy is kept in Datas for the later intersection.
        /// </summary>
        static bool ChkCodeRec(CodeScopeNode Scope, CodeChkData Data, List<CodeChkData> Datas, ref bool Succeeded)
        {
            bool JumpsAway = true;
            CodeChkData NewData = Data.Copy();
            if(!Scope.ChkCodeRec(NewData, ref Succeeded))
                JumpsAway = false;
            Datas.Add(NewData);
            return JumpsAway;
        }

        /// <summary>
        /// Each branch is checked separately. Only once a final else or default exists is every path
        /// covered, so only then are the variables assigned in all branches added to the caller's
        /// data.
        /// </summary>
        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {
            Unreachable = false;
            List<CodeChkData> Datas = new List<CodeChkData>();            
            bool Result = true;

            // Parts are checked in order, and the loop returns at the first part that has an Else
            // or no condition.
            foreach(CondPart Cond in Conditions)
            {
                if(!ChkCodeRec(Cond.Then, Data, Datas, ref Succeeded))
                    Result = false;
                // A part with no condition, a switch's default, closes the chain as an else does.
                if(Cond.Else != null || Cond.Condition == null)
                {
                    if(Cond.Else != null && !ChkCodeRec(Cond.Else, Data, Datas, ref Succeeded))
                        Result = false;
                    // Only variables assigned in every branch copy are added. For example, x
                    // assigned in both then and else, but y only in then, adds x alone.
                    Data.Vars.AddRange(CodeChkDataExtensions.Intersect(Datas).Vars);

                    // Result is true only when no branch falls through. Without an else or a
                    // default, the command always reports that control may continue.
                    return Result;
                }
            }
            return false;
        }

        /// <summary>
        /// The architecture is told of the new part first. It goes before a trailing part without a
        /// condition, so the else or default stays last: [A, default] plus B gives [A, B, default].
        /// </summary>
        public CondPart CreateCondition()
        {
            CondPart Con = new CondPart(this);
            State.Arch.OnNewContainer(Con);
            CondPart LastCon = LastCondition;
            if(LastCon != null && LastCon.Condition == null)
                Conditions.Insert(Conditions.Count-1, Con);
            else 
                Conditions.Add(Con);
            return Con;
        }

        public bool HasElseNIf()
        {
            CondPart Condition = LastCondition;
            return Condition == null || Condition.Condition == null || Condition.Else != null;
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get 
            {
                foreach(CondPart Part in Conditions)
                {
                    if(Part.Condition != null)
                        yield return Part.Condition;
                }
            }
        }

        public override IEnumerable<IdContainer> EnumChildren
        {
            get 
            {
                return Conditions;
            }
        }

        /// <summary>
        /// Returns what runs when the part's condition is false: its Else scope, the index of the
        /// next part boxed as an int, or null for the last part without an else.
        /// </summary>
        private object GetElse(CondPart Part, int Index)
        {
            if(Part.Else != null)
                return Part.Else;                
            if(Index < Conditions.Count-1)
                return Index+1;   
            return null;
        }


        private void CalcElse(Compiler Comp, CondPart Part, int Index)
        {
            if(Part.Else != null)
                Part.Else.GetAsmCode(Comp);
            else if(Index < Conditions.Count - 1)
                CalcAsmCode(Comp, Index+1);
        }


        /// <summary>
        /// Wraps a scope or a part index in a branch that emits that code when called; any other
        /// object throws.
        /// </summary>
        CondBranch GetDefCondBranch(object Obj)
        {
            CodeCondBranchFunc Func = null;
            if(Obj is CodeScopeNode)
            {
                CodeScopeNode Scope = Obj as CodeScopeNode;
                Func = (Comp) => 
                {
                    Scope.GetAsmCode(Comp);
                };
            }
            else if(Obj is int)
            {
                if(Func == null)
                    Func = (Comp) => 
                    {
                        CalcAsmCode(Comp, (int)Obj);
                    };
            }
            else
                throw new Exception("ERROR");

            return new CodeCondBranch(Func);
        }

        /// <summary>
        /// Returns the sole command of a scope that has exactly one command, otherwise null; the
        /// result is handed to the architecture when it builds branches.
        /// </summary>
        Command GetCommand(Object Obj)
        {
            if(!(Obj is CodeScopeNode))
                return null;

            CodeScopeNode Scope = Obj as CodeScopeNode;

            if(Scope.Commands.Count != 1)
                return null;

            return Scope.Commands[0];
        }

        /// <summary>
        /// Emits part Index and, through its false side, every part after it. A part without a
        /// condition counts as True.
        /// </summary>
        void CalcAsmCode(Compiler Compiler, int Index)
        {
            CondPart Part = Conditions[Index];
            ConditionRes Cond = ConditionRes.True;
            if(Part.Condition != null)
                Cond = Part.Condition.ConditionResult;            
            switch(Cond)
            {
                case ConditionRes.Unknown: // Only one can be unknown because: True -> Rest = Unknown; False -> Rest = False
                    object Else = GetElse(Part, Index);

                    ExpressionNode ExprNode = Part.Condition;                    

                    Command ScopeThen = GetCommand(Part.Then);
                    Command ScopeElse = GetCommand(Else);

                    // The architecture may supply its own branches and may replace ExprNode, which
                    // is why ExprNode is passed by ref. Missing branches fall back to plain code
                    // for the scope or the next part. With no else and no later part, the false
                    // branch stays null.
                    CondBranch[] Branches = State.Arch.GetBraches(Compiler, GlobalScope, ScopeThen, ScopeElse, ref ExprNode);

                    if(Branches[0] == null)
                        Branches[0] = GetDefCondBranch(Part.Then);
                    if((Branches[1] == null) && (Else != null))
                        Branches[1] = GetDefCondBranch(Else);

                    Compiler.GetConditionCode(ExprNode, Branches[0], Branches[1], Part.Then.AllPathJumpAway, false, NextLabel);                    

                    break;
                // A known-true part emits only its Then block; the parts after it are not emitted
                // at all.
                case ConditionRes.True:
                    Part.Then.GetAsmCode(Compiler);
                    break;
                // A known-false part emits nothing of its own and goes on to its else or the next
                // part.
                case ConditionRes.False:
                    CalcElse(Compiler, Part, Index);
                    break;
            }

        }

        /// <summary>
        /// The label goes after all parts, so every branch has a common end.
        /// </summary>
        public override void GetAsmCode(Compiler Compiler)
        {
            NextLabel = State.NextLabelIndex;
            CalcAsmCode(Compiler, 0);
            Compiler.Label(NextLabel);
        }









        
        
        /// <summary>
        /// Yields the scopes that may run (RunScopes true) or that never run (false). After the
        /// first part known to be true, Run is cleared and every later part is treated as false.
        /// </summary>
        public override IEnumerable<CodeScopeNode> GetRunScopes(bool RunScopes = true)
        {
            bool Run = true;
            foreach(CondPart Cond in Conditions)
            {
                ConditionRes Res = ConditionRes.False;
                if(Run)
                {
                    if(Cond.Condition == null)
                        Res = ConditionRes.True;
                    else
                        Res = Cond.Condition.ConditionResult;
                }

                // Example: with parts whose results are Unknown, True and Unknown, the first Then
                // may run and the second is True and clears Run. The third is then taken as False
                // and reported as never running.
                if(Res == ConditionRes.True && Run)
                    Run = false;
            
                if((Res != ConditionRes.False) == RunScopes)
                    yield return Cond.Then;
                // An Else can run only while Run is still set and this part is not known true.
                if((Res != ConditionRes.True && Run) == RunScopes && Cond.Else != null)
                    yield return Cond.Else;
            }
        }

        public override IEnumerable<CodeScopeNode> EnumScopes
        {
            get 
            {
                foreach(CondPart Cond in Conditions)
                {
                    yield return Cond.Then;
                    if(Cond.Else != null)
                        yield return Cond.Else;
                }
            }
        }
    }

    public class SwitchCommand : ConditionCommand
    {
        public ExpressionNode Node;

        public SwitchCommand(IdContainer Parent) : base(Parent)
        {            
        }
    }

    /// <summary>
    /// One branch of a ConditionCommand. A null Condition marks the else or default part, and Else,
    /// when set, is the block for the false side.
    /// </summary>
    public class CondPart : IdContainer
    {
        public ExpressionNode Condition;
        public CodeScopeNode Then, Else;

        public CondPart(ConditionCommand Parent) : base(Parent)
        {
        }

        public override IEnumerable<IdContainer> EnumChildren
        {
            get 
            {
                yield return Then;
                if(Else != null)
                    yield return Else;
            }
        }

        public override MultiPlugIn GetPlugIn()
        {
            return new LocalPlugIn(this);
        }

        /// <summary>
        /// Declarations here become locals owned by the part, as in Command.CreateVariable.
        /// </summary>
        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            LocalVariable Var = new LocalVariable(this, Name, Type);
            if(Mods != null && !Mods.Apply(this, Var)) // Apply Modifieres
                return null;
            return Var;            
        }
    }








    public abstract class BreakableCommand : Command
    {
        public int BreakLabel, ContinueLabel;
        // Set when the path check reaches a break or a continue of this command.
        public bool BreakReached, ContinueReached;
        public BreakableCommand(IdContainer Parent) : base(Parent)
        {
            // Both labels are taken at construction, BreakLabel first; the loop's code places
            // them.
            BreakLabel = State.NextLabelIndex;
            ContinueLabel = State.NextLabelIndex;
        } 

    }


    public class LoopCommand : BreakableCommand
    {
        public CodeScopeNode InnerScope;

        public LoopCommand(IdContainer Parent) : base(Parent)
        {            
        }

        /// <summary>
        /// InnerScope comes before the inherited children, so it is the first scope the path check
        /// walks.
        /// </summary>
        public override IEnumerable<IdContainer> EnumChildren
        {
            get 
            { 
                yield return InnerScope;
                foreach(IdContainer Child in base.EnumChildren)
                    yield return Child;
            }
        }


        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield break; }
        }

        /// <summary>
        /// A while or for loop can always end through its condition, a do-while once its body falls
        /// through or continues; the endless loop ends only through a break, which checks on from
        /// the command after the loop.
        /// </summary>
        public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
        {
            bool BodyJumpsAway = base.ChkCodeRec(Data, ref Succeeded);
            WhileCommand While = this as WhileCommand;
            // Example: while (x) {} returns false because its condition may end it. In do { break;
            // } while (x) the body jumps away and has no continue, so the result is !BreakReached,
            // which is false.
            if(While != null && (!While.DoWhile || !BodyJumpsAway || ContinueReached))
                return false;
            return !BreakReached;
        }

        /// <summary>
        /// Layout: ContinueLabel, then the body, then a jump back to ContinueLabel, then
        /// BreakLabel.
        /// </summary>
        public override void GetAsmCode(Compiler Compiler)
        {
            Compiler.Label(ContinueLabel);
            if(InnerScope != null)
                InnerScope.GetAsmCode(Compiler);            
            Compiler.Jump(ContinueLabel);
            Compiler.Label(BreakLabel);
        }
    }

    public class WhileCommand : LoopCommand
    {
        public ExpressionNode Condition;
        public bool DoWhile;
        private ConditionRes _WillRun; 
        private bool _WillRun_Calced = false;
        public ConditionRes WillRun 
        { 
            get 
            {
                if(!_WillRun_Calced)
                    _WillRun = WillInnerScopeRun();
                return _WillRun;
            }
        }
        public WhileCommand(IdContainer Parent, ExpressionNode Condition, bool DoWhile = false) : base(Parent)
        {
            this.Condition = Condition;
            this.DoWhile = DoWhile;
        }


        /// <summary>
        /// UseAbove starts true when the condition's top operator is Or and is inverted when
        /// JumpIfNot is false. Then is the body label and BreakLabel the exit passed to the
        /// compiler.
        /// </summary>
        void GetConditionCode(bool JumpIfNot, int Then, Compiler Compiler)
        {
            bool UseAbove = Condition is OpExpressionNode && (Condition as OpExpressionNode).Operator == Operator.Or;
            if(!JumpIfNot)
                UseAbove = !UseAbove;            
            Compiler.CalcCondAsmCode(Condition, Then, BreakLabel, Operator.Nothing, UseAbove, false);
        }

        /// <summary>
        /// ChkFirst puts the test before the body, as in while; otherwise the body runs once before
        /// the first test, as in do-while. A condition known to be false before the body emits
        /// nothing, not even the labels.
        /// </summary>
        public void GetAsmCodeWExp(Compiler Compiler, ExpressionNode Loop = null, bool ChkFirst = true)
        {
            if(ChkFirst && WillRun == ConditionRes.False)
                return;

            // Then labels the start of the body and Cond the test; both are fresh indices.
            int Then = State.NextLabelIndex;
            int Cond = State.NextLabelIndex;

            // Registered with the compiler for label Cond. The function writes a copy of the test
            // followed by a jump to BreakLabel when the test comes first, or to Then when it comes
            // last.
            ReplaceJumpsFunc ReplaceFunc = (C) => 
            {
                GetConditionCode(!ChkFirst, Then, C);
                if(ChkFirst)
                    C.Jump(BreakLabel);
                else
                    C.Jump(Then);
            };
            Compiler.SetJumpReplacing(Cond, ReplaceFunc);

            // Test first: Cond, test, Then, body, ContinueLabel, Loop, jump to Cond, BreakLabel.
            // Test last: Then, body, ContinueLabel, Loop, Cond, test, BreakLabel. ContinueLabel
            // sits before Loop, so a continue still runs the step expression.
            if(ChkFirst)
            {
                Compiler.Label(Cond);
                GetConditionCode(ChkFirst, Then, Compiler);
            }            
            Compiler.Label(Then);
            if(InnerScope != null)
                InnerScope.GetAsmCode(Compiler);            
            Compiler.Label(ContinueLabel);
            if(Loop != null)
                Compiler.GetExprCode(Loop);
                
            if(!ChkFirst)
            {
                Compiler.Label(Cond);
                GetConditionCode(ChkFirst, Then, Compiler);
            }
            else 
                Compiler.Jump(Cond);
            Compiler.Label(BreakLabel);
        }

        public virtual ConditionRes WillInnerScopeRun()
        {
            return Condition.ConditionResult;
        }

        /// <summary>
        /// A do-while body always runs at least once; a while body runs unless its condition is
        /// known false.
        /// </summary>
        public override IEnumerable<CodeScopeNode> GetRunScopes(bool RunScopes = true)
        {
            if(RunScopes)
            {
                if(DoWhile || WillRun != ConditionRes.False)
                    yield return InnerScope;
            }
            else
            {
                if(!DoWhile && WillRun == ConditionRes.False)
                    yield return InnerScope;
            }
        }

        public override void GetAsmCode(Compiler Compiler)
        {
            // A do-while gets the test after its body.
            GetAsmCodeWExp(Compiler, null, !DoWhile);
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield return Condition; }
        }
    }











    public class ForCommand : WhileCommand
    {
        public ExpressionNode Loop;
        public ExpressionNode Init;
        public bool WillRunCalced;

        public ForCommand(IdContainer Parent, ExpressionNode Condition, ExpressionNode Loop, ExpressionNode Init) : base(Parent, Condition, false)
        {
            this.Loop = Loop;
            this.Init = Init;
        }



        public override void GetAsmCode(Compiler Compiler)
        {
            // Init is emitted once, before any loop label.
            if(Init != null)
                Compiler.GetExprCode(Init);

            // When the first test is known true, the test is placed after the body, so that first
            // test is skipped; otherwise the test comes first.
            GetAsmCodeWExp(Compiler, Loop, WillInnerScopeRun() != ConditionRes.True);
        }

        /// <summary>
        /// Goes beyond the base result for one shape only. Init assigns a constant free of
        /// identifiers to a variable, and the condition compares that same variable, on the left,
        /// with a constant using a relational or equality operator. For i = 0; i &lt; 10 this folds
        /// 0 &lt; 10 and gives True; anything else is Unknown.
        /// </summary>
        public override ConditionRes WillInnerScopeRun()
        {
            ConditionRes BaseRes = base.WillInnerScopeRun();
            if(BaseRes != ConditionRes.Unknown)
                return BaseRes;
            ExpressionNode Right = null;
            Variable Var = null;
            
            if(Init is OpExpressionNode)
            {
                OpExpressionNode OpInit = Init as OpExpressionNode;
                if(OpInit.Operator == Operator.Assignment)
                {
                    List<ExpressionNode> Childs = OpInit.Children;
                    Right = Childs[1];
                    OpInit.GetAssignVar( ref Var);                    
                }                            
            }

            if(Var != null && !Right.IdUsed())            
            {
                ConstExpressionNode RightConst = Right as ConstExpressionNode;
                if(RightConst == null)
                    return ConditionRes.Unknown;

                if(!(Condition is OpExpressionNode))
                    return ConditionRes.Unknown;
                OpExpressionNode OpCond = Condition as OpExpressionNode;
                Operator O = OpCond.Operator;
                List<ExpressionNode> Childs = OpCond.Children;
                
                if(!Operators.IsRelEqualityOp(O))
                    return ConditionRes.Unknown;

                IdExpressionNode Id = Childs[0] as IdExpressionNode;
                if(Id == null || Id.Id != Var)
                    return ConditionRes.Unknown;

                ConstExpressionNode CondConst = Childs[1] as ConstExpressionNode;
                if(CondConst == null)
                    return ConditionRes.Unknown;

                // The comparison is rebuilt from the two constants and folded by
                // ConstExpressionNode.DoOps.
                List<ExpressionNode> NewChilds = new List<ExpressionNode>(){RightConst, CondConst};
                OpExpressionNode NewOp = new OpExpressionNode(O, NewChilds, null);
                ConstExpressionNode Result = ConstExpressionNode.DoOps(this, NewOp);                

                return Result.ConditionResult;

            }

            return ConditionRes.Unknown;
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get 
            { 
                yield return Loop; 
                yield return Init; 
                yield return Condition;
            }
        }
    }

    public class ExpressionCommand : Command
    {
        public ExpressionNode Expression;
        public ExpressionCommand(IdContainer Parent, ExpressionNode Expression) : base(Parent)
        {
            this.Expression = Expression;
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield return Expression; }
        }

        public override void GetAsmCode(Compiler Compiler)
        {
            Compiler.GetExprCode(Expression);
        }
    }



    public class AsmCommand : Command
    {
        public List<object> List = new List<object>(); // Strings or expression nodes
        public AsmCommand(IdContainer Parent) : base(Parent)
        {
        }

        /// <summary>
        /// Splits the text at each $: the text before it is kept as a string and the next word is
        /// resolved as an identifier. For example, "mov $x, 1" gives ["mov ", node for x, ", 1"].
        /// An identifier that is not found, or that names a type, makes the result false, and
        /// parsing goes on.
        /// </summary>
        public bool Process(CompilerState State, PString AsmCode)
        {
            bool Ret = true;
            int PresIndex = AsmCode.IndexOf('$');

            MultiPlugIn PlugIn = GetPlugIn();

            while(PresIndex != -1)
            {
                // Text before the $ is kept as it is, and scanning goes on after the $.
                List.Add(AsmCode.String.Substring(0, PresIndex));
                AsmCode = AsmCode.Substring(PresIndex + 1);

                PString Word = AsmCode.Word();
                PlugIn.Begin();
                ExpressionNode Node = PlugIn.NewNode(new StrExpressionNode(Word));
                if(!(Node is IdExpressionNode) || (Node as IdExpressionNode).Id is Type)
                {
                    State.Messages.Add(MessageId.AsmNotRId, Word);
                    Node = null;
                }
                    
                // A failed word adds nothing to List, so the text pieces around it are joined
                // without it.
                if(Node == null)
                {
                    Ret = false;
                }
                else
                    List.Add(Node);

                PresIndex = AsmCode.IndexOf('$');                
            }

            // Trailing text after the last identifier is kept only when it is not empty.
            if(AsmCode.String != "")
                List.Add(AsmCode.String);
            
            return Ret;

        }


        public override void GetAsmCode(Compiler Compiler)
        {
            // Each command becomes one output line, indented by a tab.
            Compiler.Append("\t");
            // A referenced identifier is written as the place the architecture gave it.
            foreach(object Item in List)
                if(Item is string)
                    Compiler.Append(Item as string);
                else 
                    Compiler.Append((Item as IdExpressionNode).Id.ArchData.ToString());
            Compiler.Append("\n");
        }

        public override IEnumerable<ExpressionNode> EnumExpressions
        {
            get { yield break; }
        }
    }
}
