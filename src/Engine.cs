using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Allaria
{
	/// <summary>
	/// The resources of one language, loaded from ResourcesFolder/iso: inflectional
	/// properties (*.def), paradigms (*.flx), dictionaries (*.dic) and morphological grammars
	/// (*.mor); and the syntactic grammars to apply (synGrms).
	/// </summary>
	public partial class Engine
	{
		internal static string ResourcesFolder = "resources";

		internal Language Lan;
		// triples: Grammar, level (int), match mode (char)
		internal ArrayList synGrms = new ArrayList();
		// paradigm name -> Gram
		internal Hashtable paradigms = new Hashtable();
		// inflectional value -> property name
		internal Hashtable prop_inf = new Hashtable();
		internal Engine engine2;
		internal Hashtable recursiveMorphology;
		internal string CurrentLine;
		// form -> ArrayList of lexeme lines
		internal Hashtable dictionary = new Hashtable();
		// first token of a compound -> ArrayList of compound forms
		internal Hashtable compounds = new Hashtable();
		internal ArrayList morphoGrammars = new ArrayList();
		// every line that the dictionaries' entries gave, in their order
		internal ArrayList allforms = new ArrayList();

		public Engine(Language lan)
		{
			Lan = lan;
			string dir = Path.Combine(ResourcesFolder, lan.IsoName);
			if (!Directory.Exists(dir))
				return;
			foreach (string file in Files(dir, "*.def"))
			{
				foreach (string line in ReadLines(file))
				{
					int eq = line.IndexOf('=');
					if (eq == -1)
						continue;
					foreach (string value in line.Substring(eq + 1).TrimEnd(';').Split('|'))
					{
						if (value.Trim() != "")
							prop_inf[value.Trim()] = line.Substring(0, eq).Trim();
					}
				}
			}
			Grammar flx = new Grammar(lan, GrammarType.Inflection);
			foreach (string file in Files(dir, "*.flx"))
			{
				Grammar g = LoadGrammar(file);
				if (g == null)
					continue;
				if (!g.IsTextual)
					g.CompileAndComputeFirst(this, false);
				flx.AddGrams(g);
			}
			paradigms = flx.Grams;
			foreach (string file in Files(dir, "*.dic"))
			{
				foreach (string line in ReadLines(file))
				{
					string entry, lemma, category;
					string[] feats;
					if (!Dictionary.ParseDELAF(line, out entry, out lemma, out category, out feats))
					{
						ConsoleLog.WriteLog(file + ": invalid entry '" + line + "'");
						continue;
					}
					ArrayList lines = InflectAndDerive(entry, lemma, category, feats);
					if (lines == null)
						continue;
					allforms.AddRange(lines);
					foreach (string l in lines)
						AddToDictionary(l);
				}
			}
			foreach (string file in Files(dir, "*.mor"))
			{
				Grammar g = LoadGrammar(file);
				if (g == null)
					continue;
				if (g.IsTextual)
					g.CompileAndComputeFirst(this, false);
				else
					g.OptimizeGrammar();
				morphoGrammars.Add(g);
			}
		}

		private static string[] Files(string dir, string pattern)
		{
			string[] files = Directory.GetFiles(dir, pattern);
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}

		// the lines of a file, less blank lines and # comments
		internal static ArrayList ReadLines(string file)
		{
			ArrayList res = new ArrayList();
			foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
			{
				if (line.Trim() != "" && line.Trim()[0] != '#')
					res.Add(line.Trim());
			}
			return res;
		}

		private Grammar LoadGrammar(string file)
		{
			string errmessage;
			Grammar g = Grammar.Load(file, Lan, out errmessage);
			if (g == null)
				ConsoleLog.WriteLog(errmessage);
			return g;
		}

		private void AddToDictionary(string line)
		{
			string entry, lemma, category;
			Dictionary.ParseDELAF(line, out entry, out lemma, out category);
			ArrayList lines = (ArrayList)dictionary[entry];
			if (lines == null)
			{
				dictionary[entry] = lines = new ArrayList();
				if (Lan.IsACompound(entry))
				{
					string first = FirstToken(entry, 0);
					if (compounds[first] == null)
						compounds[first] = new ArrayList();
					((ArrayList)compounds[first]).Add(entry);
				}
			}
			if (!lines.Contains(line))
				lines.Add(line);
		}

		// the token at pos: a run of letters, or one other character
		internal string FirstToken(string text, int pos)
		{
			int end = pos + 1;
			if (!Lan.AsianTokenizer && Language.IsLetter(text[pos]))
				while (end < text.Length && Language.IsLetter(text[end])) end++;
			return text.Substring(pos, end - pos);
		}

		/// <summary>
		/// The dictionary lines of a word: its own form, and its lower-case form too.
		/// </summary>
		internal ArrayList LookupAllSDics(string word)
		{
			ArrayList res = new ArrayList();
			foreach (string form in new string[] { word, word.ToLower() })
			{
				ArrayList lines = (ArrayList)dictionary[form];
				if (lines == null)
					continue;
				foreach (string line in lines)
					if (!res.Contains(line))
						res.Add(line);
			}
			return res;
		}

		// the lines of (line, length) pairs
		internal static ArrayList Lines(ArrayList pairs)
		{
			ArrayList res = new ArrayList();
			for (int i = 0; i < pairs.Count; i += 2)
				res.Add(pairs[i]);
			return res;
		}

		// dictionary lines and morphological analyses of a simple word, as lines
		internal ArrayList LookupAndAnalyzeSimpleNoComplex(string word)
		{
			return Lines(LookupAllLexsAndMorphsForSimples(word, false, null, 0));
		}

		// the lines of every entry, simple or compound, that begins the word
		internal ArrayList LookupAllCompoundsAndSimpleLexs(string word)
		{
			return Lines(LookupAllLexsForCompoundsDontFilterSimpleWords(0, word));
		}

		/// <summary>
		/// The compounds that the text holds at pos: (line, length) pairs.
		/// </summary>
		internal ArrayList LookupAllLexsForCompounds(int pos, string text)
		{
			ArrayList res = new ArrayList();
			if (pos >= text.Length)
				return res;
			string first = FirstToken(text, pos);
			ArrayList seen = new ArrayList();
			foreach (string key in new string[] { first, first.ToLower() })
			{
				ArrayList forms = (ArrayList)compounds[key];
				if (forms == null)
					continue;
				foreach (string form in forms)
				{
					int end = pos + form.Length;
					if (seen.Contains(form) || end > text.Length || !Lan.DoLettersMatch(text.Substring(pos, form.Length), form))
						continue;
					if (!Lan.AsianTokenizer && end < text.Length && Language.IsLetter(text[end]) && Language.IsLetter(form[form.Length - 1]))
						continue;
					seen.Add(form);
					foreach (string line in (ArrayList)dictionary[form])
					{
						res.Add(line);
						res.Add(form.Length);
					}
				}
			}
			return res;
		}

		// the simple words at pos too
		internal ArrayList LookupAllLexsForCompoundsDontFilterSimpleWords(int pos, string text)
		{
			ArrayList res = new ArrayList();
			if (pos >= text.Length)
				return res;
			string first = FirstToken(text, pos);
			foreach (string line in LookupAllSDics(first))
			{
				res.Add(line);
				res.Add(first.Length);
			}
			res.AddRange(LookupAllLexsForCompounds(pos, text));
			return res;
		}

		/// <summary>
		/// The dictionary lines of a word, then each morphological grammar's analyses, as
		/// (line, length) pairs; an analysis that runs past the word comes with its own length.
		/// </summary>
		internal ArrayList LookupAllLexsAndMorphsForSimples(string word, bool morethanoneword, string currentline, int cpos)
		{
			ArrayList res = new ArrayList();
			foreach (string line in LookupAllSDics(word))
			{
				res.Add(line);
				res.Add(word.Length);
			}
			foreach (Grammar g in morphoGrammars)
			{
				ArrayList sols = g.MatchWord(word, this, morethanoneword, currentline, cpos, 0);
				if (sols == null)
					continue;
				for (int i = 0; i < sols.Count; i++)
				{
					int length = word.Length;
					if (sols[i] is int)
						length = (int)sols[i++];
					if (!res.Contains(sols[i]))
					{
						res.Add(sols[i]);
						res.Add(length);
					}
				}
			}
			return res;
		}

		// removes the pairs whose line is a non-word (NW)
		internal void FilterNonWords(ArrayList pairs)
		{
			for (int i = pairs.Count - 2; i >= 0; i -= 2)
			{
				if (HasFeature((string)pairs[i], "NW"))
					pairs.RemoveRange(i, 2);
			}
		}

		// when some lines are UNAMB, only they stay
		internal void FilterUnamb(ArrayList pairs)
		{
			bool unamb = false;
			for (int i = 0; i < pairs.Count; i += 2)
				unamb |= HasFeature((string)pairs[i], "UNAMB");
			for (int i = pairs.Count - 2; unamb && i >= 0; i -= 2)
			{
				if (!HasFeature((string)pairs[i], "UNAMB"))
					pairs.RemoveRange(i, 2);
			}
		}

		private static bool HasFeature(string line, string feature)
		{
			string entry, lemma, category;
			string[] feats;
			return Dictionary.ParseDELAF(line, out entry, out lemma, out category, out feats) && feats != null && Array.IndexOf(feats, feature) != -1;
		}

		// true when the category or one of the features is each +-separated part of op
		internal bool LexInfoMatchOperator(string cat, string[] feats, string op)
		{
			if (op == null)
				return true;
			foreach (string part in op.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (part != cat && (feats == null || Array.IndexOf(feats, part) == -1))
					return false;
			}
			return true;
		}

		internal bool IsAnInflectionalFeature(string value)
		{
			return prop_inf.ContainsKey(value);
		}

		internal bool IsASyntacticFeature(string value)
		{
			return !IsAnInflectionalFeature(value);
		}

		/// <summary>
		/// Loads a text's lexical analysis into the annotations: per token of each text unit,
		/// the dictionary and morphological analyses of the word and the compounds that begin
		/// there, each an annotation and a transition; inside an XML element whose tag is a
		/// lexical symbol, only the analyses that the symbol accepts.
		/// </summary>
		internal void AnalyzeText(Ntext text, ArrayList annotations, Hashtable hPhrases)
		{
			Grammar xmlfilter = new Grammar(Lan, GrammarType.Syntax);
			xmlfilter.engine = this;
			for (int tu = 1; tu < text.mft.tuAddresses.Length; tu++)
			{
				string line = text.buffer.Substring(text.mft.tuAddresses[tu], text.mft.tuLengths[tu]);
				ArrayList elements = new ArrayList();
				int cpos = 0;
				while (cpos < line.Length)
				{
					if (char.IsWhiteSpace(line[cpos]))
					{
						cpos++;
						continue;
					}
					int tagend = text.XmlNodes != null && line[cpos] == '<' ? line.IndexOf('>', cpos) : -1;
					if (tagend != -1)
					{
						string tag = line.Substring(cpos + 1, tagend - cpos - 1);
						if (tag.StartsWith("/"))
						{
							if (elements.Count > 0)
								elements.RemoveAt(elements.Count - 1);
						}
						else if (!tag.EndsWith("/"))
							elements.Add("<" + tag.Split(' ')[0] + ">");
						cpos = tagend + 1;
						continue;
					}
					string token = FirstToken(line, cpos);
					ArrayList pairs = LookupAllLexsAndMorphsForSimples(token, false, line, cpos);
					pairs.AddRange(LookupAllLexsForCompounds(cpos, line));
					FilterNonWords(pairs);
					FilterUnamb(pairs);
					ArrayList lexs = new ArrayList(), lengths = new ArrayList();
					for (int i = 0; i < pairs.Count; i += 2)
					{
						lexs.Add(pairs[i]);
						lengths.Add(pairs[i + 1]);
					}
					ArrayList symbols = new ArrayList();
					foreach (string element in elements)
					{
						string e, l, c;
						string[] f;
						bool n;
						if (Dictionary.ParseSymbol(element, out e, out l, out c, out f, out n) && c != null)
							symbols.Add(element);
					}
					if (symbols.Count > 0)
						xmlfilter.XMLFilterMatches(lexs, lengths, (string[])symbols.ToArray(typeof(string)), out lexs, out lengths);
					for (int i = 0; i < lexs.Count; i++)
						AddSyntax(annotations, null, hPhrases, (string)lexs[i], text.mft, tu, cpos * 100, (cpos + (int)lengths[i]) * 100, true);
					cpos += token.Length;
				}
			}
		}
	}
}
