/*
 * Menu state around the video options UI. It instantiates the prefab under the UI parent on push
 * and enables the panel's CanvasGroup interaction on enter and disables it on exit. On pop it
 * closes and destroys the panel, and the panel's own close event pops the state.
 */
using UnityEngine;

public class VideoOptionsState : MenuOverlayState {
	public const string NAME = "video_options";

	VideoOptions m_vidopt;

	public VideoOptionsState() : base(NAME) {
		AddFlags(GameStateFlags.NewControlLegendGroup | GameStateFlags.EscapeToClose);
	}

	public override void OnPush() {
		m_vidopt = GameObject.Instantiate(PrefabLoader.Load<VideoOptions>("prefabs/ui/video_options"));
		m_vidopt.transform.SetParent(UI.uiParent, false);
		m_vidopt.onClose += OnCloseUI;
	}

	public override void OnEnter() {
		base.OnEnter();
		if (m_vidopt != null) {
			var cg = m_vidopt.GetComponentInChildren<CanvasGroup>();
			if (cg != null) {
				cg.interactable = true;
			}
		}
	}

	public override void OnExit() {
		base.OnExit();
		if (m_vidopt != null) {
			var cg = m_vidopt.GetComponentInChildren<CanvasGroup>();
			if (cg != null) {
				cg.interactable = false;
			}
		}
	}

	public override void OnUpdate() {
		// don't escape if our test suite has our keys
		if (m_vidopt.isTesting) {
			// This is checked on every update, so the flag follows isTesting as it changes.
			RemoveFlags(GameStateFlags.AllowMenuKeys);
		}
		else {
			AddFlags(GameStateFlags.AllowMenuKeys);
		}
	}

	public override void OnPop() {
		// The panel is told to close before its object is destroyed and the reference is dropped.
		m_vidopt.OnClose();
		GameObject.Destroy(m_vidopt.gameObject);
		m_vidopt = null;
	}

	void OnCloseUI() {
		PopSelf();
	}
}
