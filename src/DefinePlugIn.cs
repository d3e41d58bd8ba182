/*
 * Prepares a macro body for later expansion. MacroArgPlugIn turns each identifier that names a
 * macro parameter into a MacroArgNode holding that parameter's position. DefinePlugIn adds it
 * before a non-IfDef PreProcPlugIn and a CalcPlugIn.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    public class MacroArgPlugIn : ExprPlugIn
    {
        public List<string> Parameters;

        public MacroArgPlugIn(IdContainer Container, List<string> Parameters) : base(Container)
        {
            this.Parameters = Parameters;
        }

        public override PlugInRes NewNode(ref ExpressionNode Node)
        {
            if (Node is StrExpressionNode)
            {
                if (Parameters != null)
                {
                    // IndexOf gives the first match, so with Parameters (x, y, z) the name y
                    // becomes MacroArgNode(1); a null list leaves every node as it is.
                    int Index = Parameters.IndexOf(Node.Code.String);

                    if (Index != -1)
                    {
                        Node = Root.NewNode(new MacroArgNode(Index, Node.Code));

                        return PlugInRes.Ready;
                    }
                }
            }

            return PlugInRes.Succeeded;
        }
    }

    public class DefinePlugIn : MultiPlugIn
    {
        public DefinePlugIn(IdContainer Container, List<string> Parameters) : base(Container)
        {
            AddPlugIn(new MacroArgPlugIn(Container, Parameters));
            AddPlugIn(new PreProcPlugIn(Container, false));
            AddPlugIn(new CalcPlugIn(Container, false));
        }
    }
}
