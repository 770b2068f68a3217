// The start: does what the engine does when the game's first scene opens, and no more. It makes
// the scene's two objects, then runs frames sixty times a second until the game quits (or Ctrl+C
// closes it), or for --frames N frames as fast as it can. Each line typed on standard input is the
// user's input (UserInput: a key, a held key, a click, typed text), taken on the next frame.
// --data DIR sets persistentDataPath.
// Every argument also reaches the game as its command line (Environment.GetCommandLineArgs).
using System;
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Threading;
using UnityEngine;

static class Program
{
	static ConcurrentQueue<string> s_queueLine = new ConcurrentQueue<string>();
	static volatile bool s_fClose;

	static void Main(string[] args)
	{
		int cFrame = -1;
		for (int i = 0; i + 1 < args.Length; i++)
		{
			if (args[i] == "--frames")
				cFrame = int.Parse(args[i + 1]);
			else if (args[i] == "--data")
				StandIn.persistentDataPath = args[i + 1];
		}

		// The splash comes first: Bootstraps.Awake starts up at once and looks for it by name.
		new GameObject("splash_screen", typeof(SplashScreen));
		new GameObject("bootstraps", typeof(Bootstraps));

		// Ctrl+C closes the window, as it were
		Console.CancelKeyPress += (sender, e) =>
		{
			e.Cancel = true;
			s_fClose = true;
		};
		Thread threadInput = new Thread(ReadLines);
		threadInput.IsBackground = true;
		threadInput.Start();

		Stopwatch stopwatch = Stopwatch.StartNew();
		string strStack = null;
		for (int nFrame = 0; nFrame != cFrame && !StandIn.quitRequested && !s_fClose; nFrame++)
		{
			string strLine;
			while (s_queueLine.TryDequeue(out strLine))
				UserInput.Line(strLine);
			UserInput.Frame();
			// nothing is drawn, so the state stack is shown when it changes
			if (GameStateMachine.StrStack() != strStack)
			{
				strStack = GameStateMachine.StrStack();
				Debug.Log("[host] frame " + (nFrame + 1) + ", states: " + strStack);
			}
			if (cFrame < 0)
			{
				long msWait = (long)((nFrame + 1) * 1000.0 / 60) - stopwatch.ElapsedMilliseconds;
				if (msWait > 0)
					Thread.Sleep((int)msWait);
			}
		}
		// the window closes: the game hears of it as it would from the engine
		Application.Quit();
	}

	static void ReadLines()
	{
		string str;
		while ((str = Console.ReadLine()) != null)
			s_queueLine.Enqueue(str);
	}
}
