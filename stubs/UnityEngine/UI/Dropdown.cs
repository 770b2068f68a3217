// Stand-in for UnityEngine.UI's Dropdown: options, a clamped value whose changes raise
// onValueChanged and update the caption, and Show/Hide that build and remove a list object of
// Toggle items (a child holding a Canvas) and a Blocker under the root canvas, as the engine does.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Dropdown : Selectable, IPointerClickHandler
	{
		[System.Serializable]
		public class OptionData
		{
			[SerializeField] string m_Text;

			public string text { get { return m_Text; } set { m_Text = value; } }

			public OptionData() {}
			public OptionData(string text) { this.text = text; }
		}

		[System.Serializable]
		public class OptionDataList
		{
			[SerializeField] List<OptionData> m_Options = new List<OptionData>();

			public List<OptionData> options { get { return m_Options; } set { m_Options = value; } }
		}

		[System.Serializable]
		public class DropdownEvent : UnityEvent<int> {}

		[SerializeField] RectTransform m_Template;
		[SerializeField] Text m_CaptionText;
		[SerializeField] Text m_ItemText;
		[SerializeField] int m_Value;
		[SerializeField] OptionDataList m_Options = new OptionDataList();
		[SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

		GameObject m_Dropdown;
		GameObject m_Blocker;
		readonly List<Toggle> m_aryItem = new List<Toggle>();

		public Text captionText { get { return m_CaptionText; } set { m_CaptionText = value; RefreshShownValue(); } }
		public Text itemText { get { return m_ItemText; } set { m_ItemText = value; } }
		public List<OptionData> options { get { return m_Options.options; } set { m_Options.options = value; RefreshShownValue(); } }
		public DropdownEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

		public int value
		{
			get { return m_Value; }
			set { Set(value, true); }
		}

		void Set(int value, bool sendCallback)
		{
			if (value == m_Value || options.Count == 0)
				return;
			m_Value = Mathf.Clamp(value, 0, options.Count - 1);
			RefreshShownValue();
			if (sendCallback)
				m_OnValueChanged.Invoke(m_Value);
		}

		public void RefreshShownValue()
		{
			OptionData data = options.Count > 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)] : null;
			if (m_CaptionText != null)
				m_CaptionText.text = data != null && data.text != null ? data.text : "";
		}

		public void AddOptions(List<string> options)
		{
			foreach (string str in options)
				this.options.Add(new OptionData(str));
			RefreshShownValue();
		}

		public void ClearOptions()
		{
			options.Clear();
			m_Value = 0;
			RefreshShownValue();
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			Show();
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			Show();
		}

		// the list is made under this object; it needs a canvas above to open over
		public void Show()
		{
			if (!IsActive() || !IsInteractable() || m_Dropdown != null)
				return;
			Canvas canvasParent = GetComponentInParent<Canvas>();
			if (canvasParent == null)
				return;
			Canvas rootCanvas = canvasParent.rootCanvas;

			// With no template the engine logs an error and shows nothing; this stub builds an
			// empty list object instead.
			m_Dropdown = m_Template != null ? Instantiate(m_Template.gameObject) : new GameObject("Dropdown List", typeof(RectTransform));
			m_Dropdown.name = "Dropdown List";
			m_Dropdown.transform.SetParent(transform, false);
			m_Dropdown.SetActive(true);
			// The engine also adds a GraphicRaycaster and a CanvasGroup to the list and fits it
			// inside the root canvas; neither happens here.
			Canvas canvasList = m_Dropdown.GetComponent<Canvas>();
			if (canvasList == null)
				canvasList = m_Dropdown.AddComponent<Canvas>();
			canvasList.overrideSorting = true;
			canvasList.sortingOrder = 30000;

			m_aryItem.Clear();
			for (int i = 0; i < options.Count; ++i)
			{
				Toggle item = CreateItem(i, options[i]);
				if (m_aryItem.Count > 0)
				{
					Toggle itemPrev = m_aryItem[m_aryItem.Count - 1];
					Navigation navPrev = itemPrev.navigation;
					navPrev.selectOnDown = item;
					itemPrev.navigation = navPrev;
					Navigation nav = item.navigation;
					nav.selectOnUp = itemPrev;
					item.navigation = nav;
				}
				m_aryItem.Add(item);
			}
			foreach (Toggle item in m_aryItem)
			{
				if (item.isOn)
					item.Select();
			}

			m_Blocker = CreateBlocker(rootCanvas);
		}

		Toggle CreateItem(int i, OptionData data)
		{
			// The engine copies each item from the template's item and fills its item text; here
			// each item is a bare object with a new Text label, so m_ItemText goes unused.
			var goItem = new GameObject("Item " + i + ": " + (data.text ?? ""), typeof(RectTransform));
			goItem.transform.SetParent(m_Dropdown.transform, false);
			var goLabel = new GameObject("Item Label", typeof(RectTransform));
			goLabel.transform.SetParent(goItem.transform, false);
			goLabel.AddComponent<Text>().text = data.text;

			Toggle toggle = goItem.AddComponent<Toggle>();
			toggle.isOn = i == m_Value;
			toggle.navigation = new Navigation { mode = Navigation.Mode.Explicit };
			toggle.onValueChanged.AddListener(x => OnSelectItem(toggle));
			return toggle;
		}

		void OnSelectItem(Toggle toggle)
		{
			if (!toggle.isOn)
				toggle.isOn = true;
			int iSelected = m_aryItem.IndexOf(toggle);
			if (iSelected < 0)
				return;
			value = iSelected;
			Hide();
		}

		public void Hide()
		{
			// The engine fades the list out and destroys it after a short delay; here it is
			// destroyed at once.
			DestroyList();
			Select();
		}

		void DestroyList()
		{
			if (m_Dropdown != null)
				Destroy(m_Dropdown);
			m_Dropdown = null;
			m_aryItem.Clear();
			if (m_Blocker != null)
				Destroy(m_Blocker);
			m_Blocker = null;
		}

		protected override void OnDisable()
		{
			DestroyList();
			base.OnDisable();
		}

		// a full-screen button under the list, on the root canvas, that closes the list
		protected virtual GameObject CreateBlocker(Canvas rootCanvas)
		{
			var blocker = new GameObject("Blocker", typeof(RectTransform));
			var rt = (RectTransform)blocker.transform;
			rt.SetParent(rootCanvas.transform, false);
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.sizeDelta = Vector2.zero;

			Canvas canvasBlocker = blocker.AddComponent<Canvas>();
			canvasBlocker.overrideSorting = true;
			Canvas canvasList = m_Dropdown.GetComponent<Canvas>();
			canvasBlocker.sortingLayerID = canvasList.sortingLayerID;
			canvasBlocker.sortingOrder = canvasList.sortingOrder - 1;

			// Unlike the engine, no GraphicRaycaster is added to the blocker.
			blocker.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
			blocker.AddComponent<Button>().onClick.AddListener(Hide);
			return blocker;
		}
	}
}
