/*
 * Matches one grammar label, or a sequence of label tokens, against the text at a position, in a
 * plain mode and two debug modes. The public wrappers route to MatchLabel or MatchSequence, and
 * MatchLabel handles each kind of label in turn: <E>, the $( and $) markers, :name calls, <...>
 * lexical symbols, then word forms and quoted strings. Positions are character indexes times 100,
 * so character 5 is 500. Each match yields a length plus parallel per-match lists of inputs,
 * variables, outputs and graph nodes. MatchSubGraph compiles a called graph on first use, caches
 * it in Grams, and uses RecursiveCalls to stop a call from re-entering itself at the same
 * position.
 */
using System;
using System.Collections;

namespace Allaria
{
	public partial class Grammar
	{
		/// <summary>
		/// Matches one label of a syntactic grammar at pos (chpos is the character after the
		/// spaces). Returns the number of matches; for each, its length from pos and one entry
		/// per transition read in inputs (start position), variables (the annotation read,
		/// form,WF, the marker itself or null) and outputs.
		/// </summary>
		internal int SyntaxMatchLabel(string label, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, bool xmltext, ArrayList RecursiveCalls, Gram grm)
		{
			ArrayList nodes;
			// The plain mode fills no nodes, so this local only receives the out value and is then
			// dropped.
			return MatchLabel(0, 0, label, output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
		}

		// as SyntaxMatchLabel, lengths from chpos*100, with the graph nodes of each match
		internal int DebugSyntaxMatchLabel(int graphnode, string label, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls, Gram grm)
		{
			return MatchLabel(1, graphnode, label, output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
		}

		// as DebugSyntaxMatchLabel; a sub-graph that fails gives its failure paths and a
		// negative count
		internal int DebugSyntaxFailureMatchLabel(int graphnode, string label, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls, Gram grm)
		{
			return MatchLabel(2, graphnode, label, output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
		}

		/// <summary>
		/// Matches the tokens of a label one after the other; the output goes with the first.
		/// </summary>
		internal int SyntaxMatchSequenceOfLabels(string label, string[] tokens, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, bool xmltext, ArrayList RecursiveCalls)
		{
			ArrayList nodes;
			return MatchSequence(0, 0, tokens, output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
		}

		internal int DebugSyntaxMatchSequenceOfLabels(int graphnode, string label, string[] tokens, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls)
		{
			return MatchSequence(1, graphnode, tokens, output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
		}

		internal int DebugSyntaxFailureMatchSequenceOfLabels(int graphnode, string label, string[] tokens, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls)
		{
			return MatchSequence(1, graphnode, tokens, output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
		}

		private int MatchSequence(int mode, int graphnode, string[] tokens, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls)
		{
			// In mode 0 lengths count from pos; in the debug modes they count from chpos*100, the
			// start of the first non-space character.
			int origin = mode == 0 ? pos : chpos * 100;
			// one entry per partial match: its end, then its four lists
			ArrayList ends = new ArrayList();
			// The sequence starts as one empty partial match ending at pos, so the first token has
			// a starting point.
			ends.Add(pos);
			inputs = new ArrayList(); inputs.Add(new ArrayList());
			variables = new ArrayList(); variables.Add(new ArrayList());
			outputs = new ArrayList(); outputs.Add(new ArrayList());
			nodes = new ArrayList(); nodes.Add(new ArrayList());
			// The loop stops early once no partial match survives, because a sequence fails as
			// soon as any token fails.
			for (int k = 0; k < tokens.Length && ends.Count > 0; k++)
			{
				ArrayList newends = new ArrayList(), newinputs = new ArrayList(), newvariables = new ArrayList(), newoutputs = new ArrayList(), newnodes = new ArrayList();
				for (int p = 0; p < ends.Count; p++)
				{
					int from = (int)ends[p];
					// ends are stored in hundredths, so dividing by 100 gives the character from
					// which spaces are skipped before the next token.
					int c = from / 100;
					SkipSpaces(text, ref c, xmltext);
					ArrayList l, i, v, o, n;
					// Only the first token carries the label's output, so the output is emitted
					// once per sequence. Debug modes always pass 1 here.
					int nb = MatchLabel(mode == 0 ? 0 : 1, graphnode, tokens[k], k == 0 ? output : null, text, from, c, tunb, textmft, annotations, out l, out i, out v, out o, out n, xmltext, RecursiveCalls);
					for (int m = 0; m < nb; m++)
					{
						// In mode 0 a token's length counts from 'from', and in debug modes from
						// c*100, so both sums give the absolute end. For example, "le" read at
						// character 5 gives 500 + 200 = 700.
						newends.Add((mode == 0 ? from : c * 100) + (int)l[m]);
						// Join clones the earlier lists, so partial matches that branch from the
						// same p never share a list.
						newinputs.Add(Join(inputs[p], i[m]));
						newvariables.Add(Join(variables[p], v[m]));
						newoutputs.Add(Join(outputs[p], o[m]));
						newnodes.Add(Join(nodes[p], n[m]));
					}
				}
				ends = newends; inputs = newinputs; variables = newvariables; outputs = newoutputs; nodes = newnodes;
			}
			lengths = new ArrayList();
			foreach (int end in ends)
				lengths.Add(end - origin);
			return ends.Count;
		}

		private static ArrayList Join(object a, object b)
		{
			// The clone keeps the first argument unchanged for the other branches that extend it.
			ArrayList res = (ArrayList)((ArrayList)a).Clone();
			res.AddRange((ArrayList)b);
			return res;
		}

		// mode 0: SyntaxMatchLabel, 1: its debug form, 2: its failure form
		private int MatchLabel(int mode, int graphnode, string label, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls)
		{
			lengths = inputs = variables = outputs = nodes = null;
			// Same origin rule as in MatchSequence: pos in mode 0, the start of the non-space
			// character in the debug modes.
			int origin = mode == 0 ? pos : chpos * 100;
			if (label == "<E>")
				return One(origin, origin, pos, null, output, graphnode, out lengths, out inputs, out variables, out outputs, out nodes);
			if (label.StartsWith("$(") || label == "$)")
				return One(origin, origin, pos, label, output, graphnode, out lengths, out inputs, out variables, out outputs, out nodes);
			if (label.Length > 1 && label[0] == ':')
				return MatchSubGraph(mode, graphnode, label.Substring(1), output, text, pos, chpos, tunb, textmft, annotations, out lengths, out inputs, out variables, out outputs, out nodes, xmltext, RecursiveCalls);
			// Sub-graph calls and empty matches are checked before this, because they may succeed
			// at the end of the text.
			if (chpos >= text.Length)
				return 0;
			int nb;
			string entry, lemma, category;
			string[] features;
			bool negation;
			if (label[0] == '<' && Dictionary.ParseSymbol(label, out entry, out lemma, out category, out features, out negation))
			{
				// A pos above chpos*100 lies inside the current word, and lexeme matching starts
				// there rather than at the character's start.
				int start = Math.Max(chpos * 100, origin);
				if (!negation)
					nb = matchlexeme(lemma, category, features, text, start, chpos * 100, tunb, textmft, annotations, out lengths, out inputs, out variables);
				else
				{
					// A negated symbol first matches every lexeme at start, then passes the first
					// variable of each match to FilterLexemes with the label's lemma, category and
					// features.
					nb = matchlexeme(null, null, null, text, start, chpos * 100, tunb, textmft, annotations, out lengths, out inputs, out variables);
					ArrayList lexs = new ArrayList();
					for (int i = 0; i < nb; i++)
						lexs.Add(((ArrayList)variables[i])[0]);
					FilterLexemes(ref lexs, ref lengths, lemma, category, features, true);
					nb = lexs.Count;
					// After filtering, inputs and variables are rebuilt with one entry per
					// remaining lexeme, all starting at start.
					inputs = new ArrayList();
					variables = new ArrayList();
					foreach (string lex in lexs)
					{
						inputs.Add(new ArrayList(new object[] { start }));
						variables.Add(new ArrayList(new object[] { lex }));
					}
				}
				outputs = new ArrayList();
				nodes = new ArrayList();
				for (int i = 0; i < nb; i++)
				{
					// Adds start - origin to each length, so it is measured from the same origin
					// as the other label kinds.
					lengths[i] = (int)lengths[i] + start - origin;
					outputs.Add(new ArrayList(new object[] { output }));
					nodes.Add(new ArrayList(new object[] { graphnode }));
				}
				return nb;
			}
			// word forms and quoted strings: not from inside a word
			if (chpos * 100 < pos)
				return 0;
			string form = label;
			bool quoted = label.Length > 1 && label[0] == '"' && label[label.Length - 1] == '"';
			if (quoted)
				form = label.Substring(1, label.Length - 2);
			if (form.Length == 0 || chpos + form.Length > text.Length)
				return 0;
			string read = text.Substring(chpos, form.Length);
			// Quoted strings must match exactly; bare word forms are compared through
			// ILan.DoLettersMatch.
			if (quoted ? read != form : !ILan.DoLettersMatch(read, form))
				return 0;
			int end = chpos + form.Length;
			// Unless an Asian tokenizer is used, a bare form ending in a letter fails when a
			// letter follows it, so "le" does not match the start of "les".
			if (!quoted && !ILan.AsianTokenizer && Language.IsLetter(form[form.Length - 1]) && end < text.Length && Language.IsLetter(text[end]))
				return 0;
			// The input is the start of the form, and the variable is the text actually read with
			// ",WF" appended.
			return One(origin, end * 100, chpos * 100, read + ",WF", output, graphnode, out lengths, out inputs, out variables, out outputs, out nodes);
		}

		// a single match from origin to end
		private static int One(int origin, int end, int input, string variable, string output, int graphnode,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes)
		{
			lengths = new ArrayList(new object[] { end - origin });
			inputs = new ArrayList(new object[] { new ArrayList(new object[] { input }) });
			variables = new ArrayList(new object[] { new ArrayList(new object[] { variable }) });
			outputs = new ArrayList(new object[] { new ArrayList(new object[] { output }) });
			nodes = new ArrayList(new object[] { new ArrayList(new object[] { graphnode }) });
			return 1;
		}

		/// <summary>
		/// A call :name: the sub-graph is matched from pos, unless the same call is already
		/// under way at pos (left recursion). The call itself comes first in each match's lists.
		/// </summary>
		private int MatchSubGraph(int mode, int graphnode, string name, string output, string text, int pos, int chpos, int tunb, Mft textmft, ArrayList annotations,
			out ArrayList lengths, out ArrayList inputs, out ArrayList variables, out ArrayList outputs, out ArrayList nodes, bool xmltext, ArrayList RecursiveCalls)
		{
			lengths = inputs = variables = outputs = nodes = null;
			Gram sub = (Gram)Grams[name];
			// Only when the graph is not cached yet is it found by name in Graphs and compiled,
			// with "<E>" as vocabulary entry 0.
			if (sub == null)
			{
				foreach (Graph g in Graphs)
				{
					if (g.Name != name)
						continue;
					ArrayList gvocab = new ArrayList();
					gvocab.Add("<E>");
					Hashtable ghvocab = new Hashtable();
					ghvocab.Add("<E>", 0);
					sub = g.Compile(ILan, GramType, gvocab, ghvocab, engine);
					if (sub != null)
					{
						sub.Vocab = gvocab;
						// PrepareForParsing splits the labels into VocabIn and VocabOut, which
						// later matching reads.
						sub = sub.PrepareForParsing();
					}
					// A graph that fails to compile is stored as null as well.
					Grams[name] = sub;
					break;
				}
				if (sub == null)
					return 0;
			}
			if (RecursiveCalls == null)
				RecursiveCalls = new ArrayList();
			// The key pairs the graph with its start, so :NP at 500 inside :NP at 500 fails, while
			// :NP at a later position is allowed.
			string call = name + "@" + pos;
			if (RecursiveCalls.Contains(call))
				return 0;
			RecursiveCalls.Add(call);
			int nb;
			if (mode == 0)
				nb = SyntaxMatch(text, pos, tunb, textmft, annotations, sub, false, out lengths, out inputs, out variables, out outputs, MatchType.ALL, false, xmltext, RecursiveCalls);
			else
			{
				nb = DebugSyntaxMatch(name, graphnode, text, chpos * 100, tunb, textmft, annotations, sub, out lengths, out inputs, out variables, out outputs, out nodes, MatchType.ALL, false, xmltext, RecursiveCalls);
				// In failure mode an unmatched sub-graph returns its failure paths as a negative
				// count, and callers use its absolute value.
				if (nb == 0 && mode == 2)
					nb = -FailureDebugSyntaxMatch(name, graphnode, text, chpos * 100, tunb, textmft, annotations, sub, out lengths, out inputs, out variables, out outputs, out nodes, MatchType.LONGEST, false, xmltext, RecursiveCalls);
			}
			// The key is removed after matching, so a later sibling call at the same position can
			// still run.
			RecursiveCalls.Remove(call);
			// Math.Abs lets the prefixing below also apply to the entries of failure paths.
			for (int i = 0; i < Math.Abs(nb); i++)
			{
				((ArrayList)inputs[i]).Insert(0, pos);
				((ArrayList)variables[i]).Insert(0, null);
				((ArrayList)outputs[i]).Insert(0, output);
				// nodes stays null in mode 0, because SyntaxMatch does not fill it.
				if (nodes != null)
					((ArrayList)nodes[i]).Insert(0, graphnode);
			}
			return nb;
		}

		/// <summary>
		/// True when a solution with the same length, positions, variables and outputs is
		/// stored already.
		/// </summary>
		private bool alreadythere(ArrayList lengths, int length, ArrayList positions, ArrayList position, ArrayList variables, ArrayList variable, ArrayList outputs, ArrayList output)
		{
			// With no solutions stored yet, nothing can be a duplicate.
			if (lengths == null)
				return false;
			for (int i = 0; i < lengths.Count; i++)
			{
				if ((int)lengths[i] == length && SameItems((ArrayList)positions[i], position) && SameItems((ArrayList)variables[i], variable) && SameItems((ArrayList)outputs[i], output))
					return true;
			}
			return false;
		}

		internal static bool SameItems(ArrayList a, ArrayList b)
		{
			if (a == null || b == null)
				return a == b;
			if (a.Count != b.Count)
				return false;
			for (int i = 0; i < a.Count; i++)
			{
				// Equals compares boxed positions by value, so two separately boxed 500s are
				// equal.
				if (!Equals(a[i], b[i]))
					return false;
			}
			return true;
		}

		// moves chpos past white space and, in an XML text, past tags
		internal static void SkipSpaces(string text, ref int chpos, bool xmltext)
		{
			while (chpos < text.Length)
			{
				// An unclosed '<' stops the skip, so it is then read as text.
				if (char.IsWhiteSpace(text[chpos]))
					chpos++;
				else if (xmltext && text[chpos] == '<' && text.IndexOf('>', chpos) != -1)
					chpos = text.IndexOf('>', chpos) + 1;
				else
					break;
			}
		}
	}
}
