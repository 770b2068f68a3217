/*
 * Shows one row of a character-sheet listing, bound to a skill, an effect or neither (the Yourself
 * row). UpdateInfo picks the content by what is bound (effect first, then skill, else it clears
 * the text), renders descriptions through DescriptionProxy into textParent, then syncs the new
 * marker. isNew and usable read and write through to the bound model object, and the highlight
 * state drives both the highlight object and the child ControlLegend. Clicks are forwarded through
 * onClickHighlight to the owning listing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Wol;
// ReSharper disable RedundantStringFormatCall

public class SkillListingLine : MonoBehaviour
	{
	#region ======================== Types
	#endregion ======================== Types
	#region ======================== Components

	public SkillListing.SkillType type { get; private set; }

	public Transform textParent;
	public GameObject notUsableObject;
	public GameObject highlight;
	public GameObject newObject;

	private ControlLegend m_legend;

	#endregion ======================== 
	#region ======================== Variables

	private MSkill m_skill;
	private MEffect m_effect;

	public Action<SkillListingLine> onClickHighlight;

	#endregion ======================== 
	#region ======================== MonoBehaviours
	void Awake()
		{
		m_legend = GetComponentInChildren<ControlLegend>();
		// Runs after the legend lookup so both the highlight object and the legend start disabled.
		isHighlighted = false;
		}

	#endregion ======================== 
	#region ======================== Functions

	public void Init(SkillListing.SkillType type, MSkill skill)
		{
		this.type = type;
		m_skill = skill;
		UpdateInfo();
		}

	public void Init(SkillListing.SkillType type, MEffect effect)
		{
		this.type = type;
		m_effect = effect;
		UpdateInfo();
		}

	public void Init(SkillListing.SkillType type)
		{
		this.type = type;
		UpdateInfo();
		}

	public MSkill skill 
		{ 
		get { return m_skill; } 
		set {
			// Assigning the same object skips the refresh.
			if (m_skill == value)
				return;
			m_skill = value;
			UpdateInfo();
			} 
		}

	public MEffect effect 
		{ 
		get { return m_effect; } 
		set {
			if (m_effect == value)
				return;
			m_effect = value;
			UpdateInfo();
			} 
		}

	public bool usable
		{
		get
			{
			return null != m_skill && m_skill.isUsable;
			}
		set
			{
			// Without a bound skill the setter does nothing.
			if (null == m_skill || m_skill.isUsable == value)
				return;
			m_skill.isUsable = value;
			UpdateInfo();
			}
		}

	public bool isNew
		{
		get
			{
			// The skill takes precedence over the effect, matching the setter below.
			return m_skill != null
				? m_skill.isNew
				: (m_effect != null && m_effect.isNew);
			}
		set
			{
			if (m_skill != null)
				m_skill.isNew = value;
			else if (m_effect != null)
				m_effect.isNew = value;
			}
		}

	public bool isHighlighted
		{
		get { 
			return highlight != null && highlight.activeSelf;
			}
		set {
			if (highlight != null)
				highlight.SetActive(value);
			if (m_legend != null)
				m_legend.enableSelf = value;
			}
		}

	public void UpdateInfo()
		{
		// The effect is checked first, so a line holding both shows the effect.
		if (m_effect != null)
			UpdateInfoEffect();
		else if (m_skill != null)
			UpdateInfoSkill();
		else
			UpdateInfoEmpty();
		UpdateNew();
		}

	void UpdateInfoEmpty()
		{
		DestroyInfo();

		if (notUsableObject != null)
			notUsableObject.SetActive(false);
		}

	public void UpdateNew()
		{
		if (newObject != null)
			newObject.SetActive(isNew);
		}

	void UpdateInfoEffect()
		{
		if (m_effect != null)
			DescriptionProxy.RunScript(textParent,
				-1,
				"ui_desceffect",
				"charsheetcard",
				"effect",
				m_effect,
				null);
		else
			DestroyInfo();

		if (notUsableObject != null)
			notUsableObject.SetActive(false);
		}

	void UpdateInfoSkill()
		{
		if (m_skill != null)
			{
			using (var disp = Lc.LcStringCombo2("initialize character sheet skill card for ").Add(m_skill.id)) {
				DescriptionProxy.RunScript(textParent,
					-1,
					"ui_descskill",
					"charsheetcard",
					"skill",
					m_skill);
			}
			}
		else
			DestroyInfo();

		if (notUsableObject != null)
			{
			// A line with no skill counts as usable, so the not-usable marker stays hidden.
			bool usable = m_skill == null || skill.isUsable;
			notUsableObject.SetActive(!usable);
			}
		}


	void DestroyInfo()
		{
		if (textParent == null)
			return;

		// Destroys every child under textParent; Destroy is deferred to the end of the frame, so
		// the children remain until then.
		for (int i = textParent.childCount - 1; i >= 0; i --)
			Destroy(textParent.GetChild(i).gameObject);
		}

	public void OnClickHighlight()
		{
		if (onClickHighlight != null)
			onClickHighlight(this);
		}

	#endregion ======================== 
	}
