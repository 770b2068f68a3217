/*
 * Shows the latest saved player's portrait and names, or hides the poster when no save can be
 * used. Update polls every frame, but the save is only reloaded when the last-saved name changes.
 */
using UnityEngine;
using UnityEngine.UI;


public class PlayerWantedPoster : MonoBehaviour
{
	public GameObject disableRoot;

	public PortraitBuilder portrait;
	public Text firstName;
	public Text lastName;


	/// <summary>
	/// Starts at a value that differs from null, so the first call always runs, including the
	/// hidden case.
	/// </summary>
	string m_strSave = "INVALID_BAD_AND_WRONG";

	void Start()
	{
		UpdatePortrait();
	}

	void Update()
	{
		UpdatePortrait();
	}


	void UpdatePortrait()
	{
		string strSave = SavedGame.StrLastSaved();
		// Treated as "no save" so the same cache comparison also covers disabling the poster.
		if (SWOLE.INDIECADEDEMO || !SWOLE.instance.allowContinueOnTitleScreen)
			strSave = null;

		if (strSave == m_strSave)
			return;
		m_strSave = strSave;

		// The names are read after the file loads, so they come from that save.
		if (!string.IsNullOrEmpty(m_strSave) && SavedGame.LoadFile(m_strSave))
		{
			if (portrait != null)
				portrait.ConfigureForPlayer();
			if (firstName != null)
				firstName.text = MPlayer.instance.GetString((speedstr)"firstname", null, false);
			if (lastName != null)
				lastName.text = MPlayer.instance.GetString((speedstr)"lastname", null, false);
			if (disableRoot != null)
				disableRoot.SetActive(true);
		}
		else
		{
			if (disableRoot != null)
				disableRoot.SetActive(false);
		}
	}
}
