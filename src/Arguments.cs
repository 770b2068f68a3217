/*
 * Splits a character range into top-level comma-separated arguments. Commas inside double quotes
 * or parentheses are not separators, and the character after a backslash is skipped. FindArguments
 * records each argument as a start and length in a shared static list. FTrySplitArgs turns those
 * spans into substrings, then applies function processing, Madlib and trimming as the style flags
 * choose. Because the state is static, lastResult and the span list describe only the most recent
 * call.
 */
using System;
using System.Collections.Generic;

public class Arguments {
    /// <summary>
    /// Set to OK at the start of each split; holds the reason after a failed one.
    /// </summary>
    public static ArgumentsResult lastResult{get; private set;}

    public static string lastResultString {
        get {
            switch (lastResult) {
                case ArgumentsResult.OK: return "OK";
                case ArgumentsResult.UnmatchedOpenParens: return "unmatched opening parentheses";
                case ArgumentsResult.ExtraCloseParens: return "extra closing parentheses";
                case ArgumentsResult.UnmatchedQuote: return "unmatched quotation marks";
                default: return "<unexpected result " + lastResult.ToString() + ">";
            }
        }
    }

    /// <summary>
    /// Span of one argument: its start index and length in the source string.
    /// </summary>
    private struct ArgInfo {
        public int iCh0;
        public int cCh;
    }

    private static List<ArgInfo> s_aryArgi = new List<ArgInfo>();
    /// <summary>
    /// Shared zero-length result for failures and for input with no arguments.
    /// </summary>
    private static speedstr[] EMPTY_ARGUMENT_LIST = new speedstr[0];

    public static bool FTrySplitArgs(speedstr str, out speedstr[] aStr, ArgumentsStyle style = ArgumentsStyle.Deluxe) {
        // A null string is treated as an empty range.
        return Arguments.FTrySplitArgs(str, 0, !speedstr.IsNull(str) ? str.Length : 0, out aStr, style);
    }

    public static bool FTrySplitArgs(speedstr str, int iChMic, int iChMac, out speedstr[] aStr, ArgumentsStyle style = ArgumentsStyle.Deluxe) {
        aStr = EMPTY_ARGUMENT_LIST;
        lastResult = ArgumentsResult.OK;
        if (!Arguments.FindArguments(str, iChMic, iChMac)) {
            return false;
        }
        if (s_aryArgi.Count == 0) {
            return true;
        }
        aStr = new speedstr[s_aryArgi.Count];
        for (int iStr=0; iStr<s_aryArgi.Count; ++iStr) {
            var argi = s_aryArgi[iStr];
            aStr[iStr] = str.Substring(argi.iCh0, argi.cCh);
        }
        // Processing order is function expansion (both kinds, built-in only or script only), then
        // Madlib, then trimming.
        if ((style & ArgumentsStyle.ProcessBuiltInFunctions) != 0) {
            if ((style & ArgumentsStyle.ProcessScriptFunctions) != 0) {
                for (int istr = 0; istr < aStr.Length; ++istr) {
                    aStr[istr] = MCommand.StrProcessArgFunctions(aStr[istr]);
                }
            } else {
                for (int istr = 0; istr < aStr.Length; ++istr) {
                    aStr[istr] = MCommand.StrProcessArgFunctionsBuiltinOnly(aStr[istr]);
                }
            }
        } else if ((style & ArgumentsStyle.ProcessScriptFunctions) != 0) {
            for (int istr = 0; istr < aStr.Length; ++istr) {
                aStr[istr] = MCommand.StrProcessArgFunctionsScriptOnly(aStr[istr]);
            }
        }
        if ((style & ArgumentsStyle.Madlib) != 0) {
            bool fNoErrors = (style & ArgumentsStyle.HideMadlibErrors) != 0;
            for (int istr = 0; istr < aStr.Length; ++istr) {
                if (fNoErrors) {
                    aStr[istr] = Madlib.StrNoErrors(aStr[istr]);
                } else {
                    aStr[istr] = Madlib.Str(aStr[istr]);
                }
            }
        }
        if ((style&ArgumentsStyle.StripWhitespace) != 0) {
            for (int istr = 0; istr < aStr.Length; ++istr) {
                aStr[istr] = aStr[istr].Trim();
            }
        }
        return true;
    }

    static bool FindArguments(speedstr str, int iChMic, int iChMac) {
        s_aryArgi.Clear();
        // An empty range succeeds with no arguments.
        if (iChMac <= iChMic || speedstr.IsNullOrEmpty(str)) {
            return true;
        }

        int cOpenParens = 0;
        int ich;
        bool fInQuote = false;
        int ichArgMic = iChMic;
        for (ich=iChMic; ich<iChMac; ++ich) {
            switch (str[ich]) {
            case '*': 
                break;
            case '+':
                break;
            // Skips the next character, so an escaped quote, parenthesis or comma never counts,
            // inside quotes or out.
            case '\\':
                ++ich;
                break;
            case '"':
                fInQuote = !fInQuote;
                break;
            case '(':
                if (!fInQuote) {
                    ++cOpenParens;
                }
                break;
            case ')':
                if (!fInQuote) {
                    if (cOpenParens == 0) {
                        lastResult = ArgumentsResult.ExtraCloseParens;
                        return false;
                    }
                    --cOpenParens;
                }
                break;
            case ',':
                // Only top-level commas split. For example, a(b,c),"d,e" yields two arguments.
                if (!fInQuote && cOpenParens == 0) {
                    ArgInfo argi;
                    argi.iCh0 = ichArgMic;
                    argi.cCh = ich - ichArgMic;
                    s_aryArgi.Add(argi);
                    ichArgMic = ich + 1; // +1 skips the ','
                }
                break;
            }
        }
        if (fInQuote) {
            lastResult = ArgumentsResult.UnmatchedQuote;
            return false;
        }
        if (cOpenParens > 0) {
            lastResult = ArgumentsResult.UnmatchedOpenParens;
            return false;
        }

        bool fNeedFinalArgument;
        // With no comma, a range of only whitespace yields no arguments. Once any comma was seen,
        // the last piece is always added, so "a," gives "a" and an empty string.
        if (s_aryArgi.Count == 0) {
            // don't allow an empty first argument
            fNeedFinalArgument = false;
            for (ich = iChMic; ich < iChMac; ++ich) {
                if (!Char.IsWhiteSpace(str[ich])) {
                    fNeedFinalArgument = true;
                    break;
                }
            }
        } else {
            fNeedFinalArgument = true;
        }

        if (fNeedFinalArgument) {
            ArgInfo argi;
            argi.iCh0 = ichArgMic;
            argi.cCh = iChMac - ichArgMic;
            s_aryArgi.Add(argi);
        }
        return true;
    }
}
