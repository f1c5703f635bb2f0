/*
 * Tests of the debug command, which prints one line per input. Each line starts with "match:" or
 * "failure:" and gives the states visited in Main and in each sub-graph, a tab, and the text read
 * so far. On a match, the lexeme produced comes first.
 */
using Xunit;

namespace Allaria.Tests
{
	public class DebugTests
	{
		static string Debug(string grammar, string input)
		{
			return Run.Program("debug", "en", Run.Resources + "/en/" + grammar, input);
		}

		// re.mor reads a prefix through the sub-graph PFX, then a verb
		[Fact]
		public void MorphologicalGrammarTraceShowsTheSubGraphsNodes()
		{
			Assert.Equal("repaints,<LU=paints,paint,V+PR+3+s+FLX=V1+DRV=ER:N1>re$1L,V$1F+PFX=re\nmatch: Main 0 2 3 PFX 0 2 1 4 5 6 6 6 6 6 6 7 8 1\trepaints\n",
				Debug("re.mor", "repaints"));
			// Nothing past "re" can be read, so the trace stops at PFX's state 0 with empty text.
			Assert.Equal("failure: Main 0 2 3 PFX 0\t\n", Debug("re.mor", "xpaints"));
			Assert.Equal("failure: Main 0 2 3 PFX 0 2 1 4 5\tre\n", Debug("re.mor", "re"));
		}

		[Fact]
		public void SyntacticGrammarTraceShowsHowFarEachPathGot()
		{
			Assert.Equal("match: Main 0 2 3 DET 0 2 1 4 5 6 1\tthe red table\n", Debug("np.syn", "the red table"));
			// The determiner sub-graph is left, but "is" cannot follow it.
			Assert.Equal("failure: Main 0 2 3 DET 0 2 1\tthe\n", Debug("np.syn", "the is"));
			Assert.Equal("failure: Main 0 2 3 DET 0\t\n", Debug("np.syn", "is"));
		}
	}
}
