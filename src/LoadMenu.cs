/*
 * Lists save files as entries cloned from a prefab, sorted by name after the first five
 * characters, and drives them each frame with a SelectionManager while its control group is
 * active. Clicking an entry records its file as the last save and raises onClose. Deleting pushes
 * a confirm dialog on the GameStateMachine; on yes, the entry is destroyed, selection moves to a
 * neighbour and the file is deleted. Update also places the context controls beside the selection,
 * scrolls once to each new selection and toggles the scroll buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class LoadMenu : MonoBehaviour
{
	public LoadMenuItem itemPrefab;
	public Transform contentParent;
	public GameObject scrollUpButton;
	public GameObject scrollDownButton;
	public RectTransform contextControls;

	public float scrollIncrement;

	public Action onClose;

	int m_ctrlgrp;
	SelectionManager m_selman;
	ScrollRect m_scroll;
	bool m_fScrolledToSelection;

	void Awake()
	{
		// The control group active at creation; Update does nothing while another group is active.
		m_ctrlgrp = ControlLegend.activeGroup;

		// A prefab placed inside the list is moved out and disabled, so it is never shown or
		// selected as an entry.
		if (itemPrefab.transform.IsChildOf(contentParent))
		{
			itemPrefab.gameObject.SetActive(false);
			itemPrefab.transform.SetParent(transform, false);
		}

		if (SWOLE.instance != null)
		{
			string[] astrSaveFiles = SavedGame.AstrGetSaveFileList();
			// Compares names from index 5 over the shorter length minus 5, e.g. "save_b" against
			// "save_a1" compares just "b" with "a". Null names or names under 5 characters compare
			// as equal.
			Array.Sort(astrSaveFiles, delegate(string str0, string str1)
				{
					if (str0 == null || str1 == null)
						return 0;
					// files always start with save_
					int cch0 = str0.Length;
					if (cch0 < 5)
						return 0;
					int cch1 = str1.Length;
					if (cch1 < 5)
						return 0;
					return String.Compare(str0, 5, str1, 5, Mathf.Min(cch0, cch1) - 5);
				} );

			foreach (string strName in astrSaveFiles)
			{
				LoadMenuItem item = Instantiate(itemPrefab);
				// Each listener captures this iteration's strName, so the clicked entry's own file
				// becomes the last save.
				item.selectButton.onClick.AddListener(delegate
					{
						SavedGame.SetLastSaved(strName);
						Close();
					} );
				item.onDelete += DeleteSave;
				item.transform.SetParent(contentParent, false);
				item.SetSave(strName);
				item.gameObject.SetActive(true);
			}
		}

		// May be null; Update and Scroll then skip all scrolling.
		m_scroll = contentParent.GetComponentInParent<ScrollRect>();

		m_selman = new SelectionManager(contentParent.gameObject);
		m_selman.onSelect = OnSelect;
		m_selman.onAction = OnAction;
	}

	void Update()
	{
		if (m_ctrlgrp != ControlLegend.activeGroup)
			return;
		if (ClockExtensions.IsPaused(Clock.Dialog))
			return;
		m_selman.OnUpdate();

		var selCur = m_selman.current;

		// move context controls around
		if (contextControls != null)
		{
			var rt = selCur != null ? selCur.transform as RectTransform : null;
			if (rt != null)
			{
				var rect = rt.rect;
				// Puts the context controls at the left edge and vertical middle of the selected
				// element, in world space.
				contextControls.position = rt.TransformPoint(new Vector2(rect.min.x, rect.center.y));
				contextControls.gameObject.SetActive(true);
			}
			else
			{
				contextControls.gameObject.SetActive(false);
			}
		}

		// The secondary action deletes the selected entry, through the same confirm path as its
		// delete button.
		if (selCur != null && Controls.ui.GetKeyDown(Key.UI_SecondaryAction))
		{
			var item = selCur.GetComponentInParent<LoadMenuItem>();
			if (item != null)
				DeleteSave(item);
		}

		if (m_scroll != null)
		{
			// How far content exceeds the viewport on each axis; a positive value means that axis
			// can scroll.
			var diff = m_scroll.content.rect.size - m_scroll.viewport.rect.size;
			bool fCanScroll = false;
			// Jumps once per selection change, because OnSelect clears the flag. The flag stays
			// false until content overflows on the scroll axis, so the jump still happens once
			// scrolling becomes possible.
			if (selCur != null && !m_fScrolledToSelection)
			{
				bool fHoriz = m_scroll.horizontal;
				if (diff[fHoriz ? 0 : 1] > 0)
				{
					m_fScrolledToSelection = true;
					var item = selCur.GetComponentInParent<LoadMenuItem>();
					if (item != null)
						m_scroll.JumpTo(item.transform as RectTransform);
				}
			}

			if (m_scroll.horizontal && diff.x > 0)
				fCanScroll = true;
			if (m_scroll.vertical && diff.y > 0)
				fCanScroll = true;

			if (fCanScroll)
			{
				var pos = m_scroll.normalizedPosition;
				// Converts the normalized position into units scrolled. The up button shows unless
				// within 20 units of the top, the down button unless within 20 of the bottom; e.g.
				// diff.y 300 and pos.y 0.5 give 150, so both show.
				var pos2 = Vector2.Scale(diff, pos);

				scrollUpButton.SetActive(m_scroll.vertical ? pos2.y < diff.y - 20.0f : pos2.x < diff.x - 20.0f);
				scrollDownButton.SetActive(m_scroll.vertical ? pos2.y > 20.0f : pos2.x > 20.0f);
			}
			else
			{
				scrollUpButton.SetActive(false);
				scrollDownButton.SetActive(false);
			}
		}
	}

	public void ScrollUp()
	{
		Scroll(-scrollIncrement);
	}

	public void ScrollDown()
	{
		Scroll(scrollIncrement);
	}

	/// <summary>
	/// Turns a distance in units into normalized steps by dividing by the overflow; e.g. s 60 with
	/// diff.y 300 lowers pos.y by 0.2, so a positive s moves down.
	/// </summary>
	void Scroll(float s)
	{
		if (m_scroll != null)
		{
			var pos = m_scroll.normalizedPosition;
			var diff = (m_scroll.content.rect.size - m_scroll.viewport.rect.size);
			if (m_scroll.horizontal)
				pos.x -= s / diff.x;
			if (m_scroll.vertical)
				pos.y -= s / diff.y;
			m_scroll.normalizedPosition = pos;
		}
	}

	void OnSelect(Selectable sel)
	{
		if (sel != null)
		{
			m_fScrolledToSelection = false; // reset this whenever selection changes
		}
	}

	void OnAction(Selectable sel)
	{
	}

	void OnClose()
	{
		UISound.BUTTON_CLICK.Play();
		if (onClose != null)
			onClose();
	}

	public void Close()
	{
		OnClose();
	}

	/// <summary>
	/// Selects the first entry whose saveFile matches; if none matches, nothing changes.
	/// </summary>
	public void TrySelectSaveFile(string strSaveid)
	{
		for (int i = 0; i < contentParent.childCount; i++)
		{
			var item = contentParent.GetChild(i).GetComponent<LoadMenuItem>();
			if (item.saveFile == strSaveid)
			{
				m_selman.SetSelected(item.selectButton);
				break;
			}
		}
	}

	/// <summary>
	/// Entry awaiting confirmation. There is only this one slot, so DeleteSave refuses while a
	/// confirm state is already pushed.
	/// </summary>
	LoadMenuItem m_itemConfirmDelete;
	void DeleteSave(LoadMenuItem item)
	{
		if (GameStateMachine.HasState("confirm"))
			return;
		UISound.DELETE_CHAR_BUTTON.Play();
		m_itemConfirmDelete = item;
		GameStateMachine.Push(new ConfirmState("Delete this saved game?", string.Format("This character, {0}, will be GONE! You can't undo this!", item.name),
			"Yes", "No",
			OnConfirmDelete, false, false));
	}

	void OnConfirmDelete(bool f)
	{
		if (!f)
		{
			UISound.DELETE_CHAR_CANCEL.Play();
			return;
		}

		UISound.DELETE_CHAR_CONFIRM.Play();

		LoadMenuItem item = m_itemConfirmDelete;
		m_itemConfirmDelete = null;
		if (item == null)
			return;

		// find the item to select after this one
		int iSel = -1;
		// Walks up from the selection to its direct child of contentParent to get its list index.
		Selectable selCur = m_selman.current;
		if (selCur != null)
		{
			var tr = selCur.transform;
			while (tr != null && tr.parent != contentParent)
				tr = tr.parent;
			if (tr != null)
				iSel = tr.GetSiblingIndex();
		}
		int iDel = item.transform.GetSiblingIndex();

		// Detached before Destroy so that Setup and childCount no longer see it within this frame.
		item.transform.SetParent(null);
		Destroy(item.gameObject);

		m_selman.Setup(contentParent.gameObject);
		if (contentParent.childCount > 0)
		{
			// An index past the deleted entry shifts down by one, e.g. iSel 3 and iDel 1 give 2.
			// The clamp covers deleting the last entry and having no selection (-1 becomes 0).
			if (iSel > iDel)
				--iSel;
			iSel = Mathf.Clamp(iSel, 0, contentParent.childCount - 1);
			var trNew = contentParent.GetChild(iSel);
			if (trNew != null)
			{
				m_selman.SelectFirstChild(contentParent.GetChild(iSel));
				// this has to be done after m_selman.Setup
				SavedGame.SetLastSaved(trNew.GetComponent<LoadMenuItem>().saveFile);
			}
		}

		// The file is deleted only after the selection and last save have moved to another entry.
		SavedGame.DeleteSaveFile(item.saveFile);
	}
}
