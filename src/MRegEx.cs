/*
 * Matches a string against a small state machine that callers build with AddState and
 * AddTransition. All transitions live in one flat list, and each state owns a half-open range of
 * it. AddTransition always extends the most recently added state, so a caller must add a state and
 * then all of its transitions before adding the next state. FTryMatch starts at state 0 and, at
 * each position, takes the first transition in order that applies, with no backtracking. Each
 * consuming transition reports the character and its group to a handler. Matching returns true on
 * reaching ID_SUCCEED and false when no transition applies.
 */
using System.Collections.Generic;
using System;

// Find matches to regular expressions
public class MRegEx
{
	/// <summary>
	/// Nothing moves without consuming a character, EOF applies only once the input is used up, and
	/// SingleCharacter compares against the transition's stored ch.
	/// </summary>
	public enum CharacterClass
	{
		Nothing,
		EOF,
		Whitespace,
		Digit,
		LetterOrDigit,
		Identifier,
		Operator,
		SingleCharacter,
		AnyCharacter
	}

	private struct State
	{
		public int id;
		/// <summary>
		/// transitionFirst is inclusive and transitionLast exclusive, both indexing
		/// m_aryTransition.
		/// </summary>
		public int transitionFirst;
		public int transitionLast;
	}

	private struct Transition
	{
		public CharacterClass cc;
		public char ch;
		/// <summary>
		/// A value below zero, such as NO_GROUP, suppresses the handler call for this transition.
		/// </summary>
		public int nGroup;
		public int idNextState;
	}

	private List<State> m_aryState = new List<State>();
	private List<Transition> m_aryTransition = new List<Transition>();
	private Action<char,int> m_actionHandleChar;
	/// <summary>
	/// Index of the character being examined; it is set only while input remains, so at end of
	/// input it keeps the last character's index.
	/// </summary>
	public int iChCur { get; private set; }

	/// <summary>
	/// These negative ids are outcomes rather than indices into m_aryState, used as a transition's
	/// idNextState.
	/// </summary>
	public const int ID_FAIL = -2;
	public const int ID_SUCCEED = -1;
	public const int NO_GROUP = -1;

	public MRegEx() {}
	public MRegEx( Action<char,int> handleChar )
	{
		m_actionHandleChar = handleChar;
	}

	public int AddState()
	{
		// The new state's range is empty and starts at the end of the transition list, so the
		// transitions added next belong to it.
		State state = new State() { id=m_aryState.Count, transitionFirst=m_aryTransition.Count, transitionLast=m_aryTransition.Count };
		m_aryState.Add( state );
		return state.id;
	}
	public void AddTransition( char ch, int nGroup, int idNextState )
	{
		AddTransitionInternal( CharacterClass.SingleCharacter, ch, nGroup, idNextState );
	}

	public void AddTransition( CharacterClass cc, int nGroup, int idNextState )
	{
		// The character field is not consulted for any class other than SingleCharacter.
		AddTransitionInternal( cc, '?', nGroup, idNextState );
	}

	public void AddTransition( int nGroup, int idNextState )
	{
		AddTransitionInternal( CharacterClass.Nothing, '?', nGroup, idNextState );
	}

	private void AddTransitionInternal( CharacterClass cc, char ch, int nGroup, int idNextState )
	{
		Transition transition = new Transition() { cc=cc, ch=ch, nGroup=nGroup, idNextState=idNextState };
		// Adding a transition before any state implicitly creates state 0.
		if( m_aryState.Count == 0 ) {
			AddState();
		}
		m_aryTransition.Add( transition );
		// Only the last state's end index advances; State is a struct, so the changed copy has to
		// be written back into the list.
		State state = m_aryState[m_aryState.Count-1];
		state.transitionLast = m_aryTransition.Count;
		m_aryState[m_aryState.Count-1] = state;
	}

	public bool FTryMatch( speedstr strIn )
	{
		return FTryMatch( strIn, m_actionHandleChar );
	}

	private const string OPERATOR_CHARACTERS = "=><!|&*/+-%";

	/// <summary>
	/// Trace with state 0 holding Digit group 0 to state 0, then EOF to ID_SUCCEED: "42" reports
	/// ('4',0) and ('2',0), then takes EOF and returns true; for "4a", 'a' matches no case and the
	/// method returns false.
	/// </summary>
	public bool FTryMatch( speedstr strIn, Action<char,int> handleChar )
	{
		// Indexing an empty state list throws, so at least one state must exist before matching.
		State state = m_aryState[0];
		int ichStr = 0;
		while( true ) {
			int idNextState = ID_FAIL;
			// At end of input only EOF or Nothing transitions are considered, the first one in
			// order wins, and finding neither leaves ID_FAIL.
			if( ichStr == strIn.Length ) {
				for( int k = state.transitionFirst; k < state.transitionLast; k++ ) {
					Transition transition = m_aryTransition[k];
					if( transition.cc == CharacterClass.EOF ) {
						idNextState = transition.idNextState;
						break;
					}
					if( transition.cc == CharacterClass.Nothing ) {
						idNextState = transition.idNextState;
						break;
					}
				}
			} else {
				// Lowest group number that is passed to the handler.
				const int iStart = 0;
				char ch = strIn[ichStr];
				iChCur = ichStr;
				for( int k = state.transitionFirst; k < state.transitionLast; k++ ) {
					Transition transition = m_aryTransition[k];
					bool fSkip = false;
					switch( transition.cc ) {
					// Nothing is taken unconditionally without consuming, so any transitions
					// listed after it in the same state are never tried.
					case CharacterClass.Nothing:
						idNextState = transition.idNextState;
						fSkip = true;
						break;
					case CharacterClass.AnyCharacter:
						ichStr++;
						if( transition.nGroup >= iStart && handleChar != null ) {
							handleChar( ch, transition.nGroup );
						}
						idNextState = transition.idNextState;
						fSkip = true;
						break;
					case CharacterClass.Digit:
						if( char.IsDigit(ch) ) {
							ichStr++;
							if( transition.nGroup >= iStart && handleChar != null ) {
								handleChar( ch, transition.nGroup );
							}
							idNextState = transition.idNextState;
							fSkip = true;
						}
						break;
					case CharacterClass.LetterOrDigit:
						if( char.IsLetterOrDigit(ch) ) {
							ichStr++;
							if( transition.nGroup >= iStart && handleChar != null ) {
								handleChar( ch, transition.nGroup );
							}
							idNextState = transition.idNextState;
							fSkip = true;
						}
						break;
					case CharacterClass.Whitespace:
						if( char.IsWhiteSpace(ch) ) {
							ichStr++;
							if( transition.nGroup >= iStart && handleChar != null ) {
								handleChar( ch, transition.nGroup );
							}
							idNextState = transition.idNextState;
							fSkip = true;
						}
						break;
					case CharacterClass.Identifier:
						// Identifier accepts underscore, period, letters and digits.
						if( ch == '_' || ch == '.' || char.IsLetterOrDigit(ch) ) {
							ichStr++;
							if( transition.nGroup >= iStart && handleChar != null ) {
								handleChar( ch, transition.nGroup );
							}
							idNextState = transition.idNextState;
							fSkip = true;
						}
						break;
					case CharacterClass.Operator:
						if( OPERATOR_CHARACTERS.IndexOf(ch) >= 0 ) {
							ichStr++;
							if( transition.nGroup >= iStart && handleChar != null ) {
								handleChar( ch, transition.nGroup );
							}
							idNextState = transition.idNextState;
							fSkip = true;
						}
						break;
					case CharacterClass.SingleCharacter:
						if( ch == transition.ch ) {
							ichStr++;
							if( transition.nGroup >= iStart && handleChar != null ) {
								handleChar( ch, transition.nGroup );
							}
							idNextState = transition.idNextState;
							fSkip = true;
						}
						break;
					}
					if( fSkip ) {
						break;
					}
				}
			}
			if( idNextState == ID_FAIL ) {
				return false;
			}
			if( idNextState == ID_SUCCEED ) {
				return true;
			}
			// When the transition loops back to the same state, the current state is kept and the
			// loop examines the next position.
			if( idNextState != state.id ) {
				state = m_aryState[idNextState];
			}
		}
	}
}
