/*
 * Each test starts the game through GameRunner and then checks the static state it leaves behind:
 * the state stack, the singletons, the title area and the permanent flags. The night-mode and
 * build-version tests write a data file before each start so that start-up reads it. The
 * build-version cases share one file path, so they run in sequence and the file is deleted at the
 * end.
 */
namespace GameTests
{
	using System.IO;
	using UnityEngine;
	using Xunit;

	public class StartTests
	{
		[Fact]
		public void StartupReachesTheTitleWithItsElementsAlive()
		{
			GameRunner.Start();

			// start-up has popped itself and the title state alone is left
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.NotNull(SWOLE.instance);
			Assert.NotNull(FadeState.instance);
			Assert.NotNull(UI.instance);
			// the splash was shown and is hidden again
			SplashScreen splash = GameObject.Find("splash_screen").GetComponent<SplashScreen>();
			Assert.True(splash.isFullyOff);
			// the title area is on screen with each of its elements alive, its script compiled
			Assert.Equal("aaa_titlescreen", Waa.instance.waaid);
			Assert.False(Waa.instance.isLoadingOrGoingToLoad);
			foreach (string strId in new[] { "new_game", "continue", "load", "options", "quit" })
			{
				Element ele = Waa.instance.ElementForId(strId);
				Assert.True(ele != null, "no live element " + strId);
				Assert.True(ele.gameObject.activeInHierarchy);
				Assert.True(ele.condition);
				Assert.Equal(strId, ele.element.id);
				Assert.NotNull(ModelManager.GetScript(ele.scriptinfo.script));
			}
			// the key map is chosen from the data and the platform constants are set
			Assert.Equal("default", MPermaflags.keymapping);
			Assert.True(MPlayer.instance.GetBool("platformsteam", false, false));
		}

		[Fact]
		public void ResetNightmodeArgumentTurnsNightModeOff()
		{
			const string strFlags = "{\"nightmodeenabled\":\"1\",\"nightmodelevel\":\"0.8\"}";
			// Clearing first means each start reads only the flags file written just below.
			GameRunner.ClearData();
			File.WriteAllText(Path.Combine(GameRunner.dataPath, "permaflags.json"), strFlags);
			// The same flags are written before both starts, so the argument is the only
			// difference between the two runs.
			GameRunner.StartKeepingData();
			Assert.True(MPermaflags.nightmodeEnabled);
			Assert.Equal(0.8f, MPermaflags.nightmodeLevel);

			GameRunner.ClearData();
			File.WriteAllText(Path.Combine(GameRunner.dataPath, "permaflags.json"), strFlags);
			GameRunner.StartKeepingData("--reset-nightmode");
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.False(MPermaflags.nightmodeEnabled);
			Assert.Equal(0.5f, MPermaflags.nightmodeLevel);
		}

		[Fact]
		public void BuildVersionIsReadAndIsZeroWhenMissingOrDamaged()
		{
			string strFile = StartupState.buildVersionFile;
			// File.WriteAllText throws if the folder is missing, so the folder is created first.
			Directory.CreateDirectory(Path.GetDirectoryName(strFile));
			try
			{
				// A trailing newline is accepted, and 37 is read.
				File.WriteAllText(strFile, "37\n");
				GameRunner.Start();
				Assert.Equal(37, MPermaflags.buildVersion);

				// A non-numeric suffix makes the whole value 0, not 37.
				File.WriteAllText(strFile, "37-beta");
				GameRunner.Start();
				Assert.Equal(0, MPermaflags.buildVersion);

				File.Delete(strFile);
				// With no file the value is also 0, and start-up still reaches the title.
				GameRunner.Start();
				Assert.Equal(0, MPermaflags.buildVersion);
				Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			}
			finally
			{
				// File.Delete does nothing for a missing file, so this cleanup also works after
				// the delete inside the try, and later starts find no version file.
				File.Delete(strFile);
			}
		}
	}
}
