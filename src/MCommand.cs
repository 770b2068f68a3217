/*
 * Represents one parsed script command: an opcode, its raw argument strings, and optional child
 * and else blocks that form a command tree. Arguments are evaluated on demand. StrArg and NArg
 * expand any leading builtin or script function in the raw text through
 * StrProcessArgFunctionsInternal, then cache the result in parallel arrays until UnresolveArgs
 * clears them at the end of each execution. Execute runs control flow (IF, FOR, FOREACH, SWITCH,
 * CALL, GOTO) and state changes directly, and passes presentation commands to the caller's
 * callback. CmdQueuify makes a copy whose arguments are evaluated now, using a per-op format from
 * StrArgInfo. A static counter shared by every instance tracks loop nesting, and CONTINUE and
 * BREAK consult it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class MCommand
{
    /// <summary>
    /// Script keywords, parsed case-insensitively by StringToOp, which upper-cases the text before
    /// Enum.Parse. NOP and INVALID have fixed values and the rest take consecutive values in
    /// declaration order, so inserting a member renumbers every member after it.
    /// </summary>
    public enum Op : byte
    {
        NOP = 0,
        /// <summary>
        /// StringToOp returns this when parsing fails, and ExecuteReally treats it as a no-op.
        /// </summary>
        INVALID = 1,

        LOG,
        TRACKING,

        // scripting
        STOP,
        EXIT,
        GOTO,
        RUNSCRIPT,
        GOMODAL,
        RUNMODAL,
        CALL,
        RETURN,
        IF,
        ELSEIF,
        ELSE,
        NOGUTTERS,
        JUSTIFY,
        INSTANT,
        CLOSEPOPUP,
        FI,
        FOR,
        FOREACH,
        CONTINUE,
        BREAK,
        ROF,
        SWITCH,
        CASE,
        DEFAULT,
        ALIAS,
        UNALIAS,
        
        // extended
        CREATENEWCHARACTER,
        SAVE,
        CONTINUELASTSAVE,
        EXITTOTITLE,
        QUITGAME,
        BUYDLC,
        
        // social
        OPTION,
        SAYOPTION,
        GREYOPTION,
        GRAYOPTION,
        GREYSAYOPTION,
        GRAYSAYOPTION,
        ANYKEYOPTION,
        OPTION_ONCE,				// special subcommand in MC
        SAYOPTION_ONCE,				// special subcommand in MC
        GREYOPTION_ONCE,			// special subcommand in MC
        GRAYOPTION_ONCE,			// special subcommand in MC
        GREYSAYOPTION_ONCE,		// special subcommand in MC
        GRAYSAYOPTION_ONCE,		// special subcommand in MC
        ICONOPTION,
        ICONOPTIONROW,
        DEFAULTOPTION,
        
        // output - dialog
        
        SAY,
        SAYCENTER,
        SAYCENTERED,
        SAYCOLUMN,
        SAYCOLUMNS,
        
        LEFTSAY,
        RIGHTSAY,
        SAYLEFT,
        SAYRIGHT,
        LEFTSPEAK,
        RIGHTSPEAK,
        SPEAKLEFT,
        SPEAKRIGHT,
        
        PICTURE,
        LEFTPICTURE,
        RIGHTPICTURE,
        PICTURELEFT,
        PICTURERIGHT,
        PICTUREROW,

        LEFTPORTRAIT,								// special subcommand in MC
        RIGHTPORTRAIT,								// special subcommand in MC

        CLEAR,
        CLS,
        SETCREDITSPOSITION,
        
        // output - prompt 
        
        PROMPT,
        PROMPTDIALS,
        PROMPTLIST,
        PROMPTYESNO,
        PROMPTOKAY,
        
        // obtained states
        DELFLAG,
        ADDFLAG,
        INCFLAG,
        DELDAILYFLAG,
        ADDDAILYFLAG,
        INCDAILYFLAG,
        REMOVEDAILYFLAGS,
        DELPERMAFLAG,
        ADDPERMAFLAG,
        INCPERMAFLAG,
        GIVEACHIEVEMENT,
        
        ADDEFFECT,
        REMOVEEFFECT,
        REMOVEALLEFFECTS,
        
        ADDSTATE,
        INCSTATE,
        DELSTATE,
        
        ADDITEM,
        REMOVEITEM,
        SHOWICON,
        ADDPROPERTY,
        
        ADDAVAILABLESKILL,
        ADDSKILL,
        REMOVESKILL,
        
        CONSUME,
        MARKUSED,
        
        // trigger time and cutscenes
        ANIMATE,
        ANIMATESNAP,
        ANIMATEFORCE,
        SYNCANIMATION,
        TRIGGERFRAME,
        TRANSITION,

        SOUND,
        PLAYSOUND,
        PLAYSOUNDLOCAL,
        PLAYSOUNDS,
        SETSOUNDPARAM,
        STOPSOUNDS,
        PLAYRUMBLE,
        SCREENSHAKE,
        DISABLEPLAYERINPUT,
        
        REFRESHWAA,
        REFRESHELEMENT,
        CHANGEWAAPROPERTY,
        CHANGEELEMENTPROPERTY,
        REMOVEELEMENTPROPERTY,
        PULLELEMENT,
        
        PUSHRANDOM,
        POPRANDOM,
        CLEARRANDOM,
        
        // combat
        STARTFIGHT,
        CHOOSECOMBATACTION,
        ENDFIGHT,
        DISABLESKILL,
        SUPERDISABLESKILL,
        TARGET,
        ADDACTOR,
        REPLACEACTOR,
        REMOVEACTOR,
        REMOVEELEMENT,
        POPTEXT,
        
        // speech and bubbles
        SPEECHBUBBLE,
        THOUGHTBUBBLE,
        
        WAA,
        WAAFORCE,
        FADE,
        
        SHOWCLASSCHOOSER,
        NPCSTORE,
        ADDNPCSTOREITEM,
        REMOVENPCSTOREITEM,

        // special
        
        QUEUE,
        QUEUEBEAT,
        DELAY,
        BEATDELAY,
        ASIDE,
        ASIDEBEAT,
        ASIDEWAIT,
        RENDEZVOUS,
        FIREPROJECTILE,
        REFIREPROJECTILE,
        FIREBEAM,
        MOVE,
        PATH,
        TELEPORT,
        MOVE3D,				// Duplicated MOVE command with an extra parameter for the Z-axis.
        ANIMOVE,
        PARTICLEBURST,
        RIPPLE,
        WORMHOLE,

        // read only by description callbacks and the parser (MSkill, MItem, MEffect, ScriptParser)
        ALERT, ALERTHOLD, ALERTCHOICE, ALERTCHOICEHOLD, SAYHOLD, SAYCHOICE, SAYCHOICEHOLD,
        PROMPTTEXT, PROMPTNUMBER, PROMPTCHOICE,
        SAYPLAYER, SAYNPC, BARKPLAYER, BARKNPC, ENQUEPLAYER, ENQUENPC,
        SHOWBLUELINE, SHOWGREENLINE, SHOWLINE, SHOWSTAT, SHOWREDLINE, SHOWTITLE, DISPLAYLINE,
    }

    /// <summary>
    /// Result of PartArg. root is the text before a trailing bracket suffix. part is the first
    /// non-numeric item inside the brackets, and offset holds integer items in x, y, z order.
    /// hasPartOrOffset stays false when there is no suffix or it held nothing usable.
    /// </summary>
    public struct PartDescription
    {
        public speedstr     root;

        public bool         hasPartOrOffset;
        public speedstr     part;
        public Vector3      offset;
    }

    /// <summary>
    /// The navigation ops write these into eval-context state before returning Result.Goto. A part
    /// that parses empty is not written, so that key keeps whatever value it had before.
    /// </summary>
    public const string KEY_GOTO_LABEL = "__GOTO_LABEL";
    public const string KEY_GOTO_SCRIPT = "__GOTO_SCRIPT";
    public const string KEY_GOTO_MODAL = "__GOTO_MODAL";
    public const string KEY_EXIT_ARGUMENT = "__EXIT_ARG";
    /// <summary>
    /// StrOptionOnceKey appends the command id to this prefix.
    /// </summary>
    public const string KEY_PREFIX_ONCE = "__once_";
    /// <summary>
    /// Holds the bag used by PUSHRANDOM, poprandom() and CLEARRANDOM. Each change also rewrites
    /// KEY_SIZEOFRANDOM, so scripts can read the bag's size without touching the array.
    /// </summary>
    public const string KEY_PUSHRANDOM_QUEUE = "__PUSHRANDOM_QUEUE";

    public const string KEY_SIZEOFRANDOM = "sizeofrandom";
    public const string KEY_NUM_OPTIONS = "numoptions";
	public const string KEY_LAST_OPTION = "lastoption";
    /// <summary>
    /// Set to the lower-cased op name ("goto", "runscript", "gomodal", "runmodal" or "call") each
    /// time one of those commands runs with a target.
    /// </summary>
    public const string KEY_LAST_NAV_COMMAND = "lastnavcommand";
    
    public const string KEY_PROMPT_RESPONSE = "promptvalue";
    public const string KEY_PROMPT_RESPONSE_INDEX = "dialvalue";
	public const string KEY_PULLELEMENT_ID = "pullelementid";
	public const string KEY_PROJECTILE_ID = "projectileid";

   	/// <summary>
   	/// Number of FOR and FOREACH bodies currently executing. It is static because the CONTINUE or
   	/// BREAK command is a different object from the loop that encloses it, and it must still see
   	/// that a loop is active.
   	/// </summary>
   	static private int s_cLoopsIn = 0;
    /// <summary>
    /// Each new instance pre-increments this in its field initializer, so ids start at 1 and are
    /// unique per construction. CmdQueuify overwrites the copy's id with its source's id.
    /// </summary>
    static private uint s_unIdLast = 0;

    public static bool inAnyLoops { get { return s_cLoopsIn > 0; } }
    void EnterLoop() { ++s_cLoopsIn; }
    /// <summary>
    /// Clamping at zero keeps an extra exit from driving the count negative, which would otherwise
    /// hide the next real loop from inAnyLoops.
    /// </summary>
    void ExitLoop() { --s_cLoopsIn; if (s_cLoopsIn < 0) s_cLoopsIn = 0; }

    // don't put anything in the middle of this.
    public Op op { get; private set; }

    /// <summary>
    /// StrDescribeCommand uses this for log context. A value of zero or less is reported as
    /// unknown.
    /// </summary>
    public int lineNumber { get; set; }

    private uint m_unId = ++s_unIdLast;

    /// <summary>
    /// Set only on copies returned by CmdQueuify. Clear resets it.
    /// </summary>
    public bool isQueuified { get; private set; }

    /// <summary>
    /// Children: the true branch for IF, the loop body for FOR and FOREACH, the CASE and DEFAULT
    /// commands for SWITCH, and the body for CASE and DEFAULT. It stays null until the first
    /// AddCommand call.
    /// </summary>
    List<MCommand> m_aryCmdBlock;
    /// <summary>
    /// Only IF reads this block, and runs it when its condition is false.
    /// </summary>
    List<MCommand> m_aryCmdElseBlock;

    /// <summary>
    /// Raw, unevaluated argument text. The resolution caches below are indexed in step with it.
    /// </summary>
    speedstr[] m_aStrArg;
    /// <summary>
    /// Allocated lazily by ResolveArgs and dropped by UnresolveArgs. A null entry marks a slot that
    /// has not been evaluated in the current cycle.
    /// </summary>
    speedstr[] m_aStrArgResolved;
    /// <summary>
    /// int.MaxValue marks an unevaluated slot. An argument whose value really is int.MaxValue is
    /// therefore re-evaluated on every NArg call.
    /// </summary>
    int[] m_aNArgResolved;
    
    // Constructors
    public MCommand(Op o)
    {
        op = o;
    }
    public MCommand(Op o, speedstr[] aStr)
    {
        op = o;
        m_aStrArg = aStr;
    }
    public MCommand(string o)
        : this(StringToOp(o))
    {
    }

    /// <summary>
    /// Both string constructors go through StringToOp, so an unknown name yields an INVALID command
    /// rather than an exception.
    /// </summary>
    public MCommand(string o, speedstr[] inargs)
        : this(StringToOp(o), inargs)
    {
    }

    /// <summary>
    /// Returns the command to a bare NOP with no arguments or blocks. The id and lineNumber are
    /// kept.
    /// </summary>
    public void Clear()
    {
        op = Op.NOP;
        m_aryCmdBlock = null;
        m_aryCmdElseBlock = null;
        isQueuified = false;

        ClearArgs();
    }
    
    /// <summary>
    /// Grows the array by exactly one per call. It also drops the caches, because their length must
    /// match the argument count the next time ResolveArgs allocates them.
    /// </summary>
    public void AddArg(speedstr str)
    {
        if (m_aStrArg != null)
        {
            Array.Resize(ref m_aStrArg, m_aStrArg.Length + 1);
            m_aStrArg[m_aStrArg.Length - 1] = str;
        }
        else
        {
            m_aStrArg = new speedstr[1];
            m_aStrArg[0] = str;
        }
        
        UnresolveArgs();
    }
    
    /// <summary>
    /// An out-of-range index, or a command with no arguments, is ignored without error. The caches
    /// are dropped, so the replaced slot is re-evaluated on its next read.
    /// </summary>
    public void ReplaceArg(int iStr, speedstr str)
    {
        if (iStr < 0 || m_aStrArg == null || iStr >= m_aStrArg.Length)
            return;

        m_aStrArg[iStr] = str;
        
        UnresolveArgs();
    }

    public void ClearArgs()
    {
        m_aStrArg = null;
        
        UnresolveArgs();
    }

    /// <summary>
    /// Allocates the caches once per resolution cycle and returns early while they exist, so values
    /// stay cached until UnresolveArgs. With no arguments the arrays stay null, and no accessor
    /// reaches them because each one checks against argCount first.
    /// </summary>
    private void ResolveArgs()
    {
        if (m_aStrArg == null || m_aStrArg.Length == 0)
            return;

        if (m_aStrArgResolved != null)
            return;

        int cArg = m_aStrArg.Length;
        m_aStrArgResolved = new speedstr[cArg];
        m_aNArgResolved = new int[cArg];

        for (int iArg = 0; iArg < cArg; iArg++)
        {
            m_aStrArgResolved[iArg] = null;
            m_aNArgResolved[iArg] = int.MaxValue;
        }
    }

    private void UnresolveArgs()
    {
        m_aStrArgResolved = null;
        m_aNArgResolved = null;
    }

    /// <summary>
    /// Reading this property allocates the caches. StrArg, NArg and PartArg rely on their bounds
    /// check against argCount having run first.
    /// </summary>
    public int argCount
    {
        get
        {
            if (m_aStrArg == null)
                return 0;
            ResolveArgs();
            return m_aStrArg.Length;
        }
    }
    
    /// <summary>
    /// Joins the raw text with ", ", without evaluating it. An empty string means no arguments.
    /// </summary>
    public string argChunk
    {
        get
        {
            if (m_aStrArg == null)
                return "";
            
            return string.Join(", ", m_aStrArg);
        }
    }

    /// <summary>
    /// Evaluation for string arguments: builtin and script functions at the front of the text are
    /// expanded, and the result then goes through Madlib.Str.
    /// </summary>
    speedstr StrArg(speedstr strIn)
    {
        return Madlib.Str(StrProcessArgFunctions(strIn));
    }

    /// <summary>
    /// Numeric arguments expand builtin functions only, so a numeric argument never calls a script
    /// function. An "=expr" argument is already turned into numeric text by the expansion step, and
    /// MExpression.Evaluate then reads that text.
    /// </summary>
    int NArg(speedstr strIn)
    {
        return MExpression.Evaluate(StrProcessArgFunctionsBuiltinOnly(strIn));
    }

    bool FArg(speedstr strIn)
    {
        return NArg(strIn) != 0;
    }
    
    /// <summary>
    /// Returns null for an out-of-range index. The first call in a cycle evaluates and caches the
    /// value, and later calls return the cached value until UnresolveArgs runs. If evaluation
    /// yields null, the slot stays unmarked and is evaluated again on the next call.
    /// </summary>
    public speedstr StrArg(int iStr)
    {
        if (iStr < 0 || iStr >= argCount)
            return null;

        speedstr strResolved = m_aStrArgResolved[iStr];
        if (speedstr.IsNull(strResolved))
        {
            strResolved = StrArg(m_aStrArg[iStr]);
            m_aStrArgResolved[iStr] = strResolved;
        }
        return strResolved;
    }

    /// <summary>
    /// Splits an argument such as "hero[head,0,10]" into root "hero", part "head" and offset
    /// (0,10,0). It returns null for an out-of-range index, an empty root or a bracket body that
    /// will not split. The Proffer scope costs nothing here, because Create returns null and a
    /// using statement skips Dispose on null.
    /// </summary>
    public PartDescription? PartArg(int iStr)
    {
        if (iStr < 0 || iStr >= argCount)
            return null;

        using (Proffer.Create("part_arg"))
        {
            speedstr str = StrArg(iStr);

            PartDescription pd;
            pd.root = str;
            pd.hasPartOrOffset = false;
            pd.part = null;
            pd.offset = Vector3.zero;

            // The first '[' starts the suffix. Without one, the whole argument is the root.
            int ichBracket = str.IndexOf('[');
            if (ichBracket < 0)
                return pd;
            int ichCloseBracket = str.LastIndexOf(']');
            // The last ']' must be the final character. Otherwise the text is returned unsplit as
            // a plain root with no part or offset.
            if (ichCloseBracket != str.Length-1)
                return pd;

            pd.root = str.Substring(0, ichBracket).Trim();
            if (speedstr.IsNullOrEmpty(pd.root))
                return null;

            speedstr[] aStr;
            if (!Arguments.FTrySplitArgs(str.Substring(ichBracket + 1, ichCloseBracket - ichBracket - 1), out aStr, ArgumentsStyle.Deluxe))
                return null;

            if (aStr == null || aStr.Length == 0)
                return pd;

            // Counts the axes consumed so far. An integer item fills the next axis: "hero[5,,2]"
            // gives offset (5,0,2), because the empty middle item skips y.
            int iOffset = 0;
            for (int iStr2 = 0; iStr2 < aStr.Length; ++iStr2)
            {
                speedstr strArg = aStr[iStr2];
                int n = 0;
                // Integer items become offsets before any name check, so a purely numeric part
                // name is always read as an offset.
                if (int.TryParse(strArg, out n))
                {
                    pd.offset[iOffset] = n;
                    pd.hasPartOrOffset = true;
                    iOffset++;
                    continue;
                }

                if (string.IsNullOrEmpty(strArg))
                {
                    iOffset++;
                    continue;
                }

                // A name is accepted only before the first number or empty item, and a later name
                // is dropped. If several names come first, each one overwrites part, so the last
                // of them wins.
                if (iOffset > 0)
                {
                    // Out-of-order args not supported.
                    continue;
                }

                pd.part = strArg;
                pd.hasPartOrOffset = true;
            }

            return pd;
        }
    }

    /// <summary>
    /// Returns the unevaluated text. SetPropertyFromArgs uses it to detect a leading '=' before any
    /// expansion happens.
    /// </summary>
    public speedstr StrArgRaw(int iStr)
    {
        if (iStr < 0 || iStr >= argCount)
            return null;
        return m_aStrArg[iStr];
    }

    /// <summary>
    /// Joins the evaluated arguments from iStrFirst onward with bare commas. For arguments a, b, c
    /// and a start of 1 it returns "b,c". A start at or past the end returns null, and the loop
    /// adds nothing after the last argument.
    /// </summary>
    public speedstr StrArgRest(int iStrFirst)
    {
        speedstr str = StrArg(iStrFirst);
        for (int i = iStrFirst+1; i < argCount; ++i)
            str += "," + StrArg(i);
        return str;
    }

    /// <summary>
    /// Same as StrArgRest, but with a space after each comma: "b, c" for the example above.
    /// </summary>
    public speedstr StrArgRestNice(int iStrFirst)
    {
        speedstr str = StrArg(iStrFirst);
        for (int i = iStrFirst+1; i < argCount; ++i)
            str += ", " + StrArg(i);
        return str;
    }
    
    /// <summary>
    /// Returns 0 for an out-of-range index. Otherwise it evaluates through NArg(speedstr) once per
    /// cycle and caches the value, using int.MaxValue as the not-cached mark.
    /// </summary>
    public int NArg(int iStr)
    {
        if (iStr < 0 || iStr >= argCount)
            return 0;
        int nResolved = m_aNArgResolved[iStr];
        if (nResolved == int.MaxValue)
        {
            nResolved = NArg(m_aStrArg[iStr]);
            m_aNArgResolved[iStr] = nResolved;
        }
        return nResolved;
    }
    
    public bool FArg(int iStr)
    {
        return NArg(iStr) != 0;
    }
    
    /// <summary>
    /// Reads a whole number of milliseconds as seconds: an argument of 1500 gives 1.5f. Fractions
    /// below a millisecond cannot be expressed.
    /// </summary>
    public float DtArg(int iStr)
    {
        return (float)(NArg(iStr)) * 0.001f;
    }
    
    /// <summary>
    /// Dialog text is the last argument. strDef is returned when there are no arguments or the last
    /// one evaluates to null or empty.
    /// </summary>
    public string StrArgSay(string strDef = " ")
    {
        if (m_aStrArg == null || m_aStrArg.Length == 0)
            return strDef;
        speedstr str = StrArg(m_aStrArg.Length - 1);
        if (speedstr.IsNullOrEmpty(str))
            return strDef;
        return str;
    }
    
    /// <summary>
    /// For an id of 42 this returns "__once_42". CmdQueuify copies the id, so a queued copy and its
    /// source produce the same key.
    /// </summary>
    public string StrOptionOnceKey()
    {
        return KEY_PREFIX_ONCE + m_unId;
    }
    
    /// <summary>
    /// Appends to the child block and creates the list on first use. The child is stored by
    /// reference, not copied.
    /// </summary>
    public void AddCommand(MCommand c)
    {
        if (m_aryCmdBlock == null)
            m_aryCmdBlock = new List<MCommand>();
        m_aryCmdBlock.Add(c);
    }
    
    public void AddCommandElse(MCommand c)
    {
        if (m_aryCmdElseBlock == null)
            m_aryCmdElseBlock = new List<MCommand>();
        m_aryCmdElseBlock.Add(c);
    }
    
    public int blockSize
    {
        get
        {
            if (m_aryCmdBlock == null)
                return 0;
            return m_aryCmdBlock.Count;
        }
    }
    
    /// <summary>
    /// Returns null when the index is outside the block, including when no block exists.
    /// </summary>
    public MCommand CmdBlock(int iCmd)
    {
        if (iCmd < 0 || iCmd >= blockSize)
            return null;
        return m_aryCmdBlock[iCmd];
    }
    
    public int elseBlockSize
    {
        get
        {
            if (m_aryCmdElseBlock == null)
                return 0;
            return m_aryCmdElseBlock.Count;
        }
    }
    
    public MCommand CmdElseBlock(int iCmd)
    {
        if (iCmd < 0 || iCmd >= elseBlockSize)
            return null;
        return m_aryCmdElseBlock[iCmd];
    }
    
    
    /// <summary>
    /// Picks one top-level, comma-separated choice uniformly in a single pass. The k-th choice
    /// replaces the current pick when Random.Range(0, k), whose upper bound is exclusive, returns
    /// 0. For "a,b,c", c wins with 1/3, b with 1/2·2/3 = 1/3, and a with 1·1/2·2/3 = 1/3. Commas
    /// inside parentheses or quotes do not split. Choices keep their surrounding whitespace.
    /// </summary>
    private static speedstr StrPickOne(speedstr strIn)
    {
        int ich = 0, cch = 0, cChoice = 1;
        int ichChoice = 0;
        int cParen = 0;

        bool fIgnoreThisChar = false, fInQuotes = false;
        int i = 0;
        for (; i < strIn.Length; i++)
        {
            if (fIgnoreThisChar)
            {
                fIgnoreThisChar = false;
                continue;
            }
            char ch = strIn[i];
            if (fInQuotes)
            {
                if (ch == '\"')
                    fInQuotes = false;
                continue;
            }
            if (ch == '\"')
            {
                fInQuotes = true;
                continue;
            }
            
            switch (ch)
            {
            case '(': cParen++; break;
            case ')': cParen--; break;
            case ',':
                if (cParen == 0)
                {
                    if (UnityEngine.Random.Range(0, cChoice) == 0)
                    {
                        ich = ichChoice;
                        cch = i - ich;
                    }
                    cChoice++;
                    ichChoice = i+1;
                }
                break;
            }
            // An unmatched ')' ends the scan, so the final choice stops just before it.
            if (cParen < 0)
            {
                // MNote: can't exit quietly, need to return an error.
                break;
            }
        }
        if (UnityEngine.Random.Range(0, cChoice) == 0)
        {
            ich = ichChoice;
            cch = i - ich;
        }
        return strIn.Substring(ich, cch);
    }

    /// <summary>
    /// Matches "pickone(" at the start, with whitespace allowed before and after the word. It finds
    /// the matching ')' while skipping quoted text, runs the inner text through Madlib.Str, and
    /// replaces the whole string with one choice, dropping anything after the ')'. An unbalanced
    /// call returns false and leaves the string unchanged.
    /// </summary>
    private static bool FTryProcessPickOne(ref speedstr strIn)
    {
        int ichStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "pickone", ichStart, out ichStart))
            return false;
        ichStart = IchSkipWhitespace(strIn, ichStart);
        if (!FTrySkipWord(strIn, "(", ichStart, out ichStart))
            return false;

        int cParen = 0;
        bool fInQuotes = false, fHadBackslash = false;
        int ichEnd = -1;
        for (int ich = ichStart; ich < strIn.Length; ich++)
        {
            if (fHadBackslash)
            {
                fHadBackslash = false;
                continue;
            }
            
            char ch = strIn[ich];

            if (fInQuotes)
            {
                if (ch == '\"')
                    fInQuotes = !fInQuotes;
                continue;
            }
            if (ch == '\"')
            {
                fInQuotes = true;
                continue;
            }
            switch (ch)
            {
            case '(': cParen++; break;
            case ')': cParen--; break;
            }
            
            if (cParen < 0)
            {
                ichEnd = ich;
                break;
            }
        }
        if (ichEnd < 0)
            return false;
        
        strIn = StrPickOne(Madlib.Str(strIn.Substring(ichStart, ichEnd - ichStart)));
        return true;
    }

    /// <summary>
    /// Returns str.Length when only whitespace remains, so callers can compare the result against
    /// the length to test for end of text.
    /// </summary>
    private static int IchSkipWhitespace(speedstr str, int iChStart)
    {
        for (int i = iChStart; i < str.Length; i++)
        {
            if (!char.IsWhiteSpace(str[i]))
                return i;
        }
        return str.Length;
    }
    
    /// <summary>
    /// Case-sensitive prefix match at iChStart. For "pickone(x)" and the word "pickone" at 0,
    /// iChAfter is 7. On failure iChAfter equals iChStart, and an empty strWord never matches.
    /// </summary>
    private static bool FTrySkipWord(speedstr str, string strWord, int iChStart, out int iChAfter)
    {
        int ich = iChStart;
        for (int iChWord = 0; iChWord < strWord.Length; iChWord++)
        {
            if (ich >= str.Length || str[ich] != strWord[iChWord])
            {
                break;
            }
            if (iChWord == strWord.Length - 1)
            {
                iChAfter = ich + 1;
                return true;
            }
            ich++;
        }
        iChAfter = iChStart;
        return false;
    }

    /// <summary>
    /// Accepts "poprandom" or "poprandom()" with optional whitespace and nothing after it. It
    /// removes a random entry by moving the last entry into its slot, so the bag's order is not
    /// preserved. An empty or missing bag yields "none" and leaves the bag and its size untouched.
    /// </summary>
    public static bool FTryProcessPopRandom(ref speedstr strIn)
    {
        int ichStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "poprandom", ichStart, out ichStart))
            return false;
        ichStart = IchSkipWhitespace(strIn, ichStart);
        if (ichStart < strIn.Length)
        {
            if (strIn[ichStart] != '(')
                return false;
            ichStart = IchSkipWhitespace(strIn, ichStart+1);
            if (ichStart == strIn.Length || strIn[ichStart] != ')')
                return false;
            ichStart = IchSkipWhitespace(strIn, ichStart+1);
            if (ichStart < strIn.Length)
                return false;
        }
        
        List<speedstr> aary = MEvalContext.GetStateArray(KEY_PUSHRANDOM_QUEUE);
        if (aary == null || aary.Count == 0)
        {
            strIn = (speedstr)"none";
            return true;
        }

        int idx = UnityEngine.Random.Range(0, aary.Count);
        strIn = aary[idx];
        aary[idx] = aary[aary.Count - 1];
        aary.RemoveAt(aary.Count - 1);
        MEvalContext.SetStateArray(KEY_PUSHRANDOM_QUEUE, aary);
        MEvalContext.SetStateInt(KEY_SIZEOFRANDOM, aary.Count);

        return true;
    }

    /// <summary>
    /// For "translate(greet, Bob)", the key is the text up to the first comma, trimmed ("greet").
    /// The parameter runs to the first ')' after that comma, untrimmed (" Bob"). Both pass through
    /// Madlib.Str. Nested parentheses are not tracked, and anything after the ')' is dropped.
    /// </summary>
    public static bool FTryProcessTranslate(ref speedstr strIn)
    {
        int ichLastStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "translate(", ichLastStart, out ichLastStart))
            return false;
        int ichStart = IchSkipWhitespace(strIn, ichLastStart);
        int ichComma = strIn.IndexOf(',', ichStart);
        if (ichComma < 0)
            return false;
        int ichEnd = strIn.IndexOf(')', ichComma);
        if (ichEnd < 0)
            return false;

        speedstr strKey = Madlib.Str(strIn.Substring(ichStart, ichComma - ichStart).Trim());
        speedstr strParam = Madlib.Str(strIn.Substring(ichComma+1, ichEnd - (ichComma+1)));

        strIn = MLanguage.TranslateString(strKey, strParam);
        
        return true;
    }

    /// <summary>
    /// Replaces the call with the namespace's data keys joined by commas, or "" when it has none.
    /// It returns false, leaving the text unchanged, when the namespace is not found. The scan for
    /// the closing ')' starts one character past the name's first character and ignores quotes.
    /// Trailing text is dropped.
    /// </summary>
    public static bool FTryProcessGetNames(ref speedstr strIn)
    {
        int ichLastStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "getnames(", ichLastStart, out ichLastStart))
            return false;
        int ichStart = IchSkipWhitespace(strIn, ichLastStart);
        
        int ichEnd = ichStart + 1;
        int cParen = 1;
        while (ichEnd < strIn.Length)
        {
            switch (strIn[ichEnd])
            {
            case '(': cParen++; break;
            case ')': cParen--; break;
            }
            if (cParen == 0)
                break;
            ichEnd++;
        }
        if (ichEnd >= strIn.Length)
            return false;
        
        MData dataValues;
        if (!MEvalContext.FTryGetNamespace(Madlib.Str(strIn.Substring(ichStart, ichEnd - ichStart)), false, out dataValues))
            return false;
        if (dataValues == null)
            return false;

        using (var enumerator = dataValues.GetDataKeys().GetEnumerator())
        {
            if (!enumerator.MoveNext())
            {
                strIn = (speedstr)"";
                return true;
            }

            var strbldr = new StringBuilder(enumerator.Current);
            while (enumerator.MoveNext())
            {
                strbldr.Append(',');
                strbldr.Append(enumerator.Current);
            }

            strIn = (speedstr) strbldr.ToString();
        }
        return true;
    }

    /// <summary>
    /// The arguments are strreplace(search, replacement, subject). It replaces every
    /// non-overlapping match from left to right: strreplace(a, o, banana) gives "bonono". Fewer
    /// than three arguments, or an empty search, returns false. An empty subject gives "". Extra
    /// arguments are ignored.
    /// </summary>
    public static bool FTryProcessStrReplace(ref speedstr strIn)
    {
        int ichLastStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "strreplace(", ichLastStart, out ichLastStart) &&
            !FTrySkipWord(strIn, "str_replace(", ichLastStart, out ichLastStart))
            return false;
        int ichStart = IchSkipWhitespace(strIn, ichLastStart);

        int ichEnd = ichStart + 1;
        int cParen = 1;
        while (ichEnd < strIn.Length)
        {
            switch (strIn[ichEnd])
            {
            case '(': cParen++; break;
            case ')': cParen--; break;
            }
            if (cParen == 0)
                break;
            ichEnd++;
        }
        if (ichEnd >= strIn.Length)
            return false;

        speedstr[] aStrArgs;
        if (!Arguments.FTrySplitArgs(strIn.Substring(ichStart, ichEnd - ichStart), out aStrArgs, ArgumentsStyle.Deluxe))
            return false;
        if (aStrArgs.Length != 3)
        {
            if (aStrArgs.Length < 3)
                return false;
        }

        if (speedstr.IsNullOrEmpty(aStrArgs[2]))
        {
            strIn = (speedstr)"";
            return true;
        }
        
        if (speedstr.IsNullOrEmpty(aStrArgs[0]))
            return false;

        int ichNext = aStrArgs[2].IndexOf(aStrArgs[0]);
        if (ichNext < 0)
        {
            strIn = aStrArgs[2];
            return true;
        }

        StringBuilder strbldr = new StringBuilder();
        ichStart = 0;
        while (ichNext >= 0)
        {
            if (ichNext > ichStart)
                strbldr.Append(aStrArgs[2].Substring(ichStart, ichNext - ichStart));
            strbldr.Append(aStrArgs[1]);
            ichStart = ichNext + aStrArgs[0].Length;
            ichNext = aStrArgs[2].IndexOf(aStrArgs[0], ichStart);
        }   
        if (ichStart < aStrArgs[2].Length)
            strbldr.Append(aStrArgs[2].Substring(ichStart));
        
        strIn = (speedstr)strbldr.ToString();
        return true;
    }

    /// <summary>
    /// The arguments are strslice(text, start[, length]). start and length are evaluated by
    /// MExpression. A negative start becomes 0, a start at or past the end gives "", a length of
    /// zero or less gives "", and a length past the end is cut short. For example
    /// strslice(hello,1,3) gives "ell", strslice(hello,-2) gives "hello" and strslice(hello,3,10)
    /// gives "lo".
    /// </summary>
    public static bool FTryProcessStrSlice(ref speedstr strIn)
    {
        int ichLastStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "strslice(", ichLastStart, out ichLastStart) &&
            !FTrySkipWord(strIn, "str_slice(", ichLastStart, out ichLastStart))
            return false;
        int ichStart = IchSkipWhitespace(strIn, ichLastStart);

        int ichEnd = ichStart + 1;
        int cParen = 1;
        while (ichEnd < strIn.Length)
        {
            switch (strIn[ichEnd])
            {
            case '(': cParen++; break;
            case ')': cParen--; break;
            }
            if (cParen == 0)
                break;
            ichEnd++;
        }
        if (ichEnd >= strIn.Length)
            return false;

        speedstr[] aStrArgs;
        if (!Arguments.FTrySplitArgs(strIn.Substring(ichStart, ichEnd - ichStart), out aStrArgs, ArgumentsStyle.Deluxe))
            return false;

        if (aStrArgs.Length < 2 || aStrArgs.Length > 3)
        {
            if (aStrArgs.Length < 2)
                return false;
        }

        speedstr str = aStrArgs[0];

        int ichStartOut = MExpression.Evaluate(aStrArgs[1]);
        if (ichStartOut < 0)
            ichStartOut = 0;

        if (ichStartOut >= str.Length)
        {
            strIn = (speedstr)"";
            return true;
        }

        int cchOut = aStrArgs.Length > 2 ? MExpression.Evaluate(aStrArgs[2]) : str.Length - ichStartOut;
        if (cchOut < 0)
        {
            strIn = (speedstr)"";
            return true;
        }
        if (cchOut == 0)
        {
            strIn = (speedstr)"";
            return true;
        }
        if (ichStartOut + cchOut > str.Length)
            cchOut = str.Length - ichStartOut;

        strIn = str.Substring(ichStartOut, cchOut);
        return true;
    }

    /// <summary>
    /// The text between the parentheses goes to SoundPlayer.NGetParameter unevaluated, and the call
    /// is replaced by the returned integer as text.
    /// </summary>
    private static bool FTryProcessSoundParam(ref speedstr strIn)
    {
        int ichLastStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "soundparam(", ichLastStart, out ichLastStart))
            return false;
        int ichStart = IchSkipWhitespace(strIn, ichLastStart);
        
        int ichEnd = ichStart+1;
        int cParen = 1;
        while (ichEnd < strIn.Length)
        {
            switch (strIn[ichEnd])
            {
            case '(': cParen++; break;
            case ')': cParen--; break;
            }
            if (cParen == 0)
                break;
            ichEnd++;
        }
        if (ichEnd >= strIn.Length)
            return false;
        
        int v = SoundPlayer.NGetParameter(strIn.Substring(ichStart, ichEnd - ichStart));
        strIn = (speedstr)v.ToString();
        
        return true;
    }

    /// <summary>
    /// Only matches "getsavenames()" with nothing between the parentheses. It joins the save file
    /// names with commas, or uses "" when there are none. Unlike the other rewriters, it keeps any
    /// text after the ')' verbatim, including the whitespace before it, so "getsavenames() x" gives
    /// the names followed by " x".
    /// </summary>
    private static bool FTryProcessGetSaveNames(ref speedstr strIn)
    {
        int ichLastStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "getsavenames(", ichLastStart, out ichLastStart))
            return false;
        
        // assert whitespace is zero and there are no args
        if (!FTrySkipWord(strIn, ")", ichLastStart, out ichLastStart))
            return false;
        
        string strNames;
        string[] astrNames = SavedGame.AstrGetSaveFileList();
        if (astrNames == null || astrNames.Length == 0)
        {
            strNames = "";
        }
        else
        {
            strNames = string.Join(",", astrNames);
        }
        
        // see if there's more stuff at the end
        
        int ichPrev = ichLastStart;
        int ichStart = IchSkipWhitespace(strIn, ichLastStart);
        if (ichStart < strIn.Length)
        {
            strNames += strIn.Substring(ichPrev);           
        }
        
        strIn = (speedstr)strNames;
        return true;
    }

    /// <summary>
    /// The form is filter(list..., it, expr). Every argument before the last two is split on
    /// commas. Each item is stored in state under the name 'it', and it is kept when expr, with '#'
    /// turned into '$', evaluates nonzero. Kept items are joined with commas in their original
    /// order, and no matches give "". The variable is left holding the last item tested.
    /// </summary>
    public static bool FTryProcessFilter(ref speedstr strIn)
    {
        speedstr str = strIn.Trim();
        int ichArgs;
        if (!FTrySkipWord(strIn, "filter(", 0, out ichArgs))
            return false;
        if (!str.EndsWith(')'))
            return false;

        speedstr[] aArgs;
        if (!Arguments.FTrySplitArgs(str.Substring(ichArgs, str.Length - ichArgs - 1), out aArgs, ArgumentsStyle.Deluxe))
            return false;
        if (aArgs == null || aArgs.Length < 3)
            return false;

        speedstr strFilter = aArgs[aArgs.Length - 1].Replace("#", "$");
        speedstr strIt = aArgs[aArgs.Length - 2];

        StringBuilder strbldr = null;
        for (int iArg = 0; iArg < (aArgs.Length - 2); iArg++)
        {
            string str2 = aArgs[iArg];
            int ichArgStart = 0, ichArgEnd;
            while (true)
            {
                ichArgEnd = str2.IndexOf(',', ichArgStart);
                speedstr strArg;
                if (ichArgEnd < 0)
                {
                    strArg = (speedstr)str2.Substring(ichArgStart);
                }
                else
                {
                    strArg = (speedstr)str2.Substring(ichArgStart, ichArgEnd - ichArgStart);
                }

                MEvalContext.SetStateString(strIt, strArg);
                int nResult = MExpression.Evaluate(strFilter);
                if (nResult != 0)
                {
                    if (strbldr == null)
                        strbldr = new StringBuilder();
                    else
                        strbldr.Append(',');
                    strbldr.Append(strArg);
                }
                
                if (ichArgEnd < 0)
                    break;
                ichArgStart = ichArgEnd + 1;
            }
        }

        if (strbldr != null)
            strIn = (speedstr)strbldr.ToString();
        else
            strIn = (speedstr) "";
        return true;
    }

    /// <summary>
    /// Treats the whole string as name(args) followed only by whitespace. The name may contain
    /// letters, digits, '_', '-' and '.', and its last dot splits namespace from label:
    /// "inv.count(sword)" calls label "count" in "inv" with one argument. OK, Stop and Exit results
    /// count as success, and a null result becomes "". Any other result returns false and leaves
    /// the text unchanged.
    /// </summary>
    private static bool FTryCallFunction(ref speedstr strIn)
    {
        int ichParen = strIn.IndexOf('(');
        if (ichParen < 0)
            return false;
        int ichEnd = strIn.LastIndexOf(')');
        if (ichEnd < ichParen)
            return false;
        
        if (IchSkipWhitespace(strIn, ichEnd + 1) < strIn.Length)
            return false;

        speedstr strName = strIn.Substring(0, ichParen).Trim();
        if (speedstr.IsNullOrEmpty(strName))
            return false;
        for (int i = 0; i < strName.Length; ++i)
        {
            char ch = strName[i];
            if (ch == '_' || ch == '-' || ch == '.' || char.IsLetterOrDigit(ch))
                continue;
            return false;
        }

        int ichDot = strIn.LastIndexOf('.', ichParen);
        speedstr strNamespace, strLabel;
        if (ichDot > 0)
        {
            strNamespace = strIn.Substring(0, ichDot);
            strLabel = strIn.Substring(ichDot + 1, ichParen - ichDot - 1);
        }
        else
        {
            strNamespace = null;
            strLabel = strIn.Substring(0, ichParen);
        }

        speedstr[] aStrArg;
        if (!Arguments.FTrySplitArgs(strIn, ichParen+1, ichEnd, out aStrArg, ArgumentsStyle.Deluxe))
            return false;
        
        speedstr strResult;
        Result result = ScriptContext.CallFunctionNoErrors(strNamespace, strLabel, aStrArg, out strResult);
        switch (result)
        {
            case Result.OK:
            case Result.Stop:
            case Result.Exit:
            {
                if (speedstr.IsNull(strResult))
                    strIn = (speedstr) "";
                else
                    strIn = strResult;
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Used by StrArg: all builtin rewriters, then script function calls.
    /// </summary>
    public static speedstr StrProcessArgFunctions(speedstr strOrig)
    {
        return StrProcessArgFunctionsInternal(strOrig, true, true);
    }

    /// <summary>
    /// Used by NArg, so a numeric argument never runs a script function.
    /// </summary>
    public static speedstr StrProcessArgFunctionsBuiltinOnly(speedstr strOrig)
    {
        return StrProcessArgFunctionsInternal(strOrig, true, false);
    }

    /// <summary>
    /// Skips the builtin rewriters and tries only a whole-string script function call.
    /// </summary>
    public static speedstr StrProcessArgFunctionsScriptOnly(speedstr strOrig)
    {
        return StrProcessArgFunctionsInternal(strOrig, false, true);
    }

    /// <summary>
    /// Everything between "madlib(" and the last ')' in the string goes through Madlib.Str, and
    /// text after that ')' is dropped. A string with no ')' anywhere is rejected before the name is
    /// checked.
    /// </summary>
    static bool FTryProcessMadlib(ref speedstr strIn)
    {
        int ichEnd = strIn.LastIndexOf(')');
        if(ichEnd < 0)
            return false;
        
        int ichStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, "madlib", ichStart, out ichStart))
            return false;
        ichStart = IchSkipWhitespace(strIn, ichStart);
        if (!FTrySkipWord(strIn, "(", ichStart, out ichStart))
            return false;
        
        speedstr strParam = strIn.Substring(ichStart, ichEnd - ichStart);
        strIn = Madlib.Str(strParam);
        return true;
    }

    /// <summary>
    /// Uses FTryFindFunction, so text after the closing parenthesis is kept: "tolower(ABC) def"
    /// becomes "abc def". The parameter goes through Madlib.Str before it is lowered.
    /// </summary>
    static bool FTryProcessToLower(ref speedstr strIn)
    {
        int ichParamStart, cchParam, ichRest;
        if (!FTryFindFunction(strIn, "tolower", out ichParamStart, out cchParam, out ichRest))
            return false;

        speedstr strParam = Madlib.Str(strIn.Substring(ichParamStart, cchParam));
        speedstr strSub = strParam.ToLower();

        if (ichRest < 0)
        {
            strIn = strSub;
        }
        else
        {
            strIn = strSub + strIn.Substring(ichRest);
        }

        return true;
    }

    /// <summary>
    /// Mirrors FTryProcessToLower, upper-casing instead.
    /// </summary>
    static bool FTryProcessToUpper(ref speedstr strIn)
    {
        int ichParamStart, cchParam, ichRest;
        if (!FTryFindFunction(strIn, "toupper", out ichParamStart, out cchParam, out ichRest))
            return false;

        speedstr strParam = Madlib.Str(strIn.Substring(ichParamStart, cchParam));
        speedstr strSub = strParam.ToUpper();

        if (ichRest < 0)
        {
            strIn = strSub;
        }
        else
        {
            strIn = strSub + strIn.Substring(ichRest);
        }

        return true;
    }

    /// <summary>
    /// Finds strFunction followed by '(' and its matching ')', and is aware of quotes and backslash
    /// escapes. For "toupper(a(b)) x", iChParam is 8, cChParam is 4 (the text "a(b)") and iChRest
    /// is 13. iChRest stays -1 when only whitespace follows the ')'. An unbalanced call returns
    /// false.
    /// </summary>
    static bool FTryFindFunction(speedstr strIn, string strFunction, out int iChParam, out int cChParam, out int iChRest)
    {
        iChParam = -1;
        cChParam = 0;
        iChRest = -1;

        int ichParseStart = IchSkipWhitespace(strIn, 0);
        if (!FTrySkipWord(strIn, strFunction, ichParseStart, out ichParseStart))
            return false;

        ichParseStart = IchSkipWhitespace(strIn, ichParseStart);
        if (!FTrySkipWord(strIn, "(", ichParseStart, out ichParseStart))
            return false;
        
        
        int ichParseEnd = ichParseStart;
        
        // ugh, so iffy, just accept nesting for the sake of my sanity
        bool fInQuotes = false;
        bool fSkipNextChar = false;
        int cParen = 0;
        while (ichParseEnd < strIn.Length)
        {
            if (!fSkipNextChar)
            {
                char ch = strIn[ichParseEnd];
                if (fInQuotes)
                {
                    switch (ch)
                    {
                        case '\"':
                            fInQuotes = false;
                            break;
                    }
                }
                else
                {
                    switch (ch)
                    {
                        case '\\':
                            fSkipNextChar = true;
                            break;
                        case '\"':
                            fInQuotes = true;
                            break;
                        case '(':
                            cParen++;
                            break;
                        case ')':
                            cParen--;
                            break;
                    }
                    
                    if (cParen < 0)
                        break;
                }
            }
            else
            {
                fSkipNextChar = false;
            }
            ichParseEnd++;
        }
        if (cParen >= 0)
            return false;

        iChParam = ichParseStart;
        cChParam = ichParseEnd - ichParseStart;
        ichParseEnd++;
        int ichParseStart2 = IchSkipWhitespace(strIn, ichParseEnd);
        if (ichParseStart2 < strIn.Length)
        {
            iChRest = ichParseEnd;
        }

        return true;
    }

    /// <summary>
    /// A leading '=' marks the argument as math: it is stripped, functions are expanded, and the
    /// result is replaced by the text of MExpression.Evaluate. Each pass tries the rewriters in a
    /// fixed order and restarts after any success, so output that forms a new call is expanded too.
    /// For example, "tolower(pickone(A,B))" becomes "pickone(a,b)" and then "a" or "b". Every
    /// rewriter only matches at the start of the text.
    /// </summary>
    private static speedstr StrProcessArgFunctionsInternal(speedstr strOrig, bool fAllowBuiltinFunctions, bool fAllowScriptFunctions)
    {
        speedstr strArg = strOrig;
        if (speedstr.IsNullOrEmpty(strArg))
            return strArg;
        
        // MNote: this is way slow, so much so that we shouldn't bother and instead compile the command line.
        
        int ichStart = IchSkipWhitespace(strArg, 0);
        if (ichStart >= strArg.Length)
            return strArg;
        
        bool fHasMath = false;
        if (strArg[ichStart] == '=')
        {
            fHasMath = true;
            strArg = strArg.Substring(ichStart + 1);
        }

        // Capped at 101 passes, so results that keep matching a rewriter cannot loop forever.
        // Builtins are tried before FTryCallFunction, so a builtin name hides a script function
        // with the same name.
        for (int ctProcess = 0; ctProcess <= 100; ctProcess++)
        {
            if (fAllowBuiltinFunctions)
            {
                if (FTryProcessMadlib(ref strArg))
                    continue;
                if (FTryProcessPickOne(ref strArg))
                    continue;
                if (FTryProcessPopRandom(ref strArg))
                    continue;
                if (FTryProcessTranslate(ref strArg))
                    continue;
                if (FTryProcessGetNames(ref strArg))
                    continue;
                if (FTryProcessStrReplace(ref strArg))
                    continue;
                if (FTryProcessStrSlice(ref strArg))
                    continue;
                if (FTryProcessSoundParam(ref strArg))
                    continue;
                if (FTryProcessGetSaveNames(ref strArg))
                    continue;
                if (FTryProcessFilter(ref strArg))
                    continue;
                if (FTryProcessToLower(ref strArg))
                    continue;
                if (FTryProcessToUpper(ref strArg))
                    continue;
            }

            if (fAllowScriptFunctions)
            {
                if (FTryCallFunction(ref strArg))
                    continue;
            }
            
            break;
        }

        if (fHasMath)
        {
            strArg = MExpression.Evaluate(strArg).ToString();
        }
        
        return strArg;
    }
    
    
    public static string StrDescribeCommand(object o)
    {
        MCommand command = o as MCommand;
        if (command == null)
            return "in an unknown command";

        string stLine;
        if (command.lineNumber > 0)
            stLine = " at line " + command.lineNumber;
        else
            stLine = " (line number unknown)";
        return "in command " + command.ToStringBrief() + stLine;
    }

    /// <summary>
    /// Created once, because converting the method group at each Execute call would allocate a new
    /// delegate every time.
    /// </summary>
    private static MLog.StrGetContext s_desccommand = new MLog.StrGetContext(StrDescribeCommand);
    
    /// <summary>
    /// Child commands in IF, loop and SWITCH bodies are run through Execute rather than
    /// ExecuteReally, so each one gets its own scope built from s_desccommand and that child.
    /// </summary>
    public Result Execute(Action<MCommand> callback)
    {
        using (Lc.FuncOf<MCommand>(s_desccommand, this))
        {
            return ExecuteReally(callback);
        }
    }
    
    /// <summary>
    /// Dispatches on op with a default result of OK. Every path reaches the UnresolveArgs call at
    /// the end, so cached argument values never outlive one execution, and the next run
    /// re-evaluates them against current state. Ops not handled here are passed to callback
    /// unchanged, and the callback reads its own arguments through the public accessors.
    /// </summary>
    private Result ExecuteReally(Action<MCommand> callback)
    {
        Result resultT = Result.OK;
        switch (op)
        {
        // The hit count defaults to 1 when only the key is given.
        case Op.TRACKING:
            {
                if (argCount >= 1)
                {
                    string strKey = StrArg(0);
                    int cHits = argCount > 1 ? NArg(1) : 1;
                    Tracking.Log(strKey, cHits);
                }
            } break;
        case Op.STOP:
            {
                resultT = Result.Stop;
            } break;
        // The optional argument is stored under KEY_EXIT_ARGUMENT before Result.Exit is returned
        // to end execution.
        case Op.EXIT:
            {
                if (argCount > 0)
                    MEvalContext.SetStateString(KEY_EXIT_ARGUMENT, StrArg(0));
                resultT = Result.Exit;
            } break;
        // With two arguments they are the script and the label. One argument is split at its first
        // dot: "town.gate" gives script "town" and label "gate". Without a dot, GOTO and GOMODAL
        // treat it as a label and RUNSCRIPT and RUNMODAL treat it as a script. With three or more
        // arguments only the first is read, as in the one-argument form.
        case Op.GOTO:
        case Op.RUNSCRIPT:
        case Op.GOMODAL:
        case Op.RUNMODAL:
            {
                if (argCount == 0)
                {
                    resultT = Result.Stop;
                }
                else
                {   
                    string strScript = null, strArg = null;
                    if (argCount == 2)
                    {
                        strScript = StrArg(0);
                        strArg = StrArg(1);
                    }
                    else
                    {
                        string strScriptArg = (string)StrArg(0);
                        int ichDot = strScriptArg.IndexOf('.');
                        if (ichDot >= 0)
                        {
                            strScript = strScriptArg.Substring(0, ichDot);
                            strArg = strScriptArg.Substring(ichDot + 1);
                        }
                        else if (op == Op.GOTO || op == Op.GOMODAL)
                        {
                            strArg = strScriptArg;
                        }
                        else
                        {
                            strScript = strScriptArg;
                        }
                    }
                    if (!string.IsNullOrEmpty(strScript))
                        MEvalContext.SetStateString(KEY_GOTO_SCRIPT, strScript);
                    if (!string.IsNullOrEmpty(strArg))
                        MEvalContext.SetStateString(KEY_GOTO_LABEL, strArg);
                    
                    // The modal variants also set KEY_GOTO_MODAL before Result.Goto is returned.
                    if (op == Op.GOMODAL || op == Op.RUNMODAL)
                        MEvalContext.SetStateBool(KEY_GOTO_MODAL, true);
                    MEvalContext.SetStateString(KEY_LAST_NAV_COMMAND, op.ToString().ToLower());

                    resultT = Result.Goto;
                }
            } break;
        // The first argument is [namespace.]label, split at its first dot, and the remaining
        // arguments are evaluated as strings. OK and Stop map to OK, so a RETURN or STOP inside
        // the function ends only the function. FailInternal becomes FailScript, and other results
        // such as Goto or Exit pass up to the enclosing block.
        case Op.CALL:
            {
                if (argCount == 0)
                {
                    resultT = Result.Stop;
                    break;
                }

                string strNamespace = null;
                string strLabel = (string) StrArg(0);
                string[] aStrArgs = null;

                int ichDot = strLabel.IndexOf('.');
                if (ichDot >= 0)
                {
                    strNamespace = strLabel.Substring(0, ichDot);
                    strLabel = strLabel.Substring(ichDot + 1);
                }

                if (argCount > 1)
                {
                    aStrArgs = new string[argCount - 1];
                    for (int i = 1; i < argCount; i++)
                    {
                        aStrArgs[i - 1] = StrArg(i);
                    }
                }

                // The caches are cleared before the call, so if the call executes this same
                // command again, that run evaluates its arguments fresh.
                UnresolveArgs();
                MEvalContext.SetStateString(KEY_LAST_NAV_COMMAND, op.ToString().ToLower());
                string strResult;
                Result r = ScriptContext.CallFunction(strNamespace, strLabel, aStrArgs, out strResult);
                switch (r)
                {
                    case Result.OK:
                    case Result.Stop:
                        resultT = Result.OK;
                        break;
                    case Result.FailInternal:
                        resultT = Result.FailScript;
                        break;
                    default:
                        resultT = r;
                        break;
                }
            } break;
        // Stop ends the rest of the enclosing block. CALL turns that Stop back into OK for its
        // caller, and FTryCallFunction accepts it as success.
        case Op.RETURN:
            {
                if (argCount > 0)
                    MEvalContext.PushReturn(StrArg(0));
                resultT = Result.Stop;
            } break;
        // The condition is evaluated numerically and any nonzero value counts as true. The chosen
        // branch stops at its first non-OK result and returns that result, so Continue, Break,
        // Stop, Exit and Goto reach the enclosing loop or block.
        case Op.IF:
            {
                if (argCount != 0)
                {
                    bool fTrue = FArg(0);
                    UnresolveArgs();
                    if(fTrue)
                    {
                        // if
                        if (m_aryCmdBlock != null)
                        {
                            for (int i = 0; i < m_aryCmdBlock.Count; i++)
                            {
                                resultT = m_aryCmdBlock[i].Execute(callback);
                                if(resultT != Result.OK)
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // else
                        if (m_aryCmdElseBlock != null)
                        {
                            for (int i = 0; i < m_aryCmdElseBlock.Count; i++)
                            {
                                resultT = m_aryCmdElseBlock[i].Execute(callback);
                                if(resultT != Result.OK)
                                    break;
                            }
                        }
                    }
                }
            } break;
        case Op.FOR:
            {
                if (argCount != 0)
                {
                    // With more than one argument, the first is a variable name unless, once
                    // evaluated, it starts with a digit or a '-' followed by a digit. An empty
                    // first argument is consumed and the name stays "i". A single argument is
                    // always the count, so for(j) counts to the value of j in "i".
                    string strVariable = "i";
                    int argBias = 0;
                    if (argCount > 1)
                    {
                        //check if first arg is a number or variable name
                        string stParam = StrArg(0);
                        if (string.IsNullOrEmpty(stParam))
                        {
                            argBias += 1;
                        }
                        else if (!Char.IsDigit(stParam[0]) && !(stParam.Length > 1 && stParam[0] == '-' && Char.IsDigit(stParam[1])))
                        {
                            argBias += 1;
                            strVariable = stParam;
                        }
                    }
                    
                    // default values
                    int nStart = 0, nEnd = 0, nStep = 1;
                    // for(n) runs 0 to n-1. for(a,b) steps by +1, or by -1 when a > b. The end is
                    // exclusive in both directions, so for(3,0) gives 3, 2, 1.
                    if (argCount - argBias == 1)
                    {
                        nEnd = NArg(argBias);
                    }
                    else
                    {
                        nStart = NArg(argBias);
                        nEnd = NArg(argBias + 1);
                        if (argCount - argBias > 2)
                        {
                            nStep = NArg(argBias + 2);
                            // When the step's sign disagrees with the direction, start and end are
                            // swapped. for(i,5,0,2) becomes 0 to 5 with step 2, giving i = 0, 2,
                            // 4.
                            if ((nStep > 0) != (nStart < nEnd))
                            {
                                int temp = nStart;
                                nStart = nEnd;
                                nEnd = temp;
                            }
                        }
                        else if (nStart > nEnd)
                        {
                            nStep = -1;
                        }
                        else
                        {
                            nStep = 1;
                        }
                    }

                    // A zero step runs nothing and leaves the loop variable untouched.
                    if (nStep != 0)
                    {
                        // The loop variable's previous value is saved here and restored after the
                        // loop, or removed if it did not exist, so nested loops and callers keep
                        // their own "i".
                        string strSavedVariable = MEvalContext.GetStateString(strVariable);
                        try
                        {
                            // EnterLoop sits inside the try so that the finally block balances it
                            // with ExitLoop even if a body command throws.
                            EnterLoop();
                            UnresolveArgs();
                            if (nStep > 0)
                            {
                                for (int i = nStart; i < nEnd; i += nStep)
                                {
                                    MEvalContext.SetStateInt(strVariable, i);
                                    if (m_aryCmdBlock != null)
                                    {
                                        for (int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
                                        {
                                            resultT = m_aryCmdBlock[iCmd].Execute(callback);
                                            if (resultT != Result.OK)
                                                break;
                                        }
                                    }
                                
                                    // Continue moves to the next iteration. Break also leaves the
                                    // loop and is turned into OK below. Any other non-OK result
                                    // (Stop, Exit, Goto) ends the loop and passes up.
                                    if (resultT == Result.Continue)
                                    {
                                        resultT = Result.OK;
                                    }
                                    else if (resultT != Result.OK)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                for (int i = nStart; i > nEnd; i += nStep)
                                {
                                    MEvalContext.SetStateInt(strVariable, i);
                                    if (m_aryCmdBlock != null)
                                    {
                                        for (int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
                                        {
                                            resultT = m_aryCmdBlock[iCmd].Execute(callback);
                                            if (resultT != Result.OK)
                                                break;
                                        }
                                    }
                                
                                    if (resultT == Result.Continue)
                                    {
                                        resultT = Result.OK;
                                    }
                                    else if (resultT != Result.OK)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (resultT == Result.Break)
                                resultT = Result.OK;
                        }
                        finally
                        {
                            ExitLoop();
                        }

                        if (strSavedVariable != null)
                            MEvalContext.SetStateString(strVariable, strSavedVariable);
                        else
                            MEvalContext.RemoveState(strVariable);
                    }
                }
            } break;
        case Op.FOREACH:
            {
                // The form is foreach(var, source) or foreach(var, a, b, c...). With fewer than
                // two arguments or an empty body nothing runs, and the variable is neither saved
                // nor changed.
                if (argCount < 1 || argCount < 2 || m_aryCmdBlock == null || m_aryCmdBlock.Count == 0)
                    break;
                
                string strTarget = StrArg(0);
                string strSavedTarget = MEvalContext.GetStateString(strTarget);
                try
                {
                    EnterLoop();
                    
                    speedstr[] aStrIn = null;
                    
                    MData namespaceData = null;
                    // With exactly two arguments, a second argument that names a namespace is
                    // iterated through MData's own enumerator. Otherwise it is split on commas,
                    // and an empty value gives no iterations.
                    if (argCount == 2)
                    {
                        speedstr strIn = StrArg(1);
                        if (!speedstr.IsNullOrEmpty(strIn))
                        {
                            if (!MEvalContext.FTryGetNamespace(strIn, false, out namespaceData))
                                aStrIn = strIn.Split(',');
                        }
                    }
                    else
                    {
                        // With three or more arguments, each evaluated argument is one item, and
                        // commas inside an item do not split it.
                        aStrIn = new speedstr[argCount - 1];
                        for (int i = 0; i < aStrIn.Length; i++)
                        {
                            aStrIn[i] = StrArg(i + 1);
                        }
                    }

                    UnresolveArgs();
                    if (namespaceData != null)
                    {
                        foreach (string strOut in namespaceData)
                        {
                            MEvalContext.SetStateString(strTarget, strOut);
                            for (int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
                            {
                                resultT = m_aryCmdBlock[iCmd].Execute(callback);
                                if (resultT != Result.OK)
                                    break;
                            }
                            
                            if (resultT == Result.Continue)
                            {
                                resultT = Result.OK;
                            }
                            else if (resultT != Result.OK)
                            {
                                break;
                            }
                        }
                    }
                    else if (aStrIn != null)
                    {
                        for (int i = 0; i < aStrIn.Length; i++)
                        {
                            string strOut = aStrIn[i];
                            MEvalContext.SetStateString(strTarget, strOut);
                            for (int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
                            {
                                resultT = m_aryCmdBlock[iCmd].Execute(callback);
                                if (resultT != Result.OK)
                                    break;
                            }
                            
                            if (resultT == Result.Continue)
                            {
                                resultT = Result.OK;
                            }
							else if (resultT != Result.OK)
							{
								break;
							}
                        }
                    }
                    
                    // Break ends the loop without ending the enclosing block. Continue and other
                    // results are handled as in FOR.
                    if (resultT == Result.Break)
                        resultT = Result.OK;
                }
                finally
                {
                    ExitLoop();
                }
                
                if (strSavedTarget != null)
                    MEvalContext.SetStateString(strTarget, strSavedTarget);
                else
                    MEvalContext.RemoveState(strTarget);
            } break;
        // Outside every FOR or FOREACH these commands do nothing and return OK. Inside, the result
        // passes up through IF, CASE and DEFAULT bodies, which stop on non-OK, until it reaches
        // the loop.
        case Op.CONTINUE:
            {
                if (inAnyLoops)
                    resultT = Result.Continue;
            } break;
        case Op.BREAK:
            {
                if (inAnyLoops)
                    resultT = Result.Break;
            } break;
        // Needs a value argument and a non-empty block, or nothing happens.
        case Op.SWITCH:
            {
                if (argCount < 1)
                    break;
                if (m_aryCmdBlock == null || m_aryCmdBlock.Count == 0)
                    break;

                speedstr strValue = StrArg(0);
                // A value that still starts with '=' after evaluation is computed as an
                // expression, so a case can match it by its numeric text.
                if (strValue.StartsWith('='))
                {
                    strValue = (speedstr) MExpression.Evaluate(strValue.Substring(1)).ToString();
                }
                    
                UnresolveArgs();

                // I need to save these indexes because iCmd might get invalidated due to other commands being executed!
                
                int iCmdDefault = -1;
                bool fDefault = true;
                // Only CASE and DEFAULT commands in the block count, and other ops are skipped.
                // The first CASE whose arguments contain a string equal to the value runs, and no
                // later case runs, so there is no fall-through. switch(2) with case(1,3) and then
                // case(2) runs the second case.
                for(int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
                {
                    MCommand cmd = m_aryCmdBlock[iCmd];

                    // Only the first DEFAULT is remembered, and it runs after the scan whether it
                    // appears before or after the cases.
                    if (cmd.op == Op.DEFAULT)
                    {
                        if (iCmdDefault < 0)
                            iCmdDefault = iCmd;
                        continue;
                    }
                        
                    if (cmd.op == Op.CASE)
                    {
                        // A CASE with no arguments matches any value.
                        if (cmd.argCount > 0)
                        {
                            bool fMatches = false;
                            for (int iArg = 0; iArg < cmd.argCount; iArg++)
                            {
                                string strCase = (string) cmd.StrArg(iArg);
                                if(strCase.StartsWith('='))
                                    strCase = MExpression.Evaluate((speedstr) strCase.Substring(1)).ToString();
                                    
                                if (strCase == strValue)
                                {
                                    fMatches = true;
                                    break;
                                }
                            }
                            cmd.UnresolveArgs();

                            if (!fMatches)
                                continue;
                        }

                        fDefault = false;
                        resultT = cmd.Execute(callback);
                        break;
                    }
                }
                if (fDefault && iCmdDefault >= 0)
                {
                    resultT = m_aryCmdBlock[iCmdDefault].Execute(callback);
                }

                // Break is used up here, so a BREAK inside a case ends the switch, not an
                // enclosing loop. BREAK only produces Break while some loop is active.
                if (resultT == Result.Break)
                    resultT = Result.OK;
            } break;
        // These run only through SWITCH. Their bodies stop at the first non-OK result and return
        // it to the SWITCH.
        case Op.CASE:
        case Op.DEFAULT:
            {
                UnresolveArgs();

                if (m_aryCmdBlock != null)
                {
                    for (int i = 0; i < m_aryCmdBlock.Count; i++)
                    {
                        resultT = m_aryCmdBlock[i].Execute(callback);
                        if(resultT != Result.OK)
                            break;
                    }
                }
            } break;
        
        // Presentation ops are not carried out here. They are handed to the caller's callback,
        // which may be null, and the callback reads the arguments itself.
        case Op.NOGUTTERS:
		case Op.JUSTIFY:
		case Op.INSTANT:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        case Op.QUEUE:
        case Op.QUEUEBEAT:
        case Op.ASIDE:
        case Op.ASIDEBEAT:
        case Op.ASIDEWAIT:
        case Op.RENDEZVOUS:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        // With one argument the alias is added with a null target. With two the second is the
        // target, and any further arguments are ignored.
        case Op.ALIAS:
            {
                if (argCount == 0)
                {
                    break;
                }
                else if (argCount == 1)
                {
                    MEvalContext.AddAlias((string) StrArg(0), null);
                }
                else
                {
                    MEvalContext.AddAlias((string) StrArg(0), (string) StrArg(1));
                }
            } break;

        case Op.UNALIAS:
            {
                if (argCount == 0)
                {
                    break;
                }
                else
                {
                    MEvalContext.RemoveAlias((string) StrArg(0));
                }
            } break;

        case Op.CLOSEPOPUP:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.CREATENEWCHARACTER:
        case Op.SAVE:
        case Op.CONTINUELASTSAVE:
        case Op.EXITTOTITLE:
        case Op.QUITGAME:
        case Op.BUYDLC:
            {
                if (callback != null)
                    callback(this);
            } break;
        // social
        case Op.OPTION:
        case Op.SAYOPTION:
        case Op.GREYOPTION:
        case Op.GRAYOPTION:
        case Op.GREYSAYOPTION:
        case Op.GRAYSAYOPTION:
        case Op.ANYKEYOPTION:
        case Op.OPTION_ONCE:
        case Op.SAYOPTION_ONCE:
        case Op.GREYOPTION_ONCE:
        case Op.GRAYOPTION_ONCE:
        case Op.GREYSAYOPTION_ONCE:
        case Op.GRAYSAYOPTION_ONCE:
        case Op.ICONOPTION:

        case Op.ICONOPTIONROW:
        case Op.DEFAULTOPTION:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.SAY:
        case Op.SAYCENTER:
        case Op.SAYCENTERED:
        case Op.SAYCOLUMN:
        case Op.SAYCOLUMNS:

        case Op.LEFTSAY:
        case Op.RIGHTSAY:
        case Op.SAYLEFT:
        case Op.SAYRIGHT:
        case Op.LEFTSPEAK:
        case Op.RIGHTSPEAK:
        case Op.SPEAKLEFT:
        case Op.SPEAKRIGHT:

        case Op.PICTURE:
        case Op.LEFTPICTURE:
        case Op.RIGHTPICTURE:
        case Op.PICTURELEFT:
        case Op.PICTURERIGHT:
        case Op.PICTUREROW:

        case Op.LEFTPORTRAIT:
        case Op.RIGHTPORTRAIT:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.CLEAR:
        case Op.CLS:
        case Op.SETCREDITSPOSITION:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        // prompts
        case Op.PROMPT:
        case Op.PROMPTDIALS:
        case Op.PROMPTLIST:
        case Op.PROMPTYESNO:
        case Op.PROMPTOKAY:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        // inventory
        case Op.ADDITEM:
            {
                // The count defaults to 1, and a zero or negative count does nothing. The optional
                // third argument becomes TFN.True or TFN.False and is TFN.Nil when absent. Only
                // names ModelManager recognizes as items are added, and only then is the callback
                // told.
                if (argCount == 0)
                {
                    break;
                }
                string strItem = StrArg(0);
                int ctItems = argCount > 1 ? NArg(1) : 1;
                if (ctItems <= 0)
                    break;
                TFN tfnEquip = argCount > 2 ? (FArg(2) ? TFN.True : TFN.False) : TFN.Nil;
                if (ModelManager.IsItem(strItem))
                {
                    MPlayer.instance.AddItem(strItem, ctItems, tfnEquip);
                    if (callback != null)
                        callback(this);
                }
            } break;
        
        case Op.REMOVEITEM:
            {
                if (argCount == 0)
                {
                    break;
                }
                string strItem = StrArg(0);
                // Uses the same count rules as ADDITEM, but the name goes straight to RemoveItem
                // without an IsItem check and no callback is made.
                int ctItems = argCount > 1 ? NArg(1) : 1;
                if (ctItems <= 0)
                    break;
                MPlayer.instance.RemoveItem(strItem, ctItems);
            } break;
        case Op.SHOWICON:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        case Op.ADDPROPERTY:
        {
            if (argCount != 0)
                SetPropertyFromArgs(0);
        } break;
        
        case Op.ADDAVAILABLESKILL:
        // AddSkill's second argument is true only for ADDSKILL, and only ADDSKILL notifies the
        // callback.
        case Op.ADDSKILL:
            {
                if (argCount == 0)
                {
                    break;
                }
                string strSkill = StrArg(0);
                MPlayer.instance.AddSkill(strSkill, op == Op.ADDSKILL);
                if (op == Op.ADDSKILL && callback != null)
                    callback(this);
            } break;
        case Op.REMOVESKILL:
            {
                if (argCount == 0)
                {
                    break;
                }
                // The callback is invoked before RemoveSkill runs.
                if (callback != null)
                    callback(this);
                string strSkill = StrArg(0);
                MPlayer.instance.RemoveSkill(strSkill);
            } break;
        
        // obtained states
        case Op.DELFLAG:
            // Plain flags live in the global context. The daily and perma variants use the
            // "player.dailyflags" and "player.permaflags" namespaces. ADD sets the value, 1 by
            // default, and INC adds to the current value.
            if (argCount != 0)
                DeleteFlag(StrArg(0));
            break;
        case Op.ADDFLAG:
        case Op.INCFLAG:
            if (argCount != 0)
                SetFlagFromArgs(0, op == Op.INCFLAG);
            break;
        
        case Op.DELDAILYFLAG:
            {
                if (argCount != 0)
                    DeleteFlag(StrArg(0), "player.dailyflags");
            }
            break;
        case Op.ADDDAILYFLAG:
        case Op.INCDAILYFLAG:
            {
                if (argCount != 0)
                    SetFlagFromArgs(0, op == Op.INCDAILYFLAG, "player.dailyflags");
            }
            break;
        // Takes no arguments and clears every daily flag at once.
        case Op.REMOVEDAILYFLAGS:
            {
                MPlayer.instance.RemoveDailyFlags();
            }
            break;
        
        case Op.DELPERMAFLAG:
            {
                if (argCount != 0)
                    DeleteFlag(StrArg(0), "player.permaflags");
            }
            break;
        case Op.ADDPERMAFLAG:
        case Op.INCPERMAFLAG:
            {
                if (argCount != 0)
                    SetFlagFromArgs(0, op == Op.INCPERMAFLAG, "player.permaflags");
            }
            break;
        
        case Op.GIVEACHIEVEMENT:
            {
                if (argCount == 0)
                {
                    break;
                }

                string strAchievement = StrArg(0);
                
                Achievements.GiveAchievement(strAchievement);
                break;
            }
        // Only names ModelManager recognizes as effects are added, and the callback is told after
        // AddEffect.
        case Op.ADDEFFECT:
            if (argCount != 0)
            {
                string strEffect = StrArg(0);

                if (ModelManager.IsEffect(strEffect))
                {
                    MPlayer.instance.AddEffect(strEffect);
                    if (callback != null)
                        callback(this);
                }
            } break;
        case Op.REMOVEEFFECT:
            if (argCount != 0)
            {
                string strEffect = StrArg(0);

                if (ModelManager.IsEffect(strEffect))
                {
                    MPlayer.instance.RemoveEffect(strEffect);
                }
            } break;
        // With an argument, its evaluated text is passed to RemoveAllEffects. Without one, the
        // overload with no arguments is used.
        case Op.REMOVEALLEFFECTS:
            if (argCount == 0)
                MPlayer.instance.RemoveAllEffects();
            else
            {
                Debug.Assert(argCount >= 1);
                MPlayer.instance.RemoveAllEffects((string)StrArg(0));
            }

            break;
        // The state ops use the "dialog_state" namespace. ADDSTATE stores a string through
        // SetPropertyFromArgs, INCSTATE adds an integer, and DELSTATE removes the key.
        case Op.ADDSTATE:
            if (argCount != 0)
            {
                SetPropertyFromArgs(0, "dialog_state");
            } break;
        case Op.INCSTATE:
            if (argCount != 0)
            {
                SetFlagFromArgs(0, true, "dialog_state");
            } break;
        case Op.DELSTATE:
            if (argCount != 0)
            {
                DeleteFlag(StrArg(0), "dialog_state");
            } break;
        
        case Op.CONSUME:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        case Op.MARKUSED:
            {
                if (callback != null)
                    callback(this);
            } break;
        
        // trigger time and cutscenes
        case Op.SOUND:
        case Op.PLAYSOUND:
        case Op.PLAYSOUNDLOCAL:
        case Op.SCREENSHAKE:
        case Op.PLAYSOUNDS:
        case Op.SETSOUNDPARAM:
        case Op.STOPSOUNDS:
        case Op.PLAYRUMBLE:
        case Op.DISABLEPLAYERINPUT:
            {
                if (callback != null)
                    callback(this);
            } break;
                    
        // presentation
        case Op.ANIMATE:
        case Op.ANIMATESNAP:
        case Op.ANIMATEFORCE:
        case Op.SYNCANIMATION:
        case Op.TRIGGERFRAME:
        case Op.TRANSITION:

        case Op.REFRESHWAA:
        case Op.REFRESHELEMENT:
        case Op.CHANGEWAAPROPERTY:
        case Op.CHANGEELEMENTPROPERTY:
        case Op.REMOVEELEMENTPROPERTY:
        case Op.PULLELEMENT:
        
        case Op.MOVE:
        case Op.PATH:
        case Op.TELEPORT:
        case Op.MOVE3D:
        case Op.ANIMOVE:
            {
                if (callback != null)
                    callback(this);
            } break;
        // Each evaluated argument is appended, so duplicates are allowed and weight the draw. The
        // bag is created on first use, and its size is mirrored into KEY_SIZEOFRANDOM.
        case Op.PUSHRANDOM:
        {
            if (argCount == 0)
                break;

            List<speedstr> aary = MEvalContext.GetStateArray(KEY_PUSHRANDOM_QUEUE);
            if (aary == null)
                aary = new List<speedstr>();
            for (int i = 0; i < argCount; ++i)
            {
                aary.Add(StrArg(i));
            }

            MEvalContext.SetStateArray(KEY_PUSHRANDOM_QUEUE, aary);
            MEvalContext.SetStateInt(KEY_SIZEOFRANDOM, aary.Count);
            break;
        }
        // Removes the bag and sets the size to 0, so a later poprandom() returns "none".
        case Op.CLEARRANDOM:
            {
                MEvalContext.RemoveState(KEY_PUSHRANDOM_QUEUE);
                MEvalContext.SetStateInt(KEY_SIZEOFRANDOM, 0);
            }
            break;

        // combat
        case Op.STARTFIGHT:
        case Op.CHOOSECOMBATACTION:
        case Op.ENDFIGHT:
            {
                callback(this);
            } break;
        case Op.DISABLESKILL:
        case Op.SUPERDISABLESKILL:
        case Op.TARGET:
        case Op.ADDACTOR:
        case Op.REPLACEACTOR:
        case Op.REMOVEACTOR:
        case Op.REMOVEELEMENT:
        case Op.POPTEXT:
        case Op.SPEECHBUBBLE:
        case Op.THOUGHTBUBBLE:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.WAA:
        case Op.WAAFORCE:
        case Op.FADE:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.SHOWCLASSCHOOSER:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.NPCSTORE:
        {
            if (argCount == 0)
                break;
            string strStore = StrArg(0);
            // The markups are chosen by argument count. Two arguments set only the markup. Three
            // set the markup and take the third as the rare markup, with uncommon at 0. Four or
            // more take the markups in order: markup, uncommon, rare.
            int nMarkup = argCount > 1 ? NArg(1) : 0;
            int nUncommonMarkup = argCount > 3 ? NArg(2) : 0;
            int nRareMarkup = argCount > 3 ? NArg(3) : argCount > 2 ? NArg(2) : 0;
            Store.SetCurrent(strStore, nMarkup, nUncommonMarkup, nRareMarkup);
            if (callback != null)
                callback(this);
            break;
        }
        case Op.ADDNPCSTOREITEM:
        {
            if (argCount < 2)
                break;
            string strStore = StrArg(0);
            // An unknown item name does nothing. The count defaults to 1, and the price defaults
            // to the item's buyValue unless a fourth argument overrides it.
            MItem item = ModelManager.GetItem(StrArg(1));
            if (item == null)
                break;

            int cItems = argCount > 2 ? NArg(2) : 1;
            int nOverrideValue = argCount > 3 ? NArg(3) : item.buyValue;
            Store.AddStockItem(strStore, item, cItems, nOverrideValue);
            break;
        }
        case Op.REMOVENPCSTOREITEM:
        {
            if (argCount < 2)
                break;
            string strStore = StrArg(0);
            string strItem = StrArg(1);
            int cItems = argCount > 2 ? NArg(2) : 1;
            Store.RemoveItem(strStore, strItem, cItems);
            break;
        }
        case Op.FIREPROJECTILE:
        case Op.REFIREPROJECTILE:
        case Op.FIREBEAM:

        case Op.PARTICLEBURST:
        case Op.RIPPLE:
        case Op.WORMHOLE:
            {
                if (callback != null)
                    callback(this);
            } break;
        case Op.NOP:
            break;
        // Parsing failures execute as no-ops. The default branch below catches ops with no case,
        // such as DELAY or ELSE, asserting and still returning OK.
        case Op.INVALID:
            break;
        case Op.LOG:
            break;
        default:
            Debug.Assert(false);
            break;
        }

        // Clears this command's argument caches on every exit path of the switch.
        UnresolveArgs();
        return resultT;
    }

    /// <summary>
    /// Gives one format letter per argument for CmdQueuify. 'e' evaluates to an integer, 'f' to "1"
    /// or "0", 's' to a string, 'c' to a script-qualified label, 'r' to a resource that may be
    /// split into script and label, and 'n' keeps the raw text. A trailing '*' repeats the letter
    /// before it for every remaining argument. null means there is no format, and every argument is
    /// then treated as 's'.
    /// </summary>
    private string StrArgInfo()
    {
        switch (op)
        {
        case Op.LOG:
            return "s*";
        case Op.EXIT:
            return "s";
        case Op.GOTO:
        case Op.RUNSCRIPT:
        case Op.GOMODAL:
        case Op.RUNMODAL:
            return "r*";
        case Op.CALL:
            return "cs";
        case Op.FOR:
        case Op.FOREACH:
            return "s*";
        case Op.RETURN:
            return "s*";
        case Op.IF:
            return "n";
        case Op.QUEUE:
        case Op.QUEUEBEAT:
        case Op.ASIDE:
        case Op.ASIDEBEAT:
        case Op.ASIDEWAIT:
            return "e";
        case Op.DELAY:
        case Op.BEATDELAY:
            return "e";
        case Op.ALIAS:
        case Op.UNALIAS:
            return "s*";
        
        case Op.NOGUTTERS:
		case Op.INSTANT:
            return "e";
		case Op.JUSTIFY:
            return "s";

        // social
        case Op.OPTION:
        case Op.SAYOPTION:
        case Op.GREYOPTION:
        case Op.GRAYOPTION:
        case Op.GREYSAYOPTION:
        case Op.GRAYSAYOPTION:
        case Op.ANYKEYOPTION:
        case Op.OPTION_ONCE:
        case Op.SAYOPTION_ONCE:
        case Op.GREYOPTION_ONCE:
        case Op.GRAYOPTION_ONCE:
        case Op.GREYSAYOPTION_ONCE:
        case Op.GRAYSAYOPTION_ONCE:
            return "cs";
        case Op.ICONOPTION:
            return "csss";

        case Op.ICONOPTIONROW:
            return "s";
        case Op.SAY:
        case Op.SAYCENTER:
        case Op.SAYCENTERED:
        case Op.SAYCOLUMN:
        case Op.SAYCOLUMNS:

        case Op.LEFTSAY:
        case Op.RIGHTSAY:
        case Op.SAYLEFT:
        case Op.SAYRIGHT:
        case Op.LEFTSPEAK:
        case Op.RIGHTSPEAK:
        case Op.SPEAKLEFT:
        case Op.SPEAKRIGHT:

        case Op.PICTURE:
        case Op.LEFTPICTURE:
        case Op.RIGHTPICTURE:
        case Op.PICTURELEFT:
        case Op.PICTURERIGHT:
        case Op.PICTUREROW:
            return "s";
        case Op.LEFTPORTRAIT:
        case Op.RIGHTPORTRAIT:
            return "s*";
        case Op.SETCREDITSPOSITION:
            return "seee";
        
        // prompts
        case Op.PROMPT:
            return "s*";
        case Op.PROMPTLIST:
            return "snnss*";
        case Op.PROMPTDIALS:
            return "se";
        case Op.PROMPTYESNO:
            return "sssss";
        case Op.PROMPTOKAY:
            return "ssss";
        
        // inventory
        case Op.ADDITEM:
            return "sef";
        
        case Op.REMOVEITEM:
            return "se";
        case Op.SHOWICON:
            return "s*";
        case Op.ADDPROPERTY:
            return "s*";
        case Op.ADDAVAILABLESKILL:
        case Op.ADDSKILL:
        case Op.REMOVESKILL:
            return "s";
        
        // flags
        
        case Op.DELFLAG:
        case Op.DELDAILYFLAG:
        case Op.DELPERMAFLAG:
            
            return "s";
        
        case Op.ADDFLAG:
        case Op.INCFLAG:
        case Op.ADDDAILYFLAG:
        case Op.INCDAILYFLAG:
        case Op.ADDPERMAFLAG:
        case Op.INCPERMAFLAG:
            return "se";
        
        case Op.ADDEFFECT:
        case Op.REMOVEEFFECT:
            return "s";

        case Op.ADDSTATE:
            return "ss";
        case Op.INCSTATE:
            return "se";
        case Op.DELSTATE:
            return "s";
        
        case Op.ANIMATE:
        case Op.ANIMATESNAP:
        case Op.ANIMATEFORCE:
            return "s*";
        case Op.SYNCANIMATION:
        case Op.TRIGGERFRAME:
        case Op.TRANSITION:
            return "s";

        case Op.SOUND:
        case Op.PLAYSOUND:
            return "ssse";
        case Op.PLAYSOUNDLOCAL:
            return "sssse";
        case Op.PLAYSOUNDS:
            return "s*";
        case Op.SETSOUNDPARAM:
            return "se";
        case Op.STOPSOUNDS:
            return "s*";
        case Op.PLAYRUMBLE:
            return "se";
        case Op.SCREENSHAKE:
            return "ees";
        case Op.DISABLEPLAYERINPUT:
            return "e";

        case Op.REFRESHELEMENT:
            return "s";
        case Op.CHANGEWAAPROPERTY:
        case Op.CHANGEELEMENTPROPERTY:
        case Op.REMOVEELEMENTPROPERTY:
            return "sss";
        case Op.PULLELEMENT:
            return "ssee";

        case Op.MOVE:
        case Op.PATH:
        case Op.TELEPORT:
            return "seees";
        case Op.MOVE3D:
            return "seeees";
        case Op.ANIMOVE:
            return "sees";
        case Op.PUSHRANDOM:
            return "s";

            // store
        case Op.NPCSTORE:
            return "s";
        case Op.ADDNPCSTOREITEM:
            return "ssee";
        case Op.REMOVENPCSTOREITEM:
            return "sse";
            
            
        case Op.DISABLESKILL:
        case Op.SUPERDISABLESKILL:
            return "s*";
        case Op.TARGET:
            return "s";
        case Op.STARTFIGHT:
        case Op.CHOOSECOMBATACTION:
        case Op.ENDFIGHT:
            return "s*";
        case Op.ADDACTOR:
            return "ssee";
        case Op.REPLACEACTOR:
            return "ss";
        case Op.REMOVEACTOR:
        case Op.REMOVEELEMENT:
            return "s";
        case Op.POPTEXT:
            return "sss";

        case Op.SPEECHBUBBLE:
        case Op.THOUGHTBUBBLE:
            return "sees";
        case Op.WAA:
        case Op.WAAFORCE:
            return "see";
        
        case Op.FIREPROJECTILE:
        case Op.REFIREPROJECTILE:
        case Op.FIREBEAM:
            return "s";

        case Op.PARTICLEBURST:
            return "ssseee";
        case Op.RIPPLE:
        case Op.WORMHOLE:
            return "sseee";
        case Op.FADE:
            return "ss";
        default:
            return null;
        }
    }

    /// <summary>
    /// Builds a copy whose arguments are evaluated at the time of this call rather than when the
    /// copy eventually runs. With no arguments the copy's arguments stay null. The copy keeps the
    /// id, so StrOptionOnceKey matches, and the line number. Its blocks hold the same child
    /// objects, not queuified copies.
    /// </summary>
    public MCommand CmdQueuify()
    {
        List<speedstr> list = null; // refers to the new commands arguments
        if (m_aStrArg != null)
        {
            string stFormat = StrArgInfo();
            if (stFormat == null)
                stFormat = "";

            list = new List<speedstr>();

            int cch;
            // '*' pads the format with its preceding letter up to the argument count: PROMPTLIST
            // "snnss*" with seven arguments becomes "snnssss". A bare "*" pads with 's'. A shorter
            // format is padded with 's', and letters beyond the argument count are ignored.
            if (stFormat.Length > 0 && stFormat[stFormat.Length - 1] == '*')
            {
                char chLast = stFormat.Length > 1 ? stFormat[stFormat.Length - 2] : 's';
                    // default to string if there is no trailing arg
                stFormat = stFormat.Substring(0, stFormat.Length - 1).PadRight(m_aStrArg.Length, chLast);
            }
            else if(stFormat.Length < m_aStrArg.Length)
            {
                // add in any missing 's' characters
                stFormat = stFormat.PadRight(m_aStrArg.Length, 's');
            }

            {
                cch = Mathf.Min(stFormat.Length, m_aStrArg.Length);
                for (int i = 0; i < cch; i++)
                {
                    speedstr stArg = m_aStrArg[i];
                    switch (stFormat[i])
                    {
                    case 'e':
                        // An ADDITEM count written as "2+1" is stored in the copy as "3".
                        stArg = (NArg(stArg)).ToString();
                        break;
                    case 'f':
                        stArg = (FArg(stArg)) ? "1" : "0";
                        break;
                    case 's':
                        stArg = StrArg(stArg);
                        break;
                    case 'c':       // command (func or else label in script)
                        {
                            stArg = StrArg(stArg);
                            // A label with no dot that is not itself a script name gets the
                            // current script as a prefix: "onPick" becomes "town.onPick". The copy
                            // then calls that script even if the current script has changed.
                            if (stArg.IndexOf('.') < 0 && ModelManager.GetScript(stArg) == null &&
                                MEvalContext.instance != null)
                            {
                                stArg = MEvalContext.instance.sciContext.script + "." + stArg;
                            }
                        }
                        break;
                    case 'r':       // resource
                        {
                            stArg = StrArg(stArg);
                            // Only when there is exactly one formatted argument: "town.gate"
                            // becomes two arguments, "town" and "gate". For GOTO and GOMODAL, a
                            // bare label gets the current script added as a first argument. Either
                            // way ExecuteReally's two-argument branch reads the copy as script and
                            // label, and a bare RUNSCRIPT name stays a single script argument.
                            if (cch == 1)
                            {
                                int ich = stArg.IndexOf('.');
                                if (ich >= 0)
                                {
                                    list.Add(stArg.Substring(0, ich));
                                    stArg = stArg.Substring(ich + 1);
                                }
                                else if (op == Op.GOTO || op == Op.GOMODAL)
                                {
                                    if (MEvalContext.instance != null)
                                    {
                                        list.Add(MEvalContext.instance.sciContext.script);
                                    }
                                }
                            }
                        }
                        break;
                    case 'n':       // none, this entire argument doesn't need to be evaluated when it's eventually run (I think actually it's not needed because args are evaluated when added)
                        break;

                    }
                    list.Add(stArg);
                }
            }
        }

        MCommand cmdOut = new MCommand(op, list != null ? list.ToArray() : null);
        cmdOut.m_unId = m_unId;
        cmdOut.isQueuified = true;
        cmdOut.lineNumber = lineNumber;

        if (m_aryCmdBlock != null)
            for (int i = 0; i < m_aryCmdBlock.Count; i++)
            {
                MCommand cmd = m_aryCmdBlock[i];
                cmdOut.AddCommand(cmd);
            }
        if (m_aryCmdElseBlock != null)
            for (int i = 0; i < m_aryCmdElseBlock.Count; i++)
            {
                MCommand cmd = m_aryCmdElseBlock[i];
                cmdOut.AddCommandElse(cmd);
            }

        return cmdOut;
    }
    
    /// <summary>
    /// The value argument defaults to 1. For an increment the current integer is added first, so
    /// incflag(gold, 5) with gold at 10 stores 15. If the namespace lookup leaves it null, the flag
    /// is read and written in the global context instead.
    /// </summary>
    private void SetFlagFromArgs(int iArg, bool fIncrement, string strNamespace = null)
    {
        if (iArg >= argCount)
            return;

        speedstr strArg = StrArg(iArg);
        
        MData dataNamespace;
        if (strNamespace != null)
            MEvalContext.FTryGetNamespace(strNamespace, true, out dataNamespace);
        else
            dataNamespace = null;

        int nArg = argCount > iArg+1 ? NArg(iArg+1) : 1;
        if (fIncrement)
        {
            if (dataNamespace == null)
            {
                nArg += MEvalContext.GetInt(strArg);
            }
            else
            {
                nArg += dataNamespace.GetInt(strArg);
            }
        }
        if (dataNamespace == null)
        {
            MEvalContext.SetInt(strArg, nArg);
        }
        else
        {
            dataNamespace.SetInt(strArg, nArg);
        }

    }

    /// <summary>
    /// The value is the raw next argument evaluated by MExpression when it starts with '='.
    /// Otherwise the remaining evaluated arguments are joined with commas, so arguments "Sir" and
    /// "the Bold" store "Sir,the Bold". With no value it stores "1".
    /// </summary>
    private void SetPropertyFromArgs(int iArg, string strNamespace = null)
    {
        if (iArg >= argCount)
            return;

        speedstr strVariable = StrArg(iArg);
        int cArgValue = iArg + 1;
        speedstr strValue;
        if (cArgValue < argCount)
        {
            speedstr strFirstRaw = StrArgRaw(cArgValue);
            if (!speedstr.IsNullOrEmpty(strFirstRaw) && strFirstRaw[0] == '=')
            {
                strValue = (speedstr) MExpression.Evaluate(strFirstRaw.Substring(1)).ToString();
            }
            else
            {
                strValue = StrArgRest(cArgValue);
            }
        }
        else
        {
            strValue = "1";
        }

        MData namespaceData;
        if (strNamespace != null)
            MEvalContext.FTryGetNamespace(strNamespace, true, out namespaceData);
        else
            namespaceData = null;

        if (namespaceData == null)
        {
            // Without a namespace, ResolveContext picks the target object and returns the variable
            // name relative to it. Player targets go through MPlayer.AddProperty instead of a
            // plain SetString.
            MData contextData = MEvalContext.ResolveContext(strVariable, out strVariable, true);
            if (contextData.category == MData.Category.PLAYER)
            {
                (contextData as MPlayer).AddProperty(strVariable, strValue);
            }
            else
            {
                contextData.SetString(strVariable, strValue);
            }
        }
        else
        {
            namespaceData.SetString(strVariable, strValue);
        }
    }

    /// <summary>
    /// With a namespace the key is removed inside it. Otherwise it is removed from the global
    /// context.
    /// </summary>
    private static void DeleteFlag(speedstr strArg, string strNamespace = null)
    {
        if (strNamespace != null)
        {
            MEvalContext.RemoveKeyInNamespace(strNamespace, strArg);
        }
        else
        {
            MEvalContext.RemoveKey(strArg);
        }
    }

    /// <summary>
    /// Gives the lower-cased op followed by the raw arguments, for example "goto(town.gate)". A
    /// command with no arguments has no parentheses.
    /// </summary>
    private string OpString()
    {
        string s = op.ToString().ToLower();
        if (m_aStrArg != null && m_aStrArg.Length > 0)
        {
            s = s + "(" + m_aStrArg[0];
            for (int i = 1; i < m_aStrArg.Length; i++)
            {
                s = s + ", " + m_aStrArg[i];
            }
            s = s + ")";
        }
        return s;
    }

    public string ToStringBrief()
    {
        return OpString();
    }

    /// <summary>
    /// Child and else blocks are rendered recursively inside braces on one line.
    /// </summary>
    public override string ToString()
    {
        string s = OpString();
        if (m_aryCmdBlock != null && m_aryCmdBlock.Count > 0)
        {
            s = s + "{";
            for (int i = 0; i < m_aryCmdBlock.Count; i++)
            {
                s = s + " " + m_aryCmdBlock[i].ToString();
            }
            s = s + " }";
        }
        if (m_aryCmdElseBlock != null && m_aryCmdElseBlock.Count > 0)
        {
            s = s + " else { ";
            for (int i = 0; i < m_aryCmdElseBlock.Count; i++)
            {
                s = s + " " + m_aryCmdElseBlock[i].ToString();
            }
            s = s + " }";
        }
        return s;
    }

    /// <summary>
    /// Each nesting level adds one tab, and every command ends with a newline.
    /// </summary>
    public string DumpIndented(string strIndent = "")
    {
        string s = strIndent + OpString();
        if (m_aryCmdBlock != null && m_aryCmdBlock.Count > 0)
        {
            s = s + " {\n";
            string strIndent2 = strIndent + "\t";
            for (int i = 0; i < m_aryCmdBlock.Count; i++)
            {
                s = s + m_aryCmdBlock[i].DumpIndented(strIndent2);
            }
            s = s + strIndent + "}";
        }
        if (m_aryCmdElseBlock != null && m_aryCmdElseBlock.Count > 0)
        {
            s = s + " else {\n";
            string strIndent2 = strIndent + "\t";
            for (int i = 0; i < m_aryCmdElseBlock.Count; i++)
            {
                s = s + m_aryCmdElseBlock[i].DumpIndented(strIndent2);
            }
            s = s + strIndent + "}";
        }

        s += "\n";

        return s;
    }

    /// <summary>
    /// Trims and upper-cases the text before Enum.Parse. Any exception, including one from a null
    /// string, yields INVALID. Enum.Parse also accepts numeric text, so "3" maps to whichever op
    /// has value 3.
    /// </summary>
    public static Op StringToOp(string s, bool fWarnIfInvalid = true)
    {
        Op opOut = Op.NOP;
        try
        {
            opOut = (Op)Enum.Parse(typeof(Op), s.Trim().ToUpper());
        }
        catch (Exception)
        {
            opOut = Op.INVALID;
        }
        return opOut;
    }

    /// <summary>
    /// Create returns null, so each using block built with it does nothing. If an instance did
    /// exist, Dispose would call ProfEnd.
    /// </summary>
    class Proffer : IDisposable
    {
        public static Proffer Create(string str)
        {
            return null;
        }

        void IDisposable.Dispose()
        {
            ProfEnd();
        }
    }

    /// <summary>
    /// The Conditional attribute removes calls to these methods, including evaluation of their
    /// arguments, unless PROFILE_COMMAND_DETAILS is defined.
    /// </summary>
    [System.Diagnostics.Conditional("PROFILE_COMMAND_DETAILS")]
	static void ProfBegin(string str)
	{
    }

    [System.Diagnostics.Conditional("PROFILE_COMMAND_DETAILS")]
	static void ProfEnd()
	{
    }
}
