using UnityEngine;

/// <summary>
/// Reports an error in the game data, naming the data it was found in.
/// </summary>
public static class ShipBuilder
{
	public static void ContextError(MData data, string strErr)
	{
		Debug.LogError("data ERROR [" + data.category + " " + data.id + "]: " + strErr);
	}
}
