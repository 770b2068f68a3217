// Stand-in for UnityEngine.UI's InputField: the text (limited and validated as the engine does
// when it is set) and focus; the text component shows the text. While it has the focus it takes
// typed characters (EventSystems.StandIn.Type) and the editing keys of Input: Return ends a
// single-line edit and breaks the line in a multi-line one, Backspace deletes. Focus selects the
// whole text, so typing or Backspace replaces it; the caret is always at the end, so a press in
// the focused field, which puts the caret there, drops the selection.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class InputField : Selectable, IPointerClickHandler
	{
		public enum LineType
		{
			SingleLine,
			MultiLineSubmit,
			MultiLineNewline
		}

		public delegate char OnValidateInput(string text, int charIndex, char addedChar);

		[System.Serializable]
		public class SubmitEvent : UnityEvent<string> {}

		[System.Serializable]
		public class OnChangeEvent : UnityEvent<string> {}

		[SerializeField] protected Text m_TextComponent;
		[SerializeField] protected Graphic m_Placeholder;
		[SerializeField] LineType m_LineType = LineType.SingleLine;
		[SerializeField] int m_CharacterLimit;
		[SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
		[SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
		[SerializeField] protected string m_Text = string.Empty;

		OnValidateInput m_OnValidateInput;
		bool m_AllowInput;
		bool m_ShouldActivateNextUpdate;
		bool m_fSelectedAll;

		public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
		public LineType lineType { get { return m_LineType; } set { m_LineType = value; } }
		public bool isFocused { get { return m_AllowInput; } }
		public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
		public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
		public OnValidateInput onValidateInput { get { return m_OnValidateInput; } set { m_OnValidateInput = value; } }

		public int characterLimit
		{
			get { return m_CharacterLimit; }
			set
			{
				m_CharacterLimit = Mathf.Max(0, value);
				if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
					text = m_Text.Substring(0, m_CharacterLimit);
			}
		}

		public string text
		{
			get { return m_Text; }
			set { SetText(value); }
		}

		// a set string goes through the validator a character at a time and is cut to the limit
		void SetText(string value)
		{
			if (m_Text == value)
				return;
			if (value == null)
				value = "";
			value = value.Replace("\0", string.Empty);
			if (m_LineType == LineType.SingleLine)
				value = value.Replace("\n", "").Replace("\t", "");

			if (m_OnValidateInput != null)
			{
				string strOut = "";
				int cCheck = m_CharacterLimit > 0 ? Mathf.Min(m_CharacterLimit, value.Length) : value.Length;
				for (int i = 0; i < cCheck; ++i)
				{
					char ch = m_OnValidateInput(strOut, strOut.Length, value[i]);
					if (ch != 0)
						strOut += ch;
				}
				m_Text = strOut;
			}
			else
			{
				m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
			}

			m_OnValueChanged.Invoke(m_Text);
			UpdateLabel();
		}

		void UpdateLabel()
		{
			if (m_TextComponent != null)
				m_TextComponent.text = m_Text;
			if (m_Placeholder != null)
				m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
		}

		// A typed character, at the end or in place of the selected text: each through the
		// validator, which may change or drop it, and none past the character limit.
		internal void Append(char ch)
		{
			if (m_LineType == LineType.SingleLine && (ch == '\n' || ch == '\t'))
				return;
			if (m_OnValidateInput != null)
				ch = m_OnValidateInput(m_Text, m_fSelectedAll ? 0 : m_Text.Length, ch);
			if (ch == 0)
				return;
			if (m_fSelectedAll)
				m_Text = "";
			m_fSelectedAll = false;
			if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit)
				return;
			m_Text += ch;
			m_OnValueChanged.Invoke(m_Text);
			UpdateLabel();
		}

		// focus comes on the next frame, as in the engine
		public void ActivateInputField()
		{
			if (m_TextComponent == null || !IsActive())
				return;
			m_ShouldActivateNextUpdate = true;
		}

		protected virtual void LateUpdate()
		{
			if (m_ShouldActivateNextUpdate && !m_AllowInput)
			{
				m_ShouldActivateNextUpdate = false;
				if (!IsActive() || !IsInteractable())
					return;
				EventSystem es = EventSystem.current;
				if (es.currentSelectedGameObject != gameObject)
					es.SetSelectedGameObject(gameObject);
				m_AllowInput = true;
				m_fSelectedAll = m_Text.Length > 0;
				return;
			}
			m_ShouldActivateNextUpdate = false;
			if (!m_AllowInput)
				return;

			// the editing keys, from the frame after the focus came
			if (Input.GetKeyDown(KeyCode.Backspace) && m_Text.Length > 0)
			{
				m_Text = m_fSelectedAll ? "" : m_Text.Substring(0, m_Text.Length - 1);
				m_fSelectedAll = false;
				m_OnValueChanged.Invoke(m_Text);
				UpdateLabel();
			}
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				if (m_LineType == LineType.MultiLineNewline)
					Append('\n');
				else
					DeactivateInputField();
			}
		}

		// losing focus ends the edit: onEndEdit gets the text
		public void DeactivateInputField()
		{
			if (!m_AllowInput)
				return;
			m_AllowInput = false;
			m_fSelectedAll = false;
			if (m_Placeholder != null)
				m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
			if (m_TextComponent != null && IsInteractable())
				m_OnEndEdit.Invoke(m_Text);
		}

		protected override void OnDisable()
		{
			m_ShouldActivateNextUpdate = false;
			DeactivateInputField();
			base.OnDisable();
		}

		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			ActivateInputField();
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			DeactivateInputField();
			base.OnDeselect(eventData);
		}

		// as the engine's, only a press in a field that already had the focus places the caret
		public override void OnPointerDown(PointerEventData eventData)
		{
			bool fHadFocus = m_AllowInput;
			base.OnPointerDown(eventData);
			if (fHadFocus && eventData.button == PointerEventData.InputButton.Left)
				m_fSelectedAll = false;
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			ActivateInputField();
		}
	}
}
