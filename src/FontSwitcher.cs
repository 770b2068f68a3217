using System.Collections.Generic;

/// <summary>
/// The text size setting. Texts register here when they wake; renderScale is the drawn size over
/// the authored size and fixedFontScale the extra scale for fixed-size (bitmap) fonts. Both stay
/// 1, the normal size, as nothing in the game changes them.
/// </summary>
public static class FontSwitcher
{
	public static float renderScale = 1f;
	public static float fixedFontScale = 1f;

	static List<WolText> s_aryText = new List<WolText>();

	// Destroyed texts are dropped as new ones come.
	public static void AddText(WolText text)
	{
		s_aryText.RemoveAll(textT => textT == null);
		s_aryText.Add(text);
	}
}
