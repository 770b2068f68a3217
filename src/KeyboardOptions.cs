/*
 * Runs the keyboard options panel: a keymap dropdown filled from MKeyMapping.names, a gamepad
 * toggle bound to MPermaflags.allowGamepad, and a remap action that pushes RemapKeysState. A
 * SelectionManager handles navigation each frame and moves a context-control legend next to the
 * selected control. Refresh has to run before OnKeyboardLayoutChanged, because only Refresh fills
 * the list of keymap names.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;

using System.Collections.Generic;

public class KeyboardOptions : MonoBehaviour
{
	public WolDropdown keymapDropdown;
	public GameObject gamepadToggleObject;
	public Toggle gamepadToggle;
	public Transform contextControl;
	public Selectable closeButton;

	List<string> m_aryStrKeymap;
	SelectionManager m_selman;

	public System.Action onClose;

	void Awake()
	{
		if (gamepadToggleObject != null)
			gamepadToggleObject.SetActive(true);
		if (gamepadToggle != null)
		{
			gamepadToggle.gameObject.SetActive(true);
			gamepadToggle.isOn = MPermaflags.allowGamepad;
		}
		m_selman = new SelectionManager(null);
		m_selman.onSelect = OnSelect;
		m_selman.onAction = OnAction;
	}

	void Update()
	{
		// Without a legend to move, the selection manager is not driven at all.
		if (contextControl == null)
			return;

		// The open dropdown list becomes the navigation context when there is one; otherwise the
		// whole panel is the context.
		GameObject go = keymapDropdown.dropdown;
		go = go != null ? go : gameObject;
		if (go != m_selman.context)
		{
			// When the context changes, opening a dropdown selects its current value entry, and
			// closing a dropdown selects that dropdown again in the panel.
			int value = -1;
			Selectable dropdownCurr = null;
			var dropdown = go.GetComponentInParent<WolDropdown>();
			if (dropdown != null)
			{
				value = dropdown.value;
			}
			else if (m_selman.context != null)
			{
				dropdownCurr = m_selman.context.GetComponentInParent<WolDropdown>();
			}
			m_selman.Setup(go);
			if (value >= 0)
			{
				m_selman.SetSelected(value);
			} else if (dropdownCurr != null)
			{
				m_selman.SetSelected(dropdownCurr);
			}
		}
		m_selman.OnUpdate();
	}

	void OnSelect(Selectable sel)
	{
		if (sel != null)
		{
			RectTransform rect = sel.transform as RectTransform;
			Rect rc = rect.rect;
			// Place the legend at the left edge of the selected control, centred vertically.
			contextControl.position = rect.TransformPoint(new Vector2(rc.min.x, rc.center.y));
			contextControl.gameObject.SetActive(true);
		}

		var controlLegend = contextControl.GetComponent<ControlLegend>();
		if (controlLegend != null)
			controlLegend.enableSelf = sel != null;
		else
			contextControl.gameObject.SetActive(sel != null);
	}

	void OnAction(Selectable sel)
    {
    }

	public void Refresh()
	{
		keymapDropdown.ClearOptions();
		m_aryStrKeymap = new List<string>(MKeyMapping.names);
		if (m_aryStrKeymap.Count > 0)
		{
			keymapDropdown.AddOptions(m_aryStrKeymap);
			string strKeymap = MPermaflags.keymapping;
			// If the saved keymap name is not in the list, the dropdown keeps its default value.
			int iKeymap = m_aryStrKeymap.IndexOf(strKeymap);
			if (iKeymap >= 0)
			{
				keymapDropdown.value = iKeymap;
				// There is no need to refresh the keymap at this point
			}
		}
		else
		{
			keymapDropdown.gameObject.SetActive(false);
		}
	}

	public void OnKeyboardLayoutChanged(int iKeyboard)
	{
		if (iKeyboard < 0 || iKeyboard >= m_aryStrKeymap.Count)
			return;
		Controls.SetKeyMapping(m_aryStrKeymap[iKeyboard]);
		SavedGame.SavePermaflags();
	}

	public void OnRemapKeys()
	{
		GameStateMachine.Push(new RemapKeysState());
	}

	public void OnToggleGamepad(bool f)
	{
		MPermaflags.allowGamepad = f;
	}

	public void OnClose()
	{
		if (keymapDropdown != null)
			keymapDropdown.Hide();
		if (onClose != null)
			onClose();
	}
}
