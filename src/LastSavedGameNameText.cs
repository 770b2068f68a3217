/*
 * Shows the part of the last save's name that follows "save" and one separator, and updates the
 * label only when that name changes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LastSavedGameNameText : MonoBehaviour {
	public Text nameText;

	private string m_strSaveLast;

	private void Awake() {
		UpdateName();
	}

	private void Update() {
		UpdateName();
	}

	private void UpdateName() {
		string strSave = SavedGame.StrLastSaved();
		if (strSave == m_strSaveLast) {
			return;
		}
		m_strSaveLast = strSave;
		int iDigitPrev = m_strSaveLast.IndexOf("save");
		if (iDigitPrev < 0) {
			return;
		}
		// For example, "save_12.json" spans 5 to 7 and gives "12", while "save-7-a" ends at the
		// last '-' and gives "7".
		iDigitPrev += 5;
		if (iDigitPrev >= m_strSaveLast.Length) {
			return;
		}
		int ichMax;
		char chPrev = m_strSaveLast[iDigitPrev - 1];
		if (chPrev == '-') {
			ichMax = m_strSaveLast.LastIndexOf('-');
		} else if (chPrev == '_') {
			if (m_strSaveLast.EndsWith(".json")) {
				ichMax = m_strSaveLast.Length - 5; ///“.json”
			} else {
				ichMax = m_strSaveLast.Length;
			}
		} else {
			ichMax = m_strSaveLast.Length;
		}
		nameText.text = m_strSaveLast.Substring(iDigitPrev, ichMax - iDigitPrev);
	}
}
