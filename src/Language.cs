using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Allaria
{
	/// <summary>
	/// What the engine knows of one language: its ISO name, how it is written, how letters
	/// compare and how labels are split into tokens.
	/// </summary>
	public class Language
	{
		internal string IsoName;
		// every letter is a token of its own
		internal bool AsianTokenizer;
		internal bool RightToLeft;

		public Language(string iso)
		{
			IsoName = iso;
			AsianTokenizer = iso == "zh" || iso == "ja";
			RightToLeft = iso == "ar" || iso == "he" || iso == "fa";
		}

		internal static bool IsLetter(char c)
		{
			return char.IsLetter(c);
		}

		// a letter carrying a diacritic: é decomposes into e and a combining accent
		internal static bool IsAccented(char c)
		{
			return c.ToString().Normalize(NormalizationForm.FormD).Length > 1;
		}

		internal static bool IsVowel(char c)
		{
			char b = char.ToLower(c.ToString().Normalize(NormalizationForm.FormD)[0]);
			return "aeiouy".IndexOf(b) != -1;
		}

		internal static StringBuilder ToUpperSB(StringBuilder sb)
		{
			return new StringBuilder(sb.ToString().ToUpper());
		}

		internal static StringBuilder ToLowerSB(StringBuilder sb)
		{
			return new StringBuilder(sb.ToString().ToLower());
		}

		// a lower-case letter in a label matches both cases in the text; any other
		// character only matches itself
		internal bool DoLettersMatch(char text, char label)
		{
			return text == label || (char.IsLower(label) && char.ToLower(text) == label);
		}

		internal bool DoLettersMatch(string text, string label)
		{
			if (text.Length != label.Length)
				return false;
			for (int i = 0; i < text.Length; i++)
			{
				if (!DoLettersMatch(text[i], label[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Splits a box alternative into tokens: symbols &lt;...&gt;, quoted strings, lexical
		/// units {...}, sub-graph calls :Name, variable markers $(NAME and $), variables $NAME,
		/// runs of letters and single other characters. Spaces separate tokens. Null on an
		/// unclosed bracket or quote.
		/// </summary>
		internal string[] ParseSequenceOfTokensAndMetaNodes(string s)
		{
			return Tokenize(s, true);
		}

		/// <summary>
		/// The same split for an output: no sub-graph calls, and spaces are kept as tokens so
		/// that the tokens joined give the text back.
		/// </summary>
		internal string[] ParseSequenceOfTokens(string s)
		{
			return Tokenize(s, false);
		}

		private string[] Tokenize(string s, bool metanodes)
		{
			ArrayList tokens = new ArrayList();
			int i = 0;
			while (i < s.Length)
			{
				char c = s[i];
				int j = i + 1;
				if (char.IsWhiteSpace(c))
				{
					if (!metanodes)
						tokens.Add(c.ToString());
					i++;
					continue;
				}
				if (c == '\\')
				{
					if (i + 1 >= s.Length)
						return null;
					tokens.Add(s[i + 1].ToString());
					i += 2;
					continue;
				}
				if (c == '<' || c == '{' || c == '"')
				{
					char close = c == '<' ? '>' : c == '{' ? '}' : '"';
					bool inquotes = false;
					while (j < s.Length && (s[j] != close || inquotes))
					{
						if (s[j] == '\\')
							j++;
						else if (s[j] == '"' && c != '"')
							inquotes = !inquotes;
						j++;
					}
					if (j >= s.Length)
						return null;
					j++;
				}
				else if (c == '$' && j < s.Length && (s[j] == '(' || s[j] == ')'))
				{
					j++;
					if (s[j - 1] == '(')
						while (j < s.Length && IsNameChar(s[j])) j++;
				}
				else if ((c == '$' || (c == ':' && metanodes)) && j < s.Length && IsNameChar(s[j]))
				{
					while (j < s.Length && (IsNameChar(s[j]) || (c == '$' && s[j] == '$'))) j++;
				}
				else if (IsLetter(c) && !AsianTokenizer)
				{
					while (j < s.Length && IsLetter(s[j])) j++;
				}
				tokens.Add(s.Substring(i, j - i));
				i = j;
			}
			return (string[])tokens.ToArray(typeof(string));
		}

		private static bool IsNameChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_';
		}

		// an entry that the tokenizer would split: it holds anything but letters
		internal bool IsACompound(string s)
		{
			if (AsianTokenizer)
				return s.Length > 1;
			foreach (char c in s)
			{
				if (!IsLetter(c))
					return true;
			}
			return false;
		}
	}
}
