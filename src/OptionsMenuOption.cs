using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

using BranchScriptFlags = ScriptRunFlags;

// used by OptionsMenu to control options
//
// NOTE there are two kinds of things built with OptionsMenuOption,
// 'toggles' and 'choosers' (dropdowns).

public class OptionsMenuOption : MonoBehaviour
{
    public const string SCRIPT = "lib_options";
    public const string ISVISIBLE = "isvisible";
    public const string ISNEW = "isnew";
    public const string SET = "set";
    public const string GET = "get";
    public OptionInfo optinfo { get; set; }
    public Text label;
    public GameObject newSticker;
    public Link tooltip;
    public CanvasGroup disableGroup; // canvas group that we set to be interactable or not
    public GameObject disableOverlay; // overlay that is invisible when control can be interacted with, and is visible when it cannot.

    public Action<GameObject> onTriggerDropdown;

    enum State
    {
        Nil = 0,
        Hidden,
        Enabled,
        Disabled,
    }

    // extra width added to the longest option when sizing the dropdown caption
    public int dropdownExtraWidth = 36;

    /// <summary>
    /// Starts at Nil so the first SetState call always applies, even when the target is Hidden.
    /// </summary>
    State m_state;
    Toggle m_toggle;
    WolDropdown m_dropdown;
    // If the drop down was externally closed (by clicking outside of it), make sure we send a message regarding it
    bool m_fWasInDropdown;

    /// <summary>
    /// Reports true if either control is interactable; setting writes to whichever control exists
    /// on this object.
    /// </summary>
    public bool interactable
    {
        get
        {
            if (m_toggle != null)
                return m_toggle.interactable;
            return m_dropdown != null && m_dropdown.interactable;
        }
        set
        {
            if (m_toggle != null)
                m_toggle.interactable = value;
            if (m_dropdown != null)
                m_dropdown.interactable = value;
        }
    }

    // MonoBehaviour
    protected void Awake()
    {
        m_toggle = GetComponent<Toggle>();
        m_dropdown = GetComponent<WolDropdown>(); // Custom dropdown from WoL
        if (m_toggle != null)
            m_toggle.onValueChanged.AddListener(OnToggle);
        if (m_dropdown != null)
            m_dropdown.onValueChanged.AddListener(OnDropdown);
    }

    // MonoBehaviour
    protected void Start()
    {
        label.text = this.optinfo.displayName;
        if (m_dropdown!=null && this.optinfo.values != null) // toggles don't have values
            SetValues(this.optinfo.values);
        UpdateVisible();

        if (newSticker != null && !String.IsNullOrEmpty(optinfo.flag))
        {
            // Any script result other than "0" counts as new, including an empty or missing
            // result.
            bool fNew = FRunScript(SCRIPT, ISNEW, this.optinfo.flag);
            newSticker.SetActive(fNew);
        }
    }

    /// <summary>
    /// Set while UpdateVisible pushes the script's value into the control, so the resulting change
    /// events are not written back to the script.
    /// </summary>
    bool m_fUpdatingValue;   // don't reset this script state when the control is being set

    // Notify listeners when the dropdown list opens or closes.
    private void Update()
    {
        if (m_dropdown != null)
        {
            var goDropdown = m_dropdown.dropdown;
            if (goDropdown)
            {
                if (!m_fWasInDropdown)
                {
                    m_fWasInDropdown = true;
                    onTriggerDropdown?.Invoke(goDropdown);
                }
            }
            else if (m_fWasInDropdown)
            {
                m_fWasInDropdown = false;
                onTriggerDropdown?.Invoke(null);
            }
        }
    }

    public void SetValues(string[] aStr)
    {
        if (m_dropdown != null)
        {
            m_dropdown.ClearOptions();
            m_dropdown.AddOptions(new List<string>(aStr));

            // set its width
            var strLongest = m_dropdown.itemText.DxMax(this.optinfo.values);
            var rt = m_dropdown.captionText.transform.parent as RectTransform;
	        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, strLongest + this.dropdownExtraWidth);
        }
    }

    /// <summary>
    /// Repeating the current state does nothing, so the overlay and canvas group are only touched
    /// on a real change.
    /// </summary>
    void SetState(State state)
    {
        if (m_state == state)
            return;
        m_state = state;
        switch (m_state)
        {
        case State.Hidden:
            // A hidden option is deactivated, which also stops its Update from reporting dropdown
            // open or close.
            gameObject.SetActive(false);
            break;
        case State.Enabled:
            gameObject.SetActive(true);
            interactable = true;
            if (disableGroup != null)
            	disableGroup.interactable = true;
            if (disableOverlay != null)
                disableOverlay.SetActive(false);
                break;
        case State.Disabled:
            gameObject.SetActive(true);
            interactable = false;
            if (disableGroup != null)
            	disableGroup.interactable = false;
            if (disableOverlay != null)
                disableOverlay.SetActive(true);
            break;
        }
    }

    public void UpdateVisible()
    {
        // NOTE: virtual widgets that control other behaviors will have null for the flag
        if (String.IsNullOrEmpty(this.optinfo.flag))
        {
            SetState(State.Hidden);
            return;
        }
        // Options marked always skip the visibility query; otherwise only a literal "0" hides the
        // entry.
        if (!this.optinfo.always)
        {
            string str;
            ScriptContext.CallFunction(s_ectx, SCRIPT, ISVISIBLE, new string[] { this.optinfo.flag }, out str);
            if (str == "0")
            {
                SetState(State.Hidden);
                return;
            }
        }

        m_fUpdatingValue = true;
        if (m_toggle != null)
        {
            var f = FIsOptionOn(this.optinfo.flag);
            // With invert set, a script value of on shows the toggle as off, and OnToggle flips it
            // back before saving.
            m_toggle.isOn = this.optinfo.invert ? !f : f;
        }
        else if (m_dropdown != null)
        {
            var val = NGetOption(this.optinfo.flag);
            m_dropdown.value = val;
        }
        m_fUpdatingValue = false;

        if (tooltip != null)
	        tooltip.href = optinfo.tooltip;
	    // The title screen check wins over the combat check; outside both the entry is always
	    // enabled.
	    if (Options.isTitle)
            SetState(optinfo.title ? State.Enabled : State.Disabled);
	    else if (Options.isCombat)
            SetState(optinfo.combat ? State.Enabled : State.Disabled);
        else
            SetState(State.Enabled);
    }

    void OnToggle(bool f)
    {
        // Ignores changes made by UpdateVisible and entries with no flag to save into.
        if (m_fUpdatingValue || String.IsNullOrEmpty(this.optinfo.flag)) return;

        UISound.BUTTON_SELECT.Play();
        f = this.optinfo.invert ? !f : f;

        // Make sure incremental count is reset, otherwise you can get in a
        // state where your options no longer save.
        s_ectx.SetFlag(BranchScriptFlags.IncrementRunCount, true);
        string str;
        ScriptContext.CallFunction(s_ectx, SCRIPT, SET, new string[] { this.optinfo.flag, f ? "1" : "0" }, out str);
        s_ectx.SetFlag(BranchScriptFlags.IncrementRunCount, false);

	Options.NotifyOptionsChanged();
    }

    void OnDropdown(int n)
    {
        if (m_fUpdatingValue || String.IsNullOrEmpty(this.optinfo.flag)) return;

        UISound.BUTTON_SELECT.Play();

        // Make sure incremental count is reset, otherwise you can get in a
        // state where your options no longer save.
        s_ectx.SetFlag(BranchScriptFlags.IncrementRunCount, true);
        string str;
        // The dropdown index is saved as the option value, so list order must match the script's
        // numbering.
        ScriptContext.CallFunction(s_ectx, SCRIPT, SET, new string[] { this.optinfo.flag, n.ToString() }, out str);
        s_ectx.SetFlag(BranchScriptFlags.IncrementRunCount, false);

        if (tooltip != null)
    	{
    	    // changing the value of the dropdown could affect the tooltip directly. Reset the tooltip text so that it's accurate on change.
	        	tooltip.href = optinfo.tooltip;
	        tooltip.Reapply();
	}

	Options.NotifyOptionsChanged();
    }

    /// <summary>
    /// Check whether the flag in script @strFlag is true or false. This way we
    /// don't have to force any option menu state to parse the config to find out
    /// what something is set to.
    /// </summary>
    public static bool FIsOptionOn(string strFlag)
    {
        return FRunScript(SCRIPT, GET, strFlag);
    }

    /// <summary>
    /// get the actual value of the specified option
    /// </summary>
    public static int NGetOption(string strFlag)
    {
        return NRunScript(SCRIPT, GET, strFlag);
    }

    static bool FRunScript(string strScript, string strState, string strFlag)
    {
        string str;
        ScriptContext.CallFunction(s_ectx, strScript, strState, new string[] { strFlag }, out str);
        // Anything other than "0" is true, so a failed call that leaves an unexpected string reads
        // as on.
        return str != "0";
    }

    // same as above, but parses the result as an integer
    static int NRunScript(string strScript, string strState, string strFlag)
    {
        string str;
        ScriptContext.CallFunction(s_ectx, strScript, strState, new string[] { strFlag }, out str);
        int n;
        // An unparsable result becomes 0, selecting the first dropdown entry.
        return MData.FTryParseInt(str, out n) ? n : 0;
    }

    static MEvalContext s_ectxVar = null;
    /// <summary>
    /// One shared context for every option, created on first use with its namespaces set up.
    /// </summary>
    static MEvalContext s_ectx
    {
        get
        {
            if (s_ectxVar == null)
            {
                s_ectxVar = new MEvalContext("options_menu", ScriptRunFlags.None);
                ScriptContext.EnsureContextNamespaces(s_ectxVar);
            }
            return s_ectxVar;
        }
    }
}
