using System.Collections.Generic;

namespace Compilers
{
    /// <summary>
    /// Recognizes one statement of a code scope. Code is the whole line, Word its first word, Line
    /// the rest and Index the line's index in the scope's source. UnknownOp means the line is not
    /// this recognizer's statement.
    /// </summary>
    public abstract class CommRecognizer
    {
        public abstract CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope);
    }

    /// <summary>
    /// Asks its recognizers in order; the first answer other than UnknownOp wins.
    /// </summary>
    public class MultiCommRecognizer : CommRecognizer
    {
        public List<CommRecognizer> Recognizers = new List<CommRecognizer>();

        public override CommRecognizerRes Recognize(PString Code, PString Word, PString Line, int Index, CodeScopeNode Scope)
        {
            foreach (CommRecognizer Item in Recognizers)
            {
                CommRecognizerRes Res = Item.Recognize(Code, Word, Line, Index, Scope);
                if (Res != CommRecognizerRes.UnknownOp) return Res;
            }
            return CommRecognizerRes.UnknownOp;
        }
    }
}
