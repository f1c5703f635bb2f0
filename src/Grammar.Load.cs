/*
 * Reads a grammar file into Graph objects, taking the grammar type from the extension and the
 * format from whether any line starts with GRAPH. Graphical lines become numbered nodes whose
 * boxes are split at top-level '|' and '/'. Textual files are joined into one string, and each
 * rule becomes a graph with initial node 0, one node per alternative from 2 upward, and final node
 * 1. Only textual rules are compiled here, each into a Gram stored under the rule's name.
 */
using System;
using System.Collections;
using System.IO;

namespace Allaria
{
	public partial class Grammar
	{
		/// <summary>
		/// Rule name -&gt; compiled Gram; a later textual rule with the same name replaces the
		/// earlier one here, while Graphs keeps both.
		/// </summary>
		internal Hashtable Grams = new Hashtable();
		internal ArrayList Graphs = new ArrayList();
		internal string ILanguage;
		internal Language ILan;
		internal GrammarType GramType;
		internal bool IsTextual;
		internal Engine engine;

		internal static string epsilon;
		internal static ArrayList lepsilon, lnull, l0, l1;
		// lemma -> string[] of the lemmas that the dictionaries give for it
		internal static Hashtable hlemmas;
		// regular expression text -> Regex
		internal static Hashtable perlpatterns;

		// profiling counters of the syntactic parser
		internal int profnbofavoidances;
		internal int profnbofstatesonlyforms;

		internal Grammar(Language lan, GrammarType type)
		{
			ILan = lan;
			ILanguage = lan.IsoName;
			GramType = type;
		}

		/// <summary>
		/// Reads a grammar file; its type comes from the extension (.flx, .mor, .syn). A file
		/// with GRAPH lines is graphical, any other is textual. Null with a message on error.
		/// </summary>
		internal static Grammar Load(string path, Language lan, out string errmessage)
		{
			errmessage = null;
			GrammarType type;
			switch (Path.GetExtension(path).ToLower())
			{
				case ".flx": type = GrammarType.Inflection; break;
				case ".mor": type = GrammarType.Morphology; break;
				case ".syn": type = GrammarType.Syntax; break;
				default:
					errmessage = "Unknown grammar type: " + path;
					return null;
			}
			if (!File.Exists(path))
			{
				errmessage = "Cannot find grammar " + path;
				return null;
			}
			Grammar grammar = new Grammar(lan, type);
			ArrayList lines = Engine.ReadLines(path);
			// One line starting with "GRAPH " anywhere makes the whole file graphical, so the two
			// formats are never mixed in one file.
			bool graphical = false;
			foreach (string l in lines)
				graphical |= l.StartsWith("GRAPH ");
			errmessage = graphical ? grammar.ReadGraphs(lines) : grammar.ReadRules(lines);
			if (errmessage != null)
			{
				errmessage = path + ": " + errmessage;
				return null;
			}
			return grammar;
		}

		// GRAPH Name, then node lines "N box : successors"
		private string ReadGraphs(ArrayList lines)
		{
			Graph graph = null;
			foreach (string l in lines)
			{
				if (l.StartsWith("GRAPH "))
				{
					graph = new Graph(l.Substring(6).Trim());
					Graphs.Add(graph);
					continue;
				}
				// The node number is the run of leading digits; a line without them, including an
				// empty line, or a node line before any GRAPH line, is rejected.
				int sp = 0;
				while (sp < l.Length && char.IsDigit(l[sp])) sp++;
				int number;
				if (graph == null || !int.TryParse(l.Substring(0, sp), out number))
					return "Invalid line '" + l + "'";
				string rest = l.Substring(sp).Trim();
				int[] successors = new int[0];
				// Successors follow the last colon, so a ':' inside a box is kept when a list ends
				// the line. Example: '3 <DET> | the/X : 4 5' gives successors {4, 5} and leaves
				// '<DET> | the/X'; an empty list gives no successors.
				int colon = rest.LastIndexOf(':');
				if (colon != -1 && ParseSuccessors(rest.Substring(colon + 1), out successors))
					rest = rest.Substring(0, colon).Trim();
				else if (rest != "")
					return "Invalid line '" + l + "'";
				if (rest == "")
				{
					// A bare node such as '0 : 2 3' has no box, and Compile turns it into <E>
					// transitions.
					graph.AddNode(number, null, null, successors);
					continue;
				}
				// Only the first top-level slash splits input from output. The example above gives
				// output 'X' and the untrimmed alternatives '<DET> ' and ' the'.
				int slash = FindTopLevel(rest, '/', 0);
				string output = slash == -1 ? null : rest.Substring(slash + 1);
				string input = slash == -1 ? rest : rest.Substring(0, slash);
				ArrayList alternatives = new ArrayList();
				int start = 0;
				for (int bar = FindTopLevel(input, '|', 0); bar != -1; bar = FindTopLevel(input, '|', start))
				{
					alternatives.Add(input.Substring(start, bar - start));
					start = bar + 1;
				}
				alternatives.Add(input.Substring(start));
				graph.AddNode(number, (string[])alternatives.ToArray(typeof(string)), output, successors);
			}
			return null;
		}

		/// <summary>
		/// Any piece that is not an integer fails the whole list and leaves successors null.
		/// </summary>
		private static bool ParseSuccessors(string s, out int[] successors)
		{
			ArrayList res = new ArrayList();
			successors = null;
			foreach (string n in s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int i;
				if (!int.TryParse(n, out i))
					return false;
				res.Add(i);
			}
			successors = (int[])res.ToArray(typeof(int));
			return true;
		}

		// the first c at or after start that is outside <...> and "..." and not escaped
		private static int FindTopLevel(string s, char c, int start)
		{
			bool inquotes = false;
			int depth = 0;
			for (int i = start; i < s.Length; i++)
			{
				// A backslash skips the next character, and a '>' outside any '<' is plain text,
				// so depth never drops below zero.
				if (s[i] == '\\')
					i++;
				else if (s[i] == '"')
					inquotes = !inquotes;
				else if (!inquotes && s[i] == '<')
					depth++;
				else if (!inquotes && s[i] == '>' && depth > 0)
					depth--;
				else if (!inquotes && depth == 0 && s[i] == c)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Rules "Name = alt | alt ;", each alternative a token sequence with an optional
		/// /output. Each rule becomes a graph with a node per alternative, and its Gram
		/// (compiled, not yet prepared) goes into Grams.
		/// </summary>
		private string ReadRules(ArrayList lines)
		{
			IsTextual = true;
			string all = String.Join(" ", (string[])lines.ToArray(typeof(string)));
			int pos = 0;
			while (all.Substring(pos).Trim() != "")
			{
				int eq = all.IndexOf('=', pos);
				if (eq == -1)
					return "Invalid rule '" + all.Substring(pos).Trim() + "'";
				Graph graph = new Graph(all.Substring(pos, eq - pos).Trim());
				ArrayList successors = new ArrayList();
				// Alternatives get nodes 2, 3, ... in order; slash holds the current alternative's
				// top-level '/' position, or -1.
				int node = 2, start = eq + 1, slash = -1, depth = 0;
				bool inquotes = false;
				for (pos = eq + 1; ; pos++)
				{
					if (pos >= all.Length)
						return "Rule " + graph.Name + " has no ';'";
					char c = all[pos];
					if (c == '\\')
						pos++;
					else if (slash == -1 && c == '"')
						inquotes = !inquotes;
					else if (slash == -1 && !inquotes && c == '<')
						depth++;
					else if (slash == -1 && !inquotes && c == '>' && depth > 0)
						depth--;
					else if ((slash != -1 || (depth == 0 && !inquotes)) && (c == '|' || c == ';'))
					{
						// After a slash, quotes and brackets are no longer tracked, so the first
						// '|' or ';' ends the output. Example: 'NP = <DET> <N> | <PRO>/pro ;'
						// gives node 2 with box '<DET> <N>' and node 3 with box '<PRO>' and output
						// 'pro', both going to node 1.
						int altend = slash == -1 ? pos : slash;
						string output = slash == -1 ? null : all.Substring(slash + 1, pos - slash - 1).Trim();
						graph.AddNode(node, new string[] { all.Substring(start, altend - start).Trim() }, output, new int[] { 1 });
						successors.Add(node++);
						start = pos + 1;
						slash = -1;
						if (c == ';')
							break;
					}
					else if (slash == -1 && depth == 0 && !inquotes && c == '/')
						slash = pos;
				}
				// Steps past the ';' so the next rule's name starts after it.
				pos++;
				graph.AddNode(0, null, null, (int[])successors.ToArray(typeof(int)));
				Graphs.Add(graph);
				// Each rule gets its own vocabulary with <E> at index 0 and is compiled without an
				// engine.
				ArrayList gvocab = new ArrayList();
				gvocab.Add("<E>");
				Hashtable ghvocab = new Hashtable();
				ghvocab.Add("<E>", 0);
				Gram grm = graph.Compile(ILan, GramType, gvocab, ghvocab, null);
				if (grm == null)
					return "Invalid rule " + graph.Name;
				Grams[graph.Name] = grm;
			}
			return null;
		}
	}
}
