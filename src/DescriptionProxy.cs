/*
 * Renders a description script into a UI container: RunScript points the one registered instance
 * at a content transform, clears it and runs the script with this object as handler. Say commands
 * collect lines in a buffer that becomes one Text object whenever font or alignment changes, a
 * lone size-tagged line arrives, an option comes, or the script ends. Options become buttons
 * passed to an optional callback. Dial, also here, is a label showing an index that ChangeValue
 * steps, through a callback when set.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;

public class DescriptionProxy : MonoBehaviour, IScriptHandler {
	/// <summary>
	/// Set in Awake; RunScript relies on it, so an instance must have woken before any call.
	/// </summary>
	static DescriptionProxy s_descproxy;
	
	public Text textPrefab;
	public delegate void AddButtonCallback(string strLabel, Button button);
	public int defaultBaseFontSize;
	public Button buttonPrefab;		// Assumes it's a verb button

	Transform m_xfmContent;
	int m_nFontSizeBase;
	AddButtonCallback m_pFnAddButton;

	private StringBuilder m_strbTextCur = new StringBuilder();
	private TextAnchor m_textalignCur = TextAnchor.MiddleCenter;

	// m_strFontCur gets parsed while we are buffering text
	// It can include a color
	private string m_strFontCur;

	bool m_fIsRunning;

	public static void RunScript(Transform xfmContent, int nFontSize, string strScript, string strState, string strContext = null, MData dataContext = null, AddButtonCallback pFnAddButton = null) {
		s_descproxy.m_xfmContent = xfmContent;
		// A negative nFontSize selects defaultBaseFontSize.
		s_descproxy.m_nFontSizeBase = nFontSize < 0 ? s_descproxy.defaultBaseFontSize : nFontSize;
		s_descproxy.m_pFnAddButton = pFnAddButton;
		var ectx = new MEvalContext("description", ScriptRunFlags.None);
		ectx.scriptHandler = s_descproxy;
		// Context data is exposed under strContext only when a name is given.
		if (!string.IsNullOrEmpty(strContext)) {
			ectx.AddNamespace((speedstr)strContext, dataContext);
		}

		// Depopulate uses m_xfmContent, so it must follow that assignment.
		s_descproxy.Depopulate();
		// IsRunning reports true only between these two assignments.
		s_descproxy.m_fIsRunning = true;
		using ( Lc.LcStringCombo2("description script ").Add(strScript) ) {
			ScriptContext.RunScript(ectx, strScript, strState);
		}
		s_descproxy.m_fIsRunning = false;

		// Settings return to defaults so the next call starts clean.
		s_descproxy.m_xfmContent = null;
		s_descproxy.m_nFontSizeBase = s_descproxy.defaultBaseFontSize;
		s_descproxy.m_pFnAddButton = null;
	}

	// IScriptHandler interface
	public ScriptType stype {
		get {
			return ScriptType.Description;
		}
	}

	public bool isTriggered {
		get {
			return false;
		}
	}
	
	public bool allowChangeHandler {
		get {
			return false;
		}
	}

	void Awake() {
		s_descproxy = this;
		gameObject.SetActive(false);
	}
	
	void Depopulate() {
		if (m_xfmContent == null) {
			return;
		}
		// Destroy takes effect at frame end, so childCount does not shrink during this loop.
		for (int i = m_xfmContent.childCount-1; i >= 0; i--) {
			var cur = m_xfmContent.GetChild(i);
			if (cur != null) {
				Destroy(cur.gameObject);
			}
		}
		ClearTextBuffer();
	}

	void AddText(MCommand cmd, TextAnchor textalign) {
		string psz = (cmd.argCount > 1) ? cmd.StrArg(0) : null;
		var str = cmd.StrArgSay(" ");

		bool fNeedFlush = false;
		bool fSkipFlush;
		// A line wrapped in one size tag, e.g. "<size=30>Title</size>", gets its own Text: the
		// buffer is flushed before and after it. Searching from index 8 skips the leading tag, so
		// only a second opening tag disqualifies the line.
		if (str.StartsWithQuick("<size=") && str.EndsWith("</size>") && str.IndexOf("<size=", 8) < 0) {
			fSkipFlush = false;
			fNeedFlush = true;
		}
		else if (m_strFontCur != psz || m_textalignCur != textalign) {
			fSkipFlush = false;
		}
		else {
			fSkipFlush = true;
		}

		// Go into the text buffer
		if (fSkipFlush) {
			m_strbTextCur.Append('\n');
			m_strbTextCur.Append(str);
		}
		else {
			FlushTextBuffer();
			m_strFontCur = psz;
			m_textalignCur = textalign;
			m_strbTextCur.Append(str);
		}

		if (fNeedFlush) {
			FlushTextBuffer();
		}
	}
	
	void FlushTextBuffer() {
		// MiddleCenter is the reset state from ClearTextBuffer; a buffer in it is dropped without
		// a Text, while AddText always passes an upper alignment.
		if (m_strbTextCur.Length > 0 && m_textalignCur != TextAnchor.MiddleCenter) {
			// Actually show the text
			Text textObj = Instantiate(textPrefab);
			textObj.alignment = m_textalignCur;
			textObj.text = m_strbTextCur.ToString();
			textObj.fontSize = m_nFontSizeBase;

			if (!string.IsNullOrEmpty(m_strFontCur)) {
				var pfont = MFont.Find(m_strFontCur);
				if (pfont != null) {
					// Grab fnt font first
					var font = PrefabLoader.Load<Font>("fonts/" + pfont.font, ".fontsettings", false);
					if (font == null) {
						font = PrefabLoader.Load<Font>("fonts/" + pfont.font, ".otf", true);
					}
					if (font != null) {
						textObj.font = font;
						textObj.color = pfont.color;
					}
				}
			}

			// Passing false keeps the prefab's local layout values under the container.
			textObj.transform.SetParent(m_xfmContent, false);
		}

		ClearTextBuffer();
	}
	
	void ClearTextBuffer() {
		m_strbTextCur.Clear();
		m_textalignCur = TextAnchor.MiddleCenter;
		m_strFontCur = null;
	}

	// IScriptHandler interface
	public bool IsRunning(string strScript, Object objRef) {
		return m_fIsRunning;
	}
	
	public bool IsRunning(MEvalContext ectx) {
		return m_fIsRunning;
	}
	
	public bool OnCommand(MEvalContext ectx, MCommand cmd) {
		switch (cmd.op) {
		case MCommand.Op.SAY:
		case MCommand.Op.LEFTSAY:
		case MCommand.Op.SAYLEFT:
			AddText(cmd, TextAnchor.UpperLeft);
			break;
		case MCommand.Op.SAYCENTER:
		case MCommand.Op.SAYCENTERED:
			AddText(cmd, TextAnchor.UpperCenter);
			break;
		case MCommand.Op.RIGHTSAY:
		case MCommand.Op.SAYRIGHT:
			AddText(cmd, TextAnchor.UpperRight);
			break;
		case MCommand.Op.OPTION:
			// Pending text becomes its own Text before the button is handed out, so it is not
			// merged with text after the option.
			FlushTextBuffer();
			// Fewer than two arguments create no button; the first argument goes to the callback
			// with the button.
			if (cmd.argCount >= 2) {
				var buttonObj = Instantiate(buttonPrefab);
				buttonObj.GetComponentInChildrenNamed<Text>("label").text = cmd.StrArgSay(" ");
				if (m_pFnAddButton != null) {
					m_pFnAddButton(cmd.StrArg(0), buttonObj);
				}
			}
			break;
		default:
			// Any other op returns false; handled ones return true.
			return false;
		}
		return true;
	}
	
	public void PostRunScript(MEvalContext ectx, Result res) {
		// Lines still buffered when the script ends are shown only here.
		FlushTextBuffer();
	}
	
	public void Close() {
		// Nothing to do, because we don't really care if we are left open
	}

	public string StrDescription() {
		return "description script";
	}

	public int RandomButton() {
		return -1;
	}
}

public class Dial : MonoBehaviour {
	/// <summary>
	/// Receives the current index and a step, and returns the next index and the label text.
	/// </summary>
	public delegate void del_valueCallback(int current, int delta, out int next, out string text);

	public Text label;
	public del_valueCallback onValueChange;
	
	int m_indexCur;
	public int value {
		get {
			return m_indexCur;
		}
	}
	
	void Start() {
		// A step of 0 refreshes the label without moving the index.
		ChangeValue(0);
	}
	public void SetIndex(int n) {
		m_indexCur = n;
		ChangeValue(0);
	}

	public void ChangeValue(int dN) {
		// With a callback, both the new index and the text come from it; without one, the index
		// moves by dN, e.g. 3 with dN -1 shows "2".
		if (onValueChange != null) {
			var text = label.text;
			onValueChange(m_indexCur, dN, out m_indexCur, out text);
			label.text = text;
		}
		else {
			m_indexCur += dN;
			label.text = m_indexCur.ToString();
		}
	}
}
