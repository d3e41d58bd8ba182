/*
 * Holds one macro: its name, its body (null when it has none), and its parameter names (null or
 * empty for a plain macro), plus a Used flag that PreProcPlugIn sets on each expansion.
 */
using System.Collections.Generic;

namespace Compilers
{
    public class Macro
    {
        public PString Name;
        public ExpressionNode Value;
        public List<string> Parameters;
        public bool Used;

        public Macro(PString Name, ExpressionNode Value, List<string> Parameters)
        {
            this.Name = Name;
            this.Value = Value;
            this.Parameters = Parameters;
        }
    }
}
