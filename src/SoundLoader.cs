using System;
using System.Collections.Generic;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

/// <summary>
/// Loads every bank named in SoundBankNames. Once sample data finishes loading, it indexes events
/// case-insensitively by the last segment of their path.
/// </summary>
public class SoundLoader : MonoBehaviour
{
	public static int loadcount	{get; private set;}	// Current count of load state
	enum State {Nil = 0, Idle = 1, WaitForSoundsLoaded = 2, IndexSounds = 3};
	Dictionary<string, string> m_mpStrStrSoundIndex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);	// Sound name -> path
	static SoundLoader s_soundloader;
	State m_state;
	bool m_fWaitForLoadRequested;									// true if we have requested load to Wait
	/// <summary>
	/// Load requests made during a wait are counted here and added to loadcount only when the wait
	/// ends.
	/// </summary>
	int m_loadcountDelta;
	static List<string> s_aryStrBankLoaded = new List<string>();		// Track loaded banks so we can unload them later

	static SoundLoader instance
	{
		get
		{
			if (s_soundloader == null)
				s_soundloader = new GameObject("SoundLoader", typeof(SoundLoader)).GetComponent<SoundLoader>();
			return s_soundloader;
		}
	}

	public static string StrSoundPath(string strKey)
	{
		if (string.IsNullOrEmpty(strKey))
			return strKey;
		// An unknown name gives null, while a null or empty key is returned unchanged.
		if (instance.m_mpStrStrSoundIndex.TryGetValue(strKey, out var str))
			return str;
		return null;
	}

	public static void LoadBanksAsync()
	{
		// A bank that fails to load is skipped and not recorded, so UnloadBanks only touches banks
		// that loaded.
		if (s_aryStrBankLoaded.Count > 0)
			s_aryStrBankLoaded.Clear();

		// Get enum list names from SoundBanks
		foreach(string strPath in SoundBankNames.names)
		{
			try
			{
				RuntimeManager.LoadBank(strPath, false);
				s_aryStrBankLoaded.Add(strPath);
			}
			catch (Exception)
			{
				continue;
			}
		}

		instance.WaitForSoundsLoaded();
	} // LoadBanksAsync()

	public static bool FIsDoneLoadingBanks()
	{
		if (RuntimeManager.AnySampleDataLoading())
			return false;
		return true;
	}

	public static void UnloadBanks()
	{
		foreach(string strBank in s_aryStrBankLoaded)
			RuntimeManager.UnloadBank(strBank);
		s_aryStrBankLoaded.Clear();
	} // UnloadBanks()

	public static void Flush()
	{
		UnloadBanks();
		LoadBanksAsync();
	} // Flush()

	public static void LogCache()
	{
	}

	public static Dictionary<string, string> eventIdMap
	{
		get { return instance.m_mpStrStrSoundIndex; }
	}

	void Update()
	{
		// This is the possible sequence:
		//   - Nil moves to Idle
		//   - In Idle, a requested load moves to WaitForSoundsLoaded
		//   - When sample data is done loading move to IndexSounds
		//   - Index event paths and set state to Idle
		for (int i = 0; i < 100; i++)
		{
			State state = m_state;

			switch(m_state)
			{
			case State.Nil:
				SetState(State.Idle);
				break;
			case State.Idle:
				if (m_fWaitForLoadRequested)
					SetState(State.WaitForSoundsLoaded);
				break;
			case State.WaitForSoundsLoaded:
				if (FIsDoneLoadingBanks())
					SetState(State.IndexSounds);
				break;
			case State.IndexSounds:
				SetState(State.Idle);
				break;
			}

			if (m_state == state)
				break;
		}
	}

	void SetState(State state)
	{
		if (m_state == state)
			return;

		// Leaving state code
		if (m_state == State.WaitForSoundsLoaded)
		{
			m_fWaitForLoadRequested = false;
			loadcount += m_loadcountDelta;
			m_loadcountDelta = 0;
		}

		m_state = state;

		// Entering state code
		switch(m_state)
		{
		case State.IndexSounds:
			// The index is rebuilt from scratch, so names from banks that are no longer loaded
			// disappear.
			m_mpStrStrSoundIndex.Clear();

			FMOD.Studio.System system = RuntimeManager.StudioSystem;
			system.getBankCount(out int cBank);
			if (cBank > 0)
			{
				Bank[] aBank = new Bank[cBank];
				RuntimeManager.StudioSystem.getBankList(out aBank);

				foreach (Bank bank in aBank)
				{
					bank.getPath(out var strPath);

					if (strPath.EndsWith(".strings"))
						continue;

					bank.getEventCount(out int cEvents);
					if (cEvents <= 0)
						continue;
					FMOD.Studio.EventDescription[] aEventdesc;
					bank.getEventList(out aEventdesc);
					foreach (FMOD.Studio.EventDescription eventdesc in aEventdesc)
					{
						eventdesc.getPath(out var strPathF);
						if (string.IsNullOrEmpty(strPathF))
							continue;

						int iSlashLast = strPathF.LastIndexOf('/');
						if (iSlashLast < 0)
							continue;

						var strName = strPathF.Substring(iSlashLast + 1);
						// For example, "event:/ui/click" is stored under "click". Events in
						// different folders with the same final name collide, and the last one
						// indexed wins.
						m_mpStrStrSoundIndex[strName] = strPathF;
					}
				}
			}
			break;
		}
	} // SetState()

	void WaitForSoundsLoaded()
	{
		m_fWaitForLoadRequested = true;
		m_loadcountDelta++;
	}
};



//
// This indexes all sounds in loaded banks and maps a sound name to its full path.
//
