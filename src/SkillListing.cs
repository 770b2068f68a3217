/*
 * Fills one character-sheet panel on Awake according to skillType: a single "Yourself" line, one
 * line per non-null player effect, or the player's matching skills sorted by their "order" value.
 * Each line's click goes to OnHighlightLine, which keeps the selected line in a static field
 * shared by every listing, so selecting in one panel unhighlights the line in another. The panel's
 * own new marker shows while any child line is new; UpdateNew recomputes it and UpdateNewFlags
 * clears the lines' flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class SkillListing : MonoBehaviour
	{
	#region ======================== Types

	public enum SkillType
		{
		Yourself,
		Stats,
		CombatSkills,
		Miscellaneous,
		Perks,
		Effects
		}

	#endregion ======================== Types
	#region ======================== Variables

	public SkillType skillType = SkillType.Yourself;
	public string skillColumn;
	public SkillListingLine linePrefab;
	public GameObject newObject;

	/// <summary>
	/// Static, so one selection is shared across all SkillListing instances.
	/// </summary>
	private static SkillListingLine s_sllSelected;
	public Action<SkillListingLine> onSelectionChange;
	public Action onStatChange;

	#endregion ======================== Variables
	#region ======================== Functions

	private void OnHighlightLine(SkillListingLine sll)
		{
		// Clicking the line that is already selected does nothing and raises no event.
		if (sll == selected)
			return;

		if (selected != null)
			selected.isHighlighted = false;
		s_sllSelected = sll;
		if (selected != null)
			{
			selected.isHighlighted = true;
			// Selecting a line marks it as seen and refreshes that line's new marker; the panel
			// marker is not recomputed here.
			selected.isNew = false;
			selected.UpdateNew();
			}

		if (onSelectionChange != null)
			onSelectionChange(selected);
		}


	/// <summary>
	/// Clears the shared selection without raising onSelectionChange.
	/// </summary>
	public static void DeselectAll()
		{
		if (s_sllSelected != null)
			{
			s_sllSelected.isHighlighted = false;
			s_sllSelected = null;
			}
		}


	public static SkillListingLine selected 
		{
		get { return s_sllSelected; }
		}


	public bool isNew
		{
		get {
			return newObject != null && newObject.activeSelf;
			}
		set {
			if (newObject != null)
				newObject.SetActive(value);
			}
		}

	public void UpdateAllInfo()
		{
		foreach (SkillListingLine sll in GetComponentsInChildren<SkillListingLine>())
			sll.UpdateInfo();
		}

	#endregion ======================== Functions
	#region ======================== MonoBehaviours

	private void Awake()
		{
		switch (skillType)
			{
			case SkillType.Yourself:
				LoadYourself();
				break;

			case SkillType.Effects:
				LoadEffects();
				break;

			default:
				LoadSkills();
				break;
			}

		// Runs after the lines exist, so the panel marker reflects their new flags.
		UpdateNew();
		}


	private void LoadYourself()
		{
		SkillListingLine sll = Instantiate(linePrefab);
		sll.transform.SetParent(transform, false);
		sll.Init(skillType);
		sll.onClickHighlight = (Action<SkillListingLine>)Delegate.Combine(sll.onClickHighlight, new Action<SkillListingLine>(OnHighlightLine));
		}

	private void LoadEffects()
		{
		MPlayer sheet = MPlayer.instance;
		// With no MPlayer instance no lines are created.
		if (sheet == null)
			return;

		foreach (var kvp in sheet.effects)
			{
			if (kvp.Value != null)
				{
				SkillListingLine sll = Instantiate(linePrefab);
				sll.transform.SetParent(transform, false);
				sll.Init(skillType, kvp.Value);
				sll.onClickHighlight = (Action<SkillListingLine>)Delegate.Combine(sll.onClickHighlight, new Action<SkillListingLine>(OnHighlightLine));
				}
			}
		}

	private void LoadSkills()
		{
		MPlayer sheet = MPlayer.instance;
		if (sheet == null)
			return;

		List<SkillListingLine> l = new List<SkillListingLine>();
		
		foreach (var kvp in sheet.skills)
			{
			MSkill skill = kvp.Value;
			if (skill != null && !skill.isNotOnCharacterSheet)
				{
				SkillType test;
				// Perk is tested first, then combat, so a skill that is both a perk and combat
				// appears only in the Perks panel.
				if (skill.isPerk)
					test = SkillType.Perks;
				else if (skill.isCombat) 
					test = SkillType.CombatSkills;
				else
					test = SkillType.Miscellaneous;
				if (test == skillType)
					{
					// An empty or null skillColumn accepts skills from every column.
					if (string.IsNullOrEmpty(skillColumn) ||
						skill.column == skillColumn)
						{
						SkillListingLine sll = Instantiate(linePrefab);
						sll.transform.SetParent(transform, false);
						sll.Init(skillType, skill);
						sll.onClickHighlight += OnHighlightLine;
						l.Add(sll);
						}
					}
				}
			}

		l.Sort(delegate (SkillListingLine a, SkillListingLine b) {
			// A skill without "order" counts as 999; e.g. orders 2 and 5 give -3, so the order-2
			// skill comes first. List.Sort is unstable, so ties have no fixed order.
			return a.skill.GetInt("order", 999)
				- b.skill.GetInt("order", 999);
			});
		for (int i = 0; i < l.Count; i++)
			{
			// Sibling indices make the on-screen order follow the sorted list.
			l[i].transform.SetSiblingIndex(i);
			}
		}

	#endregion ======================== 

	public void UpdateNewFlags()
		{
		// Clears the panel marker; the loop below never sets it again.
		this.isNew = false;
		var myTransform = this.transform;
		var count = myTransform.childCount;
		for (int i = 0; i < count; i++)
			{
			SkillListingLine sll = myTransform.GetChild(i).GetComponent<SkillListingLine>();
			if (sll == null)
				continue;
			// For a line flagged new, only the model flag is cleared here and its marker object is
			// not touched; other lines just refresh their marker.
			if (sll.isNew)
				{
				//I just discovered this skill, so we don't want to display the new
				//indicating great flashes of light, as that would be distracting.
				sll.isNew = false;
				}
			else
				{
				sll.UpdateNew();
				}
			}
		}

	public void UpdateNew()
		{
		if (newObject == null)
			return;

		bool fNew = false;
		var myTransform = this.transform;
		var count = myTransform.childCount;
		for (int i = 0; i < count; i++)
			{
			SkillListingLine sll = myTransform.GetChild(i).GetComponent<SkillListingLine>();
			if (sll == null)
				continue;
			// Stops at the first new line; children without a SkillListingLine are ignored.
			if (sll.isNew)
				{
				fNew = true;
				break;
				}
			}

		this.isNew = fNew;
		}
	}
