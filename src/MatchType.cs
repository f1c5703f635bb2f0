namespace Allaria
{
	/// <summary>
	/// Which of the matches found at one position are kept.
	/// </summary>
	internal enum MatchType { ALL, SHORTEST, LONGEST }
}
