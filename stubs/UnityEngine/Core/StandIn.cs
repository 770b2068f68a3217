// The host's and the tests' handle on the engine stand-in (not a Unity class): one frame at a
// time, key presses, the data and resource folders, and a reset between tests.
using System;
using System.IO;

namespace UnityEngine
{
	public static class StandIn
	{
		// one frame of game and real time alike
		public const float frameTime = 1f / 60f;

		static string s_strPersistentDataPath = DefaultPersistentDataPath();

		static string DefaultPersistentDataPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Game");
		}

		// Application.persistentDataPath; PlayerPrefs are read again from the new folder.
		public static string persistentDataPath
		{
			get { return s_strPersistentDataPath; }
			set
			{
				s_strPersistentDataPath = value;
				PlayerPrefs.Forget();
			}
		}

		// the folder that Resources.Load reads from
		public static string resourcesPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

		// set by Application.Quit
		public static bool quitRequested { get; set; }

		// Advances time by frameTime and runs one frame: Start, Update, coroutines,
		// LateUpdate, then the objects destroyed during the frame go; then the layouts marked for
		// rebuild are laid out.
		public static void Frame()
		{
			Input.BeginFrame();
			Time.Advance();
			Lifecycle.RunFrame();
			UI.LayoutRebuilder.RebuildMarked();
		}

		// The key goes down on the next frame and up the frame after.
		public static void PressKey(KeyCode key)
		{
			Input.Press(key);
		}

		// The key goes down (or up) on the next frame and stays so.
		public static void SetKey(KeyCode key, bool down)
		{
			Input.Set(key, down);
		}

		// For tests: drops every scene object without messages, the loaded resources, running
		// coroutines and pending destroys; time back to 0, keys released, quitRequested false,
		// PlayerPrefs (and the screen settings kept in them) read again.
		public static void Reset()
		{
			Lifecycle.Reset();
			Resources.Reset();
			Time.Reset();
			Input.Reset();
			PlayerPrefs.Forget();
			Application.Reset();
			quitRequested = false;
		}
	}
}
