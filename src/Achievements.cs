/*
 * Wraps Steam user stats behind static calls: the outer class lazily creates one
 * AchievementsImplementation and forwards to it, and the inner class runs a small state machine
 * that orders stat requests and stores. Callers set a wants flag and call UpdateState, which
 * advances the state until it stops changing. Steam's UserStatsReceived and UserStatsStored
 * callbacks clear the matching pending flag and call UpdateState again. A store goes ahead of a
 * refresh when both are wanted, and neither starts while the other is in flight. OnShutdown
 * disposes the callbacks and drops the instance.
 */
using System.Linq;
using UnityEngine;

using Steamworks;

public class Achievements
{
    /// <summary>
    /// Created on first use by the instance getter and set back to null by OnShutdown, so any call
    /// after shutdown builds a fresh implementation starting again in State.Nil.
    /// </summary>
    private static AchievementsImplementation s_ach = null;
    const string LOG_PREFIX = "[steam achievements] ";

    static AchievementsImplementation instance
    {
        get
        {
            if (s_ach == null)
                s_ach = new AchievementsImplementation();

            return s_ach;
        }
    }

    public static void OnStart()
    {
        instance.Refresh();
    }

    public static bool isReady { get { return instance.isReadyInternal; } }

    public static TFN HasAchievement(string strKey)
    {
        return instance.HasAchievementInternal(strKey);
    }

    public static void GiveAchievement(string strKey)
    {
        instance.GiveAchievementInternal(strKey);
    }

    public static void TakeAchievement(string strKey)
    {
        instance.TakeAchievementInternal(strKey);
    }

    public static void ClearAchievements()
    {
        instance.ClearAchievementsInternal();
    }

    public static void LogAchievements()
    {
        instance.LogAchievementsInternal();
    }

    public static void OnShutdown()
    {
        if (s_ach == null)
            return;

        s_ach.OnShutdown();
        s_ach = null;
    }

    static void LogAchievementHeader()
    {
        Log("listing:");
    }

    static void LogAchievement(string str)
    {
        Log("  " + str);
    }

    static void LogAchievementFooter()
    {
        Log("---");
    }

    /// <summary>
    /// Routine messages go out at warning level through TatDebug, prefixed with LOG_PREFIX and
    /// tagged with the Steam log tag.
    /// </summary>
    static void Log(string str)
    {
        TatDebug.LogWarning(LOG_PREFIX + str, Strings.LOG_TAG_STEAM);
    }

    static void LogError(string str)
    {
        TatDebug.LogError(LOG_PREFIX + str, Strings.LOG_TAG_STEAM);
    }

    class AchievementsImplementation
    {
        enum State
        {
            Nil,
            NoSteam,
            Refreshing,
            Storing,
            Ready,
            Shutdown,
        }

        /// <summary>
        /// Starts as Nil by default; UpdateState has no transitions out of NoSteam or Shutdown, so
        /// once Steamworks is found uninitialized the instance never requests or stores stats.
        /// </summary>
        State m_state;
        Callback<UserStatsReceived_t> m_callbackUserStatsReceived;
        Callback<UserStatsStored_t> m_callbackUserStatsStored;
        /// <summary>
        /// Wants flags record a request waiting for the machine to reach Ready; pending flags mark
        /// a Steam call in flight and are cleared only by the matching callback.
        /// </summary>
        bool m_fWantsRefresh = false;
        bool m_fRefreshPending = false;
        bool m_fWantsStore = false;
        bool m_fStorePending = false;

        /// <summary>
        /// False before OnStart, while a refresh or store is in flight, and after shutdown; NoSteam
        /// counts as ready so callers are not held up when Steam is absent.
        /// </summary>
        public bool isReadyInternal
        {
            get
            {
                if (m_state == State.NoSteam || m_state == State.Ready)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Set after the first UserStatsReceived with OK and never cleared, so later failed
        /// refreshes keep using the stats already loaded.
        /// </summary>
        bool hasRefreshed { get; set; }

        /// <summary>
        /// The first call finds state Nil: UpdateState moves Nil to Ready (creating the callbacks),
        /// Ready to Refreshing (issuing RequestCurrentStats), then stops while the reply is
        /// pending. A call during Storing only sets the flag, and the refresh starts after the
        /// store completes.
        /// </summary>
        public void Refresh()
        {
            if (m_state == State.Refreshing)
                return;     // refreshing all achievements can take a while; wait for the results!

            m_fWantsRefresh = true;
            UpdateState();
        }

        /// <summary>
        /// Returns TFN.Nil before stats have loaded and when GetAchievement fails for the key; True
        /// or False come only from a successful lookup.
        /// </summary>
        public TFN HasAchievementInternal(string strKey)
        {
            if (!hasRefreshed)
                return TFN.Nil;

            bool fUnlocked;
            if (!SteamUserStats.GetAchievement(strKey, out fUnlocked))
            {
                LogError("failed to check for Steam achievement [" + strKey + "]");
                return TFN.Nil;
            }

            return fUnlocked ? TFN.True : TFN.False;
        }

        /// <summary>
        /// Unlocks through SetAchievement, then asks for a store even if that call failed. If a
        /// refresh is in flight the store waits: Refreshing returns to Ready only when the reply
        /// arrives, and Ready then moves to Storing.
        /// </summary>
        public void GiveAchievementInternal(string strKey)
        {
            if (!SteamManager.Initialized)
                return;

            if (!SteamUserStats.SetAchievement(strKey))
                LogError("failed to give Steam achievement [" + strKey + "]");

            m_fWantsStore = true;
            UpdateState();
        }

        public void TakeAchievementInternal(string strKey)
        {
            // We're not letting people take away achievements.

            LogError("Tried to take away an achievement, we don't allow that (but we COULD!)");
            return;
        }

        public void ClearAchievementsInternal()
        {
            // We're not letting people accidentally clear all achievements from their steam account.

            LogError("Tried to clear achievements, we don't allow that (but we COULD!)");
            return;
        }

        /// <summary>
        /// Lists every achievement API name by index from 0 to GetNumAchievements minus one,
        /// between a header and a footer line; it does not consult the state machine.
        /// </summary>
        public void LogAchievementsInternal()
        {
            var cAchievements = SteamUserStats.GetNumAchievements();

            Achievements.LogAchievementHeader();
            for (uint i = 0; i < cAchievements; i++)
            {
                string strAchievement = SteamUserStats.GetAchievementName(i);
                Achievements.LogAchievement(strAchievement);
            }
            Achievements.LogAchievementFooter();
        }

        public void OnShutdown()
        {
            SetState(State.Shutdown);
        }

        /// <summary>
        /// Clears the pending flag on any result so the machine can leave Refreshing; only an OK
        /// result marks stats as loaded.
        /// </summary>
        void OnUserStatsReceived(UserStatsReceived_t usr)
        {
            m_fRefreshPending = false;
            if (usr.m_eResult == EResult.k_EResultOK)
                hasRefreshed = true;
            else
                LogError("refresh didn't return OK, got [" + usr.m_eResult.ToString() + "]");

            UpdateState();
        }

        /// <summary>
        /// A failed store is logged but not retried; the machine still returns to Ready and then
        /// acts on any wants flags set meanwhile.
        /// </summary>
        void OnUserStatsStored(UserStatsStored_t uss)
        {
            m_fStorePending = false;
            if (uss.m_eResult != EResult.k_EResultOK)
                LogError("store didn't return OK, got [" + uss.m_eResult.ToString() + "]");

            UpdateState();
        }

        /// <summary>
        /// Each pass applies at most one transition, and the loop stops on the first pass that
        /// changes nothing, so a single call can chain Nil to Ready to Storing. The 100-pass cap
        /// logs the state and flags and stops the loop.
        /// </summary>
        void UpdateState()
        {
            for (int i = 0; true; i++)
            {
                if (i == 100)
                {
                    LogError("Steam achievements update loop ran 100 times, something's wrong\n" +
                        "\t" + m_state.ToString() + (m_fWantsRefresh ? ", wants refresh" : "") + (m_fRefreshPending ? ", refresh pending" : "") +
                        (m_fWantsStore ? ", wants store" : "") + (m_fStorePending ? ", store pending" : ""));
                    break;
                }

                State stateBefore = m_state;

                switch (m_state)
                {
                    case State.Nil:
                        if (!SteamManager.Initialized)
                            SetState(State.NoSteam);
                        else
                            SetState(State.Ready);
                        break;
                    case State.Ready:
                        if (m_fWantsStore)
                            SetState(State.Storing);
                        else if (m_fWantsRefresh)
                            SetState(State.Refreshing);
                        break;
                    // If StoreStats was refused, the pending flag was never set, so the next pass
                    // returns straight to Ready instead of waiting on a callback; Refreshing
                    // behaves the same way.
                    case State.Storing:
                        if (!m_fStorePending)
                            SetState(State.Ready);
                        break;
                    case State.Refreshing:
                        if (!m_fRefreshPending)
                            SetState(State.Ready);
                        break;
                }

                if (stateBefore == m_state)
                    break;
            }
        }

        /// <summary>
        /// Runs the entry action of the new state: Refreshing and Storing consume their wants flag
        /// and start the Steam call, Shutdown disposes the callbacks. Setting the current state
        /// again does nothing, so entry actions never repeat.
        /// </summary>
        void SetState(State state)
        {
            if (state == m_state)
                return; // noop

            // only do the following the first time
            if (m_state == State.Nil && SteamManager.Initialized)
            {
                // Callbacks are registered only when leaving Nil with Steam initialized; in
                // NoSteam none exist, and the null checks under Shutdown allow for that.
                m_callbackUserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
                m_callbackUserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
            }

            m_state = state;

            switch (m_state)
            {
                case State.Refreshing:
                    m_fWantsRefresh = false;
                    if (SteamManager.Initialized)
                    {
                        if (SteamUserStats.RequestCurrentStats())
                            m_fRefreshPending = true;
                        else
                            LogError("failed to request achievements");
                    }
                    else    // this point normally shouldn't occur, as we bail before here if we're not initialized, but just in case
                    {
                        LogError("can't refresh because Steamworks wasn't initialized!");
                    }
                    break;
                case State.Storing:
                    m_fWantsStore = false;
                    if (SteamManager.Initialized)
                    {
                        if (SteamUserStats.StoreStats())
                            m_fStorePending = true;
                        else
                            LogError("failed to store achievements");
                    }
                    else    // this point normally shouldn't occur either, for the same reason
                    {
                        LogError("can't store because Steamwork wasn't initialized");
                    }
                    break;
                case State.Shutdown:
                    if (m_callbackUserStatsReceived != null)
                    {
                        m_callbackUserStatsReceived.Dispose();
                        m_callbackUserStatsReceived = null;
                    }
                    if (m_callbackUserStatsStored != null)
                    {
                        m_callbackUserStatsStored.Dispose();
                        m_callbackUserStatsStored = null;
                    }
                    break;
            }
        }
    }
}
