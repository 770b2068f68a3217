/*
 * Builds a set of combat action buttons under a parent transform, orders them, and moves the
 * button selection between all live grids using directional input. Each grid adds itself to a
 * shared static list on Awake and removes itself on OnDestroy, so navigation can search every
 * grid's buttons together. AddAction creates the buttons, and AutoSortCombatSkills then reorders
 * them using comma-separated id lists read from MPlayer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CombatActionGrid : MonoBehaviour
{
	public Transform actionParent;
	public CombatActionButton actionButtonPrefab;

	public const string KEY_FIRST_COMBAT_SKILLS = "firstcombatskills";
	public const string KEY_LAST_COMBAT_SKILLS = "lastcombatskills";
	public const string DEFAULT_FIRST_COMBAT_SKILLS = "attack_melee,attack_ranged";
	public const string DEFAULT_LAST_COMBAT_SKILLS = "giveup";
	public const string BASIC_MELEE = "attack_melee"; // don't want these to be changeable from MPlayer, just the prepended list
	public const string BASIC_RANGED = "attack_ranged";

	void Awake()
	{
		s_aryCag.Add(this);
	}

	void OnDestroy()
	{
		s_aryCag.Remove(this);
	}

	/// <summary>
	/// With no current selection, this starts from the first button of the first grid that has one.
	/// Otherwise the selected button must sit directly under some grid's actionParent, or nothing
	/// happens.
	/// </summary>
	public static void TryNavigate(NavDirection nav)
	{
		if(s_aryCag.Count==0 || nav==NavDirection.None)
		{
			return;
		}
		CombatActionButton cacb = CombatActionButton.selected;
		CombatActionGrid cag = null;
		if(cacb==null)
		{
			for(int i=0; i<s_aryCag.Count; i++)
			{
				cag = s_aryCag[i];
				cacb = cag.firstButton;
				if(cacb!=null)
				{
					break;
				}
			}
			if(cacb==null)
			{
				return;
			}
		}
		else
		{
			for(int i=0; i<s_aryCag.Count; i++)
			{
				CombatActionGrid t = s_aryCag[i];
				if(cacb.transform.parent==t.actionParent)
				{
					cag = t;
					break;
				}
			}
		}
		if(cag==null)
		{
			return;
		}

		float maxDot = float.MaxValue;
		float minDist = float.MaxValue;
		CombatActionButton next = null;
		Vector2 normal = nav.ToNormal();
		Vector2 center = cacb.transform.position;
		foreach(CombatActionGrid t in s_aryCag)
		{
			for(int i=0; i<t.actionParent.childCount; i++)
			{
				Transform tran = t.actionParent.GetChild(i);
				if(tran==cacb.transform)
				{
					continue;
				}
				Vector2 dif = (Vector2)tran.position - center;
				float dot = Vector2.Dot(normal, dif);
				// Only buttons ahead along the direction count, meaning those whose offset has a
				// positive projection on the normal.
				if(dot < 0.0001f)
				{
					continue;
				}
				Vector2 ProjAonB = normal * dot;
				float d = (dif - ProjAonB).magnitude;
				// The smallest sideways offset wins, but offsets within 1 unit of the best count
				// as a tie, which goes to the nearer forward distance. For example, with A at dot
				// 50 and offset 0.5 seen first, B at dot 20 and offset 1.2 passes because 1.2 <
				// 1.5 and 20 < 50, so B is chosen.
				if(d<minDist-1f || d<minDist+1f && dot<maxDot)
				{
					maxDot = dot;
					minDist = d;
					next = tran.GetComponent<CombatActionButton>();
				}
			}
		}
		if(next!=null)
		{
			CombatActionButton.SetSelected(next);
		}
	}

	private static List<CombatActionGrid> s_aryCag = new List<CombatActionGrid>();

	public CombatActionButton AddAction(UnityAction<CombatActionButton> actionSelect, UnityAction actionDo, string strSprite)
	{
		CombatActionButton cacb = Instantiate(actionButtonPrefab);
		cacb.actionSelect = actionSelect;
		cacb.actionDo = actionDo;
		// If no sprite is found, the prefab's own icon is kept.
		Sprite sprite = SpriteLoader.SpriteDontCareForName(Madlib.Str(strSprite), -1f);
		if(sprite!=null)
		{
			cacb.icon.sprite = sprite;
		}
		cacb.transform.SetParent(actionParent, false);
		return cacb;
	}

	public CombatActionButton firstButton
	{
		get
		{
			if(actionParent.childCount == 0)
			{
				return null;
			}
			return actionParent.GetChild(0).GetComponent<CombatActionButton>();
		}
	}

	/// <summary>
	/// Buttons named in the first list move to the front in list order, and those in the last list
	/// move to the end in list order. All other buttons keep their relative order in the middle. An
	/// id found in both lists is handled by the first list. For a duplicated action_id, only the
	/// later child fills the slot.
	/// </summary>
	public void AutoSortCombatSkills()
	{
		string strFirstCombatSkills = Madlib.Str(MPlayer.instance.GetString(KEY_FIRST_COMBAT_SKILLS, DEFAULT_FIRST_COMBAT_SKILLS, false));
		string strLastCombatSkills = Madlib.Str(MPlayer.instance.GetString(KEY_LAST_COMBAT_SKILLS, DEFAULT_LAST_COMBAT_SKILLS, false));
		if(string.IsNullOrEmpty(strFirstCombatSkills) && string.IsNullOrEmpty(strLastCombatSkills))
		{
			return;
		}
		string[] aryFirst = string.IsNullOrEmpty(strFirstCombatSkills) ? null : strFirstCombatSkills.Split(',');
		string[] aryLast = string.IsNullOrEmpty(strLastCombatSkills) ? null : strLastCombatSkills.Split(',');
		Transform[] aryFirstT = aryFirst==null ? null : new Transform[aryFirst.Length];
		Transform[] aryLastT = aryLast==null ? null : new Transform[aryLast.Length];
		int c = actionParent.childCount;
		for(int i=0; i<c; i++)
		{
			Transform t = actionParent.GetChild(i);
			string id = t.GetComponent<CombatActionButton>().action_id;
			int index = aryFirst==null ? -1 : Array.IndexOf(aryFirst, id);
			if(index>=0)
			{
				aryFirstT[index] = t;
			}
			else
			{
				index = aryLast==null ? -1 : Array.IndexOf(aryLast, id);
				if(index>=0)
				{
					aryLastT[index] = t;
				}
			}
		}

		if(aryFirstT!=null)
		{
			// Walking the list backwards with SetAsFirstSibling leaves the first entry at index 0.
			for(int i=aryFirstT.Length-1; i>=0; i--)
			{
				Transform t = aryFirstT[i];
				if(t!=null)
				{
					t.SetAsFirstSibling();
				}
			}
		}

		if(aryLastT!=null)
		{
			for(int i=0; i<aryLastT.Length; i++)
			{
				Transform t = aryLastT[i];
				if(t!=null)
				{
					t.SetAsLastSibling();
				}
			}
		}
	}

	public void Clear()
	{
		while(actionParent.childCount > 0)
		{
			Transform t = actionParent.GetChild(0);
			// Destroy is deferred to the end of the frame, so the child is unparented first to
			// make childCount drop and let the loop end.
			t.SetParent(null, false);
			Destroy(t.gameObject);
		}
	}

	public int actionCount
	{
		get
		{
			return actionParent.childCount;
		}
	}
}
