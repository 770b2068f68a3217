/*
 * Makes both pointer clicks and submit open the list through Show, then gives the popup's nested
 * canvas and the click blocker the root canvas's sorting layer so they stay layered with it;
 * dropdown returns the first child Canvas's GameObject, or null without one.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class WolDropdown : Dropdown
{
	public override void OnPointerClick(PointerEventData ped)
	{
		Show();
	}

	public override void OnSubmit(BaseEventData bed)
	{
		Show();
	}

	public void Show()
	{
		base.Show();

		UpdatePopupCanvas();
	}

	void UpdatePopupCanvas()
	{
		Canvas canvas = GetComponentInChildren<Canvas>();
		// Only a nested popup canvas needs the root's sorting layer copied.
		if (canvas == null || canvas.isRootCanvas)
			return;

		Canvas canvasRoot = canvas.rootCanvas;
		canvas.sortingLayerID = canvasRoot.sortingLayerID;
	}

	protected override GameObject CreateBlocker(Canvas canvasRoot)
	{
		GameObject goBlocker = base.CreateBlocker(canvasRoot);
		// Without this, the blocker could sort on a different layer than the popup.
		goBlocker.GetComponent<Canvas>().sortingLayerID = canvasRoot.sortingLayerID;
		return goBlocker;
	}

	public GameObject dropdown
	{
		get
		{
			Canvas canvas = GetComponentInChildren<Canvas>();
			if (canvas == null)
				return null;
			return canvas.gameObject;
		}
	}
}
