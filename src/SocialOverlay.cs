/*
 * Tracks whether the Steam overlay is open: OnStart registers a GameOverlayActivated callback that
 * stores the latest state, and OnShutdown disposes it and drops the instance.
 */
using UnityEngine;

using Steamworks;

public class SocialOverlay
{
    static SocialOverlayImplementation s_so = null;

    static SocialOverlayImplementation instance
    {
        get
        {
            if (s_so == null)
                s_so = new SocialOverlayImplementation();

            return s_so;
        }
    }

    public static void OnStart()
    {
        instance.OnStart();
    }

    public static void OnShutdown()
    {
        if (s_so == null)
            return;

        s_so.OnShutdown();
        s_so = null;
    }

    /// <summary>
    /// Reports false until the first callback; read after shutdown, the getter builds a fresh
    /// instance with no callback, so it stays false.
    /// </summary>
    public static bool isOverlayActive { get { return instance.isOverlayActive; } }

    class SocialOverlayImplementation
    {
        Callback<GameOverlayActivated_t> m_callbackOverlayActivated;

        public bool isOverlayActive { get; private set; }

        public void OnStart()
        {
            m_callbackOverlayActivated = Callback<GameOverlayActivated_t>.Create(OnOverlayActivated);
        }

        void OnOverlayActivated(GameOverlayActivated_t goa)
        {
            // Any nonzero m_bActive counts as open.
            isOverlayActive = goa.m_bActive != 0;
        }

        public void OnShutdown()
        {
            if (m_callbackOverlayActivated != null)
            {
                m_callbackOverlayActivated.Dispose();
                m_callbackOverlayActivated = null;
            }
        }
    }
}
