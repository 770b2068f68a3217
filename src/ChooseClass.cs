/*
 * Shows the class-choice buttons only while no dialog script runs and the player has no "class"
 * key, and moves a selection among them with the UI direction keys. Start records the control
 * group on top at creation and parents contextControls to the first Selectable. Update reads input
 * only while the world clock runs, that group is still on top and the buttons are shown; a confirm
 * press invokes the selected Button's onClick.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChooseClass : MonoBehaviour {
	public GameObject classButtons;
	public RectTransform contextControls;

	public string tempClassFlag = "classchoice";
	public string confirmScriptName = "cre_confirmclass";

	public System.Action onChose;

	Selectable m_selCur;
	int m_ctrlgrp;

	/// <summary>
	/// Stores classchoice on the player under tempClassFlag, then runs confirmScriptName; with no
	/// player instance nothing happens.
	/// </summary>
	public void OnClassButton(int classchoice) {
		if (MPlayer.instance == null) {
			return;
		}
		MPlayer.instance.SetInt((speedstr)tempClassFlag, classchoice);
		ScriptContext.RunScript("confirm_class", ScriptRunFlags.None, confirmScriptName);
	}

	void Start() {
		m_ctrlgrp = ControlLegend.activeGroup;
		if (contextControls != null) {
			// With no Selectable under classButtons, the panel is hidden and m_selCur stays null,
			// so Update never moves or confirms.
			var sels = classButtons.GetComponentsInChildren<Selectable>();
			if (sels != null && sels.Length > 0) {
				m_selCur = sels[0];
				contextControls.SetParent(m_selCur.transform, false);
			}
			else {
				contextControls.gameObject.SetActive(false);
			}
		}
	}

	public void Update() {
		bool fShow = true;
		if (ScriptContext.FIsHandlerRunning(ScriptType.Dialog)) {
			fShow = false;
		}
		else if (MPlayer.instance != null && MPlayer.instance.HasKey((speedstr)"class")) {
			if (onChose != null) {
				onChose();
			}
			fShow = false;
		}

		if (classButtons.activeSelf != fShow) {
			classButtons.SetActive(fShow);
		}

		// Visibility is settled before these returns, so the buttons still hide while paused.
		if (Clock.World.IsPaused()) {
			return;
		}
		if (ControlLegend.activeGroup != m_ctrlgrp) {
			return;
		}
		if (!fShow) {
			return;
		}

		if (m_selCur != null) {
			Selectable selNext = null;
			// If several direction keys go down in one frame, the later check wins, e.g. Right
			// over Up.
			if (Controls.ui.GetKeyDown(Key.UI_Up)) {
				selNext = m_selCur.FindSelectableOnUp();
			}
			if (Controls.ui.GetKeyDown(Key.UI_Left)) {
				selNext = m_selCur.FindSelectableOnLeft();
			}
			if (Controls.ui.GetKeyDown(Key.UI_Down)) {
				selNext = m_selCur.FindSelectableOnDown();
			}
			if (Controls.ui.GetKeyDown(Key.UI_Right)) {
				selNext = m_selCur.FindSelectableOnRight();
			}

			if (selNext != null) {
				bool fChild = false;
				// Navigation may lead to controls outside classButtons; only a descendant of it is
				// accepted.
				for (var xfm = selNext.transform; xfm != null; xfm = xfm.parent) {
					if (xfm == classButtons.transform) {
						fChild = true;
						break;
					}
				}
				if (fChild) {
					m_selCur = selNext;
					contextControls.SetParent(m_selCur.transform, false);

					// Mirrors the panel to the button's outer side: left of this rect's center it
					// anchors on the left edge with pivot x 1, so an offset x of 20 becomes -20.
					float xcenter = (transform as RectTransform).rect.center.x;
					var anchorMin = contextControls.anchorMin;
					var pivot = contextControls.pivot;
					var pos = contextControls.anchoredPosition;
					if (m_selCur.transform.localPosition.x < xcenter) {
						pos.x = -Mathf.Abs(pos.x);
						anchorMin.x = 0;
						pivot.x = 1;
					}
					else {
						pos.x = Mathf.Abs(pos.x);
						anchorMin.x = 1;
						pivot.x = 0;
					}
					contextControls.anchorMin = anchorMin;
					contextControls.anchorMax = anchorMin;
					contextControls.pivot = pivot;
					contextControls.anchoredPosition = pos;
				}
			}

			if (m_selCur != null && Controls.ui.GetKeyDown(Key.UI_Confirm)) {
				var btn = m_selCur.GetComponent<Button>();
				if (btn != null) {
					btn.onClick.Invoke();
				}
			}
		}
	}
}
