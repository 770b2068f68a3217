/*
 * Drives the options window and its video, keyboard and remap-keys windows with simulated key
 * presses and clicks, then checks the state stack, the permaflags, the FMOD bus volumes and which
 * keys drive which actions. OpenOptions, OpenRemapKeys and QuitAndRestart chain the usual
 * navigation from the title. Persistence is tested by quitting from the options window and
 * starting again on the same data folder, then reading the restored flags and controls.
 */
namespace GameTests
{
	using System;
	using System.Reflection;
	using UnityEngine;
	using UnityEngine.UI;
	using Xunit;
	using Click = UnityEngine.EventSystems.StandIn;

	public class OptionsTests
	{
		// Escape at the title runs ui_button_options, which opens the options window.
		static Options OpenOptions()
		{
			GameRunner.Press(KeyCode.Escape);
			// StrStack joins the state names with commas, so this proves both states are on the
			// stack, with the title listed first.
			Assert.Equal(TitleStateWaa.NAME + "," + OptionsState.NAME, GameStateMachine.StrStack());
			return UnityEngine.Object.FindObjectOfType<Options>();
		}

		static float BusVolume(string strPath)
		{
			float u;
			// The volume comes back through the out parameter as a fraction, for example 0.4 after
			// the master slider is clicked at 40% of its width.
			FMODUnity.RuntimeManager.GetBus(strPath).getVolume(out u);
			return u;
		}

		// Quitting saves the permaflags; a new process starts with nobody quitting, while this one
		// keeps SWOLE's flag once set.
		static void QuitAndRestart(Options options)
		{
			try
			{
				Click.Click(options.quitButton.gameObject);
				Assert.True(StandIn.quitRequested);
			}
			finally
			{
				// This runs in finally so the flag is cleared even when the click or the assertion
				// throws. Reflection is used because the field is static and non-public, so the
				// target passed is null.
				typeof(SWOLE).GetField("s_fQuitting", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
			}
			// The data folder is kept, so the permaflags written on quit load back in the new run.
			GameRunner.StartKeepingData();
		}

		[Fact]
		public void OptionsSetLevelsAndSpeedsThatSurviveARestart()
		{
			GameRunner.Start();
			Options options = OpenOptions();
			// a press on a slider sets the value where it lands
			GameRunner.Click("masterLevelSlider", 0.4f, 0.5f);
			GameRunner.Click("musicLevelSlider", 0.7f, 0.5f);
			GameRunner.Click("dialogSpeedSlider", 1f, 0.5f);
			Click.Click(options.closeButton.gameObject);
			// The frames let the close finish before the stack is read.
			GameRunner.Frames(10);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			// A click at 0.4 of the master slider stores the integer 40. A click at the far right
			// of the dialog speed slider stores 2, which the window later shows as "Fast".
			Assert.Equal(40, MPermaflags.masterLevel);
			Assert.Equal(2f, MPermaflags.dialogSpeed);
			// the levels reach the sound buses
			Assert.Equal(0.4f, BusVolume("bus:/"), 3);
			// The last argument compares to 3 decimal places, which allows for float rounding on
			// the way to the bus.
			Assert.Equal(0.7f, BusVolume("bus:/music"), 3);

			QuitAndRestart(OpenOptions());
			Assert.Equal(40, MPermaflags.masterLevel);
			Assert.Equal(70, MPermaflags.musicLevel);
			Assert.Equal(2f, MPermaflags.dialogSpeed);
			options = OpenOptions();
			// The slider is rebuilt from the saved level, so it reads 40, not 0.4.
			Assert.Equal(40, options.masterLevelSlider.value);
			Assert.Equal("Fast", options.dialogSpeedText.text);
			// Credits show ui_credits over the window
			Click.Click(options.transform.Find("creditsButton").gameObject);
			// The credits dialog is pushed above the options state rather than replacing it.
			Assert.True(GameStateMachine.IsState(DialogState.NAME));
		}
	
		[Fact]
		public void CombatAudioToggleSwitchesOffAndOnByClicks()
		{
			GameRunner.Start();
			Options options = OpenOptions();
			// The toggle is on by default, and the flag is its opposite: a click turns the toggle
			// off and sets combatAudioDisabled.
			Assert.True(options.combatAudioToggle.isOn);
			Click.Click(options.combatAudioToggle.gameObject);
			Assert.False(options.combatAudioToggle.isOn);
			Assert.True(MPermaflags.combatAudioDisabled);
			Click.Click(options.combatAudioToggle.gameObject);
			Assert.False(MPermaflags.combatAudioDisabled);
		}

		[Fact]
		public void VideoOptionsChangeResolutionVsyncAndNightMode()
		{
			GameRunner.Start();
			Click.Click(OpenOptions().videoButton.gameObject);
			Assert.True(GameStateMachine.IsState(VideoOptionsState.NAME));
			VideoOptions video = UnityEngine.Object.FindObjectOfType<VideoOptions>();
			// Setting isOn from code still raises the toggle's change event, which writes
			// vsync_count. The default of 1 would only come back if nothing had been written.
			video.linuxFpsLockToggle.isOn = true;
			Assert.Equal(2, PlayerPrefs.GetInt("vsync_count", 1));
			GameRunner.Click("nightmodeToggle");
			GameRunner.Click("nightmodeSlider", 0.25f, 0.5f);
			Assert.True(MPermaflags.nightmodeEnabled);
			Assert.Equal(0.25f, MPermaflags.nightmodeLevel);
			// the window's own Close button, not the options' one under it, closes it
			GameRunner.Click("closeButton");
			Assert.True(GameStateMachine.IsState(OptionsState.NAME));
			// The video window is opened again by name, and the new instance is looked up because
			// the closed one was removed.
			GameRunner.Click("videoButton");
			video = UnityEngine.Object.FindObjectOfType<VideoOptions>();
			// windowed, then the lists open and the entries are clicked; a confirmed test closes the window
			GameRunner.Click("fullscreenToggle");
			GameRunner.Click("resolutionDropdown");
			GameRunner.Click("1600x900");
			GameRunner.Click("qualityDropdown");
			GameRunner.Click("Low");
			// The path under mainWindow picks this window's own test button.
			Click.Click(video.transform.Find("mainWindow/testButton").gameObject);
			Assert.True(video.isTesting);
			// Confirming the test applies the chosen resolution at once.
			Click.Click(video.transform.Find("confirmButton").gameObject);
			Assert.Equal(1600, Screen.width);
			GameRunner.Frames(2);
			// After the confirm the video window has closed, so the options window is still open
			// for QuitAndRestart to find.
			Assert.True(GameStateMachine.IsState(OptionsState.NAME));

			// the screen mode and quality come back after a restart
			QuitAndRestart(UnityEngine.Object.FindObjectOfType<Options>());
			Click.Click(OpenOptions().videoButton.gameObject);
			video = UnityEngine.Object.FindObjectOfType<VideoOptions>();
			Assert.False(video.fullscreenToggle.isOn);
			Assert.Equal("1600x900", video.resolutionDropdown.options[video.resolutionDropdown.value].text);
			// "Low" is the first entry in the quality list, index 0.
			Assert.Equal(0, video.qualityDropdown.value);
		}

		[Fact]
		public void KeyboardOptionsChooseAKeyMapThatTheKeysFollow()
		{
			GameRunner.Start();
			Options options = OpenOptions();
			Click.Click(options.keyboardButton.gameObject);
			Assert.True(GameStateMachine.IsState(KeyboardOptionsState.NAME));
			KeyboardOptions keyopts = UnityEngine.Object.FindObjectOfType<KeyboardOptions>();
			// the list opens over the menus and the entry is clicked where the user sees it
			Click.Click(keyopts.keymapDropdown.gameObject);
			// The entry is found by its visible text among the opened list's Text children. If
			// "arrows" were missing, Find would return null and the test would fail on the null.
			Click.Click(Array.Find(keyopts.keymapDropdown.dropdown.GetComponentsInChildren<Text>(), text => text.text == "arrows").gameObject);
			Assert.Equal("arrows", MPermaflags.keymapping);
			GameRunner.Click("closeButton");
			GameRunner.Frames(2);
			Assert.True(GameStateMachine.IsState(OptionsState.NAME));
			// Backspace is the menu-close key, so it pops the options back to the title.
			GameRunner.Press(KeyCode.Backspace);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());

			StandIn.SetKey(KeyCode.UpArrow, true);
			// Two frames let the controls read the new key state.
			GameRunner.Frames(2);
			Assert.True(Controls.player.GetKey(Key.Movement_Up));
			StandIn.SetKey(KeyCode.UpArrow, false);
			StandIn.SetKey(KeyCode.W, true);
			GameRunner.Frames(2);
			// Under the arrows map, W no longer moves up.
			Assert.False(Controls.player.GetKey(Key.Movement_Up));
			StandIn.SetKey(KeyCode.W, false);
		}

		// Options, then keyboard options, then remap keys; the row of the given key.
		static KeyInfo OpenRemapKeys(Key key)
		{
			Click.Click(OpenOptions().keyboardButton.gameObject);
			Click.Click(UnityEngine.Object.FindObjectOfType<KeyboardOptions>().transform.Find("remapButton").gameObject);
			GameRunner.Frames(2);
			Assert.True(GameStateMachine.IsState(RemapKeysState.NAME));
			// Only rows with an onMapKey handler count, so other KeyInfo objects with the same key
			// are skipped. Find returns the first match, or null if there is none.
			return Array.Find(UnityEngine.Object.FindObjectsOfType<KeyInfo>(), ki => ki.key == key && ki.onMapKey != null);
		}

		[Fact]
		public void RemappedKeyDrivesItsActionAfterARestart()
		{
			GameRunner.Start();
			KeyInfo ki = OpenRemapKeys(Key.Interact);
			// the row shows the action's name
			Assert.True(ki.keyText.isActiveAndEnabled);
			Assert.Equal("Interact", ki.keyText.text);
			Click.Click(ki.keycodeButton1.gameObject);
			// Clicking the first key button clears that slot, so the next binding lands in kc1.
			Assert.False(ki.kc1.isSet);
			Click.Click(ki.addMappingButton.gameObject);
			RemapKeys remap = UnityEngine.Object.FindObjectOfType<RemapKeys>();
			Assert.True(remap.isWaitingForBinding);
			GameRunner.Press(KeyCode.G);
			Assert.Equal(KeyCode.G, ki.kc1.key);
			Click.Click(remap.confirmButton.gameObject);
			GameRunner.Frames(2);
			Assert.True(GameStateMachine.IsState(KeyboardOptionsState.NAME));
			// A confirmed remap stores the map as its base name plus " - Custom".
			Assert.Equal("default - Custom", MPermaflags.keymapping);

			GameRunner.StartKeepingData();
			Assert.Equal("default - Custom", MPermaflags.keymapping);
			StandIn.SetKey(KeyCode.G, true);
			GameRunner.Frames(2);
			Assert.True(Controls.player.GetKey(Key.Interact));
			StandIn.SetKey(KeyCode.G, false);
			StandIn.SetKey(KeyCode.E, true);
			GameRunner.Frames(2);
			// E was removed when slot 1 was cleared, so it no longer interacts.
			Assert.False(Controls.player.GetKey(Key.Interact));
			StandIn.SetKey(KeyCode.E, false);
		}

		[Fact]
		public void RemappingAKeyKeepsAControlComboOfAnother()
		{
			// a saved key map where Interact is E or Control+K
			GameRunner.ClearData();
			// The format is the map name, a colon, then Action=Key pairs separated by commas. "|"
			// separates alternative keys and "+" joins a modifier to a key.
			string strMap = "ctrl:Movement_Up=W,Movement_Left=A,Movement_Down=S,Movement_Right=D,Interact=E|Control+K,Menus_Journal=J,Menus_Options=O,Menus_CloseMenu=Backspace,UI_Confirm=Return";
			// The file sets both the chosen map's name and the map itself, so the start loads
			// "ctrl" instead of the default.
			System.IO.File.WriteAllText(System.IO.Path.Combine(GameRunner.dataPath, "permaflags.json"), "{ \"keyboard_mapping\": \"ctrl\", \"keymap_ctrl\": \"" + strMap + "\" }");
			GameRunner.StartKeepingData();
			Assert.Equal("ctrl", MPermaflags.keymapping);

			KeyInfo ki = OpenRemapKeys(Key.Menus_Journal);
			Click.Click(ki.addMappingButton.gameObject);
			GameRunner.Press(KeyCode.G);
			// J already fills slot 1 of the Journal row, so G goes to kc2.
			Assert.Equal(KeyCode.G, ki.kc2.key);
			Click.Click(UnityEngine.Object.FindObjectOfType<RemapKeys>().confirmButton.gameObject);
			GameRunner.Frames(2);
			Assert.Equal("ctrl - Custom", MPermaflags.keymapping);

			GameRunner.StartKeepingData();
			Assert.Equal("ctrl - Custom", MPermaflags.keymapping);
			// K alone does not interact; Control and K does
			StandIn.SetKey(KeyCode.K, true);
			GameRunner.Frames(2);
			Assert.False(Controls.player.GetKey(Key.Interact));
			// LeftControl counts as the Control in Control+K, so the combo survived the unrelated
			// remap and the restart.
			StandIn.SetKey(KeyCode.LeftControl, true);
			GameRunner.Frames(2);
			Assert.True(Controls.player.GetKey(Key.Interact));
			StandIn.SetKey(KeyCode.LeftControl, false);
			StandIn.SetKey(KeyCode.K, false);
		}

		[Fact]
		public void RemapToAKeyInUseIsFlaggedAndAsksBeforeSaving()
		{
			GameRunner.Start();
			KeyInfo ki = OpenRemapKeys(Key.Interact);
			Click.Click(ki.addMappingButton.gameObject);
			GameRunner.Press(KeyCode.J);
			// J already opens the journal: both rows are marked
			Assert.Equal(Color.red, ki.keycodeText2.color);
			KeyInfo kiJournal = Array.Find(UnityEngine.Object.FindObjectsOfType<KeyInfo>(), k => k.key == Key.Menus_Journal && k.onMapKey != null);
			Assert.Equal(Color.red, kiJournal.keycodeText1.color);
			Click.Click(UnityEngine.Object.FindObjectOfType<RemapKeys>().confirmButton.gameObject);
			// The conflict pushes a confirm state, and nothing is saved until it is answered.
			Assert.True(GameStateMachine.IsState(ConfirmState.NAME));
			Assert.Equal("default", MPermaflags.keymapping);
			// the confirm key answers yes: saved, and back at the keyboard options
			GameRunner.Press(KeyCode.Return);
			Assert.True(GameStateMachine.IsState(KeyboardOptionsState.NAME));
			Assert.Equal("default - Custom", MPermaflags.keymapping);
		}

		[Fact]
		public void DataDefinedOptionIsSetThroughLibOptionsAndSurvivesARestart()
		{
			// in a game the window lists ui_options' entries; lib_options keeps them in the permaflags
			GameRunner.NewGame();
			GameRunner.Press(KeyCode.O);
			Assert.True(GameStateMachine.IsState(OptionsState.NAME));
			// The option row is found by its flag, not by its position in the window.
			OptionsMenuOption omo = Array.Find(UnityEngine.Object.FindObjectsOfType<OptionsMenuOption>(), o => o.optinfo.flag == "hints");
			Assert.False(omo.GetComponent<Toggle>().isOn);
			UnityEngine.EventSystems.StandIn.Click(omo.gameObject);
			Assert.True(OptionsMenuOption.FIsOptionOn("hints"));
			// Escape closes the options, leaving gameplay as the only state.
			GameRunner.Press(KeyCode.Escape);
			Assert.Equal(GameplayState.NAME, GameStateMachine.StrStack());

			GameRunner.StartKeepingData();
			// After the restart the flag is read back from the permaflags.
			Assert.True(OptionsMenuOption.FIsOptionOn("hints"));
		}
	}
}
