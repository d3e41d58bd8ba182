/*
 * Parses the body of an enum declaration into named constant values and stores them on the
 * EnumType. ProcessScope drives GetEnumValues, which splits the body at commas and hands each
 * piece to GetEnumValue. That method checks the name, evaluates an explicit value or picks the
 * next free one, and rejects repeats. Values and UsedVals grow together, so one index refers to
 * one name and its number. Inside the body, names of values already parsed resolve to those values
 * before the usual lookup.
 */
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
    public class EnumTypeScope : ProcessableScope
    {
        public EnumType Type;
        public List<EnumValue> Values;
        public List<ulong> UsedVals;

        public EnumTypeScope(IdContainer Parent, PString[] Source, EnumType Type) : base(Parent, Source)
        {
            this.Type = Type;
        }

        /// <summary>
        /// Only values already added to Values are found here, so a value expression can refer to
        /// earlier values; any other name falls through to the base lookup.
        /// </summary>
        public override ExpressionNode GetExprRec(PString Name, ExprPlugIn PlugIn = null, GetIdMode Mode = GetIdMode.Everywhere)
        {
            foreach(EnumValue Val in Values)
                if(Val.Name == Name.String)
                    return Val.GetNode(State, Name, PlugIn, Type.TypeOfValues);

            return base.GetExprRec(Name, PlugIn, Mode);
        }

        /// <summary>
        /// An enum body holds only its values.
        /// </summary>
        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            State.Messages.Add(MessageId.CannotDeclVar, Name);
            return null;
        }

        public override bool ProcessScope()
        {
            if(!GetEnumValues(Source, Type))
                return false;

            Type.Values = Values.ToArray();
            return true;
        }

        bool GetEnumValues(PString[] Inner, EnumType EType)
        {
            Values = new List<EnumValue>();
            UsedVals = new List<ulong>();
            bool Succeeded = true;
            bool Done = false;
            foreach(PString Line in Inner)
            {
                if(Line == null)
                    continue;
                PString TLine = Line.Trim();
                if(TLine.StrLen == 0)
                    continue;

                // Only the first non-empty line is parsed; each later non-empty line is reported
                // and skipped.
                if(Done)
                {
                    State.Messages.Add(MessageId.NotExpected, Line);
                    continue;
                }

                // Each comma-separated piece is trimmed and parsed on its own; a bad piece fails
                // the whole enum, but the remaining pieces are still checked.
                foreach(PString SubLine in TLine.Split(",", System.StringSplitOptions.None, true))
                {
                    SubLine.TrimThis();
                    EnumValue Val = GetEnumValue(EType, SubLine);
                    if(Val == null)
		                Succeeded = false;
                    else
                	    Values.Add(Val);
                }
                Done = true;
            }

            return Succeeded;
        }

        EnumValue GetEnumValue(EnumType EType, PString e)
        {
	        bool Succeeded = true;
	        // Without '=', the whole piece is the name and SplitPos equals its length.
	        int SplitPos = e.IndexOf('=', 0, true);
            if(SplitPos == -1)
                SplitPos = e.StrLen;
	
            PString Name = e.TrimmedSubstring(0, SplitPos);
            if(!Helper.IsValidIdentifierName(Name.String))
            {
                State.Messages.Add(MessageId.NotValidName, e);
                Succeeded = false;
            }
            else if(Values.Exists(V => V.Name == Name.String))
            {
                State.Messages.Add(MessageId.IdAlreadyDefined, Name);
                Succeeded = false;
            }

            ConstExpressionNode Val = null;
            if(SplitPos < e.StrLen)
            {
                PString Exp = e.TrimmedSubstring(SplitPos + 1);
                if(Exp.StrLen == 0)
                {
                    State.Messages.Add(MessageId.DeficientExpr, e);
                    Succeeded = false;
                }
                else
                {                    
	                MultiPlugIn MPlugIn = GetPlugIn();
                    MPlugIn.GetPlugIn<TypeMgrPlugIn>().RetType = EType.TypeOfValues;
                    // The expression is parsed with the enum's value type as the expected result
                    // type.
                    ExpressionNode Node = Expressions.NewExpressionTree(Exp, MPlugIn, true);
	                ConstExpressionNode CNode = Node as ConstExpressionNode;

                    // UsedVals and Values share indices, so Pos also finds the name that already
                    // holds this number.
                    int Pos = CNode == null ? -1 : UsedVals.IndexOf(CNode.Unsigned);
                    if(Pos != -1)
                    {
                        State.Messages.Add(MessageId.SameEnumValue, e, new string[]{Values[Pos].Name});
                        Succeeded = false;
                    }

                    // The value is built only when the expression folded to a constant and no
                    // earlier error occurred; ConvertTo then gives it the enum type.
                    if(Node == null || CNode == null || !Succeeded)
                        Succeeded = false;
		            else
                    {                        
		                Val = CNode.ConvertTo(State, EType);
		                if(Val == null)
                            throw new System.Exception("ERROR");
                    }
                }
            }
            else
            {
                // Without '=', the smallest free value of a sequence is taken: 1, 2, 4, and so on
                // for a flag type, otherwise 0, 1, 2, and so on. Example: with 0 and 2 used, a
                // plain enum gets 1; a flag type with 1 and 2 used gets 4.
                bool Mul2 = (EType as FlagType != null);
                ulong TestVal = (ulong)(Mul2 ? 1 : 0);
                while(UsedVals.Contains(TestVal))
                {                    
	                if(Mul2)
		                TestVal *= 2;
	                else
                        TestVal++;
	                // The value wraps to 0 once counting or doubling passes the ulong range, and
	                // that is reported as overflow.
	                if(TestVal == 0)		
                    {
                        State.Messages.Add(MessageId.EnumValOverflow, e);
		                Succeeded = false;
                        break;
                    }
                }
	            if(Succeeded)
		            Val = new ConstExpressionNode(EType, TestVal, e);
            }

        
            if(Succeeded)
            {
	            // Only accepted values are recorded, which keeps UsedVals aligned with Values.
	            UsedVals.Add(Val.Unsigned);
                return new EnumValue(Name.String, Val);
            }

            return null;
        }


    }
}
