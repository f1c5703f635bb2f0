using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace Allaria
{
	public partial class Engine
	{
		// $NAME, then an optional operator: _, _x, $CAT, $FR, $FR_x, $FR$EN...
		private static readonly Regex variablePattern = new Regex(@"\$(?<name>[A-Za-z0-9]+)(?<op>_[A-Za-z0-9+]*|\$[A-Za-z]+(\$[A-Za-z]+)?(_[A-Za-z0-9+]*)?)?");

		/////////////// filters of the solutions found at one position

		// keeps the solutions whose flag is set, in the four parallel lists
		private static int KeepSolutions(ArrayList l, ArrayList p, ArrayList v, ArrayList o, bool[] keep)
		{
			for (int i = keep.Length - 1; i >= 0; i--)
			{
				if (keep[i])
					continue;
				l.RemoveAt(i);
				p.RemoveAt(i);
				v.RemoveAt(i);
				o.RemoveAt(i);
			}
			return l.Count;
		}

		private static bool OutputHolds(ArrayList output, string what)
		{
			foreach (object s in output)
			{
				if (s is string && ((string)s).IndexOf(what) != -1)
					return true;
			}
			return false;
		}

		// the end of the <...> that opens at i, or -1 when it stays open
		private static int ClosingBracket(string s, int i)
		{
			int depth = 0;
			for (int j = i; j < s.Length; j++)
			{
				if (s[j] == '\\')
					j++;
				else if (s[j] == '<')
					depth++;
				else if (s[j] == '>' && --depth == 0)
					return j;
			}
			return -1;
		}

		/// <summary>
		/// The annotations of an output list, each as { opening transition, info, closing
		/// transition }: "&lt;NAME..." opens one that the next unmatched '&gt;' closes; a complete
		/// &lt;SYMBOL&gt; opens and closes on its own transition. consistent is false when a '&gt;'
		/// closes nothing or an annotation stays open (its closing transition is then -1).
		/// </summary>
		private static ArrayList ReadAnnotations(ArrayList output, out bool consistent)
		{
			ArrayList res = new ArrayList();
			Stack open = new Stack();
			consistent = true;
			for (int t = 0; t < output.Count; t++)
			{
				string s = output[t] as string;
				for (int i = 0; s != null && i < s.Length; i++)
				{
					if (s[i] == '\\')
						i++;
					else if (s[i] == '<')
					{
						int close = ClosingBracket(s, i);
						object[] a = new object[] { t, close == -1 ? s.Substring(i) : s.Substring(i, close - i + 1), close == -1 ? -1 : t };
						res.Add(a);
						if (close == -1)
						{
							open.Push(a);
							break;
						}
						i = close;
					}
					else if (s[i] == '>')
					{
						if (open.Count == 0)
							consistent = false;
						else
							((object[])open.Pop())[2] = t;
					}
				}
			}
			consistent &= open.Count == 0;
			return res;
		}

		// drops the solutions that open an XREF annotation and do not close it
		internal int FilterXrefs(ArrayList l, ArrayList p, ArrayList v, ArrayList o)
		{
			bool[] keep = new bool[l.Count];
			for (int i = 0; i < l.Count; i++)
			{
				bool consistent;
				keep[i] = true;
				foreach (object[] a in ReadAnnotations((ArrayList)o[i], out consistent))
					keep[i] &= (int)a[2] != -1 || ((string)a[1]).IndexOf("XREF") == -1;
			}
			return KeepSolutions(l, p, v, o, keep);
		}

		// drops the solutions whose annotations do not open and close in pairs
		internal int FilterInconsistentOnes(ArrayList l, ArrayList p, ArrayList v, ArrayList o)
		{
			bool[] keep = new bool[l.Count];
			for (int i = 0; i < l.Count; i++)
				ReadAnnotations((ArrayList)o[i], out keep[i]);
			return KeepSolutions(l, p, v, o, keep);
		}

		// blanks the +ONCE outputs
		internal void DeleteONCE(ArrayList output)
		{
			for (int i = 0; i < output.Count; i++)
			{
				if (output[i] is string && ((string)output[i]).StartsWith("+ONCE"))
					output[i] = "";
			}
		}

		/// <summary>
		/// Drops the solutions with a +EXCLUDE output; the scan then jumps over the longest
		/// of them.
		/// </summary>
		internal int FilterExclude(ArrayList l, ArrayList p, ArrayList v, ArrayList o, out bool excludeset, out int versus)
		{
			excludeset = false;
			versus = 0;
			bool[] keep = new bool[l.Count];
			for (int i = 0; i < l.Count; i++)
			{
				keep[i] = !OutputHolds((ArrayList)o[i], "+EXCLUDE");
				if (!keep[i])
				{
					excludeset = true;
					versus = Math.Max(versus, (int)l[i]);
				}
			}
			return KeepSolutions(l, p, v, o, keep);
		}

		// when some solutions have a +UNAMB output, only they stay
		internal int FilterUnamb(ArrayList l, ArrayList p, ArrayList v, ArrayList o, out bool thereisunamb, out int versus)
		{
			thereisunamb = false;
			versus = 0;
			bool[] keep = new bool[l.Count];
			for (int i = 0; i < l.Count; i++)
			{
				keep[i] = OutputHolds((ArrayList)o[i], "+UNAMB");
				if (keep[i] && !thereisunamb)
					versus = (int)l[i];
				thereisunamb |= keep[i];
			}
			if (!thereisunamb)
				return l.Count;
			return KeepSolutions(l, p, v, o, keep);
		}

		internal int KeepLongest(ArrayList l, ArrayList p, ArrayList v, ArrayList o)
		{
			return KeepLength(l, p, v, o, 1);
		}

		internal int KeepShortest(ArrayList l, ArrayList p, ArrayList v, ArrayList o)
		{
			return KeepLength(l, p, v, o, -1);
		}

		// keeps the solutions of the greatest length times sign
		private static int KeepLength(ArrayList l, ArrayList p, ArrayList v, ArrayList o, int sign)
		{
			int best = int.MinValue;
			foreach (int len in l)
				best = Math.Max(best, len * sign);
			bool[] keep = new bool[l.Count];
			for (int i = 0; i < l.Count; i++)
				keep[i] = (int)l[i] * sign == best;
			return KeepSolutions(l, p, v, o, keep);
		}

		// each transition's output followed by the lexeme it read, as {lexeme}
		internal ArrayList MergeOutputWithLexemes(ArrayList output, ArrayList variables)
		{
			ArrayList res = new ArrayList();
			for (int i = 0; i < output.Count; i++)
			{
				string lex = variables[i] as string;
				if (lex != null && !lex.StartsWith("$"))
					res.Add((string)output[i] + "{" + lex + "}");
				else
					res.Add(output[i]);
			}
			return res;
		}

		// true when a solution of this text unit, from index from on, has the same place,
		// length, inputs and outputs
		internal bool alreadythere(TheSolutions sols, int from, int tunb, int beg, int len, ArrayList input, ArrayList output)
		{
			for (int i = Math.Max(from, 0); i < sols.list.Count; i++)
			{
				if (sols.GetTunb(i) == tunb && sols.GetBegAddress(i) == beg && sols.GetLength(i) == len
					&& Grammar.SameItems(sols.GetInput(i), input) && Grammar.SameItems(sols.GetOutput(i), output))
					return true;
			}
			return false;
		}

		/////////////// annotations

		/// <summary>
		/// [tunb, tustart, tuend, whole output] then a (begin, info, end) triple per annotation
		/// of the output, in hundredths from the text unit's start: &lt;NAME on transition i
		/// begins at input i, and the '&gt;' on transition j ends it at input j+1 (or the match's
		/// end), moved back over white space. Null when the output holds no annotation.
		/// </summary>
		internal ArrayList MergeIntoAnnotations(string buffer, int tunb, int tuaddress, int tustart, int tuend, ArrayList input, ArrayList output, bool isXml)
		{
			bool consistent;
			ArrayList annotations = ReadAnnotations(output, out consistent);
			if (annotations.Count == 0)
				return null;
			StringBuilder whole = new StringBuilder();
			foreach (object s in output)
				whole.Append(s as string);
			ArrayList res = new ArrayList(new object[] { tunb, tustart, tuend, whole.ToString() });
			int matchend = (tuend - tuaddress) * 100;
			foreach (object[] a in annotations)
			{
				int open = (int)a[0], close = (int)a[2];
				int begin = (int)input[open];
				int end = begin;
				if (close != open || ((string)a[1]).EndsWith(">") == false)
				{
					end = close != -1 && close + 1 < input.Count ? (int)input[close + 1] : matchend;
					while (end > begin && end / 100 > 0 && char.IsWhiteSpace(buffer[tuaddress + end / 100 - 1]))
						end = (end / 100 - 1) * 100;
				}
				res.Add(begin);
				res.Add((string)a[1]);
				res.Add(end);
			}
			return res;
		}

		// moves address past white space (and tags in XML), never past the buffer; true
		// when it moved
		internal bool MoveBegAddressOutOfSpaces(string buffer, bool isXml, ref int address)
		{
			int start = address;
			if (address >= 0)
				Grammar.SkipSpaces(buffer, ref address, isXml);
			return address != start;
		}

		/// <summary>
		/// Adds info to the annotations (once: hPhrasesC, the corpus's table, or else hPhrases
		/// gives its index) and a transition from beg to end over it; with unique, only when
		/// that transition is not there yet.
		/// </summary>
		internal void AddSyntax(ArrayList annotations, Hashtable hPhrasesC, Hashtable hPhrases, string info, Mft mft, int tunb, int beg, int end, bool unique)
		{
			Hashtable h = hPhrasesC != null ? hPhrasesC : hPhrases;
			int idx;
			if (h.ContainsKey(info))
				idx = (int)h[info];
			else
			{
				idx = annotations.Count;
				annotations.Add(info);
				h[info] = idx;
			}
			mft.AddTransition(tunb, beg, end, idx, unique);
		}

		/////////////// variables

		internal bool ThereIsAVariableInLabel(string label)
		{
			return label != null && variablePattern.IsMatch(label);
		}

		// $NAME in a morphological label stands for what $(NAME ... $) read
		internal string ProcessVariableInMorphoLabel(string label, ArrayList inputs)
		{
			return variablePattern.Replace(label, delegate(Match m)
			{
				int from, to;
				if (!FindVariable(m.Groups["name"].Value, inputs, out from, out to))
					return m.Value;
				return Grammar.ComputeInput(inputs.GetRange(from + 1, to - from - 1)).ToString();
			});
		}

		// the last $(NAME in markers and the $) that closes it
		private static bool FindVariable(string name, ArrayList markers, out int from, out int to)
		{
			from = markers.LastIndexOf("$(" + name);
			to = -1;
			int depth = 0;
			for (int i = from + 1; from != -1 && i < markers.Count; i++)
			{
				string s = markers[i] as string;
				if (s == null)
					continue;
				if (s.StartsWith("$("))
					depth++;
				else if (s == "$)" && depth-- == 0)
				{
					to = i;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// What a syntactic variable captured: its text, and the lexemes read inside it (a
		/// word form read as such gives its dictionary lines). False when it is not closed.
		/// </summary>
		private bool Capture(string name, string line, ArrayList inputs, ArrayList variables, out string text, out ArrayList lexemes)
		{
			text = null;
			lexemes = new ArrayList();
			int from, to;
			if (!FindVariable(name, variables, out from, out to))
				return false;
			int start = (int)inputs[from] / 100, end = (int)inputs[to] / 100;
			text = line.Substring(start, Math.Max(0, end - start)).Trim();
			for (int i = from + 1; i < to; i++)
			{
				string lex = variables[i] as string;
				if (lex == null || lex.StartsWith("$"))
					continue;
				ArrayList lines = lex.EndsWith(",WF") ? LookupAllSDics(lex.Substring(0, lex.Length - 3)) : null;
				if (lines != null && lines.Count > 0)
					lexemes.AddRange(lines);
				else
					lexemes.Add(lex);
			}
			return true;
		}

		// the values of $NAME<op>: the text, or what ComputeDerivations gives on each lexeme;
		// null, the message logged, when an operator cannot be computed
		private ArrayList VariableValues(string name, string op, string text, ArrayList lexemes, out string errmessage)
		{
			errmessage = null;
			ArrayList values = new ArrayList();
			if (op == "")
			{
				values.Add(text);
				return values;
			}
			foreach (string lex in lexemes)
			{
				Language lan1;
				ArrayList res = ComputeDerivations(op, lex, out lan1, out errmessage);
				if (res == null)
				{
					// ComputeDerivations logs the values missing from a target language itself
					if (!errmessage.StartsWith("Cannot find "))
						ConsoleLog.WriteLog(errmessage);
					return null;
				}
				foreach (string r in res)
					if (!values.Contains(r))
						values.Add(r);
			}
			if (values.Count == 0)
			{
				errmessage = "Cannot compute $" + name + op + " for '" + text + "'";
				ConsoleLog.WriteLog(errmessage);
				return null;
			}
			return values;
		}

		/// <summary>
		/// A label's $NAME and $NAME&lt;op&gt; replaced by their values, one label per
		/// combination; null when a variable is not captured yet.
		/// </summary>
		internal string[] ProcessVariableInLabel(string text, Mft mft, ArrayList annotations, int tunb, string label, ArrayList inputs, int pos, ArrayList variables, int pos2, int depth)
		{
			ArrayList labels = new ArrayList();
			labels.Add("");
			int last = 0;
			foreach (Match m in variablePattern.Matches(label))
			{
				string value, errmessage;
				ArrayList lexemes;
				if (!Capture(m.Groups["name"].Value, text, inputs, variables, out value, out lexemes))
					return null;
				ArrayList values = VariableValues(m.Groups["name"].Value, m.Groups["op"].Value, value, lexemes, out errmessage);
				if (values == null)
					return new string[0];
				labels = Combine(labels, label.Substring(last, m.Index - last), values);
				last = m.Index + m.Length;
			}
			labels = Combine(labels, label.Substring(last), new ArrayList(new object[] { "" }));
			return (string[])labels.ToArray(typeof(string));
		}

		// every prefix followed by between and one of the values
		private static ArrayList Combine(ArrayList prefixes, string between, ArrayList values)
		{
			ArrayList res = new ArrayList();
			foreach (string prefix in prefixes)
				foreach (string value in values)
					res.Add(prefix + between + value);
			return res;
		}

		/// <summary>
		/// Replaces the variables of a solution's output and checks its constraints:
		/// &lt;$NAME=:symbol&gt; (MatchLexeme on the captured lexemes), &lt;$NAME=value&gt; (the
		/// lemma) and their != forms. A constraint that holds becomes &lt;LU=lexeme&gt;; one that
		/// fails rejects the solution. Several values give one output list each. False, with
		/// errmessage when an operator cannot be computed.
		/// </summary>
		internal bool New_ProcessConstraints(string line, Mft mft, ArrayList annotations, int tunb, Grammar grammar, ArrayList positions, int end, ArrayList variables,
			int begin, ArrayList output, out ArrayList outputs, ref ArrayList dsa, int depth, out string errmessage)
		{
			errmessage = null;
			outputs = new ArrayList();
			outputs.Add(output.Clone());
			for (int t = 0; t < output.Count; t++)
			{
				string s = output[t] as string;
				if (s == null || (s.IndexOf('$') == -1))
					continue;
				ArrayList alternatives = new ArrayList();
				alternatives.Add("");
				int i = 0;
				while (i < s.Length)
				{
					int close = s[i] == '<' ? ClosingBracket(s, i) : -1;
					Match m = variablePattern.Match(s, i);
					string arg, lemma, category, op, text;
					string[] feats;
					bool negation;
					ArrayList lexemes;
					if (close != -1 && Dictionary.ParseLexicalConstraint(s.Substring(i, close - i + 1), out arg, out lemma, out category, out feats, out op, out negation) && arg.StartsWith("$"))
					{
						if (!Capture(arg.Substring(1), line, positions, variables, out text, out lexemes))
						{
							errmessage = "Variable " + arg + " is not defined";
							ConsoleLog.WriteLog(errmessage);
							return false;
						}
						string body = s.Substring(i, close - i + 1);
						body = "<" + body.Substring(body.IndexOf('=') + (op == "=:" ? 2 : 1));
						ArrayList kept = new ArrayList();
						foreach (string lex in lexemes)
						{
							string le, ll, lc;
							string[] lf;
							if (!Dictionary.ParseLexemeSymbol(lex, out le, out ll, out lc, out lf))
								continue;
							bool holds = op == "=" ? ll == lemma : grammar.MatchLexeme(le, ll, lc, PlusFeatures(lf), body);
							if (holds != negation)
								kept.Add("<LU=" + lex + ">");
						}
						if (kept.Count == 0)
							return false;
						alternatives = Combine(alternatives, "", kept);
						i = close + 1;
					}
					else if (m.Success && m.Index == i && Capture(m.Groups["name"].Value, line, positions, variables, out text, out lexemes))
					{
						ArrayList values = VariableValues(m.Groups["name"].Value, m.Groups["op"].Value, text, lexemes, out errmessage);
						if (values == null)
							return false;
						alternatives = Combine(alternatives, "", values);
						i += m.Length;
					}
					else
					{
						alternatives = Combine(alternatives, s[i].ToString(), new ArrayList(new object[] { "" }));
						i++;
					}
				}
				ArrayList newoutputs = new ArrayList();
				foreach (ArrayList o in outputs)
				{
					foreach (string alternative in alternatives)
					{
						ArrayList copy = (ArrayList)o.Clone();
						copy[t] = alternative;
						newoutputs.Add(copy);
					}
				}
				outputs = newoutputs;
			}
			return true;
		}

		// features as MatchLexeme reads them: +f
		private static string[] PlusFeatures(string[] feats)
		{
			if (feats == null)
				return null;
			string[] res = new string[feats.Length];
			for (int i = 0; i < feats.Length; i++)
				res[i] = "+" + feats[i];
			return res;
		}

		// the <LU=...> items of a list, in order
		private static ArrayList LUs(ArrayList list)
		{
			ArrayList res = new ArrayList();
			foreach (object o in list)
			{
				string s = o as string;
				for (int i = s == null ? -1 : s.IndexOf("<LU="); i != -1; i = s.IndexOf("<LU=", i + 1))
				{
					int close = ClosingBracket(s, i);
					if (close != -1)
						res.Add(s.Substring(i + 4, close - i - 4));
				}
			}
			return res;
		}

		/// <summary>
		/// Replaces $nE $nL $nC $nS $nF with the entry, lemma, category, syntactic and
		/// inflectional features (+a+b) of the n-th &lt;LU=...&gt; of the list.
		/// </summary>
		internal void ProcessELCSFVariables(ArrayList list, string word)
		{
			ArrayList lus = LUs(list);
			if (lus.Count == 0)
				return;
			for (int i = 0; i < list.Count; i++)
			{
				string s = list[i] as string;
				if (s == null)
					continue;
				list[i] = Regex.Replace(s, @"\$([0-9]+)([ELCSF])", delegate(Match m)
				{
					int n = int.Parse(m.Groups[1].Value);
					string entry, lemma, category;
					string[] feats;
					if (n < 1 || n > lus.Count || !Dictionary.ParseDELAF((string)lus[n - 1], out entry, out lemma, out category, out feats))
						return m.Value;
					switch (m.Groups[2].Value)
					{
						case "E": return entry;
						case "L": return lemma;
						case "C": return category;
					}
					StringBuilder sb = new StringBuilder();
					if (feats != null)
						foreach (string f in feats)
							if (IsAnInflectionalFeature(Dictionary.GetPropertyValue(f)) == (m.Groups[2].Value == "F"))
								sb.Append("+" + f);
					return sb.ToString();
				});
			}
		}

		// removes every <LU=...> from the items of the list
		internal void DeleteAllLUsFromOutput(ArrayList list)
		{
			for (int i = 0; i < list.Count; i++)
			{
				string s = list[i] as string;
				int at = s == null ? -1 : s.IndexOf("<LU=");
				while (at != -1 && ClosingBracket(s, at) != -1)
				{
					s = s.Remove(at, ClosingBracket(s, at) - at + 1);
					at = s.IndexOf("<LU=");
				}
				list[i] = s;
			}
		}

		// the list less its <LU=...> items and lexical constraints
		internal ArrayList GetRidOfConstraints(ArrayList list)
		{
			ArrayList res = new ArrayList();
			foreach (object o in list)
			{
				string s = o as string;
				if (s != null && (s.StartsWith("<LU=") || Dictionary.IsALexicalConstraint(s)))
					continue;
				res.Add(o);
			}
			return res;
		}
	}
}
