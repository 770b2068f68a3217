using System.Collections.Generic;

/// <summary>
/// Play statistics: events that scripts count, errors worth reporting and character loads. They
/// are tallied for the run; nothing is sent anywhere.
/// </summary>
public static class Tracking
{
	static Dictionary<string, int> s_mpStrCHits = new Dictionary<string, int>();
	static int s_cError;
	static int s_cLoadCharacter;

	public static void Log(string strKey, int cHits)
	{
		int c;
		s_mpStrCHits.TryGetValue(strKey, out c);
		s_mpStrCHits[strKey] = c + cHits;
	}

	public static void LogError(string strErr, string strContext)
	{
		s_cError++;
	}

	public static void OnLoadCharacter()
	{
		s_cLoadCharacter++;
	}
}
