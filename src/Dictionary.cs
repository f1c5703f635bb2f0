using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace Allaria
{
	/// <summary>
	/// Parsers of lexeme lines (entry,lemma,CAT+feat+feat), symbols and lexical constraints,
	/// and helpers on their features.
	/// </summary>
	internal static class Dictionary
	{
		/// <summary>
		/// Removes tags (in XML mode), folds white space and escapes commas, so that the text
		/// can stand as the entry of a lexeme line.
		/// </summary>
		internal static string CleanupText(string text, bool isXml)
		{
			if (isXml)
				text = Regex.Replace(text, "<[^>]*>", "");
			text = Regex.Replace(text, @"\s+", " ").Trim();
			return text.Replace(",", "\\,");
		}

		// splits at the separators that no backslash escapes; the pieces keep their escapes
		private static ArrayList SplitUnescaped(string s, char sep)
		{
			ArrayList parts = new ArrayList();
			int start = 0;
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\')
					i++;
				else if (s[i] == sep)
				{
					parts.Add(s.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(s.Substring(start));
			return parts;
		}

		private static string Unescape(string s)
		{
			return Regex.Replace(s, @"\\(.)", "$1");
		}

		private static string Escape(string s)
		{
			return s.Replace(",", "\\,");
		}

		internal static bool ParseDELAF(string line, out string entry, out string lemma, out string category)
		{
			string[] feats;
			return ParseDELAF(line, out entry, out lemma, out category, out feats);
		}

		/// <summary>
		/// Parses entry,lemma,CAT+f+f or entry,CAT+f (lemma = entry). Features come without
		/// their '+', null when there is none.
		/// </summary>
		internal static bool ParseDELAF(string line, out string entry, out string lemma, out string category, out string[] feats)
		{
			entry = lemma = category = null;
			feats = null;
			if (line == null)
				return false;
			ArrayList fields = SplitUnescaped(line, ',');
			if (fields.Count < 2 || fields.Count > 3)
				return false;
			entry = Unescape((string)fields[0]);
			lemma = fields.Count == 3 ? Unescape((string)fields[1]) : entry;
			if (lemma == "")
				lemma = entry;
			ArrayList catfeats = SplitUnescaped((string)fields[fields.Count - 1], '+');
			category = (string)catfeats[0];
			if (category == "" || (entry == "" && fields.Count == 2))
				return false;
			if (catfeats.Count > 1)
			{
				catfeats.RemoveAt(0);
				feats = (string[])catfeats.ToArray(typeof(string));
			}
			return true;
		}

		// the features as one string "+a+b", "" when there is none
		internal static bool ParseDELAF(string line, out string entry, out string lemma, out string category, out string feats)
		{
			string[] afeats;
			bool ok = ParseDELAF(line, out entry, out lemma, out category, out afeats);
			feats = afeats == null ? "" : "+" + String.Join("+", afeats);
			return ok;
		}

		/// <summary>
		/// Rebuilds the line as entry,lemma,CAT+feats without repeated features and adds it to
		/// results unless it is there already or does not parse.
		/// </summary>
		internal static void NormalizeLexicalEntry(string line, Engine engine, ref ArrayList results)
		{
			string entry, lemma, category;
			string[] feats;
			if (!ParseDELAF(line, out entry, out lemma, out category, out feats))
				return;
			StringBuilder sb = new StringBuilder(Escape(entry) + "," + Escape(lemma) + "," + category);
			ArrayList seen = new ArrayList();
			if (feats != null)
			{
				foreach (string f in feats)
				{
					if (f == "" || seen.Contains(f))
						continue;
					seen.Add(f);
					sb.Append("+" + f);
				}
			}
			if (results == null)
				results = new ArrayList();
			if (!results.Contains(sb.ToString()))
				results.Add(sb.ToString());
		}

		// drops the features whose value is an inflectional property's value
		internal static string[] GetRidOfInflectionalFeatures(string[] feats, Hashtable prop_inf)
		{
			if (feats == null)
				return new string[0];
			ArrayList res = new ArrayList();
			foreach (string f in feats)
			{
				if (!prop_inf.ContainsKey(GetPropertyValue(f)))
					res.Add(f);
			}
			return (string[])res.ToArray(typeof(string));
		}

		private static string[] SplitFeatures(string feats)
		{
			if (feats == null)
				return null;
			return feats.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
		}

		// the whole NAME=... feature, or null
		internal static string LookFor(string name, string[] feats)
		{
			string[] all = LookForAll(name, feats);
			return all == null ? null : all[0];
		}

		internal static string LookFor(string name, string feats)
		{
			return LookFor(name, SplitFeatures(feats));
		}

		// every NAME=... feature, or null
		internal static string[] LookForAll(string name, string[] feats)
		{
			if (feats == null)
				return null;
			ArrayList res = new ArrayList();
			foreach (string f in feats)
			{
				if (f.StartsWith(name + "="))
					res.Add(f);
			}
			return res.Count == 0 ? null : (string[])res.ToArray(typeof(string));
		}

		internal static string[] LookForAll(string name, string feats)
		{
			return LookForAll(name, SplitFeatures(feats));
		}

		/// <summary>
		/// A lexeme written as a line, possibly inside &lt;...&gt; or {...} and after LU=.
		/// </summary>
		internal static bool ParseLexemeSymbol(string lex, out string entry, out string lemma, out string category, out string[] feats)
		{
			string s = lex.Trim();
			if (s.Length > 1 && ((s[0] == '<' && s[s.Length - 1] == '>') || (s[0] == '{' && s[s.Length - 1] == '}')))
				s = s.Substring(1, s.Length - 2);
			if (s.StartsWith("LU="))
				s = s.Substring(3);
			return ParseDELAF(s, out entry, out lemma, out category, out feats);
		}

		internal static string GetPropertyValue(string feature)
		{
			string name, value;
			GetPropertyNameValue(feature, out name, out value);
			return value;
		}

		// "Nb=s" gives Nb and s; a feature without '=' is both its name and its value
		internal static void GetPropertyNameValue(string feature, out string name, out string value)
		{
			int i = feature.IndexOf('=');
			if (i == -1)
			{
				name = value = feature;
				return;
			}
			name = feature.Substring(0, i);
			value = feature.Substring(i + 1);
		}

		/// <summary>
		/// Parses &lt;N&gt;, &lt;table&gt;, &lt;table,N&gt;, &lt;tables,table,N&gt;, each with
		/// features such as +f, -f, +name=value or +MP="regex" after the category, and a
		/// leading ! for negation. The closing '&gt;' may be missing. Features keep their sign.
		/// </summary>
		internal static bool ParseSymbol(string symbol, out string entry, out string lemma, out string category, out string[] feats, out bool negation)
		{
			entry = lemma = category = null;
			feats = null;
			negation = false;
			if (symbol == null || symbol.Length < 2 || symbol[0] != '<' || IsALexicalConstraint(symbol))
				return false;
			string s = symbol.Substring(1);
			if (s.EndsWith(">"))
				s = s.Substring(0, s.Length - 1);
			if (s.StartsWith("!"))
			{
				negation = true;
				s = s.Substring(1);
			}
			ArrayList fields = SplitUnescaped(s, ',');
			if (fields.Count > 3)
				return false;
			string last = (string)fields[fields.Count - 1];
			// the head of the last field runs up to the first sign outside quotes
			ArrayList parts = new ArrayList();
			int start = 0;
			bool inquotes = false;
			for (int i = 0; i < last.Length; i++)
			{
				if (last[i] == '"')
					inquotes = !inquotes;
				else if (!inquotes && (last[i] == '+' || last[i] == '-') && i > 0)
				{
					parts.Add(last.Substring(start, i - start));
					start = i;
				}
			}
			parts.Add(last.Substring(start));
			string head = (string)parts[0];
			if (head == "")
				return false;
			if (parts.Count > 1)
			{
				parts.RemoveAt(0);
				feats = (string[])parts.ToArray(typeof(string));
			}
			if (fields.Count == 1)
			{
				if (IsCategory(head))
					category = head;
				else
					lemma = Unescape(head);
			}
			else
			{
				category = head;
				lemma = Unescape((string)fields[fields.Count - 2]);
				if (fields.Count == 3)
					entry = Unescape((string)fields[0]);
			}
			return true;
		}

		private static bool IsCategory(string s)
		{
			if (!char.IsUpper(s[0]))
				return false;
			foreach (char c in s)
			{
				if (!char.IsUpper(c) && !char.IsDigit(c))
					return false;
			}
			return true;
		}

		// the position of the constraint's '=' (after ARG or ARG!), or -1
		private static int ConstraintOperator(string s)
		{
			if (s == null || s.Length < 3 || s[0] != '<')
				return -1;
			int eq = s.IndexOf('=');
			if (eq <= 1)
				return -1;
			string arg = s.Substring(1, eq - 1);
			if (arg.IndexOf('+') != -1 || arg.IndexOf(',') != -1 || arg == "LU" || arg == "!")
				return -1;
			return eq;
		}

		/// <summary>
		/// &lt;ARG=:symbol body&gt;, &lt;ARG=VALUE&gt; and their negations with !=: and !=.
		/// </summary>
		internal static bool IsALexicalConstraint(string s)
		{
			return ConstraintOperator(s) != -1;
		}

		internal static bool ParseLexicalConstraint(string s, out string arg, out string lemma, out string category, out string[] feats, out string op, out bool negation)
		{
			arg = lemma = category = op = null;
			feats = null;
			negation = false;
			int eq = ConstraintOperator(s);
			if (eq == -1)
				return false;
			arg = s.Substring(1, eq - 1);
			if (arg.EndsWith("!"))
			{
				negation = true;
				arg = arg.Substring(0, arg.Length - 1);
			}
			string body = s.Substring(eq + 1);
			if (body.EndsWith(">"))
				body = body.Substring(0, body.Length - 1);
			if (body.StartsWith(":"))
			{
				op = "=:";
				string entry;
				bool neg;
				return ParseSymbol("<" + body.Substring(1) + ">", out entry, out lemma, out category, out feats, out neg);
			}
			op = "=";
			lemma = body;
			return body != "";
		}
	}
}
