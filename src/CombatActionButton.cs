/*
 * Drives one combat action button bound to a skill or an item, with the skill taking precedence
 * when both are set. UpdateState runs the shared description script through CombatManager, with
 * HandleCommandButtonDescription as the callback: SAY text becomes the description, DISABLESKILL
 * marks the action disallowed, and SUPERDISABLESKILL also greys it out. FIsTargetOK runs the
 * action's own script with the same callback. Each instance adds itself to a static list in Awake
 * and leaves it in OnDestroy, which lets UpdateAllStates refresh them all, while a single static
 * selection moves the highlight, scrolls the button into view and invokes actionSelect.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CombatActionButton : MonoBehaviour {
    public MSkill skill { get; set; }
    MItem m_item;
    public MItem item {
        get { return m_item; }
        set {
			m_item = value;
            if (countText != null) {
				// A null item shows a count of 0 instead of hiding the counter, and every
				// assignment makes the counter visible, even though Awake hides it.
				int nCount = (m_item == null) ? 0 : m_item.quantity;
				countText.text = nCount.ToString();
				if (countObject != null) {
					countObject.SetActive(true);
				}
			}
        }
    }

    public const string ACTION_DESCRIPTION_SCRIPT = "ui_descaction";

    /// <summary>
    /// The builder is non-null only while UpdateState runs, so SAY text sent during FIsTargetOK is
    /// dropped.
    /// </summary>
    System.Text.StringBuilder m_strbDescription;
    public string description { get; private set; }
    public string buttonText { get; private set; }

    bool m_fDisallowedByScript;
    bool m_fDisabledByScript;

    public static void UpdateAllStates() {
        for (int index = 0; index < s_aryCab.Count; index++) {
            s_aryCab[index].UpdateState();
        }
    }

    public void UpdateState() {
        // With neither a skill nor an item set, the script gets null type and data, and buttonText
        // keeps its previous value.
        string pchType = null;
        MData data = null;
        if (skill != null) {
            pchType = "skill";
            data = skill;
            buttonText = (string)Madlib.Str(skill.GetString("buttontext", null, false));
        }
        else if (item != null) {
            pchType = "item";
            data = item;
            buttonText = (string)Madlib.Str(item.GetString("buttontext", null, false));
        }

        // Enabled is reset before the script runs, so only a SUPERDISABLESKILL in this run can
        // grey the button out.
        isEnabled = true;
        m_strbDescription = new System.Text.StringBuilder();
        m_fDisallowedByScript = false;
        bool fDidRun = CombatManager.instance.RunScriptDesc(ACTION_DESCRIPTION_SCRIPT, null, HandleCommandButtonDescription, pchType, data) != Result.FailInternal;
        
        // Each SAY handled during the call above adds a line; for example, SAY "a" then SAY "b"
        // gives "a\nb".
        description = m_strbDescription.ToString();
        m_strbDescription = null;

        // The disabled flag applies to this refresh only and is then cleared, so a script must
        // super-disable the action again for it to stay disabled.
        if (m_fDisabledByScript) {
            isEnabled = false;
        }
        m_fDisabledByScript = false;
    }

	/// <summary>
	/// Call this function to check if the ability is allowed on the specified target data.
	/// </summary>
	/// <returns><c>true</c> if the action's script does not disallow it; otherwise, <c>false</c>.</returns>
	/// <param name="actorMe">The source actor</param>
	/// <param name="dataTarget">The target actor</param>
	public bool FIsTargetOK(MData actorMe, MData dataTarget) {
        string script = null;
        string type = null;
        MData self = null;

        if (skill != null) {
            script = skill.GetString("script", null, false);
            type = "skill";
            self = skill;
        }
        else if (item != null) {
            script = item.GetString("script", null, false);
            type = "item";
            self = item;
        }

        // A missing or empty script allows the action without touching the disallowed flag.
        if (!string.IsNullOrEmpty(script)) {
            // The flag is reset first so that a disallow from an earlier run does not carry into
            // this result.
            m_fDisallowedByScript = false;
            bool fDidRun = CombatManager.instance.RunScriptDesc((string)Madlib.Str(script), "desc", HandleCommandButtonDescription, type, self) != Result.FailInternal;

            return !m_fDisallowedByScript;
        }
        return true;
    }

    /// <summary>
    /// Returns true for every command, and any op other than the three below is ignored.
    /// </summary>
    bool HandleCommandButtonDescription(MEvalContext ectx, MCommand cmd) {
        switch (cmd.op) {
            default: break;
            case MCommand.Op.SAY: {
                if (m_strbDescription != null) {
                    string pchDesc = cmd.StrArgSay(" ");
                    if (m_strbDescription.Length > 0) {
                        m_strbDescription.Append('\n');
                    }
                    m_strbDescription.Append(pchDesc);
                }
            } break;
            case MCommand.Op.DISABLESKILL: {
                int cpch = cmd.argCount;
                m_fDisallowedByScript = true;
            } break;
            case MCommand.Op.SUPERDISABLESKILL: {
                int cpch = cmd.argCount;
                m_fDisallowedByScript = true;
                // When this comes from FIsTargetOK, the flag stays set until the next UpdateState
                // consumes it.
                m_fDisabledByScript = true;
            } break;
        }
        return true;
    }

    public static CombatActionButton selected { get; set; }
    public static void SetSelected(CombatActionButton cab) {
        // Selecting the already selected button does nothing, so actionSelect is not invoked
        // again.
        if (selected == cab) {
            // already selected
            return;
        }

        if (selected != null) {
            selected.selectionHighlight.enabled = false;
        }

        selected = cab;

        if (selected != null) {
            selected.selectionHighlight.enabled = true;

            var scrollRect = selected.GetComponentInParent<ScrollRect>();
            // The view scrolls only when the button is a direct child of the scroll content.
            if (scrollRect != null && scrollRect.content == selected.transform.parent && scrollRect.viewport != null) {
                scrollRect.JumpTo(selected.transform as RectTransform);
            }

            if (selected.actionSelect != null) {
                selected.actionSelect.Invoke(selected);
            }
        }
    }

    public static void ClearAll() {
        // Buttons stay alive and the selection is kept; they are simply no longer refreshed by
        // UpdateAllStates.
        s_aryCab.Clear();
    }

    public Image icon;
    public Image selectionHighlight;
    // To be hidden when the action is disabled.
    public Image disabledOverlay;
    public GameObject countObject;
    public Text countText;

	/// <summary>
	/// Enables or disables the action. 
	/// Note that this is not the same as whether it's allowed, which is determined by a script.
	/// </summary>
    public bool isEnabled {
        get {
            // The enabled state is stored only in the overlay, so disabledOverlay must be assigned
            // or this throws.
            return !disabledOverlay.enabled;
        }
        set {
            disabledOverlay.enabled = !value;
        }
    }

	/// <summary>
	/// Checks if the action is allowed.
	/// </summary>
    public bool isAllowed {
        // An enabled button whose script issued DISABLESKILL still looks enabled but is not
        // allowed.
        get { return isEnabled && !m_fDisallowedByScript; }
    }

    public string action_id { get; set; }
    public int apCost { get; set; }
    
    void Awake() {        
        m_button = GetComponentInChildren<Button>();
        m_button.onClick.AddListener(OnClicked);

        selectionHighlight.enabled = false;
        if (countObject != null) {
            countObject.SetActive(false);
        }

        s_aryCab.Add(this);
    }

    void OnDestroy() {        
        s_aryCab.Remove(this);
        // Clearing the selection removes the static reference to this destroyed button, and
        // SetSelected(null) invokes no actionSelect.
        if (selected == this) {
            SetSelected(null);
        }
    }

    static List<CombatActionButton> s_aryCab = new List<CombatActionButton>();

    public UnityAction<CombatActionButton> actionSelect;
    public UnityAction actionDo;

    Button m_button;

    public void OnClicked() {
        SetSelected(this);
    }
}
