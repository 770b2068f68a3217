/*
 * Returns the Steam user ID as text, or a fixed placeholder without Steamworks.
 */
using UnityEngine;

using Steamworks;

public class UserInfo
{
    public static string StrUserID()
    {
        if (!SteamManager.Initialized)
            return "unknown-steam-user";
        return SteamUser.GetSteamID().ToString();
    }
}
