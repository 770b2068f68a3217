using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads the asset bundles in StreamingAssets: "core" at startup, then one per owned DLC. Assets
/// are found by the end of their path (with extension); a bundle that is not on disk is skipped,
/// so every lookup then misses and callers fall back to Resources.
/// </summary>
public static class AssetBundleManager
{
	const string BUNDLE_CORE = "core";

	static List<AssetBundleCreateRequest> s_aryReqPending = new List<AssetBundleCreateRequest>();
	static List<string> s_aryStrRequested = new List<string>();
	static List<AssetBundle> s_aryBundle = new List<AssetBundle>();
	static HashSet<string> s_setStrReported = new HashSet<string>();
	static bool s_fReloadData;			// a DLC came after start-up: read the data again once loaded

	public static void Init()
	{
		StartLoad(BUNDLE_CORE);
		TryLoadDlc();
		// start-up reads the data itself
		s_fReloadData = false;
	}

	/// <summary>
	/// Starts loading the bundle of each owned DLC that is not loaded yet; once they are loaded,
	/// FTryCompleteInit reads the data again, the new DLC's included.
	/// </summary>
	public static void TryLoadDlc()
	{
		foreach (var dlc in DlcIds.dlc)
		{
			if (DLC.FHasDlc(dlc.name))
				StartLoad(dlc.name);
		}
		s_fReloadData = true;
	}

	static void StartLoad(string strBundle)
	{
		if (s_aryStrRequested.Contains(strBundle))
			return;
		s_aryStrRequested.Add(strBundle);

		string strPath = Path.Combine(Application.streamingAssetsPath, strBundle);
		if (!File.Exists(strPath))
			return;
		s_aryReqPending.Add(AssetBundle.LoadFromFileAsync(strPath));
	}

	/// <summary>
	/// True once every bundle started has finished loading.
	/// </summary>
	public static bool FTryCompleteInit()
	{
		foreach (var req in s_aryReqPending)
		{
			if (!req.isDone)
				return false;
		}

		foreach (var req in s_aryReqPending)
		{
			if (req.assetBundle != null)
				s_aryBundle.Add(req.assetBundle);
		}
		s_aryReqPending.Clear();

		if (s_fReloadData)
		{
			s_fReloadData = false;
			ModelLoader.Instance.LoadLocal();
		}
		return true;
	}

	/// <summary>
	/// Forgets the loads still running, as on quit.
	/// </summary>
	public static void CancelInit()
	{
		s_aryReqPending.Clear();
	}

	public static T Load<T>(string strPath) where T : Object
	{
		string strAsset;
		AssetBundle bundle = BundleFind(strPath, out strAsset);
		if (bundle == null)
			return null;
		return bundle.LoadAsset<T>(strAsset);
	}

	/// <summary>
	/// Null when no bundle holds the asset.
	/// </summary>
	public static AssetBundleRequest AsyncLoad(string strPath)
	{
		string strAsset;
		AssetBundle bundle = BundleFind(strPath, out strAsset);
		if (bundle == null)
			return null;
		return bundle.LoadAssetAsync<Object>(strAsset);
	}

	/// <summary>
	/// Logs an asset that was asked for and found nowhere, once per name.
	/// </summary>
	public static void ReportSingleAsset(string strPath)
	{
		if (s_setStrReported.Add(strPath))
			Debug.LogWarning("Missing asset: " + strPath);
	}

	// Bundle asset names are full lower-case paths; the later bundle (a DLC) wins over core.
	static AssetBundle BundleFind(string strPath, out string strAsset)
	{
		string strLower = strPath.ToLowerInvariant().Replace('\\', '/');
		for (int i = s_aryBundle.Count - 1; i >= 0; i--)
		{
			foreach (string strName in s_aryBundle[i].GetAllAssetNames())
			{
				if (strName == strLower || strName.EndsWith("/" + strLower))
				{
					strAsset = strName;
					return s_aryBundle[i];
				}
			}
		}
		strAsset = null;
		return null;
	}
}
