namespace GameTests
{
	using System.Collections.Generic;
	using System.IO;
	using FMOD.Studio;
	using UnityEngine;
	using UnityEngine.UI;
	using Xunit;

	public class ToolsTests
	{
		[Fact]
		public void SoundTestListsTheBankEventsAndPlaysAndStopsTheChosenOne()
		{
			// the shipped bank files name the events they hold (music and UI); banks load at start-up
			GameRunner.Start();
			GameStateMachine.Push(new SoundTestState());
			GameRunner.Frames(2);
			SoundTester tester = Object.FindObjectOfType<SoundTester>();
			Assert.Equal(TitleStateWaa.NAME + "," + SoundTestState.NAME, GameStateMachine.StrStack());
			Assert.Equal("[none]", tester.playingTitle.text);

			// open the first folder (music), step down to its event and play it
			GameRunner.Press(KeyCode.RightArrow);
			GameRunner.Press(KeyCode.DownArrow);
			GameRunner.Press(KeyCode.Return);
			EventInstance evt = tester.m_evtPlaying;
			evt.getDescription(out EventDescription desc);
			desc.getPath(out string strPath);
			Assert.Equal("event:/music/title", strPath);
			Assert.Equal("title", tester.playingTitle.text);
			evt.getPlaybackState(out PLAYBACK_STATE state);
			Assert.Equal(PLAYBACK_STATE.PLAYING, state);

			// Escape closes the test and stops the sound
			GameRunner.Press(KeyCode.Escape);
			Assert.Equal(TitleStateWaa.NAME, GameStateMachine.StrStack());
			Assert.False(evt.isValid());
		}

		[Fact]
		public void AnimStudioPlacesTheChosenElementAndPlaysTheChosenAnimation()
		{
			GameRunner.Start();
			GameStateMachine.Push(new AnimStudioState());
			GameRunner.Frames(2);
			AnimStudio studio = Object.FindObjectOfType<AnimStudio>();

			// Down reaches a list's last row: "ar" finds yard, aaa_start and arena
			GameRunner.Click("waaSmartdd/inputField");
			GameRunner.Type("ar");
			for (int i = 0; i < 3; i++)
				GameRunner.Press(KeyCode.DownArrow);
			GameRunner.Press(KeyCode.Return);
			Assert.Equal("arena", studio.waaSmartdd.value);

			// pick the waa and its element, place it, then pick an animation of its state machine
			ClickRow(studio.waaSmartdd, "studio");
			ClickRow(studio.elementSmartdd, "box");
			UnityEngine.EventSystems.StandIn.Click(studio.loadElementButton.gameObject);
			GameRunner.Frames(2);
			Element ele = Waa.instance.ElementForId(AnimStudio.ANIM_STUDIO_ELEMENT_ID);
			Assert.True(ele != null);
			Assert.Equal("box", ele.element.GetString("prefab"));
			AnimStateMachine asm = ele.GetComponentInChildren<Animator>().GetBehaviour<AnimStateMachine>();
			Assert.Equal("idle", asm.stateName);

			// the animation is triggered with no assertion failing
			var log = new StringWriter();
			TextWriter twOut = global::System.Console.Out;
			global::System.Console.SetOut(log);
			try
			{
				ClickRow(studio.animationSmartdd, "wave");
				GameRunner.Frames(2);
			}
			finally
			{
				global::System.Console.SetOut(twOut);
			}
			Assert.Equal("wave", asm.stateName);
			Assert.DoesNotContain("Assertion failed", log.ToString());
		}

		// the user clicks the list's field, types str there to search, and clicks the row showing it
		static void ClickRow(SmartDropDown dd, string str)
		{
			GameRunner.Click(dd.name + "/inputField");
			GameRunner.Type(str);
			foreach (Transform trans in dd.itemParent)
			{
				if (trans.GetComponentInChildren<Text>(true).text == str)
				{
					UnityEngine.EventSystems.StandIn.Click(trans.gameObject);
					GameRunner.Frames(1);
					return;
				}
			}
			Assert.Fail("no row " + str);
		}

		[Fact]
		public void TestScriptParserPrintsTheScriptInTheStoredScriptsForm()
		{
			GameRunner.Start();
			// the test scene: a multi-line input field, an output text in its panel, a button bound to ParseScript
			GameObject gobj = new GameObject("parser", typeof(TestScriptParser));
			TestScriptParser tsp = gobj.GetComponent<TestScriptParser>();
			tsp.input = new GameObject("input", typeof(InputField)).GetComponent<InputField>();
			tsp.input.lineType = InputField.LineType.MultiLineNewline;
			tsp.output = new GameObject("output", typeof(Text)).GetComponent<Text>();
			tsp.output.transform.SetParent(new GameObject("panel").transform, false);
			Button btn = new GameObject("parse", typeof(Button)).GetComponent<Button>();
			btn.onClick.AddListener(tsp.ParseScript);

			tsp.input.text = "start:\nsay Hello\nif(hasflag(met)) {\naddflag(visits, 1)\n}\ngreet(name):\nreturn(1)";
			UnityEngine.EventSystems.StandIn.Click(btn.gameObject);

			Transform transPanel = tsp.output.transform.parent;
			Assert.Equal(2, transPanel.childCount);
			Text textShown = transPanel.GetChild(1).GetComponent<Text>();
			Assert.True(textShown.gameObject.activeSelf);
			Assert.False(tsp.output.gameObject.activeSelf);
			// the printed text is the labels' command lists as the data's "scripts" table holds them
			var jsoShown = Newtonsoft.Json.Linq.JObject.Parse("{" + textShown.text + "}");
			var jsoStored = Newtonsoft.Json.Linq.JObject.Parse(@"{
				""start"": [ [""say"", ""Hello""], [""if"", ""hasflag(met)""], [""addflag"", ""visits"", ""1""], [""fi""] ],
				""greet(name)"": [ [""return"", ""1""] ] }");
			Assert.True(Newtonsoft.Json.Linq.JToken.DeepEquals(jsoStored, jsoShown), textShown.text);
		}

		[Fact]
		public void CallFunctionBindsTheArgumentsAndGivesBackTheReturnValue()
		{
			GameRunner.Start();
			Assert.True(ModelManager.FTryParseAndLoadScript("test_calc", "greet(name, place):\nreturn(Hi $name$ of $place$)"));
			// the arguments are bound to the label's parameters; return hands back its text
			Result res = ScriptContext.CallFunction("test_calc", "greet", new[] { "Pat", "Town" }, out string strReturn);
			Assert.Equal("Hi Pat of Town", strReturn);
			// a label the script lacks fails
			res = ScriptContext.CallFunction("test_calc", "nosuch", new string[0], out strReturn);
			Assert.Equal(Result.FailInternal, res);
		}

		[Fact]
		public void SpeedrunnerOverlayShowsItsTextOnlyWhileTheOptionIsOn()
		{
			GameRunner.NewGame();
			SpeedrunnerOverlay overlay = Object.FindObjectOfType<SpeedrunnerOverlay>();
			Assert.True(overlay != null);
			GameRunner.Frames(2);
			// lib_options.get(speedrunner) says 0: the badge stays hidden and gets no text
			Assert.Equal("", overlay.text.text);

			// once get says 1, the badge shows ui_speedrunner's text
			Assert.True(ModelManager.FTryParseAndLoadScript("lib_options", "get(flag):\nreturn(1)\nset(flag, value):\nreturn(0)"));
			// the options menu's toggle runs set with a counted run, which makes the badge look again
			ScriptContext.RunScript("options", ScriptRunFlags.IncrementRunCount, "lib_options", "set", "flag", "speedrunner", "value", "1");
			GameRunner.Frames(2);
			Assert.Equal("Pat " + MPlayer.instance.timePlayed, overlay.text.text);
		}

		[Fact]
		public void LoadingScreenShowsATipOnAMoveToAnotherAreaUntilTheTipEnds()
		{
			GameRunner.NewGame();
			// the map's bus stop key takes the player to the town
			GameRunner.Press(KeyCode.M);
			GameRunner.Frames(30);
			GameRunner.Press(KeyCode.B);
			LoadingScreenTips lst = Object.FindObjectOfType<LoadingScreenTips>();
			for (int n = 0; n < 600 && !(Waa.instance.waaid == "town" && !Waa.instance.isLoadingOrGoingToLoad); n++)
				StandIn.Frame();
			GameRunner.Frames(30);

			// the town has loaded, but the loading screen stays up, the world paused, while the tip shows
			Assert.Contains(LoadingScreenState.NAME, GameStateMachine.StrStack());
			Assert.True(LoadingScreenTips.isActive);
			Assert.True(lst.text.gameObject.activeSelf);
			Assert.Contains(lst.text.text, new[] { "Rest to heal.", "The map shows where you have been." });
			Assert.True(ClockState.IsPaused(Clock.World));

			for (int n = 0; n < 600 && GameStateMachine.HasState(LoadingScreenState.NAME); n++)
				StandIn.Frame();
			Assert.Equal(GameplayState.NAME, GameStateMachine.StrStack());
			Assert.False(lst.text.gameObject.activeSelf);
			Assert.False(ClockState.IsPaused(Clock.World));
		}

		[Fact]
		public void MonkeyDrivesTheGameWithoutThrowing()
		{
			GameRunner.NewGame();
			Random.InitState(1);
			// set up as in the inspector: teleports within the player's map, interactions, dialog
			// picks, menu keys, fights and the map, then switched on by its wantsActive flag
			Monkey monkey = new GameObject("monkey", typeof(Monkey)).GetComponent<Monkey>();
			monkey.teleports = new Monkey.Teleports { type = Monkey.Teleports.Type.CurrentMap, waitTime = 0.5f, odds = 1 };
			monkey.interacts = new Monkey.Interacts { waitTime = 0.5f, odds = 2 };
			monkey.dialog = new Monkey.Dialogs { waitTime = 0.2f, odds = 1 };
			Key[] rgkey = { Key.Menus_Map, Key.Menus_Inventory, Key.Menus_Options, Key.Menus_CharacterSheet, Key.UI_Confirm, Key.Menus_CloseMenu };
			monkey.keys = new Monkey.Keys { keys = global::System.Array.ConvertAll(rgkey, key => new Monkey.Keys.Entry { key = key, odds = 1 }), waitTime = 0.3f, odds = 2 };
			monkey.combat = new Monkey.Combat { allow = true, waitTime = 0.3f };
			monkey.map = new Monkey.Map { allow = true, iconOdds = 2, wanderOdds = 1, busOdds = 1, waitTime = 0.5f };
			monkey.exitMenuChance = 2;
			monkey.wantsActive = true;

			var rgstrStack = new HashSet<string>();
			var rgstrWaa = new HashSet<string>();
			var log = new StringWriter();
			TextWriter twOut = global::System.Console.Out;
			global::System.Console.SetOut(log);
			try
			{
				for (int n = 0; n < 900; n++)
				{
					StandIn.Frame();
					rgstrStack.Add(GameStateMachine.StrStack());
					rgstrWaa.Add(Waa.instance.waaid);
				}
			}
			finally
			{
				global::System.Console.SetOut(twOut);
			}

			// its fake keys opened menus, it moved between areas, and no message threw
			string[] rgstrMenu = { InventoryState.NAME, CharacterSheetState.NAME, OptionsState.NAME, MapState.NAME };
			Assert.Contains(rgstrStack, str => global::System.Array.Exists(rgstrMenu, strMenu => str == GameplayState.NAME + "," + strMenu));
			Assert.True(rgstrWaa.Count > 1, string.Join(" | ", rgstrWaa));
			Assert.DoesNotContain("Exception: ", log.ToString());
			Assert.True(monkey.wantsActive);
		}
	}
}
