using System.Collections;

namespace Allaria
{
	/// <summary>
	/// A path being explored by the syntactic matchers; Pos is in hundredths of a character.
	/// </summary>
	internal class STrace
	{
		internal int Statenb;
		internal int Pos;
		internal ArrayList Inputs = new ArrayList();
		internal ArrayList Outputs = new ArrayList();
		internal ArrayList Variables = new ArrayList();
		internal ArrayList Nodes = new ArrayList();

		internal STrace()
		{
		}

		internal STrace(int pos)
		{
			Pos = pos;
		}

		internal STrace(int pos, string graphname) : this(pos)
		{
			if (graphname != null)
				Nodes.Add(graphname);
		}
	}
}
