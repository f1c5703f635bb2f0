/*
 * Tests of grammar variables, captured with $( ... $) and used in outputs, constraints and labels.
 * Both Locate helpers run locate in mode A and require exit code 0. The three-argument one also
 * asserts that nothing is written to standard error, while the other returns it for checking.
 */
using Xunit;

namespace Allaria.Tests
{
	public class VariableTests
	{
		/// <summary>
		/// The language and resources folder can be changed to use the dictionaries under
		/// tests/data.
		/// </summary>
		static string Locate(string grammar, string text, out string err, string lan = "en", string resources = null)
		{
			int rc;
			string res = Run.Program(out err, out rc, "locate", lan, Run.File("g.syn", grammar), Run.File("t.txt", text), "-mode", "A", "-res", resources ?? Run.Resources);
			Assert.Equal(0, rc);
			return res;
		}

		static string Locate(string grammar, string text)
		{
			string err;
			string res = Locate(grammar, text, out err);
			Assert.Equal("", err);
			return res;
		}

		[Theory]
		[InlineData("$N", "men")]
		[InlineData("$N_:$N_p:$N_s", "man:men:man")]
		[InlineData("$N$CAT:$N$ENT", "N:men")]
		[InlineData("$N$ALL:$N$ALLS:$N$ALLF", "+p+FLX=MAN+Hum+FR=homme:+FLX=MAN+Hum+FR=homme:+p")]
		[InlineData("$N$FR", "homme")]
		[InlineData("$N$FR_p:$N$FR$EN", "hommes:man")]
		public void OutputVariablesGiveTheCapturedValues(string output, string expected)
		{
			Assert.Equal("1:4\tmen\t" + expected + "\n", Locate("Main = $(N <N> $)/" + output + " ;", "The men."));
		}

		[Theory]
		[InlineData("<$N=:N+Hum>", "1:4\tman\tX\n1:22\tpainter\tX\n")]
		// painter is also paint's derived noun, which has no Hum
		[InlineData("<$N!=:N+Hum>", "1:13\ttable\tX\n1:22\tpainter\tX\n")]
		[InlineData("<$N=table>", "1:13\ttable\tX\n")]
		[InlineData("<$N!=table>", "1:4\tman\tX\n1:22\tpainter\tX\n")]
		public void ConstraintsKeepOrDropTheMatches(string constraint, string expected)
		{
			Assert.Equal(expected, Locate("Main = $(N <N> $)/" + constraint + "X ;", "The man, the table, a painter."));
		}

		[Fact]
		public void HumanConstraintGivesTheLexemesLemma()
		{
			Assert.Equal("1:4\tmen\tman\n", Locate("Main = $(N <N> $)/<$N=:N+Hum>$1L ;", "The men, the table."));
		}

		[Fact]
		public void VariableInALabelMatchesARepetition()
		{
			// $W must read the same word that was captured, so "red and blue" is not matched.
			Assert.Equal("1:0\tred and red\t\n", Locate("Main = $(W <A> $) and $W ;", "red and red, red and blue."));
		}

		[Fact]
		public void OperatorThatCannotBeComputedDropsTheMatchAndSaysWhy()
		{
			string err;
			// $A_p cannot be computed for "red", so that match is dropped and explained on
			// standard error. The noun match is kept and the exit code stays 0.
			Assert.Equal("1:4\tman\thommes\n", Locate("Main = $(N <N> $)/$N$FR_p | $(A <A> $)/$A_p ;", "The man is red.", out err));
			Assert.Equal("Cannot compute $A_p for 'red'\n", err.Replace("\r", ""));
		}

		[Fact]
		public void ValueMissingFromTheTargetDictionaryDropsTheMatch()
		{
			string err;
			// With tests/data as the resources folder, "cat" translates to "chat", which the
			// French dictionary lacks, so no match is printed.
			Assert.Equal("", Locate("Main = $(N <N> $)/$N$FR_p ;", "The cat.", out err, "xx", Run.Data("")));
			Assert.StartsWith("Cannot find chat in target language fr\n", err.Replace("\r", ""));
		}
	}
}
