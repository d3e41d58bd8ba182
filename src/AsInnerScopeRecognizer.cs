/*
 * Cuts the indented block under a header line out of a scope's Source array. GetInnerScope takes
 * the header's indent, checks the next content line with NLineIndent, and finds the block's last
 * line with ScopeEnd. Null entries mark consumed lines and every helper skips them, so nulling
 * lines is how a block is removed from later passes.
 */
using System;

namespace Compilers
{
    public class AsInnerScopeRecognizer : InnerScopeRecognizer
    {
        /// <summary>
        /// Returns the first index from From on whose line is non-null and not whitespace-only, or
        /// -1 if there is none.
        /// </summary>
        public static int NLine(ScopeNode Scope, int From)
        {
            var Source = Scope.Source;
            for (int j = From; j < Source.Length; ++j)
            {
                var sn = Source[j];
                if (sn != null)
                {
                    if (sn.Trim().StrLen > 0)
                        return j;
                }
            }
            return -1;
        }

        public static int NLineIndent(ScopeNode Scope, int From)
        {
            var Source = Scope.Source;
            var State = Scope.State;
            var NextLine = NLine(Scope, From);
            if (NextLine == -1)
                return -1;
            return State.GetIndent(Source[NextLine].String);
        }

        public static int ScopeEnd(ScopeNode Scope, int Index, int Indent)
        {
            var Source = Scope.Source;
            var State = Scope.State;
            int ScopeEnd = -1;
            for (int i = Index; i < Source.Length; ++i)
            {
                var Line = Source[i];
                if (Line != null)
                {
                    if (Line.String.Trim() != "")
                    if (State.GetIndent(Line.String) <= Indent)
                    {
                        ScopeEnd = i;
                        break;
                    }
                }
            }
            if (ScopeEnd == -1)
                ScopeEnd = Source.Length;
            ScopeEnd--;

            return ScopeEnd;
        }

        public override PString[] GetInnerScope(ScopeNode Scope, PString Line, int Index, bool Mod = true, object Data = null)
        {
            var Source = Scope.Source;
            var State = Scope.State;
            var CurrIndent = State.GetIndent(Source[Index]);
            Source[Index] = null;
            int FirstIndex = Index + 1;
            bool LineValid = Line != null && Line.String.Trim() != "";
            var IndentFirst = NLineIndent(Scope, FirstIndex);
            // No deeper line follows, which includes the case where NLineIndent gives -1. There is
            // then no block, and only the header's remaining text, if it has any, is returned.
            if (IndentFirst <= CurrIndent)
            {
                if (LineValid)
                {
                    return new PString[] { Line };
                }
                return new PString[] { };
            }

            int ScopeEndIndex = ScopeEnd(Scope, FirstIndex, CurrIndent);

            PString[] Result = null;
            if (LineValid)
            {
                // Slicing from the header slot leaves room for Line at position 0: a header at 3
                // with an end of 5 gives three entries, and the first is replaced by Line.
                Result = Helper.Slice(Source, Index, ScopeEndIndex - Index + 1);
                Result[0] = Line;
            }
            else
            {
                Result = Helper.Slice(Source, FirstIndex, ScopeEndIndex - FirstIndex + 1);
            }
            if (Mod)
            {
                for (int i = FirstIndex; i <= ScopeEndIndex; ++i)
                    Source[i] = null;
            }
            if (Result == null)
                throw new Exception("ERROR");
            return Result;
        }
    }
}
