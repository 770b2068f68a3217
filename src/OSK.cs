using UnityEngine;
using UnityEngine.UI;

// The on-screen keyboard of the text prompt (DialogPrompt) for gamepads: the UI keys move over a
// grid of characters and Confirm types the one under the cursor into the prompt's field; the OSK
// keys add a space, erase, accept or cancel. Each edit is reported through onEdit.
public class OSK : MonoBehaviour
{
	public enum Meta
	{
		None,		// the text changed
		Accept,
		Cancel,
	}

	public delegate void EditCallback(OSK osk, Meta meta);
	public event EditCallback onEdit;

	public string   characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
	public int      columns = 10;
	public Text     keyText;		// the character under the cursor

	DialogPrompt m_prompt;
	int m_iKey;
	int m_cWaitFrames = 1;		// so the key that opened the prompt doesn't type

	void Start()
	{
		m_prompt = GetComponentInParent<DialogPrompt>();
		// A prompt that allows only some characters offers just those.
		if (m_prompt != null && !string.IsNullOrEmpty(m_prompt.allowedCharacters))
			characters = m_prompt.allowedCharacters;
		MoveKey(0);
	}

	void Update()
	{
		if (m_cWaitFrames > 0)
		{
			m_cWaitFrames--;
			return;
		}
		// DialogPrompt has opened a prompt, so only the prompt keys are live.
		Controls.InputProxy input = Controls.prompt;
		if (input.GetKeyDown(Key.OSK_Accept))
			Edit(Meta.Accept);
		else if (input.GetKeyDown(Key.OSK_Cancel))
			Edit(Meta.Cancel);
		else if (input.GetKeyDown(Key.OSK_Backspace))
			Erase();
		else if (input.GetKeyDown(Key.OSK_Space))
			Type(' ');
		else if (input.GetKeyDown(Key.UI_Confirm))
			Type(characters[m_iKey]);
		else if (input.GetKeyDown(Key.UI_Left))
			MoveKey(-1);
		else if (input.GetKeyDown(Key.UI_Right))
			MoveKey(1);
		else if (input.GetKeyDown(Key.UI_Up))
			MoveKey(-columns);
		else if (input.GetKeyDown(Key.UI_Down))
			MoveKey(columns);
	}

	// Moves the cursor, stopping at either end of the grid.
	void MoveKey(int dKey)
	{
		m_iKey = Mathf.Clamp(m_iKey + dKey, 0, characters.Length - 1);
		if (keyText != null)
			keyText.text = characters[m_iKey].ToString();
	}

	void Type(char ch)
	{
		if (m_prompt == null)
			return;
		string str = m_prompt.input.text ?? "";
		if (m_prompt.maxLength > 0 && str.Length >= m_prompt.maxLength)
			return;
		m_prompt.input.text = str + ch;
		Edit(Meta.None);
	}

	void Erase()
	{
		if (m_prompt == null || string.IsNullOrEmpty(m_prompt.input.text))
			return;
		m_prompt.input.text = m_prompt.input.text.Substring(0, m_prompt.input.text.Length - 1);
		Edit(Meta.None);
	}

	void Edit(Meta meta)
	{
		if (onEdit != null)
			onEdit(this, meta);
	}
}
