// Stand-in for UnityEngine's Application: the folders come from StandIn; Quit asks the host to
// stop; OpenURL only logs the address.
using System;
using System.IO;

namespace UnityEngine
{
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

		public static bool isPlaying { get { return true; } }
		public static bool isFocused { get { return true; } }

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
