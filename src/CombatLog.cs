using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The combat log: the lines that narrate each turn, kept so they can be read back, and the panel
/// of the combat screen that shows the fight's lines. The player toggles it during input; the end
/// of player input forces it open until the next input starts.
/// </summary>
public class CombatLog : MonoBehaviour
{
	public Text logText;

	static List<string> s_aryStr = new List<string>();
	static CombatLog s_instance;

	// The first line of this panel's fight.
	int m_iStrFirst;
	bool m_fOpen;
	bool m_fForcedOpen;

	public static IList<string> lines { get { return s_aryStr.AsReadOnly(); } }

	void Awake()
	{
		s_instance = this;
		m_iStrFirst = s_aryStr.Count;
		Refresh();
	}

	void OnDestroy()
	{
		if (s_instance == this)
			s_instance = null;
	}

	public static void Log(string str)
	{
		s_aryStr.Add(str);
		if (s_instance != null)
			s_instance.Refresh();
	}

	public static void ToggleOpenStatic()
	{
		if (s_instance == null)
			return;
		s_instance.m_fOpen = !s_instance.m_fOpen;
		s_instance.Refresh();
	}

	public static void ForceOpen()
	{
		if (s_instance == null)
			return;
		s_instance.m_fForcedOpen = true;
		s_instance.Refresh();
	}

	// The log goes back to the state the player chose.
	public static void UnforceOpen()
	{
		if (s_instance == null)
			return;
		s_instance.m_fForcedOpen = false;
		s_instance.Refresh();
	}

	void Refresh()
	{
		logText.text = string.Join("\n", s_aryStr.GetRange(m_iStrFirst, s_aryStr.Count - m_iStrFirst));
		logText.gameObject.SetActive(m_fOpen || m_fForcedOpen);
	}
}
