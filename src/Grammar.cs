/*
 * Turns the grammar's graphs or textual rules into Gram automata kept by name in Grams, optionally
 * optimises them, and matches text against them. CompileAndComputeFirst picks the graphical or
 * textual path and can compute the first set of the gram named Main. OptimizeGrammar chains
 * compilation, inlining of subgrammar calls, epsilon pushing and vocabulary renumbering.
 * MorphoMatch walks a gram with a stack of traces and uses MorphoMatchLabel for each arc label;
 * that method runs named subgrammars recursively and compiles missing ones into Grams on demand.
 * Debug variants also record graph nodes, and ProcessVariablesInOutputs fills $VAR references from
 * the inputs a match captured.
 */
using System;
using System.Collections;
using System.Text;

namespace Allaria
{
	public partial class Grammar
	{
		/// <summary>
		/// Compiles every Graph in Graphs into a Gram stored in Grams under the graph's name, and
		/// discards whatever Grams held before. Each graph gets its own vocabulary whose index 0 is
		/// "&lt;E&gt;", the same string SetConstants uses for epsilon. When two graphs share a
		/// name, the first one compiled is kept. With computefirst, a graph named "Main" must
		/// exist, and its first set is computed only after every graph has been compiled into
		/// Grams.
		/// </summary>
		internal string CompileAllGraphical(Engine eng, bool computefirst)
		{
			Grams = new Hashtable();

			Language Lan = new Language(ILanguage);
			if (Lan == null)
				return "Cannot set language";
			this.engine = eng;

			bool foundmain = false;
			for (int igraph = 0; igraph < Graphs.Count; igraph++)
			{
				Graph g = (Graph)Graphs[igraph];
				if (g != null && g.Name != null && g.Name != "" && g.Name == "Main")
					foundmain = true;
				g.WholeGrammar = this;
				ArrayList gvocab = new ArrayList();
				gvocab.Add("<E>");
				Hashtable ghvocab = new Hashtable();
				ghvocab.Add("<E>", 0);
				Gram grm = g.Compile(Lan, this.GramType, gvocab, ghvocab, engine);
				if (grm != null)
				{
					grm.Vocab = gvocab;
					ghvocab = null;
					// The result of PrepareForParsing, not the compiled object, is what gets
					// stored.
					grm = grm.PrepareForParsing();
					if (!Grams.ContainsKey(g.Name))
						Grams.Add(g.Name, grm);
				}
			}

			if (computefirst)
			{
				// Main is checked only here, so without computefirst a grammar lacking Main still
				// compiles without error.
				if (!foundmain)
					return "Grammar has no main graph";
				Gram grmain = (Gram)Grams["Main"];
				grmain.GFirst = grmain.ComputeFirst(engine, this, 0);
			}
			return null;
		}

		/// <summary>
		/// Applies each gram's own epsilon-with-output pass, skipping the null entries that
		/// FlattenAllGrms leaves behind.
		/// </summary>
		private void PushEpsilonsWithOutputs()
		{
			foreach (string gname in Grams.Keys)
			{
				Gram grm = (Gram)Grams[gname];
				if (grm != null)
					grm.PushEpsilonsWithOutputs();
			}
		}

		/// <summary>
		/// Repeats passes over all grams until a pass inlines nothing. Each pass inlines every call
		/// to a subgrammar whose own call set is empty. Calls to grammars that still make calls
		/// stay in place, so a chain A calls B calls C is flattened from the bottom, possibly over
		/// more than one pass: C into B, then B into A.
		/// </summary>
		private void FlattenAllGrms()
		{
			bool iexpanded;
			do
			{
				iexpanded = false;
				foreach (string gname in Grams.Keys)
				{
					Gram grm = (Gram)Grams[gname];
					Hashtable solrec = null;
					grm.allGrmRecursiveCalls(ref solrec);
					if (solrec != null)
					{
						foreach (string recursivecall in solrec.Keys)
						{
							Gram subgrm = (Gram)Grams[recursivecall];
							Hashtable suboutrec = null;
							if (subgrm != null)
								subgrm.allGrmRecursiveCalls(ref suboutrec);
							if (suboutrec == null)
							{
								grm.replaceRecursiveCall(recursivecall, subgrm);
								iexpanded = true;
							}
						}
					}
				}
			} while (iexpanded);
			// After flattening, every entry that is neither Main nor named by a remaining call in
			// some gram is set to null rather than removed. The later passes therefore skip null
			// entries.
			Hashtable reachablegrms = new Hashtable();
			ArrayList agrams = new ArrayList();
			// Main is seeded into the table that allGrmRecursiveCalls then fills with the names
			// called from each gram.
			reachablegrms.Add("Main", null);
			agrams.Add("Main");
			foreach (string gname in Grams.Keys)
			{
				agrams.Add(gname);
				Gram grm = (Gram)Grams[gname];
				grm.allGrmRecursiveCalls(ref reachablegrms);
			}
			foreach (string gname in agrams)
			{
				if (!reachablegrms.ContainsKey(gname))
				{
					Grams[gname] = null;
				}
			}
		}

		/// <summary>
		/// Renumbers label indices across all remaining grams into one compact range, in order of
		/// first use, with 0 (epsilon) fixed to 0. IdLabels are rewritten in place. Example: if the
		/// labels met are 0, 7, 3, 7, the map is 0→0, 7→1, 3→2 and the new lists have three
		/// entries.
		/// </summary>
		private void CleanupVocabulary()
		{
			Hashtable hashlabels = new Hashtable(); // old -> new
			int newindex = 0;
			hashlabels.Add(0, newindex);
			newindex++; // epsilon can stay the same
			foreach (string gname in Grams.Keys)
			{
				Gram grm = (Gram)Grams[gname];
				if (grm != null)
				{
					for (int istate = 0; istate < grm.States.Count; istate++)
					{
						State s = (State)grm.States[istate];
						ArrayList aLabels = s.IdLabels;
						for (int ityp = 0; ityp < aLabels.Count; ityp++)
						{
							int oldindex = (int)aLabels[ityp];
							if (!hashlabels.ContainsKey(oldindex))
							{ // create a new index
								hashlabels.Add(oldindex, newindex);
								newindex++;
							}
							int idx = (int)hashlabels[oldindex];
							aLabels[ityp] = idx;
						}
					}
				}
			}

			ArrayList newvocab = new ArrayList();
			ArrayList newvocabin = new ArrayList();
			ArrayList newvocabout = new ArrayList();
			for (int i = 0; i < newindex; i++)
			{
				newvocab.Add(null);
				newvocabin.Add(null);
				newvocabout.Add(null);
			}

			// New entries are filled from Main's Vocab, VocabIn and VocabOut at the old index, so
			// the renumbering relies on every gram's old indices referring to Main's vocabulary. A
			// new slot whose old index is outside Main's Vocab stays null.
			Gram grmain;
			grmain = (Gram)Grams["Main"];
			for (int i = 0; i < grmain.Vocab.Count; i++)
			{
				if (hashlabels.ContainsKey(i))
				{
					int newi = (int)hashlabels[i];
					newvocab[newi] = grmain.Vocab[i];
					newvocabin[newi] = grmain.VocabIn[i];
					newvocabout[newi] = grmain.VocabOut[i];
				}
			}
			// All grams end up holding the same three list objects, so a later change to one
			// gram's vocabulary is seen by all of them.
			foreach (string gname in Grams.Keys)
			{
				Gram grm = (Gram)Grams[gname];
				if (grm != null)
				{
					grm.Vocab = newvocab;
					grm.VocabIn = newvocabin;
					grm.VocabOut = newvocabout;
				}
			}
		}

		/// <summary>
		/// Prepares grams already built from textual rules instead of compiling graphs. A null
		/// entry aborts with an error naming the rule. Grams whose VocabIn is not yet set go
		/// through PrepareForParsing; the others are kept as they are. Results go into a new table,
		/// because Grams cannot have values replaced while its keys are being enumerated. That
		/// table replaces Grams only when at least one gram was processed.
		/// </summary>
		private string CompileAllTextual(Engine eng, bool computefirst)
		{
			Language Lan = new Language(ILanguage);
			if (Lan == null)
				return "Cannot set language";
			this.engine = eng;

			bool foundmain = false;

			Hashtable newgrams = null;
			foreach (string gname in Grams.Keys)
			{
				if (gname == "Main")
					foundmain = true;
				Gram grm = (Gram)Grams[gname];
				if (grm == null)
					return "Error in rule "+gname;
				if (grm.VocabIn == null)
					grm = grm.PrepareForParsing();
				if (newgrams == null)
					newgrams = new Hashtable();
				newgrams.Add(gname, grm);
			}
			if (newgrams != null)
				Grams = newgrams;

			if (computefirst)
			{
				if (!foundmain)
					return "Grammar has no main graph";
				Gram grmain = (Gram)Grams["Main"];
				grmain.GFirst = grmain.ComputeFirst(engine, this, 0);
			}
			return null;
		}
		/// <summary>
		/// Runs graphical compilation with no engine and no first set, then inlining of subgrammars
		/// that make no calls, then epsilon pushing. Vocabulary renumbering comes last, so it sees
		/// the labels left after inlining.
		/// </summary>
		internal void OptimizeGrammar()
		{
			CompileAllGraphical(null, false);
			FlattenAllGrms();
			PushEpsilonsWithOutputs();
			CleanupVocabulary();
		}

		/// <summary>
		/// Copies into Grams each entry of the other grammar whose name is not yet present; on a
		/// name clash the existing entry wins. Always returns null.
		/// </summary>
		public string AddGrams(Grammar cgrammar)
		{
			foreach (string gname in cgrammar.Grams.Keys)
			{
				Gram grm = (Gram)cgrammar.Grams[gname];
				if (!Grams.Contains(gname))
					Grams.Add(gname, grm);
			}
			return null;
		}

		/// <summary>
		/// Both paths return null on success or an error message on failure.
		/// </summary>
		internal string CompileAndComputeFirst(Engine eng, bool computefirst)
		{
			if (IsTextual)
				return CompileAllTextual(eng, computefirst);
			else
				return CompileAllGraphical(eng, computefirst);
		}

		/// <summary>
		/// Compiles each graph the same way as CompileAllGraphical, but uses
		/// PrepareForParsingNoDeterm and stores the compiled object itself. Main is checked after
		/// every graph is compiled, in every call, and no first set is computed.
		/// </summary>
		internal string DebugCompileAll(Engine eng)
		{
			Grams = new Hashtable();

			Language Lan = new Language(ILanguage);
			if (Lan == null)
				return "Cannot set language";
			this.engine = eng;

			Graph mgraph = null;
			for (int igraph = 0; igraph < Graphs.Count; igraph++)
			{
				Graph g = (Graph)Graphs[igraph];
				if (g != null && g.Name != null && g.Name != "" && g.Name == "Main")
					mgraph = g;
				g.WholeGrammar = this;
				ArrayList gvocab = new ArrayList();
				gvocab.Add("<E>");
				Hashtable ghvocab = new Hashtable();
				ghvocab.Add("<E>", 0);
				Gram grm = g.Compile(Lan, this.GramType, gvocab, ghvocab, engine);
				if (grm != null)
				{
					grm.Vocab = gvocab;
					ghvocab = null;
					grm.PrepareForParsingNoDeterm();
					if (!Grams.ContainsKey(g.Name))
						Grams.Add(g.Name, grm);
				}
			}

			if (mgraph == null)
			{
				return "Grammar has no main graph";
			}
			return null;
		}

		/// <summary>
		/// The match methods call this whenever epsilon does not hold "&lt;E&gt;", so the shared
		/// static lists are recreated together and hlemmas is cleared each time.
		/// </summary>
		static void SetConstants()
		{
			// same strings as those in Engine, so that we use the SAME vocab array indices
			Grammar.epsilon = "<E>";
			Grammar.lepsilon = new ArrayList();
			lepsilon.Add(epsilon);
			lnull = new ArrayList(); lnull.Add(null);
			l0 = new ArrayList(); l0.Add(0);
			l1 = new ArrayList(); l1.Add(1);
			hlemmas = null;
		}

		// $VAR or $VAR$UPP, $VAR$LOW, $VAR$LENGTH
		private StringBuilder GetValue(string varcompletename, ArrayList input, int ipos)
		{
			// parsing varcompletename
			bool transformation = false;
			// Finds the value captured for a variable and applies an optional suffix. The part
			// before the first '$' is the variable and the rest is the suffix, so "VAR$UPP" gives
			// variable "VAR" and suffix "$UPP". Returns null when no opening marker for the
			// variable is found.
			string varname;
			int isep = varcompletename.IndexOf('$');
			if (isep == -1)
				varname = varcompletename;
			else
			{
				varname = varcompletename.Substring(0, isep);
				transformation = true; 
			}

			// looking for $VAR in input
			int iempty = -1; // if === contains $VAR, save the empty input position
			// Scans backwards from ipos. Each "$)" raises the depth and each "$(..." lowers it, so
			// markers of groups already closed are skipped and only a "$(VAR" at depth 0 is taken.
			// Example: for inputs "$(VAR", "e", "a", "t", "$)" and ipos 4, the "$)" sets depth 1,
			// and "$(VAR" brings it back to 0 and matches at index 0.
			int nparenth = 0;
			for (int i = ipos; i >= 0; i--)
			{
				string s = (string)input[i];
				if (s == null || s.Length == 0)
					continue;
				if (s == "$)")
					nparenth++;
				else
				{
					if (s.Length > 2 && s[0] == '$' && s[1] == '(')
						nparenth--;
					if (s == ("$("+varname) && nparenth == 0)
					{ // $( + value of variable 
						iempty = i;
						break;
					}
				}
			}
			if (iempty == -1)
				return null;
			// getting the value, making sure it is balanced: $(VAR=||eat)||x*$(VAR$UPP))
			StringBuilder valuesb = new StringBuilder(); 
			// Collects the strings after the marker up to the "$)" that closes it. Null and empty
			// strings are skipped, and nested "$(" and "$)" markers are left out while the text
			// between them is kept. Continuing the example, "e", "a" and "t" are appended and the
			// loop stops at "$)", giving "eat".
			nparenth = 0;
			string s1 = null;
			for (int i = iempty + 1; i < input.Count; i++)
			{
				s1 = (string)input[i];
				if (s1 == null || s1.Length == 0)
					continue;
				if (s1.Length >= 2 && s1[0] == '$' && s1[1] == '(')
					nparenth++;
				else  if (s1.Length >= 2 && s1[0] == '$' && s1[1] == ')')
				{
					if (nparenth == 0) // end of value
						break;
					else
						nparenth--;
				}
				else
					valuesb.Append(s1);
			}

			// When the last string examined is longer than two characters, its text from the third
			// character on replaces what was collected; a closing token such as "$)eat" yields
			// "eat".
			if (s1.Length > 2)
				valuesb = new StringBuilder(s1.Substring(2));

			// $UPP and $LOW change case through Language, and $LENGTH yields the decimal length
			// ("3" for "eat"). Any other suffix turns every character into 'X'.
			if (transformation)
			{
				if (varcompletename.Substring(isep) == "$UPP")
					valuesb = Language.ToUpperSB(valuesb);
				else if (varcompletename.Substring(isep) == "$LOW")
					valuesb = Language.ToLowerSB(valuesb);
				else if (varcompletename.Substring(isep) == "$LENGTH")
					valuesb = new StringBuilder(valuesb.Length.ToString());
				else
				{ // make it like a symbol
					for (int i = 0; i < valuesb.Length; i++)
						valuesb[i] = 'X';
				}
			}

			return valuesb;
		}

		/// <summary>
		/// Builds one string from the output labels, replacing each $name with the value GetValue
		/// finds in input. Each output's index is used as the position in input, so the two lists
		/// must run in parallel, one entry per step. Unresolved variables are written back as
		/// "$name".
		/// </summary>
		internal StringBuilder ProcessVariablesInOutputs(ArrayList input, ArrayList output)
		{ // we have $VAR or $VAR$UPP in output
			StringBuilder outsb = new StringBuilder();
			for (int ioutput = 0; ioutput < output.Count; ioutput++)
			{
				string s = (string)output[ioutput];
				if (s == null || s == "")
					continue;
				StringBuilder osb = new StringBuilder();
				// go through s and replace all $name
				for (int i = 0; i < s.Length; )
				{
					// A backslash and the character after it are copied unchanged, so an escaped
					// '$' does not start a variable.
					if (s[i] == '\\' && i + 1 < s.Length)
					{
						osb.Append(s[i]);
						osb.Append(s[i + 1]);
						i += 2;
						continue;
					}
					if (s[i] != '$')
					{
						osb.Append(s[i]);
						i++;
						continue;
					}
					i++; //  skip $
					int k = 0;
					// The name runs to whitespace, '#', '=', '+', ',', '>', '}' or the end of s.
					// It may contain '$', so "$VAR$UPP" yields "VAR$UPP" with its suffix. A '#'
					// right after the name is consumed as a terminator: "$VAR#s" with VAR bound to
					// "eat" gives "eats".
					for (; i + k < s.Length && !char.IsWhiteSpace(s[i+k]) && 
						s[i+k] != '#' && s[i+k] != '=' && s[i+k] != '+' && 
						s[i+k] != ',' && s[i+k] != '>' &&
						s[i+k] != '}'; k++);
					string varn = s.Substring(i, k);
					if (i+k < s.Length &&s[i+k] == '#')
						k++;
					StringBuilder val = GetValue(varn, input, ioutput);
					if (val == null)
						osb.Append("$" + varn);
					else
						osb.Append(val);
					i += k;
				}
				// Every '#' left in the built string is dropped, including any that came from a
				// substituted value or followed a backslash.
				for (int j = 0; j < osb.Length; j++)
				{
					if (osb[j] == '#')
						continue;
					outsb.Append(osb[j]);
				}
			}
			return outsb;
		}

		/// <summary>
		/// Tests whether one terminal label matches token at ipos, and reports in length how many
		/// characters it consumes. "&lt;E&gt;" and the markers "$(name" and "$)" match with length
		/// 0. They are checked before the end-of-token test, so they also match at the end of the
		/// text.
		/// </summary>
		bool MorphoMatchTermLabel(string ilabel, string token, int ipos, out int length)
		{ // used in MorphoGrams to match special MorphoLabel to token
			length = 0;
			if (ilabel == "<E>")
			{ // epsilon
				return true;
			}

			if (ilabel[0] == '$')
			{ // zero length input, used for management of variables
				if ((ilabel.Length > 2 && ilabel[1] == '(') || (ilabel.Length >= 2 && ilabel[1] == ')'))
					return true;
			}

			if (ipos >= token.Length)
				return false;

			bool ires = false;
			{
				// A '<' label tests one character against a class; a name not listed leaves ires
				// false but still sets length 1.
				if (ilabel[0] == '<')
				{
					switch (ilabel)
					{
						case "<L>": ires = Language.IsLetter(token[ipos]); break;
						case "<U>": ires = Char.IsUpper(token[ipos]); break;
						case "<W>": ires = Char.IsLower(token[ipos]); break;
						case "<A>": ires = Language.IsAccented(token[ipos]); break;
						case "<N>": ires = !Language.IsAccented(token[ipos]); break;
						case "<C>": ires = !Language.IsVowel(token[ipos]); break;
						case "<V>": ires = Language.IsVowel(token[ipos]); break;
					}

					length = 1;
					return ires;
				}
				// A quoted label matches the characters between its quotes literally. The label
				// "ab", written with its quote characters, checked against "cabd" at ipos 1
				// compares 'a' and 'b' and returns length 2.
				if (ilabel[0] == '"')
				{
					for (int i = 1; i < ilabel.Length - 1; i++)
					{ 
						if (ipos + i - 1 >= token.Length || token[ipos+ i - 1] != ilabel[i])
							return false;
					}
					length = ilabel.Length - 2;
					return true;
				}
				// Any other multi-character label, including a '$' label that is not a marker,
				// must appear exactly, and length is the label's length. A single character goes
				// through ILan.DoLettersMatch.
				if (ilabel.Length > 1)
				{
					if (token.Length - ipos < ilabel.Length)
						return false;
					for (int i = 0; i < ilabel.Length; i++)
					{
						if (token[ipos + i] != ilabel[i])
							return false;
					}
					length = ilabel.Length;
					return true;
				}
				ires = ILan.DoLettersMatch(token[ipos], ilabel[0]);
				length = 1;
				return ires;
			}
		}

		/// <summary>
		/// Returns how many ways the label can match text at ipos, with one entry per way in each
		/// list: characters consumed, input strings and output labels. A label ":name" runs the
		/// gram of that name on the rest of the text, compiling and caching it from Graphs on first
		/// use. Nesting ten calls deep, or a name with no graph, gives zero matches; any other
		/// label gives at most one.
		/// </summary>
		int MorphoMatchLabel(string ilabel, string olabel, string text, int ipos, out ArrayList lengths, 
			out ArrayList inputs, out ArrayList outputs, int recursivedepth)
		{
			lengths = null;
			inputs = null;
			outputs = null;
			if (ilabel[0] == ':')
			{ // subgraph recursive application, ex: [:grmname]
				if (recursivedepth >= 10)
					return 0;
				Gram grm = (Gram)Grams[ilabel.Substring(1)];
				if (grm == null)
				{ // subgraph
					Graph graphtocompile = null;
					// If no graph has the name, the loop leaves the last graph in graphtocompile,
					// which is why the name is tested again after it.
					for (int igraph = 0; igraph < Graphs.Count; igraph++)
					{
						graphtocompile = (Graph)Graphs[igraph];
						if (graphtocompile != null && graphtocompile.Name == ilabel.Substring(1))
							break;
					}
					if (graphtocompile != null && graphtocompile.Name == ilabel.Substring(1))
					{
						ArrayList gvocab = new ArrayList();
						gvocab.Add("<E>");
						Hashtable ghvocab = new Hashtable();
						ghvocab.Add("<E>", 0);
						grm = graphtocompile.Compile(ILan, this.GramType, gvocab, ghvocab, engine);
						if (grm != null)
						{
							grm.Vocab = gvocab;
							ghvocab = null;
							grm = grm.PrepareForParsing();
						}
						// The compiled result is cached in Grams even when null.
						Grams[graphtocompile.Name] = grm;
					}
					else
						return 0; // recursive call to undefined Graph
				}
				// MorphoMatch reports end positions within the substring, which equal the
				// characters consumed from ipos. With totheend false, a subgrammar match may end
				// inside a word.
				return MorphoMatch(text.Substring(ipos), grm, false, out lengths, out inputs, out outputs, recursivedepth + 1);
			}
			int length;
			if (MorphoMatchTermLabel(ilabel, text, ipos, out length))
			{
				lengths = new ArrayList();
				lengths.Add(length);
				ArrayList inp = new ArrayList();                  
				// Variable markers are recorded as the label itself, since they consume nothing
				// and GetValue and ComputeInput find them in the inputs by their text. Other
				// labels record the matched text.
				if (ilabel[0] == '$')
				{
					if (ilabel[1] == '(' || ilabel[1] == ')')
						inp.Add(ilabel);
					else
						inp.Add(text.Substring(ipos, length));
				}
				else
					inp.Add(text.Substring(ipos, length));
				inputs = new ArrayList();
				inputs.Add(inp);
				ArrayList outp = new ArrayList();
				outp.Add(olabel);
				outputs = new ArrayList();
				outputs.Add(outp);
				return 1;
			}
			return 0;
		}
		/// <summary>
		/// Works like MorphoMatchLabel but also returns, per match, the graph node numbers visited.
		/// It has no depth limit and adds a freshly compiled gram with Grams.Add.
		/// </summary>
		int DebugMorphoMatchLabel(int graphnode, string ilabel, string olabel, string text, int ipos, out ArrayList lengths, 
			out ArrayList inputs, out ArrayList outputs, out ArrayList nodes)
		{
			lengths = inputs = outputs = null;
			nodes = null;
			if (ilabel[0] == ':')
			{ // subgraph recursive application, ex: [:grmname]
				string pgmname = ilabel.Substring(1);
				Gram grm = (Gram)Grams[pgmname];
				if (grm == null)
				{ // subgraph
					Graph graphtocompile = null;
					for (int igraph = 0; igraph < Graphs.Count; igraph++)
					{
						graphtocompile = (Graph)Graphs[igraph];
						if (graphtocompile != null && graphtocompile.Name == pgmname)
							break;
					}
					if (graphtocompile != null && graphtocompile.Name == pgmname)
					{
						ArrayList gvocab = new ArrayList();
						gvocab.Add("<E>");
						Hashtable ghvocab = new Hashtable();
						ghvocab.Add("<E>", 0);
						grm = graphtocompile.Compile(ILan, this.GramType, gvocab, ghvocab, engine);
						if (grm != null)
						{
							grm.Vocab = gvocab;
							ghvocab = null;
							grm = grm.PrepareForParsing();
						}
						Grams.Add(graphtocompile.Name, grm);
					}
					else
						return 0; // recursive call to undefined Graph
				}
				// Each subgrammar result is prefixed with an empty input, the call's output label
				// and the calling node, so the trace shows the call step before the subgrammar's
				// own steps.
				int res = DebugMorphoMatch(pgmname, text.Substring(ipos), grm, out lengths, out inputs, out outputs, out nodes);
				if (res > 0)
				{
					for (int i = 0; i < res; i++)
					{
						((ArrayList)inputs[i]).Insert(0, "");
						((ArrayList)outputs[i]).Insert(0, olabel);
						((ArrayList)nodes[i]).Insert(0, graphnode);
					}
				}
				return res;
			}
			int length;
			if (MorphoMatchTermLabel(ilabel, text, ipos, out length))
			{
				lengths = new ArrayList();
				lengths.Add(length);
				ArrayList inp = new ArrayList();                  
				if (ilabel[0] == '$')
				{
					if (ilabel[1] == '(' || ilabel[1] == ')')
						inp.Add(ilabel);
					else
						inp.Add(text.Substring(ipos, length));
				}
				else
					inp.Add(text.Substring(ipos, length));
				inputs = new ArrayList();
				inputs.Add(inp);
				ArrayList outp = new ArrayList();
				outp.Add(olabel);
				outputs = new ArrayList();
				outputs.Add(outp);
				ArrayList nd = new ArrayList();
				nd.Add(graphnode);
				nodes = new ArrayList();
				nodes.Add(nd);
				return 1;
			}
			return 0;
		}
		/// <summary>
		/// Works like DebugMorphoMatchLabel, but when a subgrammar has no full match it falls back
		/// to FailureDebugMorphoMatch and negates the count. A negative result therefore means the
		/// lists hold partial paths rather than matches.
		/// </summary>
		int FailureDebugMorphoMatchLabel(int graphnode, string ilabel, string olabel, string text, int ipos, 
			out ArrayList lengths, out ArrayList inputs, out ArrayList outputs, out ArrayList nodes)
		{
			lengths = inputs = outputs = null;
			nodes = null;
			if (ilabel[0] == ':')
			{ // subgraph recursive application, ex: [:grmname]
				string pgmname = ilabel.Substring(1);
				Gram grm = (Gram)Grams[pgmname];
				if (grm == null)
				{ // subgraph
					Graph graphtocompile = null;
					for (int igraph = 0; igraph < Graphs.Count; igraph++)
					{
						graphtocompile = (Graph)Graphs[igraph];
						if (graphtocompile != null && graphtocompile.Name == pgmname)
							break;
					}
					if (graphtocompile != null && graphtocompile.Name == pgmname)
					{
						ArrayList gvocab = new ArrayList();
						gvocab.Add("<E>");
						Hashtable ghvocab = new Hashtable();
						ghvocab.Add("<E>", 0);
						grm = graphtocompile.Compile(ILan, this.GramType, gvocab, ghvocab, engine);
						if (grm != null)
						{
							grm.Vocab = gvocab;
							ghvocab = null;
							grm = grm.PrepareForParsing();
						}
						Grams.Add(graphtocompile.Name, grm);
					}
					else
						return 0; // recursive call to undefined Graph
				}
				int res = DebugMorphoMatch(pgmname, text.Substring(ipos), grm, out lengths, out inputs, out outputs, out nodes);
				if (res == 0)
				{
					res = FailureDebugMorphoMatch(pgmname, text.Substring(ipos), grm, out lengths, out inputs, out outputs, out nodes);
					res = -1 * res;
				}
					
				// Math.Abs covers both signs; a zero count leaves the out lists null.
				if (res != 0)
				{
					for (int i = 0; i < Math.Abs(res); i++)
					{
						((ArrayList)inputs[i]).Insert(0, "");
						((ArrayList)outputs[i]).Insert(0, olabel);
						((ArrayList)nodes[i]).Insert(0, graphnode);
					}
				}
				return res;
			}
			int length;
			if (MorphoMatchTermLabel(ilabel, text, ipos, out length))
			{
				lengths = new ArrayList();
				lengths.Add(length);
				ArrayList inp = new ArrayList();                  
				if (ilabel[0] == '$')
				{
					if (ilabel[1] == '(' || ilabel[1] == ')')
						inp.Add(ilabel);
					else
						inp.Add(text.Substring(ipos, length));
				}
				else
					inp.Add(text.Substring(ipos, length));
				inputs = new ArrayList();
				inputs.Add(inp);
				ArrayList outp = new ArrayList();
				outp.Add(olabel);
				outputs = new ArrayList();
				outputs.Add(outp);
				ArrayList nd = new ArrayList();
				nd.Add(graphnode);
				nodes = new ArrayList();
				nodes.Add(nd);
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Rebuilds the matched surface text from recorded inputs, leaving out empty entries,
		/// "&lt;E&gt;" and the "$(name" and "$)" markers; "$(V", "e", "a", "$)", "t" gives "eat".
		/// </summary>
		internal static StringBuilder ComputeInput(ArrayList inputs)
		{
			StringBuilder inputsb = new StringBuilder();
			for (int oi = 0; oi < inputs.Count; oi++)
			{
				string s = (string)inputs[oi];
				if (s == null || s == "" || s == "<E>" || s == "$)")
					continue;
				if (s.Length > 2 && s[0] == '$' && s[1] == '(') // no dollar signs in matched strings
					continue;
				inputsb.Append(s);
			}
			return inputsb;
		}

		/// <summary>
		/// Explores every path through grm depth first, with a stack of MTrace records that each
		/// hold a state, a text position and the inputs and outputs so far. Each arc of a popped
		/// state is tried through MorphoMatchLabel, and each way it matches becomes a new trace.
		/// Solutions are recorded when an arc reaches a terminal state: sollengths holds the end
		/// position in text. Returns the solution count, with zero leaving all three lists null.
		/// </summary>
		internal int MorphoMatch(string text, Gram grm, bool totheend, out ArrayList sollengths, out ArrayList solinputs, out ArrayList soloutputs, int recursivedepth)
		{
			if (Grammar.epsilon != "<E>")
				SetConstants();
			sollengths = null;
			soloutputs = null;
			solinputs = null;
			Stack stack = new Stack();
			stack.Push(new MTrace());
			while (stack.Count > 0)
			{
				MTrace mtr = (MTrace)stack.Pop();
				State state = (State)grm.States[mtr.Statenb];
				ArrayList inputs = mtr.Inputs;
				ArrayList outputs = mtr.Outputs;
				int pos = mtr.Pos;

				if (pos < text.Length)
				{
					// A state with hWordForms can also take an arc keyed by the current character,
					// consuming that character as input and emitting the arc's output label.
					string sc = text[pos].ToString();

					if (state.hWordForms != null && state.hWordForms.Contains(sc))
					{ // there is $c in input to go to $) state
						dstlbl desl = (dstlbl)state.hWordForms[sc];
						// destination and label
						int idst = desl.dst;
						int inumlabel = desl.lbl;
						string outputlabel = (string)grm.VocabOut[inumlabel];

						MTrace newmtr = new MTrace();
						newmtr.Statenb = idst;
						newmtr.Pos = pos + 1;
						newmtr.Inputs.AddRange(inputs);
						newmtr.Inputs.Add(text.Substring(pos, 1));
						newmtr.Outputs.AddRange(outputs);
						newmtr.Outputs.Add(outputlabel);
						// Traces reaching 1000 inputs are not pushed, which bounds path length,
						// including epsilon cycles, since every step adds an input. Solutions are
						// recorded only in the arc loop below, so a terminal reached through this
						// shortcut alone adds none.
						if (newmtr.Inputs == null || newmtr.Inputs.Count < 1000)
							stack.Push(newmtr);
					}
				}
				for (int idest = 0; idest < state.Dests.Count; idest++)
				{
					int idst = (int)state.Dests[idest];
					int inumlabel = (int)state.IdLabels[idest];
					string inputlabel = (string)grm.VocabIn[inumlabel];
					string outputlabel = (string)grm.VocabOut[inumlabel];
					// process variables in labels
					string input;
					// The engine replaces variables in the input label using the inputs collected
					// so far on this path, before the label is matched.
					if (engine.ThereIsAVariableInLabel(inputlabel))
						input = engine.ProcessVariableInMorphoLabel(inputlabel, inputs);
					else
						input = inputlabel;
					ArrayList MLlengths, MLinputs, MLoutputs;
					int nlengths = this.MorphoMatchLabel(input, outputlabel, text, pos, out MLlengths, out MLinputs, out MLoutputs, recursivedepth);

					for (int ilen = 0; ilen < nlengths; ilen++)
					{
						int newpos = pos + (int)MLlengths[ilen];
						MTrace newmtr = new MTrace();
						newmtr.Statenb = idst;
						newmtr.Pos = newpos;
						newmtr.Inputs.AddRange(inputs);
						newmtr.Inputs.AddRange((ArrayList)MLinputs[ilen]);
						newmtr.Outputs.AddRange(outputs);
						newmtr.Outputs.AddRange((ArrayList)MLoutputs[ilen]);
						if (newmtr.Inputs == null || newmtr.Inputs.Count < 1000)
							stack.Push(newmtr);
						// The solution is recorded whether or not the trace was pushed, so one
						// path can yield several solutions at successive terminal states. With
						// totheend, the end must be at the end of text or before a non-letter. For
						// "cats", a path ending at position 3 is rejected because 's' is a letter,
						// while one ending at 4 is kept.
						if ((bool)grm.IsTerminal[idst])
						{
							if (!totheend || newpos >= text.Length || !Language.IsLetter(text[newpos]))
							{
								if (sollengths == null)
								{
									sollengths = new ArrayList();
									solinputs = new ArrayList();
									soloutputs = new ArrayList();
								}
								sollengths.Add(newpos);
								solinputs.Add(newmtr.Inputs);
								soloutputs.Add(newmtr.Outputs);
							}
						}
					}
				}
			}

			if (sollengths == null)
				return 0;
			return sollengths.Count;
		}

		/// <summary>
		/// Debug form of MorphoMatch for one named graph. It has no hWordForms shortcut and no
		/// totheend test, takes state 1 as the terminal, and carries the graph node number of each
		/// step. On reaching state 1, the trace gets a closing node 1 with an empty input and a
		/// null output.
		/// </summary>
		internal int DebugMorphoMatch(string graphname, string text, Gram grm, out ArrayList sollengths, out ArrayList solinputs, 
			out ArrayList soloutputs, out ArrayList solnodes)
		{
			if (Grammar.epsilon != "<E>")
				SetConstants();
			sollengths = null;
			soloutputs = null;
			solinputs = null;
			solnodes = null;
			Stack stack = new Stack();
			// 0 is the initial state
			stack.Push(new MTrace(0, graphname));
			while (stack.Count > 0)
			{
				MTrace mtr = (MTrace)stack.Pop();
				State state = (State)grm.States[mtr.Statenb];
				int pos = mtr.Pos;
				int graphnodenb = state.GraphNodeNumber;
				ArrayList inputs = mtr.Inputs;
				ArrayList outputs = mtr.Outputs;
				ArrayList nodes = mtr.Nodes;
				for (int idest = 0; idest < state.Dests.Count; idest++)
				{
					int idst = (int)state.Dests[idest];
					int inumlabel = (int)state.IdLabels[idest];
					string inputlabel = (string)grm.VocabIn[inumlabel];
					string outputlabel = (string)grm.VocabOut[inumlabel];
					// process variables in labels
					string input;
					if (engine.ThereIsAVariableInLabel(inputlabel))
						input = engine.ProcessVariableInMorphoLabel(inputlabel, inputs);
					else
						input = inputlabel;
					ArrayList MLlengths, MLinputs, MLoutputs, MLnodes;
					int nlengths = this.DebugMorphoMatchLabel(graphnodenb, input, outputlabel, text, pos, out MLlengths, out MLinputs, out MLoutputs, out MLnodes);
					for (int ilen = 0; ilen < nlengths; ilen++)
					{
						int newpos = pos + (int)MLlengths[ilen];
						MTrace newmtr = new MTrace();
						newmtr.Statenb = idst;
						newmtr.Pos = newpos;
						newmtr.Inputs.AddRange(inputs);
						newmtr.Inputs.AddRange((ArrayList)MLinputs[ilen]);
						newmtr.Outputs.AddRange(outputs);
						newmtr.Outputs.AddRange((ArrayList)MLoutputs[ilen]);

						newmtr.Nodes.AddRange(nodes);
						newmtr.Nodes.AddRange((ArrayList)MLnodes[ilen]);
						if (newmtr.Inputs == null || newmtr.Inputs.Count < 1000)
							stack.Push(newmtr);
						if (idst == 1) // terminal state
						{
							// newmtr has already been pushed, so these closing entries also stay
							// on the trace that continues from state 1.
							newmtr.Nodes.Add(1);
							newmtr.Inputs.Add("");
							newmtr.Outputs.Add(null);
							if (sollengths == null)
							{
								sollengths = new ArrayList();
								solinputs = new ArrayList();
								soloutputs = new ArrayList();
								solnodes = new ArrayList();
							}
							sollengths.Add(newpos);
							solinputs.Add(newmtr.Inputs);
							soloutputs.Add(newmtr.Outputs);
							solnodes.Add(newmtr.Nodes);
						}
					}
				}
			}

			if (sollengths == null)
				return 0;
			return sollengths.Count;
		}

		/// <summary>
		/// Shows where matching stops. Labels are matched without variable substitution, through
		/// FailureDebugMorphoMatchLabel. Every explored step is added to the results, not only
		/// those reaching state 1, so the caller gets each partial path with its end position.
		/// </summary>
		internal int FailureDebugMorphoMatch(string graphname, string text, Gram grm, out ArrayList sollengths, out ArrayList solinputs, 
			out ArrayList soloutputs, out ArrayList solnodes)
		{
			if (Grammar.epsilon != "<E>")
				SetConstants();
			sollengths = null;
			soloutputs = null;
			solinputs = null;
			solnodes = null;
			Stack stack = new Stack();
			// 0 is the initial state
			stack.Push(new MTrace(0, graphname));
			while (stack.Count > 0)
			{
				MTrace mtr = (MTrace)stack.Pop();
				State state = (State)grm.States[mtr.Statenb];
				int pos = mtr.Pos;
				int graphnodenb = state.GraphNodeNumber;
				ArrayList inputs = mtr.Inputs;
				ArrayList outputs = mtr.Outputs;
				ArrayList nodes = mtr.Nodes;
				for (int idest = 0; idest < state.Dests.Count; idest++)
				{
					int idst = (int)state.Dests[idest];
					int inumlabel = (int)state.IdLabels[idest];
					string inputlabel = (string)grm.VocabIn[inumlabel];
					string outputlabel = (string)grm.VocabOut[inumlabel];
					ArrayList MLlengths, MLinputs, MLoutputs, MLnodes;
					int nlengths = this.FailureDebugMorphoMatchLabel(graphnodenb, inputlabel, outputlabel, text, pos, 
						out MLlengths, out MLinputs, out MLoutputs, out MLnodes);
					for (int ilen = 0; ilen < Math.Abs(nlengths); ilen++)
					{
						int newpos = pos + (int)MLlengths[ilen];
						MTrace newmtr = new MTrace();
						newmtr.Statenb = idst;
						newmtr.Pos = newpos;
						newmtr.Inputs.AddRange(inputs);
						newmtr.Inputs.AddRange((ArrayList)MLinputs[ilen]);
						newmtr.Outputs.AddRange(outputs);
						newmtr.Outputs.AddRange((ArrayList)MLoutputs[ilen]);
						newmtr.Nodes.AddRange(nodes);
						newmtr.Nodes.AddRange((ArrayList)MLnodes[ilen]);
						// A negative count means the subgrammar produced only partial paths. Those
						// are recorded but not extended, so exploration goes no further than the
						// first failure inside a subgrammar.
						if (nlengths > 0)
						{ // only for the FIRST failure
							if (newmtr.Inputs == null || newmtr.Inputs.Count < 1000)
								stack.Push(newmtr);
						}
						if (idst == 1 && nlengths > 0) // terminal state
						{
							newmtr.Nodes.Add(1);
							newmtr.Inputs.Add("");
							newmtr.Outputs.Add(null);
						}
						if (sollengths == null)
						{
							sollengths = new ArrayList();
							solinputs = new ArrayList();
							soloutputs = new ArrayList();
							solnodes = new ArrayList();
						}
						sollengths.Add(newpos);
						solinputs.Add(newmtr.Inputs);
						soloutputs.Add(newmtr.Outputs);
						solnodes.Add(newmtr.Nodes);
					}
				}
			}

			if (sollengths == null)
				return 0;
			return sollengths.Count;
		}
	}
}
