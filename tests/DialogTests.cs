namespace GameTests
{
	using System;
	using UnityEngine;
	using UnityEngine.UI;
	using Xunit;

	/// <summary>
	/// Dialog and prompts, reached by clicking the yard's teller (x 700), popper (x 750) and asker (x 850).
	/// </summary>
	public class DialogTests
	{
		static Dialog Handler<T>() where T : Dialog
		{
			foreach (Dialog dlg in SWOLE.instance.GetComponentsInChildren<T>(true))
				if (dlg.GetType() == typeof(T))
					return dlg;
			return null;
		}

		static string StrSaid(Dialog dlg)
		{
			string str = "";
			foreach (OptionSay say in dlg.GetComponentsInChildren<OptionSay>())
				str += say.label.text;
			return str;
		}

		// Walks from the yard's door until the far end shows, clicks the element (the player walks
		// over and its script runs), then presses the option key.
		static void Ask(string strId, KeyCode keyOption)
		{
			WorldTests.EnterYard();
			WorldTests.Hold(KeyCode.D, 180);
			GameRunner.Click(strId);
			for (int n = 0; n < 300 && !GameStateMachine.IsState(DialogState.NAME); n++)
				StandIn.Frame();
			GameRunner.Frames(5);
			if (keyOption != KeyCode.None)
			{
				GameRunner.Press(keyOption);
				GameRunner.Frames(5);
			}
		}

		[Fact]
		public void SayShowsFilledTextAndAKeyChoosesTheOption()
		{
			Ask("teller", KeyCode.None);
			Dialog dlg = Handler<Dialog>();
			Assert.True(dlg.isTriggered);
			// @property@ from the player, $state$ from the script, %bucket% a line of the bucket
			Assert.Equal("Hi Pat, I am calm. nice day", StrSaid(dlg));
			Assert.True(ClockState.IsPaused(Clock.World));

			GameRunner.Press(KeyCode.Alpha2);
			GameRunner.Frames(5);
			Assert.Equal("right", MPlayer.instance.GetString("talk_choice"));
			Assert.False(dlg.isTriggered);
			Assert.False(GameStateMachine.HasState(DialogState.NAME));
			Assert.False(ClockState.IsPaused(Clock.World));
		}

		[Fact]
		public void ClickingAnOptionChoosesIt()
		{
			Ask("teller", KeyCode.None);
			OptionButton option = null;
			foreach (OptionButton ob in Handler<Dialog>().GetComponentsInChildren<OptionButton>())
				if (ob.hotkeyIndex == 0 && ob.gameObject.activeInHierarchy && ob.name != "optionPrefab")
					option = option ?? ob;
			UnityEngine.EventSystems.StandIn.Click(option.gameObject);
			GameRunner.Frames(5);
			Assert.Equal("left", MPlayer.instance.GetString("talk_choice"));
		}

		// The options stand in a column: Down selects the second, and the interact key takes it.
		[Fact]
		public void ArrowKeysAndInteractChooseTheSecondOption()
		{
			Ask("teller", KeyCode.DownArrow);
			GameRunner.Press(KeyCode.E);
			GameRunner.Frames(5);
			Assert.Equal("right", MPlayer.instance.GetString("talk_choice"));
		}

		[Theory]
		[InlineData("toptitle", typeof(TopTitlePopup), true)]
		[InlineData("silentmovie", typeof(SilentMovieDialog), true)]
		[InlineData("endcredits", typeof(EndCreditsDialog), true)]
		public void NodeNameSelectsTheHandler(string strNode, Type typeHandler, bool fPauses)
		{
			WorldTests.EnterYard();
			ScriptContext.RunScript(new MEvalContext("test", ScriptRunFlags.Default), "exp_talk", strNode);
			GameRunner.Frames(2);
			IScriptHandler handler = ScriptContext.ShandlerCur();
			Assert.Equal(typeHandler, handler.GetType());
			Assert.NotEqual("", StrSaid((Dialog)handler));
			Assert.Equal(fPauses, ClockState.IsPaused(Clock.World));
		}

		// The popper's node is "popup"; clicking it primes the popup at the element, which leaves the world running.
		[Fact]
		public void ClickedElementsPopupNodeShowsThePopup()
		{
			Ask("popper", KeyCode.None);
			IScriptHandler handler = ScriptContext.ShandlerCur();
			Assert.Equal(typeof(Popup), handler.GetType());
			Assert.Equal("A popup.", StrSaid((Dialog)handler));
			Assert.False(ClockState.IsPaused(Clock.World));
			// it stays while the player stands where the walk ended, and its option is taken
			GameRunner.Frames(180);
			Assert.Same(handler, ScriptContext.ShandlerCur());
			GameRunner.Press(KeyCode.Alpha1);
			GameRunner.Frames(5);
			Assert.Equal(1, MPlayer.instance.GetInt("talk_done"));
		}

		[Fact]
		public void YesNoPromptPutsTheAnswerInPromptvalue()
		{
			Ask("asker", KeyCode.Alpha4);
			Assert.True(GameStateMachine.IsState(ConfirmState.NAME));
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(5);
			Assert.Equal("1", MPlayer.instance.GetString("sure"));
			Assert.False(GameStateMachine.HasState(DialogState.NAME));
		}

		[Fact]
		public void OkayPromptPutsOneInPromptvalue()
		{
			Ask("asker", KeyCode.Alpha5);
			Assert.True(GameStateMachine.IsState(ConfirmState.NAME));
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(5);
			Assert.Equal("1", MPlayer.instance.GetString("sure"));
		}

		[Theory]
		[InlineData("Sam", "Sam")]
		[InlineData("", "Pat")]
		public void TextPromptTakesTheTypedNameOrTheDefault(string strTyped, string strExpected)
		{
			Ask("asker", KeyCode.Alpha1);
			Assert.True(GameStateMachine.IsState(TextInputState.NAME));
			if (strTyped.Length > 0)
				GameRunner.Type(strTyped);
			GameRunner.Click("confirmButton");
			GameRunner.Frames(5);
			Assert.Equal(strExpected, MPlayer.instance.GetString("nickname"));
		}

		// Once answered, the asker is asked again (Space at the element) and the name prompt opens
		// again; this time Return ends the edit, which moves to Confirm, and Return again confirms.
		[Fact]
		public void TextPromptOpensAgainAfterAnAnswer()
		{
			Ask("asker", KeyCode.Alpha1);
			GameRunner.Type("Sam");
			GameRunner.Click("confirmButton");
			GameRunner.Frames(5);

			GameRunner.Press(KeyCode.Space);
			GameRunner.Frames(5);
			Assert.True(GameStateMachine.IsState(DialogState.NAME));
			GameRunner.Press(KeyCode.Alpha1);
			GameRunner.Frames(5);
			Assert.True(GameStateMachine.IsState(TextInputState.NAME));
			GameRunner.Type("Kim");
			GameRunner.Press(KeyCode.Return);
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(5);
			Assert.Equal("Kim", MPlayer.instance.GetString("nickname"));
		}

		[Fact]
		public void IconListPromptTakesTheHighlightedEntry()
		{
			Ask("asker", KeyCode.Alpha2);
			Assert.True(GameStateMachine.IsState(PromptIconListState.NAME));
			GameRunner.Press(KeyCode.RightArrow);
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(5);
			Assert.Equal("blue", MPlayer.instance.GetString("colour"));
		}

		[Fact]
		public void DialsPromptTakesTheDialedValues()
		{
			Ask("asker", KeyCode.Alpha3);
			Assert.True(GameStateMachine.IsState(DialInputState.NAME));
			GameRunner.Press(KeyCode.DownArrow);
			GameRunner.Press(KeyCode.Return);
			GameRunner.Frames(5);
			Assert.Equal("BA", MPlayer.instance.GetString("code"));
		}
	}
}
