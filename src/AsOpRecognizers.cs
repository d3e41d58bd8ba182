/*
 * Builds the expression recognizer set: the constructor adds one instance of each operator
 * recognizer to the inherited Recognizers list in the fixed order written here, then calls Init.
 * The keyword-function recognizers are not added to that list. They are passed to
 * CallIndexRecognizer, which consults them for (...) and [...] forms.
 */
using System.Collections.Generic;

namespace Compilers
{
	/// <summary>
	/// Stablished the precedence between the operators.
	/// </summary>
	public class AsOpRecognizers : MultiExprRecognizer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public AsOpRecognizers()
		{
			Recognizers.Add(new SimpleArgRecognizer());
			Recognizers.Add(new LiteralRecognizer());
			Recognizers.Add(new IdRecognizer());
			Recognizers.Add(new RefRecognizer());
			Recognizers.Add(new NewRecognizer());
			Recognizers.Add(new IfThenRecognizer());
			Recognizers.Add(new AssignmentRecognizer());
			Recognizers.Add(new TupleCreatingRecognizer());
			Recognizers.Add(new LogicalRecognizer());
			Recognizers.Add(new RelEquRecognizer());
			Recognizers.Add(new AdditiveRecognizer());
			Recognizers.Add(new MultiplicativeRecognizer());
			Recognizers.Add(new ShiftRecognizer());
			Recognizers.Add(new BitwiseRecognizer());
			Recognizers.Add(new CastRecognizer());
			Recognizers.Add(new NegateRecognizer());
			Recognizers.Add(new NotRecognizer());
			Recognizers.Add(new ComplementRecognizer());
			Recognizers.Add(new AddressRecognizer());
			Recognizers.Add(new IncDecRecognizer());
			Recognizers.Add(new IndirectionRecognizer());
			// CallIndexRecognizer tries these in this order on each (...) or [...] expression, and
			// the first result other than UnknownOp is returned before any generic call or index
			// node is built.
			List<KeywordFuncRecognizer> KeywordFuncRecognizers = new List<KeywordFuncRecognizer>() {new IsDefinedRecognizer(), new SizeOfRecognizer(), new MathFuncsRecognizer()};
			Recognizers.Add(new CallIndexRecognizer(KeywordFuncRecognizers));
			Recognizers.Add(new NullCoalescingRecognizer());
			Recognizers.Add(new SafeNavigationRecognizer());
			Recognizers.Add(new MemberRecognizer());
			Recognizers.Add(new VarDeclRecognizer());
			// Init runs only after every recognizer is in the list; each recognizer's own
			// constructor likewise calls Init after setting its operator arrays.
			Init();
		}
	}


}
