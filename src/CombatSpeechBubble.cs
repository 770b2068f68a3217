/*
 * Shows a screen-space speech bubble that follows a world transform for a limited time. Trigger
 * sets the font and text, records the world and local offsets, moves the bubble under the UI
 * speech bubble parent and snaps it into place. LateUpdate then follows the target with smoothing
 * until the world clock passes the timeout, and the bubble destroys itself. UpdatePosition picks a
 * left or right side, and SetSide mirrors padding, background, pivot and offset when that side
 * changes. A static list kept by Awake and OnDestroy lets DestroyAll remove every live bubble.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CombatSpeechBubble : MonoBehaviour
{
	/// <summary>
	/// Every bubble adds itself in Awake and removes itself in OnDestroy, so this list holds the
	/// live instances that DestroyAll walks.
	/// </summary>
	static List<CombatSpeechBubble> s_arySpeechbub = new List<CombatSpeechBubble>();

	public Transform textParent;
	public Text textPrefab;
	public Transform background;

	public float timeout = 5.0f;
	public int sideSwitchSlack = 20;
	public float smoothing = 0.5f;

	double m_tTrigger;
	Transform m_xfmTrack;
	/// <summary>
	/// Starts true, so the prefab's own layout counts as the right-side layout; SetSide mirrors it
	/// only when the side changes.
	/// </summary>
	bool m_fRightSide = true;

	RectTransform m_rt;
	Vector3 m_dPosWorld;
	Vector3 m_dPos; // localUI relative to WS viewport position
	TFN m_tfnRight;

	MFont m_mfont;
	Font m_font;

	public static void DestroyAll()
	{
		for (int i = s_arySpeechbub.Count - 1; i >= 0; i--)
			Destroy(s_arySpeechbub[i].gameObject);
		// Destroy is deferred, so the list is cleared here rather than waiting for each OnDestroy
		// to remove its entry.
		s_arySpeechbub.Clear();
	}

	void Awake()
	{
		s_arySpeechbub.Add(this);

		m_rt = this.transform as RectTransform;
	}

	void OnDestroy()
	{
		s_arySpeechbub.Remove(this);
	}

	public void SetFont(string strFont)
	{
		if (string.IsNullOrEmpty(strFont))
			return;

		var mfont = MFont.Find(strFont);
		if (mfont == null)
			return;

		// If any lookup fails the method returns early and the previously set font stays in use; a
		// .fontsettings asset is tried before the .otf file.
		var font = PrefabLoader.Load<Font>("fonts/" + mfont.font, ".fontsettings", false);
		if (font == null)
		{
			font = PrefabLoader.Load<Font>("fonts/" + mfont.font, ".otf", true);
			if (font == null)
				return;
		}

		m_mfont = mfont;
		m_font = font;
	}

	public void ClearText()
	{
		// Each child is unparented before Destroy because Destroy only takes effect at frame end;
		// without it childCount would never drop and this loop would not end.
		while (textParent.childCount > 0)
		{
			var xfm = textParent.GetChild(0);
			xfm.SetParent(null, false);
			Object.Destroy(xfm.gameObject);
		}
	}

	public void AddText(string strText)
	{
		var text = Instantiate<Text>(textPrefab);
		text.text = strText;

		if (m_mfont != null && m_font != null)
		{
			text.font = m_font;
			switch (m_mfont.alignment)
			{
			case TextAlignment.Left:
				text.alignment = TextAnchor.UpperLeft;
				break;
			case TextAlignment.Center:
				text.alignment = TextAnchor.UpperCenter;
				break;
			case TextAlignment.Right:
				text.alignment = TextAnchor.UpperRight;
				break;
			}

			// Font sizes are doubled and rounded, so a size of 7.5 gives 15.
			text.fontSize = Mathf.RoundToInt(m_mfont.size * 2.0f);
			text.color = m_mfont.color;
		}

		text.transform.SetParent(textParent, false);
	}

	public void Trigger(Transform xfmWorld, string str)
	{
		Trigger(xfmWorld, str, Vector3.zero, TFN.Nil, null);
	}

	public void Trigger(Transform xfmWorld, string str, Vector3 dPosWorld, TFN tfnRight, string strFont)
	{
		SetFont(strFont);
		AddText(str);

		m_dPosWorld = dPosWorld;
		m_tfnRight = tfnRight;
		// The prefab's local position is read before reparenting and kept as the offset added to
		// each projected point.
		m_dPos = m_rt.localPosition;

		m_rt.SetParent(UI.speechBubbleParent, false); // Move under the speechbubble parent so it draws in the same place in heirarchy as its parent

		m_xfmTrack = xfmWorld;

		m_tTrigger = ClockState.T(Clock.World);
		UpdatePosition(true);
	}

	void LateUpdate()
	{
		if (ClockState.T(Clock.World) > m_tTrigger + timeout)
			Destroy(gameObject);
		else
			UpdatePosition(false);
	}
		
	void UpdatePosition(bool fFirstTime)
	{
		if (m_xfmTrack == null)
			return;

		Vector3 posWorld = m_xfmTrack.position + m_dPosWorld;
		var posScreen = RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, posWorld);
		Vector2 uPos;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(m_rt.parent as RectTransform, posScreen, UpRender.worldCamera, out uPos);

		// Switch LR
		float gSlack = fFirstTime ? 0.0f : (m_fRightSide ? sideSwitchSlack : -sideSwitchSlack);
		// The threshold shifts toward the current side by sideSwitchSlack, so with 20 a right-side
		// bubble tests uPos.x < 20 and a left-side one tests uPos.x < -20; the first placement
		// uses 0.
		bool fRight = TFNMethods.Resolve(m_tfnRight, (uPos.x < gSlack));
		SetSide(fRight);

		Vector3 dPosNew = (Vector3)uPos + m_dPos;
		if (fFirstTime)
			m_rt.localPosition = dPosNew;
		else
			m_rt.localPosition = Vector3.Lerp(m_rt.localPosition, dPosNew, smoothing);

		// Force all rects to update transform values or the code in the above call to WorldToScreenPoint will get stale values
		m_rt.ForceUpdateRectTransforms();
	}

	void SetSide(bool fRight)
	{
		if (m_fRightSide == fRight)
			return;

		m_fRightSide = fRight;
		m_dPos.x = -m_dPos.x;

		// Padding
		var vlg = this.GetComponent<VerticalLayoutGroup>();
		int cBorder = vlg.padding.left;
		vlg.padding.left = vlg.padding.right;
		vlg.padding.right = cBorder;

		// Background
		var vecScale = background.localScale;
		vecScale.x = -vecScale.x;
		background.localScale = vecScale;

		// Pivot
		var vecPivot = m_rt.pivot;
		vecPivot.x = 1.0f - vecPivot.x;
		m_rt.pivot = vecPivot;
	}
}
