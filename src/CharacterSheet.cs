using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The character sheet that CharacterSheetState opens: the player's stats and the SkillListings
// under it (yourself, skills, perks, effects), with a filter switch for each kind of listing that
// shows only listings of that kind.
public class CharacterSheet : MonoBehaviour
{
	public Text                         statsText;
	public CharacterSheetFilterSwitch   filterSwitchPrefab;
	public Transform                    filterParent;

	public Action onClose;

	SkillListing[] m_aListing;
	List<CharacterSheetFilterSwitch> m_aryFilter = new List<CharacterSheetFilterSwitch>();
	int m_ctrlgrp;

	void Awake()
	{
		// CharacterSheetState has opened its control legend group before making us.
		m_ctrlgrp = ControlLegend.activeGroup;
		m_aListing = GetComponentsInChildren<SkillListing>(true);
		foreach (SkillListing sl in m_aListing)
		{
			sl.onStatChange += OnStatChange;
			// One switch per kind, in the order the listings come.
			if (filterSwitchPrefab == null || m_aryFilter.Exists(csfs => csfs.type == sl.skillType))
				continue;
			CharacterSheetFilterSwitch csfsNew = Instantiate(filterSwitchPrefab);
			csfsNew.transform.SetParent(filterParent, false);
			csfsNew.type = sl.skillType;
			csfsNew.text = sl.skillType.ToString();
			if (csfsNew.toggle != null)
			{
				SkillListing.SkillType type = sl.skillType;
				csfsNew.toggle.onValueChanged.AddListener(delegate (bool f)
				{
					if (f)
						Filter(type);
				});
			}
			m_aryFilter.Add(csfsNew);
		}
		if (m_aryFilter.Count > 0)
			Filter(m_aryFilter[0].type);
	}

	void OnDestroy()
	{
		SkillListing.DeselectAll();
	}

	void Update()
	{
		if (m_ctrlgrp != ControlLegend.activeGroup)
			return;
		if (Controls.ui.GetKeyDown(Key.Menus_CloseMenu))
		{
			if (onClose != null)
				onClose();
			return;
		}
		// Left and Right step through the filters.
		int iFilter = m_aryFilter.FindIndex(csfs => csfs.toggle != null && csfs.toggle.isOn);
		if (Controls.ui.GetKeyDown(Key.UI_Left) && iFilter > 0)
			m_aryFilter[iFilter - 1].toggle.isOn = true;
		if (Controls.ui.GetKeyDown(Key.UI_Right) && iFilter >= 0 && iFilter < m_aryFilter.Count - 1)
			m_aryFilter[iFilter + 1].toggle.isOn = true;
		// Up and Down step through the lines shown; Confirm buys the selected skill.
		if (Controls.ui.GetKeyDown(Key.UI_Up))
			SelectLine(-1);
		if (Controls.ui.GetKeyDown(Key.UI_Down))
			SelectLine(1);
		if (Controls.ui.GetKeyDown(Key.UI_Confirm))
			BuySkill();
	}

	void SelectLine(int dLine)
	{
		List<SkillListingLine> rgsll = new List<SkillListingLine>();
		foreach (SkillListing sl in m_aListing)
		{
			if (!sl.gameObject.activeSelf)
				continue;
			foreach (SkillListingLine sll in sl.GetComponentsInChildren<SkillListingLine>())
			{
				if (sll.skill != null || sll.effect != null)
					rgsll.Add(sll);
			}
		}
		if (rgsll.Count == 0)
			return;
		int iLine = rgsll.IndexOf(SkillListing.selected) + dLine;
		rgsll[Mathf.Clamp(iLine, 0, rgsll.Count - 1)].OnClickHighlight();
	}

	// A skill the player has only available is bought with its xp cost; without the xp nothing
	// changes.
	void BuySkill()
	{
		SkillListingLine sll = SkillListing.selected;
		if (sll == null || sll.skill == null || sll.usable)
			return;
		if (!MPlayer.instance.FTryRemoveXP(sll.skill.xpcost))
			return;
		MPlayer.instance.AddSkill(sll.skill.id, true);
		OnStatChange();
	}

	// Shows the listings of one kind, turning the other switches off.
	void Filter(SkillListing.SkillType type)
	{
		foreach (CharacterSheetFilterSwitch csfs in m_aryFilter)
		{
			if (csfs.toggle != null)
				csfs.toggle.isOn = csfs.type == type;
		}
		SkillListing.DeselectAll();
		foreach (SkillListing sl in m_aListing)
			sl.gameObject.SetActive(sl.skillType == type);
	}

	/// <summary>
	/// Shows the stats and every line again from the player's data.
	/// </summary>
	public void OnStatChange()
	{
		if (statsText != null)
			statsText.text = MPlayer.StrCharSheetStats();
		foreach (SkillListing sl in m_aListing)
			sl.UpdateAllInfo();
	}
}
