using UnityEngine;

/// <summary>
/// Checks that log an error when they fail; the caller carries on.
/// </summary>
public static class Assert
{
	public static void True(bool f, string strMessage = null)
	{
		if (!f)
			Debug.LogError(strMessage == null ? "Assertion failed" : "Assertion failed: " + strMessage);
	}

	public static void False(bool f, string strMessage = null)
	{
		True(!f, strMessage);
	}
}
