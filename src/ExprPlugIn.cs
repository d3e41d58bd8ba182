/*
 * Defines the plug-in chain that processes expression nodes as they are created and finished. A
 * MultiPlugIn hands each node to its plug-ins in list order. Any plug-in may replace the node
 * through the ref parameter, and a Ready or Failed result stops the walk. The global and local
 * setups differ only in which plug-ins they register; the local one adds the compiler and
 * architecture plug-ins.
 */
using System.Collections.Generic;

namespace Compilers
{
    public abstract class ExprPlugIn
    {
        #region ====== Variables ======

        public ExprPlugIn Root; // Root plugin for this expression.
        public IdContainer Container;
        public CompilerState State;
        public PreprocessorState PreState;
        public ExprRecognizer Recognizer;

        #endregion

        #region ====== New Node ======

        public virtual PlugInRes NewNode(ref ExpressionNode Node) { return PlugInRes.Succeeded; /* Result doesn't matter */ }
        /// <summary>
        /// Wrapper over the ref form that returns the node, possibly replaced, or null when the
        /// result is Failed.
        /// </summary>
        public ExpressionNode NewNode(ExpressionNode Node) { if (NewNode(ref Node) == PlugInRes.Failed) return null; else return Node; }

        #endregion
        #region ====== End ======
        
        public virtual PlugInRes End(ref ExpressionNode Node) { return PlugInRes.Succeeded; /* Result doesn't matter */ }
        /// <summary>
        /// Follows the same null-on-Failed convention as the NewNode wrapper.
        /// </summary>
        public ExpressionNode End(ExpressionNode Node) { if (End(ref Node) == PlugInRes.Failed) return null; else return Node; }

        #endregion
        #region ====== Others ======
        
        public virtual bool Begin() { return true; }

        /// <summary>
        /// Root starts as this plug-in and is overwritten by AddPlugIn when the plug-in joins a
        /// MultiPlugIn. Container.State is dereferenced here, so a null Container throws.
        /// </summary>
        public ExprPlugIn(IdContainer Container) { Root = this; this.Container = Container; State = Container.State; PreState = Container.PreState; Recognizer = State.OpRecognizer; }

        #endregion
        #region ====== Other Nodes ======

        /// <summary>
        /// Default for plug-ins that cannot declare variables: it reports CannotDeclVar at Code and
        /// yields no node.
        /// </summary>
        public virtual ExpressionNode DeclareVariable(PString Code, PString TypeName, PString Name) { State.Messages.Add(MessageId.CannotDeclVar, Code); return null; }

        #endregion

        public virtual T GetPlugIn<T>() where T : ExprPlugIn { if (this is T) return this as T; return null; }
    }

    public class MultiPlugIn : ExprPlugIn
    {
        #region ====== Variables ======

        public List<ExprPlugIn> PlugIns = new List<ExprPlugIn>();

        #endregion

        #region ====== Constructor and Methods ======

        public MultiPlugIn(IdContainer Container) : base(Container) { }
        public override PlugInRes NewNode(ref ExpressionNode Node)
        {
            foreach (ExprPlugIn PlugIn in PlugIns)
            {
                PlugInRes Res = PlugIn.NewNode(ref Node);
                // Each plug-in sees the node as earlier plug-ins left it. Ready or Failed ends the
                // walk at once, so the order of PlugIns decides precedence.
                if (Res == PlugInRes.Ready || Res == PlugInRes.Failed) return Res;
            }

            /* If there's a STR node (undeclared variable), report an error message */
            if (Node is StrExpressionNode) { State.Messages.Add(MessageId.UnknownId, Node.Code); return PlugInRes.Failed; }

            return PlugInRes.Succeeded;
        }
        /// <summary>
        /// Every plug-in must begin successfully; the first false stops the loop and skips the
        /// rest.
        /// </summary>
        public override bool Begin() { foreach (ExprPlugIn PlugIn in PlugIns) if (!PlugIn.Begin()) return false; return true; }
        public override PlugInRes End(ref ExpressionNode Node)
        {
            foreach (ExprPlugIn PlugIn in PlugIns)
            {
                PlugInRes Res = PlugIn.End(ref Node);
                if (Res == PlugInRes.Ready || Res == PlugInRes.Failed) return Res;
            }

            return PlugInRes.Succeeded;
        }

        public override ExpressionNode DeclareVariable(PString Code, PString TypeName, PString Name)
        {
            // Forwards to the first registered CompilerPlugIn, which among the shown setups only
            // LocalPlugIn adds. Otherwise the base reports the error.
            CompilerPlugIn CPlugIn = GetPlugIn<CompilerPlugIn>();
            if (CPlugIn != null) return CPlugIn.DeclareVariable(Code, TypeName, Name);
            return base.DeclareVariable(Code, TypeName, Name);
        }

        /// <summary>
        /// The first match in the list wins; if nothing matches, this MultiPlugIn itself is tested.
        /// </summary>
        public override T GetPlugIn<T>() { foreach (ExprPlugIn PlugIn in PlugIns) if (PlugIn is T) return PlugIn as T; return base.GetPlugIn<T>(); }
        public void AddPlugIn(ExprPlugIn PlugIn) { PlugIns.Add(PlugIn); PlugIn.Root = this; }

        #endregion
    }

    public class GlobalPlugIn : MultiPlugIn
    {
        public GlobalPlugIn(IdContainer Container) : base(Container)
        {
            AddPlugIn(new PreProcPlugIn(Container, false));
            AddPlugIn(new TypeMgrPlugIn(Container));
            AddPlugIn(new CalcPlugIn(Container, true));
        }
    }
    public class LocalPlugIn : MultiPlugIn
    {
        public LocalPlugIn(IdContainer Container) : base(Container)
        {
            Architecture Arch = Container.State.Arch;

            AddPlugIn(new PreProcPlugIn(Container, false));
            AddPlugIn(new TypeMgrPlugIn(Container));
            AddPlugIn(new CalcPlugIn(Container, false));
            AddPlugIn(new CompilerPlugIn(Container));
            // The architecture's plug-in is added last, so it only sees nodes that no earlier
            // plug-in ended with Ready or Failed.
            AddPlugIn(Arch.CreatePlugIn(Container));
        }
    }
}
