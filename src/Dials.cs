using System;
using UnityEngine;
using UnityEngine.UI;

// The dial prompt of DialInputState: optionCount dials (Dial), each turning through the same
// options. Left and Right pick a dial, Up and Down turn it, Confirm submits.
public class Dials : MonoBehaviour
{
	public Text         label;
	public Dial         dialPrefab;
	public Transform    dialParent;
	public Button       submitButton;

	public event Action onSubmit;

	public int optionCount { get; set; }
	public string[] defaults { get; set; }		// one option per dial, or null
	public string[] options { get; set; }

	public string text
	{
		get { return label.text; }
		set { label.text = value; }
	}

	Dial[] m_aDial = new Dial[0];
	int m_iDialCur;
	int m_ctrlgrp;
	int m_cWaitFrames = 1;		// so the key that opened the prompt doesn't submit it

	public string[] currentValues
	{
		get
		{
			string[] astr = new string[m_aDial.Length];
			for (int i = 0; i < m_aDial.Length; i++)
				astr[i] = options[m_aDial[i].value];
			return astr;
		}
	}

	public int[] currentIndexes
	{
		get { return Array.ConvertAll(m_aDial, dial => dial.value); }
	}

	void Awake()
	{
		// DialInputState has opened its control legend group before making us.
		m_ctrlgrp = ControlLegend.activeGroup;
		if (submitButton != null)
			submitButton.onClick.AddListener(Submit);
	}

	public void Init()
	{
		m_aDial = new Dial[options.Length > 0 ? optionCount : 0];
		for (int i = 0; i < m_aDial.Length; i++)
		{
			Dial dial = Instantiate(dialPrefab);
			dial.transform.SetParent(dialParent, false);
			dial.onValueChange = OnValueChange;
			// A default that is not one of the options leaves the dial at the first.
			int iDefault = defaults != null && i < defaults.Length ? Array.IndexOf(options, defaults[i]) : -1;
			dial.SetIndex(Mathf.Max(iDefault, 0));
			m_aDial[i] = dial;
		}
	}

	// Turns through the options, wrapping at either end.
	void OnValueChange(int current, int delta, out int next, out string text)
	{
		next = ((current + delta) % options.Length + options.Length) % options.Length;
		text = options[next];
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
		if (Controls.ui.GetKeyDown(Key.UI_Confirm))
		{
			Submit();
			return;
		}
		if (m_aDial.Length == 0)
			return;
		if (Controls.ui.GetKeyDown(Key.UI_Left))
			m_iDialCur = Mathf.Max(m_iDialCur - 1, 0);
		if (Controls.ui.GetKeyDown(Key.UI_Right))
			m_iDialCur = Mathf.Min(m_iDialCur + 1, m_aDial.Length - 1);
		if (Controls.ui.GetKeyDown(Key.UI_Up))
			m_aDial[m_iDialCur].ChangeValue(-1);
		if (Controls.ui.GetKeyDown(Key.UI_Down))
			m_aDial[m_iDialCur].ChangeValue(1);
	}

	public void Submit()
	{
		if (onSubmit != null)
			onSubmit();
	}
}
