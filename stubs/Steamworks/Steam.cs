// Stand-in for Steamworks.NET's static interfaces: Steam is running for one local user who owns no
// DLC. Achievements and stats are kept in memory; the events they raise are queued and handed to the
// registered Callback<T> handlers by SteamAPI.RunCallbacks, as Steam does. Nothing is sent and
// nothing is bought.
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamAPI
	{
		public static bool Init()
		{
			return true;
		}

		// The game was started through Steam, so it never needs a restart.
		public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
		{
			return false;
		}

		public static void RunCallbacks()
		{
			StandIn.RunQueued();
		}

		public static void Shutdown()
		{
		}
	}

	public static class SteamApps
	{
		public static int GetDLCCount()
		{
			return StandIn.s_aryDlc.Count;
		}

		public static bool BGetDLCDataByIndex(int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName, int cchNameBufferSize)
		{
			bool fOk = iDLC >= 0 && iDLC < StandIn.s_aryDlc.Count;
			pAppID = fOk ? StandIn.s_aryDlc[iDLC].appid : default(AppId_t);
			pbAvailable = fOk;
			pchName = fOk ? StandIn.s_aryDlc[iDLC].strName : "";
			return fOk;
		}

		public static bool BIsDlcInstalled(AppId_t appID)
		{
			StandIn.Dlc dlc = StandIn.DlcFind(appID);
			return dlc != null && dlc.fOwned;
		}
	}

	public static class SteamUserStats
	{
		public static bool RequestCurrentStats()
		{
			StandIn.Queue(new UserStatsReceived_t { m_eResult = EResult.k_EResultOK });
			return true;
		}

		public static bool StoreStats()
		{
			StandIn.Queue(new UserStatsStored_t { m_eResult = EResult.k_EResultOK });
			return true;
		}

		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			StandIn.s_mpStrFAchieved.TryGetValue(pchName, out pbAchieved);
			return true;
		}

		public static bool SetAchievement(string pchName)
		{
			StandIn.s_mpStrFAchieved[pchName] = true;
			return true;
		}

		// The achievements known so far: those set.
		public static uint GetNumAchievements()
		{
			return (uint)StandIn.s_mpStrFAchieved.Count;
		}

		public static string GetAchievementName(uint iAchievement)
		{
			var aryStr = new List<string>(StandIn.s_mpStrFAchieved.Keys);
			return iAchievement < aryStr.Count ? aryStr[(int)iAchievement] : "";
		}
	}

	public static class SteamFriends
	{
		// Recorded only; the overlay opens when a test says so (StandIn.SetOverlay).
		public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
		{
			StandIn.overlayCalls.Add("store " + nAppID.ToString());
		}
	}

	public static class SteamUtils
	{
		public static bool IsOverlayEnabled()
		{
			return true;
		}

		public static bool IsSteamRunningOnSteamDeck()
		{
			return false;
		}
	}

	public static class SteamUser
	{
		// The local user's fixed id.
		public static CSteamID GetSteamID()
		{
			return new CSteamID(76561197960265729UL);
		}
	}
}
