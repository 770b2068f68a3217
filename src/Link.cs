/*
 * An invisible UI graphic that turns pointer enter and exit over its rectangle into showing and
 * hiding a Tooltip for its href, placed at the graphic's world-space rect. One link at a time can
 * be forced to hold its tooltip open whether or not it is hovered. A forced link that gets
 * disabled clears itself from s_linkForced, then forces itself again on enable if no other link
 * has taken over. UpdateRect only stores a rect, and LateUpdate applies it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(CanvasRenderer))]
public class Link : Graphic, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// The one link whose tooltip is held open, shared by every Link; null when none is forced.
	/// </summary>
	static Link s_linkForced;

	public string href;
	public bool notOnMobile;

	/// <summary>
	/// Left empty, as is SetVerticesDirty, so changes never schedule a rebuild; OnPopulateMesh
	/// draws nothing anyway.
	/// </summary>
	public override void SetMaterialDirty() {}

	public override void SetVerticesDirty() {}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		// don't render anything!
		vh.Clear();
	}

	protected override void OnDisable()
	{
		HideTip();
		if (s_linkForced == this)
		{
			s_linkForced = null;
			m_fForcedOnDisable = true;
		}
		base.OnDisable();
	}

	/// <summary>
	/// Set when disabling took this link's forced status, so OnEnable can restore it.
	/// </summary>
	bool m_fForcedOnDisable;

	protected override void OnEnable()
	{
		base.OnEnable();
		if (m_fForcedOnDisable)
		{
			m_fForcedOnDisable = false;
			if (s_linkForced == null)
				Force();
		}
	}

	Rect m_rect;
	bool m_fRectDirty;
	/// <summary>
	/// Only records the rect; LateUpdate resizes and moves the RectTransform once, later in the
	/// frame.
	/// </summary>
	public void UpdateRect(Rect rect)
	{
		m_fRectDirty = true;
		m_rect = rect;
	}

	public void Force()
	{
		if (s_linkForced == this)
			return;
		// Hides the previously forced link's tip first, so only one forced tip is ever shown.
		UnforceTooltip();
		s_linkForced = this;
		Tooltip.ShowTip(href, rectCur);
	}

	public void Unforce()
	{
		if (s_linkForced != this)
			return;
		UnforceTooltip();
	}

	public static void UnforceTooltip()
	{
		if (s_linkForced == null)
			return;
		s_linkForced.HideTip();
		s_linkForced = null;
	}

	/// <summary>
	/// A forced tip survives this call; tips are hidden only when no link is forced.
	/// </summary>
	public static void HideUnforcedTooltip()
	{
		if (s_linkForced != null)
			return;
		Tooltip.HideAnyTip();
	}

	void LateUpdate()
	{
		if (m_fRectDirty)
		{
			m_fRectDirty = false;
			var rt = (RectTransform) transform;
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_rect.size.x);
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_rect.size.y);
			rt.localPosition = m_rect.center;
		}
	}

	Rect rectCur
	{
		get
		{
			var rect = ((RectTransform)transform).rect;
			// Converts the local rect to world space: the center with TransformPoint, the size
			// with TransformVector, so parent scale changes the size.
			rect.center = transform.TransformPoint(rect.center);
			rect.size = transform.TransformVector(rect.size);
			return rect;
		}
	}

	public void OnPointerEnter(PointerEventData ped)
	{
		// Hovering is ignored while the cursor is hidden.
		if (!Cursor.visible)
			return;
		Tooltip.ShowTip(href, rectCur);
	}

	public void OnPointerExit(PointerEventData ped)
	{
		HideTip();
	}

	void HideTip()
	{
		Tooltip.HideTip(href, rectCur);
	}

	public void Reapply()
	{
		Tooltip.UpdateTip(href, rectCur);
	}
}
