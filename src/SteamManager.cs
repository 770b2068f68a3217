using UnityEngine;
using Steamworks;

/// <summary>
/// The game's Steam start-up. Made on first use: it starts the Steam API once, pumps its callbacks
/// every frame and shuts it down with the game. A copy not started through Steam quits so that
/// Steam can start the game itself.
/// </summary>
public class SteamManager : MonoBehaviour
{
	// the game's own app id, as its store address in BuyDlcState names it
	public static readonly AppId_t APPID = new AppId_t(1939160);

	static SteamManager s_instance;

	bool m_fInitialized;

	static SteamManager instance
	{
		get
		{
			if (s_instance == null)
				new GameObject("SteamManager").AddComponent<SteamManager>();
			return s_instance;
		}
	}

	public static bool Initialized { get { return instance.m_fInitialized; } }

	void Awake()
	{
		if (s_instance != null)
		{
			Destroy(gameObject);
			return;
		}
		s_instance = this;

		if (SteamAPI.RestartAppIfNecessary(APPID))
		{
			Application.Quit();
			return;
		}

		m_fInitialized = SteamAPI.Init();
		if (!m_fInitialized)
			TatDebug.LogError("SteamAPI.Init() failed", Strings.LOG_TAG_STEAM);
	}

	void Update()
	{
		if (m_fInitialized)
			SteamAPI.RunCallbacks();
	}

	void OnDestroy()
	{
		if (s_instance != this)
			return;
		s_instance = null;
		if (m_fInitialized)
			SteamAPI.Shutdown();
	}
}
