/// <summary>
/// Play statistics: events that scripts count, errors worth reporting and character loads. Nothing
/// is kept or sent anywhere.
/// </summary>
public static class Tracking
{
	public static void Log(string strKey, int cHits)
	{
	}

	public static void LogError(string strErr, string strContext)
	{
	}

	public static void OnLoadCharacter()
	{
	}
}
