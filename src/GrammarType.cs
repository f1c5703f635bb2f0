namespace Allaria
{
	/// <summary>
	/// The kind of a grammar, given by its file's extension: .flx, .mor or .syn.
	/// </summary>
	public enum GrammarType { Inflection, Morphology, Syntax }
}
