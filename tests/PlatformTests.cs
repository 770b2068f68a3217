namespace GameTests
{
	using System;
	using Steamworks;
	using UnityEngine;
	using Xunit;

	// Achievements, DLC, buying DLC and the overlay pause over the Steamworks stand-in (a user
	// who owns no DLC), and the demo timeout.
	public class PlatformTests : IDisposable
	{
		static readonly AppId_t s_appidTriangle = new AppId_t(3247770);

		// Each start is a new launch: the platform parts of an earlier one shut down as on quit.
		public PlatformTests()
		{
			Platform.OnShutdown();
		}

		public void Dispose()
		{
			Platform.OnShutdown();
		}

		static int Eval(string strExpr)
		{
			return MExpression.Evaluate(strExpr);
		}

		static void RunScript(string strSource)
		{
			Assert.True(ModelManager.FTryParseAndLoadScript("test_platform", strSource));
			ScriptContext.RunScript("test", ScriptRunFlags.None, "test_platform");
		}

		// The game quits and starts again, keeping its data folder; Steam keeps what it knows.
		static void Relaunch()
		{
			Platform.OnShutdown();
			GameStateMachine.PopAll();
			UnityEngine.StandIn.Reset();
			new GameObject("splash_screen", typeof(SplashScreen));
			new GameObject("bootstraps", typeof(Bootstraps));
			for (int n = 0; n < 600 && !GameStateMachine.IsState(TitleStateWaa.NAME); n++)
				UnityEngine.StandIn.Frame();
		}

		[Fact]
		public void WithNoDlcGivenHasDlcIsFalseAndTheAddOnDataIsAbsent()
		{
			GameRunner.Start();

			// Steam lists the DLC on the store, owned by nobody here
			Assert.Equal(0, Eval("hasdlc(triangle)"));
			Assert.Equal(1, Eval("availabledlc(triangle)"));
			Assert.False(MPermaflags.GetBool("dlc_triangle"));
			Assert.Null(ModelManager.GetBucket("triangle_words"));
			Assert.NotNull(ModelManager.GetBucket("ui_topbar"));
		}

		[Fact]
		public void ADlcOwnedAtStartIsMergedAndHasDlcIsTrue()
		{
			GameRunner.Start();
			Steamworks.StandIn.GiveDlc(s_appidTriangle);
			Relaunch();

			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.Equal(1, Eval("hasdlc(triangle)"));
			Assert.Equal(0, Eval("hasdlc(freedrink)"));
			Assert.Equal(new[] { "triangle" }, ModelManager.GetBucket("triangle_words").lines);
			Assert.NotNull(ModelManager.GetBucket("ui_topbar"));
		}

		[Fact]
		public void ADlcInstalledWhileRunningIsLoadedAfterTheTitleAsks()
		{
			GameRunner.Start();
			Steamworks.StandIn.GiveDlc(s_appidTriangle);
			GameRunner.Frames(3);

			// the title takes the notice and asks
			Assert.True(GameStateMachine.HasState(LoadDlcState.NAME));
			Assert.Equal(ConfirmState.NAME, GameStateMachine.state.name);
			Assert.Null(ModelManager.GetBucket("triangle_words"));

			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(3);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.Equal(1, Eval("hasdlc(triangle)"));
			Assert.NotNull(ModelManager.GetBucket("triangle_words"));
		}

		[Fact]
		public void GiveAchievementSetsItAndHasAchievementReadsItBack()
		{
			GameRunner.Start();
			Assert.Equal(0, Eval("hasachievement(ach_chess)"));

			RunScript("giveachievement(ach_chess)");
			GameRunner.Frames(2);
			Assert.Equal(1, Eval("hasachievement(ach_chess)"));
			Assert.Equal(0, Eval("hasachievement(ach_gascan)"));
			// the store came back and the achievements are ready again
			Assert.True(Achievements.isReady);
		}

		[Fact]
		public void BuyDlcOpensTheStoreInTheOverlayAndOwnsNothing()
		{
			GameRunner.Start();

			RunScript("buydlc");
			GameRunner.Frames(2);
			Assert.Equal(new[] { "store " + SteamManager.APPID }, Steamworks.StandIn.overlayCalls);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.Equal(0, Eval("hasdlc(triangle)"));
			Assert.Equal(0, Eval("hasdlc(freedrink)"));
		}

		[Fact]
		public void TheOverlayPausesTheGameUntilItCloses()
		{
			GameRunner.Start();

			Steamworks.StandIn.SetOverlay(true);
			GameRunner.Frames(2);
			Assert.Equal(SocialOverlayState.NAME, GameStateMachine.state.name);
			Assert.True(Clock.Dialog.IsPaused());

			Steamworks.StandIn.SetOverlay(false);
			GameRunner.Frames(2);
			Assert.False(GameStateMachine.HasState(SocialOverlayState.NAME));
			Assert.False(Clock.Dialog.IsPaused());
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
		}

		[Fact]
		public void InTheDemoIdlingAsksToKeepPlayingAndThenReturnsToTheTitle()
		{
			GameRunner.NewGame();
			SWOLE.instance.indiecadeDemo = true;
			SWOLE.instance.demoTimeout = 2;

			// idle past the timeout: the countdown shows
			GameRunner.Frames(130);
			Assert.Equal(DemoTimeoutState.NAME, GameStateMachine.state.name);
			ConfirmDialog confirm = UnityEngine.Object.FindObjectOfType<ConfirmDialog>();
			Assert.Contains("in 10 seconds", confirm.messageText.text);

			// a key in time keeps the game going
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(2);
			Assert.False(GameStateMachine.HasState(DemoTimeoutState.NAME));
			Assert.True(GameStateMachine.IsState(GameplayState.NAME));

			// idle again, and out of time: back to the title
			GameRunner.Frames(130);
			Assert.True(GameStateMachine.HasState(DemoTimeoutState.NAME));
			GameRunner.Frames(10 * 60);
			Assert.True(GameStateMachine.HasState(DemoTimeoutState.NAME));
			// the countdown ends, then the fade
			for (int n = 0; n < 180 && !GameStateMachine.IsState(TitleStateWaa.NAME); n++)
				GameRunner.Frames(1);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
		}
	}
}
