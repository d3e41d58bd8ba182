/*
 * Records which identifier nodes were assigned and which were read before any assignment, and
 * answers lookups by Identifier.
 */
using System.Collections.Generic;

namespace Compilers
{
    public class NodeVariables
    {
        #region ====== Variables ======

        public List<IdExpressionNode> AssignedIds = new List<IdExpressionNode>(), UsedBeforeAssignIds = new List<IdExpressionNode>();

        #endregion
        #region ====== Methods ======

        /// <summary>
        /// Linear scan comparing each node's Id with ==; duplicate entries do not change the
        /// answer.
        /// </summary>
        public bool UsedBeforeAssign(Identifier Id)
        {
            foreach (IdExpressionNode Node in UsedBeforeAssignIds)
                if (Node.Id == Id) return true;

            return false;
        }
        public bool Assigned(Identifier Id)
        {
            foreach (IdExpressionNode Node in AssignedIds)
                if (Node.Id == Id) return true;

            return false;
        }
        /// <summary>
        /// True only when every Id is assigned; an empty sequence gives true.
        /// </summary>
        public bool Assigned(IEnumerable<Identifier> Ids)
        {
            foreach (Identifier Id in Ids) if (!Assigned(Id)) return false;
            return true;
        }

        #endregion
    }
}
