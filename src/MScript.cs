/*
 * Holds a script as named states, each an ordered list of commands. NewState adds or replaces a
 * state, and the state created when the dictionary first reaches one entry becomes firstState.
 * Executing a state runs its commands in order. Clear cascades down to every command.
 */
using System.Collections.Generic;

public class MScript : MData
{
	// Scripts are owned by tiles, so they're not in a ModelManager bucket & aren't instantiated through a factory
	public class State
	{
		public string id;
		public string[] args;
		public List<MCommand> commands;

		public State( string i, string[] aStrArgs = null )
		{
			id = i;
			args = aStrArgs;
			commands = new List<MCommand>();
		}
		public void Clear()
		{
			foreach( MCommand c in commands ) {
				c.Clear();
			}
			commands.Clear();
		}

		public void AddCommand( MCommand c )
		{
			commands.Add( c );
		}

		/// <summary>
		/// The callback is passed to each command; execution stops at the first non-OK result and
		/// returns it, and an empty list returns OK.
		/// </summary>
		public Result Execute( System.Action<MCommand> callback = null  )
		{
			foreach( MCommand c in commands ) {
				Result result = c.Execute( callback );
				if( result != Result.OK ) {
					return result;
				}
			}
			return Result.OK;
		}
	}

	public Dictionary<speedstr,State> states;

	public State firstState;

	public State StateForName( speedstr strName )
	{
		State v;
		if( states.TryGetValue( strName, out v ) ) {
			return v;
		}
		return null;
	}

	public bool FHasState( speedstr strName )
	{
		return states.ContainsKey( strName );
	}

	/// <summary>
	/// The base receives a new empty data dictionary.
	/// </summary>
	public MScript( string i ) : base( Category.SCRIPT, i, new Dictionary<speedstr, string>() )
	{
		states = new Dictionary<speedstr, State>();
	}

	public override void Clear()
	{
		// Each state's commands are cleared before the dictionary is emptied, and the base is
		// cleared last.
		foreach( State state in states.Values ) {
			state.Clear();
		}
		states.Clear();
		base.Clear();
	}

	public State NewState( speedstr id, string[] aStrArgs = null )
	{
		// Redefining an id clears the old state's commands, and a new empty State replaces it.
		if( states.ContainsKey(id) ) {
			states[id].Clear();
		}
		State result = new State( id, aStrArgs );
		states[id] = result;
		// firstState is set only when this insertion leaves exactly one entry.
		if( states.Count == 1 ) {
			firstState = result;
		}
		return result;
	}

	public override string Dump()
	{
		string str = base.Dump();
		foreach( State state in states.Values ) {
			str += "\n\t(" + state.id;
			foreach( MCommand c in state.commands ) {
				str += "\n\t\t" + c.ToString();
			}
			str += "\n\t)";
		}
		return str;
	}

	public string DumpBrief()
	{
		string str = base.Dump();
		foreach( State state in states.Values ) {
			str += "\n\t(" + state.id;
			foreach( MCommand c in state.commands ) {
				if( c.op == MCommand.Op.SAY ) {
					string strSay = c.ToString();
					// SAY text longer than 30 characters is cut to its first 30 characters and
					// closed with ...", so a 45-character line shows 30 characters followed by
					// ...".
					if( strSay.Length > 30 ) {
						str += "\n\t\t" + strSay.Substring(0,30) + "...\"";
					} else {
						str += "\n\t\t" + strSay;
					}
				} else {
					str += "\n\t\t" + c.ToString();
				}
			}
			str += "\n\t)";
		}
		return str;
	}

}
