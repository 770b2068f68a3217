using System;
using System.Text;
using UnityEngine.Assertions;
using UnityEngine;

#if UNITY_EDITOR
#endif

public class MExpression
{
	const string s_strOps = "<=>!&|-+/*%^";

	public static int Evaluate(speedstr str)
	{
		return (int)instance.NEval( str );
	}

	public static int EvaluateNoContext( speedstr str ) {
		using ( MEvalContextPusher pusher = new MEvalContextPusher( noContextContext ) ) {
			return (int)instance.NEval( str );
		}
	}

	private static MEvalContext noContextContext {
		get {
			if ( s_ectxNoContext == null ) {
				s_ectxNoContext = new MEvalContext( "expression eval" );
				s_ectxNoContext.scriptHandler = new CallbackScriptHandler(null);
			} else {
				s_ectxNoContext.Reset();
			}
			ScriptContext.EnsureContextNamespaces( s_ectxNoContext );
            return s_ectxNoContext;
        }
	}

	public static MExpression instance {
		get {
			if ( s_expr == null ) {
				s_expr = new MExpression();
			}
			return s_expr;
		}
	}

	private MExpression() {}

    // Evaluator.
    #region evaluator

    private UnityEngine.Random.State m_randstateSeeded = UnityEngine.Random.state;

    enum Operator
    {
        None,

		Not,
		Negate,

		Exponent,
		Modulo,

		Multiply,
        Divide,

        Add,
        Subtract,

		Greater,
		GreaterEqual,
		NotEqual,
		Equal,
		LessEqual,
		Less,

		StringEqual,

		Or,
        And,
    }
	struct OperatorInfo
	{
        public Operator op;
        public speedstr str;

        public bool FMatch( speedstr strIn, int iChStr ) {
            if ( iChStr + str.Length > strIn.Length ) {
                return false;
            }
            return 0 == speedstr.Compare( str, strIn.Substring( iChStr, str.Length ) );
        }
	};
	private static OperatorInfo[] s_aOpinfo = new OperatorInfo[]
	{
		new OperatorInfo{ op = Operator.LessEqual,		str = @"<=", },
		new OperatorInfo{ op = Operator.Less,			str = @"<", },
		new OperatorInfo{ op = Operator.Equal,			str = @"=", },
		new OperatorInfo{ op = Operator.Equal,			str = @"==", },
		new OperatorInfo{ op = Operator.Equal,			str = @"===", },
		new OperatorInfo{ op = Operator.NotEqual,		str = @"!=", },
		new OperatorInfo{ op = Operator.NotEqual,		str = @"<>", },
		new OperatorInfo{ op = Operator.NotEqual,		str = @"><", },
		new OperatorInfo{ op = Operator.GreaterEqual,	str = @">=", },
		new OperatorInfo{ op = Operator.Greater,		str = @">", },
		new OperatorInfo{ op = Operator.And,			str = @"&", },
		new OperatorInfo{ op = Operator.And,			str = @"&&", },
		new OperatorInfo{ op = Operator.Or,				str = @"|", },
		new OperatorInfo{ op = Operator.Or,				str = @"||", },
		new OperatorInfo{ op = Operator.Subtract,		str = @"-", },
		new OperatorInfo{ op = Operator.Add,			str = @"+", },
		new OperatorInfo{ op = Operator.Divide,			str = @"/", },
		new OperatorInfo{ op = Operator.Multiply,		str = @"*", },
		new OperatorInfo{ op = Operator.Modulo, 		str = @"%", },
		new OperatorInfo{ op = Operator.Exponent,		str = @"^", },
	};

    private static Operator OpPrecedence( Operator op )
    {
        if ( op == Operator.Divide )
            return Operator.Multiply;
        if ( op == Operator.Subtract )
            return Operator.Add;
        return op;
    }

    bool FTryFindOperator( speedstr str, out int iChOpFirst, out int iChOpLast, out Operator op )
    {
        iChOpFirst = -1;
        iChOpLast = -1;
        op = Operator.None;

        if ( speedstr.IsNullOrEmpty(str) ) {
            return false;
        }

        for ( int i = 0; ; )
        {
            bool    fEscaped = false;
            bool	fInQuote = false;
            int     depthParen = 0;
            int     chOp = -1;
            bool    fMaybeUnary = true;

            for ( ; i < str.Length; i++ )
            {
                char	ch = str[i];

                if ( fEscaped ) {
                    fEscaped = false;
                } else if ( ch == '\\' ) {
                    fEscaped = true;
                    fMaybeUnary = false;
                } else if ( fInQuote ) {
                    if ( ch == '"' ) {
                        fInQuote = false;
                        fMaybeUnary = false;
                    }
                } else {
                    switch ( ch ) {
                        case '"':
                            fInQuote = true;
                            break;
                        case '(':
                            depthParen++;
                            break;
                        case ')':
							if ( depthParen > 0 )
								depthParen--;
                            break;
                        default:
                            if ( depthParen <= 0 && s_strOps.IndexOf( ch ) >= 0 )
                                chOp = i;
                            break;
                    }

                    if ( chOp >= 0 )
                        break;

                    if ( !char.IsWhiteSpace( ch ) )
                        fMaybeUnary = false;
                }
            }
            if ( chOp < 0 )
                break;

            Operator	opNew = Operator.None;
            int         iChLastForOp = chOp;
            char    ch1 = str[iChLastForOp];
            switch ( ch1 )
            {
                case '+':
                    opNew = Operator.Add;
                    iChLastForOp++;
                    break;
                case '-':
                    if ( !fMaybeUnary )
                        opNew = Operator.Subtract;
                    iChLastForOp++;
                    break;
                case '*':
                    opNew = Operator.Multiply;
                    iChLastForOp++;
                    break;
                case '/':
                    opNew = Operator.Divide;
                    iChLastForOp++;
                    break;
                case '%':
                    opNew = Operator.Modulo;
                    iChLastForOp++;
                    break;
                case '^':
                    opNew = Operator.Exponent;
                    iChLastForOp++;
                    break;
                case '|':
                    opNew = Operator.Or;
                    while ( ++iChLastForOp < str.Length && str[iChLastForOp] == '|' ) {}
                    break;
                case '&':
                    opNew = Operator.And;
                    while ( ++iChLastForOp < str.Length && str[iChLastForOp] == '&' ) {}
                    break;
                case '<':
                    opNew = Operator.Less;
                    if ( ++iChLastForOp < str.Length )
                        switch (str[iChLastForOp]) {
                            case '=':
                                opNew = Operator.LessEqual;
                                iChLastForOp++;
                                break;
                            case '>':
                                opNew = Operator.NotEqual;
                                iChLastForOp++;
                                break;
                        }
                    break;
                case '>':
                    opNew = Operator.Greater;
                    if ( ++iChLastForOp < str.Length )
						switch ( str[iChLastForOp] ) {
                            case '<':
                                opNew = Operator.NotEqual;
                                iChLastForOp++;
                                break;
                            case '=':
                                opNew = Operator.GreaterEqual;
                                iChLastForOp++;
                                break;
                        }
                    break;
                case '=':
                    opNew = Operator.Equal;
                    do {
                        iChLastForOp++;
                    } while ( iChLastForOp < str.Length && str[iChLastForOp] == '=' );
                    if ( iChLastForOp - chOp > 2 )
                        opNew = Operator.StringEqual;
                    break;
                case '!':
                    if ( ++iChLastForOp < str.Length && str[iChLastForOp] == '=' ) {
                        opNew = Operator.NotEqual;
                        iChLastForOp++;
                    }
                    break;
            }

            if ( opNew != Operator.None && ( OpPrecedence( opNew ) >= OpPrecedence( op ) ) ) {
                op = opNew;
                iChOpFirst = chOp;
                iChOpLast = iChLastForOp - 1;
            }
            i = iChLastForOp > chOp ? iChLastForOp : iChLastForOp + 1;
        }

        return op != Operator.None;
    }

    static bool FTryFindUnaryOperator( speedstr str, out int iChOpLast, out Operator op )
    {
        iChOpLast = -1;
        op = Operator.None;

        if ( speedstr.IsNullOrEmpty(str) ) {
            return false;
        }

        for ( int iCh = 0; iCh < str.Length; iCh++ )
        {
            char	ch = str[iCh];
            if ( char.IsWhiteSpace( ch ) )
                continue;

            if ( ch == '-' ) {
                iChOpLast = iCh;
                op = Operator.Negate;
            } else if ( ch == '!' ) {
                iChOpLast = iCh;
                op = Operator.Not;
            } else {
                break;
            }
            break;
        }
        return op != Operator.None;
    }

    bool FTryFindParens( speedstr strIn, out int iChParenFirst, out int iChParenLast, out bool fIsFunction )
    {
        iChParenFirst = -1;
        iChParenLast = -1;
        fIsFunction = false;

        if ( speedstr.IsNullOrEmpty(strIn) ) {
            return false;
        }

        int iLastNonSpaceInStr = strIn.Length - 1;
        for ( ; iLastNonSpaceInStr > 0; iLastNonSpaceInStr-- )
        {
            char ch = strIn[ iLastNonSpaceInStr ];
            if ( ch == ')' )
                break;
            if ( !char.IsWhiteSpace(ch) )
                return false;
        }

        bool fInStringLiteral = false;
        bool fFunctionCandidate = false;
        for ( int iCh = 0; iCh < iLastNonSpaceInStr; iCh++ )
        {
            char ch = strIn[iCh];
            switch ( ch ) {
                case '\"':
                    fFunctionCandidate = true;
                    if (iCh > 0 && strIn[iCh - 1] == '\\')
                        continue;
                    fInStringLiteral = !fInStringLiteral;
                    break;
                case '(':
                    if ( !fInStringLiteral ) {
                        iChParenFirst = iCh;
                        iChParenLast = iLastNonSpaceInStr;
                        fIsFunction = fFunctionCandidate;
                        return true;
                    }
                    break;
                default:
                    if ( !char.IsWhiteSpace( ch ) )
                        fFunctionCandidate = true;                        
                    break;
            }
        }
        return false;
    }

    static int NMatchString( speedstr str0, speedstr str1 )
    {
        return speedstr.CompareIgnoreCase( str0, str1 ) == 0 ? 1 : 0;
    }

    //
    // Note: Arg functions do not trim the args list. Leading and trailing
    //  white space will be trimmed when the args are broken apart by ','.
    //
    //  So, whereas 'flag' equals 'flag', '" flag "' will not equal 'flag'.
    //
	private const string	FUNCTION_HASFLAG = "hasflag";
	private const string	FUNCTION_HASSTATE = "hasstate";
	private const string FUNCTION_HASPROPERTY = "hasproperty";
	private const string FUNCTION_ISSET = "isset";

	private const string	FUNCTION_RAND = "rand";
    private const string FUNCTION_RANDOM = "random";
    private const string FUNCTION_RANDSEEDED = "randseeded";
    private const string FUNCTION_RANDOMSEEDED = "randomseeded";
	private const string FUNCTION_MOD = "mod";
	private const string FUNCTION_MIN = "min";
	private const string	FUNCTION_MAX = "max";
	private const string	FUNCTION_ABS = "abs";
	private const string FUNCTION_SIGN = "sign";
	private const string FUNCTION_SIN = "sin";
	private const string FUNCTION_SINE = "sine";
	private const string FUNCTION_COS = "cos";
	private const string FUNCTION_COSINE = "cosine";
	private const string FUNCTION_SQRT = "sqrt";
	private const string FUNCTION_SQUARE = "square";

	private const string	FUNCTION_ITEMROLL = "itemroll";

	private const string FUNCTION_HASSKILLAVAILABLE = "hasskillavailable";
	private const string FUNCTION_HASSKILL = "hasskill";
	private const string	FUNCTION_HASITEM = "hasitem";
	private const string	FUNCTION_HASGEAR = "hasgear";

	private const string	FUNCTION_STRMATCH = "strmatch";
	private const string FUNCTION_STR_MATCH = "str_match";
	private const string FUNCTION_MATCHSTRING = "matchstring";
	private const string FUNCTION_STRLENGTH = "strlength";
	private const string FUNCTION_STR_LENGTH = "str_length";
	private const string FUNCTION_STRLEN = "strlen";
	private const string FUNCTION_STR_LEN = "str_len";

	private const string	FUNCTION_NODEXISTS = "nodeexists";

	private const string	FUNCTION_DIVISIBLE = "divisible";

	public const string FUNCTION_HASNPCSTOREITEM	= "hasnpcstoreitem";

	public const string FUNCTION_HASEFFECT = "haseffect";

	public const string FUNCTION_HASACHIEVEMENT = "hasachievement";

	public const string FUNCTION_HASDLC = "hasdlc";
	public const string FUNCTION_AVAILABLEDLC = "availabledlc";

	public const string FUNCTION_COUNTFLAGS = "countflags";
	public const string FUNCTION_COUNTDAILYFLAGS = "countdailyflags";
	public const string FUNCTION_COUNTPERMAFLAGS = "countpermaflags";
	public const string FUNCTION_EXISTS = "exists";
	public const string FUNCTION_COUNTPROPS = "countprops";
	public const string FUNCTION_COUNT = "count";

	public const string FUNCTION_INT = "int";

	public const string FUNCTION_SOUNDPARAM = "soundparam";

	public const string	FUNCTION_TIME = "time";

	public const string FUNCTION_ISACTIVEDIALOG = "isactivedialog";

	public const string FUNCTION_ISGAMESTATE = "isgamestate";
	public const string FUNCTION_HASGAMESTATE = "hasgamestate";

	long NEvalFunction( speedstr strFunction, speedstr strArgs )
    {
		long		n = 0;

		if ( !Arguments.FTrySplitArgs( strArgs, out speedstr[] args, ArgumentsStyle.DeluxeNoErrors ) )
			return 0;

		switch ( (string)strFunction )
		{
			case FUNCTION_RAND:
				//
				// Warning! Do not attempt to make gameplay deterministic
				//  by using the Unity's System.Random based Random.Range. It will not be
				//  possible on all systems.
				//
				if ( 2 <= args.Length )
				{
					long nMin = NEvalExpression( args[0] );
					long nMax = NEvalExpression( args[1] );
					n = nMax < nMin ? UnityEngine.Random.Range( (int)nMax, (int)nMin + 1 )
							        : UnityEngine.Random.Range( (int)nMin, (int)nMax + 1 );
				}
				break;
			case FUNCTION_RANDOM:
				if ( 2 <= args.Length )
                {
                    long nMin = NEvalExpression( args[0] );
                    long nMax = NEvalExpression( args[1] );
                    n = nMax < nMin ? UnityEngine.Random.Range( (int)nMax, (int)nMin + 1 )
                                    : UnityEngine.Random.Range( (int)nMin, (int)nMax + 1 );
                }
				break;
            case FUNCTION_RANDSEEDED:
                if ( 2 <= args.Length ) {
                    long nMin = NEvalExpression( args[0] );
                    long nMax = NEvalExpression( args[1] );
                    UnityEngine.Random.State randstateOld = UnityEngine.Random.state;

                    if ( 2 < args.Length )
                        UnityEngine.Random.InitState( (int)NEvalExpression( args[2] ) );
                    else
                        UnityEngine.Random.state = m_randstateSeeded;

                    n = nMax < nMin ? UnityEngine.Random.Range( (int)nMax, (int)nMin + 1 )
                                    : UnityEngine.Random.Range( (int)nMin, (int)nMax + 1 );

                    m_randstateSeeded = UnityEngine.Random.state;
                    UnityEngine.Random.state = randstateOld;
                }
                break;
            case FUNCTION_RANDOMSEEDED:
                if ( 2 <= args.Length ) {
                    long nMin = NEvalExpression( args[0] );
                    long nMax = NEvalExpression( args[1] );
                    UnityEngine.Random.State randstateOld = UnityEngine.Random.state;

                    if ( 2 < args.Length )
                        UnityEngine.Random.InitState( (int)NEvalExpression( args[2] ) );
                    else
                        UnityEngine.Random.state = m_randstateSeeded;

                    n = nMax < nMin ? UnityEngine.Random.Range( (int)nMax, (int)nMin + 1 )
                        : UnityEngine.Random.Range( (int)nMin, (int)nMax + 1 );

                    m_randstateSeeded = UnityEngine.Random.state;
                    UnityEngine.Random.state = randstateOld;
                }
                break;
            case FUNCTION_MOD:
				if ( 2 <= args.Length )
				{
					long	d = NEvalExpression( args[1] );
					if ( d == 0 )
						n = 0;
					else
					{
						if ( d < 0 )
							d = -d;
						n = NEvalExpression( args[0] ) % d;
					}
				}
				break;
			case FUNCTION_MIN:
				if ( args.Length >= 1 )
				{
					n = NEvalExpression( args[0] );
					for ( int iArg = 1; iArg < args.Length; iArg++ )
					{
                        long nNext = NEvalExpression( args[iArg] );
                        if ( nNext < n )
							n = nNext;
					}
				}
				break;
			case FUNCTION_MAX:
				if ( args.Length >= 1 )
				{
					n = NEvalExpression( args[0] );
					for ( int iArg = 1; iArg < args.Length; iArg++ )
					{
                        long nNext = NEvalExpression( args[iArg] );
                        if ( nNext > n )
							n = nNext;
					}
				}
				break;
			case FUNCTION_ABS:
				if ( args.Length >= 1 )
				{
					n = NEvalExpression( args[0] );
					if ( n < 0 )
						n = -n;
				}
				break;
			case FUNCTION_SIGN:
				if ( args.Length >= 1 )
				{
					n = NEvalExpression( args[0] );
					n = n < 0 ? -1 : 1;
				}
				break;
			case FUNCTION_SIN:
			case FUNCTION_SINE:
				if ( args.Length >= 1 )
				{
					n = (long)( Mathf.Sin( NEvalExpression( args[0] ) * ( 2 * Mathf.PI / 360 ) ) * 1000 );
				}
				break;
			case FUNCTION_COS:
			case FUNCTION_COSINE:
				if ( args.Length >= 1 )
				{
					n = (long)( Mathf.Cos( NEvalExpression( args[0] ) * ( 2 * Mathf.PI / 360 ) ) * 1000 );
				}
				break;
			case FUNCTION_SQRT:
				if ( args.Length >= 1 )
				{
					n = (long)Mathf.Sqrt( Mathf.Abs( (float)NEvalExpression( args[0] )));
				}
				break;
			case FUNCTION_SQUARE:
				if ( args.Length >= 1 )
				{
					long		nBase = NEvalExpression( args[0] );
					n = nBase * nBase;
				}
				break;
			case FUNCTION_ITEMROLL:
				if ( 1 <= args.Length )
				{
					long nPercent = NEvalExpression( args[0] );
					n = UnityEngine.Random.Range( 0, 100 ) < nPercent ? 1 : 0;
				}
				break;

			case FUNCTION_HASFLAG:
				if ( args.Length >= 1 )
				{
					long nFlagIndex = NEvalExpression( args[0] );
					n = nFlagIndex > 0 ? nFlagIndex : 0;
				}
                break;
            case FUNCTION_HASSTATE:
                if ( args.Length >= 1 )
				{
					n = MEvalContext.HasState( args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_HASPROPERTY:
			case FUNCTION_ISSET:
				if ( args.Length >= 1 )
				{
					n = MEvalContext.FIsSet( args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_HASSKILLAVAILABLE:
				if ( args.Length >= 1 )
				{
					n = MPlayer.instance.FKnowsSkill( (string)args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_HASSKILL:
				if ( args.Length >= 1 )
				{
					n = MPlayer.instance.FCanUseSkill( (string)args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_HASITEM:
				if ( args.Length >= 1 )
				{
					n = MPlayer.instance.CItem( (string)args[0] );
				}
				break;
			case FUNCTION_HASGEAR:
				if ( args.Length >= 1 )
				{
					n = MPlayer.instance.FHasGear( (string)args[0] ) ? 1 : 0;
				}
				break;

			case FUNCTION_MATCHSTRING:
			case FUNCTION_STRMATCH:
			case FUNCTION_STR_MATCH:
				if ( args.Length >= 2 )
				{
					speedstr	str0 = args[0].Trim();
					speedstr	str1 = args[1].Trim();
					n = NMatchString( str0, str1 );
				}
                break;
			case FUNCTION_STRLENGTH:
			case FUNCTION_STR_LENGTH:
			case FUNCTION_STRLEN:
			case FUNCTION_STR_LEN:
				if ( string.IsNullOrEmpty( (string)strArgs ) ) {
					n = 0;
				} else {
					n = strArgs.Length;
				}
                break;
			case FUNCTION_NODEXISTS:
				if ( args.Length >= 1 )
				{
					n = ScriptContext.FDoesScriptNodeExistInCurrentContext( ((string)args[0]).Trim() ) ? 1 : 0;
				}
				break;

			case FUNCTION_DIVISIBLE:
				if ( args.Length >= 2 )
				{
					long nValue = NEvalExpression( args[0] );
					long nDivisor = NEvalExpression( args[1] );
					n = nDivisor != 0 && ( nValue % nDivisor ) == 0 ? 1 : 0;
				}
				break;
			case FUNCTION_HASNPCSTOREITEM:
				if ( args.Length >= 2 )
				{
					n = Store.CItem( (string)args[0], (string)args[1] );
				}
				break;
			case FUNCTION_HASEFFECT:
				if ( args.Length >= 1 )
				{
					n = MPlayer.instance.effects.ContainsKey( (string)args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_HASACHIEVEMENT:
				if ( args.Length >= 1 )
				{
					n = Achievements.HasAchievement( (string)args[0] ) == TFN.True ? 1 : 0;
				}
				break;
			case FUNCTION_AVAILABLEDLC:
				if ( args.Length >= 1 )
				{
					n = DLC.FIsDlcAvailable( (string)args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_HASDLC:
				if ( args.Length >= 1 )
				{
					n = DLC.FHasDlc( (string)args[0] ) ? 1 : 0;
				}
				break;
			case FUNCTION_COUNTFLAGS:
				n = MPlayer.instance.CstrCountFlags( args.Length == 0 ? null : args[0] );
				break;
			case FUNCTION_COUNTDAILYFLAGS:
				n = MPlayer.instance.dailyflags.CstrCountFlags( args.Length == 0 ? null : args[0] );
				break;
			case FUNCTION_COUNTPERMAFLAGS:
				n = MPermaflags.CstrCountFlags( (string)( args.Length == 0 ? null : args[0] ) );
				break;
			case FUNCTION_EXISTS:
				if ( args.Length >= 1 )
				{
					if ( MEvalContext.FTryGetNamespace( args[0], false, out MData data ) ) {
						if ( data.category != MData.Category.INTERNAL )
							n = 1;
					}
				}
				break;
			case FUNCTION_COUNT:
				n = 0;
				for ( int iarg = 0; iarg < args.Length; iarg++ )
				{
					speedstr	strArg = args[iarg];
					if ( speedstr.IsNullOrEmpty( strArg ) )
						continue;

					n++;	// assume one

					bool	fInStringArg = false;
					bool	fSkipNext = false;

					for ( int ich = 0; ich < strArg.Length; ich++ )
					{
						char	ch = strArg[ich];

						if ( fSkipNext ) {
							fSkipNext = false;
							continue;
						}

						if ( fInStringArg ) {
							if ( ch == '"' )
								fInStringArg = false;
							continue;
						}

						switch ( ch ) {
							case '"':
								fInStringArg = true;
								break;
							case '\\':
								fSkipNext = true;
								break;
							case ',':
								n++;
								break;
						}
					}
				}
				break;
			case FUNCTION_COUNTPROPS:
				if ( args.Length >= 1 )
				{
					if ( MEvalContext.FTryGetNamespace( args[0], false, out MData data ) && data != null )
					{
						// $exists(resource) always returns one
						n = data.data.Count - 1;
					}
				}
				break;
			case FUNCTION_INT:
				if ( args.Length >= 1 )
				{
					speedstr str = args[0];
					if ( !speedstr.IsNullOrEmpty( str ) ) {
						if ( !str.TryParseDouble( out double rdInt ) ) {
							string strVal = MEvalContext.GetString( str, null, false );
							if ( !string.IsNullOrEmpty( strVal ) && double.TryParse( strVal, out rdInt ) ) {
								n = (long)rdInt;
							}
						} else {
							n = (long)rdInt;
						}
					}
				}
				break;
			case FUNCTION_SOUNDPARAM:
				if ( args.Length >= 1 )
				{
					n = SoundPlayer.NGetParameter( (string)args[0] );
				}
				break;
			case FUNCTION_TIME:
				n = Clock.World.Millis();
				break;
			case FUNCTION_ISACTIVEDIALOG:
				if ( MEvalContext.instance != null && MEvalContext.instance.FIsActiveHandler() )
					n = 1;
				else
					n = 0;
				break;

			case FUNCTION_ISGAMESTATE:
				if ( 1 <= args.Length )
				{
					n = GameStateMachine.IsState( (string)args[0] ) ? 1 : 0;
				}
				break;

			case FUNCTION_HASGAMESTATE:
				if ( 1 <= args.Length )
				{
					n = GameStateMachine.HasState( (string)args[0] ) ? 1 : 0;
				}
				break;

			default:
				string	strDlcFunc = (string)strFunction;
				string	strWrapperName = null;
				int		iCh = strDlcFunc.IndexOf( '.' );
				if ( iCh >= 0 ) {
					strWrapperName = strDlcFunc.Substring( 0, iCh );
					strDlcFunc = strDlcFunc.Substring( iCh + 1 );
				}
				if ( Result.FailInternal != ScriptContext.CallFunction( strWrapperName, strDlcFunc, args, out speedstr strResult ) )
				{
					n = NEvalExpression( strResult );
				}
				break;
		}
        return n;
    }

    static string StrDescribeExpression( object obj ) {
        return obj is MExpression ? "in expression " + ((MExpression)obj).m_strOriginal : "in expression <unknown expression>";
    }


    long NEval( speedstr str )
    {
        using var describe = Lc.LcStringCombo2( "in expression " ).Add( this );
        {
            m_strOriginal = str;
            speedstr strNoCode = Madlib.StrNoErrors( str );
            m_nEvalCount = 0;
            long n = NEvalExpression( strNoCode );
            return n;
        }
    }

	const int MAX_EVAL_DEPTH = 200;
	private speedstr m_strOriginal;
    private int m_nEvalCount;

	static string StrLogSubExpression( object obj ) {
		return
			typeof(speedstr).IsAssignableFrom( obj.GetType() ) ? "in subexpression " + (speedstr)obj :
			obj is string ? "in subexpression " + (string)obj : "in <unknown sub-expression>";
	}

	static MLog.StrGetContext s_descexp = StrDescribeExpression;
	static MLog.StrGetContext s_descsubexp = StrLogSubExpression;

	long NEvalExpression( speedstr strIn )
    {
        using var describe = Lc.LcStringCombo2( "in subexpression " ).Add( strIn );
        {
            if ( m_nEvalCount > MAX_EVAL_DEPTH ) {
                return 0;
            }
            m_nEvalCount++;

            if ( speedstr.IsNullOrEmpty( strIn ) ) {
                return 0;
            }

            if ( strIn.TryParseLong( out long dw ) ) {
                return dw;
            }

            if ( FTryFindOperator( strIn, out int iChOpFirst, out int iChOpLast, out Operator op ) )
            {
                speedstr	strLeft = strIn.Substring( 0, iChOpFirst );
                if ( op == Operator.StringEqual ) {
                    return NMatchString( strLeft, strIn.Substring( iChOpLast + 1 ) );
                }
                long		nLeft = NEvalExpression( strLeft );

                switch ( op ) {
                    case Operator.Exponent:
                    case Operator.Modulo:
                    case Operator.Multiply:
                    case Operator.Divide:
                        if ( nLeft == 0 )
                            return 0;
                        break;
                    case Operator.Or:
                        if ( nLeft != 0 )
                            return 1;
                        break;
                    case Operator.And:
                        if ( nLeft == 0 )
                            return 0;
                        break;
                }

                speedstr	strRight = strIn.Substring( iChOpLast + 1 );
                long		nRight = NEvalExpression( strRight );

                switch ( op )
                {
                    case Operator.Exponent:
                        if ( nRight < 0 )
                            return 0;
                        if ( nRight == 0 )
                            return 1;
                        long x = 1;
                        while ( nRight > 0 ) {
                            nRight--;
                            x *= nLeft;
                        }
                        return x;
                    case Operator.Modulo:
                        if ( nRight < 1 )
                            return 0;
                        return nLeft % nRight;
                    case Operator.Multiply:
                        return nLeft * nRight;
                    case Operator.Divide:
                        if ( nRight == 0 )
                            return 0;
                        return nLeft / nRight;
                    case Operator.Add:
                        return nLeft + nRight;
                    case Operator.Subtract:
                        return nLeft - nRight;
                    case Operator.Or:
                        return nRight != 0 ? 1 : 0;
                    case Operator.And:
                        return nRight != 0 ? 1 : 0;
                    case Operator.Greater:
                        return nLeft > nRight ? 1 : 0;
                    case Operator.GreaterEqual:
                        return nLeft >= nRight ? 1 : 0;
                    case Operator.NotEqual:
                        return nLeft != nRight ? 1 : 0;
                    case Operator.Equal:
                        return nLeft == nRight ? 1 : 0;
                    case Operator.LessEqual:
                        return nLeft <= nRight ? 1 : 0;
                    case Operator.Less:
                        return nLeft < nRight ? 1 : 0;
                    default:
                        return 0;
                }
            }

            if ( FTryFindUnaryOperator( strIn, out iChOpLast, out op )
                 && iChOpLast >= 0 && op != Operator.None )
            {
                speedstr strRight = strIn.Substring( iChOpLast + 1 );
                long nRight = NEvalExpression( strRight );
                switch ( op ) {
                    case Operator.Not:
                        return nRight == 0 ? 1 : 0;
                    case Operator.Negate:
                        return -nRight;
                    default:
                        return 0;
                }
            }

            if ( FTryFindParens( strIn, out int iChParenFirst, out int iChParenLast, out bool fIsFunction ) )
            {
                speedstr strInParens = strIn.Substring( iChParenFirst + 1, iChParenLast - iChParenFirst - 1 );
                if ( fIsFunction )
                {
                    speedstr strFunction = strIn.Substring( 0, iChParenFirst ).Trim();
                    return NEvalFunction( strFunction, strInParens );
                }
                else
                    return NEvalExpression( strInParens );
            }

            speedstr strTrim = strIn.Trim();
            if ( !speedstr.IsNullOrEmpty(strTrim) )
            {
                string strVal = MEvalContext.GetString( strTrim );
                return NEvalExpression( strVal );
            }

            return 0;
        }
    }

    #endregion

    public override string ToString() {
        return (string)m_strOriginal;
    }

    static MEvalContext s_ectxNoContext;
	static MExpression s_expr;
}
