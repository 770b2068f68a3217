// Stand-in for what Steam itself would do outside the game: the calls a host or test makes to give a
// DLC, open or close the overlay, read what the game asked of the overlay, and start afresh.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class StandIn
	{
		internal class Dlc
		{
			public AppId_t appid;
			public string strName;
			public bool fOwned;
		}

		internal static List<Dlc> s_aryDlc = DlcListed();
		internal static Dictionary<string, bool> s_mpStrFAchieved = new Dictionary<string, bool>();
		internal static List<object> s_aryCallback = new List<object>();
		static List<Action> s_aryQueued = new List<Action>();

		// The app's DLC as Steam lists them to every user, owned or not (the Steam ids the game's
		// DlcIds names); none is owned.
		static List<Dlc> DlcListed()
		{
			return new List<Dlc>
			{
				new Dlc { appid = new AppId_t(3247770), strName = "triangle" },
				new Dlc { appid = new AppId_t(2214110), strName = "freedrink" },
			};
		}

		// What the game asked the overlay to show, e.g. "store <app id>", oldest first.
		public static readonly List<string> overlayCalls = new List<string>();

		// The user gets and installs one of the listed DLC: it is owned from now on and
		// DlcInstalled_t is queued.
		public static void GiveDlc(AppId_t appid)
		{
			DlcFind(appid).fOwned = true;
			Queue(new DlcInstalled_t());
		}

		// The user opens or closes the overlay; GameOverlayActivated_t is queued.
		public static void SetOverlay(bool fActive)
		{
			Queue(new GameOverlayActivated_t { m_bActive = (byte)(fActive ? 1 : 0) });
		}

		// Back to the app's listed DLC, none owned; forgets achievements, overlay calls, handlers
		// and queued events.
		public static void Reset()
		{
			s_aryDlc = DlcListed();
			s_mpStrFAchieved.Clear();
			s_aryCallback.Clear();
			s_aryQueued.Clear();
			overlayCalls.Clear();
		}

		internal static Dlc DlcFind(AppId_t appid)
		{
			return s_aryDlc.Find(dlc => dlc.appid.m_AppId == appid.m_AppId);
		}

		// Queues an event for the handlers registered for its type when RunCallbacks runs.
		internal static void Queue<T>(T param)
		{
			s_aryQueued.Add(() =>
			{
				foreach (object obj in s_aryCallback.ToArray())
				{
					if (obj is Callback<T> callback && s_aryCallback.Contains(obj))
						callback.Dispatch(param);
				}
			});
		}

		internal static void RunQueued()
		{
			var aryRun = s_aryQueued.ToArray();
			s_aryQueued.Clear();
			foreach (Action run in aryRun)
				run();
		}
	}
}
