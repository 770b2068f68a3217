/*
 * Loads and instantiates a prefab, first synchronously from Resources and otherwise asynchronously
 * from an asset bundle. Callers poll isDone, which advances the request; once it is done, a null
 * gameObject means nothing was found.
 */
using UnityEngine;

public class PrefabLoadRequest
{
	public string name { get; private set; }
	public GameObject gameObject { get; private set; }

	bool m_fIsDone = false;
	public bool isDone
	{
		get
		{
			if (m_fIsDone)
				return true;
			Tick();
			return m_fIsDone;
		}
	}

	AssetBundleRequest m_assbunreq = null;
	GameObject m_gobjPrefab = null;

	public PrefabLoadRequest(string strName)
	{
		name = strName;
		Tick();
	}

	void Tick()
	{
		if (gameObject != null)
		{
			m_fIsDone = true;
			return;
		}

		// An asset bundle load is pending, and its completion arrives through OnCompleteAsyncLoad.
		if (m_assbunreq != null)
			return;

		GameObject gobj = Resources.Load<GameObject>(name);
		if (gobj != null)
		{
			MakeInstance(gobj);
			return;
		}

		m_assbunreq = AssetBundleManager.AsyncLoad(name + ".prefab");
		if (m_assbunreq == null)
		{
			m_fIsDone = true;
			return;
		}

		m_assbunreq.completed += OnCompleteAsyncLoad;
	}

	void MakeInstance(GameObject gobj)
	{
		m_fIsDone = true;
		if (gobj == null)
			return;
		gameObject = Object.Instantiate(gobj);
	}

	void OnCompleteAsyncLoad(AsyncOperation async)
	{
		// Ignores completions from any operation other than the current one.
		if (m_assbunreq != async)
			return;

		GameObject gobj = m_assbunreq.asset as GameObject;
		MakeInstance(gobj);

		m_assbunreq = null;
	}

}
