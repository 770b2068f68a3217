/*
 * Parses script text into a map from node label to a list of commands, each command being a list
 * of strings (the name, then its arguments), plus a per-label map from command index to source
 * line. A ReadHead struct holds the working text, cursor, line counter and last error. The main
 * loop pulls tokens with StrToken, reads parenthesised arguments with FReadArgs, then trims and
 * unquotes them, and it can splice alias text back into the working text. Open if/for/switch-style
 * blocks are tracked on a stack of Nest values; each block is closed by appending its opener's
 * name reversed, and every such closer is renamed to "fi" at the end. Any error makes the parse
 * return null, and the log context in s_lcParse is replaced at each label and disposed when the
 * parse ends.
 */
using System.Collections.Generic;
using System.IO;
using System;

// -----------------------------------------------------------------------------------------
public static class ScriptParser
{
    /// <summary>
    /// Reverses the UTF-16 chars one by one; the parser uses it to build block-closing markers,
    /// e.g. "if" -&gt; "fi", "foreach" -&gt; "hcaerof", "switch" -&gt; "hctiws".
    /// </summary>
    public static String Reverse(this String str)
    {
        char[] charArray = str.ToCharArray();
        Array.Reverse(charArray);
        return new String(charArray);
    }

    /// <summary>
    /// Indexes Count-1, so it throws on an empty list; the one caller checks Count &gt; 0 first.
    /// </summary>
    public static T Tail<T>(this List<T> list)
    {
        return list[list.Count-1];
    }

    /// <summary>
    /// Strips one pair of enclosing quotes, then expands escapes. Null and strings shorter than 2
    /// chars come back unchanged, so a lone "\" stays as it is. Example: "\"a\\tb\"" becomes a,
    /// tab, b.
    /// </summary>
    public static string StrProcessEscapementAndQuoting(string strIn)
    {
        if (strIn == null || strIn.Length < 2)
            return strIn;
        return StrProcessEscapementInternal(StrProcessQuotingInternal(strIn));
    }

    /// <summary>
    /// Quote stripping only, with the same null and short-string pass-through.
    /// </summary>
    public static string StrProcessQuoting(string strIn)
    {
        if (strIn == null || strIn.Length < 2)
            return strIn;
        return StrProcessQuotingInternal(strIn);
    }

    /// <summary>
    /// Escape expansion only, with the same null and short-string pass-through.
    /// </summary>
    public static string StrProcessEscapement(string strIn)
    {
        if (strIn == null || strIn.Length < 2)
            return strIn;
        return StrProcessEscapementInternal(strIn);
    }

    /// <summary>
    /// Callers guarantee Length &gt;= 2, so index Length-2 is valid. A closing quote preceded by a
    /// backslash is treated as escaped and both quotes are kept. "\"\"" (two chars) becomes the
    /// empty string.
    /// </summary>
    static string StrProcessQuotingInternal(string strIn)
    {
        // if the first and last chars were unescaped quote signs, remove them
        if (strIn[0] == '\"' && strIn[strIn.Length - 1] == '\"' && strIn[strIn.Length - 2] != '\\')
            strIn = strIn.Substring(1, strIn.Length - 2);
        return strIn;
    }

    /// <summary>
    /// Handles only \" (drops the backslash), \n and \t; any other backslash pair is left as is.
    /// The bound is re-read each pass because the string shrinks. After a replacement, ich moves
    /// past the inserted char, so it is never re-examined. A trailing lone backslash is never
    /// reached. Example: a,\,n,b -&gt; a, newline, b.
    /// </summary>
    static string StrProcessEscapementInternal(string strIn)
    {
        for (int ich = 0; ich < strIn.Length - 1; ich++)
        {
            if (strIn[ich] == '\\')
            {
                if (strIn[ich + 1] == '\"')
                {
                    strIn = strIn.Remove(ich, 1);
                }
                else if (strIn[ich + 1] == 'n')
                {
                    strIn = strIn.Remove(ich, 2).Insert(ich, "\n");
                }
                else if (strIn[ich + 1] == 't')
                {
                    strIn = strIn.Remove(ich, 2).Insert(ich, "\t");
                }
            }
        }
        return strIn;
    }

    // -------------------------------------------------------------------------------------
    public const char ALIAS_NEWLINE_CHARACTER = ';';
    /// <summary>
    /// Spliced alias text gets ';' replaced by this char, so StrRestOfLine ends a line at it just
    /// as at '\n'. NLineCur counts only '\n', so spliced commands do not shift reported line
    /// numbers.
    /// </summary>
    public const char INTERNAL_NEWLINE_CHARACTER = '\u0007';
    /// <summary>
    /// ':' is included so "intro:" reads as one token, and '/' so a comment reads as a token
    /// starting with "//". '(' and '"' are excluded, so "say(" stops before the paren.
    /// </summary>
    public const string TOKEN_CHARS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_./$@%^|-:";

    /// <summary>
    /// Reversed names of the block-opening commands that the parser appends as closers; in the
    /// final pass, any command whose name is in this list is renamed to "fi".
    /// </summary>
    public static string[] BLOCK_TERMINATOR_COMMANDS =
    {
        "fi",
        "fiesle",
        "fisle",
        "file",
        "esle",
        "hcaerof",
        "rof",
        "esac",
        "tluafed",
        "hctiws"
    };
    /// <summary>
    /// Closers of an if chain; an else-type command is accepted only directly after one of these,
    /// and that closer is then removed.
    /// </summary>
    public static string[] IF_TERMINATOR_COMMANDS =
    {
        "fi",
        "fiesle",
        "fisle",
        "file"
    };
    /// <summary>
    /// Every loop pass counts, including labels, braces, comments and alias re-reads, so a script
    /// needing more than this many tokens fails even without alias recursion.
    /// </summary>
    public const int MAX_PARSER_ITERATIONS = 10000;

    /// <summary>
    /// Called once per label line; the previous s_lcParse value is disposed before it is replaced
    /// by one built from the label.
    /// </summary>
    static void SetLogContext(string strLabel)
    {
        s_lcParse.Dispose();
        s_lcParse = Lc.LcStringCombo2("parsing node ").Add(strLabel);
    }

    /// <summary>
    /// Same parse, discarding the command-index-to-line map.
    /// </summary>
    public static Dictionary<string, List<List<string>>> MpstrAryaryStrParseScript(string strInput)
    {
        Dictionary<string, Dictionary<int, int> > mpStrstateMpijsoNline = null;
        return MpstrAryaryStrParseScript(strInput, out mpStrstateMpijsoNline);
    }

    /// <summary>
    /// On success, also returns, per label, a map from command index to source line. Both results
    /// are null if the parse fails or throws.
    /// </summary>
    public static Dictionary<string, List<List<string>>> MpstrAryaryStrParseScript(string strInput, 
        out Dictionary<string, Dictionary<int, int> > mpStrstateMpijsoNlineOut)
    {
        // ReadHead is a struct, so it is passed by ref below; otherwise cursor and error updates
        // made during the parse would be lost here.
        ReadHead rh = ReadHead.Create(strInput);
        Dictionary<string, List<List<string>>> mpStrstateAryaryStr = null;
        Dictionary<string, Dictionary<int, int> > mpStrstateMpijsoNline = new Dictionary<string, Dictionary<int, int>>();

#pragma warning disable CS0168 // Variable is declared but never used.
        // A thrown exception is handed to Lc.Obj and leaves the result null.
        try
        {
            mpStrstateAryaryStr = MpstrAryaryStrParseInternal(ref rh, strInput, mpStrstateMpijsoNline);
        }
        catch (Exception e)
        {
            using(Lc.Obj(e)) // exception {0}.
            {}
        }
#pragma warning restore CS0168 // Variable is declared but never used.

        // Sends the last recorded error message to the Unity console.
        if (rh.hasError)
        {
            UnityEngine.Debug.LogError(rh.strError);
        }
        
        // Disposes the log context set for the last label parsed.
        s_lcParse.Dispose();
        // The line map is handed out only alongside a parse result.
        if (mpStrstateAryaryStr != null)
        {
            mpStrstateMpijsoNlineOut = mpStrstateMpijsoNline;
        }
        else
        {
            mpStrstateMpijsoNlineOut = null;
        }
        return mpStrstateAryaryStr;
    }

    // -------------------------------------------------------------------------------------
    static Dictionary<string, List<List<string>>> MpstrAryaryStrParseInternal(ref ReadHead rh, 
        string strInput, Dictionary<string, Dictionary<int, int> > mpStrstateMpijsoNline)
    {
        // Label -> commands; commands before any label go under "start".
        Dictionary<string, List<List<string>>> mpStrstateAryaryStr = new Dictionary<string, List<List<string>>>();
        // Command list of the current label; it stays null until the first label or command.
        List<List<string>> aryaryStr = null;
        string strLabel = null;
        // Index in aryaryStr -> line from NLineCur. Only real commands get entries; appended
        // closers do not.
        Dictionary<int, int> mpIjsoNline = null;
        // cmd might be an "if" needing a "fi"
        // or might be a "switch" needing an "esac"
        Stack<Nest> stackNest = new Stack<Nest>();
        // Set by a bare "call", so that the next token is taken as a function name instead of a
        // command.
        bool fCall = false;
        // End index of the most recently spliced alias text. A command that starts before it came
        // from that text, and another alias there is rejected as nested.
        int ichLimAlias = 0;
        int nIter;
        for (nIter = 0; true; nIter++)
        {
            if (nIter > MAX_PARSER_ITERATIONS)
            {
                rh.LogError("parsing is taking a very long time, bailing.");
                return null;
            }
#pragma warning disable CS0618 // Type or member is obsolete
            // Cursor position before the token is read; it is compared against ichLimAlias.
            int iChCommand = rh.iChNext;
#pragma warning restore CS0618 // Type or member is obsolete

            // Label:
            string strCmd = rh.StrToken();
            // Null means either end of text or a char outside TOKEN_CHARS; hasMoreContent tells
            // these apart.
            if (strCmd == null)
            {
                if (rh.hasMoreContent)
                {
                    // Uses the last argument of the previous command to point the message at the
                    // problem.
                    string strDiagnoseProblemsNearHere = null;
                    if (aryaryStr != null && aryaryStr.Count > 0)
                    {
                        List<string> aryStrLast = aryaryStr[aryaryStr.Count - 1];
                        if (aryStrLast != null && aryStrLast.Count > 0)
                        {
                            strDiagnoseProblemsNearHere = aryStrLast[aryStrLast.Count - 1];
                        }
                    }
                    rh.LogError("the script parser expected a command, or '{' or '}', but found something else" 
                        + (strDiagnoseProblemsNearHere != null ? " after '" + strDiagnoseProblemsNearHere + "'" : "") 
                    );
                    return null;
                }
                // Normal end of input.
                break;
            }

            // A token such as "//" or "//note": the rest of the line is read and discarded.
            if (strCmd.StartsWith("//"))
            {
                rh.StrRestOfLine();
                continue;
            }

            // Labels end with ':'. StrToken can also extend a token to "fn(a, b):", which gives
            // the label "fn(a, b)".
            if (strCmd[strCmd.Length - 1] == ':')
            {
                if (fCall)
                {
                    rh.LogError("\"call\" was followed by \"" + strCmd 
                        + "\", should have been the name of a script-defined function");
                    return null;
                }
                // if we just had a regular command, close any open flow control...
                while (stackNest.Count > 0)
                {
                    // Every open nest, bracketed or not, gets its closer in the previous label's
                    // list, so a new label never starts inside a block.
                    Nest nestOpen = stackNest.Pop();
                    List<string> aryStrTemp = new List<string>();
                    aryStrTemp.Add(aryaryStr[nestOpen.iCmd][0].Reverse());
                    aryaryStr.Add(aryStrTemp);
                }
                strLabel = strCmd.Substring(0, strCmd.Length - 1);
                // LogWarning records nothing, and the assignments below replace the earlier
                // label's commands and line map, so only the last definition of a label survives.
                if (mpStrstateAryaryStr.ContainsKey(strLabel))
                {
                    rh.LogWarning("the node name \"" + strLabel + "\" appears more than once in this script");
                }
                aryaryStr = new List<List<string>>();
                mpStrstateAryaryStr[strLabel] = aryaryStr;
                mpIjsoNline = new Dictionary<int, int>();
                mpStrstateMpijsoNline[strLabel] = mpIjsoNline;
                SetLogContext(strLabel);
                continue;
            }

            // Commands that appear before any label are collected under "start".
            if (aryaryStr == null)
            {
                strLabel = "start";
                aryaryStr = new List<List<string>>();
                mpStrstateAryaryStr[strLabel] = aryaryStr;
                mpIjsoNline = new Dictionary<int, int>();
                mpStrstateMpijsoNline[strLabel] = mpIjsoNline;
            }

            // "{" marks the nest just opened as bracketed, so it stays open until "}" instead of
            // closing after one command. Example: if(x) { a() b() }.
            if (strCmd == "{")
            {
                if (fCall)
                {
                    rh.LogError("\"call\" was followed by \"" + strCmd 
                        + "\", should have been the name of a script-defined function\"");
                    return null;
                }
                if (stackNest.Count == 0)
                {
                    rh.LogError("found \"" + strCmd + "\" with no preceding command (...that accepts a block of commands)");
                    return null;
                }
                // Nest is a struct, so it is popped, changed and pushed back; changing the value
                // returned by Peek would alter only a copy.
                Nest nest = stackNest.Pop();
                if (nest.fBracketed)
                {
                    rh.LogError("found \"" + strCmd + "\" when the preceding command (\"" 
                        + aryaryStr[nest.iCmd][0] + "\") already has a command block");
                    return null;
                }
                nest.fBracketed = true;
                stackNest.Push(nest);
                // move onto the next token (whitespace-delimited)
                //   there might be a comment right after the \"{"
                //   we don't usually process comments until after
                //   we've extracted sub-command blocks
                continue;
            }

            // Closes the top nest, then any unbracketed nests under it. Example: if(a) for(x) {
            // b() } yields if, for, b, rof, fi.
            if (strCmd == "}")
            {
                if (fCall)
                {
                    rh.LogError("\"call\" was followed by \"" + strCmd 
                        + "\", should have been the name of a script-defined function\"");
                    return null;
                }
                if (stackNest.Count == 0)
                {
                    rh.LogError("found \"" + strCmd + "\" with no command block open");
                    return null;
                }
                do
                {
                    Nest nestTop = stackNest.Pop();
                    List<string> aryStrTemp = new List<string>();
                    aryStrTemp.Add(aryaryStr[nestTop.iCmd][0].Reverse());
                    aryaryStr.Add(aryStrTemp);
                } while (stackNest.Count > 0 && stackNest.Peek().fBracketed == false);
                // move onto the next token (whitespace-delimited)
                //   there might be a comment right after the \"}"
                //   we don't usually process comments until after
                //   we've extracted sub-command blocks
                continue;
            }

            // For aliasing
            string strAlias = MAliases.StrAliasBasic(strCmd);
            // Non-empty alias text is inserted at the cursor, just after the consumed alias name,
            // and parsing continues inside it.
            if (!string.IsNullOrEmpty(strAlias))
            {
                if (iChCommand >= ichLimAlias)
                {
                    ichLimAlias = rh.IchPushBackAlias(strAlias);
                    continue;
                }
                rh.LogError("a nested alias was used here");
                return null;
            }

            // Common code for reading remaining args and function-like command interpolation
            var aryStr = new List<string>();
            aryStr.Add(strCmd);      // Be sure to include the command in the arg list for function aliases...

            // FReadArgs returns false, with no error, when no '(' follows; the command then has no
            // bracketed arguments.
            if (rh.FReadArgs(aryStr))
            {
                // Check for function alias before checking that the command is valid because
                // we want to allow aliases with same names as commands
                string strFuncAlias = MAliases.StrAliasFunc(strCmd);
                // The arguments here are still untrimmed. Example: template "foo(*)" with args "1"
                // and " 2" is spliced back as "foo(1, 2)".
                if (!string.IsNullOrEmpty(strFuncAlias))
                {
                    if (iChCommand >= ichLimAlias)
                    {
                        aryStr[0] = strFuncAlias;
                        ichLimAlias = rh.IchPushBackFunc(aryStr, 0);
                        continue;
                    }
                    rh.LogError("a nested alias was used here");
                    return null;
                }
            }

            // Catches an argument-list error recorded by FReadArgs, or any error already in
            // strError.
            if (rh.hasError)
                return null;

            // Index 0, the command name, is left alone; each argument is trimmed, unquoted and
            // escape-expanded.
            rh.TrimArgs(aryStr, 1);

            // After a bare "call", this token is a function name, so it is not checked against the
            // command table.
            if (!fCall && MCommand.StringToOp(strCmd, false) == MCommand.Op.INVALID)
            {
                rh.LogError("unknown command \"" + strCmd + "\"");
                return null;
            }

            // True only for plain commands, which take the rest of the line and close pending
            // unbracketed nests.
            bool fInsertFi = false;
            // Counted after the argument list is read, so this is the line of its closing paren.
            int nLine = rh.NLineCur();
            switch (strCmd)
            {
            // Stored without reading the rest of the line and without closing an unbracketed nest,
            // so the command after them is still taken as that block's body.
            case "queue":
            case "queuebeat":
            case "aside":
            case "asidebeat":
            case "asidewait":
                break;
            // Example: if(a) x() else if(b) y(). The "else" replaced the "fi" that closed the
            // first if and opened a nest at its own index. Here the else is removed and this
            // command takes its index as "elseif", reusing that nest, which y() then closes.
            case "if":
                if (aryaryStr.Count > 0 && aryaryStr.Tail()[0] == "else"
                    && stackNest.Count > 0 && stackNest.Peek().iCmd == aryaryStr.Count - 1
                    && stackNest.Peek().fBracketed == false)
                {
                    // replace the "else" that just ended with a new "elseif" for this "if"
                    aryaryStr.RemoveAt(aryaryStr.Count - 1);
                    aryStr[0] = "elseif";
                }
                else
                {
                    // start a new nesting scope
                    stackNest.Push(Nest.Create(aryaryStr.Count));
                }
                break;
            // The nest records aryaryStr.Count, the index this command gets when it is added
            // below.
            case "for":
            case "foreach":
            case "switch":
                // start a new nesting scope
                stackNest.Push(Nest.Create(aryaryStr.Count));
                break;
            // A case or default opens its own nest inside the switch's nest.
            case "case":
            case "default":
                // make sure we're in a switch
                if (stackNest.Count == 0 || aryaryStr[stackNest.Peek().iCmd][0] != "switch")
                {
                    rh.LogError("found \"" + strCmd + "\" not inside a \"switch\" command");
                    return null;
                }
                // start a new nesting scope
                stackNest.Push(Nest.Create(aryaryStr.Count));
                break;
            // The previous entry must be an if-chain closer. Removing it lets the new branch
            // continue that chain. "elsif" and "elif" are stored as "elseif".
            case "else":
            case "elseif":
            case "elsif":
            case "elif":
                // ensure previous statement was an if
                if (aryaryStr.Count == 0 || Array.IndexOf(IF_TERMINATOR_COMMANDS, aryaryStr[aryaryStr.Count - 1][0]) < 0)
                {
                    rh.LogError("found \"" + strCmd + "\" not following an \"if\"-type command");
                    return null;
                }
                // remove the previous statement since it just becomes an inline if
                aryaryStr.RemoveAt(aryaryStr.Count - 1);
                // start a new nesting scope
                stackNest.Push(Nest.Create(aryaryStr.Count));
                if (strCmd != "else")
                    aryStr[0] = "elseif";
                break;
            // call(...) with arguments is stored as an ordinary command without reading the rest
            // of the line.
            case "call":
                // while this will look like a regular command to us, don't treat the next token
                // as a regular command, treat it as a function...
                if (aryStr.Count == 1)
                {
                    fCall = true;
                    continue;
                }
                break;
            default:
                fInsertFi = true;
                break;
            }

            // After a bare "call", the token is a function name, stored as ["call", name,
            // args...].
            if (fInsertFi)
            {
                if (fCall)
                {
                    fCall = false;
                    // replace "call" command with something that'll cause the interpreter to 
                    // jump to a function without popping from the pcStack...
                    aryStr.Insert(0, "call");
                }
                else
                {
                    // select rest of line to use as command parameter
                    string strTail = rh.StrRestOfLine();
                    // Text after the command is added as a final argument. Example: "say hello
                    // world" gives ["say", "hello world"].
                    if (!string.IsNullOrEmpty(strTail))
                    {
                        switch (MCommand.StringToOp(aryStr[0], true))
                        {
                        // The tail is appended in every branch; the listed ops only differ in
                        // never logging the argument-after-paren message.
                        default:
                            if (aryStr.Count > 1)
                            {
                                rh.LogErrorPrevLine("command " + aryStr[0] + " doesn't expect argument [" + strTail + "] after the closing paren, this may lead to undefined behavior.");
                            }
                            aryStr.Add(strTail);
                            break;

                        case MCommand.Op.INVALID:
                        case MCommand.Op.OPTION: 
                        case MCommand.Op.SAYOPTION:
                        case MCommand.Op.GREYOPTION:
                        case MCommand.Op.GRAYOPTION:
                        case MCommand.Op.GREYSAYOPTION:
                        case MCommand.Op.GRAYSAYOPTION: 
                        case MCommand.Op.ANYKEYOPTION: 
                        case MCommand.Op.OPTION_ONCE:
                        case MCommand.Op.SAYOPTION_ONCE:
                        case MCommand.Op.GREYOPTION_ONCE:
                        case MCommand.Op.GRAYOPTION_ONCE:
                        case MCommand.Op.GREYSAYOPTION_ONCE:
                        case MCommand.Op.GRAYSAYOPTION_ONCE:
                        case MCommand.Op.ICONOPTION:
                        case MCommand.Op.SAY:
                        case MCommand.Op.SAYCENTER: case MCommand.Op.SAYCENTERED:
                        case MCommand.Op.SAYCOLUMN: case MCommand.Op.SAYCOLUMNS:
                        case MCommand.Op.LEFTSAY: case MCommand.Op.RIGHTSAY: case MCommand.Op.SAYLEFT: case MCommand.Op.SAYRIGHT:
                        case MCommand.Op.PROMPT:
                        case MCommand.Op.PROMPTDIALS:
                        case MCommand.Op.PROMPTLIST:
                        case MCommand.Op.PROMPTYESNO:
                        case MCommand.Op.PROMPTOKAY:
                        case MCommand.Op.PROMPTTEXT:
                        case MCommand.Op.PROMPTNUMBER:
                        case MCommand.Op.PROMPTCHOICE:
                            aryStr.Add(strTail);
                            break;
                        }
                    }
                }
            }
            // "call" was followed by a token that did not take the plain-command path, such as
            // "if" or "queue".
            if (fCall)
            {
                rh.LogError("\"call\" was followed by \"" + aryStr[0] 
                    + "\", should have been the name of a script-defined function");
                return null;
            }

            // Save the source line information
            mpIjsoNline[aryaryStr.Count] = nLine;
            // The line map key was taken as the index before this add, matching the command's
            // position.
            aryaryStr.Add(aryStr);
            if (fInsertFi)
            {
                // A plain command completes every unbracketed block above it. Example: if(a)
                // for(x) b() yields if, for, b, rof, fi.
                while (stackNest.Count > 0 && stackNest.Peek().fBracketed == false)
                {
                    Nest nest = stackNest.Pop();
                    List<string> aryStrTemp = new List<string>();
                    aryStrTemp.Add(aryaryStr[nest.iCmd][0].Reverse());
                    aryaryStr.Add(aryStrTemp);
                }
            }
        }
        // Unclosed blocks log an error and the parse fails. Each LogError overwrites
        // strError, so only the last message is kept.
        bool fUnclosed = stackNest.Count > 0;
        while (stackNest.Count > 0)
        {
            rh.LogError("unclosed code block for \"" + aryaryStr[stackNest.Pop().iCmd][0] 
                + "\" in label \"" + strLabel + "\"");
        }
        if (fUnclosed)
            return null;
        // Every appended closer, whatever its opener, ends up as "fi" in the output.
        foreach (var kvp in mpStrstateAryaryStr)
        {
            foreach (var aryStr in kvp.Value)
            {
                if (Array.IndexOf(BLOCK_TERMINATOR_COMMANDS, aryStr[0]) >= 0)
                {
                    aryStr[0] = "fi";
                }
            }
        }
        return mpStrstateAryaryStr;
    }

    // -------------------------------------------------------------------------------------
    // helper class to remember where we need to insert close nested  commands
    struct Nest
    {
        /// <summary>
        /// iCmd is the index the opening command will take in the current label's list; fBracketed
        /// starts false until a "{" sets it.
        /// </summary>
        public static Nest Create(int iCmd)
        {
            Nest nest;

            nest.iCmd = iCmd;
            nest.fBracketed = false;
            return nest;
        }

        public int iCmd; // i-th command that started this nest
        public bool fBracketed; // closed with "}" as opposed to should fi
    }

    // -------------------------------------------------------------------------------------
    // helper class to tokenize and parse a script
    struct ReadHead
    {
        public static ReadHead Create(string str)
        {
            ReadHead rh;

            rh.str = str;
            rh.iChNext = 0;
            rh.nLine = 1;
            rh.iChLastLineScan = 0;
            rh.strError = null;
            rh.SkipWhitespace();
            return rh;
        }

        /// <summary>
        /// Keeps only the formatted message, tagged with the current line; callers return null
        /// afterwards.
        /// </summary>
        public void LogError(string strErr)
        {
            strError = FormatError(strErr);
        }

        /// <summary>
        /// Same, but it reports the previous line when the cursor sits just after a '\n'.
        /// </summary>
        public void LogErrorPrevLine(string strErr)
        {
            strError = FormatErrorPrevLine(strErr);
        }

        public void LogWarning(string strWarning)
        {
        }

        /// <summary>
        /// NLineCur also advances its cached line scan up to the cursor.
        /// </summary>
        public string FormatError(string strErr)
        {
            return "error at line " + NLineCur().ToString() + ": " + strErr;
        }

        public string FormatErrorPrevLine(string strErr)
        {
            // A cursor at the very end of the text gets no adjustment.
            int nLinePrev = NLineCur();
            
            if (str != null && iChNext > 0 && iChNext < str.Length && str[iChNext - 1] == '\n')
            {
                nLinePrev--;
            }

            return "error at line " + nLinePrev.ToString() + ": " + strErr;
        }

        /// <summary>
        /// True once any error has been recorded; the parse loop returns null at its next check of
        /// it.
        /// </summary>
        public bool hasError
        {
            get
            {
                return strError != null;
            }
        }

        /// <summary>
        /// Counts each '\n' between the last scanned index and the cursor, caching progress, so the
        /// whole parse scans the text once. Splices happen at the cursor, at or after the scanned
        /// part, so the cached count stays valid.
        /// </summary>
        public int NLineCur()
        {
            if (str != null)
            {
                for (; iChLastLineScan < iChNext; iChLastLineScan++)
                {
                    if (str[iChLastLineScan] == '\n')
                    {
                        nLine++;
                    }
                }
            }
            return nLine;
        }

        /// <summary>
        /// Skips whitespace and "//" pairs; any other char counts as content.
        /// </summary>
        public bool hasMoreContent
        {
            get
            {
                if (str == null)
                {
                    return false;
                }
                for(int ch = iChNext; ch < str.Length; ch++)
                {
                    char c = str[ch];
                    if(char.IsWhiteSpace(c))
                        continue;
                    // if we ever use a single / we're gonna have to revise this
                    if(c == '/')
                    {
                        ch++;
                        if(ch < str.Length && str[ch] == '/')
                            continue;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Looks past whitespace, not ';' or the internal newline, for ch. The cursor moves just
        /// past ch only when it is found; otherwise it stays put.
        /// </summary>
        public bool FSkip(char ch)
        {
            for (int ich = iChNext; ich < str.Length; ich++)
            {
                char chT = str[ich];

                if (char.IsWhiteSpace(chT))
                    continue;
                if (chT != ch)
                    return false;   // did not find expected char

                iChNext = ich + 1;
                return true;
            }
            return false;
        }

        // return array with: strings for parameter delimited by commas and check for correct nesting and unquoted characters
        public bool FReadArgs(List<string> aryStr)
        {
            if (!FSkip('('))
            {
                return false;
            }
            // The stack is a static field shared by all ReadHeads, so it is reset here. The first
            // ')' stands for the '(' FSkip already consumed.
            s_stackChExpect.Clear();
            s_stackChExpect.Push(')');
            // Index of the first argument added, used to remove partial arguments on any error.
            int iStr = aryStr.Count;
            int ichStr = iChNext;
            bool fQuote = false;

            // The loop ends when the outer ')' is popped, leaving the cursor one past it.
            for (; iChNext < str.Length && s_stackChExpect.Count > 0; iChNext++)
            {
                char chT = str[iChNext];
                if (chT == '\\')    // escaping a character. Skip escaped character so original type isn't processed
                {
                    // Skips the escaped char inside or outside quotes.
                    iChNext++;
                }
                else if (fQuote)  // currently processing something quoted?
                {
                    // Inside quotes, brackets and commas are ignored until the next unescaped '"'.
                    if (chT == '"')
                        fQuote = false;
                    // ignoring everything - no need to process any characters
                }
                else              // not processing something quoted
                {
                    switch (chT)
                    {
                    case '"':
                        fQuote = true;
                        continue;
                    case '(':
                        s_stackChExpect.Push(')');
                        continue;
                    case '[':
                        s_stackChExpect.Push(']');
                        continue;

                    case ')':
                    case ']':
                        // A mismatched closer, e.g. "(a]", fails with an error.
                        if (s_stackChExpect.Peek() != chT)
                        {
                            LogError("unmatched nesting - found character '" + chT + "' while expecting character '" + s_stackChExpect.Peek() + "'");
                            aryStr.RemoveRange(iStr, aryStr.Count - iStr);
                            return false;
                        }
                        s_stackChExpect.Pop();
                        continue;

                    case '{':
                    case '}':
                        LogError("suspicious character '" + chT + "' in argument list - is there a missing ')'?");
                        aryStr.RemoveRange(iStr, aryStr.Count - iStr);
                        return false;
                    case ',':
                        break;
                    default:
                        continue;
                    }

                    // it was a comma or a closing paren close out the string
                    if (s_stackChExpect.Count == 1)
                    {
                        aryStr.Add(str.Substring(ichStr, iChNext - ichStr));
                        ichStr = iChNext + 1;
                    }
                }
            }

            // The text ran out with brackets still open.
            if (s_stackChExpect.Count > 0)
            {
                LogError("unmatched nesting - found character '" + s_stackChExpect.Peek() + "' with no match");
                aryStr.RemoveRange(iStr, aryStr.Count - iStr);
                return false;
            }

            if (str[iChNext - 1] != ')')
            {
                LogError("missing ')' after argument list");
                aryStr.RemoveRange(iStr, aryStr.Count - iStr);
                return false;
            }

            // The final segment runs up to, but not including, the ')'. "f()" and "f(  )" add
            // nothing, while "f(a,)" gives "a" and "".
            string strTail = str.Substring(ichStr, iChNext-1-ichStr);
            if (aryStr.Count > iStr || string.IsNullOrEmpty(strTail.Trim()) == false)
            {
                aryStr.Add(strTail);
            }
            return true;
        }

        /// <summary>
        /// Example: " \"x, y\" " becomes x, y.
        /// </summary>
        public void TrimArgs(List<string> aryStr, int iStr0)
        {
            for (int iStr = iStr0; iStr < aryStr.Count; iStr++)
            {
                // trim leading and trailing whitespace
                string strArg = aryStr[iStr];

                if(strArg == null)
                    strArg = "";
                else
                {
                    strArg = strArg.Trim();
                    strArg = StrProcessEscapementAndQuoting(strArg);
                }
                
                aryStr[iStr] = strArg;
            }
        }

        // read the next word or punctuation
        public string StrToken()
        {
            // Null at end of text.
            if (str == null || iChNext >= str.Length)
            {
                return null;
            }
            // treat braces as special tokens
            if (FSkip('{'))
            {
                return "{";
            }
            if (FSkip('}'))
            {
                return "}";
            }

            // Also skips ';' and the internal newline, so they separate commands.
            SkipWhitespace();

            int ichStart = iChNext;

            // Consume all whitespace delimited characters
            while (iChNext < str.Length)
            {
                // The token stops at the first char outside TOKEN_CHARS, such as '(', '"' or
                // whitespace.
                if (TOKEN_CHARS.IndexOf(str[iChNext]) < 0)
                {
                    break;
                }
                iChNext++;
            }
            // Nothing was read because the cursor is on a non-token char.
            if (iChNext == ichStart)
            {
                return null;
            }

            // find a colon that ends the line
            int ichColonUnchar = -1;
            // Stops at '\n', ';', the internal newline or "//". A ':' is kept only if nothing but
            // whitespace follows it. "a: b" resets to -1, while "node:" keeps it.
            for (int ichScanColon = iChNext; ichScanColon < str.Length; ichScanColon++)
            {
                char ch = str[ichScanColon];
                if (ch == '\n' || ch == INTERNAL_NEWLINE_CHARACTER || ch == ALIAS_NEWLINE_CHARACTER)
                    break;
                else if (ch == '/' && ichScanColon < str.Length-1 && str[ichScanColon+1] == '/')
                    break;
                else if (ch == ':') {
                    ichColonUnchar = ichScanColon;
                } else if(!char.IsWhiteSpace(ch)) {
                    // : is okay as the last char of tokens because that's how function calls work
                    ichColonUnchar = -1;
                }
            }
            // "intro :" becomes the token "intro :", so the label keeps the trailing space: "intro
            // ".
            if (ichColonUnchar >= 0)
            {
                int ichScan;
                for (ichScan = iChNext; ichScan < ichColonUnchar; ichScan++)
                {
                    char ch = str[ichScan];
                    if(!char.IsWhiteSpace(ch))
                        break;
                }
                if (ichScan == ichColonUnchar)
                {
                    iChNext = ichColonUnchar + 1;
                }
                else if (str[ichScan] == '(')
                {
                    ichScan++;
                    for (; ichScan < ichColonUnchar; ichScan++ )
                    {
                        char ch = str[ichScan];
                        if (char.IsLetterOrDigit(ch)){
                        } else if (ch == ',' || ch == '_'){
                        } else if(char.IsWhiteSpace(ch)){
                        } else {
                            break;
                        }
                    }
                    if (str[ichScan] == ')')
                    {
                        ichScan++;
                        for (; ichScan < ichColonUnchar; ichScan++) {
                            char ch = str[ichScan];
                            if (!char.IsWhiteSpace(ch)) {
                                break;
                            }
                        }
                        if (ichScan == ichColonUnchar) {
                            iChNext = ichColonUnchar + 1;
                        }
                    }
                }
            }
            return str.Substring(ichStart, iChNext - ichStart);
        }

        // skip all leading whitespace
        public void SkipWhitespace()
        {
            // Also skips ';' and the internal newline.
            while (iChNext < str.Length)
            {
                char chT = str[iChNext];
                if (!char.IsWhiteSpace(chT) && chT != INTERNAL_NEWLINE_CHARACTER && chT != ALIAS_NEWLINE_CHARACTER)
                    break;
                iChNext++;
            }
        }

        // take all the stuff until the next EOL
        public string StrRestOfLine()
        {
            // trim leading whitespace
            int ichMic = iChNext;
            // State flags: inside quotes, non-space seen, after a backslash, and where a "//"
            // begins.
            bool fStr = false;
            bool fNotSpace = false;
            bool fEscape = false;
            int ichMicCommentCandidate = -1;
            // Example: in "say ; wait()" the ';' comes before any text, so the tail is empty and
            // the next command follows. In "say hello; x" the tail is "hello; x".
            for (; iChNext < str.Length; iChNext++)
            {
                char chT = str[iChNext];
                if (chT == '\n' || chT == INTERNAL_NEWLINE_CHARACTER)
                    break;
                else if (!fNotSpace && chT == ALIAS_NEWLINE_CHARACTER)
                {
                    ichMic = iChNext;
                    break;
                }
                else if (fEscape)
                    fEscape = false;
                else if (fStr)
                {
                    if (chT == '"')
                        fStr = false;
                }
                else
                {
                    if (!char.IsWhiteSpace(chT))
                        fNotSpace = true;
                    switch (chT)
                    {
                    case '"':
                        fStr = true;
                        break;
                    case '/':
                        // A "//" outside quotes starts a comment, which is left out of the
                        // returned text.
                        if(ichMicCommentCandidate < 0 && iChNext > 0 && str[iChNext-1] == '/')
                        {
                            ichMicCommentCandidate = iChNext-1;
                        }
                        break;
                    case '\\':
                        fEscape = true;
                        break;
                    default:
                        break;
                    }
                }
            }

            // The text up to any comment is trimmed, unquoted and escape-expanded; an empty result
            // becomes null.
            if(iChNext != ichMic)
            {
                int iChNextComment = ichMicCommentCandidate >= 0 ? ichMicCommentCandidate : iChNext;
                string str2 = str.Substring(ichMic, iChNextComment - ichMic).Trim();
                str2 = StrProcessEscapementAndQuoting(str2);
                if(str2.Length == 0)
                {
                    str2 = null;
                }
                // Moves the cursor past the line break(s) to the next command.
                SkipWhitespace();
                return str2;
            } else {
                SkipWhitespace();
                return null;
            }
        }

        /// <summary>
        /// ';' becomes the internal newline so alias commands split like lines. Returns the end
        /// index of the inserted text, which becomes ichLimAlias.
        /// </summary>
        public int IchPushBackAlias(string strAlias)
        {
            string strAlias2 = strAlias.Replace(ALIAS_NEWLINE_CHARACTER, INTERNAL_NEWLINE_CHARACTER);
            str = str.Insert(iChNext, strAlias2);
            return iChNext + strAlias2.Length;
        }

        /// <summary>
        /// Replaces every '*' in the template with the arguments joined by ','. The ';' conversion
        /// runs on the template before the substitution, so a ';' inside an argument is kept.
        /// </summary>
        public int IchPushBackFunc(List<string> aryStr, int iStr0 = 0)
        {
            // concatenate all function parameters and push them on the stack with the *
            // replacing ALIAS_NEWLINE_CHARACTER with INTERNAL_NEWLINE_CHARACTER to ensure
            // multiple commands per line function properly

            string strParams = string.Join(",", aryStr.ToArray(), iStr0+1, aryStr.Count - iStr0 - 1);
            string strFunc = aryStr[iStr0].Replace(ALIAS_NEWLINE_CHARACTER, INTERNAL_NEWLINE_CHARACTER)
                                          .Replace("*", strParams);
            str = str.Insert(iChNext, strFunc);
            return iChNext + strFunc.Length;
        }


        /// <summary>
        /// The working text; it grows as alias text is spliced in, so it can differ from the input.
        /// </summary>
        public string str;
        public int iChNext;
        int iChLastLineScan;
        int nLine;
        /// <summary>
        /// Last error message; null while the parse is error-free.
        /// </summary>
        public string strError;
        static Stack<char> s_stackChExpect = new Stack<char>();
    }

    /// <summary>
    /// Shared by every parse; it is replaced at each label and disposed when a parse ends.
    /// </summary>
    static Lc s_lcParse;
};
