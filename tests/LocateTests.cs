/*
 * Tests of the locate command, which prints a concordance as "line:offset", the match and the
 * output, one per line, separated by tabs. The Locate helper writes the grammar and text to fresh
 * files and passes any options after them.
 */
using Xunit;

namespace Allaria.Tests
{
	public class LocateTests
	{
		static string Locate(string grammar, string text, params string[] options)
		{
			string[] args = new string[4 + options.Length];
			args[0] = "locate";
			args[1] = "en";
			args[2] = Run.File("g.syn", grammar);
			args[3] = Run.File("t.txt", text);
			options.CopyTo(args, 4);
			return Run.Program(args);
		}

		[Fact]
		public void LocatePrintsANounPhraseConcordance()
		{
			string res = Run.Resources + "/en/";
			Assert.Equal("1:0\tThe red table\t<NP>\n1:17\ta city\t<NP>\n2:0\tA man\t<NP>\n2:13\tthe tables\t<NP>\n",
				Run.Program("locate", "en", res + "np.syn", res + "text.txt"));
		}

		[Theory]
		[InlineData("L", "1:4\tred table\t\n1:17\tred\t\n")]
		[InlineData("S", "1:4\tred\t\n1:17\tred\t\n")]
		[InlineData("A", "1:4\tred table\t\n1:4\tred\t\n1:17\tred\t\n")]
		public void MatchModesKeepLongestShortestOrAll(string mode, string expected)
		{
			// Both branches start at "red" in "red table": L keeps the longer, S the shorter, and
			// A both. The lone "red" at 17 is found in every mode.
			Assert.Equal(expected, Locate("Main = <A> | <A> <N> ;", "The red table is red.", "-mode", mode));
		}

		[Fact]
		public void LimitStopsOnceTheCountIsPassed()
		{
			// With limit 1, both matches at 1:4 are still printed before the search stops.
			Assert.Equal("1:4\tred table\t\n1:4\tred\t\n", Locate("Main = <A> | <A> <N> ;", "The red table is red.", "-mode", "A", "-limit", "1"));
		}

		[Theory]
		// the excluded match, and "red table" inside it, are skipped
		[InlineData("Main = <DET> <N> | <DET> <A> <N>/+EXCLUDE | <A> <N> ;", "1:18\tthe table\t\n")]
		[InlineData("Main = <DET> <N> | <DET> <A> <N>/+UNAMB | <A> <N> ;", "1:0\tThe red table\t+UNAMB\n1:18\tthe table\t\n")]
		[InlineData("GRAPH Main\n0 : 2\n2 <E>/+ONCE : 3\n3 <A>|<DET> : 2 1", "1:0\tThe\t\n1:4\tred\t\n1:18\tthe\t\n")]
		[InlineData("GRAPH Main\n0 : 2\n2 <E>/X : 3\n3 <A> : 2 1", "1:4\tred\tX\n")]
		[InlineData("Main = <V> <V> ;", "")]
		public void SpecialOutputsFilterTheMatches(string grammar, string expected)
		{
			Assert.Equal(expected, Locate(grammar, "The red table and the table.", "-mode", "A"));
		}

		[Fact]
		public void EveryLabelKindMatchesWhereItShould()
		{
			// In the expected lines the lowercase "the" matches "The" and "THE", while quoted
			// "The" matches only "The". TABLE matches nothing, and "Table" is found only as not a
			// determiner.
			string grammar = "Main = the/DET | \"The\"/QDET | <N+Hum>/HUM | <UNK>/UNK | <!DET>/NOTDET | <red tape,N>/COMPOUND | TABLE/UP ;";
			Assert.Equal("1:0\tThe\tQDET\n1:0\tThe\tDET\n1:4\tman\tNOTDET\n1:4\tman\tHUM\n1:8\tsaw\tUNK\n1:12\tTHE\tDET\n"
				+ "1:16\tred tape\tCOMPOUND\n1:16\tred\tNOTDET\n1:16\tred tape\tNOTDET\n1:20\ttape\tUNK\n1:25\tTable\tNOTDET\n",
				Locate(grammar, "The man saw THE red tape Table.", "-mode", "A"));
		}

		// any lexeme, compounds too, but no unknown word (saw, tape)
		[Fact]
		public void AluMatchesEveryLexeme()
		{
			Assert.Equal("1:0\tThe\tALU\n1:4\tman\tALU\n1:12\tred\tALU\n1:12\tred tape\tALU\n", Locate("Main = <ALU>/ALU ;", "The man saw red tape.", "-mode", "A"));
		}

		[Fact]
		public void XmlTextIsSearchedInsideItsElementsOnly()
		{
			string text = "<doc><title>The table</title>\n<s>The <N>can</N> is red.</s>\n<s>A <V>can</V> <i>table</i>.</s></doc>";
			// "-lexemes" prints each matched lexeme in braces. The <title> element is skipped, and
			// each <s> element gets its own line number with offsets from its start: "<N>" takes
			// 4-7, so "can" is at 7.
			Assert.Equal("1:7\tcan\t{can,can,N+FLX=N1+Conc}\n1:7\tcan\t{can,can,N+s+FLX=N1+Conc}\n2:5\tcan table\t{can,can,V}{table,table,N+FLX=N1+Conc+FR=table}\n2:5\tcan table\t{can,can,V}{table,table,N+s+FLX=N1+Conc+FR=table}\n",
				Locate("Main = <N> | <V> <N> ;", text, "-xml", "s", "-lexemes"));
		}
	}
}
