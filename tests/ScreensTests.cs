namespace GameTests
{
	using System.Collections.Generic;
	using UnityEngine;
	using Xunit;

	/// <summary>
	/// The inventory, the character sheet and the store, reached from a new game with the kit that
	/// the new character gets (bread, a cap, rocks, the skill lifting available, 10 xp, 10 meat).
	/// </summary>
	public class ScreensTests
	{
		// A new game, run on until the fade-in is over and the top bar takes keys.
		static MPlayer NewGame()
		{
			GameRunner.NewGame();
			for (int n = 0; n < 300 && FadeState.isFading; n++)
				StandIn.Frame();
			GameRunner.Frames(2);
			return MPlayer.instance;
		}

		static T Screen<T>() where T : Component
		{
			return Object.FindObjectOfType<T>();
		}

		// The shopkeeper, clicked; the player stands beside it, so its script runs at once.
		static NpcStore OpenStore()
		{
			GameRunner.Click("shop");
			GameRunner.Frames(10);
			Assert.Equal("gameplay,store", GameStateMachine.StrStack());
			return Screen<NpcStore>();
		}

		static NpcStoreItem Row(Transform xfmList, string strItem)
		{
			foreach (NpcStoreItem nsi in xfmList.GetComponentsInChildren<NpcStoreItem>())
			{
				if (nsi.item != null && nsi.item.id == strItem)
					return nsi;
			}
			return null;
		}

		[Fact]
		public void InventoryListsItemsUsesAndEquipsThem()
		{
			MPlayer player = NewGame();
			GameRunner.Press(KeyCode.I);
			Assert.Equal("gameplay,inventory", GameStateMachine.StrStack());
			Inventory inv = Screen<Inventory>();

			// by category: the cap (gear) after the bread (food), then the rock (weapon); the first is shown
			List<string> rgstr = new List<string>();
			foreach (InventoryItem ii in inv.itemParent.GetComponentsInChildren<InventoryItem>())
				rgstr.Add(ii.content.text);
			Assert.Equal(new[] { "Bread", "Cap", "Rock" }, rgstr);
			Assert.Equal("A small loaf.", inv.descriptionText.text);
			Assert.Equal("Muscle 1, Meat 10, HP 0", inv.statsText.text);

			// using the bread runs its script: it heals and one is eaten
			GameRunner.Press(KeyCode.Return);
			Assert.Equal(5, player.GetInt("hp"));
			Assert.Equal(1, player.CItem("bread"));

			// the cap goes on the head and its enchantment adds to muscle; off again, it is gone
			GameRunner.Press(KeyCode.DownArrow);
			Assert.Equal("A plain cap.", inv.descriptionText.text);
			MItem cap = InventoryItem.selected.item;
			UnityEngine.EventSystems.StandIn.Click(inv.equipButton.gameObject);
			Assert.Equal(cap.invid, player.gear["hat"]);
			Assert.Equal(3, player.GetInt("muscle"));
			Assert.Equal("Muscle 3, Meat 10, HP 5", inv.statsText.text);
			UnityEngine.EventSystems.StandIn.Click(inv.equipButton.gameObject);
			Assert.Equal(0, player.gear["hat"]);
			Assert.Equal(1, player.GetInt("muscle"));

			GameRunner.Press(KeyCode.I);
			Assert.Equal("gameplay", GameStateMachine.StrStack());
		}

		[Fact]
		public void CharacterSheetShowsStatsAndBuysASkillWithXp()
		{
			MPlayer player = NewGame();
			GameRunner.Press(KeyCode.C);
			Assert.Equal("gameplay,character_sheet", GameStateMachine.StrStack());
			CharacterSheet cs = Screen<CharacterSheet>();
			Assert.Equal("Muscle 1, XP 10, HP 0", cs.statsText.text);
			Assert.False(player.FCanUseSkill("lifting"));

			GameRunner.Press(KeyCode.DownArrow);
			Assert.Equal("lifting", SkillListing.selected.skill.id);
			GameRunner.Press(KeyCode.Return);
			Assert.True(player.FCanUseSkill("lifting"));
			Assert.Equal(0, player.xp);
			Assert.StartsWith("Muscle 2,", cs.statsText.text);

			// the effects are the other listing
			GameRunner.Press(KeyCode.RightArrow);
			SkillListingLine sllEffect = null;
			foreach (SkillListingLine sll in cs.GetComponentsInChildren<SkillListingLine>())
			{
				if (sll.effect != null)
					sllEffect = sll;
			}
			Assert.Equal("rested", sllEffect.effect.id);
		}

		[Fact]
		public void SkillWithoutEnoughXpIsNotBought()
		{
			MPlayer player = NewGame();
			player.FTryRemoveXP(5);
			GameRunner.Press(KeyCode.C);
			GameRunner.Press(KeyCode.DownArrow);
			GameRunner.Press(KeyCode.Return);
			Assert.False(player.FCanUseSkill("lifting"));
			Assert.Equal(5, player.xp);
		}

		[Fact]
		public void StoreBuysAndSellsForMeatAndKeepsTheSortOrder()
		{
			MPlayer player = NewGame();
			NpcStore store = OpenStore();

			// the stock at its buy price; the player's goods at their sell price
			NpcStoreItem nsiBread = Row(store.storeItemParent, "bread");
			Assert.Equal(5, nsiBread.meat);
			Assert.Equal(20, Row(store.storeItemParent, "cap").meat);
			Assert.Equal(4, Row(store.playerItemParent, "cap").meat);
			// the player's meat shows
			Assert.True(store.yourMeatText.gameObject.activeInHierarchy);
			Assert.Equal("10", store.yourMeatText.text);

			UnityEngine.EventSystems.StandIn.Click(nsiBread.gameObject);
			GameRunner.Press(KeyCode.Return);
			Assert.Equal(5, player.meat);
			Assert.Equal(3, player.CItem("bread"));
			Assert.Equal(4, Store.current.items[nsiBread.item.invid].quantity);
			Assert.Equal("5", store.yourMeatText.text);

			GameRunner.Frames(2);
			UnityEngine.EventSystems.StandIn.Click(Row(store.playerItemParent, "cap").gameObject);
			GameRunner.Press(KeyCode.Return);
			Assert.Equal(9, player.meat);
			Assert.Equal(0, player.CItem("cap"));

			// sorting the stock by price is kept for the next visit
			UnityEngine.EventSystems.StandIn.Click(store.storeSortGroup.transform.Find("Meat").gameObject);
			Assert.Equal((int)NpcStore.SortOrder.Meat, MPermaflags.GetInt("__store_stock_sort_order__"));
			GameRunner.Press(KeyCode.Backspace);
			Assert.Equal("gameplay", GameStateMachine.StrStack());
			store = OpenStore();
			Assert.True(store.storeSortGroup.transform.Find("Meat").GetComponent<UnityEngine.UI.Toggle>().isOn);
			Assert.Equal("cap", store.storeItemParent.GetChild(0).GetComponent<NpcStoreItem>().item.id);
		}

		[Fact]
		public void NoOnSellingTheWornCapLeavesTheStoreOpen()
		{
			MPlayer player = NewGame();
			GameRunner.Press(KeyCode.I);
			GameRunner.Press(KeyCode.DownArrow);
			UnityEngine.EventSystems.StandIn.Click(Screen<Inventory>().equipButton.gameObject);
			GameRunner.Press(KeyCode.I);
			NpcStore store = OpenStore();
			UnityEngine.EventSystems.StandIn.Click(Row(store.playerItemParent, "cap").gameObject);
			GameRunner.Press(KeyCode.Return);
			Assert.Equal("Really sell this?", Screen<ConfirmDialog>().titleText.text);
			GameRunner.Press(KeyCode.Backspace);
			Assert.Equal("gameplay,store", GameStateMachine.StrStack());
			Assert.Equal(1, player.CItem("cap"));
		}

		[Fact]
		public void ClickingTheTransactButtonBuysTheClickedItem()
		{
			MPlayer player = NewGame();
			NpcStore store = OpenStore();
			UnityEngine.EventSystems.StandIn.Click(Row(store.storeItemParent, "bread").gameObject);
			UnityEngine.EventSystems.StandIn.Click(store.transactButton.gameObject);
			Assert.Equal(5, player.meat);
			Assert.Equal(3, player.CItem("bread"));
		}

		[Fact]
		public void PurchaseThePlayerCannotAffordIsRefused()
		{
			MPlayer player = NewGame();
			NpcStore store = OpenStore();
			UnityEngine.EventSystems.StandIn.Click(Row(store.storeItemParent, "cap").gameObject);
			GameRunner.Press(KeyCode.Return);
			Assert.Equal("gameplay,store,confirm", GameStateMachine.StrStack());
			ConfirmDialog dlg = Screen<ConfirmDialog>();
			Assert.Equal("Not enough Meat", dlg.titleText.text);
			Assert.Equal("You don't have enough Meat to buy that.", dlg.messageText.text);
			Assert.Equal(10, player.meat);
			Assert.Equal(1, player.CItem("cap"));
		}
	}
}
