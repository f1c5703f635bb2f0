using System.Collections;

namespace Allaria
{
	/// <summary>
	/// The word forms that can be read first from one state; First is null when anything may
	/// come first, and then every token is accepted.
	/// </summary>
	internal class GrammarFirst
	{
		internal ArrayList First;
		internal Language Lan;

		internal GrammarFirst(ArrayList first, Language lan)
		{
			First = first;
			Lan = lan;
		}

		internal bool Match(string token, bool offsetZero)
		{
			if (First == null)
				return true;
			foreach (string form in First)
			{
				if (Lan.DoLettersMatch(token, form))
					return true;
			}
			return false;
		}
	}
}
