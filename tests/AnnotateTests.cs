/*
 * Tests of the annotate command, each of which passes a language code, grammar files and "-text"
 * to Run.Program and compares the printed lines. Each printed line holds "line:start-end", a tab,
 * the annotated text, a tab and the annotation info. Grammar writes grammar text to a fresh g.syn
 * and returns its path, and a ":1" or ":0:A" suffix can be added to that path. In these tests, a
 * grammar given ":1" reads the annotations written by the grammar without one.
 */
using Xunit;

namespace Allaria.Tests
{
	public class AnnotateTests
	{
		/// <summary>
		/// Outputs "&lt;NP" and "&gt;" sit on &lt;E&gt; transitions around &lt;DET&gt; &lt;N&gt;,
		/// so the NP annotation covers just the determiner and the noun.
		/// </summary>
		const string Np = "GRAPH Main\n0 : 2\n2 <E>/<NP : 3\n3 <DET> : 4\n4 <N> : 5\n5 <E>/> : 1";
		const string Sentence = "GRAPH Main\n0 : 2\n2 <E>/<S : 3\n3 <NP> : 4\n4 <V> : 5\n5 <E>/> : 1";
		/// <summary>
		/// The opening output sits on the &lt;V&gt; transition itself, so the VP annotation covers
		/// that one verb.
		/// </summary>
		const string Vp = "GRAPH Main\n0 : 2\n2 <V>/<VP : 3\n3 <E>/> : 1";

		static string Grammar(string text)
		{
			return Run.File("g.syn", text);
		}

		[Fact]
		public void AnnotateAddsANounPhraseOverItsTextOnly()
		{
			Assert.Equal("1:0-13\tThe red table\tThe red table,SYNTAX,NP\n1:17-23\ta city\ta city,SYNTAX,NP\n2:0-5\tA man\tA man,SYNTAX,NP\n2:13-23\tthe tables\tthe tables,SYNTAX,NP\n",
				Run.Program("annotate", "en", Run.Resources + "/en/np.syn", "-text", Run.Resources + "/en/text.txt"));
		}

		[Fact]
		public void LevelOneGrammarReadsTheLevelZeroAnnotations()
		{
			// The NP lines come before the S lines, and "The can is" matches with can read as the
			// noun phrase's noun.
			Assert.Equal("1:0-7\tThe man\tThe man,SYNTAX,NP\n1:13-20\tThe can\tThe can,SYNTAX,NP\n1:0-11\tThe man can\tThe man can,SYNTAX,S\n1:13-23\tThe can is\tThe can is,SYNTAX,S\n",
				Run.Program("annotate", "en", Grammar(Sentence) + ":1", Grammar(Np), "-text", Run.File("t.txt", "The man can. The can is red.")));
		}

		[Fact]
		public void InfoIsALexemeASyntaxAnnotationOrInvalid()
		{
			// Three branches: an output with a lemma and a category gives a lexeme's info, a bare
			// "A" gives SYNTAX,A, and "+X" with no category gives INVALIDLEXEME in the expected
			// lines.
			string grammar = "GRAPH Main\n0 : 2 4 6\n2 <E>/<table,N+Hum : 3\n3 <DET>/> : 1\n4 red/<A : 5\n5 <E>/> : 1\n6 <E>/<+X : 7\n7 is/> : 1";
			Assert.Equal("1:0-3\tThe\tThe,table,N+Hum\n1:8-10\tis\tis,INVALIDLEXEME\n1:11-14\tred\tred,SYNTAX,A\n",
				Run.Program("annotate", "en", Grammar(grammar), "-text", Run.File("t.txt", "The can is red.")));
		}

		// the zero-width <N> removes can's verb analysis; the text is long enough for a
		// space to stand at the buffer's offset that equals the position in hundredths
		[Fact]
		public void ZeroWidthSymbolRemovesTheOtherAnalyses()
		{
			// Joining 100 empty strings gives 99 spaces, and each becomes "ab ", so 297 characters
			// follow the first line.
			string text = "The can is red.\n" + string.Join(" ", new string[100]).Replace(" ", "ab ");
			string zero = "GRAPH Main\n0 : 2\n2 the : 3\n3 <E>/<N> : 4\n4 <N> : 1";
			// With the zero-width grammar at level 0, the level-1 VP finds only "is", while the
			// next run without it also finds "can".
			Assert.Equal("1:8-10\tis\tis,SYNTAX,VP\n", Run.Program("annotate", "en", Grammar(zero), Grammar(Vp) + ":1", "-text", Run.File("t.txt", text)));
			Assert.Equal("1:4-7\tcan\tcan,SYNTAX,VP\n1:8-10\tis\tis,SYNTAX,VP\n", Run.Program("annotate", "en", Grammar(Vp), "-text", Run.File("t.txt", text)));
			// another solution that ends where <N> stands keeps them, in any unit
			string shared = "GRAPH Main\n0 : 2 5\n2 the : 3\n3 <E>/<N> : 4\n4 <N> : 1\n5 <E>/<X : 6\n6 the/> : 1";
			Assert.Equal("2:0-3\tThe\tThe,SYNTAX,X\n2:4-7\tcan\tcan,SYNTAX,VP\n2:8-10\tis\tis,SYNTAX,VP\n",
				Run.Program("annotate", "en", Grammar(shared) + ":0:A", Grammar(Vp) + ":1", "-text", Run.File("t.txt", "A man.\nThe can is red.")));
		}

		// the tag is the annotation count then the number of pieces: a corpus counts the
		// annotations of the texts before
		[Fact]
		public void XrefPiecesAreLinkedAndACorpusSharesItsAnnotations()
		{
			// The two pieces "paints" and "red" each open a V+XREF output, with "the tables" read
			// between them.
			string xref = Grammar("GRAPH Main\n0 : 2\n2 <E>/<V+XREF : 3\n3 paints/> : 4\n4 the tables : 5\n5 <E>/<V+XREF : 6\n6 red/> : 1");
			string first = Run.File("a.txt", "The man can. The can is red."), second = Run.File("b.txt", "A man paints the tables red.");
			Assert.Equal("1:6-12\tpaints\tpaints,SYNTAX,V+XREF=8.2\n1:24-27\tred\tred,SYNTAX,V+XREF=8.2\n", Run.Program("annotate", "en", xref, "-text", second));
			// EndsWith is used because the output for a.txt and b.txt's file name come first, and
			// b.txt's tag now starts at 12 rather than 8.
			Assert.EndsWith("b.txt\n1:6-12\tpaints\tpaints,SYNTAX,V+XREF=12.2\n1:24-27\tred\tred,SYNTAX,V+XREF=12.2\n", Run.Program("annotate", "en", xref, "-text", first, second));
		}

		[Fact]
		public void XmlTextIsAnnotatedInsideItsElementsOnly()
		{
			string text = Run.File("t.xml", "<doc><t>The man can</t>\n<s>The <N>can</N> is red.</s></doc>");
			// With "-xml s" only the <s> element is read, and offsets count its markup: "<N>"
			// takes 4-7, so "The can" ends at 10 and "is" spans 15-17.
			Assert.Equal("1:0-10\tThe can\tThe can,SYNTAX,NP\n1:15-17\tis\tis,SYNTAX,VP\n", Run.Program("annotate", "en", Grammar(Np), Grammar(Vp) + ":1", "-text", text, "-xml", "s"));
		}
	}
}
