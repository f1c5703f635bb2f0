using System.Collections;

namespace Allaria
{
	/// <summary>
	/// One state of a Gram: its transitions are the parallel lists Dests and IdLabels.
	/// </summary>
	internal class State
	{
		internal ArrayList Dests = new ArrayList();
		internal ArrayList IdLabels = new ArrayList();
		// word form -> dstlbl, filled for syntactic states that read only distinct word forms
		internal Hashtable hWordForms = new Hashtable();
		internal bool OnlyWordForms;
		internal int GraphNodeNumber;

		internal State(int graphnodenumber)
		{
			GraphNodeNumber = graphnodenumber;
		}

		internal void AddTransition(int dst, int label)
		{
			Dests.Add(dst);
			IdLabels.Add(label);
		}
	}
}
