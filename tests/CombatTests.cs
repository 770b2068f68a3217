namespace GameTests
{
	using System;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;
	using Xunit;

	public class CombatTests
	{
		const int MAX_FRAMES = 600;

		static bool FUntil(Func<bool> f)
		{
			for (int n = 0; n < MAX_FRAMES && !f(); n++)
				StandIn.Frame();
			return f();
		}

		// The action panel takes input only while the player chooses.
		static bool FPlayerChooses()
		{
			return CombatManager.instance != null && CombatManager.instance.playerActionGroup.interactable;
		}

		// The start area's rat nest is clicked (the player walks over and its script, startfight,
		// runs), and frames run until the player chooses an action in the arena.
		static CombatManager EnterFight(string strNest = "ratnest")
		{
			Assert.Equal("aaa_start", Waa.instance.waaid);
			GameRunner.Click(strNest);
			Assert.True(FUntil(FPlayerChooses));
			// the target is chosen on the manager's next update
			GameRunner.Frames(1);
			return CombatManager.instance;
		}

		static bool FBackInWorld()
		{
			return GameStateMachine.StrStack() == GameplayState.NAME && Waa.instance.waaid == "aaa_start" && !Waa.instance.isLoadingOrGoingToLoad;
		}

		static MWaa.MElement Actor(string strId)
		{
			return Waa.instance.waa.ElementForId(strId);
		}

		[Fact]
		public void WinningTheFightRunsTheWinNodeAndTheWorldComesBack()
		{
			GameRunner.NewGame();
			int cLog = CombatLog.lines.Count;
			CombatManager cm = EnterFight();

			// the arena holds the fighters made from the actors data, each with its hp bar
			Assert.Equal("gameplay,combat", GameStateMachine.StrStack());
			Assert.Equal("arena", Waa.instance.waaid);
			Assert.Equal(6, Actor("hero").GetInt("hp"));
			Assert.Equal(5, Actor("rat").GetInt("hp"));
			Assert.NotNull(Waa.instance.ElementForId("rat").GetComponentInChildren<HPBar>());
			// the rat's initscript wrote to the log; the first skill is chosen, the rat targeted
			Assert.Equal("A rat comes at you.", CombatLog.lines[cLog]);
			Assert.Equal("hit", CombatActionButton.selected.action_id);
			Assert.True(Actor("rat").GetBool(CombatManager.KEY_IS_TARGET_ACTOR));
			Assert.True(cm.doItButton.interactable);

			// turn 1 by key: the hit lands, the rat bites back, and input comes round again
			GameRunner.Press(KeyCode.Return);
			Assert.True(FUntil(FPlayerChooses));
			Assert.Equal(2, Actor("rat").GetInt("hp"));
			Assert.Equal(4, Actor("hero").GetInt("hp"));
			Assert.Equal(new[] { "You hit the rat.", "The rat bites you." }, CombatLog.lines.Skip(cLog + 1));
			Assert.Contains(UnityEngine.Object.FindObjectsOfType<PopText>(), pt => pt.text == "3");
			GameRunner.Frames(1);
			Assert.Equal(0.4f, Waa.instance.ElementForId("rat").GetComponentInChildren<HPBar>().fillTransform.localScale.x, 3);

			// turn 2 by click: one of the two rocks from the item grid, then DO IT; its script
			// throws it (2 damage) and uses it up; the rat falls and the fight ends
			GameRunner.Click("itemActionGrid/actionButtonPrefab(Clone)");
			Assert.Equal("Rock", cm.actionDescriptionText.text);
			Assert.True(cm.doItButton.interactable);
			UnityEngine.EventSystems.StandIn.Click(cm.doItButton.gameObject);
			Assert.True(FUntil(FBackInWorld));
			Assert.Null(CombatManager.instance);
			Assert.Equal(1, MPlayer.instance.GetInt("rat_fight"));
			Assert.Equal("You throw a rock.", CombatLog.lines.Last());
			Assert.Equal(1, MPlayer.instance.CItem("rock"));
		}

		// The secondary action key (Delete) opens the log panel with the fight's lines, and closes it.
		[Fact]
		public void DeleteKeyOpensTheCombatLog()
		{
			GameRunner.NewGame();
			EnterFight();
			Text text = UnityEngine.Object.FindObjectOfType<CombatLog>().logText;
			Assert.False(text.gameObject.activeInHierarchy);

			GameRunner.Press(KeyCode.Delete);
			Assert.True(text.gameObject.activeInHierarchy);
			Assert.Equal("A rat comes at you.", text.text);
			GameRunner.Press(KeyCode.Delete);
			Assert.False(text.gameObject.activeInHierarchy);
		}

		[Fact]
		public void ArrowKeysMoveBetweenTheActions()
		{
			GameRunner.NewGame();
			EnterFight();
			Assert.Equal("hit", CombatActionButton.selected.action_id);
			GameRunner.Press(KeyCode.RightArrow);
			Assert.Equal("smash", CombatActionButton.selected.action_id);
			GameRunner.Press(KeyCode.LeftArrow);
			Assert.Equal("hit", CombatActionButton.selected.action_id);
		}

		[Fact]
		public void LosingTheFightRunsTheLoseNode()
		{
			GameRunner.NewGame();
			// the big nest's rat takes all the player's hp in one bite; it shows once the player walks right
			WorldTests.Hold(KeyCode.D, 120);
			EnterFight("bignest");

			GameRunner.Press(KeyCode.Return);
			Assert.True(FUntil(FBackInWorld));
			Assert.Equal(2, MPlayer.instance.GetInt("rat_fight"));
			Assert.Equal("The rat bites you.", CombatLog.lines.Last());
		}

		[Fact]
		public void SurrenderInTheOptionsEndsTheFightAsALoss()
		{
			GameRunner.NewGame();
			EnterFight();
			int cLog = CombatLog.lines.Count;

			GameRunner.Press(KeyCode.Escape);
			Assert.Equal("gameplay,combat,options", GameStateMachine.StrStack());
			Options options = UnityEngine.Object.FindObjectOfType<Options>();
			Assert.True(options.surrenderButton.activeInHierarchy);
			UnityEngine.EventSystems.StandIn.Click(options.surrenderButton);

			Assert.True(FUntil(FBackInWorld));
			Assert.Null(CombatManager.instance);
			Assert.Equal(2, MPlayer.instance.GetInt("rat_fight"));
			// nobody acted after the surrender
			Assert.Equal(cLog, CombatLog.lines.Count);
		}

		[Fact]
		public void AnActionWhoseApCostCannotBePaidCannotBeTaken()
		{
			GameRunner.NewGame();
			CombatManager cm = EnterFight();

			// the player sees their AP: 1
			Assert.True(cm.totalApText.gameObject.activeInHierarchy);
			Assert.Equal("You\u00A0have 1\u00A0Action\u00A0Point.", cm.totalApText.text);

			// smash, the second action button, costs 2 ap and the player has 1: ui_descaction disallows it
			GameRunner.Click("actionButtonPrefab(Clone)#2");
			Assert.Equal("smash", CombatActionButton.selected.action_id);
			Assert.False(CombatActionButton.selected.isAllowed);
			Assert.False(cm.doItButton.interactable);

			// neither the confirm key nor a click on DO IT takes it
			int cLog = CombatLog.lines.Count;
			GameRunner.Press(KeyCode.Return);
			UnityEngine.EventSystems.StandIn.Click(cm.doItButton.gameObject);
			GameRunner.Frames(30);
			Assert.True(FPlayerChooses());
			Assert.Equal(5, Actor("rat").GetInt("hp"));
			Assert.Equal(cLog, CombatLog.lines.Count);

			// the hit, which the player can pay for, is taken
			GameRunner.Click("actionButtonPrefab(Clone)");
			Assert.True(cm.doItButton.interactable);
			GameRunner.Press(KeyCode.Return);
			Assert.True(FUntil(FPlayerChooses));
			Assert.Equal(2, Actor("rat").GetInt("hp"));
		}
	}
}
