/*
 * Tracks which Steam DLC the player owns and records the result as permanent flags that the game
 * reads by internal name. The static DLC class lazily creates one DlcImplementation and forwards
 * to it; the implementation walks Nil, LoadModel, CheckServer, RemapNames and Ready, loading the
 * name-to-id table from DlcIds, querying SteamApps, then writing dlc_ and dlc_available_ flags
 * through MPermaflags. Refresh resets the machine to Nil, and the next OnUpdate or query runs it
 * forward again. A DlcInstalled callback triggers such a refresh, and FTryPollDlcInstalled reports
 * once when newly installed DLC was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Steamworks;

public class DLC
{
    static DlcImplementation s_dlc = null;

    static DlcImplementation instance
    {
        get
        {
            if (s_dlc == null)
                s_dlc = new DlcImplementation();

            return s_dlc;
        }
    }

    public static void OnStart()
    {
        instance.OnStart();
    }

    public static bool FHasDlc(string strName)
    {
        return instance.FHasDlc(strName);
    }

    public static bool FIsDlcAvailable(string strName)
    {
        return instance.FIsDlcAvailable(strName);
    }

    public static void ReportAllDLC()
    {
        instance.ReportAll();
    }

    static public void Refresh()
    {
        instance.ForceRefresh();
    }

    /// <summary>
    /// Unlike the query methods, does not create the implementation, so nothing advances until
    /// OnStart or a query has run.
    /// </summary>
    public static void OnUpdate()
    {
        if (s_dlc != null)
            s_dlc.OnUpdate();
    }

    public static bool FTryPollDlcInstalled()
    {
        if (s_dlc == null)
            return false;

        return s_dlc.FTryPollDlcInstalled();
    }

    public static void OnShutdown()
    {
        if (s_dlc == null)
            return;

        s_dlc.OnShutdown();
        s_dlc = null;
    }

    static void Log(string str)
    {
        TatDebug.LogWarning(DlcImplementation.LOG_PREFIX + str, Strings.LOG_TAG_STEAM);
    }

    static void LogError(string str)
    {
        TatDebug.LogError(DlcImplementation.LOG_PREFIX + str, Strings.LOG_TAG_STEAM);
    }

    class DlcImplementation
    {
        public const string DLC_OWNED_PREFIX = "dlc_";
        public const string DLC_AVAILABLE_PREFIX = "dlc_available_";
        public const string LOG_PREFIX = "[steam dlc] ";

        public enum State
        {
            Nil,
            LoadModel,
            CheckServer,
            RemapNames,
            Ready,
            Shutdown,
        }

        struct DlcInfo
        {
            public string name;
            public string id;
            public bool installed;
            public bool available;
        }

        State m_state;
        /// <summary>
        /// Set when Ready is first reached and never cleared; the first RemapNames runs just before
        /// that, so DLC already installed at startup never raises m_fDlcInstalled, only DLC found
        /// by later refreshes.
        /// </summary>
        bool m_fNotifyDlcInstalled = false;
        bool m_fDlcInstalled = false;           // more DLC got installed!

        Dictionary<string, string> m_mpStrInternalId = new Dictionary<string, string>(); // [internal name] -> id
        List<DlcInfo> m_aryDi = new List<DlcInfo>();

        public void OnStart()
        {
            m_callbackDlcInstalled = Callback<DlcInstalled_t>.Create(OnDlcInstalled);

            DLC.Refresh();
        }

        public void OnShutdown()
        {
            SetState(State.Shutdown);
        
            if (m_callbackDlcInstalled != null)
            {
                m_callbackDlcInstalled.Dispose();
                m_callbackDlcInstalled = null;
            }
        }

        void OnDlcInstalled(DlcInstalled_t dlc)
        {
            DLC.Refresh();
        }

        public void OnUpdate()
        {
            UpdateState();
        }

        /// <summary>
        /// Each FTry step returns true, so one call runs Nil through LoadModel, CheckServer and
        /// RemapNames to Ready in four transitions and stops on the fifth pass; the 10-pass cap
        /// bounds a run of state changes.
        /// </summary>
        void UpdateState()
        {
            for (int iTry = 0; iTry < 10; iTry++)
            {
                State stateBefore = m_state;

                switch (m_state)
                {
                    case State.Nil:
                        SetState(State.LoadModel);
                        break;
                    case State.LoadModel:
                        if (FTryLoadModel())
                            SetState(State.CheckServer);
                        break;
                    case State.CheckServer:
                        if (FTryCheckServer())
                            SetState(State.RemapNames);
                        break;
                    case State.RemapNames:
                        RemapNames();
                        SetState(State.Ready);
                        break;
                    case State.Ready:
                        // no-op
                        break;
                }

                if (m_state == stateBefore)
                    break;
            }
        }

        /// <summary>
        /// Re-entering the current state is ignored, so ForceRefresh while already at Nil changes
        /// nothing.
        /// </summary>
        void SetState(State state)
        {
            if (m_state == state)
                return;

            m_state = state;
            if (m_state == State.Ready)
                m_fNotifyDlcInstalled = true;
        }

        /// <summary>
        /// Rebuilds the table from DlcIds.dlc, skipping entries with an empty name; a repeated name
        /// keeps the last entry's Steam id.
        /// </summary>
        bool FTryLoadModel()
        {
            m_mpStrInternalId.Clear();
            for (int iDlc = 0; iDlc < DlcIds.dlc.Length; iDlc++)
            {
                var dlcCur = DlcIds.dlc[iDlc];
                if (string.IsNullOrEmpty(dlcCur.name))
                {
                    LogError("DLC info #" + iDlc.ToString() + " have an empty name, not including it in DLC checks with the platform");
                    continue;
                }

                string sz = dlcCur.steam;
                m_mpStrInternalId[dlcCur.name] = sz;
            }

            return true;
        }

        bool FTryCheckServer()
        {
            m_aryDi.Clear();

            // DLC is enumerated by index, and an index whose data lookup fails is left out of the
            // list. The app id is kept in string form so RemapNames can compare it with the ids
            // from DlcIds.
            int cDlc = SteamApps.GetDLCCount();
            for (int iDlc = 0; iDlc < cDlc; iDlc++)
            {
                AppId_t app;
                bool fAvailable;
                string strName;
                if (SteamApps.BGetDLCDataByIndex(iDlc, out app, out fAvailable, out strName, 1024))
                {
                    DlcInfo di;
                    di.name = strName;
                    di.id = app.ToString();
                    di.available = fAvailable;
                    di.installed = SteamApps.BIsDlcInstalled(app);

                    m_aryDi.Add(di);
                }
            }

            return true;
        }

        /// <summary>
        /// Finds each internal entry's id in the platform list by linear search. An id Steam does
        /// not list leaves installed and available false, logs a warning, and still overwrites both
        /// flags. Example: internal x maps to id 123, Steam reports 123 installed and dlc_x was
        /// false, so a new install is noted.
        /// </summary>
        void RemapNames()
        {
            bool fInstalledNewDlc = false;

            // for each dlc id we know, see what platform name we have for it
            foreach (var strName_strId in m_mpStrInternalId)
            {
                bool fInstalled = false;
                bool fAvailable = false;
                int iDi;
                for (iDi = 0; iDi < m_aryDi.Count; iDi++)
                {
                    if (m_aryDi[iDi].id == strName_strId.Value)
                    {
                        fInstalled = m_aryDi[iDi].installed;
                        fAvailable = m_aryDi[iDi].available;
                        break;
                    }
                }

                if (iDi == m_aryDi.Count)
                    Log("Warning: the dlc bucket contains [" + strName_strId.Key + "] -> [" + strName_strId.Value + "], but no such DLC is known on this platform!");

                string strInternalFlag = DLC_OWNED_PREFIX + strName_strId.Key;
                if (fInstalled && !MPermaflags.GetBool(strInternalFlag, false, true))
                    fInstalledNewDlc = true;

                // write the flags, regardless of if we found an entry for it on the platform or not
                MPermaflags.SetBool(strInternalFlag, fInstalled);
                MPermaflags.SetBool(DLC_AVAILABLE_PREFIX + strName_strId.Key, fAvailable);
            }
            if (fInstalledNewDlc && m_fNotifyDlcInstalled)
                m_fDlcInstalled = true;
        }

        /// <summary>
        /// A one-shot latch: returns true once per detected install, then false until another
        /// refresh finds more.
        /// </summary>
        public bool FTryPollDlcInstalled()
        {
            if (!m_fDlcInstalled)
                return false;

            m_fDlcInstalled = false;
            return true;
        }

        /// <summary>
        /// Runs UpdateState first so a pending refresh finishes before the flag is read.
        /// </summary>
        public bool FHasDlc(string strName)
        {
            UpdateState();
            return MPermaflags.GetBool(DLC_OWNED_PREFIX + strName);
        }

        public bool FIsDlcAvailable(string strName)
        {
            UpdateState();
            return MPermaflags.GetBool(DLC_AVAILABLE_PREFIX + strName, true);
        }

        /// <summary>
        /// After shutdown the state stays Shutdown, which UpdateState has no case for, so no
        /// refresh runs again.
        /// </summary>
        public void ForceRefresh()
        {
            if (m_state == State.Shutdown)
                return;

            SetState(State.Nil);
        }

        /// <summary>
        /// Prints each internal name marked x when owned, then every DLC Steam listed with its
        /// installed mark; each FHasDlc call reruns UpdateState, which does nothing at Ready.
        /// </summary>
        public void ReportAll()
        {
            UpdateState();
            Log("Current DLC:");
            foreach (var strName_strId in m_mpStrInternalId)
            {
                bool fHasDlc = FHasDlc(strName_strId.Key);
                Log("(" + (fHasDlc ? 'x' : ' ') + ") " + strName_strId.Key + " - " + strName_strId.Value);
            }
            Log("All known platform DLC:");
            foreach (var di in m_aryDi)
                Log("(" + (di.installed ? 'x' : ' ') + ") " + di.id + " - " + di.name);
        }

        Callback<DlcInstalled_t> m_callbackDlcInstalled;
    }
}
