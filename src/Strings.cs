/// <summary>
/// Shared string constants.
/// </summary>
public static class Strings
{
	// Tag of the Steam log lines (achievements, DLC).
	public const string LOG_TAG_STEAM = "steam";
}
