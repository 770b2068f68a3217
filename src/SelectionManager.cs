/*
 * Drives keyboard and gamepad navigation over the Selectables under a root object. Setup gathers
 * them, and optional groups split them into areas that each remember their last selection. The
 * owner calls OnUpdate every frame. It reads the input set picked by isPrompt and isDialog,
 * chooses a default when nothing selectable is current, then either moves in a direction or tabs
 * between groups, and commits the result through SetSelectedInternal. When autoAction is on and
 * nothing moved, the current control is then operated by the confirm or slider keys. Directional
 * moves go through SelFindInDirection, SelNextInDirection and SelBestInArray.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class SelectionManager
{
	//
	// Public Types
	//

	public enum Mode
	{
		Default,
		Vector,
		/// <summary>
		/// Only Strict changes the search: it walks groups along their neighbour links, while every
		/// other mode scores against all selectables at once.
		/// </summary>
		Strict,
	}

	//
	// Public Events
	//

	public Action<Selectable> onSelect = null;		// navuniverse
	/// <summary>
	/// Fired after auto-action changes a slider, flips a toggle or clicks a button; input fields
	/// and dropdowns do not fire it.
	/// </summary>
	public Action<Selectable> onAction = null;

	//
	// Public Properties
	//

	public Mode mode { get; set; }
	public bool autoAction { get; set; }
	public bool isPrompt { get; set; }
	public bool isDialog { get; set; }
	public bool tabBetweenGroups { get; set; }		// navarea|navuniverse
	public bool gamepadOnly { get; set; }

	/// <summary>
	/// These are the screen-space directions VecFromNav uses; left and down are their negations.
	/// </summary>
	public Vector2 upVector { get; set; }
	public Vector2 rightVector { get; set; }

	//
	// Public API
	//

	public SelectionManager(GameObject gobjRoot)
	{
		mode = Mode.Default;
		autoAction = true;
		isPrompt = false;
		isDialog = false;

		upVector = Vector2.up;
		rightVector = Vector2.right;

		Setup(gobjRoot);
	}

	public GameObject context { get; private set; }

	public Selectable[] all		// Returns the list of selectables
	{
		get{ return m_aSel; }
	}

	int m_iSel = -1;
	public int currentIndex     // Returns the index of the selected object
	{
		get{return m_iSel;}
	}

	public Selectable current	// Returns the currently selected object
	{
		get
		{
			// Returns null for any out-of-range index, including -1 after a deselect.
			if (m_aSel == null || m_iSel < 0 || m_aSel.Length <= m_iSel)
				return null;
			return m_aSel[m_iSel];
		}
	}

	int m_iGroupSel = -1;
	public int currentGroup		// Returns the index of the group the selected object belongs to
	{
		get{return m_iGroupSel;}
	}

	public void Setup(GameObject gobjRoot)
	{
		if (gobjRoot != null) {
			// Passing true includes inactive children, so the array can hold entries that
			// FCanSelect rejects until they become active.
			m_aSel = gobjRoot.GetComponentsInChildren<Selectable>(true);
		} else {
			m_aSel = null;
		}
		m_iSel = -1;
		m_iGroupSel = -1;

		context = gobjRoot;

		// Setup discards all groups, so AddGroup must be called again after every Setup.
		m_aGroup = null;
		m_aiSelInGroup = null;
	}

	public void AddGroup(GameObject gobjContext)
	{
		AddGroup(gobjContext, -1,-1,-1,-1);
	}

	/// <summary>
	/// A group's members are the entries of m_aSel under gobjContext at the moment of the call, so
	/// adding one before Setup leaves it empty. The four neighbour arguments are indices of groups
	/// in the order they were added, with -1 meaning no neighbour. A selectable may belong to
	/// several groups, but IgroupFromSel reports only the first.
	/// </summary>
	public void AddGroup(GameObject gobjContext, int iGroupUp, int iGroupLeft, int iGroupDown, int iGroupRight)		// navarea|navuniverse
	{
		if (gobjContext == null) {
			return;
		}
		if (m_aGroup == null) {
			m_aGroup = new Group[1];
			m_aiSelInGroup = new int[1];
		} else {
			Array.Resize(ref m_aGroup, m_aGroup.Length + 1);
			Array.Resize(ref m_aiSelInGroup, m_aGroup.Length);
		}

		var lSel = new List<Selectable>();
		if (m_aSel != null) {
			var xfmContext = gobjContext.transform;
			foreach (var sel in m_aSel) {
				if (sel.transform.IsChildOf(xfmContext)) {
					lSel.Add(sel);
				}
			}

		}

		// iSelDefault is not set and so stays 0, which makes the tab fallback try the group's
		// first member.
		m_aGroup[m_aGroup.Length-1] = new Group() {
			context = gobjContext, 
			aSel = lSel.ToArray(),
			iGroupUp = iGroupUp,
			iGroupLeft = iGroupLeft,
			iGroupDown = iGroupDown,
			iGroupRight = iGroupRight,
		};
		m_aiSelInGroup[m_aiSelInGroup.Length-1] = -1;
	}

	public void ClearGroupSelection(int iGroup)		// navent|navuniverse
	{
		if (m_aiSelInGroup == null || iGroup < 0 || m_aiSelInGroup.Length <= iGroup) {
			return;
		}

		m_aiSelInGroup[iGroup] = -1;
	}

	public void SetGroupSelection(int iGroup, Selectable sel)		// navent|navuniverse
	{
		if (m_aiSelInGroup == null || iGroup < 0 || m_aiSelInGroup.Length <= iGroup) {
			return;
		}

		// A selectable outside the group yields -1, which clears the remembered choice.
		int iSel = Array.IndexOf(m_aGroup[iGroup].aSel, sel);		// !!!
		m_aiSelInGroup[iGroup] = iSel;
	}

	public void SetSelected(Selectable sel)
	{
		// A selectable outside m_aSel maps to -1, which deselects and still notifies with null.
		int iSel = (m_aSel != null) ? Array.IndexOf(m_aSel, sel) : -1;
		SetSelectedInternal(iSel, true);
	}

	public void SetSelectedNoNotify(Selectable sel)
	{
		int iSel = (m_aSel != null) ? Array.IndexOf(m_aSel, sel) : -1;
		SetSelectedInternal(iSel, false);
	}

	public void SetSelected(int iSel)
	{
		SetSelectedInternal(iSel, true);
	}

	public void SetSelectedNoNotify(int iSel)
	{
		SetSelectedInternal(iSel, false);
	}

	public void SelectFirstChild(Transform xfmRef)		// navuniverse
	{
		if (xfmRef == null) {
			return;
		}
		if (m_aSel == null) {
			return;
		}

		// Picks the first entry in m_aSel order for which xfmRef.HasChild is true.
		for (int i = 0; i < m_aSel.Length; ++i) {
			var sel = m_aSel[i];
			if (sel == null) {
				continue;
			}
			var xfm = sel.transform;
			if (xfmRef.HasChild(xfm)) {
				SetSelected(i);
				break;
			}
		}
	}

	private void SetSelectedInternal(int iSel, bool fNotify)
	{
		// Re-selecting the current index returns early, so listeners are not notified again.
		if (iSel == m_iSel) {
			return;
		}

		m_iSel = iSel;
		Selectable sel;
		if (m_iSel < 0 || m_aSel.Length <= m_iSel) {
			sel = null;
			m_iGroupSel = -1;
		} else {
			sel = m_aSel[m_iSel];
			if (sel != null) {
				// Select hands focus to the EventSystem, so its own selection follows this one.
				sel.Select();
				if (m_aGroup != null) {
					for (int i=0; i<m_aGroup.Length; ++i) {
						var group = m_aGroup[i];
						if (group.aSel == null) {
							continue;
						}
						int iSelInGroup = Array.IndexOf(group.aSel, sel);
						if (iSelInGroup >= 0) {
							// Remembering the position inside the group lets a later tab back into
							// this group return to it. If the selectable belongs to no group,
							// m_iGroupSel keeps its earlier value.
							m_aiSelInGroup[i] = iSelInGroup;				// !!! navarea|navuniverse
							m_iGroupSel = i;
							break;
						}
					}
				}
			}
		}

		if (fNotify && onSelect != null) {
			onSelect(sel);
		}
	}

	public void NavInDirection(NavDirection navdir)			// navarea|navuniverse
	{
		// Moves at once, unlike RequestNavInDirection, which defers the move to the next OnUpdate.
		if (m_iSel < 0 || m_iSel >= m_aSel.Length) {
			return;
		}

		var sel = SelFindInDirection(m_aSel[m_iSel], navdir);
		int iSel = Array.IndexOf(m_aSel, sel);
		SetSelectedInternal(iSel, true);
	}

	/// <summary>
	/// A requested direction is used in place of the key input, but only on an OnUpdate where the
	/// current selection is still valid.
	/// </summary>
	NavDirection m_navdirRequested = NavDirection.None;

	public void RequestNavInDirection(NavDirection navdir)			// navarea|navuniverse
	{
		m_navdirRequested = navdir;
	}

	public void OnUpdate()
	{
		if (m_aSel == null || m_aSel.Length == 0) {
			return;
		}

		if (gamepadOnly && !Controls.usingGamepad) {		// development
			return;
		}

		// The input set is chosen with prompt first, then dialog, then ui.
		var input = isPrompt ? Controls.prompt : isDialog ? Controls.dialog : Controls.ui;
		bool fControlHasFocus = false;

		int iSelNew = m_iSel;
		// If nothing selectable is current, the default is chosen instead. Setting
		// fControlHasFocus here also stops auto-action and group tabbing on this frame.
		if (m_iSel < 0 || m_iSel >= m_aSel.Length || !FCanSelect(m_aSel[m_iSel])) {
			iSelNew = IselFindDefault();					// navarea|navuniverse
			fControlHasFocus = true;
		} else {
			var sliderCurrent = m_aSel[m_iSel] as Slider;
			// A horizontal slider keeps left and right for its value, so only up and down move
			// away from it. A vertical slider keeps up and down, so left and right navigate. Only
			// the first key pressed, in the order up, left, down, right, counts.
			bool fSliderVertical = sliderCurrent != null
				&& (sliderCurrent.direction == Slider.Direction.BottomToTop || sliderCurrent.direction == Slider.Direction.TopToBottom);

			NavDirection navdir = NavDirection.None;
			if (m_navdirRequested != NavDirection.None) {
				navdir = m_navdirRequested;
				m_navdirRequested = NavDirection.None;
			} else if (!fSliderVertical && input.GetKeyDown(Key.UI_Up)) {
				navdir = NavDirection.Up;
			} else if ((sliderCurrent == null || fSliderVertical) && input.GetKeyDown(Key.UI_Left)) {
				navdir = NavDirection.Left;
			} else if (!fSliderVertical && input.GetKeyDown(Key.UI_Down)) {
				navdir = NavDirection.Down;
			} else if ((sliderCurrent == null || fSliderVertical) && input.GetKeyDown(Key.UI_Right)) {
				navdir = NavDirection.Right;
			}

			if (navdir != NavDirection.None) {
				var selNext = SelFindInDirection(m_aSel[m_iSel], navdir);
				// SelFindInDirection falls back to the current selectable, so a blocked move
				// leaves the index unchanged.
				iSelNew = Array.IndexOf(m_aSel, selNext);
				fControlHasFocus = true;
			}
		}

		// navuniverse navarea
		// Now that we've looked in the direction, try the areas
		if (!fControlHasFocus && tabBetweenGroups && m_aGroup != null && m_aGroup.Length > 1 && m_iSel >= 0) {
			// Pressing next and previous area on the same frame gives 0, so nothing happens.
			int iArea = (input.GetKeyDown(Key.UI_NextArea) ? 1 : 0)
						+ (input.GetKeyDown(Key.UI_PrevArea) ? -1 : 0);
			if (iArea != 0) {
				int iGroupCurrent = IgroupFromSel(m_aSel[m_iSel]);
				if (iGroupCurrent >= 0) {
					// Adding the length keeps the index non-negative. For example, with 3 groups,
					// current 0 and iArea -1, the result is (0+3-1)%3 = 2.
					int iGroup = (iGroupCurrent + m_aGroup.Length + iArea) % m_aGroup.Length;
					// The search stops on returning to the starting group, so if no other group
					// has a selectable member, the selection stays where it is.
					while (iGroup != iGroupCurrent) {
						var group = m_aGroup[iGroup];
						int iSel = m_aiSelInGroup[iGroup];					// This is the historic one to pick
						if (iSel >= 0 && iSel < group.aSel.Length) {
							var sel = group.aSel[iSel];
							if (FCanSelect(sel)) {
								iSelNew = Array.IndexOf(m_aSel, sel);
								break;
							}
						}
						iSel = m_aGroup[iGroup].iSelDefault;				// if that one fails, try the initial default selection
						if (iSel >= 0 && iSel < group.aSel.Length) {
							var sel = group.aSel[iSel];
							if (FCanSelect(sel)) {
								iSelNew = Array.IndexOf(m_aSel, sel);
								break;
							}
						}
						bool fFoundNew = false;								// and finally just look for anything
						for (int i=0; i<group.aSel.Length; ++i) {
							var sel = group.aSel[i];
							if (FCanSelect(sel)) {
								iSelNew = Array.IndexOf(m_aSel, sel);
								fFoundNew = true;
								break;
							}
						}
						if (fFoundNew) {
							break;
						}
						// Try the next group
						iGroup = (iGroup + m_aGroup.Length + iArea) % m_aGroup.Length;
					}
				}
			}
		}

		// The result is committed every frame; an unchanged index returns early without notifying.
		SetSelectedInternal(iSelNew, true);

		if (!autoAction || fControlHasFocus) {
			return;
		}

		// don't autoactivate when control has focus
		if (m_iSel >= 0) {
			var selCurrent = m_aSel[m_iSel];
			var sliderCurrent = selCurrent as Slider;
			var toggleCurrent = selCurrent as Toggle;
			var buttonCurrent = selCurrent as Button;
			var inputfieldCurrent = selCurrent as InputField;
			var inputfieldWolCurrent = selCurrent as WolInputField;
			var dropdownCurrent = selCurrent as Dropdown;	// These will be converted
			var dropdownWolCurrent = selCurrent as WolDropdown;	// soon, so require both to show up in the UI editor until conversion complete

			if (sliderCurrent != null) {
				// The range is truncated to an integer before picking the step. A range of 1.5
				// gives a step of 0.1, a range of 10 gives 1, and a range of 100 gives 10.
				float dVal = (int)(sliderCurrent.maxValue - sliderCurrent.minValue);
				float diVal;
				if (dVal < 2) {
					diVal = 0.1f;
				} else if (dVal < 20) {
					diVal = 1.0f;
				} else {
					diVal = dVal / 10.0f;		// 1/10 should feel nice
				}
				float dPos = 0.0f;
				switch (sliderCurrent.direction) {
					case Slider.Direction.LeftToRight:
					case Slider.Direction.RightToLeft:
						if (input.GetKeyDown(Key.UI_Right)) {
							dPos = diVal;
						}
						if (input.GetKeyDown(Key.UI_Left)) {
							dPos = -diVal;
						}
						break;
					case Slider.Direction.BottomToTop:
					case Slider.Direction.TopToBottom:
						if (input.GetKeyDown(Key.UI_Up)) {
							dPos = diVal;
						}
						if (input.GetKeyDown(Key.UI_Down)) {
							dPos = -diVal;
						}
						break;

					default:
						// nothing
						break;
				}

				if (dPos != 0) {
					switch (sliderCurrent.direction) {
						case Slider.Direction.RightToLeft:
						case Slider.Direction.TopToBottom:
							// For reversed sliders the sign is flipped so the handle moves the way
							// the key points. Slider.value clamps the result to the slider's
							// range.
							dPos = -dPos;		// reverse this for those direction cases
							break;
						default:
							// nothing
							break;
					}
					sliderCurrent.value += dPos;
					if (onAction != null) {
						onAction(selCurrent);
					}
				}
			}

			// Each control type is checked on its own rather than as alternatives.
			if (toggleCurrent != null) {
				if (input.GetKeyDown(Key.UI_Confirm)) {
					toggleCurrent.isOn = !toggleCurrent.isOn;
					if (onAction != null) {
						onAction(selCurrent);
					}
				}
			}

			if (buttonCurrent != null) {
				if (input.GetKeyDown(Key.UI_Confirm)) {
					// This calls the onClick listeners directly instead of sending a pointer
					// click.
					buttonCurrent.onClick.Invoke();
					if (onAction != null) {
						onAction(selCurrent);
					}
				}
			}

			if (inputfieldCurrent != null) {
				if (input.GetKeyDown(Key.UI_Confirm)) {
					inputfieldCurrent.ActivateInputField();
				}
			}

			if (inputfieldWolCurrent != null) {
				if (input.GetKeyDown(Key.UI_Confirm)) {
					inputfieldWolCurrent.ActivateInputField();
				}
			}

			if (dropdownWolCurrent != null) {
				if (input.GetKeyDown(Key.UI_Confirm)) {
					dropdownWolCurrent.Show();
				}
			}

			if (dropdownCurrent != null) {
				if (input.GetKeyDown(Key.UI_Confirm)) {
					dropdownCurrent.Show();
				}
			}
		}
	}

	// Private Data

	private Selectable[] m_aSel;

	/// <summary>
	/// iGroupUp, iGroupLeft, iGroupDown and iGroupRight hold neighbour group indices (-1 for none)
	/// that Strict mode follows.
	/// </summary>
	private struct Group 
	{
		public GameObject context; 
		public Selectable[] aSel;
		public int iSelDefault;
		public int iGroupUp;
		public int iGroupLeft;
		public int iGroupDown;
		public int iGroupRight;
	}

	private Group[] m_aGroup;
	/// <summary>
	/// This array runs parallel to m_aGroup and holds each group's remembered member index, with -1
	/// meaning none.
	/// </summary>
	private int[] m_aiSelInGroup;		// SelectableStash

	// Private Methods

	int IselFindDefault() 		// navarea|navuniverse
	{
		if (m_aSel == null) {
			return -1;
		}

		// try to be consistent in finding the top-left selectable, if we don't have a currently selected
		Vector2 posCur = Vector2.zero;
		int iSelCur = -1;
		int iGroupSelCur = -1;

		// This also writes the field, so when no group was known, group 0 becomes the preferred
		// one.
		if (m_iGroupSel < 0) {
			m_iGroupSel = 0;
		}

		for (int i = 0; i < m_aSel.Length; ++i) {
			var sel = m_aSel[i];
			if (!FCanSelect(sel)) {
				continue;
			}
			int iGroupSel = -1;
			if (m_aGroup != null) {
				iGroupSel = IgroupFromSel(sel);
				// While groups exist, selectables in no group are skipped. Once a candidate from
				// the preferred group is held, members of other groups are ignored.
				if (iGroupSel < 0 || (iGroupSelCur >= 0 && iGroupSelCur == m_iGroupSel && iGroupSel != m_iGroupSel)) {
					continue;
				}
			}

			var rtran = sel.transform as RectTransform;
			var rec = rtran.rect;
			// The top-left corner is the transform position plus the rect's xMin and yMax.
			Vector2 posNew = (Vector2)rtran.position + new Vector2(rec.xMin, rec.yMax);

			// A candidate replaces the current best if it is the first one from the preferred
			// group, if there is no best yet, if it is more than 1 unit higher, or if it is not
			// more than 1 unit lower and further left. For example, with a best at (100,50), a
			// candidate at (80,50.5) wins because it lies further left.
			if (iGroupSel == m_iGroupSel && iGroupSelCur != m_iGroupSel
				|| iSelCur < 0 || 
				posNew.y > posCur.y + 1 || 
				posNew.y > posCur.y - 1 && posNew.x < posCur.x) 
			{
				posCur = posNew;
				iSelCur = i;
				iGroupSelCur = iGroupSel;
			}
		}

		return iSelCur;
	}

	/// <summary>
	/// None maps to the zero vector, and SelBestInArray's dot test then rejects every candidate.
	/// </summary>
	Vector2 VecFromNav(NavDirection navdir)
	{
		switch (navdir) {
			case NavDirection.Up:		return upVector;
			case NavDirection.Left:		return -rightVector;
			case NavDirection.Down:		return -upVector;
			case NavDirection.Right:	return rightVector;
		}

		return Vector2.zero;
	}

	int IgroupFromSel(Selectable sel)		// navent|navuniverse
	{
		if (m_aGroup == null) {
			return -1;
		}

		for (int iGroup=0; iGroup<m_aGroup.Length; ++iGroup) {
			var group = m_aGroup[iGroup];
			if (group.aSel != null && Array.IndexOf(group.aSel, sel) >= 0) {
				return iGroup;
			}
		}

		return -1;
	}

	int IgroupNextInDirection(int iGroup, NavDirection navdir)		// navarea|navuniverse
	{
		if (m_aGroup == null || iGroup < 0 || m_aGroup.Length <= iGroup) {
			return -1;
		}

		var group = m_aGroup[iGroup];
		switch (navdir) {
			case NavDirection.Up:		return group.iGroupUp;
			case NavDirection.Left:		return group.iGroupLeft;
			case NavDirection.Down:		return group.iGroupDown;
			case NavDirection.Right:	return group.iGroupRight;
			default:					return -1;
		}
	}

	/// <summary>
	/// An explicit navigation target on selBase wins if it is selectable and inside aSel. Otherwise
	/// every selectable entry other than selBase is scored.
	/// </summary>
	Selectable SelBestInArray(Selectable selBase, Vector2 pos, NavDirection navdir, Vector2 vecDir, Selectable[] aSel)	// navarea|navuniverse
	{
		// First look for explicit navigation
		if (aSel == null) {
			return null;
		}
		if (selBase != null) {
			var nav = selBase.navigation;
			if (nav.mode == Navigation.Mode.Explicit) {
				Selectable selNav = null;
				switch (navdir) {
					case NavDirection.Up:		selNav = nav.selectOnUp;	break;
					case NavDirection.Left:		selNav = nav.selectOnLeft;	break;
					case NavDirection.Down:		selNav = nav.selectOnDown;	break;
					case NavDirection.Right:	selNav = nav.selectOnRight;	break;
				}
				if (selNav != null && FCanSelect(selNav)) {
					if (Array.IndexOf(aSel, selNav) >= 0) {
						return selNav;
					}
				}
			}
		}

		float sqrLenBest = 0;
		Selectable selBest = null;
		foreach (var selNext in aSel) {
			if (selNext == null || selNext == selBase || !FCanSelect(selNext)) {
				continue;
			}
			var vecNext = (Vector2)(selNext.transform.position) - pos;
			var dotNext = Vector2.Dot(vecNext, vecDir);
			if (dotNext < 1.0f) {		// this probably needs to depend on a world scaling, just like the screen space calc
				continue;
			}
			// The score is the dot product divided by the squared distance, which is the cosine of
			// the angle over the distance. For example, a target straight ahead at 100 scores
			// 0.01, while one at 45 degrees and 50 away scores 0.0141 and wins. Because the test
			// uses >=, the later entry wins a tie.
			var dotNextInv = dotNext / vecNext.sqrMagnitude;
			if (dotNextInv >= sqrLenBest) {
				sqrLenBest = dotNextInv;
				selBest = selNext;
			}
		}

		return selBest;
	}

	/// <summary>
	/// Outside Strict mode the result comes straight from scoring all of m_aSel and can be null.
	/// Strict mode searches the base's group first, then each neighbour group in turn, and returns
	/// selBase if none yields a candidate.
	/// </summary>
	Selectable SelNextInDirection(Selectable selBase, NavDirection navdir)		// navarea|navuniverse
	{
		if (selBase == null) {
			return null;
		}
		switch (mode) {
			case Mode.Strict:
				break;
			default:
				return SelBestInArray(selBase, selBase.transform.position, navdir, VecFromNav(navdir), m_aSel);
		}

		Selectable selNext = null;

		var pos = (Vector2)(selBase.transform.position);
		var vecDir = VecFromNav(navdir);

		int iGroupBase = IgroupFromSel(selBase);
		if (m_aGroup != null && iGroupBase >= 0) {
			// Walks the chain of neighbour groups, following at most as many links as there are
			// groups.
			for (int iGroup = iGroupBase, cGroup = 0; iGroup >= 0 && cGroup < m_aGroup.Length; iGroup = IgroupNextInDirection(iGroup, navdir), ++cGroup) {
				var group = m_aGroup[iGroup];
				// On reaching a neighbour group, that group's remembered selection is preferred.
				// If it cannot be selected, the group is scored instead.
				if (iGroup != iGroupBase) {
					int iSel = m_aiSelInGroup[iGroup];
					if (iSel >= 0 && iSel < group.aSel.Length) {
						var selNew = group.aSel[iSel];
						if (FCanSelect(selNew)) {
							selNext = selNew;
							break;
						}
					}
				}
				selNext = SelBestInArray(selBase, pos, navdir, vecDir, group.aSel);
				if (selNext != null) {
					break;
				}
			}
		} else {
			selNext = SelBestInArray(selBase, pos, navdir, vecDir, m_aSel);
		}

		if (selNext != null) {
			return selNext;
		}

		return selBase;
	}

	/// <summary>
	/// Keeps searching onward from each candidate until one is selectable and in m_aSel. It stops
	/// when a search returns the same object or null, and then returns selBase.
	/// </summary>
	Selectable SelFindInDirection(Selectable selBase, NavDirection navdir)			// Only from selectables that are children ofsmSelectables
	{
		if (selBase == null) {
			return null;
		}

		var sel = SelNextInDirection(selBase, navdir);
		while (sel != null) {
			if (FCanSelect(sel) && Array.IndexOf(m_aSel, sel) >= 0) {
				return sel;
			}
			var selPrev = sel;
			sel = SelNextInDirection(sel, navdir);
			if (sel == selPrev) {
				break;
			}
		}

		return selBase;
	}

	bool FCanSelect(Selectable sel)
	{
		if (sel == null) {
			return false;
		}
		if (!sel.IsInteractable()) {
			return false;
		}
		if (!sel.gameObject.activeInHierarchy) {
			return false;
		}
		// A navigation mode of None excludes a selectable even when it is active and interactable.
		if (sel.navigation.mode == Navigation.Mode.None) {
			return false;
		}
		return true;
	}
}
