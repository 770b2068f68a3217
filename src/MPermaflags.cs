/*
 * Keeps one process-wide set of string flags in a single MData object that is created lazily on
 * first access, and wraps it in static typed getters and setters that convert each string key to
 * speedstr before forwarding. The setting properties further down read with a fixed default and
 * with warnings turned off, so an unset flag quietly reads as that default. JsoSerialize copies
 * the current entries into a JSON object. Deserialize throws away the current object and builds a
 * new one from JSON, so any value set before that call is lost unless it is present in the JSON.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MPermaflags
{
    /// <summary>
    /// Stays null until the first read of instance or a call to Deserialize, and each later
    /// MakeInstance call replaces it. Code that keeps a reference to the old MData after a
    /// Deserialize still points at the discarded object.
    /// </summary>
    private static MData s_permaflags;

    #region Keys

    public const string KEY_KEYMAPPING = "keyboard_mapping";
    public const string KEY_ALLOW_GAMEPAD = "disallow_gamepad";
    public const string KEY_DIALOG_SPEED = "__dialog_speed__";
    public const string KEY_COMBAT_SPEED = "__combat_speed__";
    public const string KEY_HORSE_SPEED = "__horse_speed__";
    public const string KEY_RUMBLE_ENABLED = "rumble";
    public const string KEY_MASTER_LEVEL = "masterlevel";
    public const string KEY_SFX_LEVEL = "sfxlevel";
    public const string KEY_MUSIC_LEVEL = "musiclevel";
    public const string KEY_COMBAT_AUDIO_DISABLED = "combataudiodisabled";
    public const string KEY_NIGHTMODE_ENABLED = "nightmodeenabled";
    public const string KEY_NIGHTMODE_LEVEL = "nightmodelevel";
    public const string KEY_DISABLE_LIGHT_FLASHING = "disablelightflashing";

    public const string KEY_BUILD_VERSION = "buildversion";
    public const string KEY_YEAR = "YYYY";
    public const string KEY_MONTH = "MM";
    public const string KEY_DAY = "DD";
    public const string KEY_HOUR = "hh";
    public const string KEY_MINUTE = "mm";
    public const string KEY_SECOND = "ss";
    public const string KEY_SPRITE_AGE_LIMIT = "spriteagelimit";
    public const string KEY_FREE_MEMORY_EVERY_WAA = "strictmemory";
    public const string KEY_UNLOAD_UNUSED_ASSETS_BEFORE_EVERY_WAA_LOAD = "strictassetsbefore";
    public const string KEY_UNLOAD_UNUSED_ASSETS_AFTER_EVERY_WAA_LOAD = "strictassetsafter";
    public const string KEY_HIDE_BUILD_VERSION = "hidebuildversion";
    public const string KEY_SFX_DROPBOX_SUBPATH = "fmod_banks_folder";

    #endregion

    /// <summary>
    /// The class is never instantiated; every member is static and shares s_permaflags.
    /// </summary>
    private MPermaflags()
    {
    }

    #region Accessors

    public static MData instance
    {
        get
        {
            if (s_permaflags == null)
            {
                MakeInstance();
            }
            return s_permaflags;
        }
    }

    /// <summary>
    /// A null argument starts an empty flag set, while Deserialize passes the parsed dictionary.
    /// Both paths set removeZeroes to false on the new object.
    /// </summary>
    private static void MakeInstance(
        Dictionary<string, string> mpStrStr = null /* null indicates new data set */)
    {
        if (mpStrStr == null)
        {
            mpStrStr = new Dictionary<string, string>();
        }
        s_permaflags = new MData(MData.Category.FLAGS, "permaflags", mpStrStr);
        s_permaflags.removeZeroes = false;
    }

    /// <summary>
    /// Exposes the live dictionary of the current instance, keyed by speedstr; JsoSerialize
    /// enumerates this same collection.
    /// </summary>
    public static Dictionary<speedstr, string> data
    {
        get { return instance.data; }
    }

    #region Helpers

    /// <summary>
    /// Casts the key to speedstr and forwards it, while the overload below takes a speedstr
    /// directly and skips the cast.
    /// </summary>
    public static string GetString(string strKey, string strDefault = null,
        bool fWarnIfMissing = true)
    {
        return instance.GetString((speedstr)strKey, strDefault, fWarnIfMissing);
    }

    public static string GetString(speedstr strKey, string strDefault = null,
        bool fWarnIfMissing = true)
    {
        return instance.GetString(strKey, strDefault, fWarnIfMissing);
    }

    /// <summary>
    /// When a caller gives no default, int.MinValue is what MData receives, and a missing key warns
    /// unless fWarnIfMissing is false. GetFloat uses Single.MinValue in the same role.
    /// </summary>
    public static int GetInt(string strKey, int nDefault = int.MinValue,
        bool fWarnIfMissing = true)
    {
        return instance.GetInt((speedstr)strKey, nDefault, fWarnIfMissing);
    }

    public static float GetFloat(string strKey, float gDefault = Single.MinValue,
        bool fWarnIfMissing = true)
    {
        return instance.GetFloat((speedstr)strKey, gDefault, fWarnIfMissing);
    }

    public static bool GetBool(string strKey, bool fDefault = false,
        bool fWarnIfMissing = true)
    {
        return instance.GetBool((speedstr)strKey, fDefault, fWarnIfMissing);
    }

    public static void SetString(string strKey, string strValue)
    {
        instance.SetString((speedstr)strKey, strValue);
    }

    public static void SetInt(string strKey, int nValue)
    {
        instance.SetInt((speedstr)strKey, nValue);
    }

    public static void SetFloat(string strKey, float gValue)
    {
        instance.SetFloat((speedstr)strKey, gValue);
    }

    public static void SetBool(string strKey, bool fValue)
    {
        instance.SetBool((speedstr)strKey, fValue);
    }

    /// <summary>
    /// Forwards to MData.AddToInt, so what happens to an absent key depends on MData.
    /// </summary>
    public static void AddToInt(string strKey, int nValue)
    {
        instance.AddToInt((speedstr)strKey, nValue);
    }

    public static bool HasKey(string strKey)
    {
        return instance.HasKey((speedstr)strKey);
    }

    public static void RemoveKey(string strKey)
    {
        instance.RemoveKey((speedstr)strKey);
    }

    /// <summary>
    /// Passes the prefix straight through as a speedstr; counting and matching happen inside MData.
    /// </summary>
    public static int CstrCountFlags(string strKeyPrefix)
    {
        return instance.CstrCountFlags((speedstr)strKeyPrefix);
    }

    public static void RemoveKeysWithPrefix(string strKeyPrefix)
    {
        instance.RemoveKeysWithPrefix((speedstr)strKeyPrefix);
    }

    #endregion

    #endregion

    #region Serialization

    /// <summary>
    /// Each key is cast back to string and each value is added as a JSON string field, so ints,
    /// floats and bools written through the setters come out as the text stored for them.
    /// </summary>
    public static JSONObject JsoSerialize()
    {
        JSONObject jso = JSONObject.Create(JSONObject.Type.OBJECT);
        foreach(KeyValuePair<speedstr, string> kvp in instance.data)
        {
            jso.AddField((string)kvp.Key, kvp.Value);
        }
        return jso;
    }

    /// <summary>
    /// Replaces the whole flag set: keys that are missing from jso no longer exist afterwards, and
    /// the getters then fall back to their defaults.
    /// </summary>
    public static void Deserialize(JSONObject jso)
    {
        MakeInstance(jso.ToDictionary());
    }

    #endregion

    #region Settings

    public static string keymapping
    {
        get { return GetString(KEY_KEYMAPPING, null, false); }
        set { SetString(KEY_KEYMAPPING, value); }
    }

    public static bool allowGamepad
    {
        // An absent key reads as true, so the gamepad is allowed until something stores false
        // under this key.
        get { return GetBool(KEY_ALLOW_GAMEPAD, true, false); }
        set { SetBool(KEY_ALLOW_GAMEPAD, value); }
    }

    public static float dialogSpeed
    {
        // An unset speed reads as 1f; combatSpeed and horseSpeed use the same default.
        get { return GetFloat(KEY_DIALOG_SPEED, 1f, false); }
        set { SetFloat(KEY_DIALOG_SPEED, value); }
    }

    public static float combatSpeed
    {
        get { return GetFloat(KEY_COMBAT_SPEED, 1f, false); }
        set { SetFloat(KEY_COMBAT_SPEED, value); }
    }

    public static float horseSpeed
    {
        get { return GetFloat(KEY_HORSE_SPEED, 1f, false); }
        set { SetFloat(KEY_HORSE_SPEED, value); }
    }

    public static bool rumble
    {
        // An unset key reads as true, so rumble stays on until something stores false.
        get { return GetBool(KEY_RUMBLE_ENABLED, true, false); }
        set { SetBool(KEY_RUMBLE_ENABLED, value); }
    }

    /// <summary>
    /// Needed because masterLevel returns 100 both when 100 is stored and when nothing is stored;
    /// this is the only way to tell the two cases apart. sfxLevelSet and musicLevelSet work the
    /// same way.
    /// </summary>
    public static bool masterLevelSet { get { return(HasKey(KEY_MASTER_LEVEL)); } }
    public static int masterLevel
    {
        get { return (GetInt(KEY_MASTER_LEVEL, 100, false)); }
        set { SetInt(KEY_MASTER_LEVEL, value); }
    }

    public static bool sfxLevelSet { get { return(HasKey(KEY_SFX_LEVEL)); } }
    public static int sfxLevel
    {
        get { return (GetInt(KEY_SFX_LEVEL, 100, false)); }
        set { SetInt(KEY_SFX_LEVEL, value); }
    }

    public static bool musicLevelSet { get { return(HasKey(KEY_MUSIC_LEVEL)); } }
    public static int musicLevel
    {
        get { return (GetInt(KEY_MUSIC_LEVEL, 100, false)); }
        set { SetInt(KEY_MUSIC_LEVEL, value); }
    }

    /// <summary>
    /// An unset key reads as false, so combat audio plays until this flag is stored as true.
    /// </summary>
    public static bool combatAudioDisabled
    {
        get { return GetBool(KEY_COMBAT_AUDIO_DISABLED, false, false); }
        set { SetBool(KEY_COMBAT_AUDIO_DISABLED, value); }
    }

    public static bool nightmodeEnabled
    {
        // Default: false
        get { return GetBool(KEY_NIGHTMODE_ENABLED, false, false); }
        set { SetBool(KEY_NIGHTMODE_ENABLED, value); }
    }

    public static float nightmodeLevel
    {
        // Default: 50%
        get { return GetFloat(KEY_NIGHTMODE_LEVEL, 0.5f, false); }
        set { SetFloat(KEY_NIGHTMODE_LEVEL, value); }
    }

    public static bool disablelightflashing
    {
        get { return GetBool(KEY_DISABLE_LIGHT_FLASHING, false, false); }
        set { SetBool(KEY_DISABLE_LIGHT_FLASHING, value); }
    }

    #endregion

    #region Version and Bugfixing

    /// <summary>
    /// Reads 0 when no build version has been stored.
    /// </summary>
    public static int buildVersion
    {
        get { return (GetInt(KEY_BUILD_VERSION, 0, false)); }
        set { SetInt(KEY_BUILD_VERSION, value); }
    }

    /// <summary>
    /// Writes six separate string flags, zero-padded by the format specifiers. For example, year
    /// 987 becomes "0987" and month 3 becomes "03". Hours are 0 to 23 because DateTime.Hour uses
    /// the 24-hour clock.
    /// </summary>
    public static void SetDateAndTime(DateTime datetime)
    {
        SetString(KEY_YEAR, datetime.Year.ToString("D4"));
        SetString(KEY_MONTH, datetime.Month.ToString("D2"));
        SetString(KEY_DAY, datetime.Day.ToString("D2"));
        SetString(KEY_HOUR, datetime.Hour.ToString("D2"));
        SetString(KEY_MINUTE, datetime.Minute.ToString("D2"));
        SetString(KEY_SECOND, datetime.Second.ToString("D2"));
    }

    /// <summary>
    /// This and the following flags have only getters, so they change only through the generic
    /// setters or Deserialize. An unset sprite age limit reads as 10.
    /// </summary>
    public static int spriteAgeLimit
    {
        get { return (GetInt(KEY_SPRITE_AGE_LIMIT, 10, false)); }
    }

    /// <summary>
    /// This and the following unload flags read as false unless they have been stored as true.
    /// </summary>
    public static bool freeMemoryBeforeWaaLoad
    {
        get { return (GetBool(KEY_FREE_MEMORY_EVERY_WAA, false, false)); }
    }

    public static bool unloadUnusedAssetsBeforeEveryWaaLoad
    {
        get { return (GetBool(KEY_UNLOAD_UNUSED_ASSETS_BEFORE_EVERY_WAA_LOAD, false, false)); }
    }

    public static bool unloadUnusedAssetsAfterEveryWaaLoad
    {
        get { return (GetBool(KEY_UNLOAD_UNUSED_ASSETS_AFTER_EVERY_WAA_LOAD, false, false)); }
    }

    /// <summary>
    /// An unset key reads as false.
    /// </summary>
    public static bool hideBuildVersion
    {
        get { return (GetBool(KEY_HIDE_BUILD_VERSION, false, false)); }
    }

    /// <summary>
    /// Returns null when the key is unset, so callers must handle a missing path.
    /// </summary>
    public static string devSfxDropboxSubpath
    {
        get { return GetString(KEY_SFX_DROPBOX_SUBPATH, null, false); }
    }

    #endregion
}
