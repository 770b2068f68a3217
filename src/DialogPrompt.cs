/*
 * Collects a line of text and passes it to onFilled subscribers, either through an on-screen
 * keyboard when osk is set or through an input field steered by a SelectionManager otherwise.
 * Start pushes a prompt lock onto Controls, and PopDisableKeys releases it at most once, on Close
 * or on destroy. Configure reads a named style bucket to set the length limit, allowed characters
 * and button label, and limit or placeholder changes resize the field through ResolveFieldSize. In
 * field mode, Update waits a frame, then keeps the input focused while this prompt's control group
 * stays active, and OnValidateInput filters each typed character.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class DialogPrompt : MonoBehaviour {
	public delegate void PromptCallback(string str);
	public event PromptCallback onFilled;

	public Text label;
	public WolInputField input;
	public Button confirmButton;
	public Text inputPlaceholder;
	public Transform contextControls;
	public OSK osk;

	// input constraints
	const string DEFAULT_ALLOWED_SYMBOLS = " '\"()";
	public string allowedCharacters;
	public int sizePerCharacter = 25;
	public int extraSize = 25;
	[SerializeField] int characterLimit;

	public string text {
		get { return label.text; }
		set { label.text = value; }
	}
	public string defaultOutput {
		get { return inputPlaceholder.text; }
		set {
			inputPlaceholder.text = value;
			ResolveFieldSize();
		}
	}
	public string buttonText {
		set {
			if (confirmButton != null) {
				Text txt = confirmButton.GetComponentInChildren<Text>();
				if (txt != null) txt.text = value;
			}
		}
	}
	public int maxLength {
		get { return characterLimit; }
		set {
			characterLimit = value;
			ResolveFieldSize();
		}
	}
	/// <summary>
	/// Copies the limit into the input, then sets the LayoutElement width from DxMax over
	/// characterLimit copies of each allowed character (or of 'W' if none) plus the placeholder;
	/// with no text component it uses extraSize + characterLimit*sizePerCharacter, e.g. 25 + 10*25
	/// = 275.
	/// </summary>
	void ResolveFieldSize() {
		if (input == null) return;

		input.characterLimit = characterLimit;

		LayoutElement le = input.GetComponent<LayoutElement>();
		if (le == null) return;

		// best case: change based on input area
		float preferredWidth;
		Text txt = input.textComponent;
		if (txt != null) {
			int sampleLen = (string.IsNullOrEmpty(allowedCharacters) ? 1 : allowedCharacters.Length);
			if (!string.IsNullOrEmpty(defaultOutput)) sampleLen++;
			string[] samples = new string[sampleLen];

			if (string.IsNullOrEmpty(allowedCharacters)) {
				samples[0] = new string('W', characterLimit);
			} else {
				for (int i = 0; i < allowedCharacters.Length; ++i) {
					samples[i] = new string(allowedCharacters[i], characterLimit);
				}
			}

			if (!string.IsNullOrEmpty(defaultOutput)) {
				samples[samples.Length-1] = defaultOutput;
			}

			preferredWidth = txt.DxMax(samples);
		} else {
			// use hardcoded defaults
			preferredWidth = extraSize + (characterLimit*sizePerCharacter);
		}
		// Offsets by the text rect's sizeDelta.x plus 2, so a text rect inset by 20 (sizeDelta.x
		// of -20) widens the field by 22.
		if (txt != null) preferredWidth += 2.0f - txt.rectTransform.sizeDelta.x;

		le.preferredWidth = preferredWidth;
	}

	/// <summary>
	/// In OSK mode only the keyboard event is wired and no SelectionManager exists, which is why
	/// Update returns early there.
	/// </summary>
	void Awake() {
		if (osk != null) {
			osk.onEdit += OnEditOSK;
		} else {
			input.onValidateInput += OnValidateInput;
			input.onEndEdit.AddListener(OnEndEdit);

			m_cWaitFrames = INITIAL_WAIT_FRAMES;
			// The group active now identifies this prompt; Update treats any later change as
			// losing focus.
			m_ctrlgrp = ControlLegend.activeGroup;
			m_selman = new SelectionManager(this.gameObject);
			m_selman.onSelect = OnSelect;
			m_selman.onAction = OnAction;
			m_selman.isPrompt = true;
		}
	}

	// force a single wait frame before we accept any controls so the Confirm
	// input that showed us doesn't just turn around and instantly submit us
	const int INITIAL_WAIT_FRAMES = 1;
	/// <summary>
	/// Counted down in Update; OnValidateInput rejects every character until it reaches zero.
	/// </summary>
	int m_cWaitFrames = INITIAL_WAIT_FRAMES;
	bool m_fPopDisableControls = false;
	int m_ctrlgrp;
	SelectionManager m_selman;
	bool m_fDontChangeFocus;
	bool m_fInputActive;

	void Start() {
		m_fPopDisableControls = true;
		Controls.PushPrompt();
	}
	void PopDisableKeys() {
		if (!m_fPopDisableControls) return;
		m_fPopDisableControls = false;
		Controls.PopPrompt();
	}
	void OnDestroy() {
		PopDisableKeys();
	}

	void Update() {
		if (osk != null) return;

		if (m_cWaitFrames > 0) {
			m_cWaitFrames--;
			return;
		}

		if (ControlLegend.activeGroup != m_ctrlgrp) {
			// we've become inactive
			if (m_selman.current == input) {
				// Set around the deactivation so the OnEndEdit it triggers does not navigate away.
				m_fDontChangeFocus = true;
				input.DeactivateInputField();
				m_fDontChangeFocus = false;
			}
			return;
		}

		if (m_selman.current == null) {
			m_selman.SetSelected(input);
		}

		// While typing, the SelectionManager is not updated so navigation input cannot move focus;
		// OnEndEdit clears the flag.
		if (!m_fInputActive) {
			m_selman.OnUpdate();
		}
	}

	void OnSelect(Selectable sel) {
		if (sel == null) return;
		if (contextControls != null) {
			RectTransform rt = sel.transform as RectTransform;
			var rect = rt.rect;
			// Places contextControls at the left edge, vertical centre, of the selected control.
			contextControls.position = rt.TransformPoint(new Vector2(rect.min.x, rect.center.y));
			contextControls.gameObject.SetActive(true);
		}

		if (sel == input) {
			input.ActivateInputField();
			m_fInputActive = true;
		}
	}

	void OnAction(Selectable sel) {}

	/// <summary>
	/// Reads "length:", "characters:" and "button:" lines; a later line of the same kind overrides
	/// an earlier one, and the limit changes only if a positive length parsed.
	/// </summary>
	public void Configure(string strPromptStyle) {
		MBucket bk = ModelManager.GetBucket(strPromptStyle);

		int len = -1;
		if (bk != null) {
			for (int i=0; i<bk.lines.Count; ++i) {
				string line = bk.lines[i];
				if (line.StartsWith("length:")) {
					int len_val;
					if (Int32.TryParse(line.Substring(7), out len_val)) {
						len = len_val;
					}
				} else if (line.StartsWith("characters:")) {
					string chr_val = line.Substring(11);
					if (!string.IsNullOrEmpty(chr_val)) {
						allowedCharacters = chr_val;
						input.allowedCharacters = allowedCharacters;
					}
				} else if (line.StartsWith("button:")) {
					string btn_text = (string)Madlib.Str((speedstr)line.Substring(7));
					if (!string.IsNullOrEmpty(btn_text)) {
						buttonText = btn_text;
					}
				}
			}
		}

		if (len > 0) {
			maxLength = len;
		}
	}

	public void Submit() {
		string res = input.text;
		// Empty input falls back to the placeholder, so an untouched prompt submits the same value
		// Cancel would.
		if (string.IsNullOrEmpty(res)) res = inputPlaceholder.text;
		Close(res);
	}

	public void Cancel() {
		Close(inputPlaceholder.text);
	}

	/// <summary>
	/// Does not destroy the prompt; once the lock is popped, the pop in OnDestroy does nothing.
	/// </summary>
	void Close(string str) {
		if (onFilled != null) onFilled(str);
		PopDisableKeys();
	}

	/// <summary>
	/// Returning '\0' rejects the character. With allowedCharacters "ABC", typed 'a' becomes 'A'
	/// and 'd' is rejected; with none set, only letters, digits and the default symbols pass.
	/// </summary>
	public char OnValidateInput(string str, int n, char c) {
		if (m_cWaitFrames > 0) return '\0';
		// already at length limit
		if (!string.IsNullOrEmpty(str) && str.Length >= maxLength) return '\0';
		// not an allowed character
		if (string.IsNullOrEmpty(allowedCharacters) && ! ( char.IsLetterOrDigit(c) || DEFAULT_ALLOWED_SYMBOLS.IndexOf(c)>=0 )) return '\0';
		if (string.IsNullOrEmpty(allowedCharacters)) return c;
		// allowed as-is
		if (allowedCharacters.IndexOf(c) >= 0) return c;
		// try changing from upper to lower
		if (char.IsUpper(c)) {
			char lc = char.ToLower(c);
			if (allowedCharacters.IndexOf(lc) >= 0) {
				return lc;
			}
		// try changing from lower to upper
		} else if (char.IsLower(c)) {
			char uc = char.ToUpper(c);
			if (allowedCharacters.IndexOf(uc) >= 0) {
				return uc;
			}
		}
		return '\0';
	}

	public void OnEndEdit(string str) {
		m_fInputActive = false;
		if (!m_fDontChangeFocus) {
			// Only reached in field mode after an edit the user ended, moving selection down from
			// the input.
			if (osk == null) m_selman.RequestNavInDirection(NavDirection.Down);
		}
	}

	/// <summary>
	/// Other keyboard meta values are ignored.
	/// </summary>
	public void OnEditOSK(OSK osk, OSK.Meta meta) {
		switch (meta) {
		case OSK.Meta.Cancel:
			Cancel();
			break;
		case OSK.Meta.Accept:
			Submit();
			break;
		}
	}
}
