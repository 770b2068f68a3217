using UnityEngine;

/// <summary>
/// Format-string logging to the engine log, and asserts that log instead of stopping.
/// </summary>
public static class MDebug
{
	public static void Log(string str)
	{
		Debug.Log(str);
	}

	public static void LogFormat(string strFormat, params object[] aObj)
	{
		Debug.Log(string.Format(strFormat, aObj));
	}

	// Logs an error when f is false; the caller carries on.
	public static void Assert(bool f, string strFormat, params object[] aObj)
	{
		if (!f)
			Debug.LogError("Assertion failed: " + string.Format(strFormat, aObj));
	}
}
