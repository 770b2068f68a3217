// Stand-in for UnityEngine's Screen, Resolution, QualitySettings, SystemInfo and Cursor: fixed
// plain values (a 2560x1440 display, its largest listed mode, and a 1920x1080 full screen at
// quality 2 at first); the screen mode and quality level that the game sets are kept, as the engine
// keeps them between runs, in PlayerPrefs under the engine's keys. No window exists.
namespace UnityEngine
{
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }

		public override string ToString()
		{
			return width + " x " + height + " @ " + refreshRate + "Hz";
		}
	}

	public static class Screen
	{
		const string PREFS_WIDTH = "Screenmanager Resolution Width";
		const string PREFS_HEIGHT = "Screenmanager Resolution Height";
		const string PREFS_FULLSCREEN = "Screenmanager Is Fullscreen mode";
		static readonly Resolution s_resDisplay = Make(2560, 1440);

		static Resolution Make(int dx, int dy)
		{
			Resolution res = new Resolution();
			res.width = dx;
			res.height = dy;
			res.refreshRate = 60;
			return res;
		}

		public static int width { get { return PlayerPrefs.GetInt(PREFS_WIDTH, 1920); } }
		public static int height { get { return PlayerPrefs.GetInt(PREFS_HEIGHT, 1080); } }
		// the display's, whatever the window's size
		public static Resolution currentResolution { get { return s_resDisplay; } }

		public static Resolution[] resolutions
		{
			get { return new[] { Make(1280, 720), Make(1600, 900), Make(1920, 1080), s_resDisplay }; }
		}

		public static bool fullScreen
		{
			get { return PlayerPrefs.GetInt(PREFS_FULLSCREEN, 1) != 0; }
			set { PlayerPrefs.SetInt(PREFS_FULLSCREEN, value ? 1 : 0); }
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			SetResolution(width, height, fullscreen, 60);
		}

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			PlayerPrefs.SetInt(PREFS_WIDTH, width);
			PlayerPrefs.SetInt(PREFS_HEIGHT, height);
			fullScreen = fullscreen;
		}
	}

	public static class QualitySettings
	{
		const string PREFS_LEVEL = "UnityGraphicsQuality";

		public static string[] names { get { return new[] { "Low", "Medium", "High" }; } }
		public static int vSyncCount { get; set; } = 1;

		public static int GetQualityLevel()
		{
			return PlayerPrefs.GetInt(PREFS_LEVEL, 2);
		}

		public static void SetQualityLevel(int index)
		{
			SetQualityLevel(index, true);
		}

		public static void SetQualityLevel(int index, bool applyExpensiveChanges)
		{
			PlayerPrefs.SetInt(PREFS_LEVEL, index);
		}
	}

	public static class SystemInfo
	{
		public static int maxTextureSize { get { return 8192; } }

		public static bool SupportsRenderTextureFormat(RenderTextureFormat format)
		{
			return true;
		}
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
	}
}
