namespace GameTests
{
	using System;
	using System.IO;
	using System.Reflection;
	using UnityEngine;
	using Xunit;

	/// <summary>
	/// New game and class choice, continue, the load menu, saving, return to title and quit.
	/// </summary>
	public class SaveTests
	{
		// frames allowed for a state change with its fades and area load
		const int MAX_FRAMES = 600;

		static void FramesUntil(Func<bool> fDone)
		{
			for (int n = 0; n < MAX_FRAMES && !fDone(); n++)
				StandIn.Frame();
			Assert.True(fDone(), "stuck at " + GameStateMachine.StrStack());
		}

		static bool FPlaying(string waaid)
		{
			return GameStateMachine.StrStack() == GameplayState.NAME && Waa.instance.waaid == waaid && !Waa.instance.isLoadingOrGoingToLoad;
		}

		static bool FAtTitle()
		{
			return GameStateMachine.StrStack() == TitleStateWaa.NAME && !Waa.instance.isLoadingOrGoingToLoad;
		}

		static string SaveFile(string strSaveid)
		{
			return Path.Combine(GameRunner.dataPath, strSaveid + ".json");
		}

		// A new process starts with nobody quitting; this process keeps SWOLE's flag once set.
		static void ForgetQuitting()
		{
			typeof(SWOLE).GetField("s_fQuitting", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
		}

		// A second character: from the title, new game again with the first class.
		static string NewGameFromTitle()
		{
			GameRunner.Click("new_game");
			GameRunner.Frames(2);
			GameRunner.Press(KeyCode.Return);
			FramesUntil(() => FPlaying("aaa_start"));
			return SavedGame.StrLastSaved();
		}

		// The options key opens the options window (in play or at the title), whose button is then
		// clicked.
		static void ClickOptionsButton(string strButton)
		{
			GameRunner.Press(KeyCode.O);
			FramesUntil(() => GameStateMachine.IsState(OptionsState.NAME));
			Options options = UnityEngine.Object.FindObjectOfType<Options>();
			UnityEngine.EventSystems.StandIn.Click(options.transform.Find(strButton).gameObject);
		}

		// The options' main menu button, back to the title.
		static string ExitToTitle()
		{
			string strSaveid = SavedGame.StrLastSaved();
			ClickOptionsButton("titleButton");
			FramesUntil(FAtTitle);
			return strSaveid;
		}

		[Fact]
		public void NewGameChoosesTheClickedClassAndPlaysInTheStartArea()
		{
			GameRunner.Start();
			GameRunner.Click("new_game");
			GameRunner.Frames(2);
			Assert.True(GameStateMachine.IsState(ChooseClassState.NAME));
			ChooseClass cc = UnityEngine.Object.FindObjectOfType<ChooseClass>();
			UnityEngine.EventSystems.StandIn.Click(cc.classButtons.transform.Find("class_2").gameObject);
			FramesUntil(() => FPlaying("aaa_start"));

			Assert.Equal(2, MPlayer.instance.GetInt("class"));
			Assert.True(UnityEngine.Object.FindObjectOfType<ChooseClass>() == null);
			Assert.NotNull(PlayerController.instance);
			foreach (string strOverlay in new[] { "top_bar(Clone)", "action_overlay(Clone)", "speedrunner_overlay(Clone)" })
				Assert.True(GameObject.Find(strOverlay) != null, "no " + strOverlay);
			// cre_confirmclass saved the character into the start area and made it the last save
			string strSaveid = MPlayer.instance.GetString(SavedGame.SAVE_ID_KEY);
			Assert.Equal(strSaveid, SavedGame.StrLastSaved());
			Assert.Contains("\"aaa_start,200,10\"", File.ReadAllText(SaveFile(strSaveid)));
		}

		[Fact]
		public void ContinueLoadsTheLastSave()
		{
			GameRunner.NewGame();
			string strSaveid = SavedGame.StrLastSaved();
			GameRunner.StartKeepingData();
			Assert.Null(MPlayer.instance.GetString("class"));

			GameRunner.Press(KeyCode.C);
			FramesUntil(() => FPlaying("aaa_start"));
			Assert.Equal(1, MPlayer.instance.GetInt("class"));
			Assert.Equal(strSaveid, MPlayer.instance.GetString(SavedGame.SAVE_ID_KEY));
		}

		[Fact]
		public void LoadMenuLoadsTheChosenSaveAndDeletesOneAfterConfirmation()
		{
			GameRunner.NewGame();
			string strFirst = ExitToTitle();
			string strSecond = NewGameFromTitle();
			Assert.NotEqual(strFirst, strSecond);
			GameRunner.StartKeepingData();

			// the menu lists both, the last save selected; choosing the first makes it the last save
			GameRunner.Press(KeyCode.L);
			Assert.True(GameStateMachine.IsState(LoadState.NAME));
			LoadMenu menu = UnityEngine.Object.FindObjectOfType<LoadMenu>();
			Assert.Equal(2, menu.contentParent.childCount);
			LoadMenuItem itemFirst = menu.contentParent.GetChild(0).GetComponent<LoadMenuItem>();
			Assert.Equal(strFirst, itemFirst.saveFile);
			UnityEngine.EventSystems.StandIn.Click(itemFirst.selectButton.gameObject);
			GameRunner.Frames(2);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.Equal(strFirst, SavedGame.StrLastSaved());

			// the delete key asks first; yes deletes the selected save, and the other becomes the last
			GameRunner.Press(KeyCode.L);
			GameRunner.Press(KeyCode.Delete);
			Assert.True(GameStateMachine.IsState(ConfirmState.NAME));
			Assert.True(File.Exists(SaveFile(strFirst)));
			GameRunner.Press(KeyCode.Return);
			Assert.False(File.Exists(SaveFile(strFirst)));
			Assert.Equal(strSecond, SavedGame.StrLastSaved());
			Assert.Equal(1, UnityEngine.Object.FindObjectOfType<LoadMenu>().contentParent.childCount);

			GameRunner.Press(KeyCode.Backspace);
			GameRunner.Press(KeyCode.C);
			FramesUntil(() => FPlaying("aaa_start"));
			Assert.Equal(strSecond, MPlayer.instance.GetString(SavedGame.SAVE_ID_KEY));
		}

		// The rows stand in a column: the menu opens on the last save, the first row; Down and the
		// confirm key choose the second, which Continue then loads.
		[Fact]
		public void ArrowKeysAndReturnChooseTheSecondSave()
		{
			GameRunner.NewGame();
			File.Copy(SaveFile(SavedGame.StrLastSaved()), SaveFile("save_copy"));
			GameRunner.StartKeepingData();
			GameRunner.Press(KeyCode.L);
			GameRunner.Press(KeyCode.DownArrow);
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(2);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.Equal("save_copy", SavedGame.StrLastSaved());
			GameRunner.Press(KeyCode.C);
			FramesUntil(() => FPlaying("aaa_start"));
		}

		[Fact]
		public void DeletingASaveIsConfirmedByClickingYes()
		{
			// the load menu opens with two saves
			GameRunner.NewGame();
			File.Copy(SaveFile(SavedGame.StrLastSaved()), SaveFile("save_copy"));
			GameRunner.StartKeepingData();
			GameRunner.Press(KeyCode.L);
			LoadMenu menu = UnityEngine.Object.FindObjectOfType<LoadMenu>();
			LoadMenuItem item = menu.contentParent.GetChild(0).GetComponent<LoadMenuItem>();
			UnityEngine.EventSystems.StandIn.Click(item.deleteButton.gameObject);
			Assert.True(GameStateMachine.IsState(ConfirmState.NAME));
			UnityEngine.EventSystems.StandIn.Click(UnityEngine.Object.FindObjectOfType<ConfirmDialog>().yesButton);
			Assert.False(File.Exists(SaveFile(item.saveFile)));
			Assert.Equal(1, menu.contentParent.childCount);
		}

		[Fact]
		public void DamagedSaveIsRefusedAndTheOthersStillList()
		{
			GameRunner.NewGame();
			string strGood = SavedGame.StrLastSaved();
			File.WriteAllText(SaveFile("save-1"), "not a saved game");
			GameRunner.StartKeepingData();

			GameRunner.Press(KeyCode.L);
			LoadMenu menu = UnityEngine.Object.FindObjectOfType<LoadMenu>();
			Assert.Equal(2, menu.contentParent.childCount);
			LoadMenuItem itemBad = menu.contentParent.GetChild(0).GetComponent<LoadMenuItem>();
			LoadMenuItem itemGood = menu.contentParent.GetChild(1).GetComponent<LoadMenuItem>();
			Assert.Equal("save-1", itemBad.saveFile);
			Assert.Equal("Failed to load:\nsave-1", itemBad.descriptionParent.GetComponentInChildren<WolText>().text);
			Assert.Equal(strGood, itemGood.saveFile);
			Assert.True(itemGood.selectButton.interactable);

			// chosen and continued, the damaged save sends the user back to the title with the message
			UnityEngine.EventSystems.StandIn.Click(itemBad.selectButton.gameObject);
			GameRunner.Frames(2);
			GameRunner.Press(KeyCode.C);
			FramesUntil(() => GameStateMachine.IsState(ConfirmState.NAME));
			ConfirmDialog dlg = UnityEngine.Object.FindObjectOfType<ConfirmDialog>();
			Assert.Equal("Something went wrong!", dlg.titleText.text);
			Assert.StartsWith("That save didn't load properly.", dlg.messageText.text);
			GameRunner.Press(KeyCode.Return);
			FramesUntil(FAtTitle);
		}

		[Fact]
		public void SaveWithCantloadIsRefused()
		{
			GameRunner.NewGame();
			MPlayer.instance.SetBool("CANTLOAD", true);
			ExitToTitle();

			GameRunner.Press(KeyCode.C);
			FramesUntil(() => GameStateMachine.IsState(ConfirmState.NAME));
			Assert.StartsWith("This character requires specific content", UnityEngine.Object.FindObjectOfType<ConfirmDialog>().messageText.text);
			GameRunner.Press(KeyCode.Return);
			FramesUntil(FAtTitle);
		}

		[Fact]
		public void AutosaveKeepsThePlayerAndLoadingGivesItBack()
		{
			GameRunner.NewGame();
			string strSaveid = SavedGame.StrLastSaved();
			MPlayer.instance.AddItem("stick", 2, TFN.Nil);
			MPlayer.instance.SetInt("digs", 7);
			// a walk to the right
			GameRunner.Hold(KeyCode.D, 0.33f);
			Vector3 posWalked = PlayerController.instance.transform.position;
			Assert.True(posWalked.x > 200);

			GameRunner.Frames((int)(SWOLE.instance.autoSaveInterval * 60));
			string strSave = File.ReadAllText(SaveFile(strSaveid));
			Assert.Contains("\"digs\": \"7\"", strSave);
			Assert.Contains("\"aaa_start," + (int)posWalked.x + "," + (int)(posWalked.z / 1.5f) + ",right\"", strSave);

			// a new run continues with the same player in the same place
			GameRunner.StartKeepingData();
			GameRunner.Press(KeyCode.C);
			FramesUntil(() => FPlaying("aaa_start"));
			Assert.Equal(7, MPlayer.instance.GetInt("digs"));
			Assert.Equal(1, MPlayer.instance.GetInt("class"));
			Assert.Equal("Pat", MPlayer.instance.GetString("firstname"));
			Assert.Equal(2, MPlayer.instance.CItem("stick"));
			Vector3 pos = PlayerController.instance.transform.position;
			Assert.Equal((int)posWalked.x, (int)pos.x);
			Assert.Equal((int)(posWalked.z / 1.5f), (int)(pos.z / 1.5f));
		}

		[Fact]
		public void ExitToTitleSavesAndShowsTheTitle()
		{
			GameRunner.NewGame();
			string strSaveid = SavedGame.StrLastSaved();
			MPlayer.instance.SetInt("digs", 3);
			// a walk to the right, so the camera leaves the title's place
			GameRunner.Hold(KeyCode.D, 3);

			ExitToTitle();
			Assert.Null(MPlayer.instance.GetString("class"));
			Assert.Contains("\"digs\": \"3\"", File.ReadAllText(SaveFile(strSaveid)));
			Assert.True(GameObject.Find("top_bar(Clone)") == null);
			Assert.NotNull(Waa.instance.ElementForId("new_game"));
			// new_game shows again, so a click on it starts a second game
			GameRunner.Click("new_game");
			Assert.True(GameStateMachine.IsState(ChooseClassState.NAME));
		}

		[Fact]
		public void ClosingTheWindowInPlaySavesTheGame()
		{
			try
			{
				GameRunner.NewGame();
				string strSaveid = SavedGame.StrLastSaved();
				MPlayer.instance.SetInt("digs", 5);

				// the engine's quit, as when the window is closed
				Application.Quit();
				Assert.True(SWOLE.isQuitting);
				Assert.Contains("\"digs\": \"5\"", File.ReadAllText(SaveFile(strSaveid)));
				// saved once on the way out; nothing is saved after that
				Assert.False(SWOLE.MaybeSave());
			}
			finally
			{
				ForgetQuitting();
			}
		}

		[Fact]
		public void OptionsQuitEndsTheHost()
		{
			try
			{
				GameRunner.Start();
				ClickOptionsButton("quitButton");
				Assert.True(StandIn.quitRequested);
				Assert.True(SWOLE.isQuitting);
			}
			finally
			{
				ForgetQuitting();
			}
		}

		[Fact]
		public void TitleQuitEndsTheHost()
		{
			try
			{
				GameRunner.Start();
				GameRunner.Click("quit");
				Assert.True(StandIn.quitRequested);
				Assert.True(File.Exists(Path.Combine(GameRunner.dataPath, "permaflags.json")));
			}
			finally
			{
				ForgetQuitting();
			}
		}
	}
}
