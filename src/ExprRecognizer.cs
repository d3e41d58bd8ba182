/*
 * Turns a piece of expression source text into an expression node by trying recognizers that each
 * handle one form: a literal, an identifier, a prefix keyword, a unary operator, a cast or a
 * binary operator group. A Recognize call returns UnknownOp when the text is not its form, so
 * MultiExprRecognizer can try its children in list order and stop at the first that answers
 * anything else. Operand text is passed back to Expressions.Recognize, so recognition recurses
 * through the whole set. ExprPlugIn supplies the compiler state, the identifier container and
 * NewNode, which the recognizers call on many of the nodes they build. Operator tables are set in
 * constructors and Init; MultiExprRecognizer.Init also writes Skip lists into its children, so it
 * has to run after every child has been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Compilers {
/// <summary>
/// Base recognizer: its Recognize answers UnknownOp, and its string tables describe the operators
/// and keywords a subclass looks for.
/// </summary>
public abstract class ExprRecognizer {
    /// <summary>
    /// The position of a matched string in this array is the FindRes.Index that subclasses switch
    /// on, so reordering an array changes which Operator each match becomes.
    /// </summary>
    public string[] Operators;
    /// <summary>
    /// MultiExprRecognizer.Init fills this with operators of later recognizers that contain one of
    /// this recognizer's operators, for example "&lt;&lt;" for a recognizer holding "&lt;"; it is
    /// passed as the skip list to the operator searches.
    /// </summary>
    public string[] Skip;

    public string[] NewLineLeft, NewLineRight;
    /// <summary>
    /// Derived by Init from the two NewLine lists; left null when filtering leaves nothing.
    /// </summary>
    public string[] OnlyLeft, OnlyRight;

    /// <summary>
    /// Keeps each entry of Array that is not a substring of any entry in Skip; the flag is cleared
    /// as soon as one containing entry is found. A null Skip keeps everything, and an empty result
    /// gives null, e.g. {","} against {","} gives null, while {"ref"} against null gives {"ref"}.
    /// </summary>
    static string[] GetStrings(string[] Array, string[] Skip) {
        List<string> Ret = new List<string>();
        foreach (string Item in Array) {
            bool Skiped = true;
            if (Skip != null) {
                foreach (string Item2 in Skip) {
                    if (Item2.Contains(Item)) { Skiped = false; break; }
                }
            }
            if (Skiped) Ret.Add(Item);
        }
        if (Ret.Count == 0) return null;
        return Ret.ToArray();
    }

    /// <summary>
    /// Has to run after NewLineLeft and NewLineRight are set. Each list is filtered against the
    /// other, and a null list leaves its Only field untouched.
    /// </summary>
    public virtual void Init() {
        if (NewLineLeft != null) OnlyLeft = GetStrings(NewLineLeft, NewLineRight);
        if (NewLineRight != null) OnlyRight = GetStrings(NewLineRight, NewLineLeft);
    }

    public virtual ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        return ExprRecognizerRes.UnknownOp;
    }

    /// <summary>
    /// Returns this recognizer when it is a T, otherwise null.
    /// </summary>
    public virtual T GetRecognizer<T>() where T : ExprRecognizer {
        if (this is T) return this as T;
        else return null;
    }

}

public abstract class ArgRecognizer : ExprRecognizer {
    /// <summary>
    /// Appends each argument found in Self to Ret and returns false when an argument is missing;
    /// messages are added to State only when EnableMessages is true.
    /// </summary>
    public abstract bool SplitArgs(CompilerState State, PString Self, List<PString> Ret, bool EnableMessages = true);
}

public class SimpleArgRecognizer : ArgRecognizer {

    /// <summary>
    /// One array is shared by all three fields, and Init leaves OnlyLeft and OnlyRight null because
    /// "," is contained in ",".
    /// </summary>
    public SimpleArgRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "," }; Init();        }

    /// <summary>
    /// S holds the last comma that has not yet been followed by an argument. For "a,,b" the items
    /// are a, comma, comma, b, so the second comma finds S set and reports the first one; Ret still
    /// gets a and b.
    /// </summary>
    public override bool SplitArgs(CompilerState State, PString Self, List<PString> Ret, bool EnableMessages = true) {
        bool Okey = true;
        PString S = null;
        foreach (SplitRes Item in Self.EnumSplit(",", StringSplitOptions.RemoveEmptyEntries, true, true)) {
            if (Item.IsSeparator) {
                // Two separators in a row: the earlier one has no argument after it.
                if (S != null) { if (EnableMessages) State.Messages.Add(MessageId.MissingParam, S); Okey = false; }
                S = Item.String;
                continue;
            }
            Ret.Add(Item.String);
            S = null;
        }
        // A comma at the end, as in "a,b,", is still pending here. Ret keeps the arguments already
        // collected even when false is returned.
        if (S != null) { if (EnableMessages) State.Messages.Add(MessageId.MissingParam, S); Okey = false; }
        return Okey;
    }

}

/// <summary>
/// Combines child recognizers: searches and tables are the union of the children's, and recognition
/// goes to the first child that accepts the text.
/// </summary>
public abstract class MultiExprRecognizer : ExprRecognizer {

    /// <summary>
    /// List order is priority order, for Recognize and for building Skip lists in Init.
    /// </summary>
    public List<ExprRecognizer> Recognizers = new List<ExprRecognizer>();

    /// <summary>
    /// Must be called after all children are added and after each child's own Init, because it
    /// reads their Only lists and writes their Skip lists. The locals shadow the fields of the same
    /// names until the final assignments.
    /// </summary>
    public override void Init() {
        List<string> Operators = new List<string>(), NewLineLeft = new List<string>(), NewLineRight = new List<string>(), OnlyLeft = new List<string>(), OnlyRight = new List<string>();
        for (int i = 0; i < Recognizers.Count; i++) {
            ExprRecognizer Rec = Recognizers[i];
            if (Rec.Operators != null) {
                List<string> Skip = new List<string>();
                Operators.AddRange(Rec.Operators);
                // Only recognizers later in the list are compared, so a longer operator is skipped
                // by an earlier recognizer that holds a shorter operator inside it.
                for (int j = i + 1; j < Recognizers.Count; j++) {
                    string[] ReOp = Recognizers[j].Operators;
                    if (ReOp != null) foreach (string Test1 in ReOp) {
                        foreach (string Test2 in Rec.Operators) {
                            // Example: with Rec holding "<" and a later recognizer holding "<<",
                            // Test1 "<<" contains Test2 "<" and differs from it, so "<<" is added
                            // once and the inner loop stops.
                            if (Test1.IndexOf(Test2) != -1 && Test1 != Test2) { Skip.Add(Test1); break; }
                        }
                    }
                }
                // The child receives the collected list only when the list is non-empty.
                if (Skip.Count == 0) this.Skip = null; else Rec.Skip = Skip.ToArray();
            }
            // The children's lists are added as they are; duplicates across children go through
            // ToArray below.
            if (Rec.NewLineLeft != null) NewLineLeft.AddRange(Rec.NewLineLeft);
            if (Rec.NewLineRight != null) NewLineRight.AddRange(Rec.NewLineRight);
            if (Rec.OnlyLeft != null) OnlyLeft.AddRange(Rec.OnlyLeft);
            if (Rec.OnlyRight != null) OnlyRight.AddRange(Rec.OnlyRight);
        }
        // Each merged list becomes null when empty, matching the null checks the base fields get
        // elsewhere.
        this.Operators = ToArray(Operators);
        this.NewLineLeft = ToArray(NewLineLeft);
        this.NewLineRight = ToArray(NewLineRight);
        this.OnlyLeft = ToArray(OnlyLeft);
        this.OnlyRight = ToArray(OnlyRight);
    }

    /// <summary>
    /// Passes the list through Helper.RemoveSameObject and turns an empty result into null.
    /// </summary>
    T[] ToArray<T>(List<T> List) where T : class {
        Helper.RemoveSameObject(List);
        if (List.Count == 0) return null;
        return List.ToArray();
    }

    /// <summary>
    /// Looks only at direct children, without calling their own GetRecognizer, so a T held inside a
    /// nested MultiExprRecognizer is not found; falls back to this object.
    /// </summary>
    public override T GetRecognizer<T>() {
        foreach (ExprRecognizer Item in Recognizers) if (Item is T) return Item as T;
        return base.GetRecognizer<T>();
    }

    /// <summary>
    /// Ret is passed by ref to each child in turn; the first result other than UnknownOp, including
    /// Failed, ends the search.
    /// </summary>
    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        foreach (ExprRecognizer Item in Recognizers) {
            ExprRecognizerRes a = Item.Recognize(Code, PlugIn, ref Ret);
            if (a != ExprRecognizerRes.UnknownOp) return a;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class LiteralRecognizer : ExprRecognizer {

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Failed here means IsLiteral accepted the text but GetLiteral returned null.
        if (Expressions.IsLiteral(Code.String)) {
            Ret = Expressions.GetLiteral(PlugIn, Code);
            if (Ret == null) return ExprRecognizerRes.Failed;
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class IdRecognizer : ExprRecognizer {

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // A valid identifier name is resolved through GetId; success is answered with
        // DontCallNewNode rather than Succeeded.
        if (Helper.IsValidIdentifierName(Code.String)) {
            Ret = Expressions.GetId(PlugIn, Code, null);
            if (Ret == null) return ExprRecognizerRes.Failed;
            return ExprRecognizerRes.DontCallNewNode;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class RefRecognizer : ExprRecognizer {

    /// <summary>
    /// Init turns NewLineRight into OnlyRight = {"ref"}, since there is no left list to filter
    /// against.
    /// </summary>
    public RefRecognizer() { NewLineRight = new string[] { "ref" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        if (StringHelper.StartsWith(Code.String, "ref", true, null)) {
            // 3 is the length of "ref"; the remaining text is the operand.
            PString Rest = Code.TrimmedSubstring(3);
            ExpressionNode Exp = Expressions.Recognize(Rest, PlugIn, true);
            if (Exp == null) return ExprRecognizerRes.Failed;
            IdExpressionNode Id = Exp as IdExpressionNode;
            // A type operand, as in "ref int", yields an identifier node for the ref type; any
            // other operand, as in "ref x", is wrapped in Operator.Ref.
            if (Exp.Type is TypeOfType && Id != null) {
                RefType RefType = (Id.Id as Type).CreateRefType();
                Ret = new IdExpressionNode(RefType, Code);
            } else {
                List<ExpressionNode> Children = new List<ExpressionNode>() { Exp };
                Ret = new OpExpressionNode(Operator.Ref, Children, Code);
            }
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class NewRecognizer : ExprRecognizer {

    public NewRecognizer() { NewLineRight = new string[] { "new" }; Init(); }

    /// <summary>
    /// Handles "new T" and "new T(args)" or "new T[args]": the arguments become child nodes, and
    /// the type's constructor, when it has one, is put in front of them.
    /// </summary>
    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        if (StringHelper.StartsWith(Code.String, "new", true, null)) {
            CompilerState State = PlugIn.State;
            IdContainer Container = PlugIn.Container;
            PString Rest = Code.TrimmedSubstring(3);
            int l = Rest.StrLen;
            // Only a closing bracket at the very end marks an argument list.
            char End = Rest[l - 1];
            List<ExpressionNode> Children = new List<ExpressionNode>();
            if (End == ']' || End == ')') {
                // Example "T(a,b)": l is 6 and i is the index of the bracket matching the last
                // one, 1, so Rest2 is Substring(2, 3) = "a,b" and Rest becomes "T".
                int i = BracketHelper.ZPos(Rest.String, -1, true);
                if (i == -1) { State.Messages.Add(MessageId.ZNumErr, Rest.Substring(l - 1)); return ExprRecognizerRes.Failed; }
                PString Rest2 = Rest.TrimmedSubstring(i + 1, l - i - 2);
                Rest = Rest.TrimmedSubstring(0, i);
                List<ExpressionNode> Args = Expressions.CreateParamNodes(PlugIn, Code, null, Rest2);
                if (Args == null) return ExprRecognizerRes.Failed;
                Children.AddRange(Args);
            }
            // The text left after removing the brackets is looked up as a type anywhere in scope.
            Type Item = Container.GetId<Type>(Rest, GetIdMode.Everywhere);
            if (Item == null) return ExprRecognizerRes.Failed;
            Type RealType = Item.RealType;
            // Only structured types can be created; anything else reports CantOpApplied with the
            // type's name.
            if (!(RealType is StructuredType)) {
                State.Messages.Add(MessageId.CantOpApplied, Code, RealType.Name.String); return ExprRecognizerRes.Failed;
            }
            StructuredType Rec = RealType as StructuredType;
            ConstructorFunction Cons = Rec.Constructor;
            // Children become [constructor, args...] when a constructor exists, otherwise just the
            // arguments.
            if (Cons != null) {
                ExpressionNode Cons2 = PlugIn.NewNode(new IdExpressionNode(Cons, Code));
                if (Cons2 == null) return ExprRecognizerRes.Failed;
                Children.Insert(0, Cons2);
            }
            Ret = new OpExpressionNode(Operator.New, Children, Code);
            // The node's type is the resolved real type, not the alias or name that was written.
            Ret.Type = RealType;
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class IfThenRecognizer : ExprRecognizer {

    public IfThenRecognizer() { NewLineRight = new string[] { "if", "then", "else" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Splits "if C then A else B" into three parts and builds Operator.Condition with children
        // in the order C, A, B.
        if (StringHelper.StartsWith(Code.String, "if", true, null)) {
            CompilerState State = PlugIn.State;
            IdContainer Container = PlugIn.Container;
            FindRes Find;
            // 2 is the length of "if".
            PString Rest = Code.Substring(2);
            if (Rest == null || (Find = StringHelper.Find(Rest.String, new string[] { "then" }, null, true, true)).Position == -1) {
                State.Messages.Add(MessageId.NeedThenElse, Code); return ExprRecognizerRes.Failed;
            }
            PString Rest2, Rest3;
            // Rest2 is the condition; Rest moves on to the text after "then".
            Rest2 = Rest.TrimmedSubstring(0, Find.Position);
            Rest = Rest.Substring(Find.Position + Find.String.Length);
            if (Rest == null || (Find = StringHelper.Find(Rest.String, new string[] { "else" }, null, true, true)).Position == -1) {
                State.Messages.Add(MessageId.NeedThenElse, Code); return ExprRecognizerRes.Failed;
            }
            // Rest3 is the then-branch and Rest becomes the else-branch.
            Rest3 = Rest.TrimmedSubstring(0, Find.Position);
            Rest = Rest.TrimmedSubstring(Find.Position + Find.String.Length);
            // Any empty part, as in "if c then else b", is reported as DeficientExpr before
            // anything is recognized.
            if (Rest2 == null || Rest3 == null || Rest == null || Rest3.String == "" || Rest.String == "" || Rest2.String == "") { State.Messages.Add(MessageId.DeficientExpr, Code); return ExprRecognizerRes.Failed; }
            ExpressionNode Exp1 = Expressions.Recognize(Rest2, PlugIn, true);
            ExpressionNode Exp2 = Expressions.Recognize(Rest3, PlugIn, true);
            ExpressionNode Exp3 = Expressions.Recognize(Rest, PlugIn, true);
            if (Exp1 == null || Exp2 == null || Exp3 == null) return ExprRecognizerRes.Failed;
            List<ExpressionNode> Children = new List<ExpressionNode>() { Exp1, Exp2, Exp3 };
            Ret = new OpExpressionNode(Operator.Condition, Children, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class AssignmentRecognizer : ExprRecognizer {
                                                   // 0    1    2    3    4    5     6     7    8    9   10
    public AssignmentRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "+=", "-=", "*=", "/=", "%=", "<<=", ">>=", "|=", "&=", "^=", "=" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Skip keeps longer operators that belong to later recognizers out of the match.
        FindRes Find = StringHelper.Find(Code.String, Operators, Skip, true);
        if (Find.Position != -1) {
            List<ExpressionNode> Args = Expressions.TwoParamOpNode(Code, Find, PlugIn);
            if (Args == null) return ExprRecognizerRes.Failed;
            Operator op = Operator.Nothing;
            // Index 10 is plain "=", which builds the assignment directly and leaves op as
            // Nothing; every other index gives the arithmetic operator of a compound assignment.
            switch (Find.Index) {
                case 0: op = Operator.Add; break;
                case 1: op = Operator.Subract; break;
                case 2: op = Operator.Multiply; break;
                case 3: op = Operator.Divide; break;
                case 4: op = Operator.Modolus; break;
                case 5: op = Operator.ShiftLeft; break;
                case 6: op = Operator.ShiftRight; break;
                case 7: op = Operator.BitwiseOr; break;
                case 8: op = Operator.BitwiseAnd; break;
                case 9: op = Operator.BitwiseXor; break;
                case 10: Ret = new OpExpressionNode(Operator.Assignment, Args, Code); break;
                default: throw new Exception("ERROR");
            }
            // A compound form such as "a += b" becomes Assignment(a, Add(a, b)); the left operand
            // node d is used both as the target and inside the operation.
            if (op != Operator.Nothing) {
                ExpressionNode d = Args[0];
                Ret = PlugIn.NewNode(new OpExpressionNode(op, Args, Code));
                if (Ret == null) return ExprRecognizerRes.Failed;
                // Only the inner operation passes through PlugIn.NewNode here; the outer
                // assignment is returned as Succeeded.
                Args = new List<ExpressionNode>() { d, Ret };
                Ret = new OpExpressionNode(Operator.Assignment, Args, Code);
            }
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class TupleCreatingRecognizer : ExprRecognizer {

    public TupleCreatingRecognizer() { Operators = NewLineRight = new string[] { "{" }; }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // A comma found in the text makes the whole text a tuple: each comma-separated part
        // becomes one element of CreateTuple.
        if (StringHelper.Find(Code.String, ',', true, true) != -1) {
            List<ExpressionNode> Args = Expressions.CreateParamNodes(PlugIn, Code, null, Code);
            if (Args == null) return ExprRecognizerRes.Failed;
            Ret = new OpExpressionNode(Operator.CreateTuple, Args, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class LogicalRecognizer : ExprRecognizer {
                                             // 0   1 
    public LogicalRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "and", "or" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Index 0 is "and" and index 1 is "or"; TwoParamOpNode turns Code and the match into the
        // operand list.
        FindRes Find = StringHelper.Find(Code.String, Operators, null, true, true, null, true);
        if (Find.Position != -1) {
            List<ExpressionNode> Args = Expressions.TwoParamOpNode(Code, Find, PlugIn);
            if (Args == null) return ExprRecognizerRes.Failed;
            Operator op;
            if (Find.Index == 0) op = Operator.And;
            else if (Find.Index == 1) op = Operator.Or;
            else throw new Exception("ERROR");
            Ret = new OpExpressionNode(op, Args, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class RelEquRecognizer : ExprRecognizer {
                                               // 0    1   2   3   4     5     6    7
    public RelEquRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "==", "<>", "<", ">", "<=", "=<", ">=", "=>" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Chained comparisons such as "a < b < c" become a conjunction of pairwise comparisons.
        // The loop below shows that the matches run from right to left: Finds[0] is the rightmost
        // operator.
        FindRes[] Finds = StringHelper.EnumFind(Code.String, Operators, Skip, true, false, null, true).ToArray();
        if (Finds.Length > 0) {
            List<ExpressionNode> Args = new List<ExpressionNode>();
            // Index -1 takes the text after the rightmost operator, the last index the text before
            // the leftmost one, and the others the text between two neighbouring operators. For "a
            // < b < c" this gives Args = [c, b, a].
            for (int i = -1; i < Finds.Length; i++) {
                int S, L;
                if (i == -1) { FindRes Find = Finds[0]; S = Find.Position + Find.String.Length; L = Code.StrLen - S; }
                else if ((i + 1) == Finds.Length) { S = 0; L = Finds[i].Position; }
                else { FindRes Find = Finds[i + 1]; S = Find.Position + Find.String.Length; L = Finds[i].Position - S; }
                PString Op = Code.TrimmedSubstring(S, L);
                // An empty operand, as in "a <" or "< b", is reported as DeficientExpr.
                if (Op.StrLen == 0) { PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code); return ExprRecognizerRes.Failed; }
                ExpressionNode Exp = Expressions.Recognize(Op, PlugIn, true);
                if (Exp == null) return ExprRecognizerRes.Failed;
                Args.Add(Exp);
            }
            // Every operand except the two outer ones sits in two comparisons, so it is wrapped
            // once in a LinkedExprNode and both comparisons refer to it through LinkingNodes; for
            // "a < b < c" only b is wrapped.
            List<LinkedExprNode> RefNodes = new List<LinkedExprNode>();
            for (int i = 1; i < Args.Count - 1; i++) RefNodes.Add(new LinkedExprNode(Args[i]));
            List<ExpressionNode> EquNodes = new List<ExpressionNode>();
            // Comparison i pairs the operand left of Finds[i] with the one to its right, a linking
            // node standing in for any middle operand. For "a < b < c" this yields [b < c, a < b].
            for (int i = 0; i < Finds.Length; i++) {
                FindRes Find = Finds[i];
                Operator op;
                switch (Find.Index) {
                    case 0: op = Operator.Equal; break;
                    case 1: op = Operator.Nonequal; break;
                    case 2: op = Operator.Less; break;
                    case 3: op = Operator.Greater; break;
                    case 4: op = Operator.LessEqual; break;
                    case 5: op = Operator.LessEqual; break;
                    case 6: op = Operator.GreaterEqual; break;
                    case 7: op = Operator.GreaterEqual; break;
                    default: throw new Exception("ERROR");
                }
                List<ExpressionNode> c = new List<ExpressionNode>();
                // The left operand is Args[i+1] only for the leftmost operator, where i is the
                // last index; the right operand is Args[i] only for the rightmost one, where i is
                // 0.
                c.Add((i != Finds.Length - 1) ? PlugIn.NewNode(new LinkingNode(RefNodes[i], Code)) : Args[i + 1]);
                c.Add((i != 0) ? PlugIn.NewNode(new LinkingNode(RefNodes[i - 1], Code)) : Args[i]);
                ExpressionNode Equ = PlugIn.NewNode(new OpExpressionNode(op, c, Code));
                if (Equ == null) return ExprRecognizerRes.Failed;
                EquNodes.Add(Equ);
            }
            // Folds the comparisons left to right into nested And nodes; with three comparisons X,
            // Y, Z the result is And(And(X, Y), Z).
            while (EquNodes.Count > 1) {
                List<ExpressionNode> c = new List<ExpressionNode>(); { c.Add(EquNodes[0]); c.Add(EquNodes[1]); }
                ExpressionNode e = new OpExpressionNode(Operator.And, c, Code);
                // The linked operands are attached only to the outermost And, which is built when
                // two nodes remain.
                if (RefNodes.Count > 0 && EquNodes.Count == 2) e.LinkedNodes = RefNodes;
                e = PlugIn.NewNode(e);
                if (e == null) return ExprRecognizerRes.Failed;
                EquNodes.RemoveAt(0);
                EquNodes[0] = e;
            }
            Ret = EquNodes[0];
            // Every node here has already gone through PlugIn.NewNode, so the result is returned
            // as DontCallNewNode.
            return ExprRecognizerRes.DontCallNewNode;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class AdditiveRecognizer : ExprRecognizer {
                                               // 0  1
    public AdditiveRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "+", "-" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Index 0 is "+" and index 1 is "-"; Find2 gets the compiler state and the Skip list.
        FindRes Find = Expressions.Find2(PlugIn.State, Code.String, Operators, Skip);
        if (Find.Position != -1) {
            List<ExpressionNode> Args = Expressions.TwoParamOpNode(Code, Find, PlugIn);
            if (Args == null) return ExprRecognizerRes.Failed;
            Operator op;
            if (Find.Index == 0) op = Operator.Add;
            else if (Find.Index == 1) op = Operator.Subract;
            else throw new Exception("ERROR");
            Ret = new OpExpressionNode(op, Args, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class MultiplicativeRecognizer : ExprRecognizer {
                                                   // 0    1   2
    public MultiplicativeRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "*", "/", "%" }; }

    /// <summary>
    /// Index 0 is "*", 1 is "/" and 2 is "%".
    /// </summary>
    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Find2 takes an operator only after an operand, so a leading "*" or the second "*" of
        // "**p" is left for the indirection.
        FindRes Find = Expressions.Find2(PlugIn.State, Code.String, Operators, Skip);
        if (Find.Position != -1) {
            List<ExpressionNode> Args = Expressions.TwoParamOpNode(Code, Find, PlugIn);
            if (Args == null) return ExprRecognizerRes.Failed;
            Operator op;
            if (Find.Index == 0) op = Operator.Multiply;
            else if (Find.Index == 1) op = Operator.Divide;
            else if (Find.Index == 2) op = Operator.Modolus;
            else throw new Exception("ERROR");
            Ret = new OpExpressionNode(op, Args, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class ShiftRecognizer : ExprRecognizer {
                                              // 0    1
    public ShiftRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "<<", ">>" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Uses StringHelper.Find rather than Find2; index 0 is "<<" and index 1 is ">>".
        FindRes Find = StringHelper.Find(Code.String, Operators, Skip, true, false, null, true);
        if (Find.Position != -1) {
            List<ExpressionNode> Args = Expressions.TwoParamOpNode(Code, Find, PlugIn);
            if (Args == null) return ExprRecognizerRes.Failed;
            Operator op;
            if (Find.Index == 0) op = Operator.ShiftLeft;
            else if (Find.Index == 1) op = Operator.ShiftRight;
            else throw new Exception("ERROR");
            Ret = new OpExpressionNode(op, Args, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class BitwiseRecognizer : ExprRecognizer {
                                              // 0   1   2
    public BitwiseRecognizer() { Operators = NewLineLeft = NewLineRight = new string[] { "&", "|", "^" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Index 0 is "&", 1 is "|" and 2 is "^", in the order of the Operators array.
        FindRes Find = Expressions.Find2(PlugIn.State, Code.String, Operators, Skip);
        if (Find.Position != -1) {
            List<ExpressionNode> Args = Expressions.TwoParamOpNode(Code, Find, PlugIn);
            if (Args == null) return ExprRecognizerRes.Failed;
            Operator op;
            if (Find.Index == 0) op = Operator.BitwiseAnd;
            else if (Find.Index == 1) op = Operator.BitwiseOr;
            else if (Find.Index == 2) op = Operator.BitwiseXor;
            else throw new Exception("ERROR");
            Ret = new OpExpressionNode(op, Args, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class CastRecognizer : ExprRecognizer {

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // Handles "(Type)operand" once IsCastString accepts the text.
        if (Expressions.IsCastString(PlugIn.State, Code.String)) {
            CompilerState State = PlugIn.State;
            IdContainer Container = PlugIn.Container;
            // Example "(int)x": the bracket matching the one at index 0 is at 4, so Left is
            // TrimmedSubstring(1, 3) = "int" and Right is the text from 5, "x".
            int i = BracketHelper.ZPos(Code.String, 0, false);
            // An unmatched opening bracket is reported on the first character.
            if (i == -1) { State.Messages.Add(MessageId.ZNumErr, Code.TrimmedSubstring(0, 1)); return ExprRecognizerRes.Failed; }
            PString Left = Code.TrimmedSubstring(1, i - 1);
            Type Type = Container.GetId<Type>(Left, GetIdMode.Everywhere);
            if (Type == null) return ExprRecognizerRes.Failed;
            PString Right = Code.TrimmedSubstring(i + 1);
            ExpressionNode Child = Expressions.Recognize(Right, PlugIn, true);
            if (Child == null) return ExprRecognizerRes.Failed;
            Ret = new CastExpressionNode(Type, Child, Code);
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class NegateRecognizer : ExprRecognizer {

    public NegateRecognizer() { NewLineRight = new string[] { "-", "+" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // A leading "-" becomes Operator.Neg over the rest of the text.
        if (Code.String.Length > 0 && Code.String[0] == '-') {
            Ret = Expressions.OneParamOpNode(Code, PlugIn, Operator.Neg);
            if (Ret == null) return ExprRecognizerRes.Failed;
            return ExprRecognizerRes.Succeeded;
        } else if (Code.String.Length > 0 && Code.String[0] == '+') {
            PString Rest = Code.TrimmedSubstring(1);
            if (Rest.StrLen == 0) { PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code); return ExprRecognizerRes.Failed; }
            Ret = Expressions.Recognize(Rest, PlugIn, true);
            if (Ret == null) return ExprRecognizerRes.Failed;
            return ExprRecognizerRes.DontCallNewNode;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class NotRecognizer : ExprRecognizer {

    public NotRecognizer() { NewLineRight = new string[] { "!" }; Init(); }

    /// <summary>
    /// Negates a node in place when it is an operator returning bool, rewriting Op.Operator with
    /// NegateOp. For relational and equality operators that ends it; for other bool operators each
    /// child is negated recursively, and a null child aborts with null. Any other node is wrapped
    /// in Operator.Not through PlugIn.NewNode.
    /// </summary>
    public static ExpressionNode Negate(ExpressionNode Node, ExprPlugIn PlugIn, PString Code) {
        if (Node is OpExpressionNode) {
            OpExpressionNode Op = Node as OpExpressionNode;
            Operator Type = Op.Operator;
            List<ExpressionNode> Children = Op.Children;
            if (Compilers.Operators.IsBoolRetOp(Type)) {
                Op.Operator = Compilers.Operators.NegateOp(Op.Operator);
                // Type holds the operator from before the rewrite, so this tests the original
                // operator.
                if (Compilers.Operators.IsRelEqualityOp(Type)) return Node;
                for (int i = 0; i < Children.Count; i++) {
                    Children[i] = Negate(Children[i], PlugIn, Code);
                    if (Children[i] == null) return null;
                }
                return Node;
            }
        }
        List<ExpressionNode> Childrens = new List<ExpressionNode>() { Node };
        return PlugIn.NewNode(new OpExpressionNode(Operator.Not, Childrens, Code));
    }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // "!x" recognizes x, then pushes the negation into it with Negate; a lone "!" is
        // DeficientExpr.
        if (Code.String.Length > 0 && Code.String[0] == '!') {
            PString Rest = Code.TrimmedSubstring(1);
            if (Rest.StrLen == 0) { PlugIn.State.Messages.Add(MessageId.DeficientExpr, Code); return ExprRecognizerRes.Failed; }
            Ret = Expressions.Recognize(Rest, PlugIn, true);
            if (Ret == null) return ExprRecognizerRes.Failed;
            Ret = Negate(Ret, PlugIn, Code);
            if (Ret == null) return ExprRecognizerRes.Failed;
            return ExprRecognizerRes.DontCallNewNode;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

public class AddressRecognizer : ExprRecognizer {

    public AddressRecognizer() { NewLineRight = new string[] { "&" }; Init(); }

    public override ExprRecognizerRes Recognize(PString Code, ExprPlugIn PlugIn, ref ExpressionNode Ret) {
        // A leading "&" becomes Operator.Address over the rest of the text, built by
        // OneParamOpNode.
        if (Code.String.Length > 0 && Code.String[0] == '&') {
            Ret = Expressions.OneParamOpNode(Code, PlugIn, Operator.Address);
            if (Ret == null) return ExprRecognizerRes.Failed;
            return ExprRecognizerRes.Succeeded;
        }
        return ExprRecognizerRes.UnknownOp;
    }

}

}
