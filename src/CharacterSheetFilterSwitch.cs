/*
 * A labelled toggle tagged with a skill type. Setting text writes the label through SplitCaps, and
 * null clears it. toggle is set in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterSheetFilterSwitch : MonoBehaviour {
	public Text labelText;

	public Toggle toggle { get; private set; }
	public string text {
		get { return labelText.text; }
		set {
			if (value == null) {
				labelText.text = null;
				return;
			}
			labelText.text = value.SplitCaps();
		}
	}
	public SkillListing.SkillType type { get; set; }

	void Awake() {
		toggle = GetComponent<Toggle>();
	}
}
