/*
 * Matches a word form against the grammar stored under "Main" and turns each match into
 * comma-separated solution strings, resolving lexical constraints in outputs through dictionary
 * lookups. ProcessConstraints turns an output into one list of alternatives per token, Defactorize
 * expands those lists into every combination, and MatchWord builds one solution per combination.
 * The filters test dictionary lines, parsed with Dictionary.ParseDELAF, against lemma, category
 * and +/- features, including regex features written as MP=, which perlmatch caches in a static
 * table. MatchWord and DebugMatchWord set the engine field before any lookup.
 * engine.recursiveMorphology guards against recursive lookups, and hlemmas caches lemma
 * expansions.
 */
namespace Allaria {
    using System;
    using System.Collections;
    using System.Text;
    using System.Text.RegularExpressions;

    public partial class Grammar {
        /// <summary>
        /// Returns null when there is no Main grammar or no match. Otherwise it returns a list of
        /// solution strings, where an int length comes just before any solution whose match is
        /// longer than text. Callers must therefore check the type of each item. When
        /// morethanoneword is false, complex outputs that hold more than one word are dropped.
        /// </summary>
        internal ArrayList MatchWord(string text, Engine eng, bool morethanoneword, string currentline, int cpos, int recursivedepth) {
            // The engine is kept on the instance because ProcessConstraints, expandlemmas and
            // FilterLexemes read it later during this same call.
            engine = eng;
            if (epsilon != "<E>") {
                SetConstants();
            }
            // Only the grammar registered as "Main" is used as the entry point; without it nothing
            // can match.
            Gram maingram = (Gram)Grams["Main"];
            if (maingram == null) {
                return null;
            }
            ArrayList matchlengths, matchoutputs, matchvariables;
            int nbmatches;
            // For these four language codes the match runs on currentline from cpos onward instead
            // of on text, so a match can be longer than text; that length is then emitted
            // explicitly below.
            if (engine.Lan.IsoName == "ar" || engine.Lan.IsoName == "he" || engine.Lan.IsoName == "fa" || engine.Lan.IsoName == "vi") {
                string restofline = currentline.Substring(cpos);
                nbmatches = MorphoMatch(restofline, maingram, true, out matchlengths, out matchoutputs, out matchvariables, recursivedepth);
            } else {
                nbmatches = MorphoMatch(text, maingram, true, out matchlengths, out matchoutputs, out matchvariables, recursivedepth);
            }
            if (nbmatches == 0) {
                return null;
            }
            // The three out lists are parallel: matchlengths[i], matchoutputs[i] and
            // matchvariables[i] all describe the i-th match.
            ArrayList res = new ArrayList();
            for (int i = 0; i < nbmatches; i++) {
                int len = (int)matchlengths[i];
                ArrayList input = (ArrayList)matchoutputs[i];
                ArrayList variables = (ArrayList)matchvariables[i];
                // The output is built after variable values are substituted, while inp is computed
                // from the raw matched input list.
                StringBuilder output = ProcessVariablesInOutputs(input, variables);
                StringBuilder inp = ComputeInput(input);
                string sol;
                // A complex output contains an unescaped '<' or '{', so it must be resolved into
                // concrete entries before it can become a solution.
                if (IsComplex(output)) {
                    if (morethanoneword || !HasMoreThanOneWord(output)) {
                        string errmsg;
                        // The error message is ignored here: a null or empty constraint list
                        // simply yields no solution for this match.
                        ArrayList constraint = ProcessConstraints(output.ToString(), out errmsg);
                        if (constraint != null && constraint.Count != 0) {
                            // Each combination picks one alternative per token and becomes its own
                            // solution; for example, tokens with 2 and 3 alternatives give 6
                            // solutions.
                            ArrayList defact = Defactorize(constraint);
                            for (int j = 0; j < defact.Count; j++) {
                                ArrayList factorization = (ArrayList)defact[j];
                                // Variables are processed against text before the constraints are
                                // stripped and the input is recomputed from what remains.
                                engine.ProcessELCSFVariables(factorization, text);
                                StringBuilder factinp = ComputeInput(engine.GetRidOfConstraints(factorization));
                                sol = text + ',' + factinp.ToString();
                                // The length is added before its solution string, so a reader of
                                // res pairs the two by position.
                                if (len > text.Length) {
                                    res.Add(len);
                                }
                                res.Add(sol);
                            }
                        }
                    }
                }
                else {
                    // Counts unescaped commas; a backslash skips the next character. For example,
                    // "N+p" and "a\,b" both give 0, while "cat,N" gives 1.
                    int commas = 0;
                    for (int j=0; j<output.Length; j++) {
                        if (output[j] == '\\') {
                            j++;
                            continue;
                        }
                        if (output[j] == ',') {
                            commas++;
                        }
                    }
                    // Without a comma the surface form and the input are put in front. For
                    // example, text "cats", len 4, inp "cat" and output "N+p" give "cats,cat,N+p".
                    // When the match is longer than text, the surface form is taken from
                    // currentline.
                    if (commas == 0) {
                        sol = (len > text.Length ? currentline.Substring(cpos, len) : text.Substring(0, len)) + ',' + inp.ToString() + ',' + output.ToString();
                    }
                    else {
                        // When the output already contains a comma, no surface form is put in
                        // front; the solution is the input followed by the output.
                        sol = inp.ToString() + ',' + output.ToString();
                    }
                    if (len > text.Length) {
                        res.Add(len);
                    }
                    res.Add(sol);
                }
            }
            return res;
        }

        /// <summary>
        /// Runs the same matching, but only on text and at depth 0. It adds no length markers and
        /// does not filter on word count. Complex combinations are turned into input directly,
        /// without ProcessELCSFVariables or GetRidOfConstraints.
        /// </summary>
        internal ArrayList DebugMatchWord(string text, Engine eng) {
            engine = eng;
            if (epsilon != "<E>") {
                SetConstants();
            }
            Gram maingram = (Gram)Grams["Main"];
            if (maingram == null) {
                return null;
            }
            ArrayList matchlengths, matchoutputs, matchvariables;
            int nbmatches = MorphoMatch(text, maingram, true, out matchlengths, out matchoutputs, out matchvariables, 0);
            if (nbmatches == 0) {
                return null;
            }
            ArrayList res = new ArrayList();
            for (int i = 0; i < nbmatches; i++) {
                int len = (int)matchlengths[i];
                ArrayList input = (ArrayList)matchoutputs[i];
                ArrayList variables = (ArrayList)matchvariables[i];
                StringBuilder output = ProcessVariablesInOutputs(input, variables);
                StringBuilder inp = ComputeInput(input);
                string sol;
                if (IsComplex(output)) {
                    string errmsg;
                    ArrayList constraint = ProcessConstraints(output.ToString(), out errmsg);
                    if (constraint != null && constraint.Count != 0) {
                        ArrayList defact = Defactorize(constraint);
                        for (int j = 0; j < defact.Count; j++) {
                            ArrayList factorization = (ArrayList)defact[j];
                            StringBuilder factinp = ComputeInput(factorization);
                            // Each combination gives the first len characters of text followed by
                            // the input computed from that combination.
                            sol = text.Substring(0, len) + ',' + factinp.ToString();
                            res.Add(sol);
                        }
                    }
                }
                else {
                    int commas = 0;
                    for (int j=0; j<output.Length; j++) {
                        if (output[j] == '\\') {
                            j++;
                            continue;
                        }
                        if (output[j] == ',') {
                            commas++;
                        }
                    }
                    if (commas == 0) {
                        sol = text.Substring(0, len) + ',' + inp.ToString() + ',' + output.ToString();
                    }
                    else {
                        sol = inp.ToString() + ',' + output.ToString();
                    }
                    res.Add(sol);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns true at the first unescaped '&lt;' or '{'. A character after a backslash is
        /// skipped, so "\&lt;N" gives false and "&lt;N&gt;" gives true.
        /// </summary>
        internal static bool IsComplex(StringBuilder output) {
            for (int j=0; j<output.Length; j++) {
                    if (output[j] == '\\') {
                        j++;
                        continue;
                    }
                    if (output[j] == '<' || output[j] == '{') {
                        return true;
                    }
                }
                return false;
        }

        /// <summary>
        /// Counts each unescaped '{' as one word, and each '&lt;' that opens a symbol ParseSymbol
        /// accepts as one word. Returns true from two upward; for example, "{a}{b}" counts 2.
        /// </summary>
        internal static bool HasMoreThanOneWord(StringBuilder output) {
            int count = 0;
            for (int j=0; j<output.Length; j++) {
                if (output[j] == '\\') {
                    j++;
                    continue;
                }
                if (output[j] == '{') {
                    count++;
                    continue;
                }
                if (output[j] == '<') {
                    int k;
                    // k runs from the '<' to the next '>' or to the end, so the substring passed
                    // to ParseSymbol starts at '<' and stops before '>'.
                    for (k = 0; j + k < output.Length && output[j + k] != '>'; k++) {}
                    string entry, lemma, cat;
                    string[] patterns;
                    bool negation;
                    if (Dictionary.ParseSymbol(output.ToString().Substring(j, k), out entry, out lemma, out cat, out patterns, out negation)) {
                        count++;
                        // After j jumps to the '>', the loop increment moves past it. A '<' that
                        // fails to parse counts nothing, and scanning resumes at the next
                        // character.
                        j = j + k;
                        continue;
                    }
                }
            }
            return (count > 1);
        }

        /// <summary>
        /// A pattern quoted at both ends has its quotes stripped, and an unquoted pattern is used
        /// as is. A pattern quoted at only one end returns false without any regex. The match is
        /// unanchored: "ing" matches "singer" unless the pattern has anchors.
        /// </summary>
        static bool perlmatch(string wordform, string pattern) {
            string p;
            if (pattern[0] == '\"' && pattern[pattern.Length - 1] == '\"') {
                p = pattern.Substring(1, pattern.Length - 2);
            }
            else if (pattern[0] != '\"' && pattern[pattern.Length - 1] != '\"') {
                p = pattern;
            }
            else {
                return false;
            }
            Regex reg;
            // The cache is static and created on first use. It is keyed by the unquoted pattern,
            // so the quoted and unquoted forms of a pattern share one compiled Regex.
            if (perlpatterns == null) {
                perlpatterns = new Hashtable();
                reg = new Regex(p);
                perlpatterns.Add(p, reg);
            }
            else if (perlpatterns.ContainsKey(p)) {
                reg = (Regex)perlpatterns[p];
            }
            else {
                reg = new Regex(p);
                perlpatterns.Add(p, reg);
            }
            // Any match anywhere in wordform is enough.
            return (reg.Matches(wordform).Count > 0);
        }

        /// <summary>
        /// Keeps, in order, the features longer than four characters that start with "+MP=" or
        /// "-MP="; a bare "+MP=" is not kept. Returns an empty array when none are found.
        /// </summary>
        static string[] ExtractPerlQueries(string[] features) {
            ArrayList res = new ArrayList();
            int j;
            for (j = 0; j < features.Length; j++) {
                if (features[j].Length > 4) {
                    string check = features[j].Substring(0, 4);
                    if (check == "+MP=" || check == "-MP=") {
                        if (res == null) {
                            res = new ArrayList();
                        }
                        res.Add(features[j]);
                    }
                }
            }
            if (res == null) {
                return null;
            }
            string[] resstr = new string[res.Count];
            res.CopyTo(resstr);
            return resstr;
        }

        static string[] RemovePerlQueries(string[] features) {
            ArrayList res = new ArrayList();
            int j;
            for (j = 0; j < features.Length; j++) {
                // The length test comes first, so features shorter than four characters are kept
                // without taking a four-character substring.
                if (features[j].Length < 4 || (features[j].Substring(0, 4) != "+MP=" && features[j].Substring(0, 4) != "-MP=")) {
                    if (res == null) {
                        res = new ArrayList();
                    }
                    res.Add(features[j]);
                }
            }
            if (res == null) {
                return null;
            }
            string[] resstr = new string[res.Count];
            res.CopyTo(resstr);
            return resstr;
        }

        /// <summary>
        /// Filters sols in place. Without negation it removes the dictionary lines that fail the
        /// constraint; with negation it removes those that satisfy it. A null category or "ALU"
        /// accepts any category, and a null lemma accepts any lemma.
        /// </summary>
        internal static void FilterConstraint(ArrayList sols, string entry, string lemma, string category, string[] features, bool negation) {
            string sentry, bentry, ssyntcat;
            string[] sfeatures;
            int z = 0;
            // z advances only when a line is kept, because a removal shifts the next line into
            // position z.
            while (z < sols.Count) {
                Dictionary.ParseDELAF((string)sols[z], out sentry, out bentry, out ssyntcat, out sfeatures);
                if (!negation) {
                    if (category != null && category != "ALU" && category != ssyntcat) {
                        sols.RemoveRange(z, 1);
                        continue;
                    }
                    if (lemma != null && lemma != bentry) {
                        sols.RemoveRange(z, 1);
                        continue;
                    }
                    // A constraint without features keeps any line that passed the category and
                    // lemma tests.
                    if (features == null || features.Length == 0) {
                        z++;
                        continue;
                    }
                    bool prop = true;
                    int i;
                    for (i = 0; i < features.Length; i++) {
                        // "+MP=" tests the regex against the line's form sentry. Any other "+X"
                        // needs X to equal a feature of the line, or the value after '=' in one;
                        // for example, "+p" matches "p" or "Nb=p".
                        if (features[i][0] == '+') {
                            if (features[i].Length > 4 && features[i].Substring(0, 4) == "+MP=") {
                                prop = perlmatch(sentry, features[i].Substring(4));
                                if (!prop) {
                                    break;
                                }
                                continue;
                            }
                            prop = false;
                            // A line without features cannot satisfy a '+' feature, so it is
                            // rejected.
                            if (sfeatures == null) {
                                break;
                            }
                            int j;
                            for (j = 0; j < sfeatures.Length; j++) {
                                if (features[i].Substring(1) == sfeatures[j]) {
                                    prop = true;
                                    break;
                                }
                                int n = sfeatures[j].IndexOf('=');
                                if (n != -1 && features[i].Substring(1) == sfeatures[j].Substring(n + 1)) {
                                    prop = true;
                                    break;
                                }
                            }
                            if (!prop) {
                                break;
                            }
                            continue;
                        }
                        // Any feature that does not start with '+' is handled as a negative one.
                        // It fails when its name, without the first character, equals a feature of
                        // the line.
                        prop = true;
                        // For a line without features, this ends the feature loop with prop true.
                        // The line is kept without testing the remaining features.
                        if (sfeatures == null) {
                            break;
                        }
                        int k;
                        for (k = 0; k < sfeatures.Length; k++) {
                            if (features[i].Substring(1) == sfeatures[k]) {
                                prop = false;
                                break;
                            }
                            // Here "-MP=" is tested against the entry argument, not sentry. It is
                            // evaluated again for each feature of the line, and the last
                            // evaluation decides unless an exact name match breaks out first.
                            if (features[i].Length > 5 && features[i].Substring(0, 4) == "-MP=") {
                                prop = !perlmatch(entry, features[i].Substring(4));
                            }
                            else {
                                int n = sfeatures[k].IndexOf('=');
                                if (n != -1 && features[i].Substring(1) == sfeatures[k].Substring(n + 1)) {
                                    prop = false;
                                    break;
                                }
                            }
                        }
                        if (!prop) {
                            break;
                        }
                    }
                    if (!prop) {
                        sols.RemoveRange(z, 1);
                    }
                    else {
                        z++;
                    }
                }
                else {
                    // In the negated case, lines that do not match the category or lemma are not
                    // what is negated, so they are kept.
                    if (category != null && category != "ALU" && category != ssyntcat) {
                        z++;
                        continue;
                    }
                    if (lemma != null && lemma != bentry) {
                        z++;
                        continue;
                    }
                    // A negated constraint without features removes every line that matches its
                    // category and lemma.
                    if (features == null || features.Length == 0) {
                        sols.RemoveRange(z, 1);
                        continue;
                    }
                    bool prop = true;
                    int i;
                    for (i = 0; i < features.Length; i++) {
                        if (features[i][0] == '+') {
                            prop = false;
                            if (sfeatures == null) {
                                break;
                            }
                            int j;
                            for (j = 0; j < sfeatures.Length; j++) {
                                if (features[i].Substring(1) == sfeatures[j]) {
                                    prop = true;
                                    break;
                                }
                                // In this branch "+MP=" runs the regex on entry, and the result
                                // overwrites prop for each feature of the line.
                                if (features[i].Length > 5 && features[i].Substring(0, 4) == "+MP=") {
                                    prop = perlmatch(entry, features[i].Substring(4));
                                }
                            }
                            if (!prop) {
                                break;
                            }
                            continue;
                        }
                        prop = true;
                        if (sfeatures == null) {
                            break;
                        }
                        int k;
                        for (k = 0; k < sfeatures.Length; k++) {
                            if (features[i].Substring(1) == sfeatures[k]) {
                                prop = false;
                                break;
                            }
                            if (features[i].Length > 5 && features[i].Substring(0, 4) == "-MP=") {
                                prop = !perlmatch(entry, features[i].Substring(4));
                            }
                        }
                        if (!prop) {
                            break;
                        }
                    }
                    // A line is removed only when every feature held, that is, when it fully
                    // matches the negated constraint.
                    if (prop) {
                        sols.RemoveRange(z, 1);
                    }
                    else {
                        z++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list and leaves the input unchanged; for example, "x" becomes "{x}".
        /// </summary>
        internal static ArrayList AddBracketsAround(ArrayList sols) {
            ArrayList res = new ArrayList();
            for (int i = 0; i < sols.Count; i++) {
                res.Add("{" + sols[i] + "}");
            }
            return res;
        }

        /// <summary>
        /// Strips the first and last character when an item starts with '&lt;' or '{', then
        /// rebuilds the line from its parsed parts. For example, entry "cats", lemma "cat",
        /// category "N" and features "+p" give "&lt;LU=cats,cat,N+p&gt;".
        /// </summary>
        internal static ArrayList TransformConstraintIntoLU(ArrayList sols) {
            ArrayList res = new ArrayList();
            for (int i = 0; i < sols.Count; i++) {
                string s = (string)sols[i];
                if (s[0] == '<' || s[0] == '{') {
                    s = s.Substring(1, s.Length - 2);
                }
                Dictionary.ParseDELAF(s, out string sentry, out string bentry, out string syntcat, out string features);
                // An empty or null form is replaced by "NA", so the first field is never empty.
                if (sentry == null || sentry == "") {
                    sentry = "NA";
                }
                // The features string is appended as is, so it must carry its own separators.
                res.Add("<LU=" + sentry + "," + bentry + "," + syntcat + features + '>');
            }
            return res;
        }

        /// <summary>
        /// Works like TransformConstraintIntoLU but without the "LU=" prefix; for example, the same
        /// parts give "&lt;cats,cat,N+p&gt;".
        /// </summary>
        internal static ArrayList TransformConstraintIntoLUNoLU(ArrayList sols) {
            ArrayList res = new ArrayList();
            for (int i = 0; i < sols.Count; i++) {
                string s = (string)sols[i];
                if (s[0] == '<' || s[0] == '{') {
                    s = s.Substring(1, s.Length - 2);
                }
                Dictionary.ParseDELAF(s, out string sentry, out string bentry, out string syntcat, out string features);
                if (sentry == null || sentry == "") {
                    sentry = "NA";
                }
                res.Add("<" + sentry + "," + bentry + "," + syntcat + features + '>');
            }
            return res;
        }

        /// <summary>
        /// Returns one list of alternatives per token, to be expanded by Defactorize. A null result
        /// with errmessage set means a syntax or lookup error. A null result with errmessage null
        /// means an "=" constraint was false or the sequence had no tokens.
        /// </summary>
        internal ArrayList ProcessConstraints(String tokenSequence, out string errmessage) {
            string[] t;
            ArrayList res = null;
            t = ILan.ParseSequenceOfTokens(tokenSequence); 
            if (t == null) {
                errmessage = "Invalid syntax in info '" + tokenSequence + "'";
                ConsoleLog.WriteLog(errmessage);
                return null;
            }
            for (int i = 0; i < t.Length; i++) {
                if (Dictionary.IsALexicalConstraint(t[i])) {
                    // A lexical constraint that ParseLexicalConstraint rejects is skipped without
                    // adding any alternative list.
                    if (Dictionary.ParseLexicalConstraint(t[i], out string argoplemma, out string lemma, out string category, out string[] features, out string op, out bool isnegation)) {
                        // "=" compares the argument and the lemma as plain text, without any
                        // lookup. When it holds, the original token becomes the only alternative.
                        if (op == "=") {
                            ArrayList res2;
                            // Negation inverts the test: with argument "be" and lemma "be", the
                            // plain constraint holds and the negated one fails.
                            if ((!isnegation && argoplemma != lemma) || (isnegation && argoplemma == lemma)) {
                                errmessage = null;
                                return null;
                            }
                            res2 = new ArrayList();
                            res2.Add(t[i]);
                            if (res == null) {
                                res = new ArrayList();
                            }
                            res.Add(res2);
                        }
                        else if (op == "=:") {
                            ArrayList lookuplist=null;
                            if (category != null && category.Length >= 1) {
                                // The key is added before the lookup and removed after it, so
                                // finding it already present means an enclosing lookup on the same
                                // word has not finished. That case is reported as infinite
                                // recursion. Removing the key afterwards lets sibling constraints
                                // look up the same word.
                                if (engine.recursiveMorphology == null) {
                                    engine.recursiveMorphology = new Hashtable();
                                }
                                else if (engine.recursiveMorphology.ContainsKey(argoplemma)) {
                                    errmessage = "Infinite recursivity while parsing '" + argoplemma + "' for constraint '" + t[i] + "'";
                                    ConsoleLog.WriteLog(errmessage);
                                    return null;
                                }
                                engine.recursiveMorphology.Add(argoplemma, null);
                                // Constraints with a category choose the lookup by language. "hy"
                                // and "sa" use simple analysis without complex entries,
                                // right-to-left languages include compounds, and the rest use
                                // every simple dictionary.
                                if (engine.Lan.IsoName == "hy" || engine.Lan.IsoName == "sa") {
                                    lookuplist = engine.LookupAndAnalyzeSimpleNoComplex(argoplemma);
                                }
                                else if (engine.Lan.RightToLeft) {
                                    lookuplist = engine.LookupAllCompoundsAndSimpleLexs(argoplemma);
                                }
                                else lookuplist = engine.LookupAllSDics(argoplemma);
                                engine.recursiveMorphology.Remove(argoplemma);
                            }
                            else if (lemma != null && lemma.Length >= 1) {
                                if (engine.recursiveMorphology == null) {
                                    engine.recursiveMorphology = new Hashtable();
                                }
                                else if (engine.recursiveMorphology.ContainsKey(argoplemma)) {
                                    errmessage = "Infinite recursivity while parsing '" + argoplemma + "' for constraint '" + t[i] + "'";
                                    ConsoleLog.WriteLog(errmessage);
                                    return null;
                                }
                                engine.recursiveMorphology.Add(argoplemma, null);
                                lookuplist = engine.LookupAllSDics(argoplemma);
                                engine.recursiveMorphology.Remove(argoplemma);
                            }
                            else {
                                errmessage = "Constraint '" + t[i] + "' has no lemma nor category?";
                                ConsoleLog.WriteLog(errmessage);
                                return null;
                            }
                            if (lookuplist == null || lookuplist.Count == 0) {
                                // This message is returned but not written to the log, unlike the
                                // syntax and operator errors.
                                errmessage = "Cannot find lexical entry '" + argoplemma + "' for constraint '" + t[i] + "'";
                                return null;
                            }
                            // The lookup result is cloned so that filtering does not remove items
                            // from the list the lookup returned.
                            ArrayList found = (ArrayList)lookuplist.Clone();
                            if (lemma != null || category != null) {
                                FilterConstraint(found, argoplemma, lemma, category, features, isnegation);
                            }
                            // The filtering left no entry, so the whole sequence fails with an "is
                            // not satisfied" message.
                            if (found.Count == 0) {
                                errmessage = "Constraint '" + t[i] + "' is not satisfied";
                                return null;
                            }
                            // The surviving dictionary lines become "<LU=...>" alternatives for
                            // this token.
                            ArrayList res2 = TransformConstraintIntoLU(found);
                            if (res == null) {
                                res = new ArrayList();
                            }
                            res.Add(res2);
                        }
                        else {
                            errmessage = "Morphological parser cannot process operator '" + op + "' in " + t[i];
                            ConsoleLog.WriteLog(errmessage);
                            return null;
                        }
                    }
                }
                else if (t[i][0] == '<') {
                    ArrayList list = new ArrayList();
                    list.Add(t[i]);
                    if (res == null) {
                        res = new ArrayList();
                    }
                    res.Add(list);
                }
                else
                {
          ArrayList list=new ArrayList(); list.Add(t[i]);
          if (res == null) {
            res = new ArrayList();
          }
          res.Add(list);
        }
            }
            // res is still null here if the sequence had no tokens.
            errmessage = null;
            return res;
        }

        /// <summary>
        /// Builds a depth-first Cartesian product: prefix holds the choices made for the tokens
        /// already used, and each complete path is cloned into res. For example, [[a,b],[c]] gives
        /// [a,c] and [b,c], and an empty alternative list gives no combinations.
        /// </summary>
        void RecDefact(ArrayList prefix, ArrayList exp, ArrayList res) {
            if (exp.Count == 0) {
                res.Add(prefix.Clone());
                return;
            }
            ArrayList first = (ArrayList)exp[0];
            for (int i = 0; i < first.Count; i++) {
                ArrayList newprefix = (ArrayList)prefix.Clone();
                newprefix.Add(first[i]);
                RecDefact(newprefix, exp.GetRange(1, exp.Count - 1), res);
            }
        }

        /// <summary>
        /// An empty expression gives exactly one empty combination; otherwise the count is the
        /// product of the list sizes.
        /// </summary>
        internal ArrayList Defactorize(ArrayList expression) {
            ArrayList res = new ArrayList();
            RecDefact(new ArrayList(), expression, res);
            return res;
        }

        /// <summary>
        /// For each symbol ParseSymbol accepts, filters copies of lexs and lengths together and
        /// appends what survives. Unparseable symbols are skipped, the entry part of a symbol is
        /// not used, and a lexeme that matches several symbols appears once for each.
        /// </summary>
        internal void XMLFilterMatches(ArrayList lexs, ArrayList lengths, string[] symbols, out ArrayList reslex, out ArrayList reslen) {
            reslex = new ArrayList();
            reslen = new ArrayList();
            for (int i = 0; i<symbols.Length; i++) {
                string entry, lemma, syntcat;
                string[] morphsymbols;
                bool negation;
                if (!Dictionary.ParseSymbol(symbols[i], out entry, out lemma, out syntcat, out morphsymbols, out negation)) {
                    continue;
                }
                ArrayList copylexs = (ArrayList)lexs.Clone();
                ArrayList copylens = (ArrayList)lengths.Clone();
                FilterLexemes(ref copylexs, ref copylens, lemma, syntcat, morphsymbols, negation);
                if (copylexs.Count <= 0) {
                    continue;
                }
                reslex.AddRange(copylexs);
                reslen.AddRange(copylens);
            }
        }

        /// <summary>
        /// Returns the distinct lemmas of the dictionary entries for word, in lookup order. The
        /// word itself is returned when nothing is found, and an empty array when no engine is set.
        /// </summary>
        string[] expandlemmas(string word) {
            ArrayList expandedlemmas = new ArrayList();
            ArrayList lookup = null;
            if (engine!=null) {
                if (ILan.IsACompound(word)) {
                    lookup = engine.LookupAllLexsForCompounds(0, word);
                    if (lookup == null || lookup.Count == 0) {
                        expandedlemmas.Add(word);
                    }
                    else {
                        // Only the even-indexed items of the compound lookup are read as
                        // dictionary lines; the odd ones are skipped.
                        for (int i = 0; i < lookup.Count; i += 2) {
                            string wordentry, lemmas, syntcat;
                            Dictionary.ParseDELAF((string)lookup[i], out wordentry, out lemmas, out syntcat);
                            if (expandedlemmas.IndexOf(lemmas) == -1) {
                                expandedlemmas.Add(lemmas);
                            }
                        }
                    }
                }
                else {
                    lookup = engine.LookupAllSDics(word);
                    if (lookup == null || lookup.Count == 0) {
                        expandedlemmas.Add(word);
                    }
                    else {
                        for (int i = 0; i < lookup.Count; i++) {
                            Dictionary.ParseDELAF((string)lookup[i], out string wordentry, out string lemmas, out string syntcat);
                            // IndexOf keeps only the first occurrence of each lemma.
                            if (expandedlemmas.IndexOf(lemmas) == -1) {
                                expandedlemmas.Add(lemmas);
                            }
                        }
                    }
                }
            }
            string[] res = new string[expandedlemmas.Count];
            expandedlemmas.CopyTo(res);
            return res;
        }

        /// <summary>
        /// Checks one lexeme's parts against one symbol; the entry, lemma and category are compared
        /// only when the symbol gives them. A negated symbol is accepted at once, without any
        /// checks.
        /// </summary>
        internal bool MatchLexeme(string lexentry, string lexlemma, string lexcategory, string[] lexfeatures, string constraint) {
            Dictionary.ParseSymbol(constraint, out string entry, out string lemma, out string category, out string[] features, out bool isnegation);
            if (isnegation) {
                return true;
            }
            if (entry != null && entry != lexentry) {
                return false;
            }
            if (lemma != null && lemma != lexlemma) {
                return false;
            }
            if (category != null && category != lexcategory) {
                return false;
            }
            if (features == null) {
                return true;
            }
            // A "+MP=" feature needs its regex to match lexentry.
            const string FeaturesToCheck = "+MP=";
            bool prop = true;
            for (int i = 0; i < features.Length; i++) {
                if (features[i][0] == '+') {
                    if (features[i].Length > FeaturesToCheck.Length && features[i].Substring(0, FeaturesToCheck.Length) == FeaturesToCheck) {
                        prop = perlmatch(lexentry, features[i].Substring(FeaturesToCheck.Length));
                        if (!prop) {
                            return false;
                        }
                    }
                    else {
                        prop = false;
                        if (lexfeatures != null) {
                            for (int j = 0; j < lexfeatures.Length; j++) {
                                // The whole feature, '+' included, is compared with each lexical
                                // feature. The fallback compares the name without '+' to the value
                                // after '='; for example, "+p" matches "Nb=p".
                                if (features[i] == lexfeatures[j]) {
                                    prop = true;
                                    break;
                                }
                                int n = lexfeatures[j].IndexOf('=');
                                if (n != -1 && features[i].Substring(1) == lexfeatures[j].Substring(n + 1)) {
                                    prop = true;
                                    break;
                                }
                            }
                        }
                        if (!prop) {
                            return false;
                        }
                    }
                }
                else if (features[i].Length > 4 && features[i].Substring(0, 4) == "-MP=") {
                    prop = !perlmatch(lexentry, features[i].Substring(4));
                    if (!prop) {
                        return false;
                    }
                }
                else {
                    // For any other feature, the first character is dropped from both sides. Any
                    // equality, or a match with the value after '=', rejects the lexeme.
                    prop = true;
                    if (lexfeatures != null) {
                        for (int j = 0; j < lexfeatures.Length; j++) {
                            if (features[i].Substring(1) == lexfeatures[j].Substring(1)) {
                                prop = false;
                                return false;
                            }
                            int n = lexfeatures[j].IndexOf('=');
                            if (n != -1 && features[i].Substring(1) == lexfeatures[j].Substring(n + 1)) {
                                prop = false;
                                return false;
                            }
                        }
                    }
                    if (!prop) {
                        return false;
                    }
                }
            }
            // Every failed test has already returned false, so this point is reached only when all
            // features held.
            return (prop);
        }

        /// <summary>
        /// Filters sols in place and keeps lens aligned when it is not null. The lemma is widened
        /// to every lemma that the dictionary gives for it, so a constraint on a word form matches
        /// the entries of its lemmas.
        /// </summary>
        internal void FilterLexemes(ref ArrayList sols, ref ArrayList lens, string lemma, string category, string[] features, bool negation) {
            string sentry, bentry, ssyntcat;
            string[] sfeatures;
            string[] lemmas = null;
            if (lemma != null) {
                // Lemma expansions are cached per lemma in hlemmas, so each distinct lemma is
                // looked up only once.
                if (hlemmas == null) {
                    hlemmas = new Hashtable();
                }
                if (hlemmas.ContainsKey(lemma)) {
                    lemmas = (string[])hlemmas[lemma];
                }
                else {
                    // "SYNTAX" is never looked up and stands only for itself.
                    if (lemma == "SYNTAX") {
                        lemmas = new string[1]; lemmas[0] = "SYNTAX";
                    }
                    else {
                        lemmas = expandlemmas(lemma);
                    }
                    if (lemmas != null) {
                        // A clone of the array is stored in the cache, so later changes to lemmas
                        // do not alter the cached expansion.
                        hlemmas[lemma] = lemmas.Clone();
                    }
                }
            }
            if (!negation) {
                int i = 0;
                while (i < sols.Count) {
                    Dictionary.ParseDELAF((string)sols[i], out sentry, out bentry, out ssyntcat, out sfeatures);
                    if (lemma != null) {
                        bool notFound = true;
                        // A line is removed when its lemma is not among the expansions, or when
                        // there are no expansions at all.
                        if (lemmas != null) {
                            for (int j = 0; j < lemmas.Length; j++) {
                                if (lemmas[j] == bentry) {
                                    notFound = false;
                                    break;
                                }
                            }
                        }
                        if (notFound) {
                            sols.RemoveRange(i, 1);
                            if (lens != null) {
                                lens.RemoveRange(i, 1);
                            }
                            continue;
                        }
                    }
                    // A line with lemma "SYNTAX" under category "SYNTAX" is kept before the
                    // category and feature tests.
                    if (category == "SYNTAX" && bentry == "SYNTAX") {
                        i++;
                    }
                    else if (category != null && category != "ALU" && category != ssyntcat) {
                        sols.RemoveRange(i, 1);
                        if (lens != null) {
                            lens.RemoveRange(i, 1);
                        }
                    }
                    else {
                        // Null features mean there is nothing to test. RemoveUnamb returns null
                        // when only UNAMB features were given, so that case also keeps the line.
                        if (features == null) {
                            i++;
                        }
                        else {
                            bool prop = true;
                            for (int j = 0; j < features.Length; j++) {
                                if (features[j][0] == '+') {
                                    string feature = features[j].Substring(1);
                                    // "+MP=" tests the regex against the line's form sentry.
                                    if (feature.Length > 3 && feature.Substring(0, 3) == "MP=") {
                                        prop = perlmatch(sentry, feature.Substring(3));
                                        if (prop) {
                                            continue;
                                        }
                                        break;
                                    }
                                    // The name can equal a whole feature of the line, its value or
                                    // its attribute. If the name has '=', a line feature with the
                                    // same attribute also matches when its value fits the regex;
                                    // for example, "+Tense=P.*" matches "Tense=PR".
                                    prop = false;
                                    if (sfeatures != null) {
                                        for (int k = 0; k < sfeatures.Length; k++) {
                                            if (feature == sfeatures[k]) {
                                                prop = true;
                                                break;
                                            }
                                            int n = sfeatures[k].IndexOf('=');
                                            if (n != -1) {
                                                if (feature == sfeatures[k].Substring(n + 1)) {
                                                    prop = true;
                                                    break;
                                                }
                                                if (feature == sfeatures[k].Substring(0, n)) {
                                                    prop = true;
                                                    break;
                                                }
                                                int m = feature.IndexOf('=');
                                                if (m != -1 && feature.Substring(0, m) == sfeatures[k].Substring(0, n)) {
                                                    prop = perlmatch(sfeatures[k].Substring(n + 1), feature.Substring(m + 1));
                                                    if (prop) {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (prop) {
                                        continue;
                                    }
                                    break;
                                }
                                // "-MP=" needs its regex not to match sentry.
                                if (features[j].Length > 4 && features[j].Substring(0, 4) == "-MP=") {
                                    prop = !perlmatch(sentry, features[j].Substring(4));
                                    if (prop) {
                                        continue;
                                    }
                                    break;
                                }
                                // Any other feature rejects the line when its name equals a
                                // feature of the line, its attribute or its value; for example,
                                // "-p" rejects a line with "Nb=p".
                                prop = true;
                                if (sfeatures != null) {
                                    for (int k = 0; k < sfeatures.Length; k++) {
                                        if (features[j].Substring(1) == sfeatures[k]) {
                                            prop = false;
                                            break;
                                        }
                                        int n = sfeatures[k].IndexOf('=');
                                        if (n != -1) {
                                            if (features[j].Substring(1) == sfeatures[k].Substring(0, n)) {
                                                prop = false;
                                                break;
                                            }
                                            if (features[j].Substring(1) == sfeatures[k].Substring(n + 1)) {
                                                prop = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (!prop) {
                                    break;
                                }
                            }
                            // The line and its length are removed at the same index, so the two
                            // lists stay aligned.
                            if (!prop) {
                                sols.RemoveRange(i, 1);
                                if (lens != null) {
                                    lens.RemoveRange(i, 1);
                                }
                            }
                            else {
                                i++;
                            }
                        }
                    }
                }
            }
            else { // (negation)
                // Under negation, only lines that match the lemma, the category and every feature
                // are removed. The SYNTAX case and the attribute-regex test do not apply here.
                int i = 0;
                while (i < sols.Count) {
                    Dictionary.ParseDELAF((string)sols[i], out sentry, out bentry, out ssyntcat, out sfeatures);
                    if (lemma != null) {
                        bool notFound = true;
                        if (lemmas != null) {
                            for (int j = 0; j < lemmas.Length; j++) {
                                if (lemmas[j] == bentry) {
                                    notFound = false;
                                    break;
                                }
                            }
                        }
                        if (notFound) {
                            i++;
                            continue;
                        }
                    }
                    if (category != null && category != "ALU" && category != ssyntcat) {
                        i++;
                    }
                    else {
                        // A negated constraint without features removes every line that matches
                        // its lemma and category.
                        if (features == null) {
                            sols.RemoveRange(i, 1);
                            if (lens != null) {
                                lens.RemoveRange(i, 1);
                            }
                        }
                        else {
                            bool prop = true;
                            for (int j = 0; j < features.Length; j++) {
                                if (features[j][0] == '+') {
                                    if (features[j].Length > 4 && features[j].Substring(0, 4) == "+MP=") {
                                        prop = perlmatch(sentry, features[j].Substring(4));
                                        if (prop) {
                                            continue;
                                        }
                                        break;
                                    }
                                    prop = false;
                                    if (sfeatures != null) {
                                        for (int k = 0; k < sfeatures.Length; k++) {
                                            if (features[j].Substring(1) == sfeatures[k]) {
                                                prop = true;
                                                break;
                                            }
                                            int n = sfeatures[k].IndexOf('=');
                                            if (n != -1) {
                                                if (features[j].Substring(1) == sfeatures[k].Substring(0, n)) {
                                                    prop = true;
                                                    break;
                                                }
                                                if (features[j].Substring(1) == sfeatures[k].Substring(n + 1)) {
                                                    prop = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    if (prop) {
                                        continue;
                                    }
                                    break;
                                }
                                if (features[j].Length > 4 && features[j].Substring(0, 4) == "-MP=") {
                                    prop = !perlmatch(sentry, features[j].Substring(4));
                                    if (prop) {
                                        continue;
                                    }
                                    break;
                                }
                                prop = true;
                                if (sfeatures != null) {
                                    for (int k = 0; k < sfeatures.Length; k++) {
                                        if (features[j].Substring(1) == sfeatures[k]) {
                                            prop = false;
                                            break;
                                        }
                                        int n = sfeatures[k].IndexOf('=');
                                        if (n != -1) {
                                            if (features[j].Substring(1) == sfeatures[k].Substring(0, n)) {
                                                prop = false;
                                                break;
                                            }
                                            if (features[j].Substring(1) == sfeatures[k].Substring(n + 1)) {
                                                prop = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (!prop) {
                                    break;
                                }
                            }
                            if (prop) {
                                sols.RemoveRange(i, 1);
                                if (lens != null) {
                                    lens.RemoveRange(i, 1);
                                }
                            }
                            else {
                                i++;
                            }
                        
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks only for the exact string "+UNAMB".
        /// </summary>
        bool ThereIsPlusUnambIn(string[] features) {
            if (features == null) {
                return false;
            }
            for (int i = 0; i < features.Length; i++) {
                if (features[i] == "+UNAMB") {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only for the exact string "-UNAMB".
        /// </summary>
        bool ThereIsMinusUnambIn(string[] features) {
            if (features == null) {
                return false;
            }
            for (int i = 0; i < features.Length; i++) {
                if (features[i] == "-UNAMB") {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null instead of an empty array when only UNAMB features were given;
        /// FilterLexemes treats null as no feature test.
        /// </summary>
        string[] RemoveUnamb(string[] features) {
            ArrayList newfeatures = new ArrayList();
            for (int i = 0; i < features.Length; i++) {
                if (features[i] != "-UNAMB" && features[i] != "+UNAMB") {
                    newfeatures.Add(features[i]);
                }
            }
            if (newfeatures.Count > 0) {
                string[] res = new string[newfeatures.Count];
                newfeatures.CopyTo(res);
                return res;
            }
            return null;
        }

        /// <summary>
        /// Returns the number of lexemes at cpos. For each match the out lists hold a length, an
        /// input list [cpos] and a variable list holding the annotation line; they stay null when
        /// the result is 0.
        /// </summary>
        private int matchlexeme(string lemma, string category, string[] features, string text, int cpos, int iposAfterSpaces, int tunb, Mft textmft, ArrayList annotations, out ArrayList lengths, out ArrayList inputs, out ArrayList variables) {
            lengths = null; inputs = null; variables = null;
            ArrayList sollengths, sols, s;
            // sols holds indexes into annotations, and sollengths holds the matching lengths at
            // the same positions.
            int nbMatches = textmft.GetAllLexIds(tunb, cpos, iposAfterSpaces, out sols, out sollengths);
            if (nbMatches == 0) {
                // Fallback for unknown words: cpos divided by 100 indexes text, and the length is
                // the run of letters times 100. For example, cpos 300 with "hello" at index 3
                // gives length 500.
                if (category == "UNK") {
                    int i;
                    for (i=0; cpos/100+i<text.Length && Language.IsLetter(text[cpos/100 + i]); i++) {}
                    if (i == 0) {
                        return (0);
                    }
                    lengths = new ArrayList(); lengths.Add(i * 100);
                    s = new ArrayList(); s.Add(cpos);
                    inputs = new ArrayList(); inputs.Add(s);
                    s = new ArrayList(); s.Add(null);
                    variables = new ArrayList(); variables.Add(s);
                    return (1);
                }
                return (0);
            }
            // "+UNAMB" requires exactly one id and "-UNAMB" requires at least two. Both are
            // counted before annotations or filtering drop anything, and the marker is then
            // removed from the features.
            if (ThereIsPlusUnambIn(features)) {
                if (nbMatches > 1) {
                    return (0);
                }
                features = RemoveUnamb(features);
            }
            else if (ThereIsMinusUnambIn(features)) {
                if (nbMatches == 1) {
                    return(0);
                }
                features = RemoveUnamb(features);
            }
            ArrayList sols2 = new ArrayList();
            ArrayList sollengths2 = new ArrayList();
            // Ids beyond the annotations list and null annotations are dropped, with their lengths
            // dropped alongside.
            for (int i = 0; i < nbMatches; i++) {
                int pos = (int)sols[i];
                if (pos >= annotations.Count) {
                    continue;
                }
                string entry = (string)annotations[pos];
                if (entry == null) {
                    continue;
                }
                sols2.Add(entry);
                sollengths2.Add(sollengths[i]);
            }
            // FilterLexemes removes items from sols2 and from sollengths2 at the same index, so the
            // caller's sollengths is left unchanged.
            if (nbMatches > 0) {
                FilterLexemes(ref sols2, ref sollengths2, lemma, category, features, false);
            }
            if (sols2 == null) {
                return (0);
            }
            // Each surviving annotation gives one match that starts at the same cpos.
            if (sols2.Count > 0) {
                inputs = new ArrayList();
                variables = new ArrayList();
                lengths = new ArrayList();
                for (int i=0; i<sols2.Count; i++) {
                    ArrayList is2 = new ArrayList(); is2.Add(cpos);
                    inputs.Add(is2);
                    s = new ArrayList(); s.Add(sols2[i]);
                    variables.Add(s);
                    lengths.Add(sollengths2[i]);
                }
            }
            return(sols2.Count);
        }
    }
}
