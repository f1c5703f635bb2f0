namespace Allaria
{
	/// <summary>
	/// A transition's destination state and label index, as stored in State.hWordForms.
	/// </summary>
	internal class dstlbl
	{
		internal int dst;
		internal int lbl;

		internal dstlbl(int dst, int lbl)
		{
			this.dst = dst;
			this.lbl = lbl;
		}
	}
}
