/*
 * Holds a code block's commands in source order and drives their parsing, flow checking and code
 * output. ProcessCode passes each non-empty source line to the shared command recognizer together
 * with this scope. Commands join the list through AddCommand, which first runs ChkLastCommand, so
 * an unfinished do-while or an empty switch is reported and dropped before the next command lands;
 * ProcessCode runs it once more at the end of the block. InitCodeChk clears AllPathJumpAway,
 * ChkCodeRec sets it when a command reports that control leaves, and FinishCodeChk reports the
 * first command of each unreachable run. GetAsmCode emits only reachable commands.
 */
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
	public class CodeScopeNode : ScopeNode
	{
		/// <summary>
		/// In source order. ChkLastCommand removes only from the end, so each remaining command's
		/// CommIndex still equals its position.
		/// </summary>
		public List<Command> Commands = new List<Command>();
		/// <summary>
		/// Becomes true in ChkCodeRec once a command reports that every path jumps away. It is
		/// reset only in InitCodeChk, so a check without InitCodeChk keeps the earlier value.
		/// </summary>
		public bool AllPathJumpAway;

		public CodeScopeNode(IdContainer Parent, PString[] Source)
			: base(Parent, Source)
		{
		}

		public override IEnumerable<IdContainer> EnumChildren
		{
			// Commands come first, then the function scopes yielded by ScopeNode, with duplicates
			// dropped by Union; InitCodeChk, FinishCodeChk and CalcExprRegs recurse through this
			// sequence.
			get { return Commands.Union<IdContainer>(base.EnumChildren); }
		}

		public IEnumerable<CodeScopeNode> EnumScopes
		{
			get
			{
				// Goes one level deep only: the scopes each command exposes, in command order, but
				// not scopes nested inside them.
				foreach (Command Command in Commands)
				{
					foreach (CodeScopeNode Scope in Command.EnumScopes)
					{
						yield return Scope;		
					}
				}
			}
		}

		public override MultiPlugIn GetPlugIn()
		{
			// Replaces the GlobalPlugIn default from IdContainer; CopyRetVal and the variable
			// declaration path build their expressions through this plug-in.
			return new LocalPlugIn(this);
		}

		public override void InitCodeChk(bool Unreachable = true)
		{
			// Cleared before the base recursion so that a result from an earlier check does not
			// carry over.
			AllPathJumpAway = false;
			base.InitCodeChk(Unreachable);
		}

		public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
		{
			// The variable is only created here and is not added to Identifiers; DeclareVariables
			// does that after CanIdDeclared. Null from failed modifiers is counted as a failure
			// there.
			LocalVariable LVar = new LocalVariable(this, Name, Type);
			if ((Mods != null) && !Mods.Apply(this, LVar))
			{
				return null;
			}
			return LVar;
		}

		/// <summary>
		/// Closes the last command, as a new command or the end of the block does: a do block with
		/// no following while condition is an error and is removed, and so is a switch with no
		/// case or default.
		/// </summary>
		public bool ChkLastCommand()
		{
			Command Last = LastCommand;
			if (Last != null)
			{
				if (Last is WhileCommand)
				{
					WhileCommand While = (WhileCommand)Last;
					if (While.DoWhile && (While.Condition == null))
					{
						State.Messages.Add(MessageId.MustWhile, Last.Code);
						// Last is non-null here, so Count is at least 1 and the index is valid.
						Commands.RemoveAt(Commands.Count - 1);
						return false;
					}
				}
				else if (Last is SwitchCommand)
				{
					SwitchCommand Switch = (SwitchCommand)Last;
					if (Switch.Conditions.Count == 0)
					{
						State.Messages.Add(MessageId.SwitchNoCaseDef, Switch.Code);
						Commands.RemoveAt(Commands.Count - 1);
						return false;
					}
				}
			}
			return true;
		}

		public bool AddCommand(PString Code, Command Comm, bool ChkUnreachable = true)
		{
			// If the previous command had to be dropped, the new one is not added either and the
			// caller gets false.
			if (!ChkLastCommand())
			{
				return false;
			}

			// The index the command is about to occupy: with three commands already present it
			// gets 3.
			Comm.CommIndex = Commands.Count;
			Comm.Code = Code;
			Comm.ChkUnreachable = ChkUnreachable;
			Commands.Add(Comm);
			return true;
		}

		public bool AddExpressionCommand(PString Line, ExpressionNode Node, bool ChkUnreachable = true)
		{
			return AddCommand(Line, CreateExpressionCommand(Node), ChkUnreachable);
		}

		public override bool FinishCodeChk()
		{
			bool Ret = base.FinishCodeChk();
			bool Unreachable = false;
			// Tracks reachability across the list and reports only at each switch into
			// unreachable. For commands that are reachable, unreachable, unreachable, reachable,
			// one message is added, for the second command. A command with ChkUnreachable false
			// neither reports nor ends a run.
			foreach (Command Command in Commands)
			{
				if (Unreachable != Command.Unreachable)
				{
					if (Command.ChkUnreachable)
					{
						Unreachable = Command.Unreachable;
						if (Unreachable)
						{
							this.State.Messages.Add(MessageId.UnreacheableCode, Command.Code);
						}
					}
				}
			}
			
			return Ret;
		}

		public override bool ChkCodeRec(CodeChkData Data, ref bool Succeeded)
		{
			return ChkCodeRec(Data, 0, ref Succeeded);
		}

		/// <summary>
		/// The base call checks this container's variables first. StartIndex lets a caller resume
		/// from a later command. The loop stops at the first command whose check reports that
		/// control leaves, so the commands after it are not checked.
		/// </summary>
		public bool ChkCodeRec(CodeChkData Data, int StartIndex, ref bool Succeeded)
		{
			base.ChkCodeRec(Data, ref Succeeded);

			for (int i = StartIndex; i < Commands.Count; i++)
			{
				if (Commands[i].ChkCodeRec(Data, ref Succeeded))
				{
					AllPathJumpAway = true;
					return true;
				}
			}
			return false;
		}

		public EmptyCommand CreateEmptyCommand()
		{
			EmptyCommand Comm = new EmptyCommand(this);
			// Each factory registers the new command with the architecture but does not place it
			// in the list; AddCommand does that.
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public ExpressionCommand CreateExpressionCommand(ExpressionNode Node)
		{
			ExpressionCommand Comm = new ExpressionCommand(this, Node);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public LabelCommand CreateLabelCommand(int Label)
		{
			LabelCommand Comm = new LabelCommand(this, Label);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public GotoCommand CreateGotoCommand(PString Label)
		{
			GotoCommand Comm = new GotoCommand(this, Label);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public BreakCommand CreateBreakCommand(int Label)
		{
			BreakCommand Comm = new BreakCommand(this, Label);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public ContinueCommand CreateContinueCommand(int Label)
		{
			ContinueCommand Comm = new ContinueCommand(this, Label);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public RetCommand CreateRetCommand(int Label, bool Chk)
		{
			RetCommand Comm = new RetCommand(this, Label, Chk);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public LoopCommand CreateLoopCommand()
		{
			LoopCommand Comm = new LoopCommand(this);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public WhileCommand CreateWhileCommand(ExpressionNode Condition, bool DoWhile = false)
		{
			WhileCommand Comm = new WhileCommand(this, Condition, DoWhile);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public ForCommand CreateForCommand(ExpressionNode Condition, ExpressionNode Loop, ExpressionNode Init)
		{
			ForCommand Comm = new ForCommand(this, Condition, Loop, Init);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public ConditionCommand CreateConditionCommand()
		{
			ConditionCommand Comm = new ConditionCommand(this);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public AsmCommand CreateAsmCommand()
		{
			AsmCommand Comm = new AsmCommand(this);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public SwitchCommand CreateSwitchCommand()
		{
			SwitchCommand Comm = new SwitchCommand(this);
			State.Arch.OnNewContainer(Comm);
			return Comm;
		}

		public Command LastCommand
		{
			get
			{
				// Null on an empty block, which ChkLastCommand treats as nothing to close.
				int Index = Commands.Count;
				if (Index > 0)
				{
					return Commands[Index - 1];
				}
				return null;
			}
		}

		public bool _ProcessCodeFunc(PString Line, int LineIndex)
		{
			// The copy, taken before the first word is read, is what the recognizer gets as the
			// full line and what the NotExpected message points at.
			PString Original = Line.Copy();
			PString Command = Line.Word(-1, false, false, false, null, true);

			CommRecognizer Comm = State.CommRecognizer;

			CommRecognizerRes Result = Comm.Recognize(Original, Command, Line, LineIndex, this);
			if (Result == CommRecognizerRes.Succeeded)
			{
				return true;
			}
			else if (Result == CommRecognizerRes.Failed)
			{
				return false;
			}
			else if (Result == CommRecognizerRes.UnknownOp)
			{
				State.Messages.Add(MessageId.NotExpected, Original);
				return false;
			}

			// Reached by any result value other than the three handled above.
			throw new System.Exception("ERROR");
		}

		public bool CopyRetVal(PString Code)
		{
			FuncScopeNode Scope = FuncScope;
			// Only when the function keeps a temporary return value: appends the command RetVar =
			// TmpRetVal. Begin comes before the NewNode calls and End finishes the tree. Any
			// failing step returns false without adding a command.
			if ((Scope.TmpRetVal != null))
			{
				MultiPlugIn PlugIn = GetPlugIn();
				if (!PlugIn.Begin())
				{
					return false;
				}

				ExpressionNode TmpNode = PlugIn.NewNode(new IdExpressionNode(Scope.TmpRetVal, Code));
				ExpressionNode RetNode = PlugIn.NewNode(new IdExpressionNode(Scope.RetVar, Code));
				if ((TmpNode == null) || (RetNode == null))
				{
					return false;
				}

				List<ExpressionNode> Operands = new List<ExpressionNode> { RetNode, TmpNode };
				ExpressionNode Node = PlugIn.NewNode(new OpExpressionNode(Operator.Assignment, Operands, Code));
				if (Node == null)
				{
					return false;
				}
				Node = PlugIn.End(Node);
				if (Node == null)
				{
					return false;
				}

				if (!AddExpressionCommand(Code, Node))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// False for void, for named function return types and for named tuples; true for
		/// everything else, including unnamed tuples.
		/// </summary>
		public static bool NeedReturnVal(Type RetType)
		{
			if (RetType is VoidType)
			{
				return false;
			}

			if (RetType is NamedFuncRetType)
			{
				return false;
			}

			if (RetType is TupleType)
			{
				TupleType Tuple = RetType as TupleType;
				if (Tuple.Named)
				{
					return false;
				}
			}

			return true;
		}

		public virtual bool ProcessCode()
		{
			// The closing ChkLastCommand covers the block's final command, which no following
			// command closes. The && operator skips it when line processing has already failed.
			return ForEachLine(this._ProcessCodeFunc) && ChkLastCommand();
		}

		public virtual void GetAsmCode(Compiler Compiler)
		{
			// Set once before emitting so that each command's output is produced with this block
			// as its container.
			Compiler.Container = this;
			foreach (Command Comm in Commands)
			{
				if (!Comm.Unreachable)
				{
					Comm.GetAsmCode(Compiler);
				}
			}
		}

		public override bool DeclareVariables(List<Variable> Variables, GetIdMode IdMode = GetIdMode.Everywhere)
		{
			// The base method declares the variables first. Each non-null variable that has an
			// initializer then gets an expression command, in list order, at this point in the
			// block.
			bool Suc = base.DeclareVariables(Variables, IdMode);
			foreach (Variable Var in Variables)
			{
				if (Var != null)
				{
					if (Var.InitValue != null)
					{
						if (!AddExpressionCommand(Var.InitString, Var.InitValue))
						{
							Suc = false;
						}
					}
				}
			}
			return Suc;
		}
	}
}
