using System.Collections;
using System.Text.RegularExpressions;

namespace Allaria
{
	/// <summary>
	/// A text: its buffer, cut into text units (one per non-empty line, or the contents of
	/// each &lt;TAG&gt; element of an XML text), and its annotations.
	/// </summary>
	internal class Ntext
	{
		internal string buffer;
		internal Mft mft;
		internal ArrayList annotations = new ArrayList();
		// annotation string -> index in annotations
		internal Hashtable hPhrases = new Hashtable();
		// the tag names of the text units' elements; null unless XML
		internal ArrayList XmlNodes;

		internal Ntext(string buffer, string xmltag)
		{
			this.buffer = buffer;
			ArrayList addresses = new ArrayList(), lengths = new ArrayList();
			if (xmltag == null)
			{
				foreach (Match m in Regex.Matches(buffer, "[^\r\n]+"))
				{
					if (m.Value.Trim() == "")
						continue;
					addresses.Add(m.Index);
					lengths.Add(m.Length);
				}
			}
			else
			{
				XmlNodes = new ArrayList();
				XmlNodes.Add(xmltag);
				foreach (Match m in Regex.Matches(buffer, "<" + Regex.Escape(xmltag) + @"(\s[^>]*)?>(.*?)</" + Regex.Escape(xmltag) + ">", RegexOptions.Singleline))
				{
					addresses.Add(m.Groups[2].Index);
					lengths.Add(m.Groups[2].Length);
				}
			}
			mft = new Mft(addresses, lengths);
		}
	}
}
