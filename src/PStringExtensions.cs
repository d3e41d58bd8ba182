/*
 * Lazily trims each string of a sequence into repositioned copies.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
	public static class PStringExtensions
	{
		public static IEnumerable<PString> TrimElements(this IEnumerable<PString> self)
		{
			foreach (PString Item in self)
				yield return Item.Trim();
		}
	}
}
