using System;
using System.Collections;

namespace Allaria
{
	/// <summary>
	/// The annotation structure of a text: where each text unit lies (units are numbered from
	/// 1) and, per unit, its transitions { begin, end, annotation index }, in hundredths of a
	/// character from the unit's start.
	/// </summary>
	internal class Mft
	{
		internal int[] tuAddresses;
		internal int[] tuLengths;
		internal int lasttunb;
		internal ArrayList[] transitions;

		internal Mft(ArrayList addresses, ArrayList lengths)
		{
			tuAddresses = new int[addresses.Count + 1];
			tuLengths = new int[addresses.Count + 1];
			transitions = new ArrayList[addresses.Count + 1];
			for (int i = 0; i < addresses.Count; i++)
			{
				tuAddresses[i + 1] = (int)addresses[i];
				tuLengths[i + 1] = (int)lengths[i];
				transitions[i + 1] = new ArrayList();
			}
		}

		internal void AddTransition(int tu, int begin, int end, int annotation, bool unique)
		{
			if (unique)
			{
				foreach (int[] t in transitions[tu])
					if (t[0] == begin && t[1] == end && t[2] == annotation)
						return;
			}
			transitions[tu].Add(new int[] { begin, end, annotation });
		}

		internal bool ThereAreLexs(int tu, int pos)
		{
			foreach (int[] t in transitions[tu])
				if (t[0] == pos)
					return true;
			return false;
		}

		/// <summary>
		/// The annotations of the transitions that start at the later of cpos and after, and
		/// their lengths from cpos.
		/// </summary>
		internal int GetAllLexIds(int tu, int cpos, int after, out ArrayList ids, out ArrayList lengths)
		{
			ids = new ArrayList();
			lengths = new ArrayList();
			int start = Math.Max(cpos, after);
			foreach (int[] t in transitions[tu])
			{
				if (t[0] != start)
					continue;
				ids.Add(t[2]);
				lengths.Add(t[1] - cpos);
			}
			return ids.Count;
		}

		/// <summary>
		/// Removes, among the transitions that start at the first place at or after pos, those
		/// whose lexeme the symbol info does not accept; xrefs tells whether one of them was
		/// part of an XREF. Returns how many went.
		/// </summary>
		internal int FilterTransitions(ArrayList annotations, int tu, int pos, string info, out bool xrefs)
		{
			xrefs = false;
			string entry, lemma, category;
			string[] feats;
			bool negation;
			if (!Dictionary.ParseSymbol(info, out entry, out lemma, out category, out feats, out negation))
				return 0;
			int start = int.MaxValue;
			foreach (int[] t in transitions[tu])
				if (t[0] >= pos)
					start = Math.Min(start, t[0]);
			int removed = 0;
			for (int i = transitions[tu].Count - 1; i >= 0; i--)
			{
				int[] t = (int[])transitions[tu][i];
				if (t[0] != start)
					continue;
				ArrayList lexeme = new ArrayList();
				lexeme.Add(annotations[t[2]]);
				Grammar.FilterConstraint(lexeme, entry, lemma, category, feats, negation);
				if (lexeme.Count > 0)
					continue;
				xrefs |= ((string)annotations[t[2]]).IndexOf("XREF") != -1;
				transitions[tu].RemoveAt(i);
				removed++;
			}
			return removed;
		}

		/// <summary>
		/// Removes the transitions that no path reaches any more: those that start inside
		/// another transition when no transition ends between that one's start and theirs.
		/// </summary>
		internal int RemoveOrphans(int tu)
		{
			int removed = 0;
			for (bool again = true; again; )
			{
				again = false;
				for (int i = transitions[tu].Count - 1; i >= 0; i--)
				{
					int[] t = (int[])transitions[tu][i];
					int cover = -1;
					foreach (int[] u in transitions[tu])
						if (u[0] < t[0] && t[0] < u[1])
							cover = Math.Max(cover, u[0]);
					if (cover == -1)
						continue;
					bool reached = false;
					foreach (int[] u in transitions[tu])
						reached |= u[1] > cover && u[1] <= t[0];
					if (reached)
						continue;
					transitions[tu].RemoveAt(i);
					removed++;
					again = true;
				}
			}
			return removed;
		}

		/// <summary>
		/// Removes the pieces of an XREF annotation (XREF=n.k: k pieces) whose group lost one.
		/// </summary>
		internal int FilterInconsistentXrefs(ArrayList annotations, int tu)
		{
			Hashtable count = new Hashtable();
			foreach (int[] t in transitions[tu])
			{
				string tag = XrefTag((string)annotations[t[2]]);
				if (tag != null)
					count[tag] = (count[tag] == null ? 0 : (int)count[tag]) + 1;
			}
			int removed = 0;
			for (int i = transitions[tu].Count - 1; i >= 0; i--)
			{
				string tag = XrefTag((string)annotations[((int[])transitions[tu][i])[2]]);
				int pieces;
				if (tag == null || !int.TryParse(tag.Substring(tag.IndexOf('.') + 1), out pieces) || (int)count[tag] >= pieces)
					continue;
				transitions[tu].RemoveAt(i);
				removed++;
			}
			return removed;
		}

		// "n.k" of XREF=n.k, or null
		private static string XrefTag(string annotation)
		{
			int at = annotation == null ? -1 : annotation.IndexOf("XREF=");
			if (at == -1)
				return null;
			int end = at + 5;
			while (end < annotation.Length && (char.IsDigit(annotation[end]) || annotation[end] == '.')) end++;
			return annotation.Substring(at + 5, end - at - 5);
		}
	}
}
