using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The icon-list prompt of PromptIconListState: a button for each entry of a list, each with an
// icon and a name. Picking one submits its value; cancelling submits null. The list is read as
// FOREACH reads it (a namespace's keys, or values split at commas); the icon and name are madlibs
// read with promptvalue set to the entry.
public class DialogPromptIconList : MonoBehaviour
{
	public Text         label;
	public Button       entryPrefab;		// with an Image "icon" and a Text "label" inside
	public Transform    entryParent;
	public Button       submitButton;
	public Button       cancelButton;
	public GameObject   highlight;			// moved onto the entry picked by the keys

	DialogPrompt.PromptCallback m_onSubmit;
	List<string> m_aryValue = new List<string>();
	List<Button> m_aryBtn = new List<Button>();
	int m_iCur;
	int m_ctrlgrp;
	int m_cWaitFrames = 1;		// so the key that opened the prompt doesn't submit it

	public void Init(string strList, string strIcon, string strName, string strSubmit, string strCancel, string strText, DialogPrompt.PromptCallback onSubmit)
	{
		// PromptIconListState has opened its control legend group before making us.
		m_ctrlgrp = ControlLegend.activeGroup;
		m_onSubmit = onSubmit;
		label.text = strText;
		SetCaption(submitButton, strSubmit);
		SetCaption(cancelButton, strCancel);
		if (submitButton != null)
			submitButton.onClick.AddListener(SelectDefault);
		if (cancelButton != null)
			cancelButton.onClick.AddListener(Cancel);

		MData data;
		if (MEvalContext.FTryGetNamespace(strList, false, out data))
		{
			foreach (speedstr strValue in data)
				m_aryValue.Add(strValue);
		}
		else if (!string.IsNullOrEmpty(strList))
		{
			foreach (string strValue in strList.Split(','))
				m_aryValue.Add(strValue.Trim());
		}

		foreach (string strValue in m_aryValue)
		{
			MEvalContext.SetStateString(MCommand.KEY_PROMPT_RESPONSE, strValue);
			Button btn = Instantiate(entryPrefab);
			btn.transform.SetParent(entryParent, false);
			Image img = btn.gameObject.GetComponentInChildrenNamed<Image>("icon");
			if (img != null)
				img.sprite = SpriteLoader.SpriteDontCareForName(Madlib.Str(strIcon));
			Text txt = btn.gameObject.GetComponentInChildrenNamed<Text>("label");
			if (txt != null)
				txt.text = Madlib.Str(strName);
			btn.onClick.AddListener(delegate { Submit(strValue); });
			m_aryBtn.Add(btn);
		}
		Highlight(0);
	}

	static void SetCaption(Button btn, string str)
	{
		if (btn == null || string.IsNullOrEmpty(str))
			return;
		Text txt = btn.GetComponentInChildren<Text>();
		if (txt != null)
			txt.text = str;
	}

	void Update()
	{
		if (m_cWaitFrames > 0)
		{
			m_cWaitFrames--;
			return;
		}
		if (m_ctrlgrp != ControlLegend.activeGroup)
			return;
		if (Controls.ui.GetKeyDown(Key.Menus_CloseMenu))
			Cancel();
		else if (Controls.ui.GetKeyDown(Key.UI_Confirm))
			SelectDefault();
		else if (Controls.ui.GetKeyDown(Key.UI_Left) || Controls.ui.GetKeyDown(Key.UI_Up))
			Highlight(m_iCur - 1);
		else if (Controls.ui.GetKeyDown(Key.UI_Right) || Controls.ui.GetKeyDown(Key.UI_Down))
			Highlight(m_iCur + 1);
	}

	void Highlight(int i)
	{
		m_iCur = Mathf.Clamp(i, 0, Mathf.Max(m_aryBtn.Count - 1, 0));
		if (highlight != null && m_iCur < m_aryBtn.Count)
			highlight.transform.SetParent(m_aryBtn[m_iCur].transform, false);
	}

	/// <summary>
	/// Submits the highlighted entry (the first until the keys move it), or null for an empty list.
	/// </summary>
	public void SelectDefault()
	{
		Submit(m_iCur < m_aryValue.Count ? m_aryValue[m_iCur] : null);
	}

	public void Cancel()
	{
		Submit(null);
	}

	void Submit(string strValue)
	{
		DialogPrompt.PromptCallback onSubmit = m_onSubmit;
		// Only the first answer counts.
		m_onSubmit = null;
		if (onSubmit != null)
			onSubmit(strValue);
	}
}
