using System.Collections;

namespace Allaria
{
	/// <summary>
	/// Several texts analysed together: they share one annotation list and its index.
	/// </summary>
	internal class Corpus
	{
		internal ArrayList annotations = new ArrayList();
		// annotation string -> index in annotations
		internal Hashtable hPhrases = new Hashtable();
		internal ArrayList XmlNodes;
	}
}
