using System;
using System.Collections;

namespace Allaria
{
	/// <summary>
	/// One graph of a grammar as read from its file: numbered nodes, each with a box (its
	/// alternatives and the box's output) and its successors. Node 0 is the initial node and
	/// node 1 the final node.
	/// </summary>
	internal class Graph
	{
		internal string Name;
		internal Grammar WholeGrammar;
		// node number -> string[] alternatives (null: no box), output, and int[] successors
		internal Hashtable Boxes = new Hashtable();
		internal Hashtable Outputs = new Hashtable();
		internal Hashtable Successors = new Hashtable();

		internal Graph(string name)
		{
			Name = name;
		}

		internal void AddNode(int number, string[] alternatives, string output, int[] successors)
		{
			Boxes[number] = alternatives;
			Outputs[number] = output;
			Successors[number] = successors;
		}

		/// <summary>
		/// State n is the entry of node n; an alternative of k tokens reads them on k
		/// transitions, through extra states that carry the node's number, and the box's output
		/// goes on its first transition. A node without a box goes to its successors on &lt;E&gt;.
		/// Labels are "in" or "in/out" in vocab. Null when a box does not parse.
		/// </summary>
		internal Gram Compile(Language lan, GrammarType type, ArrayList vocab, Hashtable hvocab, Engine engine)
		{
			Gram grm = new Gram();
			grm.Type = type;
			grm.Vocab = vocab;
			int max = 1;
			foreach (int n in Boxes.Keys)
			{
				max = Math.Max(max, n);
				if (Successors[n] != null)
					foreach (int succ in (int[])Successors[n])
						max = Math.Max(max, succ);
			}
			for (int n = 0; n <= max; n++)
			{
				grm.States.Add(new State(n));
				grm.IsTerminal.Add(n == 1);
			}
			foreach (int n in Boxes.Keys)
			{
				int[] successors = (int[])Successors[n];
				if (n == 1 || successors == null)
					continue;
				string[] alternatives = (string[])Boxes[n];
				string output = (string)Outputs[n];
				if (alternatives == null)
					alternatives = new string[] { "<E>" };
				foreach (string alt in alternatives)
				{
					string[] tokens = lan.ParseSequenceOfTokensAndMetaNodes(alt);
					if (tokens == null)
						return null;
					if (tokens.Length == 0)
						tokens = new string[] { "<E>" };
					int from = n;
					for (int k = 0; k < tokens.Length; k++)
					{
						int label = GetLabel(vocab, hvocab, tokens[k], k == 0 ? output : null);
						if (k < tokens.Length - 1)
						{
							grm.States.Add(new State(n));
							grm.IsTerminal.Add(false);
							((State)grm.States[from]).AddTransition(grm.States.Count - 1, label);
							from = grm.States.Count - 1;
							continue;
						}
						foreach (int succ in successors)
							((State)grm.States[from]).AddTransition(succ, label);
					}
				}
			}
			return grm;
		}

		// the index of the label in vocab, added when new
		internal static int GetLabel(ArrayList vocab, Hashtable hvocab, string input, string output)
		{
			string label = input.Replace("\\", "\\\\").Replace("/", "\\/");
			if (output != null)
				label += "/" + output;
			if (hvocab != null && hvocab.ContainsKey(label))
				return (int)hvocab[label];
			int idx = vocab.IndexOf(label);
			if (idx == -1)
			{
				idx = vocab.Count;
				vocab.Add(label);
			}
			if (hvocab != null)
				hvocab[label] = idx;
			return idx;
		}
	}
}
