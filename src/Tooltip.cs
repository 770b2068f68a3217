#if !MADEDDLL
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/*
    Tooltip: helps players understand UI and tooltip keys.
	
	In this file:
		Tooltip
*/

/***************************************************************************\
*
*	CLASS:		Tooltip
*
*	DESC:		A single tooltip that pops up beside a region of the UI to
*				explain it. Driven through static methods.
*
\***************************************************************************/
public class Tooltip : MonoBehaviour
{
/***************************************************************************\
*
*								PUBLIC METHODS
*
\***************************************************************************/
	/***************************************************************************\
		ShowTip

		Static method to show the current tip.
	\***************************************************************************/
	public static void ShowTip(string strText, Rect rectLimits)
	{
		if (instance == null)
			return;

		instance.SetTipAt(strText, rectLimits);
	}


	/***************************************************************************\
		HideTip

		Static method to hide the current tip. Hides the tip if strText or
		rectLimits match, since mouse handling causes a seemless transition
		between some tooltips.
	\***************************************************************************/
	public static void HideTip(string strText, Rect rectLimits)
	{
		if (instance == null)
			return;

		instance.ClearTip(strText, rectLimits);
	}


	/***************************************************************************\
		UpdateTip

		Static method to update the current tip if it matches the specified
		rectLimits - this allows the content to change on a per tip basis
	\***************************************************************************/
	public static void UpdateTip(string strText, Rect rectLimits)
	{
		if (instance == null)
			return;

		instance.UpdateTipInternal(strText, rectLimits);
	}


	/***************************************************************************\
		HideAnyTip

		Static method to hide the current tip. Always hide it.
	\***************************************************************************/
	public static void HideAnyTip()
	{
		if (instance == null)
			return;

		instance.Hide();
	}


	/***************************************************************************\
		StrResolveTooltip
		
		Resolve the string key we were passed to an actual tooltip string.
	\***************************************************************************/
	public static string StrResolveTooltip(string strKey)
	{
		if (strKey.StartsWith("ench:"))
		{
			string strTip = strKey.Substring("ench:".Length);
			MBucket bucket = ModelManager.GetBucket("ench_" + strTip);
			if (bucket != null)
				return string.Join("\n", bucket.lines.ToArray());

		}
		else if ( strKey.StartsWith(LITERAL_PREFIX) )
		{
			return WolText.StrStripLinks(strKey.Substring(LITERAL_PREFIX.Length));
		}

		return null;
	}

    // String prefix for literal
    public const string LITERAL_PREFIX = "literal:";


/***************************************************************************\
*
*								PUBLIC MEMBERS
*
\***************************************************************************/
	public Text tipText;				// The text element in the tooltip.
	public RectTransform tipRect;			// The rect transform for the tooltip.
    public static Tooltip instance
    {
        get; private set;
    }


/***************************************************************************\
*
*								PRIVATE MEMBERS
*
\***************************************************************************/
	string m_str;						// The current tip string.
	Rect m_rectLimits;					// The current tip limits.
	bool m_fGotOnTop;					// Whether we've asked to get put on top.

/***************************************************************************\
*
*								MonoBehavior overrides
*
\***************************************************************************/
	/***************************************************************************\
		Awake

		Sets the static reference to this instance and hides the tip.
	\***************************************************************************/
	void Awake()
	{
		instance = this;
		Hide();
	}


	/***************************************************************************\
		OnDestroy

		Clears the static reference to this instance.
	\***************************************************************************/
	void OnDestroy()
	{
		instance = null;
	}

/***************************************************************************\
*
*								Implementation
*
\***************************************************************************/
	/***************************************************************************\
		GetOnTop

		Ensures that we're placed on top of our parent. Problems happen because
		apparently the EventSystem's ordering doesn't include (ignores?) 
		CanvasGroup, so inactive menus can hog the mouse and get us the wrong
		parent.
	\***************************************************************************/
	void GetOnTop()
	{
		if (m_fGotOnTop)
			return;

		// Find my parent so we can compare canvases.
		Transform tf = transform.parent;
		if (tf == null)
			return;

		// Get at its Canvas component. We're looking for its parent, not
		// its own Canvas.
		Canvas canvasParent = tf.GetComponentInParent<Canvas>();
		if (canvasParent == null)
			return;

		// Get at our own Canvas so we can put it on top. Note that GameObjects
		// can only have one of each type of component, so if our own canvas
		// exists then it's the one on the same GameObject.
		Canvas canvasThis = GetComponent<Canvas>();
		if (canvasThis == null)
			canvasThis = gameObject.AddComponent<Canvas>();

		// Put our new Canvas on top of the parent.
		canvasThis.overrideSorting = true;
		canvasThis.sortingLayerName = canvasParent.sortingLayerName;
		canvasThis.sortingOrder = canvasParent.sortingOrder + 1;
		m_fGotOnTop = true;
	}

	/***************************************************************************\
		Hide
	\***************************************************************************/
	void Hide()
	{
		gameObject.SetActive(false);
		this.m_str = null;
		this.m_rectLimits = Rect.zero;
	}

	/***************************************************************************\
		Show
	\***************************************************************************/
	void Show()
	{
		gameObject.SetActive(true);
		GetOnTop();
	}

	/***************************************************************************\
		SetTipAt
	\***************************************************************************/
	void SetTipAt(string str, Rect rectLimits)
	{
		if (string.IsNullOrEmpty(str))
		{
			Hide();
			return;
		}

		bool fActive = gameObject.activeSelf;
		bool fNewString = !fActive || str != m_str;
		bool fNewRect = !fActive || rectLimits != m_rectLimits;

		if (!fNewString && !fNewRect)
			return;

		if (fNewString)
		{
			string strTip = StrResolveTooltip(str);
			if (string.IsNullOrEmpty(strTip))
			{
				Hide();
				return;
			}
			else
			{
				tipText.text = strTip;
			}
		}

		// Have to force an update to iron out sizing issues, assumes we'll
		// want the new rect.
		Show();
		m_str = str;
		m_rectLimits = rectLimits;

		// Moving here because if we're activated our layout will not
		// correctly resolve
		if (fNewRect)
		{
			Canvas.ForceUpdateCanvases();

			// Get my rect for pinning purposes.
			RectTransform rt = transform as RectTransform;
			Rect rectParent = rt.rect;

			// We'll need to modify our pivot to move the tooltip above or below
			// the regions, so store the current one.
			Vector2 pivotTipPos;
			Vector2 v2Pivot = tipRect.pivot;

			RectTransform rtRoot = rt;
			Canvas canv = rt.GetComponentInParent<Canvas>();
			if (canv != null)
			{
				canv = canv.rootCanvas;
				rtRoot = canv.transform as RectTransform;
			}
			float yCenter = rtRoot.TransformPoint(rtRoot.rect.center).y;
			bool fBelow = rectLimits.center.y < yCenter;

			// Determine whether to put the tooltip above or below the limits,
			// depending on which half of the canvas they're in.
			if (fBelow)
			{
				pivotTipPos = new Vector2(rectLimits.min.x, rectLimits.max.y);
				v2Pivot.y = 0;	// Bottom.
			}
			else
			{
				pivotTipPos = rectLimits.min;
				v2Pivot.y = 1;	// Top.
			}

			// Get the width of the tooltip rect
			Rect rcTip = tipRect.rect;
			Vector2 v2Margin;
			v2Margin.x = rcTip.size.x * 0.5f;
			v2Margin.y = 0;

			// Transform the point into the parent's local space, then
			// bring it in by the width of the tooltip rect.
			pivotTipPos = rt.InverseTransformPoint(pivotTipPos);
			pivotTipPos += v2Margin;

			// Make sure we're not going off the left or right sides of
			// the canvas.

			// Keep below left and right bounds
			v2Margin.y = fBelow ? 0 : rcTip.height;
			pivotTipPos = Vector2.Max(rectParent.min + v2Margin, pivotTipPos);

			// Keep above left and right bounds
			v2Margin.y = fBelow ? rcTip.height : 0;
			pivotTipPos = Vector2.Min(rectParent.max - v2Margin, pivotTipPos);

			// Now that the positions and sizes are all worked out, apply
			// them to the tip rect.
			tipRect.pivot = v2Pivot;
			tipRect.localPosition = pivotTipPos;

			// Glom the original limits.
			m_rectLimits = rectLimits;
		}
	}

	/***************************************************************************\
		ClearTip

		Hides the tooltip if the specified rect or text is the same as the
		one associated with the currently showing tooltip
	\***************************************************************************/
	void ClearTip(string strText, Rect rectLimits)
	{
		// If either match, we hide
		// You can have a row of items with the same tips in a given rect
		// It helps to hide when the text is the same. This happens during
		// transitions between items in Deliver
		if (m_rectLimits == rectLimits || m_str == strText)
			Hide();
	}

	/***************************************************************************\
		UpdateTipInternal

		Updates the current tip if it matches the specified rectLimits - this
		allows the content to change on a per tip basis
	\***************************************************************************/
	void UpdateTipInternal(string strText, Rect rectLimits)
	{
		// this will return instantly if the strings and rects are the same
		if (m_rectLimits == rectLimits)
			SetTipAt(strText, rectLimits);
	}
}
#endif
