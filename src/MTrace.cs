using System.Collections;

namespace Allaria
{
	/// <summary>
	/// A path being explored by the morphological matchers.
	/// </summary>
	internal class MTrace
	{
		internal int Statenb;
		internal int Pos;
		internal ArrayList Inputs = new ArrayList();
		internal ArrayList Outputs = new ArrayList();
		internal ArrayList Nodes = new ArrayList();

		internal MTrace()
		{
		}

		internal MTrace(int statenb, string graphname)
		{
			Statenb = statenb;
			if (graphname != null)
				Nodes.Add(graphname);
		}
	}
}
