// Stand-in for UnityEngine's ColorUtility and LayerMask: html colour strings parsed as the engine
// reads them; layer names get stable numbers (the engine's built-in ones, then 8, 9, ... in the
// order they are first asked for).
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	public static class ColorUtility
	{
		static Dictionary<string, string> s_mpNamed = new Dictionary<string, string>
		{
			{ "red", "FF0000" }, { "cyan", "00FFFF" }, { "blue", "0000FF" }, { "darkblue", "0000A0" },
			{ "lightblue", "ADD8E6" }, { "purple", "800080" }, { "yellow", "FFFF00" }, { "lime", "00FF00" },
			{ "fuchsia", "FF00FF" }, { "white", "FFFFFF" }, { "silver", "C0C0C0" }, { "grey", "808080" },
			{ "black", "000000" }, { "orange", "FFA500" }, { "brown", "A52A2A" }, { "maroon", "800000" },
			{ "green", "008000" }, { "olive", "808000" }, { "navy", "000080" }, { "teal", "008080" },
			{ "aqua", "00FFFF" }, { "magenta", "FF00FF" },
		};

		// "#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" or a colour name
		public static bool TryParseHtmlString(string htmlString, out Color color)
		{
			color = new Color(0, 0, 0, 1);
			if (string.IsNullOrEmpty(htmlString))
				return false;
			string strHex;
			if (htmlString[0] == '#')
				strHex = htmlString.Substring(1);
			else if (!s_mpNamed.TryGetValue(htmlString.ToLowerInvariant(), out strHex))
				return false;
			if (strHex.Length == 3 || strHex.Length == 4)
			{
				string strLong = "";
				foreach (char ch in strHex)
					strLong += new string(ch, 2);
				strHex = strLong;
			}
			if (strHex.Length == 6)
				strHex += "FF";
			uint n;
			if (strHex.Length != 8 || !uint.TryParse(strHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n))
				return false;
			color = new Color((n >> 24) / 255f, ((n >> 16) & 0xFF) / 255f, ((n >> 8) & 0xFF) / 255f, (n & 0xFF) / 255f);
			return true;
		}
	}

	public struct LayerMask
	{
		static List<string> s_rgstrLayer = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName))
				return -1;
			int n = s_rgstrLayer.IndexOf(layerName);
			if (n >= 0)
				return n;
			if (s_rgstrLayer.Count >= 32)
				return -1;
			// A name that is not yet known is given the next free number here, up to 32 layers;
			// Unity never adds a layer at run time and returns -1 for any name not set in the
			// project's layer settings.
			s_rgstrLayer.Add(layerName);
			return s_rgstrLayer.Count - 1;
		}
	}
}
