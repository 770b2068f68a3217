/*
 * Static helpers that fetch an asset by name, first from Resources and then from an asset bundle
 * under the name plus an extension (".prefab" by default), and can instantiate it. AsyncLoad hands
 * a similar lookup to a PrefabLoadRequest.
 */
using UnityEngine;

public class PrefabLoader
{
	public static GameObject Load(string strName, bool fErrorIfMissing=true)
	{
		return Load<GameObject>(strName, fErrorIfMissing);
	}
	public static T Load<T>(string strName, bool fErrorIfMissing=true) where T:Object
	{
		return Load<T>(strName, ".prefab", fErrorIfMissing);
	}

	public static T Load<T>(string strName, string strExt, bool fErrorIfMissing=true) where T:Object
	{
		//	check for resource
		var resrc = Resources.Load<T>(strName);
		if (resrc != null)
			return resrc;

		//	check for asset bundle
		resrc = AssetBundleManager.Load<T>(strName + strExt);
		if (resrc != null)
			return resrc;

		// Missing assets are reported unless fErrorIfMissing is false, and Create always reports
		// them.
		if (fErrorIfMissing)
			AssetBundleManager.ReportSingleAsset(strName);
		return null;
	}

	public static GameObject Create(string strName)
	{
		return Create<GameObject>(strName);
	}

	public static T Create<T>(string strName) where T:Object
	{
		return Create<T>(strName, ".prefab");
	}

	public static T Create<T>(string strName, string strExt) where T:Object
	{
		// Returns null without instantiating anything when neither source has the asset.
		var aPrefab = Load<T>(strName, strExt);
		if (aPrefab == null)
			return null;
		return Object.Instantiate(aPrefab);
	}

	public static PrefabLoadRequest AsyncLoad(string strName)
	{
		return new PrefabLoadRequest(strName);
	}
}
