using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// When given an array of graphics, enables and disables each graphic when the button state changes.
///
/// This can be easier to use than the SpriteState method, as (A) you don't need to create
/// any extra assets, (B) you don't need to repeat the "pressed" state for every UI element.
/// (probably more easily demonstrated than explained)
/// </summary>
public class MultiGraphicButton : Button {
	private Graphic[] m_aGraphic;

	protected override void Awake() {
		base.Awake();
		// Passing true includes graphics on inactive children, so they are tinted once shown.
		// Children added after Awake are never tinted.
		m_aGraphic = GetComponentsInChildren<Graphic>(true);
	}

	protected override void DoStateTransition(SelectionState state, bool instant) {
		base.DoStateTransition(state, instant);
		if (targetGraphic == null || m_aGraphic == null || m_aGraphic.Length == 0) {
			return;
		}

		Color color;
		switch (state) {
		case SelectionState.Normal:
		// Unknown states fall back to the normal color.
		default:
			color = colors.normalColor;
			break;
		case SelectionState.Highlighted:
			color = colors.highlightedColor;
			break;
		case SelectionState.Pressed:
			color = colors.pressedColor;
			break;
		case SelectionState.Selected:
			color = colors.selectedColor;
			break;
		case SelectionState.Disabled:
			color = colors.disabledColor;
			break;
		}

		for (int i = 0; i < m_aGraphic.Length; i ++) {
			Graphic graphic = m_aGraphic[i];
			// The target graphic is left to the base transition so it is not set twice.
			if (graphic == targetGraphic || graphic == null) {
				continue;
			}
			graphic.color = color;
		}
	}
}
