using System.Collections.Generic;

/// <summary>
/// The combat log: the lines that narrate each turn, kept so they can be read back. The log panel
/// that the player toggles, and that the end of player input forces open, is not shown here.
/// </summary>
public static class CombatLog
{
	static List<string> s_aryStr = new List<string>();

	public static IList<string> lines { get { return s_aryStr.AsReadOnly(); } }

	public static void Log(string str)
	{
		s_aryStr.Add(str);
	}

	public static void ToggleOpenStatic()
	{
	}

	public static void ForceOpen()
	{
	}

	public static void UnforceOpen()
	{
	}
}
