/*
 * Holds one compilation's settings, its shared message collector and the recognizers that parse
 * lines, plus a label counter and an indentation measure that scopes reach through Scope.State.
 * The constructor creates a fresh collector and the As recognizer set. The constructor does not
 * set Format, so HasMainFunc reads its default value until Format is assigned.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Compilers
{
    public class CompilerState
    {
        public MessageCollector Messages;
        public ImageFormat Format;
        public Architecture Arch;
        public string Entry = "Main";
        public int TabSize = 4;

        public ExprRecognizer OpRecognizer;
        public CommRecognizer CommRecognizer;
        public InnerScopeRecognizer InnerScopeRecognizer;
        public VarRecognizer VarRecognizer;

        public CompilerState(Architecture Arch)
        {
            Messages = new MessageCollector(new List<Message>(), new object());
            this.Arch = Arch;
            OpRecognizer = new AsOpRecognizers();
            CommRecognizer = new AsCommRecognizers();
            InnerScopeRecognizer = new AsInnerScopeRecognizer();
            VarRecognizer = new AsVarRecognizer();
        }

        /// <summary>
        /// True only for the Console, GUI and MSCoff formats.
        /// </summary>
        public bool HasMainFunc
        {
            get
            {
                return Format == ImageFormat.Console || Format == ImageFormat.GUI || Format == ImageFormat.MSCoff;
            }
        }

        public void Reset()
        {
            // After Reset, the next read of NextLabelIndex returns 1.
            AutoLabelIndex = 0;
        }

        private int AutoLabelIndex = 0;
        public int NextLabelIndex
        {
            get
            {
                // The incremented value is returned as is, so two concurrent callers never
                // receive the same number.
                return Interlocked.Increment(ref AutoLabelIndex);
            }
        }

        /// <summary>
        /// Counts each leading space as 1 and moves each tab to the next multiple of TabSize,
        /// stopping at the first other character. With TabSize 4, a space, a tab and two spaces
        /// give 1, then 4, then 6. A TabSize of 0 makes the modulo throw.
        /// </summary>
        public int GetIndent(string String)
        {
            if (String == null)
                return 0;
            int Level = 0;
            for (int i = 0; i < String.Length; ++i)
            {
                var Ch = String[i];
                if (Ch == '\t')
                {
                    Level += TabSize - Level % TabSize;
                }
                else if (Ch == ' ')
                {
                    ++Level;
                }
                else break;
            }
            return Level;
        }

        public int GetIndent(PString String)
        {
            if (String == null)
                return 0;
            return GetIndent(String.String);
        }

        /// <summary>
        /// Returns true when the trimmed line is empty. Otherwise it reports the leftover text as
        /// NotExpected and returns false.
        /// </summary>
        public bool ChkNotExpected(PString Line)
        {
            PString Data = Line.Trim();
            if (Data.StrLen > 0)
            {
                Messages.Add(MessageId.NotExpected, Data);
                return false;
            }
            return true;
        }
    }
}
