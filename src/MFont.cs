/*
 * Maps font ids to text settings parsed from the "data_fonts" bucket: a font path, a size, an RGBA
 * colour and an alignment. Find rebuilds the static table from the bucket whenever
 * ModelManager.loadCount differs from the count last seen, then looks up the id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// font settings read from the font data bucket
public class MFont
{
	// data buckets
	public const string FONT_BUCKET = "data_fonts";
	// [fontname] [size] [color] [centerAlignment]

	public string id;

	public string font; // font name - path to the font
	public int size;
	public Color32 color;
	public TextAlignment alignment;

	public static MFont Find(string strName)
	{
		if (s_loadcount != ModelManager.loadCount)
		{
			s_loadcount = ModelManager.loadCount;
			Load();
		}
		MFont font;
		// An unknown id returns null.
		if (!s_mpStrMfont.TryGetValue(strName, out font))
			return null;
		return font;
	}

	// load the fonts from the bucket so that we can read them.
	static void Load()
	{
		MBucket bucket = ModelManager.GetBucket(FONT_BUCKET);
		// A missing bucket returns before Clear, so the fonts from the previous load stay
		// available.
		if (bucket == null)
			return;
		s_mpStrMfont.Clear();
		foreach (speedstr strid in bucket.GetDataKeys())
		{
			string str = bucket.GetString(strid, null);
			if (string.IsNullOrEmpty(str))
				continue;
			speedstr[] aStrArg;
			int nTmp;
			// Entries need a font and an integer size. Any other entry is skipped.
			if (!Arguments.FTrySplitArgs((speedstr)str, out aStrArg, ArgumentsStyle.Deluxe) || aStrArg.Length < 2 || !int.TryParse(aStrArg[1], out nTmp))
				continue;
			MFont mfont = new MFont();
			mfont.id = strid;
			mfont.font = ((string)aStrArg[0]).Trim();
			mfont.size = nTmp;
			mfont.color = new Color32(0, 0, 0, 255);
			mfont.alignment = TextAlignment.Center;

			// Arguments that parse as bytes fill r, g, b and a in that order. Any other argument
			// is checked for "left", "center" or "right". For example, "Arial 12 255 0 0 left"
			// gives red, opaque and left-aligned text. A fifth byte or later is ignored.
			int nColorComponent = 0;
			for (int i = 2; i < aStrArg.Length; i++)
			{
				string strT = aStrArg[i];
				byte nTmp2;
				if (!byte.TryParse(strT, out nTmp2))
				{
					switch (strT.ToLower())
					{
						case "left":
							mfont.alignment = TextAlignment.Left;
							break;
						case "center":
							mfont.alignment = TextAlignment.Center;
							break;
						case "right":
							mfont.alignment = TextAlignment.Right;
							break;
					}
					continue;
				}
				switch (nColorComponent)
				{
					case 0:
						mfont.color.r = nTmp2;
						break;
					case 1:
						mfont.color.g = nTmp2;
						break;
					case 2:
						mfont.color.b = nTmp2;
						break;
					case 3:
						mfont.color.a = nTmp2;
						break;
				}
				nColorComponent++;
			}
			s_mpStrMfont[strid] = mfont;
		}
	}

	static Dictionary<string, MFont> s_mpStrMfont = new Dictionary<string, MFont>();
	static int s_loadcount;
}
