/*
 * Checks the lexical commands by running the program as a user would, through Run.Program.
 * Run.Program adds -res with the shipped resources unless a test passes its own folder, fails on
 * any standard error or non-zero exit code, and strips carriage returns, so the expected outputs
 * use bare \n. Tests on the made-up languages xx, yy and vi point -res at tests/data, and one also
 * builds an Engine directly to inspect its compiled morphological grammar.
 */
using Xunit;

namespace Allaria.Tests
{
	public class LexiconTests
	{
		[Fact]
		public void AnalyzePrintsDictionaryAndMorphologicalAnalyses()
		{
			// xyz gets no analysis, so it adds no line; only the two recognised words are printed.
			Assert.Equal("tables,table,N+p+FLX=N1+Conc+FR=table\nrepaints,repaint,V+PR+3+s+PFX=re\n",
				Run.Program("analyze", "en", "tables", "repaints", "xyz"));
		}

		[Fact]
		public void MorphologicalConstraintRejectsAWordOfAnotherCategory()
		{
			// re + table: table is no verb
			Assert.Equal("", Run.Program("analyze", "en", "retable"));
		}

		// xx.mor: Main calls STEM, and an <E> output that does not end the path
		[Fact]
		public void MorphologicalGrammarIsFlattenedAndItsOutputsPushed()
		{
			Assert.Equal("dogs,dog,N+p\n", Run.Program("analyze", "xx", "dogs", "dog", "-res", Run.Data("")));
			// Engine.ResourcesFolder is static and must be set before the Engine is built; the
			// assembly disables test parallelization, so no other test runs while it holds
			// tests/data.
			Engine.ResourcesFolder = Run.Data("");
			Grammar grammar = (Grammar)new Engine(new Language("xx")).morphoGrammars[0];
			// STEM is merged into Main: no :STEM call is left in Main's inputs, and the <E> output
			// moves onto a later label, so $S,N is an output but no <E>/$S,N label remains.
			Assert.Null(grammar.Grams["STEM"]);
			Gram main = (Gram)grammar.Grams["Main"];
			Assert.DoesNotContain(":STEM", main.VocabIn.ToArray());
			Assert.Contains("$S,N", main.VocabOut.ToArray());
			Assert.DoesNotContain("<E>/$S,N", main.Vocab.ToArray());
		}

		// yy.mor (textual) and yz.mor (graphical) call a graph that no rule defines
		[Fact]
		public void CallToAnUndefinedGraphMatchesNothing()
		{
			Assert.Equal("red,red,A\nblue,blue,A\n", Run.Program("analyze", "yy", "res", "red", "blue", "-res", Run.Data("")));
			Assert.Equal("failure: Main 0\t\n", Run.Program("debug", "yy", Run.Data("yy/yy.mor"), "res", "-res", Run.Data("")));
		}

		// vi.mor reads on past the word, into the rest of the line
		[Fact]
		public void MorphologyMatchesOnTheRestOfTheLineInVietnamese()
		{
			Assert.Equal("1:0\txin chao\t{xin chao,xin chao,INTJ}\n", Run.Program("locate", "vi", Run.File("g.syn", "Main = <INTJ> ;"), Run.File("t.txt", "xin chao ban."), "-lexemes", "-res", Run.Data("")));
		}

		[Fact]
		public void NonWordIsOnlyABase()
		{
			Assert.Equal("durable,dur,A\n", Run.Program("analyze", "en", "dur", "durable"));
		}

		// stop: <D>, man: <L><B>e<R>, go: :PL after e, rot: <L><L>a<R><R>;
		// kind: derivation alone, dark: derivation then paradigm PL
		[Fact]
		public void InflectWithoutWordsGivesEveryFormOfEveryEntry()
		{
			string forms = Run.Program("inflect", "xx", "-res", Run.Data(""));
			// The output is split on \n, so the final empty string stands for the trailing
			// newline.
			Assert.Equal(new string[] {
				"stop,stop,V+FLX=STOP", "stopped,stop,V+PT+FLX=STOP", "stop,stop,V+INF+FLX=STOP",
				"man,man,N+FLX=MAN", "men,man,N+p+FLX=MAN", "man,man,N+s+FLX=MAN",
				"go,go,V+FLX=GO", "goe,go,V+s+FLX=GO", "goes,go,V+p+FLX=GO",
				"kind,kind,A+DRV=NESS", "kindness,kind,N",
				"dark,dark,A+FLX=STOP+DRV=NESS:PL", "darkked,dark,A+PT+FLX=STOP+DRV=NESS:PL", "dark,dark,A+INF+FLX=STOP+DRV=NESS:PL",
				"darknesss,dark,N+FLX=STOP+DRV=NESS:PL+p", "darkness,dark,N+FLX=STOP+DRV=NESS:PL+s",
				"rot,rot,V+FLX=ROT", "raot,rot,V+X+FLX=ROT",
				"cat,cat,N+FLX=PL+Anim+FR=chat", "cats,cat,N+p+FLX=PL+Anim+FR=chat", "cat,cat,N+s+FLX=PL+Anim+FR=chat", "" }, forms.Split('\n'));
		}

		[Fact]
		public void InflectAWordGivesItsLemmasForms()
		{
			Assert.Equal("men\tp\nman\ts\n", Run.Program("inflect", "en", "men"));
		}

		[Fact]
		public void ParadigmsNameOnlyThoseThatGiveExactlyTheForms()
		{
			// Only the exact set of forms names a paradigm: a missing form (tables) or an extra
			// one (tabled) gives an empty answer.
			Assert.Equal("+FLX=N1\n", Run.Program("paradigms", "en", "table", "table", "tables"));
			Assert.Equal("", Run.Program("paradigms", "en", "table", "table"));
			Assert.Equal("", Run.Program("paradigms", "en", "table", "table", "tables", "tabled"));
		}
	}
}
