namespace GameTests
{
	using System;
	using UnityEngine;
	using Xunit;

	/// <summary>
	/// Exploring an area: the yard (reached by the start area's door) holds a sign, a hidden ghost, a
	/// lamp made with an oncreate script, a pad volume and a wall.
	/// </summary>
	public class WorldTests
	{
		// A saved game at loc, continued as the title's C key does.
		internal static void Continue(string strLoc)
		{
			GameRunner.Start();
			MPlayer.instance.Clear();
			MPlayer.instance.SetString("firstname", "Pat");
			SavedGame.Save(strLoc);
			GameStateMachine.Push(new DelayState(new LoadLastSavedState(), 0f, true));
			GameRunner.Frames(120);
		}

		// A new game, then along the start area to its door and through it into the yard (x 100),
		// frames running until the yard is on screen and play goes on.
		internal static void EnterYard()
		{
			GameRunner.NewGame();
			Hold(KeyCode.D, 58);
			GameRunner.Press(KeyCode.Space);
			for (int n = 0; n < 900 && !(GameStateMachine.IsState(GameplayState.NAME) && Waa.instance.waaid == "yard" && !Waa.instance.isLoadingOrGoingToLoad && !FadeState.isFading); n++)
				StandIn.Frame();
			GameRunner.Frames(1);
		}

		internal static void Hold(KeyCode key, int cFrames)
		{
			StandIn.SetKey(key, true);
			GameRunner.Frames(cFrames);
			StandIn.SetKey(key, false);
			GameRunner.Frames(1);
		}

		static Vector3 posPlayer { get { return PlayerController.instance.transform.position; } }

		[Fact]
		public void ActionKeyRunsTheNearestScriptThenItsUsedScript()
		{
			EnterYard();
			Assert.NotNull(PlayerController.instance);
			// the lamp's oncreate ran as the area was made
			Assert.Equal(1, MPlayer.instance.GetInt("lamp_made"));
			Assert.Null(Waa.playerActionPrompt);

			// walking right up to the sign offers its action
			Hold(KeyCode.D, 47);
			Assert.InRange(posPlayer.x, 290f, 310f);
			Assert.Equal("Read", Waa.playerActionPrompt);

			GameRunner.Press(KeyCode.Space);
			GameRunner.Frames(5);
			Assert.True(GameStateMachine.IsState(DialogState.NAME));
			GameRunner.Press(KeyCode.Alpha1);
			GameRunner.Frames(5);
			Assert.Equal(1, MPlayer.instance.GetInt("sign_read"));
			Assert.True(Waa.instance.ElementForId("sign").used);

			// once used, the action runs the used script
			GameRunner.Press(KeyCode.Space);
			GameRunner.Frames(5);
			GameRunner.Press(KeyCode.Alpha1);
			GameRunner.Frames(5);
			Assert.Equal(1, MPlayer.instance.GetInt("sign_again"));
			Assert.Equal(1, MPlayer.instance.GetInt("sign_read"));
		}

		[Fact]
		public void ElementHiddenByItsConditionTakesNoAction()
		{
			Continue("yard, 450, 10");
			Element ghost = Waa.instance.ElementForId("ghost");
			Assert.False(ghost.condition);
			Assert.Null(Waa.playerActionPrompt);
			GameRunner.Press(KeyCode.Space);
			GameRunner.Frames(5);
			Assert.Equal(int.MinValue, MPlayer.instance.GetInt("ghost_talked"));

			// the flag its condition names brings it back after the next script
			MPlayer.instance.SetBool("ghost_seen", true);
			Waa.instance.UpdateElementsAfterScript();
			GameRunner.Frames(2);
			Assert.True(ghost.condition);
			GameRunner.Press(KeyCode.Space);
			GameRunner.Frames(5);
			Assert.Equal(1, MPlayer.instance.GetInt("ghost_talked"));
		}

		[Fact]
		public void EnteringAndLeavingAVolumeRunsItsScripts()
		{
			Continue("yard, 540, 10");
			Hold(KeyCode.D, 14);
			Assert.Equal(1, MPlayer.instance.GetInt("pad_in"));
			Assert.True(MPlayer.instance.GetBool("on_pad"));
			Assert.Equal(int.MinValue, MPlayer.instance.GetInt("pad_out"));
			Hold(KeyCode.D, 20);
			Assert.Equal(1, MPlayer.instance.GetInt("pad_out"));
			Assert.False(MPlayer.instance.GetBool("on_pad"));
		}

		[Fact]
		public void WalkingStaysInTheAreaAndStopsAtWhatBlocks()
		{
			Continue("yard, 800, 10");
			Hold(KeyCode.D, 60);
			// the wall at 900 (20 wide) less half the player's width
			Assert.InRange(posPlayer.x, 870f, 880f);
			Continue("yard, 100, 10");
			Hold(KeyCode.A, 60);
			Assert.InRange(posPlayer.x, 0f, 15f);
		}

		[Fact]
		public void DoorTeleportsToItsAreaAndShowsItsName()
		{
			GameRunner.NewGame();
			Hold(KeyCode.D, 58);
			Assert.Equal("Enter", Waa.playerActionPrompt);
			GameRunner.Press(KeyCode.Space);
			for (int n = 0; n < 900 && Waa.instance.waaid != "yard"; n++)
				StandIn.Frame();
			Assert.Equal("yard", Waa.instance.waaid);
			Assert.InRange(posPlayer.x, 99f, 101f);
			TitleCard tc = SWOLE.instance.GetComponentInChildren<TitleCard>(true);
			Assert.Equal("Yard", tc.text.text);
		}

		// The title's new-game element (in NewGame) and then the start area's door are clicked where they show.
		[Fact]
		public void ClickingTheDoorWalksThePlayerThroughIt()
		{
			GameRunner.NewGame();
			GameRunner.Click("yard_door");
			for (int n = 0; n < 900 && Waa.instance.waaid != "yard"; n++)
				StandIn.Frame();
			Assert.Equal("yard", Waa.instance.waaid);
			Assert.InRange(posPlayer.x, 99f, 101f);
		}

		[Fact]
		public void ClickingAnElementWalksThePlayerThereThenRunsItsScript()
		{
			EnterYard();
			GameRunner.Click("sign");
			Assert.False(GameStateMachine.HasState(DialogState.NAME));
			GameRunner.Frames(60);
			// just short of the sign's reach (from 280), by half the player's width, its text shows
			Assert.InRange(posPlayer.x, 268f, 270f);
			Assert.True(GameStateMachine.IsState(DialogState.NAME));
			GameRunner.Press(KeyCode.Alpha1);
			GameRunner.Frames(5);
			Assert.Equal(1, MPlayer.instance.GetInt("sign_read"));
		}

		[Fact]
		public void PressingTheGroundWalksThePlayerThere()
		{
			Continue("yard, 100, 10");
			float x = posPlayer.x;
			GameRunner.Click("worldInteraction", 0.8f, 0.2f);
			GameRunner.Frames(60);
			Assert.True(posPlayer.x > x + 100f);

			// a press past the wall (x 900) leaves the player on its side
			Continue("yard, 878, 10");
			GameRunner.Click("worldInteraction", 0.98f, 0.2f);
			GameRunner.Frames(60);
			Assert.True(posPlayer.x < 900f);
		}

		[Fact]
		public void ShootingAnElementHandsTheHitPointToItsScript()
		{
			EnterYard();
			Vector3 posMiddle = Waa.instance.ElementForId("bell").shootable.bounds.center;
			GameRunner.Click("bell");
			GameRunner.Frames(30);
			// the bell (x 150, 40 high) was hit in its middle, where the pointer went down
			Assert.Equal(150, MPlayer.instance.GetInt("rung_x"));
			Assert.Equal((int)posMiddle.y, MPlayer.instance.GetInt("rung_y"));
		}
	}
}
