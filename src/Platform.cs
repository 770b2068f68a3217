/*
 * Starts, ticks and stops the platform services in a fixed order and opens the Steam overlay store
 * page for DLC; only DLC is updated per frame.
 */
using UnityEngine;

using Steamworks;

public static class Platform
{
    public static void OnStart()
    {
        Achievements.OnStart();
        SocialOverlay.OnStart();
        DLC.OnStart();
        Rumble.OnStart();
    }

    public static void OnUpdate()
    {
        DLC.OnUpdate();
    }
    
    public static void OnShutdown()
    {
        Achievements.OnShutdown();
        DLC.OnShutdown();
        SocialOverlay.OnShutdown();
        Rumble.OnShutdown();
    }

    /// <summary>
    /// Tied to IsOverlayEnabled, since OpenDlcStore opens the store inside the overlay.
    /// </summary>
    public static bool FIsDlcStoreAvailable()
    {
        if (SteamUtils.IsOverlayEnabled())
            return true;
        return false;
    }

    public static void OpenDlcStore()
    {
        SteamFriends.ActivateGameOverlayToStore(SteamManager.APPID, EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
    }
}
