using System;
using System.Collections;
using System.Text;

namespace Allaria
{
	/// <summary>
	/// A compiled graph: states with their transitions, and the vocabulary of labels that the
	/// transitions index. Labels are "in" or "in/out"; VocabIn and VocabOut hold their parts.
	/// </summary>
	internal class Gram
	{
		internal ArrayList States = new ArrayList();
		internal ArrayList Vocab;
		internal ArrayList VocabIn;
		internal ArrayList VocabOut;
		internal ArrayList IsTerminal = new ArrayList();
		internal ArrayList GFirsts;
		internal GrammarFirst GFirst;
		internal GrammarType Type;

		/// <summary>
		/// Splits every label into VocabIn and VocabOut (null when there is no output), in
		/// place, keeping the states as they are.
		/// </summary>
		internal Gram PrepareForParsingNoDeterm()
		{
			VocabIn = new ArrayList();
			VocabOut = new ArrayList();
			foreach (string label in Vocab)
			{
				int slash = -1;
				for (int i = 0; i < label.Length && slash == -1; i++)
				{
					if (label[i] == '\\')
						i++;
					else if (label[i] == '/')
						slash = i;
				}
				string input = slash == -1 ? label : label.Substring(0, slash);
				VocabIn.Add(input.Replace("\\/", "/").Replace("\\\\", "\\"));
				VocabOut.Add(slash == -1 ? null : label.Substring(slash + 1));
			}
			return this;
		}

		/// <summary>
		/// As PrepareForParsingNoDeterm; in a syntactic Gram, a state whose transitions all
		/// read distinct word forms also gets them in hWordForms, under every spelling that
		/// its labels match, and is marked OnlyWordForms.
		/// </summary>
		internal Gram PrepareForParsing()
		{
			PrepareForParsingNoDeterm();
			if (Type != GrammarType.Syntax)
				return this;
			foreach (State st in States)
			{
				st.hWordForms = new Hashtable();
				st.OnlyWordForms = false;
				Hashtable forms = new Hashtable();
				for (int i = 0; i < st.Dests.Count && forms != null; i++)
				{
					string label = (string)VocabIn[(int)st.IdLabels[i]];
					ArrayList spellings = IsWordForm(label) ? Spellings(label) : null;
					if (spellings == null)
						forms = null;
					else
					{
						foreach (string spelling in spellings)
						{
							if (forms.ContainsKey(spelling))
							{
								forms = null;
								break;
							}
							forms[spelling] = new dstlbl((int)st.Dests[i], (int)st.IdLabels[i]);
						}
					}
				}
				if (forms != null && forms.Count > 0)
				{
					st.hWordForms = forms;
					st.OnlyWordForms = true;
				}
			}
			return this;
		}

		// a run of letters, or one other character that is not the start of a special label
		internal static bool IsWordForm(string label)
		{
			if (label.Length == 0)
				return false;
			if (label.Length == 1)
				return "<\"{:$".IndexOf(label[0]) == -1 && !char.IsWhiteSpace(label[0]);
			foreach (char c in label)
			{
				if (!Language.IsLetter(c))
					return false;
			}
			return true;
		}

		// every text that the label matches: its lower-case letters in either case; null
		// when there are too many
		private static ArrayList Spellings(string label)
		{
			ArrayList res = new ArrayList();
			res.Add("");
			foreach (char c in label)
			{
				ArrayList next = new ArrayList();
				foreach (string prefix in res)
				{
					next.Add(prefix + c);
					if (char.IsLower(c) && char.ToUpper(c) != c)
						next.Add(prefix + char.ToUpper(c));
				}
				res = next;
				if (res.Count > 64)
					return null;
			}
			return res;
		}

		/// <summary>
		/// Fills GFirsts: per state, the word forms that its transitions read, or null when it
		/// is terminal or any of its transitions reads something else. Returns statenb's.
		/// </summary>
		internal GrammarFirst ComputeFirst(Engine engine, Grammar grammar, int statenb)
		{
			GFirsts = new ArrayList();
			for (int s = 0; s < States.Count; s++)
			{
				State st = (State)States[s];
				ArrayList first = (bool)IsTerminal[s] ? null : new ArrayList();
				for (int i = 0; i < st.Dests.Count && first != null; i++)
				{
					string label = (string)VocabIn[(int)st.IdLabels[i]];
					if (IsWordForm(label))
						first.Add(label);
					else
						first = null;
				}
				GFirsts.Add(new GrammarFirst(first, grammar.ILan));
			}
			return (GrammarFirst)GFirsts[statenb];
		}

		// the index of the label in this Gram's vocabulary, added when new
		internal int AddLabel(string input, string output)
		{
			int idx = Graph.GetLabel(Vocab, null, input, output);
			while (VocabIn.Count < Vocab.Count)
			{
				VocabIn.Add(input);
				VocabOut.Add(output);
			}
			return idx;
		}

		/// <summary>
		/// Inflects lemma along every path of this paradigm: letters are written at the
		/// cursor, which starts at the end of the lemma; &lt;E&gt; writes nothing, &lt;B&gt; deletes
		/// the letter before the cursor, &lt;D&gt; repeats it, &lt;L&gt; and &lt;R&gt; move the
		/// cursor, :Name goes on with paradigm Name. Outputs are joined into the features.
		/// </summary>
		internal void Inflect(Language lan, string lemma, out string[] forms, out string[] feats, Hashtable paradigms, out string errmes)
		{
			ArrayList words = new ArrayList();
			ArrayList cursors = new ArrayList();
			ArrayList features = new ArrayList();
			errmes = null;
			Inflect(lemma, lemma.Length, "", paradigms, 0, words, cursors, features, ref errmes);
			forms = (string[])words.ToArray(typeof(string));
			feats = (string[])features.ToArray(typeof(string));
		}

		private void Inflect(string word, int cursor, string feats, Hashtable paradigms, int depth, ArrayList words, ArrayList cursors, ArrayList features, ref string errmes)
		{
			if (VocabIn == null)
				PrepareForParsingNoDeterm();
			Stack stack = new Stack();
			stack.Push(new object[] { 0, word, cursor, feats, 0 });
			while (stack.Count > 0)
			{
				object[] tr = (object[])stack.Pop();
				int statenb = (int)tr[0];
				int steps = (int)tr[4];
				if ((bool)IsTerminal[statenb] && !Contains(words, cursors, features, (string)tr[1], (int)tr[2], (string)tr[3]))
				{
					words.Add(tr[1]);
					cursors.Add(tr[2]);
					features.Add(tr[3]);
				}
				State st = (State)States[statenb];
				for (int i = 0; i < st.Dests.Count && steps < 1000; i++)
				{
					int lbl = (int)st.IdLabels[i];
					string input = (string)VocabIn[lbl];
					string output = (string)VocabOut[lbl];
					string newfeats = (string)tr[3] + output;
					if (input.StartsWith(":"))
					{
						Gram sub = (Gram)paradigms[input.Substring(1)];
						if (sub == null || depth >= 10)
						{
							errmes = "Cannot find paradigm " + input.Substring(1);
							continue;
						}
						ArrayList subwords = new ArrayList(), subcursors = new ArrayList(), subfeats = new ArrayList();
						sub.Inflect((string)tr[1], (int)tr[2], newfeats, paradigms, depth + 1, subwords, subcursors, subfeats, ref errmes);
						for (int k = 0; k < subwords.Count; k++)
							stack.Push(new object[] { st.Dests[i], subwords[k], subcursors[k], subfeats[k], steps + 1 });
						continue;
					}
					StringBuilder w = new StringBuilder((string)tr[1]);
					int c = (int)tr[2];
					if (!Apply(input, w, ref c))
						continue;
					stack.Push(new object[] { st.Dests[i], w.ToString(), c, newfeats, steps + 1 });
				}
			}
		}

		private static bool Contains(ArrayList words, ArrayList cursors, ArrayList features, string word, int cursor, string feats)
		{
			for (int i = 0; i < words.Count; i++)
			{
				if ((string)words[i] == word && (int)cursors[i] == cursor && (string)features[i] == feats)
					return true;
			}
			return false;
		}

		// applies one paradigm token to the word at the cursor; false when it cannot
		private static bool Apply(string token, StringBuilder w, ref int c)
		{
			switch (token)
			{
				case "<E>":
					return true;
				case "<B>":
					if (c == 0)
						return false;
					w.Remove(--c, 1);
					return true;
				case "<D>":
					if (c == 0)
						return false;
					w.Insert(c, w[c - 1]);
					c++;
					return true;
				case "<L>":
					if (c == 0)
						return false;
					c--;
					return true;
				case "<R>":
					if (c >= w.Length)
						return false;
					c++;
					return true;
			}
			if (token.Length > 1 && token[0] == '"' && token[token.Length - 1] == '"')
				token = token.Substring(1, token.Length - 2);
			w.Insert(c, token);
			c += token.Length;
			return true;
		}

		/// <summary>
		/// An &lt;E&gt; transition with an output whose destination is not terminal is replaced
		/// by the destination's transitions, each with that output before its own.
		/// </summary>
		internal void PushEpsilonsWithOutputs()
		{
			ArrayList before = new ArrayList();
			foreach (State st in States)
			{
				before.Add(new ArrayList[] { (ArrayList)st.Dests.Clone(), (ArrayList)st.IdLabels.Clone() });
			}
			for (int s = 0; s < States.Count; s++)
			{
				State st = (State)States[s];
				for (int i = 0; i < st.Dests.Count; i++)
				{
					int lbl = (int)st.IdLabels[i];
					int dst = (int)st.Dests[i];
					string output = (string)VocabOut[lbl];
					if ((string)VocabIn[lbl] != "<E>" || output == null || (bool)IsTerminal[dst] || dst == s)
						continue;
					st.Dests.RemoveAt(i);
					st.IdLabels.RemoveAt(i);
					ArrayList[] next = (ArrayList[])before[dst];
					for (int k = 0; k < next[0].Count; k++)
					{
						int nlbl = (int)next[1][k];
						st.Dests.Insert(i, next[0][k]);
						st.IdLabels.Insert(i, AddLabel((string)VocabIn[nlbl], output + (string)VocabOut[nlbl]));
					}
					i += next[0].Count - 1;
				}
			}
		}

		// the names of the graphs that this Gram calls with :Name
		internal void allGrmRecursiveCalls(ref Hashtable calls)
		{
			foreach (State st in States)
			{
				foreach (int lbl in st.IdLabels)
				{
					string input = (string)VocabIn[lbl];
					if (!input.StartsWith(":") || input.Length < 2)
						continue;
					if (calls == null)
						calls = new Hashtable();
					if (!calls.ContainsKey(input.Substring(1)))
						calls.Add(input.Substring(1), null);
				}
			}
		}

		/// <summary>
		/// Each :name transition is replaced by a copy of sub's states, entered and left on
		/// &lt;E&gt;, the call's output on the way in; with no sub (no such graph), the call
		/// matches nothing and is removed.
		/// </summary>
		internal void replaceRecursiveCall(string name, Gram sub)
		{
			int nbstates = States.Count;
			for (int s = 0; s < nbstates; s++)
			{
				State st = (State)States[s];
				for (int i = 0; i < st.Dests.Count; i++)
				{
					int lbl = (int)st.IdLabels[i];
					if ((string)VocabIn[lbl] != ":" + name)
						continue;
					if (sub == null)
					{
						st.Dests.RemoveAt(i);
						st.IdLabels.RemoveAt(i--);
						continue;
					}
					int dst = (int)st.Dests[i];
					int offset = States.Count;
					foreach (State subst in sub.States)
					{
						State copy = new State(subst.GraphNodeNumber);
						for (int k = 0; k < subst.Dests.Count; k++)
						{
							int sublbl = (int)subst.IdLabels[k];
							copy.AddTransition(offset + (int)subst.Dests[k], AddLabel((string)sub.VocabIn[sublbl], (string)sub.VocabOut[sublbl]));
						}
						States.Add(copy);
						IsTerminal.Add(false);
					}
					for (int k = 0; k < sub.States.Count; k++)
					{
						if ((bool)sub.IsTerminal[k])
							((State)States[offset + k]).AddTransition(dst, AddLabel("<E>", null));
					}
					st.Dests[i] = offset;
					st.IdLabels[i] = AddLabel("<E>", (string)VocabOut[lbl]);
				}
			}
		}
	}
}
