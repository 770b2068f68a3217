using UnityEngine;
using UnityEngine.UI;

public static class TextExtensions {
	/// <summary>
	/// Determines the maximum pixel width a Text gameobject needs to show each string in aStr, without wrapping.
	/// </summary>
	public static float DxMax(this Text text, string[] aStr) {
		// Stays zero when aStr is empty, so an empty set needs no width.
		float dx = 0f;
		WolText textWol = text as WolText;
		Vector2 size = new Vector2(text.rectTransform.rect.size.x, 0f);
		foreach (string strRaw in aStr) {
			string str;
			TextGenerationSettings tgs;
			if (textWol != null) {
				string strT;
				int subType;
				textWol.AdjustString(strRaw, out strT, out str, out subType);
				tgs = textWol.TgsGet(size, subType);
			} else {
				// if we didn't pass in a WolText, just strip the string of any sort of WOL formatting
				str = WolText.StrNoBoldOrLinks(strRaw);
				tgs = text.GetGenerationSettings(size);
			}

			// The generator measures in scaled pixels. Dividing by scaleFactor gives rect units,
			// so a width of 200 at scale 2 yields 100.
			float dxString = text.cachedTextGeneratorForLayout.GetPreferredWidth(str, tgs) / tgs.scaleFactor;
			if (dx < dxString) {
				dx = dxString;
			}
		}
		return dx;
	}
}
