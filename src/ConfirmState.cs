/*
 * Shows a yes/no confirm dialog with the given title, message and button labels. Either answer
 * pops the state and then passes the answer to the optional callback. The dialog normally sits
 * under the dialog parent, or just above the UI fader when asked.
 */
using UnityEngine;
using System;

public class ConfirmState : PromptState {

	public const string NAME = "confirm";
	private const string PREFAB_NAME = "prefabs/ui/confirm_dialog";

	private string m_strTitle;
	private string m_strMessage;
	private string m_strYes;
	private string m_strNo;
	private Action<bool> m_onConfirm;
	private bool m_fOnTopOfUIFader;

	private ConfirmDialog m_confirm;

	public ConfirmState(string strTitle, string strMessage, string strYes, string strNo, Action<bool> onConfirm, bool fRequireDialog = false, bool fOnTopOfUIFader = false)
		: base(NAME, fRequireDialog) {
		m_strTitle = strTitle;
		m_strMessage = strMessage;
		m_strYes = strYes;
		m_strNo = strNo;
		m_onConfirm = onConfirm;
		m_fOnTopOfUIFader = fOnTopOfUIFader;
	}

	public override void OnPush() {
		m_confirm = GameObject.Instantiate<ConfirmDialog>(PrefabLoader.Load<ConfirmDialog>(PREFAB_NAME));
		m_confirm.Init(m_strTitle, m_strMessage, m_strYes, m_strNo);
		m_confirm.onConfirm += OnConfirm;

		Transform xfm = m_confirm.transform;
		if (m_fOnTopOfUIFader) {
			Transform xfmFader = FadeState.instance.uiFader.transform;
			xfm.SetParent(xfmFader.parent, false);
			// Placed as the fader's next sibling, so it draws right after the fader and shows over
			// it.
			xfm.SetSiblingIndex(xfmFader.GetSiblingIndex() + 1);
		}
		else {
			xfm.SetParent(UI.dialogParent, false);
		}
	}

	public override void OnPop() {
		GameObject.Destroy(m_confirm.gameObject);
	}

	private void OnConfirm(bool f) {
		// The state pops before the callback runs; with a null callback the answer only closes the
		// dialog.
		PopSelf();
		if (m_onConfirm != null) {
			m_onConfirm(f);
		}
	}

	public override void SelectDefault() {
		// A default selection counts as "No".
		OnConfirm(false);
	}
}
