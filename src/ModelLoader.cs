/*
 * Loads the game's built-in JSON data into ModelManager and tracks the data's version timestamps
 * from three places: streaming assets, a download cache and a remote source. Awake reads
 * version.json from streaming assets into m_verResources, and Start then calls
 * AsyncGetRemoteVersion. LoadLocal clears ModelManager and the error log, reads each SKU's JSON
 * resource in skuPaths order when the SKU needs no DLC or the DLC is owned, and then calls
 * ModelManager.ParseJson once. The version properties compare timestamps as text to decide which
 * source is newest for each of four data kinds.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Steamworks;

//////////////////////////////////////////////////////////////////////////////////////////////////////////////
// Main procedure for loading local source data, actual data loaded into ModelManager.
//////////////////////////////////////////////////////////////////////////////////////////////////////////////
public class ModelLoader : MonoBehaviour
{

    /// <summary>
    /// Where one SKU's data lives. LoadLocal reads only name, dlc and jsonResource; a null or empty
    /// dlc means the SKU is always loaded.
    /// </summary>
    public struct SkuResourcePath
    {
        public string name;
        public string dlc;
        public string downloadFolder;
        public string jsonSubpath;
        public string spriteSubpath;
        public string jsonResource;
    }

    // This order is important, later installs overwrite earlier ones.
    public static SkuResourcePath[] skuPaths =
    {
      new SkuResourcePath
      {
	name            = "core",
	dlc             = null,
	downloadFolder  = null,
	jsonSubpath     = "/core/game/data.json",
	spriteSubpath   = "/core/sprites",
	jsonResource    = "game/data"
      },
      new SkuResourcePath
      {
	name            = "triangle",
	dlc             = "triangle",
	downloadFolder  = "triangle",
	jsonSubpath     = "/triangle/game/triangle.json",
	spriteSubpath   = "/triangle/sprites",
	jsonResource    = "game/triangle"
      }
    };

    private const string localJsonFile = "data.json";
    private const string localPartialJsonFile = "data_partial.json";
    private const string versionJsonFileName = "version.json";

    ///////////////////////////////////////////////////////////////////////////////////
    // Keys for 'version.json' file, how JSON store date version info
    private const string KEY_JSON_VERSION = "data";
    private const string KEY_ASSETS_VERSION = "assets";
    private const string KEY_SFX_VERSION = "sfx";
    private const string KEY_ANIMS_VERSION = "anims";

    ////////////////////////////////////////////////////////////////////////////////
    // Data on the last timestamp seen from Resources, the cache, and the remote payloads

    private VersionData m_verResources = VersionData.None;
    private VersionData m_verDownloaded = VersionData.None;
    private VersionData m_verRemote = VersionData.None;
    public VersionData versionResources { get { return m_verResources; } }
    public VersionData versionDownloaded { get { return m_verDownloaded; } }
    public VersionData versionRemote { get { return m_verRemote; } }

    // NOTE: Performs String comparison (not string an actual parse).
    // This is OK so long as version data field format is FIXED.
    public struct VersionData
    {
        /// <summary>
        /// Sentinel timestamp used by None. Because versions are compared as text, any real
        /// timestamp in the same format sorts above it. DateTime.Parse rejects month 00, so
        /// StrTimeDelta shows the "old" message for it.
        /// </summary>
        private const string DATE_0 = "0000-00-00T00:00:00+00:00";
        public string json;
        public string assets;
        public string sfx;
        public string anims;

        /// <summary>
        /// Returns a fresh struct each time with all four fields set to DATE_0, so callers can
        /// change fields without affecting other copies.
        /// </summary>
        public static VersionData None
        {
            get
            {
                var ver = new VersionData();
                ver.json = DATE_0;
                ver.assets = DATE_0;
                ver.sfx = DATE_0;
                ver.anims = DATE_0;
                return ver;
            }
        }

        // Return a string describing the delta between stored time and time now.
        // Just a debug helper, not too intelligent -
        // returns the most significant time lapse at all as a single number.
        public override string ToString()
        {
            return StrDisplayDeltas();
        }

        /// <summary>
        /// Both 1 and -1 stay singular, so a span one unit into the future reads "-1 hour", not "-1
        /// hours".
        /// </summary>
        private static string StrPlural(string str, int n)
        {
            if (n == 1 || n == -1)
                return str;
            return str + "s";
        }

        /// <summary>
        /// Reports only the largest non-zero unit of the span. For example, 90 minutes gives Days 0
        /// and Hours 1, so the result is "1 hour ago" and the 30 minutes are dropped. A negative
        /// span keeps its sign, as in "-2 hours in the future (what?)". Any text that
        /// DateTime.Parse rejects returns the fixed fallback message instead of throwing.
        /// </summary>
        public static string StrTimeDelta(string strFrom, DateTime dtTo)
        {
            DateTime dtFrom;
            try
            {
                dtFrom = DateTime.Parse(strFrom);
            }
            catch (Exception)
            {
                return "(old, use only if another version isn't present)";
            }

            TimeSpan ts = dtTo - dtFrom;

            // Despite its name, this holds the suffix that marks past or future, chosen from the
            // sign of the whole span.
            string strPlural = (ts.Ticks < 0) ? " in the future (what?)" : " ago";

            if (ts.Days != 0) return ts.Days.ToString() + StrPlural(" day", ts.Days) + strPlural;
            if (ts.Hours != 0) return ts.Hours.ToString() + StrPlural(" hour", ts.Hours) + strPlural;
            if (ts.Minutes != 0) return ts.Minutes.ToString() + StrPlural(" minute", ts.Minutes) + strPlural;
            if (ts.Seconds != 0) return ts.Seconds.ToString() + StrPlural(" second", ts.Seconds) + strPlural;
            return ts.Milliseconds.ToString() + StrPlural(" millisecond", ts.Milliseconds) + strPlural;
        }

        public string StrDeltaJson()
        {
            return StrTimeDelta(json, DateTime.Now);
        }
        public string StrDeltaAssets()
        {
            return StrTimeDelta(assets, DateTime.Now);
        }
        public string StrDeltaSfx()
        {
            return StrTimeDelta(sfx, DateTime.Now);
        }
        public string StrDeltaAnims()
        {
            return StrTimeDelta(anims, DateTime.Now);
        }

        public string StrDisplayDeltas()
        {
            // Reads the clock once so all four deltas are measured against the same instant.
            DateTime dtNow = DateTime.Now;
            string strDeltaJson = StrTimeDelta(json, dtNow);
            string strDeltaAssets = StrTimeDelta(assets, dtNow);
            string strDeltaSfx = StrTimeDelta(sfx, dtNow);
            string strDeltaAnims = StrTimeDelta(anims, dtNow);
            return string.Format("json {0}, assets {1}, sfx {2}, anims {3}", strDeltaJson, strDeltaAssets, strDeltaSfx, strDeltaAnims);
        }

        public string StrDisplay()
        {
            return string.Format("json {0}, assets {1}, sfx {2}, anims {3}", json, assets, sfx, anims);
        }
    }

    /// <summary>
    /// Builds a version field by field. Each field takes the downloaded value only when it sorts
    /// strictly above the Resources value, so a tie or a None download falls back to Resources.
    /// </summary>
    public VersionData VerHighestLocal()
    {
        VersionData ver = new VersionData();
        ver.json = ((isDownloadedJsonNewer) ? m_verDownloaded : m_verResources).json;
        ver.assets = ((isDownloadedAssetsNewer) ? m_verDownloaded : m_verResources).assets;
        ver.sfx = ((isDownloadedSfxNewer) ? m_verDownloaded : m_verResources).sfx;
        ver.anims = ((isDownloadedAnimsNewer) ? m_verDownloaded : m_verResources).anims;
        return ver;
    }

    /// <summary>
    /// string.Compare on the raw text gives the correct order only while both sides share the fixed
    /// timestamp format, in which digit order matches time order.
    /// </summary>
    public bool isDownloadedJsonNewer { get { return string.Compare(m_verDownloaded.json, m_verResources.json) > 0; } }
    public bool isDownloadedAssetsNewer { get { return string.Compare(m_verDownloaded.assets, m_verResources.assets) > 0; } }
    public bool isDownloadedSfxNewer { get { return string.Compare(m_verDownloaded.sfx, m_verResources.sfx) > 0; } }
    public bool isDownloadedAnimsNewer { get { return string.Compare(m_verDownloaded.anims, m_verResources.anims) > 0; } }

    /// <summary>
    /// Remote counts as newer only when it sorts strictly above both Resources and the download.
    /// Equalling either local copy gives false.
    /// </summary>
    public bool isRemoteJsonNewer
    {
        get
        {
            return string.Compare(m_verRemote.json, m_verResources.json) > 0 &&
              string.Compare(m_verRemote.json, m_verDownloaded.json) > 0;
        }
    }

    public bool isRemoteAssetsNewer
    {
        get
        {
            return string.Compare(m_verRemote.assets, m_verResources.assets) > 0 &&
              string.Compare(m_verRemote.assets, m_verDownloaded.assets) > 0;
        }
    }

    public bool isRemoteSfxNewer
    {
        get
        {
            return string.Compare(m_verRemote.sfx, m_verResources.sfx) > 0 &&
              string.Compare(m_verRemote.sfx, m_verDownloaded.sfx) > 0;
        }
    }

    public bool isRemoteAnimsNewer
    {
        get
        {
            return string.Compare(m_verRemote.anims, m_verResources.anims) > 0 &&
              string.Compare(m_verRemote.anims, m_verDownloaded.anims) > 0;
        }
    }

    private static ModelLoader s_ml;
    /// <summary>
    /// Lazily creates a GameObject named "model_loader" that carries this component. Unity runs
    /// Awake when the component is added, so m_verResources is already loaded from version.json
    /// when the first caller gets the instance.
    /// </summary>
    public static  ModelLoader Instance
    {
        get
        {
            if (s_ml == null)
            {
                s_ml = (new GameObject("model_loader", typeof(ModelLoader))).GetComponent<ModelLoader>();
            }
            return s_ml;
        }
    }

    public bool isReloading { get { return false; } }
    public string reloadStatus { get; private set; }

    private void Awake()
    {
        // A missing or empty version.json leaves m_verResources at None, so any downloaded or
        // remote version then counts as newer.
        m_verResources = VerLoadFile(versionJsonPath);
    }

    private void Start()
    {
        AsyncGetRemoteVersion();
    }

    //////////////////////////////////////////////////////////////////////////////////
    /// These are *cache* paths
    private static void EnsureDevCachePaths()
    {
        // Directory.CreateDirectory also creates missing parent folders and does nothing if the
        // folder already exists, so calling this repeatedly does no harm.
        Directory.CreateDirectory(spriteDownloadPath);
        Directory.CreateDirectory(soundDownloadPath);
        Directory.CreateDirectory(animsDownloadPath);
        Directory.CreateDirectory(jsonDownloadPath);
    }

    //////////////////////////////////////////////////////////////////////////////////
    public static string versionJsonPath { get { return Path.Combine(Application.streamingAssetsPath, versionJsonFileName); } }
    /// <summary>
    /// All cache paths live under persistentDataPath/dev_cache and end with a slash, so a file name
    /// can be appended directly. versionJsonPath instead points into streaming assets.
    /// </summary>
    public static string jsonDownloadPath { get { return Application.persistentDataPath + "/dev_cache/game/"; } }
    public static string spriteDownloadPath { get { return Application.persistentDataPath + "/dev_cache/sprites/"; } }
    public static string soundDownloadPath { get { return Application.persistentDataPath + "/dev_cache/sounds/"; } }
    public static string animsDownloadPath { get { return Application.persistentDataPath + "/dev_cache/anims/"; } }
    public static string devCachePath { get { return Application.persistentDataPath + "/dev_cache/"; } }
    ////////////////////////////////////////////////////////////////////////////////

    public void SanitizeDevCache()
    {
    }


    public void LoadLocal()
    {
        // Clearing first keeps a repeated load from mixing in data from the previous one.
        ModelManager.Clear();
        MLog.ResetErrors();

        // Check local files
        foreach (SkuResourcePath skuPath in skuPaths)
        {
            // DLC.FHasDlc is consulted only for SKUs that name a DLC, so core loads without any
            // DLC check.
            if (String.IsNullOrEmpty(skuPath.dlc) || DLC.FHasDlc(skuPath.dlc))
            {
                LoadLocalFile(String.Format("loading built-in JSON data ({0})", skuPath.name), skuPath.jsonResource);
            }
        }

            // ParseJson runs only once, after every enabled SKU's JSON has been read into
            // ModelManager.
            ModelManager.ParseJson();
    }

    // Load non-Resource JSON.
    private bool FTryLoadFile(string strNote, string strFile, bool fOverwriteOk = false)
    {
        byte[] b = null;
        // A missing file returns false without calling ModelManager, so the caller can try another
        // source.
        if (!File.Exists(strFile))
        {
            return false;
        }

        b = File.ReadAllBytes(strFile);

        // The bytes are decoded as UTF-8 before they reach ModelManager. fOverwriteOk is passed
        // through unchanged.
        string strJson = Encoding.UTF8.GetString(b);
        ModelManager.ReadJson(strJson, fOverwriteOk);

        return true;
    }

    /// <summary>
    /// A missing file or an empty file both give None rather than an error.
    /// </summary>
    private static VersionData VerLoadFile(string strFile)
    {
        if (!File.Exists(strFile))
            return VersionData.None;

        string strJson = File.ReadAllText(strFile);
        if (String.IsNullOrEmpty(strJson))
            return VersionData.None;

        return VerLoad(strJson);
    }

    private static VersionData VerLoad(string strJson)
    {
        // If the text does not parse, the result is None.
        JSON j = JSONObject.ParseStreamNew(strJson);
        if (j == null)
            return VersionData.None;

        VersionData ver = VersionData.None;
        // "0" is passed as the fallback for a missing key. Being a prefix of DATE_0, it sorts
        // below even None, so a file without a key never looks newer for that field.
        ver.json = j.GetString(KEY_JSON_VERSION, "0", false);
        ver.assets = j.GetString(KEY_ASSETS_VERSION, "0", false);
        ver.sfx = j.GetString(KEY_SFX_VERSION, "0", false);
        ver.anims = j.GetString(KEY_ANIMS_VERSION, "0", false);
        return ver;
    }

    private static void SaveVersionFile(VersionData ver, string strFile)
    {
        // Writes the same four keys that VerLoad reads, so a saved file loads back into the same
        // VersionData.
        JSON j = new JSON(JSON.JsonType.Object);
        j.AddField(KEY_JSON_VERSION, ver.json);
        j.AddField(KEY_ASSETS_VERSION, ver.assets);
        j.AddField(KEY_SFX_VERSION, ver.sfx);
        j.AddField(KEY_ANIMS_VERSION, ver.anims);

        File.WriteAllText(strFile, j.ToString(true));
    }

    private void LoadLocalFile(string strNote, string strFile)
    {
        {
            // TextLoader.Load gets the resource path and the ".json" extension separately. A null
            // asset is skipped silently, so a missing SKU resource loads nothing and raises no
            // error here.
            TextAsset textAsset = TextLoader.Load(strFile, ".json");
            if (textAsset != null)
                ModelManager.ReadJson(textAsset.text, false);
        }
    }

    public void AsyncGetRemoteVersion()
    {
    }

    public bool isCheckingRemoteVersion { get { return false; } }

}
