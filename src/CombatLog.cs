using System.Collections.Generic;

/// <summary>
/// The combat log: the lines that narrate each turn, kept so they can be read back, and whether
/// the log panel is open. The player toggles it during input; the end of player input forces it
/// open until the next input starts.
/// </summary>
public static class CombatLog
{
	static List<string> s_aryStr = new List<string>();
	static bool s_fOpen;
	static bool s_fForcedOpen;

	public static IList<string> lines { get { return s_aryStr.AsReadOnly(); } }

	public static bool isOpen { get { return s_fOpen || s_fForcedOpen; } }

	public static void Log(string str)
	{
		s_aryStr.Add(str);
	}

	public static void ToggleOpenStatic()
	{
		s_fOpen = !s_fOpen;
	}

	public static void ForceOpen()
	{
		s_fForcedOpen = true;
	}

	// The log goes back to the state the player chose.
	public static void UnforceOpen()
	{
		s_fForcedOpen = false;
	}
}
