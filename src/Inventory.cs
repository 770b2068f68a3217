using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The inventory screen that InventoryState opens: a row (InventoryItem) for each of the player's
// items, a slot (InventoryGear) for each gear slot, the selected item's description, the player's
// inventory stats and an equip/unequip button. Rows and slots forward their clicks here.
public class Inventory : MonoBehaviour
{
	public enum Style
	{
		Default,
		NoNames,		// icons only; the name is in the tooltip
	}

	public Style                        inventoryStyle;
	public InventoryItem                itemPrefab;
	public InventoryItemContent         itemContentPrefab;
	public Transform                    itemParent;
	public InventoryGear                gearPrefab;
	public Transform                    gearParent;
	public Text                         descriptionText;
	public Text                         statsText;
	public InventoryEquipUnequipButton  equipButton;

	public Action onClose;

	static Inventory s_inventory;

	List<InventoryItem> m_aryItem = new List<InventoryItem>();
	List<InventoryGear> m_aryGear = new List<InventoryGear>();
	int m_ctrlgrp;

	public static Style style
	{
		get { return s_inventory != null ? s_inventory.inventoryStyle : Style.Default; }
	}

	void Awake()
	{
		s_inventory = this;
		// InventoryState has opened its control legend group before making us.
		m_ctrlgrp = ControlLegend.activeGroup;
		if (equipButton != null)
			equipButton.onClick += OnEquip;
	}

	void OnDestroy()
	{
		if (s_inventory == this)
			s_inventory = null;
	}

	void Update()
	{
		// Another group on top (a popup from an item script) has the keys.
		if (m_ctrlgrp != ControlLegend.activeGroup)
			return;
		if (Controls.ui.GetKeyDown(Key.Menus_CloseMenu))
		{
			if (onClose != null)
				onClose();
			return;
		}
		int iItem = m_aryItem.IndexOf(InventoryItem.selected);
		if (Controls.ui.GetKeyDown(Key.UI_Up))
			SelectItem(Mathf.Max(iItem - 1, 0));
		if (Controls.ui.GetKeyDown(Key.UI_Down))
			SelectItem(Mathf.Min(iItem + 1, m_aryItem.Count - 1));
		if (Controls.ui.GetKeyDown(Key.UI_Confirm) && InventoryItem.selected != null)
			OnDoubleClickItem(InventoryItem.selected);
	}

	/// <summary>
	/// Called each time the inventory becomes the top state, first when it opens and again after
	/// e.g. an item's popup closed, since the items may have changed.
	/// </summary>
	public void OnEnterState()
	{
		Populate();
	}

	/// <summary>
	/// Everything the player has now seen is no longer new.
	/// </summary>
	public void OnClose()
	{
		MPlayer.instance.hasNewItems = false;
		InventoryItem.DeselectAll();
		InventoryGear.DeselectAll();
	}

	// Rebuilds the rows and slots from the player's data, keeping the selected item if it remains.
	void Populate()
	{
		MPlayer player = MPlayer.instance;
		int invidSelected = InventoryItem.selected != null ? InventoryItem.selected.invid : 0;
		InventoryItem.DeselectAll();
		foreach (InventoryItem ii in m_aryItem)
			Destroy(ii.gameObject);
		m_aryItem.Clear();
		foreach (InventoryGear ig in m_aryGear)
			Destroy(ig.gameObject);
		m_aryGear.Clear();

		List<MItem> aryItem = new List<MItem>(player.items.Values);
		// by category, then by name
		aryItem.Sort((MItem item0, MItem item1) =>
		{
			int n = string.CompareOrdinal(item0.cat, item1.cat);
			return n != 0 ? n : MItem.NCmpAlphaSort(Madlib.Str(item0.name), Madlib.Str(item1.name));
		});
		foreach (MItem item in aryItem)
		{
			InventoryItem ii = Instantiate(itemPrefab);
			ii.transform.SetParent(itemParent, false);
			InventoryItemContent content = Instantiate(itemContentPrefab);
			content.transform.SetParent(ii.transform, false);
			content.isNew = item.isNew;
			ii.content = content;
			ii.item = item;
			m_aryItem.Add(ii);
		}

		foreach (KeyValuePair<string, int> kvp in player.gear)
		{
			InventoryGear ig = Instantiate(gearPrefab);
			ig.transform.SetParent(gearParent, false);
			ig.slot = kvp.Key;
			ig.item = player.ItemGetGear(kvp.Key);
			ig.invid = kvp.Value;
			ig.isNew = ig.item != null && ig.item.isNew;
			m_aryGear.Add(ig);
		}

		if (statsText != null)
			statsText.text = MPlayer.StrInventoryStats();

		SelectItem(Mathf.Max(m_aryItem.FindIndex(ii => ii.invid == invidSelected), 0));
	}

	void SelectItem(int iItem)
	{
		if (iItem < 0 || iItem >= m_aryItem.Count)
		{
			ShowItem(null);
			return;
		}
		m_aryItem[iItem].Select();
		ShowItem(m_aryItem[iItem].item);
	}

	// The description and the equip button follow the selected item or gear.
	void ShowItem(MItem item)
	{
		if (descriptionText != null)
			descriptionText.text = item != null ? item.StrFullDescription() : null;
		if (equipButton == null)
			return;
		string strSlot = item != null && item.cat == "gear" ? item.slot : null;
		equipButton.gameObject.SetActive(!string.IsNullOrEmpty(strSlot));
		if (string.IsNullOrEmpty(strSlot))
			return;
		equipButton.isEquipped = MPlayer.instance.InvidGetGear(strSlot) == item.invid;
		equipButton.isCursed = MPlayer.instance.FIsSlotCursed(strSlot);
	}

	MItem itemSelected
	{
		get { return InventoryItem.selected != null ? InventoryItem.selected.item : null; }
	}

	void OnEquip(bool fEquip)
	{
		MItem item = itemSelected;
		if (item == null || MPlayer.instance.FIsSlotCursed(item.slot))
			return;
		if (fEquip)
			MPlayer.instance.EquipItem(item.slot, item.invid);
		else
			MPlayer.instance.UnequipItem(item.slot);
		Populate();
	}

	// Runs the item's double-click state of the item description script, e.g. to use or equip it.
	static void RunItemScript(MItem item, string strState)
	{
		if (item == null)
			return;
		ScriptContext.RunScriptDesc(MItem.DESC_ITEM_SCRIPT, strState, null, "item", item);
		if (s_inventory != null && GameStateMachine.IsState(InventoryState.NAME))
			s_inventory.Populate();
	}

	public static void OnClickItem(InventoryItem ii)
	{
		InventoryGear.DeselectAll();
		if (s_inventory != null)
			s_inventory.ShowItem(ii.item);
	}

	public static void OnDoubleClickItem(InventoryItem ii)
	{
		RunItemScript(ii.item, MItem.DESC_ITEM_SCRIPT_DOUBLE_CLICK_ITEM_STATE);
	}

	public static void OnClickGear(InventoryGear ig)
	{
		InventoryItem.DeselectAll();
		if (s_inventory != null)
			s_inventory.ShowItem(ig.item);
	}

	public static void OnDoubleClickGear(InventoryGear ig)
	{
		RunItemScript(ig.item, MItem.DESC_ITEM_SCRIPT_DOUBLE_CLICK_GEAR_STATE);
	}
}
