/*
 * Abstract contract for cutting a header line's inner block out of a scope.
 */
using System;
namespace Compilers
{
    public abstract class InnerScopeRecognizer
    {
        public abstract PString[] GetInnerScope(ScopeNode Scope, PString Line, int Index, bool Mod = true, object Data = null);
    }
}
