using UnityEngine;

/// <summary>
/// Warnings and errors for the engine log, marked with an optional tag such as Strings.LOG_TAG_STEAM.
/// </summary>
public static class TatDebug
{
	public static void LogWarning(string str, string strTag = null)
	{
		Debug.LogWarning(StrTagged(str, strTag));
	}

	public static void LogError(string str, string strTag = null)
	{
		Debug.LogError(StrTagged(str, strTag));
	}

	// "[steam] text", or the text alone without a tag.
	static string StrTagged(string str, string strTag)
	{
		return string.IsNullOrEmpty(strTag) ? str : "[" + strTag + "] " + str;
	}
}
