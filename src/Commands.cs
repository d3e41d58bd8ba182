using System;
using System.Collections.Generic;

namespace Compilers
	{
	/// <summary>
	/// Recognizes "goto label". The label is only checked to be a valid identifier here; it is
	/// recorded on the function scope so every goto can be matched to its label once the whole
	/// function is known.
	/// </summary>
	public class GotoCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "goto")
				{
				CompilerState State = Scope.State;


				// Line holds everything after the keyword, so a goto target must be a single bare
				// identifier.
				if(!Helper.IsValidIdentifierName(Line.String))
					{
					State.Messages.Add(MessageId.NotValidName, Line);
					return CommRecognizerRes.Failed;
					}


				GotoCommand Comm = Scope.CreateGotoCommand(Line);
				// The goto is registered before AddCommand, so it stays in the function's list
				// even when adding it to the scope fails.
				Scope.FuncScope.Gotos.Add(Comm);


				if(!Scope.AddCommand(Code, Comm, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}


		}



	/// <summary>
	/// Recognizes "break" and binds it to the innermost enclosing breakable command.
	/// </summary>
	public class BreakCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "break")
				{
				CompilerState State = Scope.State;


				// Any text after the keyword is reported as unexpected.
				if(!State.ChkNotExpected(Line))
					return CommRecognizerRes.Failed;



				// Only the nearest breakable scope counts, so a break inside nested loops leaves
				// just the innermost one.
				BreakableCommand BrScope = Scope.GetScope<BreakableCommand>();
				if(BrScope == null)
					{
					State.Messages.Add(MessageId.UnBreakCountinueable, Word);
					return CommRecognizerRes.Failed;
					}


				BreakCommand Comm = Scope.CreateBreakCommand(BrScope.BreakLabel);
				if(!Scope.AddCommand(Word, Comm, true))
					return CommRecognizerRes.Failed;



				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "continue" with the same rules as break: no trailing text, and it must sit inside
	/// a breakable command.
	/// </summary>
	public class ContinueCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "continue")
				{
				CompilerState State = Scope.State;


				if(!State.ChkNotExpected(Line))
					return CommRecognizerRes.Failed;



				BreakableCommand BrScope = Scope.GetScope<BreakableCommand>();
				if(BrScope == null)
					{
					State.Messages.Add(MessageId.UnBreakCountinueable, Word);
					return CommRecognizerRes.Failed;
					}


				ContinueCommand Comm = Scope.CreateContinueCommand(BrScope.ContinueLabel);
				if(!Scope.AddCommand(Word, Comm, true))
					return CommRecognizerRes.Failed;



				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	public class SwitchCommRecognizer: CommRecognizer
		{
		/// <summary>
		/// Splits a case or default header at its first ':' into the part before it, which is
		/// returned, and the statement after it, which is written back to Line. With no colon it
		/// reports an error, sets Line to null and returns null. For "1: x = 2" it returns "1" and
		/// leaves Line as "x = 2".
		/// </summary>
		public static PString ChkCaseDef(PString FLine, CodeScopeNode Scope, ref PString Line)
			{
			CompilerState State = Scope.State;

			int ClnIndex = Line.IndexOf(':', 0, true, false);

			if(ClnIndex == -1)
				{
				State.Messages.Add(MessageId.CaseSystaxErr, FLine);
				Line = null;
				return null;
				}

			PString CaseStr = Line.TrimmedSubstring(0, ClnIndex);
			Line = Line.TrimmedSubstring(ClnIndex + 1);
			return CaseStr;
			}


		/// <summary>
		/// Recognizes "switch expr". Only the command and the local that holds its value are created
		/// here; each following case or default attaches itself to this command as a condition part.
		/// </summary>
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "switch")
				{
				SwitchCommand Comm = Scope.CreateSwitchCommand();
				MultiPlugIn PlugIn = Scope.GetPlugIn();
				Comm.Node = Expressions.NewExpressionTree(Line, PlugIn, false);

				if(Comm.Node == null)
					return CommRecognizerRes.Failed;

				// The value is computed once, into a local that no source can name, and every case
				// links to a read of that local.
				LocalVariable Value = new LocalVariable(Scope, new PString("%switch"), Comm.Node.Type);
				Scope.Identifiers.Add(Value);
				ExpressionNode Assign = Comm.Node.CreateAssignExpr(Value, Line, PlugIn);
				if(Assign == null || !Scope.AddExpressionCommand(Line, Assign, false) || !PlugIn.Begin())
					return CommRecognizerRes.Failed;

				Comm.Node = PlugIn.End(PlugIn.NewNode(new IdExpressionNode(Value, Line)));


				if(!Scope.AddCommand(Line, Comm, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "case value: ..." and adds a condition part to the switch directly before it. The
	/// part tests switch value == case value.
	/// </summary>
	public class CaseCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "case")
				{
				CompilerState State = Scope.State;
				// The switch must be the last command added, so a case has to follow its switch or
				// an earlier case, which add no new command to the scope.
				Command LastCmd = Scope.LastCommand;

				// The header is split at its colon first, so the body starts with the statement
				// after it. The body is taken before the switch check, so a body that cannot be
				// extracted is reported ahead of a missing switch.
				PString SCase = SwitchCommRecognizer.ChkCaseDef(Code, Scope, ref Line);
				if(SCase == null)
					return CommRecognizerRes.Failed;

				PString[] Inner = Scope.FInnerScope(Code, Line, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				SwitchCommand SIf = LastCmd as SwitchCommand;
				if(SIf == null)
					{
					State.Messages.Add(MessageId.CaseWithoutSwitch, Code);
					return CommRecognizerRes.Failed;
					}

				// "case :" with nothing before the colon is rejected as an incomplete expression.
				if(SCase.StrLen == 0)
					{
					State.Messages.Add(MessageId.DeficientExpr, Code);
					return CommRecognizerRes.Failed;
					}


                CondPart IPart = SIf.CreateCondition();
				IPart.Then = IPart.CreateCodeScopeNode(Inner);




				MultiPlugIn PlugIn = Scope.GetPlugIn();
				ExpressionNode RhsNode = Expressions.NewExpressionTree(SCase, PlugIn, false);
				if(RhsNode == null)
					return CommRecognizerRes.Failed;


				// The left operand links to the switch expression instead of copying it, so the
				// switch value is shared by every case rather than rebuilt per case.
				ExpressionNode LhsNode = PlugIn.NewNode(new LinkingNode(new LinkedExprNode(SIf.Node), SCase));
				if(LhsNode == null)
					return CommRecognizerRes.Failed;


				List<ExpressionNode> Op = new List<ExpressionNode>(){LhsNode, RhsNode};
				ExpressionNode Node = PlugIn.NewNode(new OpExpressionNode(Operator.Equal, Op, SCase));
				if(Node == null)
					return CommRecognizerRes.Failed;
				

				if((IPart.Condition = PlugIn.End(Node)) == null)
					return CommRecognizerRes.Failed;
				




				// The case body is processed only after its condition is built.
				if(!IPart.Then.ProcessCode())
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "default: ..." as a condition part of the preceding switch that has no condition.
	/// </summary>
	public class DefaultCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "default")
				{
				CompilerState State = Scope.State;
				Command LastCmd = Scope.LastCommand;

				PString SCase = SwitchCommRecognizer.ChkCaseDef(Code, Scope, ref Line);
				if(SCase == null)
					return CommRecognizerRes.Failed;

				PString[] Inner = Scope.FInnerScope(Code, Line, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				SwitchCommand SIf = LastCmd as SwitchCommand;
				if(SIf == null)
					{
					State.Messages.Add(MessageId.CaseWithoutSwitch, Code);
					return CommRecognizerRes.Failed;
					}


                // Only one default is allowed per switch.
                if(SIf.Conditions.Count > 0 && SIf.HasElseNIf())
					{
					State.Messages.Add(MessageId.SwitchAlreadyHasDef, Code);
					return CommRecognizerRes.Failed;
					}

				// Any text between "default" and the colon is reported as unexpected.
				if(SCase.StrLen != 0)
					{
					State.Messages.Add(MessageId.NotExpected, SCase);
					return CommRecognizerRes.Failed;
					}


				CondPart IPart = SIf.CreateCondition();
				IPart.Then = IPart.CreateCodeScopeNode(Inner);




				if(!IPart.Then.ProcessCode())
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes the "do" part of a do-while. It creates a WhileCommand with DoWhile set and no
	/// condition; a following "while" line supplies the condition.
	/// </summary>
	public class DoCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "do")
				{
				WhileCommand WhileComm = Scope.CreateWhileCommand(null, true);


				PString[] Inner = Scope.FInnerScope(Code, Line, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				WhileComm.InnerScope = WhileComm.CreateCodeScopeNode(Inner);
				if(!WhileComm.InnerScope.ProcessCode())
					return CommRecognizerRes.Failed;


				if(!Scope.AddCommand(Code, WhileComm, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	public class RepeatCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "repeat")
				{
				LoopCommand LoopComm = Scope.CreateLoopCommand();


				// null is passed for Line, so everything after "repeat" is not handed to
				// FInnerScope as body text.
				PString[] Inner = Scope.FInnerScope(Code, null, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				LoopComm.InnerScope = LoopComm.CreateCodeScopeNode(Inner);
				if(!LoopComm.InnerScope.ProcessCode())
					return CommRecognizerRes.Failed;


				if(!Scope.AddCommand(Code, LoopComm, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	public class WhileCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "while")
				{
				// A new loop is always built. If it turns out to be the tail of a do-while, it is
				// dropped and only its condition is kept.
				WhileCommand WhileComm = Scope.CreateWhileCommand(null, false);
				WhileCommand WhileLastCmd = Scope.LastCommand as WhileCommand;
				bool DoWhileTail = WhileLastCmd != null && WhileLastCmd.DoWhile && WhileLastCmd.Condition == null;


				// The tail of a do-while has no body of its own.
				PString[] Inner = Scope.FInnerScope(Code, null, Index, true, !DoWhileTail);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				CodeScopeNode IScope = WhileComm.CreateCodeScopeNode(Inner);
				WhileComm.InnerScope = IScope;



				MultiPlugIn PlugIn = WhileComm.GetPlugIn();
				// The condition is parsed with bool as the expected result type.
				PlugIn.GetPlugIn<TypeMgrPlugIn>().RetType = Scope.GlobalScope.BoolType;
				ExpressionNode Cond = Expressions.NewExpressionTree(Line, PlugIn, true);
				if(Cond == null)
					return CommRecognizerRes.Failed;

				WhileComm.Condition = Cond;





				// A "while" directly after a "do" whose condition is still null gives its
				// condition to that do-while; the new loop is never added to the scope.
				if(DoWhileTail)
					{
					WhileLastCmd.Condition = Cond;
					return CommRecognizerRes.Succeeded;
					}





				// The body is processed only after the condition is parsed, and only for an
				// ordinary while.
				if(!IScope.ProcessCode())
					return CommRecognizerRes.Failed;


				if(!Scope.AddCommand(Code, WhileComm, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "for var = init to|downto|until end [step n]". It builds three expressions: Init
	/// (the assignment), Condition (var &lt;=, &gt;= or &lt; end) and Loop (var = var + step, or
	/// var - step for downto).
	/// </summary>
	public class ForCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "for")
				{
				CompilerState State = Scope.State;

				bool Success = true;



				// MarkInd is the index into this array, so the order fixes the operator choice
				// below: 0 is to, 1 is downto, 2 is until. "eachin", index 3, has no end value and is
				// reported as such.
				FindRes FRes = StringHelper.Find(Line.String, new string[]{"to", "downto", "until", "eachin"}, null, true, true);
				int MarkInd = FRes.Index;


				// The command is created and later added to the scope even when parsing fails, so
				// a failed for still takes its place in the scope.
				ForCommand Comm = Scope.CreateForCommand(null, null, null);




				PString[] Inner = Scope.FInnerScope(Code, null, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;
				
				
				CodeScopeNode IScope = Comm.CreateCodeScopeNode(Inner);
				Comm.InnerScope = IScope;



				MultiPlugIn PlugIn = Comm.GetPlugIn();
				if(MarkInd == -1 || MarkInd == 3)
					{
					State.Messages.Add(MessageId.ForToDownToUntil, Code);
					Success = false;
					}
				else
					{
					PString InitCode = Line.Substring(0, FRes.Position);
					Line = Line.TrimmedSubstring(FRes.Position + FRes.String.Length);

					if(Line.String == "")
						{
						State.Messages.Add(MessageId.NoForVar, Code);
						Success = false;
						}
					else
						{
						ExpressionNode Var = null;

						ExpressionNode InitNode = Expressions.NewExpressionTree(InitCode, PlugIn, true);
						OpExpressionNode OpNode = InitNode as OpExpressionNode;

						// The init part must be a single assignment. Its left side becomes the
						// loop variable used in the condition and the step.
						if(OpNode == null || OpNode.Operator != Operator.Assignment)
							{
							State.Messages.Add(MessageId.NoForVar, Code);
							Success = false;
							}

						else
							{
							Var = OpNode.Children[0];
							Comm.Init = InitNode;
							}



						if(Success)
							{
							PString IterExpr = Line;

							// Without "step", FRes.Position stays -1 here, and that value decides
							// below whether an explicit step or the constant 1 is used.
							FRes = StringHelper.Find(Line.String, new string[]{"step"}, null, true, true);
							if(FRes.Position != -1)
								{
								IterExpr = Line.TrimmedSubstring(0, FRes.Position);
								Line = Line.TrimmedSubstring(FRes.Position + FRes.String.Length);
								}



							ExpressionNode ToNode = Expressions.NewExpressionTree(IterExpr, PlugIn, false);
							// The loop variable is copied for each use, because the init,
							// condition and step expressions each need their own node.
							ExpressionNode VarCopy = Var.Copy(State, null, PlugIn);
							if(VarCopy == null || ToNode == null)
								Success = false;
							else
								{
								Operator Op = Operator.Nothing;
								if(MarkInd == 0)
									Op = Operator.LessEqual;
								else if(MarkInd == 1)
									Op = Operator.GreaterEqual;
								else if(MarkInd == 2)
									Op = Operator.Less;
								else
									throw new Exception("ERROR");

								List<ExpressionNode> Children = new List<ExpressionNode>(){VarCopy, ToNode};
								ToNode = PlugIn.NewNode(new OpExpressionNode(Op, Children, Code));
								if(ToNode == null || (ToNode = PlugIn.End(ToNode)) == null)
									Success = false;



								Comm.Condition = ToNode;
								}





							ExpressionNode Iter = null;

							// The step expression uses the outer scope's plug-in, with the init
							// expression's type as the expected type. For "i = 0 to 9" with no
							// step, Loop becomes i = i + 1.
							PlugIn = Scope.GetPlugIn();
							PlugIn.GetPlugIn<TypeMgrPlugIn>().RetType = InitNode.Type;





							if(FRes.Position != -1)
								Iter = Expressions.NewExpressionTree(Line, PlugIn, false);
							else
								{
								// The constant path calls Begin itself, because no expression
								// parsing runs here to start the plug-in.
								PlugIn.Begin();
								Iter = PlugIn.NewNode(new ConstExpressionNode(VarCopy.Type, 1, Code));
								}




							if(Iter != null)
								{
								VarCopy = Var.Copy(State, null, PlugIn);
								if(VarCopy == null)
									Success = false;
								else
									{
									List<ExpressionNode> Children = new List<ExpressionNode>(){VarCopy, Iter};

									Operator Op = Operator.Nothing;
									if(MarkInd == 1)
										Op = Operator.Subract;
									else
										Op = Operator.Add;


									Iter = PlugIn.NewNode(new OpExpressionNode(Op, Children, Code));
									if(Iter == null)
										Success = false;
									else
										{
										// The assignment reuses the same VarCopy node that is
										// already the left operand of the add or subtract.
										Children = new List<ExpressionNode>(){VarCopy, Iter};

										Iter = new OpExpressionNode(Operator.Assignment, Children, Code);
										Iter = PlugIn.NewNode(Iter);

										if(Iter == null || (Iter = PlugIn.End(Iter)) == null)
											Success = false;


										Comm.Loop = Iter;
										}
									}
								}
							else
								Success = false;





							// The body is processed only if the header built without errors, which
							// avoids follow-on errors from a broken loop.
							if(Success && !IScope.ProcessCode())
								Success = false;
							}
						}
					}



				if(!Scope.AddCommand(Code, Comm, true))
					Success = false;


				if(Success)
					return CommRecognizerRes.Succeeded;

				return CommRecognizerRes.Failed;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Splits a line holding several ';'-separated statements and processes each one on its own. It
	/// stops at the first one that fails. A line with at most one non-empty part is left to later
	/// recognizers.
	/// </summary>
	public class MoreCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			List<PString> Multi = Code.Split(";", StringSplitOptions.RemoveEmptyEntries);

			if(Multi.Count > 1)
				{
				foreach(PString Line2 in Multi)
					{
					PString Code2 = Line2.Trim();
					if(Code2.String != "")
						if(!Scope._ProcessCodeFunc(Code2, Index))
							return CommRecognizerRes.Failed;
					}


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}


		}



	/// <summary>
	/// Recognizes "return [expr]". A value is assigned to the function's return variable and then
	/// the return label is jumped to. NotReturned tells RetCommand whether this statement stored a
	/// value.
	/// </summary>
	public class ReturnCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "return")
				{
				CompilerState State = Scope.State;
				FuncScopeNode FScope = Scope.FuncScope;
				Type RetType = FScope.Type.RetType;


				bool NotReturned = true;

				Line.TrimThis();
				if(Line.String != "")
					{
					MultiPlugIn PlugIn = Scope.GetPlugIn();

					ExpressionNode Expr = Expressions.NewExpressionTree(Line, PlugIn, false);
					if(Expr == null)
						return CommRecognizerRes.Failed;
					
					
					Expr = Expr.CreateAssignExpr(FScope.RetVar, Line, PlugIn);
					if(Expr == null)
						return CommRecognizerRes.Failed;


					if(!Scope.AddExpressionCommand(Code, Expr, true))
						return CommRecognizerRes.Failed;


					NotReturned = false;
					}
				else if(!CodeScopeNode.NeedReturnVal(RetType))
					{
					if(!Scope.CopyRetVal(Code))
						return CommRecognizerRes.Failed;
					}
				else
					{
					string[] Params = new string[]{Scope.GlobalScope.VoidType.Name.String, RetType.Name.String};
					State.Messages.Add(MessageId.CannotConvert, Code, Params);
					return CommRecognizerRes.Failed;
					}


				RetCommand Comm = Scope.CreateRetCommand(FScope.RetLabel, NotReturned);
				if(!Scope.AddCommand(Code, Comm, true))
					return CommRecognizerRes.Failed;



				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	public class VarDeclCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Scope.StartsWithType(Code))
				{
				// Declarations produce no code of their own. The empty command is added so the
				// statement still counts as a command in this scope.
				if(!Scope.DeclareVariables(Code, null, VarConvMode.Assignment, GetIdMode.Function))
					return CommRecognizerRes.Failed;


				if(!Scope.AddCommand(Code, Scope.CreateEmptyCommand(), true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Treats the statement as an expression only if it contains an assignment operator or ends in
	/// ++ or --. Anything else falls through to the function-call recognizer.
	/// </summary>
	public class ExprCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			CompilerState State = Scope.State;

			AssignmentRecognizer Recog = State.OpRecognizer.GetRecognizer<AssignmentRecognizer>();
			int Ind = StringHelper.Find(Code.String, Recog.Operators, Recog.Skip, true, false).Position;


			if(Ind != -1 || StringHelper.EndsWith(Code.String, "++", false, null) || StringHelper.EndsWith(Code.String, "--", false, null))
				{
				ExpressionNode Node = Expressions.NewExpressionTree(Code, Scope.GetPlugIn(), true);
				if(Node == null)
					return CommRecognizerRes.Failed;


				if(!Scope.AddExpressionCommand(Code, Node, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}




	/// <summary>
	/// Last resort: any statement that starts with a word is parsed as a function call, so this
	/// recognizer never returns UnknownOp for such input.
	/// </summary>
	public class FuncCallCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.StrLen > 0)
				{
				ExpressionNode Func = Expressions.CreateFuncCallNode(Code, Scope.GetPlugIn());

				if(Func != null && Scope.AddExpressionCommand(Code, Func, true))
					return CommRecognizerRes.Succeeded;
				
				return CommRecognizerRes.Failed;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "asm". The text after the keyword and each line of an indented block below it
	/// become one AsmCommand apiece, since an AsmCommand emits a single line of assembly. In that
	/// text $name refers to an identifier.
	/// </summary>
	public class AsmCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "asm")
				{
				CompilerState State = Scope.State;
				bool Success = true;


				// Line is passed as the inline part, so with both an inline text and a block the
				// inline text is the first line.
				PString[] Inner = Scope.FInnerScope(Code, Line, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				foreach(PString AsmLine in Inner)
					{
					if(AsmLine == null)
						continue;

					PString AsmCode = AsmLine.Trim();
					if(AsmCode.String == "")
						continue;


					// Every line is processed even after a failure, so each bad reference is
					// reported.
					AsmCommand Comm = Scope.CreateAsmCommand();
					if(!Comm.Process(State, AsmCode) || !Scope.AddCommand(AsmCode, Comm, true))
						Success = false;
					}


				if(Success)
					return CommRecognizerRes.Succeeded;

				return CommRecognizerRes.Failed;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "if cond" followed by an indented block, and the one-line "if cond then
	/// statement". The if creates the ConditionCommand with its first part; else lines add the
	/// rest.
	/// </summary>
	public class IfCommRecognizer: CommRecognizer
		{
		/// <summary>
		/// Adds a condition part to Comm from the text after "if". The statement after "then", or
		/// the indented block when nothing follows "then", is the part's Then scope. Without "then"
		/// a block must follow, otherwise MissingThen is reported. For "x > 0 then y = 1" the
		/// condition is "x > 0" and the Then scope holds the single line "y = 1".
		/// </summary>
		public static bool ProcessCondPart(PString Code, PString Line, int Index, CodeScopeNode Scope, ConditionCommand Comm)
			{
			CompilerState State = Scope.State;

			PString CondStr = Line;
			PString[] Inner = null;

			FindRes FRes = StringHelper.Find(Line.String, new string[]{"then"}, null, true, true);
			if(FRes.Position != -1)
				{
				CondStr = Line.TrimmedSubstring(0, FRes.Position);
				PString ThenStr = Line.TrimmedSubstring(FRes.Position + FRes.String.Length);

				Inner = Scope.FInnerScope(Code, ThenStr, Index, true, true);
				if(Inner == null)
					return false;
				}
			else
				{
				Inner = Scope.FInnerScope(Code, null, Index, true, false);
				if(Inner == null)
					return false;

				if(Inner.Length == 0)
					{
					State.Messages.Add(MessageId.MissingThen, Code);
					return false;
					}
				}


			// The part is created only once its body is known, so Then is never null.
			CondPart IPart = Comm.CreateCondition();
			IPart.Then = IPart.CreateCodeScopeNode(Inner);



			MultiPlugIn PlugIn = IPart.GetPlugIn();
			PlugIn.GetPlugIn<TypeMgrPlugIn>().RetType = Scope.GlobalScope.BoolType;
			if((IPart.Condition = Expressions.NewExpressionTree(CondStr, PlugIn, true)) == null)
				return false;


			// The body is processed only after its condition is built. The one-line statement
			// goes through the command recognizers like any line of a block.
			return IPart.Then.ProcessCode();
			}


		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "if")
				{
				ConditionCommand Comm = Scope.CreateConditionCommand();
				bool Success = ProcessCondPart(Code, Line, Index, Scope, Comm);


				// The command is added even when its part failed, so a following else does not
				// join an earlier if.
				if(!Scope.AddCommand(Code, Comm, true))
					Success = false;


				if(Success)
					return CommRecognizerRes.Succeeded;

				return CommRecognizerRes.Failed;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "else" and "else if cond", each with a block or on one line. It adds no command
	/// of its own: "else if" adds a condition part to the if directly before it, and a plain else
	/// becomes the Else scope of that if's last part.
	/// </summary>
	public class ElseCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "else")
				{
				CompilerState State = Scope.State;
				ConditionCommand Comm = Scope.LastCommand as ConditionCommand;


				// A switch is a condition command too, but its parts come from case and default.
				// An if that already ended in a plain else takes nothing more.
				if(Comm == null || Comm is SwitchCommand || Comm.HasElseNIf())
					{
					// The block is still taken, so its lines are not read as statements of this
					// scope.
					Scope.InnerScope(null, Index, true);
					State.Messages.Add(MessageId.NoMatchingIf, Code);
					return CommRecognizerRes.Failed;
					}



				PString IfLine = Line.Copy();
				if(IfLine.Word().String == "if")
					{
					if(!IfCommRecognizer.ProcessCondPart(Code, IfLine, Index, Scope, Comm))
						return CommRecognizerRes.Failed;

					return CommRecognizerRes.Succeeded;
					}



				PString[] Inner = Scope.FInnerScope(Code, Line, Index, true, true);
				if(Inner == null)
					return CommRecognizerRes.Failed;


				CondPart IPart = Comm.LastCondition;
				IPart.Else = IPart.CreateCodeScopeNode(Inner);


				if(!IPart.Else.ProcessCode())
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	/// <summary>
	/// Recognizes "label name", the target of goto. The keyword form keeps labels apart from
	/// "case x:" and "default:" lines. Labels belong to the whole function, so a name can be
	/// defined only once in it.
	/// </summary>
	public class LabelCommRecognizer: CommRecognizer
		{
		public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
			{
			if(Word.String == "label")
				{
				CompilerState State = Scope.State;
				FuncScopeNode FScope = Scope.FuncScope;


				if(!Helper.IsValidIdentifierName(Line.String))
					{
					State.Messages.Add(MessageId.NotValidName, Line);
					return CommRecognizerRes.Failed;
					}


				if(FScope.GetLabelCmd(Line.String) != null)
					{
					State.Messages.Add(MessageId.LabelAlreadyDefined, Line);
					return CommRecognizerRes.Failed;
					}


				// FuncScopeNode.ProcessLabels binds the gotos to this list after the whole body
				// is processed.
				LabelCommand Comm = Scope.CreateLabelCommand(State.NextLabelIndex);
				FScope.Labels.Add(Line.String, Comm);


				if(!Scope.AddCommand(Code, Comm, true))
					return CommRecognizerRes.Failed;


				return CommRecognizerRes.Succeeded;
				}

			return CommRecognizerRes.UnknownOp;
			}
		}



	public class AsCommRecognizers: MultiCommRecognizer
		{
		/// <summary>
		/// Order matters. Keyword recognizers come first; VarDecl, Expr and FuncCall match broader
		/// patterns, and FuncCall accepts anything that starts with a word, so it must stay last.
		/// </summary>
		public AsCommRecognizers()
			{
			Recognizers.Add(new AsmCommRecognizer());
			Recognizers.Add(new IfCommRecognizer());
			Recognizers.Add(new ElseCommRecognizer());
			Recognizers.Add(new LabelCommRecognizer());
			Recognizers.Add(new GotoCommRecognizer());
			Recognizers.Add(new BreakCommRecognizer());
			Recognizers.Add(new ContinueCommRecognizer());
			Recognizers.Add(new SwitchCommRecognizer());
			Recognizers.Add(new CaseCommRecognizer());
			Recognizers.Add(new DefaultCommRecognizer());
			Recognizers.Add(new WhileCommRecognizer());
			Recognizers.Add(new DoCommRecognizer());
			Recognizers.Add(new RepeatCommRecognizer());
			Recognizers.Add(new ForCommRecognizer());
			Recognizers.Add(new MoreCommRecognizer());
			Recognizers.Add(new ReturnCommRecognizer());
			Recognizers.Add(new VarDeclCommRecognizer());
			Recognizers.Add(new ExprCommRecognizer());
			Recognizers.Add(new FuncCallCommRecognizer());
			}
		}
	}
