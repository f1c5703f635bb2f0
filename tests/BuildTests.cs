/*
 * Tests of grammar compilation and of dictionary-line parsing. CompiledMain loads a grammar from
 * tests/data, compiles it and returns its Main Gram, and Transitions renders each of that Gram's
 * states as "in/out>destination" strings. The other tests call Dictionary's static parsers
 * directly, and one checks the usage message printed when no command is given.
 */
using System.Collections;
using Xunit;

namespace Allaria.Tests
{
	public class BuildTests
	{
		static Gram CompiledMain(string file)
		{
			string errmessage;
			Language lan = new Language("en");
			// Load reports failure through errmessage, and CompileAndComputeFirst returns its
			// error, so a null from each means success. Engine.ResourcesFolder is set before
			// compiling.
			Grammar grammar = Grammar.Load(Run.Data(file), lan, out errmessage);
			Assert.Null(errmessage);
			Engine.ResourcesFolder = Run.Resources;
			Assert.Null(grammar.CompileAndComputeFirst(new Engine(lan), true));
			return (Gram)grammar.Grams["Main"];
		}

		// the transitions of a state as "in/out>destination"
		static ArrayList Transitions(Gram grm, int state)
		{
			ArrayList res = new ArrayList();
			State st = (State)grm.States[state];
			// Dests and IdLabels are parallel, so the label index at i selects both the input and
			// the output word, e.g. "the/<NP>4".
			for (int i = 0; i < st.Dests.Count; i++)
				res.Add(grm.VocabIn[(int)st.IdLabels[i]] + "/" + grm.VocabOut[(int)st.IdLabels[i]] + ">" + st.Dests[i]);
			return res;
		}

		[Fact]
		public void GraphicalGrammarCompilesOneTransitionPerToken()
		{
			Gram main = CompiledMain("graphical.syn");
			// Only state 1 is terminal.
			Assert.Equal(new object[] { false, true, false, false, false }, main.IsTerminal.ToArray());
			Assert.Equal(new object[] { "<E>/>2" }, Transitions(main, 0).ToArray());
			Assert.Equal(new object[] { "the/<NP>4", "a/<NP>3" }, Transitions(main, 2).ToArray());
			Assert.Equal(new object[] { "big/>3" }, Transitions(main, 4).ToArray());
			Assert.Equal(new object[] { "<N>/>1" }, Transitions(main, 3).ToArray());
			// Compiled state 4 keeps the number 2 of the graph node it came from.
			Assert.Equal(2, ((State)main.States[4]).GraphNodeNumber);
		}

		[Fact]
		public void TextualGrammarMakesAGraphPerRule()
		{
			Gram main = CompiledMain("textual.syn");
			// State 0 leads by <E> to one start state per rule, 2 and 3.
			Assert.Equal(new object[] { "<E>/>2", "<E>/>3" }, Transitions(main, 0).ToArray());
			Assert.Equal(new object[] { "the/<NP>4" }, Transitions(main, 2).ToArray());
			Assert.Equal(new object[] { ":Sub/>1" }, Transitions(main, 3).ToArray());
			Assert.Equal(new object[] { "<N>/>1" }, Transitions(main, 5).ToArray());
			Assert.True((bool)main.IsTerminal[1]);
		}

		[Fact]
		public void StartWithoutCommandPrintsUsage()
		{
			string err;
			int rc;
			// Run.Program still appends "-res" and the resources folder, so Main gets those two
			// arguments but no command. It fails with exit code 1.
			Run.Program(out err, out rc);
			Assert.StartsWith("usage:", err);
			Assert.Equal(1, rc);
		}

		[Theory]
		[InlineData("tables,table,N+p", "tables", "table", "N", "p")]
		[InlineData("table,N", "table", "table", "N", null)]
		[InlineData("1\\,000,NUM+Card", "1,000", "1,000", "NUM", "Card")]
		public void LexemeLinesParse(string line, string entry, string lemma, string category, string feature)
		{
			string e, l, c;
			string[] f;
			Assert.True(Dictionary.ParseDELAF(line, out e, out l, out c, out f));
			Assert.Equal(new object[] { entry, lemma, category }, new object[] { e, l, c });
			// Only the first feature is checked, and f is null when the line has none.
			Assert.Equal(feature, f == null ? null : f[0]);
		}

		[Theory]
		[InlineData("table")]
		[InlineData("a,b,c,N")]
		[InlineData("table,")]
		public void BadLinesDoNotParse(string line)
		{
			string e, l, c;
			Assert.False(Dictionary.ParseDELAF(line, out e, out l, out c));
		}

		[Fact]
		public void NormalizedLineHasThreeFieldsAndNoRepeatedFeature()
		{
			// The list starts null and is filled through ref, so the first call creates it. Both
			// valid lines normalize to the same three-field line with "x" once, and that line is
			// kept once. "bad" adds nothing.
			ArrayList results = null;
			Dictionary.NormalizeLexicalEntry("a\\,b,N+x+x", null, ref results);
			Dictionary.NormalizeLexicalEntry("a\\,b,a\\,b,N+x", null, ref results);
			Dictionary.NormalizeLexicalEntry("bad", null, ref results);
			Assert.Equal(new object[] { "a\\,b,a\\,b,N+x" }, results.ToArray());
		}

		[Theory]
		[InlineData("<N+Hum-p>", null, null, "N", "+Hum -p", false)]
		[InlineData("<table>", null, "table", null, null, false)]
		[InlineData("<table,N>", null, "table", "N", null, false)]
		[InlineData("<tables,table,N+MP=\"a-b\">", "tables", "table", "N", "+MP=\"a-b\"", false)]
		[InlineData("<!V>", null, null, "V", null, true)]
		public void SymbolsParse(string symbol, string entry, string lemma, string category, string features, bool negation)
		{
			string e, l, c;
			string[] f;
			bool n;
			Assert.True(Dictionary.ParseSymbol(symbol, out e, out l, out c, out f, out n));
			Assert.Equal(new object[] { entry, lemma, category, features, negation }, new object[] { e, l, c, f == null ? null : string.Join(" ", f), n });
		}

		[Theory]
		[InlineData("<paints=:V+PR>", "paints", null, "V", "=:", false)]
		[InlineData("<paints=:paint,V>", "paints", "paint", "V", "=:", false)]
		[InlineData("<$N!=:N>", "$N", null, "N", "=:", true)]
		[InlineData("<$N=table>", "$N", "table", null, "=", false)]
		[InlineData("<$N!=table>", "$N", "table", null, "=", true)]
		public void ConstraintsParse(string constraint, string arg, string lemma, string category, string op, bool negation)
		{
			string a, l, c, o;
			string[] f;
			bool n;
			Assert.True(Dictionary.IsALexicalConstraint(constraint));
			Assert.True(Dictionary.ParseLexicalConstraint(constraint, out a, out l, out c, out f, out o, out n));
			Assert.Equal(new object[] { arg, lemma, category, op, negation }, new object[] { a, l, c, o, n });
		}

		[Theory]
		[InlineData("<LU=table,table,N>")]
		[InlineData("<N+Nb=s>")]
		[InlineData("<table,N>")]
		public void SymbolsAreNotConstraints(string symbol)
		{
			Assert.False(Dictionary.IsALexicalConstraint(symbol));
		}
	}
}
