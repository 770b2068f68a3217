// Stand-in for UnityEngine's Application: the folders come from StandIn; Quit asks the host to
// stop; OpenURL only logs the address.
using System;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		LinuxEditor = 16,
		WebGLPlayer = 17,
		PS4 = 25,
		XboxOne = 27,
		Switch = 32,
	}

	public static class Application
	{
		// the engine makes the folder if it is not there yet
		public static string persistentDataPath
		{
			get
			{
				Directory.CreateDirectory(StandIn.persistentDataPath);
				return StandIn.persistentDataPath;
			}
		}
		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }
		public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }

		public static bool isPlaying { get { return true; } }
		public static bool isFocused { get { return true; } }
		public static RuntimePlatform platform
		{
			get
			{
				if (OperatingSystem.IsWindows())
					return RuntimePlatform.WindowsPlayer;
				return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
			}
		}

		public static int targetFrameRate { get; set; } = -1;
		public static bool runInBackground { get; set; }

		public static void Quit()
		{
			if (StandIn.quitRequested)
				return;
			StandIn.quitRequested = true;
			Lifecycle.SendAll("OnApplicationQuit");
			PlayerPrefs.Save();
		}

		public static void Quit(int exitCode)
		{
			Quit();
		}

		public static void OpenURL(string url)
		{
			Debug.Log("OpenURL: " + url);
		}

		internal static void Reset()
		{
			targetFrameRate = -1;
			runInBackground = false;
		}
	}
}
