/*
 * Gives the game a static rumble API that lazily creates a RumbleImplementation, subscribes to
 * option changes and copies the rumble setting from MPermaflags into it. The implementation here
 * does nothing: it reports unavailable and disabled, ignores the enabled setting and plays
 * nothing.
 */
using UnityEngine;

public class Rumble
{
    static RumbleImplementation s_rumble = null;
    const int VERBOSITY = 0;    // 0 == normal, 1 = spew ALL the logs

    static RumbleImplementation rumble
    {
        get
        {
            // s_rumble is assigned before OnOptionsChanged runs, because that handler sets
            // isEnabled through this same getter and would otherwise recurse into creating another
            // instance.
            if (s_rumble == null)
            {
                s_rumble = RumbleImplementation.Create();
                Options.onOptionsChanged += OnOptionsChanged;
                OnOptionsChanged();
            }

            return s_rumble;
        }
    }

    public static void OnStart()
    {
        rumble.Init();
    }

    /// <summary>
    /// Both getters read s_rumble directly and return false before anything has created it, whereas
    /// the isEnabled setter goes through the rumble getter and creates it.
    /// </summary>
    public static bool isAvailable { get { return s_rumble != null && s_rumble.isAvailableInternal; } }    // do we even have a rumbling gamepad?
    public static bool isEnabled { get { return s_rumble != null && s_rumble.isEnabledInternal; } private set { rumble.isEnabledInternal = value; } }

    public static void OnOptionsChanged()
    {
        isEnabled = MPermaflags.rumble;
    }

    public static void PlayRumbleForName(string strId, bool fPauseWithWorldClock)
    {
        rumble.PlayRumbleForName(strId, fPauseWithWorldClock);
    }

    public static void PlayRumbleForSound(string strId, bool fPauseWithWorldClock)
    {
        rumble.PlayRumbleForSound(strId, fPauseWithWorldClock);
    }

    public static void StopAll()
    {
        if (s_rumble != null)
            s_rumble.StopAll();
    }

    /// <summary>
    /// Unsubscribing here means a later access resubscribes exactly once.
    /// </summary>
    public static void OnShutdown()
    {
        if (s_rumble != null)
        {
            s_rumble.Shutdown();
            s_rumble = null;
            Options.onOptionsChanged -= OnOptionsChanged;
        }
    }

    /// <summary>
    /// Calls are compiled out unless UNITY_EDITOR or DEVELOPMENT_BUILD is defined; with VERBOSITY
    /// 0, messages passed nVerb 1 or more are dropped.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    static void Log(string str, int nVerb = 0)
    {
        if (nVerb > VERBOSITY)
            return;

        Debug.Log("[rumble] " + str);
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    static void LogError(string str)
    {
        TatDebug.LogError("[rumble] " + str);
    }

    class RumbleImplementation
    {
        public static RumbleImplementation Create()
        {
            return new RumbleImplementation();
        }

        public void Init()
        {
        }

        public bool isAvailableInternal { get { return false; } }
        public bool isEnabledInternal { get { return false; } set { } }

        public void PlayRumbleForName(string strId, bool fPauseWithWorldClock)
        {
        }

        public void PlayRumbleForSound(string strId, bool fPauseWithWorldClock)
        {
        }

        public void StopAll()
        {
        }

        public void Shutdown()
        {
        }
    }
}
