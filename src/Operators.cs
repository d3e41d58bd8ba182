using System;

namespace Compilers
{
    /// <summary>
    /// Groups of operators, as the types, the plug-ins and the back end ask for them.
    /// </summary>
    public static class Operators
    {
        public static bool IsArithmeticalOp(Operator Op)
        {
            return Op == Operator.Add || Op == Operator.Subract || Op == Operator.Multiply ||
                   Op == Operator.Divide || Op == Operator.Modolus;
        }

        public static bool IsBitwiseOp(Operator Op)
        {
            return Op == Operator.BitwiseAnd || Op == Operator.BitwiseOr || Op == Operator.BitwiseXor;
        }

        public static bool IsShiftOp(Operator Op)
        {
            return Op == Operator.ShiftLeft || Op == Operator.ShiftRight;
        }

        /// <summary>
        /// The binary operators that compute a value of their operands' kind.
        /// </summary>
        public static bool IsBitArithmOp(Operator Op)
        {
            return IsArithmeticalOp(Op) || IsBitwiseOp(Op) || IsShiftOp(Op);
        }

        public static bool IsRelEqualityOp(Operator Op)
        {
            return Op >= Operator.Less && Op <= Operator.GreaterEqual;
        }

        public static bool IsLogicalOp(Operator Op)
        {
            return Op == Operator.And || Op == Operator.Or;
        }

        /// <summary>
        /// The conditions: comparisons and the logical operators.
        /// </summary>
        public static bool IsBoolRetOp(Operator Op)
        {
            return IsRelEqualityOp(Op) || IsLogicalOp(Op);
        }

        public static bool IsMathsOp(Operator Op)
        {
            return Op >= Operator.Abs && Op <= Operator.ACos;
        }

        /// <summary>
        /// Operators that only compute from their operands, so constant operands can be folded.
        /// </summary>
        public static bool IsStdOp(Operator Op)
        {
            switch (Op)
            {
                case Operator.Nothing:
                case Operator.Assignment:
                case Operator.CreateTuple:
                case Operator.New:
                case Operator.Ref:
                case Operator.Indirection:
                case Operator.Call:
                case Operator.Index:
                case Operator.Member:
                case Operator.Address:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The operator of the opposite condition: a &lt; b against a &gt;= b, and And against Or
        /// for the negated operands.
        /// </summary>
        public static Operator NegateOp(Operator Op)
        {
            switch (Op)
            {
                case Operator.Equal: return Operator.Nonequal;
                case Operator.Nonequal: return Operator.Equal;
                case Operator.Less: return Operator.GreaterEqual;
                case Operator.GreaterEqual: return Operator.Less;
                case Operator.Greater: return Operator.LessEqual;
                case Operator.LessEqual: return Operator.Greater;
                case Operator.And: return Operator.Or;
                case Operator.Or: return Operator.And;
            }
            throw new Exception("ERROR");
        }
    }
}
