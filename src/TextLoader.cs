/*
 * Loads a TextAsset by name, first from Resources and then from the asset bundles with the
 * extension added. Returns null if neither has it.
 */
using UnityEngine;

public class TextLoader
{
	public static TextAsset Load(string strName, string strExt = ".json")
	{
		TextAsset txt = Resources.Load<TextAsset>(strName);
		if (txt != null)
			return txt;

		txt = AssetBundleManager.Load<TextAsset>(strName + strExt);
		if (txt != null)
			return txt;

		return null;
	}

	public static byte[] LoadBytes(string strName)
	{
		TextAsset txt = Load(strName, ".bytes");
		if (txt == null)
		{
			return null;
		}
		return txt.bytes;
	}
}
