/// <summary>
/// The text size setting. renderScale is the drawn size over the authored size and fixedFontScale
/// the extra scale for fixed-size (bitmap) fonts. Both stay 1, the normal size, as nothing in the
/// game changes them, so no text registered here is ever resized.
/// </summary>
public static class FontSwitcher
{
	public static float renderScale = 1f;
	public static float fixedFontScale = 1f;

	public static void AddText(WolText text)
	{
	}
}
