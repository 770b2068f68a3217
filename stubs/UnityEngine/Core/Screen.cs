// Stand-in for UnityEngine's Screen, Resolution, QualitySettings, SystemInfo and Cursor: fixed
// plain values (a 2560x1440 display, its largest listed mode, and a 1920x1080 screen) that keep
// what the game sets; no window exists.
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
		static Resolution s_res = Make(1920, 1080);
		static bool s_fFullScreen = true;
		static readonly Resolution s_resDisplay = Make(2560, 1440);

		static Resolution Make(int dx, int dy)
		{
			Resolution res = new Resolution();
			res.width = dx;
			res.height = dy;
			res.refreshRate = 60;
			return res;
		}

		public static int width { get { return s_res.width; } }
		public static int height { get { return s_res.height; } }
		// the display's, whatever the window's size
		public static Resolution currentResolution { get { return s_resDisplay; } }

		public static Resolution[] resolutions
		{
			get { return new[] { Make(1280, 720), Make(1600, 900), Make(1920, 1080), s_resDisplay }; }
		}

		public static bool fullScreen
		{
			get { return s_fFullScreen; }
			set { s_fFullScreen = value; }
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			SetResolution(width, height, fullscreen, 60);
		}

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			s_res = Make(width, height);
			if (preferredRefreshRate > 0)
				s_res.refreshRate = preferredRefreshRate;
			s_fFullScreen = fullscreen;
		}

		internal static void Reset()
		{
			s_res = Make(1920, 1080);
			s_fFullScreen = true;
		}
	}

	public static class QualitySettings
	{
		static int s_nLevel = 2;

		public static string[] names { get { return new[] { "Low", "Medium", "High" }; } }
		public static int vSyncCount { get; set; } = 1;

		public static int GetQualityLevel()
		{
			return s_nLevel;
		}

		public static void SetQualityLevel(int index)
		{
			SetQualityLevel(index, true);
		}

		public static void SetQualityLevel(int index, bool applyExpensiveChanges)
		{
			s_nLevel = index;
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
