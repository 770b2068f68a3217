using UnityEngine;
using UnityEngine.UI;
using Rewired;

/// <summary>
/// Represents <see cref="Key">key</see> dependent UI element. Tries to resize itself to fit the
/// key name (hence HorizontalOrVerticalLayoutGroup dependency).
/// </summary>
[ExecuteInEditMode]
public class Keycap : MonoBehaviour 
{
	/// <summary>
	/// Layout paddings in pixels: narrow for one-character labels, wide otherwise.
	/// </summary>
	private const int NARROW_LEFT = 11;
	private const int NARROW_RIGHT = 0;
	private const int WIDE_LEFT = 20;
	private const int WIDE_RIGHT = 9;
	
	/// <summary>
	/// Holds the value that held by an individual <see cref="Keycap">key cap</see>.
	///
	/// "Make the component do its thing in the editor UI" sort of field.
	/// </summary>
	public Key key;

	private WolText m_wtext;
	private HorizontalOrVerticalLayoutGroup m_lg;
	private bool m_fWide;

	void Awake()
	{
		m_wtext = GetComponentInChildren<WolText>();
		if (m_wtext != null)
			m_wtext.RegisterDirtyVerticesCallback(Refresh);
		m_lg = GetComponentInChildren<HorizontalOrVerticalLayoutGroup>();
		// Starts wide so the first text refresh can switch to narrow.
		SetWide(true);
		Key keyPrev = key;
		// Clears the key first so SetKeyInternal does not skip the value set in the inspector.
		key = Key.None;
		SetKeyInternal(keyPrev);
	}

	public void SetKey(Key keyNew)
	{
		var controlLegend = GetComponent<ControlLegend> ();
		if (keyNew != Key.None) {
			if (controlLegend != null)
				controlLegend.enableSelf = true;
			else
				gameObject.SetActive(true);
		} else {
			if (controlLegend != null)
				controlLegend.enableSelf = false;
			else
				gameObject.SetActive(false); 
		}

		SetKeyInternal(keyNew);
	}

	/// <summary>
	/// Does nothing for None or an unchanged key, so the text keeps its last key.
	/// </summary>
	void SetKeyInternal(Key keyNew)
	{
		if (keyNew == Key.None || keyNew == key)
			return;
		key = keyNew;
		if (m_wtext != null)
			m_wtext.text = "keymap:" + keyNew.ToString();
	}

	private void Refresh()
	{
		if (m_wtext == null || m_lg == null)
			return;
		// Null resolved text counts as narrow; padding changes only when width class flips.
		var fWide = m_wtext.textAfterResolve?.Length > 1;
		if (fWide == m_fWide)
			return;
		SetWide(fWide);
	}

	private void SetWide(bool fWide)
	{
		m_fWide = fWide;
		if (fWide)
		{
			m_lg.padding.left = WIDE_LEFT;
			m_lg.padding.right = WIDE_RIGHT;
		}
		else
		{
			m_lg.padding.left = NARROW_LEFT;
			m_lg.padding.right = NARROW_RIGHT;
		}
	}
}
