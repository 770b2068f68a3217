using UnityEngine;
using UnityEngine.UI;

public class MeatDisplay : MonoBehaviour {
	public Text meatText;

	/// <summary>
	/// Starts at -1 so the first real meat value, including 0, always differs and gets written.
	/// </summary>
	private int m_meatPrev = -1;
	public string format = ":{0}";

	// Use this for initialization
	void Start () {
		UpdateMeat();
	}

	// Update is called once per frame
	void Update () {
		UpdateMeat();
	}

	void UpdateMeat () {
		if (MPlayer.instance == null) {
			return;
		}
		int meat = MPlayer.instance.meat;
		// Skips rebuilding the string when the count is unchanged, since this runs every frame.
		if (meat == m_meatPrev) {
			return;
		}
		m_meatPrev = meat;
		meatText.text = string.Format(format, meat);
	}
}
