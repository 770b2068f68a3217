/*
 * Mirrors the MLog text log into a scrollable list of UI Text clones and shows a hover tooltip
 * with each line's stored context. Start detaches the template Text and caches its original
 * parent. Update then clones the template for every log line not yet shown, splitting long lines
 * into chunks. Each clone is named with its log line index and wired to pointer callbacks, so
 * hovering it can parse that index back and fetch the context. A change in MLog.cleanupVersion
 * discards all clones and rebuilds the list from line zero.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

public class ModelLog : MonoBehaviour {
	public ScrollRect scrollRect;
	public Text textArea;

	public GameObject logContextTooltip;
	private Text m_textContext;

	public int maxCharactersPerArea = 2000;

	private bool m_fScrollDown;

	public static ModelLog instance { get; private set; }

	/// <summary>
	/// Returns the tooltip's text only while the tooltip is showing, and null otherwise.
	/// </summary>
	public static string StrCurrentlyHoveredEntry() {
		if (instance == null) {
			return null;
		}
		if (instance.m_textContext == null) {
			return null;
		}
		if (instance.logContextTooltip == null) {
			return null;
		}
		if (!instance.logContextTooltip.activeSelf) {
			return null;
		}
		return instance.m_textContext.text;
	}

	// Use this for initialization
	void Start () {
		instance = this;

		// Find Text parent
		m_xfmTextParent = textArea.transform.parent;

		// Attach pointer handler
		if (textArea.GetComponent<ModelLogTextPointerHandler>() == null) {
			textArea.gameObject.AddComponent<ModelLogTextPointerHandler>();
		}

		// Reparent textArea to ModelLog so it doesn't appear in the scrollable list
		textArea.gameObject.SetActive(false);
		// Clones made in AddText copy this template, including its pointer handler, and start
		// inactive like it.
		textArea.transform.SetParent(this.transform, false);

		// Find tooltip Text
		m_textContext = logContextTooltip.GetComponentInChildren<Text>();
		logContextTooltip.SetActive(false);
	}

	private void OnPointerEnterChild(GameObject gobj) {
		if (logContextTooltip == null) {
			return;
		}
		if (gobj == null) {
			return;
		}
		if (gobj.transform.parent != m_xfmTextParent) {
			return;
		}
		if (m_textContext == null) {
			return;
		}

		int iUImlogIndex;
		// AddText names each clone with its log line index, so any other name is ignored.
		if (!int.TryParse(gobj.name, out iUImlogIndex)) {
			return;
		}

		// Hijack logContextTooltip to display this context
		string strText = gobj.GetComponent<Text>().text;
		string strUnityContext = MLog.GetLogContext(iUImlogIndex);
		if (string.IsNullOrEmpty(strUnityContext)) {
			strUnityContext = "<no context available>";
		}
		m_textContext.text = strText + "\n" + strUnityContext;

		// Show the current context
		logContextTooltip.SetActive(true);
		m_gobjCurrentContext = gobj;
	}

	private void OnPointerExitChild(GameObject gobj) {
		if (logContextTooltip == null) {
			return;
		}
		if (gobj == null) {
			return;
		}
		// A late exit from a different chunk must not hide the tooltip that a newer chunk opened.
		if (gobj != m_gobjCurrentContext) {
			return;
		}

		logContextTooltip.SetActive(false);
	}

	private void OnDisable() {
		logContextTooltip.SetActive(false);
	}

	// Update is called once per frame
	void Update () {
		// First make sure our aryText is the same size as the total log
		{
			int nCleanupVersion = MLog.cleanupVersion;
			if (nCleanupVersion != m_nCleanupVersionLast) {
				m_nCleanupVersionLast = nCleanupVersion;

				foreach (Text text in m_aryText) {
					if (text == this.textArea) {
						text.text = "";
						continue;
					}
					Destroy(text.gameObject);
				}
				m_aryText.Clear();
				// Resetting m_iLine makes the loop below rebuild every line from the start.
				m_iLine = 0;
			}
		}
		int cLine = MLog.lines;

		if (m_fScrollDown) {
			m_fScrollDown = false;
			scrollRect.verticalNormalizedPosition = 0.0f;
		}

		for (; m_iLine < cLine; m_iLine++) {
			string strName = m_iLine.ToString();

			string strLogLine = MLog.GetLog(m_iLine, 1);
			int iLogLine = strLogLine.Length;
			int iLogLineStart = 0;
			// An empty log line adds no Text at all.
			while (iLogLine > 0) {
				if (iLogLine - iLogLineStart <= this.maxCharactersPerArea) {
					AddText(strLogLine.Substring(iLogLineStart), strName);
					break;
				}
				// For example, with max 2000 and a 4500-character line, the search covers indices
				// 2000 down to 1. A newline at 1500 gives a 1500-character chunk, and the next
				// start is 1501, which skips that newline. If no newline is found, LastIndexOf
				// returns -1 and a full 2000-character chunk is cut.
				int iLogLineEnd = strLogLine.LastIndexOf('\n', iLogLineStart + this.maxCharactersPerArea, this.maxCharactersPerArea);
				int cLogLineText = iLogLineEnd - iLogLineStart;
				if (cLogLineText <= 0) {
					cLogLineText = this.maxCharactersPerArea;
				}
				AddText(strLogLine.Substring(iLogLineStart, cLogLineText), strName);
				// Newline might be in middle of two UI.Texts, so don't hardcode to cLogLineText + 1
				if (iLogLineEnd >= iLogLineStart) {
					iLogLineStart ++;
				}
				iLogLineStart += cLogLineText;
			}
		}

		// Final validation
		if (m_gobjCurrentContext == null) {
			// This hides the tooltip before any hover, or after the hovered clone has been
			// destroyed.
			logContextTooltip.SetActive(false);
		}
	}

	void AddText(string strText, string strName) {
		Text textLog = Instantiate(this.textArea);
		textLog.name = strName;
		textLog.text = strText;
		m_aryText.Add(textLog);
		if (this.logContextTooltip != null) {
			ModelLogTextPointerHandler handler = textLog.GetComponent<ModelLogTextPointerHandler>();
			handler.onPointerEnter += this.OnPointerEnterChild;
			handler.onPointerExit += this.OnPointerExitChild;
		}
		textLog.transform.SetParent(m_xfmTextParent, false);
		textLog.gameObject.SetActive(true);
	}

	private Transform m_xfmTextParent;
	private List<Text> m_aryText = new List<Text>();
	private int m_nCleanupVersionLast = -1;
	private int m_iLine;

	private GameObject m_gobjCurrentContext;
}
