/*
 * Drives a yes/no dialog: Init fills its texts and captures the control group on top, and Update
 * turns the confirm and close-menu keys into Confirm(true) or Confirm(false), which hands the
 * answer to onConfirm.
 */
using UnityEngine;
using UnityEngine.UI;

public class ConfirmDialog : MonoBehaviour {
	public Text titleText;
	public Text messageText;
	public Text yesText;
	public Text noText;
	public GameObject yesButton;
	public GameObject noButton;
	public string stateName { get; set; }
	public bool alwaysGetInput { get; set; }
	public System.Action<bool> onConfirm;

	int m_ctrlgrp;

	void Awake() {
		stateName = "confirm";
		alwaysGetInput = false;
	}

	public void Init(string strTitle, string strMessage, string strYes, string strNo) {
		titleText.text = strTitle;
		messageText.text = strMessage;
		yesText.text = strYes;
		noText.text = strNo;

		// A null or empty no label hides the no button.
		if (string.IsNullOrEmpty(strNo)) {
			noButton.SetActive(false);
		}

		m_ctrlgrp = ControlLegend.activeGroup;
	}

	void Update() {
		if (m_ctrlgrp != ControlLegend.activeGroup) {
			return;
		}
		if (Clock.Dialog.IsPaused()) {
			return;
		}
		// Keys count only while the state machine is in stateName, "confirm" unless changed.
		if (GameStateMachine.IsState(stateName) == false) {
			return;
		}
		if (Controls.dialog.GetKeyDown(Key.UI_Confirm)) {
			Confirm(true);
			return;
		}
		if (Controls.dialog.GetKeyDown(Key.Menus_CloseMenu)) {
			Confirm(false);
			return;
		}
	}

	public void Confirm(bool f) {
		if (onConfirm != null) {
			onConfirm(f);
		}
	}
}
