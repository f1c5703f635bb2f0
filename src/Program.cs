/*
 * Command-line entry that parses options, checks that the language's resource folder exists,
 * builds an Engine and dispatches to one command. LoadGrammar throws on any load or compile error,
 * and Main turns that into a message and exit code 1. LoadText analyses a file into either its own
 * annotation tables or a corpus's shared ones. Positions from the text structures are in
 * hundredths of a character and are divided by 100 for output.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Allaria
{
	/// <summary>
	/// Allaria &lt;command&gt; &lt;lan&gt; [-res DIR] ...: every command works on the resources
	/// of DIR/lan (DIR is "resources" by default).
	/// </summary>
	internal static class Program
	{
		const string Usage = @"usage: Allaria <command> <lan> [-res DIR] ...
  analyze <lan> <word>...                 analyses of each word
  inflect <lan> [<word>...]               forms of every entry, or of each word's lemmas
  paradigms <lan> <lemma> <form>...       paradigms that give exactly these forms
  locate <lan> <grammar.syn> <text>... [-mode A|S|L|X] [-limit N] [-lexemes] [-xml TAG]
  annotate <lan> <grammar>[:level[:mode]]... -text <text>... [-xml TAG]
  debug <lan> <grammar> <input>           traces a grammar on a word or a sentence";

		internal static int Main(string[] args)
		{
			// Any exception lands here as a message and exit code 1, including grammar errors
			// thrown by LoadGrammar and bad numbers in annotate specs.
			try
			{
				return Run(args);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		private static int Fail(string message)
		{
			Console.Error.WriteLine(message);
			return 1;
		}

		private static int Run(string[] args)
		{
			ArrayList rest = new ArrayList();
			string xmltag = null, mode = null;
			int limit = -1;
			bool lexemes = false;
			Engine.ResourcesFolder = "resources";
			// Options may appear anywhere. An option with no following argument, or -limit
			// followed by a non-integer, is kept as a positional argument instead.
			for (int i = 0; i < args.Length; i++)
			{
				bool hasvalue = i + 1 < args.Length;
				if (args[i] == "-res" && hasvalue)
					Engine.ResourcesFolder = args[++i];
				else if (args[i] == "-xml" && hasvalue)
					xmltag = args[++i];
				else if (args[i] == "-mode" && hasvalue)
					mode = args[++i];
				else if (args[i] == "-limit" && hasvalue && int.TryParse(args[i + 1], out limit))
					i++;
				else if (args[i] == "-lexemes")
					lexemes = true;
				else
					rest.Add(args[i]);
			}
			// The first two positional arguments are the command and the language; the rest are
			// the command's own arguments.
			if (rest.Count < 2)
				return Fail(Usage);
			string command = (string)rest[0];
			Language lan = new Language((string)rest[1]);
			rest.RemoveRange(0, 2);
			if (!Directory.Exists(Path.Combine(Engine.ResourcesFolder, lan.IsoName)))
				return Fail("No resources for language " + lan.IsoName + " in " + Engine.ResourcesFolder);
			switch (command)
			{
				case "analyze": return rest.Count == 0 ? Fail(Usage) : Analyze(new Engine(lan), rest);
				case "inflect": return Inflect(new Engine(lan), rest);
				case "paradigms": return rest.Count < 2 ? Fail(Usage) : Paradigms(new Engine(lan), rest);
				case "locate": return rest.Count < 2 ? Fail(Usage) : Locate(new Engine(lan), rest, mode == null ? "L" : mode, limit, lexemes, xmltag);
				case "annotate": return Annotate(new Engine(lan), rest, xmltag);
				case "debug": return rest.Count != 2 ? Fail(Usage) : Debug(new Engine(lan), (string)rest[0], (string)rest[1]);
			}
			return Fail(Usage);
		}

		private static int Analyze(Engine engine, ArrayList words)
		{
			foreach (string word in words)
			{
				ArrayList pairs = engine.LookupAllLexsAndMorphsForSimples(word, false, word, 0);
				engine.FilterNonWords(pairs);
				foreach (string line in Engine.Lines(pairs))
					Console.WriteLine(line);
			}
			return 0;
		}

		private static int Inflect(Engine engine, ArrayList words)
		{
			if (words.Count == 0)
				foreach (string line in engine.allforms)
					Console.WriteLine(line);
			foreach (string word in words)
			{
				ArrayList forms = engine.InflectSolutions(Engine.Lines(engine.LookupAllLexsAndMorphsForSimples(word, false, word, 0)));
				// InflectSolutions gives forms and their information as alternating entries, so
				// the list is read two at a time.
				for (int i = 0; i < forms.Count; i += 2)
					Console.WriteLine(forms[i] + "\t" + forms[i + 1]);
			}
			return 0;
		}

		private static int Paradigms(Engine engine, ArrayList args)
		{
			// The first argument is the lemma and all the rest are the forms to match.
			string[] forms = (string[])args.GetRange(1, args.Count - 1).ToArray(typeof(string));
			ArrayList res = engine.GetInflectionalParadigms(engine.Lan, (string)args[0], forms);
			if (res != null)
				foreach (string p in res)
					Console.WriteLine(p);
			return 0;
		}

		private static Grammar LoadGrammar(Engine engine, string path, bool forparsing)
		{
			string errmessage;
			Grammar grammar = Grammar.Load(path, engine.Lan, out errmessage);
			// Parsing commands need a .syn grammar compiled with first sets; debug compiles any
			// grammar type through DebugCompileAll.
			if (grammar != null && forparsing && grammar.GramType != GrammarType.Syntax)
				errmessage = path + " is not a syntactic grammar (.syn)";
			else if (grammar != null)
				errmessage = forparsing ? grammar.CompileAndComputeFirst(engine, true) : grammar.DebugCompileAll(engine);
			if (errmessage != null)
				throw new Exception(errmessage);
			return grammar;
		}

		private static Ntext LoadText(Engine engine, string path, string xmltag, ArrayList annotations, Hashtable hPhrases)
		{
			Ntext text = new Ntext(File.ReadAllText(path, Encoding.UTF8), xmltag);
			// With a corpus, every text writes into the same annotations and hPhrases, so
			// annotation indices mean the same across texts.
			engine.AnalyzeText(text, annotations == null ? text.annotations : annotations, hPhrases == null ? text.hPhrases : hPhrases);
			return text;
		}

		// the text of a span of a text unit, positions in hundredths
		private static string Span(Ntext text, int tu, int begin, int end)
		{
			int address = text.mft.tuAddresses[tu];
			// Example: begin 350 and end 820 give characters 3 to 8 of the unit, a five-character
			// substring; XML tags inside it are then removed.
			string span = text.buffer.Substring(address + begin / 100, end / 100 - begin / 100).Trim();
			return text.XmlNodes == null ? span : Regex.Replace(span, "<[^>]*>", "");
		}

		private static int Locate(Engine engine, ArrayList args, string mode, int limit, bool lexemes, string xmltag)
		{
			if (mode.Length != 1 || "ASLX".IndexOf(mode) == -1)
				return Fail("Invalid mode " + mode + ": A, S, L or X");
			Grammar grammar = LoadGrammar(engine, (string)args[0], true);
			for (int t = 1; t < args.Count; t++)
			{
				Ntext text = LoadText(engine, (string)args[t], xmltag, null, null);
				// A header names each text only when several are given.
				if (args.Count > 2)
					Console.WriteLine("== " + args[t]);
				bool thereisunamb;
				string errmessage;
				TheSolutions sols = engine.New_SyntacticParsing(null, text, text.annotations, grammar, true, mode[0], limit, lexemes, false, out thereisunamb, out errmessage);
				for (int i = 0; sols != null && i < sols.list.Count; i++)
				{
					int tu = sols.GetTunb(i), beg = sols.GetBegAddress(i);
					StringBuilder output = new StringBuilder();
					// Output pieces that are not strings add nothing to the line.
					foreach (object o in sols.GetOutput(i))
						output.Append(o as string);
					Console.WriteLine(tu + ":" + beg / 100 + "\t" + Span(text, tu, beg, beg + sols.GetLength(i)) + "\t" + output);
				}
			}
			return 0;
		}

		private static int Annotate(Engine engine, ArrayList args, string xmltag)
		{
			int split = args.IndexOf("-text");
			// Grammar specs come before -text and text files after it. split < 1 means there is no
			// -text or no grammar before it, and a trailing -text leaves no text.
			if (split < 1 || split == args.Count - 1)
				return Fail(Usage);
			for (int g = 0; g < split; g++)
			{
				// Each spec path[:level[:mode]] adds three entries to synGrms: the grammar, its
				// level (0 by default) and the mode's first character ('L' by default).
				string[] spec = ((string)args[g]).Split(':');
				engine.synGrms.Add(LoadGrammar(engine, spec[0], true));
				engine.synGrms.Add(spec.Length > 1 ? int.Parse(spec[1]) : 0);
				engine.synGrms.Add(spec.Length > 2 ? spec[2][0] : 'L');
			}
			Corpus corpus = null;
			// Several texts share one Corpus, whose annotation tables LoadText fills.
			if (args.Count - split > 2)
			{
				corpus = new Corpus();
				if (xmltag != null)
					corpus.XmlNodes = new ArrayList(new object[] { xmltag });
			}
			for (int t = split + 1; t < args.Count; t++)
			{
				Ntext text = LoadText(engine, (string)args[t], xmltag, corpus == null ? null : corpus.annotations, corpus == null ? null : corpus.hPhrases);
				ArrayList annotations = corpus == null ? text.annotations : corpus.annotations;
				// Each transition is keyed as tu:begin:end:annotation before the grammars run, so
				// only the ones they add are printed afterwards.
				Hashtable before = new Hashtable();
				for (int tu = 1; tu < text.mft.transitions.Length; tu++)
					foreach (int[] tr in text.mft.transitions[tu])
						before[tu + ":" + tr[0] + ":" + tr[1] + ":" + tr[2]] = null;
				engine.ApplyAllGrammars(corpus, text, annotations, 0);
				if (corpus != null)
					Console.WriteLine("== " + args[t]);
				for (int tu = 1; tu < text.mft.transitions.Length; tu++)
				{
					foreach (int[] tr in text.mft.transitions[tu])
					{
						if (!before.ContainsKey(tu + ":" + tr[0] + ":" + tr[1] + ":" + tr[2]))
							Console.WriteLine(tu + ":" + tr[0] / 100 + "-" + tr[1] / 100 + "\t" + Span(text, tu, tr[0], tr[1]) + "\t" + annotations[tr[2]]);
					}
				}
			}
			return 0;
		}

		// the paths that no other path goes on from
		private static ArrayList LongestPaths(ArrayList paths)
		{
			ArrayList res = new ArrayList();
			for (int i = 0; i < paths.Count; i++)
			{
				string path = (string)paths[i];
				// A path line is its node list, a tab, then the text. Adding a space finds paths
				// whose node list continues this one; the path itself never matches because a tab
				// follows its nodes. Example: 'Main 3' is dropped when 'Main 3 5' exists.
				string nodes = path.Split('\t')[0] + " ";
				bool extended = false;
				foreach (string other in paths)
					extended |= other.StartsWith(nodes);
				if (!extended && !res.Contains(path))
					res.Add(path);
			}
			return res;
		}

		private static string NodePath(ArrayList nodes)
		{
			StringBuilder sb = new StringBuilder();
			foreach (object n in nodes)
				sb.Append((sb.Length > 0 ? " " : "") + n);
			return sb.ToString();
		}

		private static int Debug(Engine engine, string path, string input)
		{
			Grammar grammar = LoadGrammar(engine, path, false);
			Gram main = (Gram)grammar.Grams["Main"];
			ArrayList lengths, inputs, outputs, variables, nodes;
			int nb;
			bool morpho = grammar.GramType != GrammarType.Syntax;
			Ntext text = null;
			if (morpho)
			{
				ArrayList analyses = grammar.DebugMatchWord(input, engine);
				if (analyses != null)
					foreach (string a in analyses)
						Console.WriteLine(a);
				nb = grammar.DebugMorphoMatch("Main", input, main, out lengths, out inputs, out outputs, out nodes);
				// A morphological match counts only if one of its lengths covers the whole word;
				// otherwise the failure trace is used.
				if (nb > 0 && !lengths.Contains(input.Length))
					nb = 0;
				if (nb == 0)
					nb = -grammar.FailureDebugMorphoMatch("Main", input, main, out lengths, out inputs, out outputs, out nodes);
			}
			else
			{
				text = new Ntext(input, null);
				engine.AnalyzeText(text, text.annotations, text.hPhrases);
				// The input is analysed as a one-line text and matched from unit 1, position 0,
				// keeping all matches.
				nb = grammar.DebugSyntaxMatch("Main", 0, input, 0, 1, text.mft, text.annotations, main, out lengths, out inputs, out variables, out outputs, out nodes, MatchType.ALL, true, false, new ArrayList());
				if (nb == 0)
					nb = -grammar.FailureDebugSyntaxMatch("Main", 0, input, 0, 1, text.mft, text.annotations, main, out lengths, out inputs, out variables, out outputs, out nodes, MatchType.ALL, true, false, new ArrayList());
			}
			ArrayList paths = new ArrayList();
			for (int i = 0; i < Math.Abs(nb); i++)
			{
				// Syntactic lengths are in hundredths, so 500 gives 5 characters of input.
				int length = (int)lengths[i] / (morpho ? 1 : 100);
				string line = NodePath((ArrayList)nodes[i]) + "\t" + input.Substring(0, Math.Min(length, input.Length)).Trim();
				// a morphological match reads the whole word
				if ((nb < 0 || !morpho || length == input.Length) && !paths.Contains(line))
					paths.Add(line);
			}
			// Failure paths are cut down to the ones that went furthest.
			if (nb < 0)
				paths = LongestPaths(paths);
			foreach (string p in paths)
				Console.WriteLine((nb > 0 ? "match: " : "failure: ") + p);
			// nb stays 0 only when even the failure trace found no path.
			if (nb == 0)
				Console.WriteLine("failure: nothing read");
			return 0;
		}
	}
}
