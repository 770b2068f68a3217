/*
 * Fills one save-list entry. It loads the file into the current game state, runs the ui_charslot
 * description script into descriptionParent, renames the object to the player's name, enables
 * selecting only when the player can be loaded, and builds the portrait. If loading fails, it
 * shows only a black failure text and leaves the buttons, name and portrait as they were. OnDelete
 * raises onDelete with this item.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class LoadMenuItem : MonoBehaviour
{
	const string DESCRIBE_SAVE_FILE_SCRIPT = "ui_charslot";
	public Button selectButton;
	public Button deleteButton;
	public Transform descriptionParent;
	public PortraitBuilder portrait;

	public String saveFile { get; private set; }
	public Action<LoadMenuItem> onDelete;

	public void SetSave(string strFile)
	{
		saveFile = strFile;

		if (!SavedGame.LoadFile(strFile))
		{
			// display a message indicating that the game failed to load...
			var goT = new GameObject("failed_text", typeof(WolText));
			var t = goT.GetComponentInChildren<WolText>();
			t.color = Color.black;
			t.fontSize = 20;
			t.text = String.Format("Failed to load:\n{0}", strFile);
			goT.transform.SetParent(descriptionParent, false);
			return;
		}

		using (new Lc("describing save ".Add(strFile)))
		{
			DescriptionProxy.RunScript(
				descriptionParent, -1, DESCRIBE_SAVE_FILE_SCRIPT, null);
		}

		// The object name is what LoadMenu shows in its delete confirmation text.
		name = MPlayer.instance.name;

		// If they can continue, make the whole save available
		if (MPlayer.instance.FCanLoad())
		{
			selectButton.interactable = true;
		}
		else
		{
			selectButton.interactable = false;
		}

		portrait.ConfigureForPlayer();
	}

	public void OnDelete()
	{
		if (onDelete != null)
			onDelete(this);
	}
}
