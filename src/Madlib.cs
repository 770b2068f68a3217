/*
 * Expands tokens in text. A token is a matching pair of %, $, @ or ^ around a key, an optional '|'
 * index list and an optional '/' modifier list. Each token is resolved from a bucket, a state
 * value, a property, or taken literally; the result is expanded again, then indexed and modified,
 * and spliced into the string. Scanning then restarts from the beginning until no token remains.
 * Str and StrNoErrors set the shared static error mode, error flag and substitution budget for the
 * outermost call and restore the log context afterwards. With errors on, a failed lookup produces
 * bracketed diagnostic text; with errors off, the failing token becomes "0".
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Mad Lib functions.
/// Mad Lib strings are delimited with a pair of the character that indicates how to look up the value.
/// % a bucket
/// $ a state value
/// @ a property
/// ^ the text itself
/// So for example %mybucket% will lookup a text string from the mybucket bucket.  $my_state$ would lookup the my_state state value of the scope
/// (see MEvalContext).
/// </summary>
public static class Madlib
{
    /// <summary>
    /// Holds a token split by Split. For example, "colors|red,green/uppercase" gives key "colors",
    /// index list "red,green" and modifiers ["uppercase"].
    /// </summary>
    private struct MadlibSplit
    {
        /// <summary>
        /// Create a zeroed out split structure.
        /// </summary>
        public static MadlibSplit Create()
        {
            MadlibSplit result;
            result.strKey = null;
            result.strIndexArray = null;
            result.aryStrModifier = null;
            return result;
        }

        /// <summary>
        /// Returns the indexed string, or null if the index is out of bounds, or there are no modifiers.
        /// </summary>
        /// <param name="iStr">Index of the modifier to look up, starting at 0.</param>
        public speedstr StrModifier(int iStr)
        {
            if (null == this.aryStrModifier)
            {
                return null;
            }

            if (iStr < 0)
            {
                return null;
            }

            if (iStr >= this.aryStrModifier.Count)
            {
                return null;
            }

            return this.aryStrModifier[iStr];
        }

        /// <summary>
        /// Returns the number of modifers listed.
        /// </summary>
        public int modifierCount
        {
            get
            {
                if (null == this.aryStrModifier)
                {
                    return 0;
                }

                return this.aryStrModifier.Count;
            }
        }

        public speedstr strKey;
        public speedstr strIndexArray;
        public List<speedstr> aryStrModifier;
    };

    private enum MadlibType
    {
        None,
        Bucket,
        Property,
        State,
        PassThrough,
    }

    /// <summary>
    /// Only the first character is checked against these ten ASCII vowels to choose between "a" and
    /// "an".
    /// </summary>
    private static readonly string s_strVowels = "AEIOUaeiou";

    const int MAX_RECORDS = 100;
    private const string EMPTY_HISTORY_STRING = "<empty madlib history>";

    // Madlib control characters.
    const char DELIM_MODIFIERS = '/';
    const char DELIM_SEPARATOR = ',';
    const char DELIM_INDEXING = '|';

    /// <summary>
    /// Counts nested StrMadlibEx calls; only the outermost call sets the error mode and resets the
    /// substitution budget.
    /// </summary>
    static int s_nReentryDepth = 0;
    static bool s_fOutputMadlibErrors = true;

    /// <summary>
    /// Counts token substitutions across the whole outermost call, not nesting depth. It is never
    /// decremented, so once more than 100 tokens have been replaced, any further token produces the
    /// recursion error string.
    /// </summary>
    static int s_nMadlibDepth = 0;
    // Used when re-entering a madlib string.
    const int MAX_MADLIB_DEPTH = 100;
    static speedstr s_strMadlibOriginal = null;
    /// <summary>
    /// Set by any failed lookup, bad index or unknown modifier; reset at the start of each
    /// StrMadlibEx call and after each token when errors are suppressed.
    /// </summary>
    static bool s_fGotMadlibError = false;

    /// <summary>
    /// Held in a static field so every call passes the same delegate instance to Lc.Func.
    /// </summary>
    static MLog.StrGetContext s_descmadlib = StrDescribeMadlib;

    public static System.IDisposable SuppressHistory()
    {
        return null;
    }

    public static int historyCount
    {
        get { return 0; }
    }

    public static string StrHistory(int i, string s)
    {
        return null;
    }

    public static string StrHistoryResult(int i, string s)
    {
        return null;
    }

    private static bool FIsVowel(char ch)
    {
        return s_strVowels.IndexOf(ch) >= 0;
    }

    /// <summary>
    /// Modify a string with the modifier structure.
    /// </summary>
    /// <param name="strOut">Starting value for string.</param>
    /// <param name="split">Structure pulled from the Madlib string.</param>
    private static speedstr StrModify(speedstr strKey, speedstr strOut, MadlibSplit split, int iStrFirstModifier)
    {
        // Applies modifiers left to right, starting at iStrFirstModifier, each one working on the
        // previous output. For example, "lowercase,titlecase" turns "HELLO world" into "hello
        // world" and then "Hello World". Empty modifiers are skipped. An unknown modifier sets the
        // error flag; with errors off it makes the whole result "0", and with errors on the text
        // passes through unchanged.
        for (int iMod = iStrFirstModifier; iMod < split.modifierCount; ++iMod)
        {
            speedstr strModifier = split.StrModifier(iMod);
            if (strModifier == "")
            {
                continue;
            }

            // The text after the 10-character "translate_" prefix is passed as the first argument
            // of TranslateString, along with the current text.
            if (strModifier.StartsWith("translate_"))
            {
                strOut = MLanguage.TranslateString(strModifier.Substring(10), strOut);
            }
            else if (strModifier == "eval" || strModifier == "evaluate")
            {
                strOut = MExpression.Evaluate(strOut).ToString();
            }
            else if (strModifier == "aan")
            {
                if (0 == strOut.Length)
                {
                    strOut = "[/aan was used on an empty string]";
                }
                else if (FIsVowel(strOut[0]))
                {
                    strOut = "an " + strOut;
                }
                else
                {
                    strOut = "a " + strOut;
                }
            }
            else if (strModifier == "titlecase")
            {
                char[] arysz = strOut.ToCharArray();

                // Uppercases the first non-whitespace character of the string and of each word
                // after whitespace, leaving other characters alone, so "the BIG dog" becomes "The
                // BIG Dog".
                bool fTitle = true;
                int cch = arysz.Length;
                for (int i = 0; i < cch; ++i)
                {
                    char sz = arysz[i];
                    if (char.IsWhiteSpace(sz))
                    {
                        fTitle = true;
                        continue;
                    }

                    if (fTitle)
                    {
                        fTitle = false;
                        arysz[i] = char.ToUpper(arysz[i]);
                    }
                }

                strOut = new string(arysz);
            }
            else if (strModifier == "uppercase")
            {
                strOut = strOut.ToUpper();
            }
            else if (strModifier == "lowercase")
            {
                strOut = strOut.ToLower();
            }
            else if (strModifier == "lcfirst")
            {
                if (strOut.Length > 0)
                {
                    char[] arysz = strOut.ToCharArray();
                    arysz[0] = char.ToLower(arysz[0]);
                    strOut = new string(arysz);
                }
            }
            else if (strModifier == "capitalize" || "capitalze" == strModifier)
            {
                if (strOut.Length > 0)
                {
                    char[] arysz = strOut.ToCharArray();
                    arysz[0] = char.ToUpper(arysz[0]);
                    strOut = new string(arysz);
                }
            }
            else if (strModifier == "hms")
            {
                // The text is replaced only when it parses as an integer; otherwise it is left as
                // is.
                int iTimeValue;
                if (MData.FTryParseInt(strOut, out iTimeValue))
                {
                    strOut = MPlayer.FormatTime(iTimeValue);
                }
            }
            else
            {
                s_fGotMadlibError = true;
                if (!s_fOutputMadlibErrors)
                {
                    return "0";
                }
            }
        }

        return strOut;
    }

    /// <summary>
    /// Evaluates strVal as an expression to get a zero-based index, then returns that
    /// comma-separated entry of the index list. For "a,b,c" and value 1, the first comma makes the
    /// count 0 and moves the start to 2, and the second comma makes it 1 and ends the entry at 3,
    /// giving "b". An index past the end falls through to the last entry, so 5 gives "c".
    /// </summary>
    private static speedstr StrIndex(speedstr strKey, speedstr strVal, MadlibSplit split)
    {
        if (speedstr.IsNullOrEmpty(split.strIndexArray))
        {
            return strVal;
        }

        int iVal = MExpression.Evaluate(strVal);
        if (iVal < 0)
        {
            s_fGotMadlibError = true;
            if (s_fOutputMadlibErrors)
            {
                return strVal;
            }

            return "0";
        }

        int iInnerStart = 0; // Start of the current string in the index array.
        int iVal0 = -1;
        int iInnerEnd = -1;

        // Commas inside double quotes or after a backslash do not separate entries.
        bool fEscape = false;
        bool fQuote = false;
        for (int i = iInnerStart; i < split.strIndexArray.Length; ++i)
        {
            if (fEscape)
            {
                fEscape = false;
            }
            else
            {
                char ch = split.strIndexArray[i];
                if (ch == '\\')
                {
                    fEscape = true;
                }
                else if (ch == '\"')
                {
                    fQuote = !fQuote;
                }
                else if (!fQuote && ch == DELIM_SEPARATOR)
                {
                    ++iVal0;
                    if (iVal0 == iVal)
                    {
                        iInnerEnd = i;
                        break;
                    }
                    iInnerStart = i + 1;
                }
            }
        }

        if (iInnerEnd < 0)
        {
            iInnerEnd = split.strIndexArray.Length;
        }

        speedstr strResult = split.strIndexArray.Substring(iInnerStart, iInnerEnd - iInnerStart);

        if (speedstr.IsNull(strResult))
        {
            return strVal;
        }

        // An entry wrapped in quotes loses them. Then single backslashes are removed, while each
        // doubled backslash survives as one backslash through a temporary marker.
        if (strResult.Length >= 2 && strResult.StartsWith('\"') && strResult.EndsWith('\"'))
        {
            strResult = strResult.Substring(1, strResult.Length - 2);
        }

        // Allow for backslashes in the string.
        strResult = strResult.Replace("\\\\", "!@#$");
        strResult = strResult.Replace("\\", "");
        strResult = strResult.Replace("!@#$", "\\");

        return strResult;
    }

    /// <summary>
    /// Accepts "unique", a plain integer, or a parenthesised expression (after trimming) that is
    /// evaluated, so "(2+1)" gives 3. Any other text returns false, and StrBucket then treats it as
    /// an ordinary modifier.
    /// </summary>
    private static bool FTryParseBucketIndexing(speedstr strIn, out int i, out bool fUnique)
    {
        if (strIn == "unique")
        {
            i = 0;
            fUnique = true;
            return true;
        }

        fUnique = false;
        if (strIn.TryParseInt(out i))
        {
            return true;
        }

        strIn = strIn.Trim();
        if (!strIn.StartsWith('(') || !strIn.EndsWith(')'))
        {
            return false;
        }

        i = MExpression.Evaluate(strIn);
        return true;
    }

    // Parse a Madlib string into the its three constituent parts.
    private static MadlibSplit Split(speedstr strKey)
    {
        // A null or empty key is returned as the key, with no index list and no modifiers.
        MadlibSplit split = MadlibSplit.Create();

        if (speedstr.IsNullOrEmpty(strKey))
        {
            split.strKey = strKey;
            return split;
        }

        // The first pass finds the first '|' and the first '/' outside quotes and angle brackets,
        // skipping escaped characters. It stops at the first '/', so a '|' inside the modifiers is
        // never seen as the index delimiter.
        int iIndexArray = -1; // look for '|' bucket index

        int iFirstModifier = -1;

        bool fInString = false;
        bool fInLess = false;
        bool fEscape = false;
        for (int i = 0, c = strKey.Length; i < c; i++)
        {
            if (fEscape)
            {
                // Ignore the character.
                fEscape = false;
                continue;
            }

            char ch = strKey[i];

            if (fInString)
            {
                if (ch == '\"') fInString = false;
                else if (ch == '\\') fEscape = true;
                continue;
            }
            if (fInLess)
            {
                if (ch == '>') fInLess = false;
                else if (ch == '\\') fEscape = true;
                continue;
            }

            switch (ch)
            {
                case '\\':
                    fEscape = true;
                    continue;
                case '\"':
                    fInString = !fInString;
                    break;
                case '<':
                    fInLess = !fInLess;
                    break;
                case '/':
                    if (-1 == iFirstModifier)
                    {
                        iFirstModifier = i;
                    }
                    break;
                case DELIM_INDEXING:
                    if (-1 == iIndexArray)
                    {
                        iIndexArray = i;
                    }
                    break;
                default:
                    continue;
            }
            // Only the cases that break out of the switch (a quote, '<', '/' or '|') reach this
            // line; it ends the scan once a modifier start is known.
            if (-1 != iFirstModifier) break;
        }

        if (iIndexArray < 0 && iFirstModifier < 0)
        {
            split.strKey = strKey;
            return split;
        }

        if (iIndexArray >= 0)
        {
            split.strKey = strKey.Substring(0, iIndexArray);
            if (iFirstModifier < 0)
            {
                split.strIndexArray = strKey.Substring(iIndexArray + 1);
            }
            else
            {
                // The index list lies between the two delimiters. For example, in "k|a,b/up" the
                // '|' is at 1 and the '/' at 5, so Substring(2, 3) gives "a,b".
                split.strIndexArray = strKey.Substring(iIndexArray + 1, iFirstModifier - 1 - iIndexArray);
            }

            if (iFirstModifier < 0)
            {
                return split;
            }
        }
        else
        {
            split.strKey = strKey.Substring(0, iFirstModifier);
        }

        // Find the modifiers
        split.aryStrModifier = new List<speedstr>();

        fInString = false;
        fInLess = false;
        fEscape = false;

        // The second pass splits the modifiers on commas that are at parenthesis depth zero and
        // outside quotes and angle brackets, so "(1,2)" stays one modifier. A stray ')' cannot
        // push the depth below zero. Quote and backslash characters stay in the substrings.
        int cBracket = 0;
        int iModifierStart = iFirstModifier + 1;
        for (int i = iModifierStart, c = strKey.Length; i < c; i++)
        {
            char ch = strKey[i];
            if (fEscape)
            {
                fEscape = false;
                continue; // Ignore the character.
            }
            if (ch == '\\')
            {
                fEscape = true; // Ignore this next character.
                continue;
            }
            if (ch == '\"')
            {
                fInString = !fInString;
                continue;
            }
            if (fInString)
            {
                continue;
            }
            if (fInLess)
            {
                if (ch == '>') fInLess = false;
            }
            else if (ch == '<')
            {
                fInLess = true;
            }
            else
            if (ch == '(')
            {
                ++cBracket;
            }
            else
            if (ch == ')')
            {
                if (cBracket > 0)
                {
                    --cBracket;
                }
            }
            else
            if (0 == cBracket && DELIM_SEPARATOR == ch)
            {
                split.aryStrModifier.Add(strKey.Substring(iModifierStart, i - iModifierStart));
                iModifierStart = i + 1;
            }
        }

        // The last segment is always added, so a trailing comma gives an empty modifier, which
        // StrModify skips.
        split.aryStrModifier.Add(strKey.Substring(iModifierStart));

        return split;
    }

    /// <summary>
    /// The key names a bucket. If the first modifier parses as an index selector it is used up and
    /// chooses the entry; otherwise a random entry is taken. The chosen text is expanded
    /// recursively before the remaining modifiers are applied.
    /// </summary>
    private static speedstr StrBucket(speedstr strKey)
    {
        MadlibSplit split = Split(strKey);

        MBucket bucket = ModelManager.GetBucket(split.strKey);
        if (null == bucket)
        {
            s_fGotMadlibError = true;
            if (s_fOutputMadlibErrors)
            {
                return "Unknown bucket [" + split.strKey + "]";
            }

            return "0";
        }

        speedstr strOut;

        int iStrFirstModifier = 0;
        if (split.modifierCount > 0)
        {
            int i = 0;
            bool fUnique = false;
            if (FTryParseBucketIndexing(split.StrModifier(iStrFirstModifier), out i, out fUnique))
            {
                ++iStrFirstModifier;
                if (fUnique)
                {
                    strOut = bucket.StrUnique();
                }
                else
                {
                    strOut = bucket.StrIndex(i);
                }
            }
            else
            {
                strOut = bucket.StrRandom();
            }
        }
        else
        {
            strOut = bucket.StrRandom();
        }

        strOut = StrMadlibRecursive(strOut);

        if (iStrFirstModifier < split.modifierCount)
        {
            strOut = StrModify(strKey, strOut, split, iStrFirstModifier);
        }

        return strOut;
    }

    /// <summary>
    /// A missing state counts as "0" when an index list is present, so the first entry is selected;
    /// without an index list, a missing state is an error. Steps run in order: lookup, recursive
    /// expansion, indexing, then modifiers.
    /// </summary>
    private static speedstr StrState(speedstr strKey)
    {
        MadlibSplit split = Split(strKey);

        speedstr strOut = MEvalContext.GetStateString(split.strKey);
        if (speedstr.IsNull(strOut))
        {
            if (!speedstr.IsNull(split.strIndexArray))
            {
                strOut = "0";
            }
            else
            {
                s_fGotMadlibError = true;
                if (s_fOutputMadlibErrors)
                {
                    return "[state " + strKey + "]";
                }

                return "0";
            }
        }

        strOut = StrMadlibRecursive(strOut);

        if (!speedstr.IsNull(split.strIndexArray))
        {
            strOut = StrIndex(strKey, strOut, split);

            // If indexing or an earlier step set the error flag, the diagnostic is returned with
            // errors on, or the indexed text with errors off; in the latter case
            // StrMadlibRecursive then turns it into "0".
            if (s_fGotMadlibError)
            {
                if (s_fOutputMadlibErrors)
                {
                    return "[state " + strKey + "]";
                }

                return strOut;
            }
        }

        if (split.modifierCount > 0)
        {
            strOut = StrModify(strKey, strOut, split, 0);
        }

        return strOut;
    }

    /// <summary>
    /// Follows the same order and missing-value rules as StrState, but reads the key through
    /// MEvalContext.GetString.
    /// </summary>
    private static speedstr StrProperty(speedstr strKey)
    {
        MadlibSplit split = Split(strKey);

        speedstr strOut = MEvalContext.GetString(split.strKey, null, false);

        if (speedstr.IsNull(strOut))
        {
            if (!speedstr.IsNull(split.strIndexArray))
            {
                strOut = "0";
            }
            else
            {
                s_fGotMadlibError = true;
                if (s_fOutputMadlibErrors)
                {
                    return "[property " + strKey + "]";
                }

                return "0";
            }
        }

        strOut = StrMadlibRecursive(strOut);

        if (!speedstr.IsNull(split.strIndexArray))
        {
            strOut = StrIndex(strKey, strOut, split);

            if (s_fGotMadlibError)
            {
                if (s_fOutputMadlibErrors)
                {
                    return "[property " + strKey + "]";
                }

                return strOut;
            }
        }

        if (split.modifierCount >= 0)
        {
            strOut = StrModify(strKey, strOut, split, 0);
        }
        return strOut;
    }

    /// <summary>
    /// The key text itself is the value, with no lookup and no recursive expansion. For example,
    /// "^1|x,y,z^" gives "y", and "^hi/uppercase^" gives "HI".
    /// </summary>
    private static speedstr StrPassThrough(speedstr strKey)
    {
        MadlibSplit split = Split(strKey);

        speedstr strOut = split.strKey;

        if (!speedstr.IsNull(split.strIndexArray))
        {
            strOut = StrIndex(strKey, strOut, split);

            if (s_fGotMadlibError)
            {
                if (s_fOutputMadlibErrors)
                {
                    return "[madlib literal " + strKey + "]";
                }

                return strOut;
            }
        }

        if (split.modifierCount > 0)
        {
            strOut = StrModify(strKey, strOut, split, 0);
        }

        return strOut;
    }

    /// <summary>
    /// Finds the first complete token from iCh0. One of the four delimiters opens a token, and the
    /// same character closes it; a different delimiter restarts the token at its own position.
    /// Before the first '/' or '|', any character other than letters, digits and . _ / : | , -
    /// cancels the open token; after it, the check is suspended, so modifiers may hold spaces,
    /// quotes or parentheses. For example, "50% off" yields None, and "%names/uppercase%" yields
    /// Bucket with start 0 and length 17.
    /// </summary>
    private static MadlibType MtFind(speedstr strIn, int iCh0, out int iChStart, out int cCh)
    {
        iChStart = -1;
        cCh = 0;

        char chLeft = 'X';
        bool fBucketIndicated = false;
        for (int i = iCh0; i < strIn.Length; ++i)
        {
            char ch = strIn[i];
            if (ch == '%' || ch == '$' || ch == '@' || ch == '^')
            {
                if (iChStart >= 0 && chLeft == ch)
                {
                    cCh = i + 1 - iChStart;
                    if (ch == '%')
                    {
                        return MadlibType.Bucket;
                    }

                    if (ch == '@')
                    {
                        return MadlibType.Property;
                    }

                    if (ch == '$')
                    {
                        return MadlibType.State;
                    }

                    if (ch == '^')
                    {
                        return MadlibType.PassThrough;
                    }
                }
                else
                {
                    iChStart = i;
                    chLeft = ch;
                    fBucketIndicated = false;
                }
            }
            else if (!fBucketIndicated)
            {
                if (iChStart >= 0 && (ch == DELIM_MODIFIERS || ch == DELIM_INDEXING))
                {
                    fBucketIndicated = true;
                }
                else if (
                    !char.IsLetterOrDigit(ch)
                    && ch != '.' && ch != '_'
                    && ch != DELIM_MODIFIERS && ch != ':'
                    && ch != DELIM_INDEXING && ch != DELIM_SEPARATOR
                    && ch != '-' // Required to get negative numbers used correctly in formulas.
                )
                {
                    // Not going to be part of a madlib right now.
                    // The special characters listed here are needed so that an index or a bucket string with modifiers can be used.
                    iChStart = -1;
                    chLeft = 'X';
                }
            }
        }

        return MadlibType.None;
    }

    /// <summary>
    /// Only the outermost level sets the error mode and resets the substitution budget; nested
    /// calls keep both.
    /// </summary>
    private static void PushLevel(bool fOutputErrors)
    {
        if (0 == s_nReentryDepth)
        {
            s_fOutputMadlibErrors = fOutputErrors;
            s_nMadlibDepth = 0;
        }

        ++s_nReentryDepth;
    }

    private static void PopLevel()
    {
        // Clamps the depth at zero so an unmatched pop cannot make it negative.
        if (s_nReentryDepth <= 0)
        {
            s_nReentryDepth = 0;
            return;
        }

        --s_nReentryDepth;
    }

    public static speedstr Str(speedstr strIn)
    {
        return StrMadlibEx(strIn, true);
    }

    public static speedstr StrNoErrors(speedstr strIn)
    {
        return StrMadlibEx(strIn, false);
    }

    static string StrDescribeMadlib(object obj)
    {
        return "madlibbing [" + s_strMadlibOriginal + "]";
    }

    /// <summary>
    /// Null or blank input returns "". The previous original string is saved and restored in the
    /// finally block, so the log context names the right string for nested calls. After expansion,
    /// "&lt;pct&gt;" becomes '%', so a literal percent sign can be written without opening a token.
    /// </summary>
    private static speedstr StrMadlibEx(speedstr strIn, bool fOutputErrors)
    {
        if (speedstr.IsNullOrEmpty(strIn))
        {
            return "";
        }

        speedstr strResult = strIn.Trim();
        if (speedstr.IsNullOrEmpty(strResult))
        {
            return "";
        }

        speedstr strMadlibPush = s_strMadlibOriginal;
        s_strMadlibOriginal = strIn;
        try
        {
            PushLevel(fOutputErrors);
            using (Lc ctx = Lc.Func(s_descmadlib))
            {
                // Cleared before expansion so that an error left over from an earlier call is not
                // reported for this string.
                s_fGotMadlibError = false;

                strResult = StrMadlibRecursive(strResult);

                strResult = strResult.Replace("<pct>", "%");
                return strResult;
            }
        }
        finally
        {
            PopLevel();
            s_strMadlibOriginal = strMadlibPush;
        }
    }

    /// <summary>
    /// Each pass finds the first token from position 0, replaces it and rescans the whole string,
    /// so tokens inside replacement text are expanded as well. Once the budget is spent, the input
    /// comes back unchanged.
    /// </summary>
    private static speedstr StrMadlibRecursive(speedstr strIn)
    {
        if (s_nMadlibDepth > MAX_MADLIB_DEPTH)
        {
            return strIn;
        }

        speedstr strResult = strIn;
        while (true)
        {
            int iChStart;
            int cCh;
            MadlibType madlibtype = MtFind(strResult, 0, out iChStart, out cCh);

            if (madlibtype == MadlibType.None)
            {
                break;
            }

            // When the budget is exceeded, the whole result is replaced by the flag string and any
            // partly expanded text is discarded.
            if (++s_nMadlibDepth > MAX_MADLIB_DEPTH)
            {
                strResult = "[MADLIB RECURSION ERROR]"; // This string is used as a flag. Do not change it.
                break;
            }

            // The key leaves out both delimiters, so "%n%" with start 0 and length 3 gives "n".
            speedstr strKey = strResult.Substring(iChStart + 1, cCh - 2);

            speedstr strReplacement = null;
            if (madlibtype == MadlibType.Bucket)
            {
                strReplacement = StrBucket(strKey);
            }
            else if (madlibtype == MadlibType.Property)
            {
                strReplacement = StrProperty(strKey);
            }
            else if (madlibtype == MadlibType.State)
            {
                strReplacement = StrState(strKey);
            }
            else
            {
                strReplacement = StrPassThrough(strKey);
            }

            // With errors off, a failing token becomes "0", and the flag is cleared so the next
            // token starts clean.
            if (!s_fOutputMadlibErrors && s_fGotMadlibError)
            {
                s_fGotMadlibError = false;
                strReplacement = "0";
            }

            if (speedstr.IsNull(strReplacement))
            {
                strReplacement = "";
            }

            speedstr strNew;
            // The replacement is spliced between the prefix and the suffix. For example, "Hi %n%!"
            // with n resolving to "Bo" has start 3 and length 3, giving "Hi " + "Bo" + "!".
            if (iChStart > 0)
            {
                if (iChStart + cCh < strResult.Length)
                {
                    strNew = strResult.Substring(0, iChStart) + strReplacement + strResult.Substring(iChStart + cCh);
                }
                else
                {
                    strNew = strResult.Substring(0, iChStart) + strReplacement;
                }
            }
            else
            {
                if (iChStart + cCh < strResult.Length)
                {
                    strNew = strReplacement + strResult.Substring(iChStart + cCh);
                }
                else
                {
                    strNew = strReplacement;
                }
            }
            strResult = strNew;
        }

        return strResult;
    }
}
