/*
 * Slides an action-prompt panel between a hidden and a shown position, showing
 * Waa.playerActionPrompt only while that prompt is unchanged and non-empty, the world clock is
 * running and player keys are allowed. When the prompt changes, the panel first slides out, the
 * label is swapped only once it is fully hidden, and then it can slide back in. OnClick runs the
 * player action only while the panel is meant to be showing.
 */
using UnityEngine;
using UnityEngine.UI;

public class ActionOverlay : MonoBehaviour {
	public float hideOffset;
	public float showHideTime = 0.5f;
	public Text actionText;

	Transform m_xfm;
	Vector3 m_posBase;

	bool m_fShow;
	float m_uShow;
	string m_strAction;

	void Start() {
		m_xfm = transform;	// cache for better perf
		m_posBase = m_xfm.localPosition;
		// The base is shifted by hideOffset, so m_uShow 0 puts the panel hideOffset away from its
		// authored position and m_uShow 1 puts it exactly there.
		m_posBase.y += hideOffset;
		UpdatePosition();
	}

	void Update() {
		var strAction = Waa.playerActionPrompt;

		// A new prompt always forces a hide first; once it is hidden the text is copied, and on
		// the next frame the strings match and showing can resume.
		if (strAction != m_strAction) {
			m_fShow = false;
		}
		else if (string.IsNullOrEmpty(m_strAction)) {
			m_fShow = false;
		}
		else if (Clock.World.IsPaused()) {
			m_fShow = false;
		}
		else if (!Controls.allowPlayerKeys) {
			m_fShow = false;
		}
		else {
			m_fShow = true;
		}

		float du;
		// Very short times snap all the way in one frame instead of dividing by a near-zero time.
		if (showHideTime < 0.01f) {
			du = 1;
		}
		else {
			// Note - uses fixed delta time since Clock is in DialogClock mode.
			du = Clock.Dialog.Dt() / showHideTime;
		}

		float uShow;
		if (m_fShow) {
			uShow = Mathf.Min(m_uShow + du, 1);
		}
		else {
			uShow = m_uShow - du;
			if (uShow < 0) {
				uShow = 0;
			}
		}

		// update the display string after we've fully hidden
		if (uShow < 0.01f && strAction != m_strAction) {
			m_strAction = strAction;
			if (actionText != null) {
				actionText.text = m_strAction;
			}
		}

		if (uShow != m_uShow) {
			m_uShow = uShow;
			UpdatePosition();
		}
	}

	void UpdatePosition() {
		transform.localPosition = m_posBase.WithY(m_posBase.y - m_uShow * hideOffset);
	}

	// used by the button
	public void OnClick() {
		if (m_fShow && Waa.instance != null) {
			Waa.instance.RunPlayerAction();
		}
	}
}
