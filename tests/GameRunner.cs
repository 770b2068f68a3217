namespace GameTests
{
	using System;
	using System.IO;
	using System.Reflection;
	using UnityEngine;

	/// <summary>
	/// Starts the game as the host does: the scene's two objects, then frames, with
	/// persistentDataPath in a fresh temporary folder and the given command-line arguments.
	/// </summary>
	public static class GameRunner
	{
		// frames allowed for start-up to reach the title (it takes about 25)
		const int MAX_START_FRAMES = 600;

		// One folder for the whole test run, emptied for each start: the game (SavedGame) keeps the
		// persistentDataPath it first reads for the rest of the process, as the engine never
		// changes it, so a test that saves or loads should use this folder too.
		public static string dataPath { get; } = Path.Combine(Path.GetTempPath(), "game-test-" + Path.GetRandomFileName());

		static GameRunner()
		{
			AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
			{
				if (Directory.Exists(dataPath))
					Directory.Delete(dataPath, true);
			};
		}

		/// <summary>
		/// Empties the data folder, so the next start is a first run.
		/// </summary>
		public static void ClearData()
		{
			if (Directory.Exists(dataPath))
				Directory.Delete(dataPath, true);
			Directory.CreateDirectory(dataPath);
		}

		public static void Start(params string[] args)
		{
			// the last run's states go first, or a gameplay state left running saves into the new folder
			GameStateMachine.PopAll();
			ClearData();
			StartKeepingData(args);
		}

		/// <summary>
		/// Starts with the files already in dataPath and runs frames until the title screen is on
		/// top.
		/// </summary>
		public static void StartKeepingData(params string[] args)
		{
			SetCommandLine(args);
			// the last run's states go as the game pops them; then the engine side is cleared
			GameStateMachine.PopAll();
			// the platform's own shutdown, as the last run's process end would have done
			Platform.OnShutdown();
			StandIn.Reset();
			Steamworks.StandIn.Reset();
			StandIn.persistentDataPath = dataPath;

			// The splash comes first: Bootstraps.Awake starts up at once and looks for it by name.
			new GameObject("splash_screen", typeof(SplashScreen));
			new GameObject("bootstraps", typeof(Bootstraps));
			for (int n = 0; n < MAX_START_FRAMES && !GameStateMachine.IsState(TitleStateWaa.NAME); n++)
				UserInput.Frame();
		}

		public static void Frames(int n)
		{
			for (int i = 0; i < n; i++)
				UserInput.Frame();
		}

		/// <summary>
		/// The key goes down on the next frame and up the frame after; two frames are run.
		/// </summary>
		public static void Press(KeyCode key)
		{
			StandIn.PressKey(key);
			Frames(2);
		}

		/// <summary>
		/// The user's click, as the host takes it (UserInput): on the UI object of that name, or on
		/// the area element of that id where it shows, at a point given as fractions of its
		/// rectangle; then frames run until a click on the world has been let go.
		/// </summary>
		public static void Click(string strName, float fx = 0.5f, float fy = 0.5f)
		{
			// The shootables' last world tick is a static the game sets once a process; a test's
			// new game takes the world's time back, so it goes back to its start, and a frame lets
			// them see the pointer up before the press.
			typeof(Shootable).GetField("s_tLastUpdate", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -1.0);
			Frames(1);
			UserInput.Line(FormattableString.Invariant($"click {strName} {fx} {fy}"));
			Frames(7);
		}

		/// <summary>
		/// Holds the key down for that long, as the host takes it; frames run until it is up.
		/// </summary>
		public static void Hold(KeyCode key, float sec)
		{
			UserInput.Line(FormattableString.Invariant($"hold {key} {sec}"));
			Frames(Mathf.RoundToInt(sec / StandIn.frameTime) + 1);
		}

		/// <summary>
		/// Types the text into the focused input field, as the host takes it; a frame runs.
		/// </summary>
		public static void Type(string str)
		{
			UserInput.Line("type " + str);
			Frames(1);
		}

		/// <summary>
		/// Starts the game and begins a new one as the user does: the title's new-game element is
		/// clicked, the confirm key takes the focused (first) class, and frames run until gameplay
		/// is on top in the start area aaa_start, loaded and faded in, so keys work.
		/// </summary>
		public static void NewGame()
		{
			Start();
			Click("new_game");
			Press(KeyCode.Return);
			for (int n = 0; n < MAX_START_FRAMES && !(GameStateMachine.IsState(GameplayState.NAME) && Waa.instance.waaid == "aaa_start" && !Waa.instance.isLoadingOrGoingToLoad && !FadeState.isFading); n++)
				UserInput.Frame();
			Frames(1);
		}

		// The game reads Environment.GetCommandLineArgs(), which a test process cannot be given, so
		// the runtime's copy is replaced, as a launcher passing these arguments would have it.
		static void SetCommandLine(string[] args)
		{
			FieldInfo fi = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
			if (fi == null)
				throw new InvalidOperationException("this runtime keeps no settable command line");
			string[] rgstr = new string[args.Length + 1];
			rgstr[0] = typeof(GameRunner).Assembly.Location;
			args.CopyTo(rgstr, 1);
			fi.SetValue(null, rgstr);
		}
	}
}
