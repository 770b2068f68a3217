/*
 * Drives the options window: in Awake it picks which buttons and sections to show from the current
 * game state, fills the speed, volume, combat-audio and rumble controls from MPermaflags, and
 * spawns one row per data-defined option from MOptions. The speed sliders do not hold speeds
 * directly; each slider position indexes a table of value/label pairs read from the "ui_generic"
 * bucket, and the change handlers write the chosen value back to MPermaflags. A SelectionManager
 * tracks the highlighted control, and OnSelect moves the context-hint panel beside it.
 * NotifyOptionsChanged lets other code make the live instance refresh its data-defined rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Options window.
/// </summary>
public class Options : MonoBehaviour 
{
    /// <summary>
    /// Hidden in Awake unless at least one active direct child contains a Selectable, so an empty
    /// group takes no space.
    /// </summary>
    public GameObject mainOptions;

    /// <summary>
    /// Just for the demo.
    /// </summary>
    public GameObject titleButton;

	public GameObject quitButton;

    public GameObject videoButton;

    public GameObject surrenderButton;

    public GameObject keyboardButton;

    public GameObject speedParent;

    /// <summary>
    /// Each speed group pairs a slider, a label showing the chosen entry's text, and a prefix that
    /// names that group's keys in the settings bucket.
    /// </summary>
    public GameObject dialogSpeedParent;
    public Slider dialogSpeedSlider;
    public Text dialogSpeedText;
    public string dialogSpeedPrefix;

    public GameObject combatSpeedParent;
    public Slider combatSpeedSlider;
    public Text combatSpeedText;
    public string combatSpeedPrefix;

    public GameObject horseSpeedParent;
    public Slider horseSpeedSlider;
    public Text horseSpeedText;
    public string horseSpeedPrefix;

    public Text masterLevelText;
    public Slider masterLevelSlider;

    public Text sfxLevelText;
    public Slider sfxLevelSlider;

    public Text musicLevelText;
    public Slider musicLevelSlider;

    /// <summary>
    /// The combat-audio toggle can be forced off by UpdateCombatAudioToggleForce; these colors and
    /// the extra object show that state.
    /// </summary>
    public Toggle combatAudioToggle;
    public Text combatAudioToggleLabel;
    public Color combatAudioToggleLabelDisabledColor = Color.grey;
    public Color combatAudioToggleLabelEnabledColor = Color.black;
    public GameObject combatAudioDisabledObject;

    public GameObject rumbleOptions;
    public Toggle rumbleToggle;

    public GameObject characterOptions;

    /// <summary>
    /// Awake instantiates toggleOptionPrefab for options without a value list and
    /// dropdownOptionPrefab for options that have one.
    /// </summary>
    public OptionsMenuOption toggleOptionPrefab;

    public OptionsMenuOption dropdownOptionPrefab;

    public Transform dataDefinedToggleParent;

    public GameObject tooltipParent;

    public Text tooltipText;

    /// <summary>
    /// Moved beside the selected control by OnSelect and Update; the four objects below are hints,
    /// one per control type, switched by OnSelect.
    /// </summary>
    public RectTransform contextControls;

    public GameObject toggleContextControl;

    public GameObject sliderContextControl;

    public GameObject buttonContextControl;

    public GameObject dropdownContextControl;

    public string titleTooltip = "You can change these settings after entering the game.";

    /// <summary>
    /// Slider selecting mouse controls this.
    /// </summary>
    public Selectable closeButton;

    /// <summary>
    /// Slider selecting keyboard controls this.
    /// </summary>
    public Selectable closeButtonKeyboard;

    /// <summary>
    /// Close, Quit, MainMenu and Surrender only invoke these callbacks, so whoever opens the window
    /// decides what they do; unset callbacks make the buttons do nothing.
    /// </summary>
    public Action onClose;

    public Action onQuit;

    public Action onMainMenu;

    public Action onSurrender;

    public const string OPTIONS_SETTINGS_BUCKET = "ui_generic";

    /// <summary>
    /// Stays false until Awake finishes. Assigning slider and toggle values in Awake can raise
    /// their change events; this flag keeps those handlers from writing MPermaflags or playing
    /// sounds while the controls are first filled.
    /// </summary>
    private bool m_fAwake;

    /// <summary>
    /// True while a fast combat speed holds the combat-audio toggle off; OnCombatAudioChange then
    /// ignores changes so the saved preference is kept.
    /// </summary>
    private bool m_fCombatAudioForcedOff = false;

    /// <summary>
    /// Position-to-value tables for the three speed sliders; AslivalLoad never returns an empty
    /// one, so slider index 0 is always valid.
    /// </summary>
    private SliderValue[] m_aSlivalDialog;
    
    private SliderValue[] m_aSlivalCombat;

    private SliderValue[] m_aSlivalHorse;

    /// <summary>
    /// The ControlLegend group active when this window woke; Update does nothing while a different
    /// group is active.
    /// </summary>
    private int m_ctrlgrp;

    private SelectionManager m_selman;

    /// <summary>
    /// If the game is at the title screen.
    /// </summary>
    public static bool isTitle
    {
        get;
        private set;
    }

    /// <summary>
    /// If this Options instance is used in the combat state.
    /// </summary>
    public static bool isCombat
    {
        get;
        private set;
    }

    /// <summary>
    /// One slider stop: the speed value stored in MPermaflags and the label shown for it.
    /// </summary>
    private struct SliderValue
    {
        public float g;
        public string str;
    }

    /// <summary>
    /// The most recently awoken instance, cleared in OnDestroy, so NotifyOptionsChanged reaches
    /// only a window that is still alive.
    /// </summary>
    private static Options s_options;
    
    /// <summary>
    /// Callable without a window open: external listeners always run, and the live window, if any,
    /// re-checks which data-defined rows are visible.
    /// </summary>
    public static void NotifyOptionsChanged()
    {
        if (onOptionsChanged != null)
            onOptionsChanged();
        if (s_options != null)
            s_options.RefreshOptions();
    }

    public static Action onOptionsChanged;

    private void Awake()
    {
        s_options = this;

        m_ctrlgrp = ControlLegend.activeGroup;

        // If this is on the title screen, allow certain options to change.
        isTitle = GameStateMachine.HasState("title_screen");
        // Both flags are static and reset by each Awake, so they describe the state at the time
        // the latest window opened.
        isCombat = GameStateMachine.HasState("combat");
        if (titleButton != null)
        {
            // The title button shows only in normal play, the quit and video buttons only on the
            // title screen, and the surrender button only in combat.
            titleButton.SetActive(!isTitle && !isCombat);
        }

        if (quitButton != null)
        {
            quitButton.SetActive(isTitle);
        }


        if (videoButton != null)
        {
            bool fActive = isTitle;
            videoButton.SetActive(fActive);
        }

        if (surrenderButton != null)
        {
            surrenderButton.SetActive(isCombat);
        }

        if (keyboardButton != null)
        {
            keyboardButton.SetActive(SWOLE.HAS_KEYBOARD);
        }

        // Runs after the buttons above are toggled, because it checks activeSelf on the children
        // that contain them.
        if (mainOptions != null)
        {
            bool fActiveChild = false;
            Transform trans = mainOptions.transform;
            for (int i = 0, count = trans.childCount; i < count; i++)
            {
                Transform transChild = trans.GetChild(i);
                if (transChild.GetComponentInChildren<Selectable>() != null && transChild.gameObject.activeSelf)
                {
                    fActiveChild = true;
                    break;
                }
            }
            mainOptions.SetActive(fActiveChild);
        }

        // A null bucket gives each speed table the single default entry.
        MBucket bucket = ModelManager.GetBucket(OPTIONS_SETTINGS_BUCKET);
        
        m_aSlivalDialog = AslivalLoad(bucket, dialogSpeedPrefix);
        m_aSlivalCombat = AslivalLoad(bucket, combatSpeedPrefix);
        m_aSlivalHorse = AslivalLoad(bucket, horseSpeedPrefix);

        InitSlider(dialogSpeedSlider, m_aSlivalDialog, MPermaflags.dialogSpeed);
        InitSlider(combatSpeedSlider, m_aSlivalCombat, MPermaflags.combatSpeed);
        InitSlider(horseSpeedSlider, m_aSlivalHorse, MPermaflags.horseSpeed);

        // The slider range set by InitSlider is 0 to Length - 1, so the rounded value is a valid
        // index into its table.
        UpdateSliderText(dialogSpeedText, m_aSlivalDialog[Mathf.RoundToInt(dialogSpeedSlider.value)].str);
        UpdateSliderText(combatSpeedText, m_aSlivalCombat[Mathf.RoundToInt(combatSpeedSlider.value)].str);
        UpdateSliderText(horseSpeedText, m_aSlivalHorse[Mathf.RoundToInt(horseSpeedSlider.value)].str);

        dialogSpeedParent.SetActive(UICondition.OPTIONS_SPEED_DIALOG_ENABLED.F());
        combatSpeedParent.SetActive(UICondition.OPTIONS_SPEED_COMBAT_ENABLED.F());
        horseSpeedParent.SetActive(UICondition.OPTIONS_SPEED_HORSE_ENABLED.F());
        speedParent.SetActive(UICondition.OPTIONS_SPEED_ENABLED.F());

        // Volume sliders hold whole percentages from 0 to 100 and use the MPermaflags level
        // directly, unlike the indexed speed sliders.
        masterLevelSlider.minValue = 0;
        masterLevelSlider.maxValue = 100;
        masterLevelSlider.wholeNumbers = true;
        masterLevelSlider.value = MPermaflags.masterLevel;

        sfxLevelSlider.minValue = 0;
        sfxLevelSlider.maxValue = 100;
        sfxLevelSlider.wholeNumbers = true;
        sfxLevelSlider.value = MPermaflags.sfxLevel;

        musicLevelSlider.minValue = 0;
        musicLevelSlider.maxValue = 100;
        musicLevelSlider.wholeNumbers = true;
        musicLevelSlider.value = MPermaflags.musicLevel;

        UpdateSliderText(masterLevelText, masterLevelSlider.value);
        UpdateSliderText(sfxLevelText, sfxLevelSlider.value);
        UpdateSliderText(musicLevelText, musicLevelSlider.value);

        // Must run after the combat speed is known, since it can override the toggle's saved
        // value.
        UpdateCombatAudioToggleForce();

        if (Rumble.isAvailable)
        {
            if (rumbleOptions != null)
            {
                rumbleOptions.SetActive(true);
            }
            if (rumbleToggle != null)
            {
                rumbleToggle.gameObject.SetActive(true);
                rumbleToggle.isOn = MPermaflags.rumble;
            }
        }
        else
        {
            // When rumbleOptions exists, hiding it also hides the toggle beneath it; the toggle is
            // hidden on its own only when there is no rumbleOptions.
            if (rumbleOptions != null)
            {
                rumbleOptions.SetActive(false);
            }
            else if (rumbleToggle != null)
            {
                rumbleToggle.gameObject.SetActive(false);
            }
        }

        if (characterOptions != null)
        {
            characterOptions.SetActive(!isTitle);
        }

        // Data-defined rows are built only when the character section is shown, which is never on
        // the title screen if that section is assigned.
        if (characterOptions == null || characterOptions.activeSelf)
        {
            List<OptionInfo> lOptinfo = MOptions.optionInfo;
            if (lOptinfo != null)
            {
                foreach(OptionInfo optinfo in lOptinfo)
                {
                    OptionsMenuOption omo;
                    if (optinfo.values != null)
                    {
                        omo = Instantiate(dropdownOptionPrefab);
                    }
                    else
                    {
                        omo = Instantiate(toggleOptionPrefab);
                    }
                    omo.optinfo = optinfo;
                    // A dropdown opening hands its GameObject here so selection is confined to it
                    // until ConfigureSelectionManager is called again with no argument.
                    omo.onTriggerDropdown += OnTriggerDropdown;
                    omo.transform.SetParent(dataDefinedToggleParent, false);
                }    
            }
        }

        // Rows and sections were just added or hidden, so the layout is rebuilt to match.
        LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);

        SetTooltip(null);

        m_selman = new SelectionManager(gameObject);
        m_selman.onSelect = OnSelect;
        m_selman.onAction = OnAction;

        // Set last, so every value assigned above counts as setup rather than a user change.
        m_fAwake = true;
    }

    private void OnDestroy()
    {
        s_options = null;
    }

    /// <summary>
    /// Reads a count under prefix + "_VALUES", then 1-based pairs prefix + "_VALUE_n" and prefix +
    /// "_TEXT_n". With a count of 2 it reads _VALUE_1/_TEXT_1 and _VALUE_2/_TEXT_2. A missing value
    /// defaults to 1 and a missing label to "One"; a count under 1 gives a single entry {1, "One"}.
    /// </summary>
    private SliderValue[] AslivalLoad(MBucket bucket, string strPrefix)
    {
        int cVal = bucket != null ? bucket.GetInt((speedstr)(strPrefix + "_VALUES"), 0, false) : 0;
        if (cVal < 1)
        {
            return new SliderValue[]
            {
                new SliderValue() { g = 1f, str = "One" }
            };
        }
        SliderValue[] aSliv = new SliderValue[cVal];
        for (int i = 0; i < cVal; i++)
        {
            aSliv[i] = new SliderValue()
            {
                g = bucket.GetFloat((speedstr)(strPrefix + "_VALUE_" + (i + 1).ToString()), 1f, false),
                str = bucket.GetString((speedstr)(strPrefix + "_TEXT_" + (i + 1).ToString()), "One", false),
            };
        }
        return aSliv;
    }

    /// <summary>
    /// Each row decides its own visibility in UpdateVisible; children without an OptionsMenuOption
    /// are skipped.
    /// </summary>
    private void RefreshOptions()
    {
        int cOption = dataDefinedToggleParent.childCount;
        for (int i = 0; i < cOption; i++)
        {
            OptionsMenuOption omo = dataDefinedToggleParent.GetChild(i).GetComponent<OptionsMenuOption>();
            if (omo != null)
            {
                omo.UpdateVisible();
            }
        }
    }

    private void Update()
    {
        // Another ControlLegend group being active means input belongs to something opened over
        // this window.
        if (ControlLegend.activeGroup != m_ctrlgrp)
        {
            return;
        }

        if (contextControls == null)
        {
            return;
        }

        m_selman.OnUpdate();

        Selectable sel = m_selman.current;
        if (sel != null)
        {
            RectTransform rtSel = sel.transform as RectTransform;
            Rect rc = rtSel.rect;
            // Re-placed every frame at the left edge, vertical middle of the selected control, so
            // the hints follow it while a scroll view moves.
            contextControls.position = rtSel.TransformPoint(new Vector2(rc.min.x, rc.center.y));
            contextControls.gameObject.SetActive(true);
        }
    }

    private void OnTriggerDropdown(GameObject gobj)
    {
        ConfigureSelectionManager(gobj);
    }

    /// <summary>
    /// With a root, selection is limited to that object, such as an open dropdown; with none, it
    /// returns to the whole window and restores the last main-list index OnSelect recorded.
    /// </summary>
    private void ConfigureSelectionManager(GameObject gobjRoot = null)
    {
        if (gobjRoot != null)
        {
            m_selman.Setup(gobjRoot);
        }
        else
        {
            m_selman.Setup(gameObject);
            m_selman.SetSelected(m_iSelLastMainOption);
        }
    }

    private void OnSelect(Selectable sel)
    {
        if (sel != null)
        {
            RectTransform rt = sel.transform as RectTransform;
            // Scrolls an enclosing ScrollRect so the newly selected control is in view.
            ScrollRect sr = sel.GetComponentInParent<ScrollRect>();
            if (sr != null)
            {
                sr.JumpTo(rt);
            }
            // Clear this if it's stale.
            OptionsMenuOption omo = sel.GetComponent<OptionsMenuOption>();
            if (omo != null && omo.tooltip != null)
            {
                omo.tooltip.Force();
            }
            else
            {
                Link.UnforceTooltip();
            }

            Rect rc = rt.rect;
            contextControls.position = rt.TransformPoint(new Vector2(rc.min.x, rc.center.y));
            contextControls.gameObject.SetActive(true);

            Slider slider = sel as Slider;
            Toggle toggle = sel as Toggle;
            Button button = sel as Button;
            Dropdown dropdown = sel as Dropdown;

            if (sliderContextControl != null)
            {
                sliderContextControl.SetActive(slider != null);
            }
            if (toggleContextControl != null)
            {
                toggleContextControl.SetActive(toggle != null);
            }

            if (buttonContextControl != null)
            {
                buttonContextControl.SetActive(button != null);
            }
            if (dropdownContextControl != null)
            {
                dropdownContextControl.SetActive(dropdown != null);
            }
        }
        else
        {
            contextControls.gameObject.SetActive(false);
        }

        // Only selections made in the main list are remembered, so closing a dropdown returns to
        // the row that opened it rather than to an item inside it.
        if (m_selman.context == gameObject)
        {
            m_iSelLastMainOption = m_selman.currentIndex;
        }
    }

    private int m_iSelLastMainOption;

    /// <summary>
    /// Only the SFX slider reacts, playing the test sound so the new level can be heard.
    /// </summary>
    private void OnAction(Selectable sel)
    {
        var slider = sel as Slider;
        if (slider == sfxLevelSlider)
            OnSfxLevelPointerUp();
    }

    private void SetTooltip(string str)
    {
        // A null or empty resolved string hides the tooltip panel.
        string strTooltip = str == null ? null : Tooltip.StrResolveTooltip(str);
        if (tooltipParent != null)
        {
            tooltipParent.SetActive(!string.IsNullOrEmpty(strTooltip));
        }
        if (tooltipText == null)
        {
            return;
        }
        tooltipText.text = strTooltip;
    }

    private void UpdateSliderText(Text text, float gValue)
    {
        // Shows a level as a rounded percentage, for example 42.6 as "43%".
        text.text = string.Format("{0}%",Mathf.Round(gValue));
    }

    private void UpdateSliderText(Text text, string strValue)
    {
        text.text = strValue;
    }

    /// <summary>
    /// Picks the entry whose value is closest to the saved one, since a saved value need not match
    /// any stop exactly. With values 0.5, 1 and 2 and a target of 1.2, the differences are 0.7, 0.2
    /// and 0.8, so the slider is set to index 1. On a tie the strict comparison keeps the earlier
    /// entry.
    /// </summary>
    private void InitSlider(Slider slider, SliderValue[] aSlival, float gTarget)
    {
        slider.minValue = 0;
        slider.maxValue = aSlival.Length - 1;
        slider.wholeNumbers = true;
        int iEntry = -1;
        float gDiffMin = float.MaxValue;
        for (int i = 0; i < aSlival.Length; i++)
        {
            float gDiff = Mathf.Abs(aSlival[i].g - gTarget);
            if (gDiff < gDiffMin)
            {
                gDiffMin = gDiff;
                iEntry = i;
            }
        }
        slider.value = iEntry;
    }

    public void Close()
    {
        if (onClose != null)
            onClose();
    }

    public void MainMenu()
    {
        // When continuing from the title screen is not allowed, leaving needs confirmation;
        // onMainMenu then runs only from OnConfirmMainMenu with a "Yes" answer.
        if (!SWOLE.instance.allowContinueOnTitleScreen)
        {
            GameStateMachine.Push(new ConfirmState("End the demo?", "You won't be able to continue with this character!", "Yes", "No", OnConfirmMainMenu, false, false));
            return;
        }

        if (onMainMenu != null)
            onMainMenu();
    }

    private void OnConfirmMainMenu(bool f)
    {
        if (f)
        {
            if (onMainMenu != null)
                onMainMenu();
        }
    }

    public void Quit()
    {
        if (onQuit != null)
            onQuit();
    }

    public void Surrender()
    {
        if (onSurrender != null)
            onSurrender();
    }

    public void VideoOptions()
    {
        GameStateMachine.Push(new VideoOptionsState());
    }

    public void KeyboardOptions()
    {
        GameStateMachine.Push(new KeyboardOptionsState());
    }

    public void Credits()
    {
        ScriptContext.RunScript("options_credits", ScriptRunFlags.None, "ui_credits", null);
    }

    /// <summary>
    /// The slider passes its position, not a speed; the table turns it into the stored value and
    /// label. The label updates even during Awake.
    /// </summary>
    public void OnDialogSpeedChange(float gValue)
    {
        SliderValue sv = m_aSlivalDialog[Mathf.RoundToInt(gValue)];
        if (m_fAwake)
        {
            MPermaflags.dialogSpeed = sv.g;
            UISound.BUTTON_SELECT.Play();
        }
        UpdateSliderText(dialogSpeedText, sv.str);
    }

    public void OnCombatSpeedChange(float gValue)
    {
        SliderValue sv = m_aSlivalCombat[Mathf.RoundToInt(gValue)];
        if (m_fAwake)
        {
            MPermaflags.combatSpeed = sv.g;
            UISound.BUTTON_SELECT.Play();
        }
        UpdateSliderText(combatSpeedText, sv.str);

        // Changing combat speed can force combat audio off or release it.
        UpdateCombatAudioToggleForce();
    }

    public void OnHorseSpeedChange(float gValue)
    {
        SliderValue sv = m_aSlivalHorse[Mathf.RoundToInt(gValue)];
        if (m_fAwake)
        {
            MPermaflags.horseSpeed = sv.g;
            UISound.BUTTON_SELECT.Play();
        }
        UpdateSliderText(horseSpeedText, sv.str);
    }

    public void OnMasterLevelChange(float gValue)
    {
        if (m_fAwake)
        {
            // The permaflag receives a whole-number value so that it serializes correctly.
            MPermaflags.masterLevel = Mathf.RoundToInt(gValue);
        }
        UpdateSliderText(masterLevelText, gValue);
    }

    public void OnSfxLevelChange(float gValue)
    {
        if (m_fAwake)
        {
            // The permaflag receives a whole-number value so that it serializes correctly.
            MPermaflags.sfxLevel = Mathf.RoundToInt(gValue);
        }
        UpdateSliderText(sfxLevelText, gValue);
    }

    public void OnSfxLevelPointerUp()
    {
        if (m_fAwake)
        {
            UISound.SFX_TEST.Play();
        }
    }

    public void OnMusicLevelChange(float gValue)
    {
        if (m_fAwake)
        {
            // The permaflag receives a whole-number value so that it serializes correctly.
            MPermaflags.musicLevel = Mathf.RoundToInt(gValue);
        }
        UpdateSliderText(musicLevelText, gValue);
    }

    /// <summary>
    /// The argument is ignored and the toggle's own state is read instead.
    /// </summary>
    public void OnCombatAudioChange(bool fIgnored)
    {
        if (this.m_fCombatAudioForcedOff)
            return;
        if (m_fAwake)
        {
            UISound.BUTTON_SELECT.Play();
        }
        MPermaflags.combatAudioDisabled = !combatAudioToggle.isOn;
    }

    private void UpdateCombatAudioToggleForce()
    {
        // Combat speeds above 2, with a small margin so a stored 2 does not count, force combat
        // audio off and lock the toggle.
        if (MPermaflags.combatSpeed > 2.001f)
        {
            // The flag is set before isOn changes, so if that change reaches OnCombatAudioChange
            // it returns early and the saved preference survives.
            m_fCombatAudioForcedOff = true;
            combatAudioToggle.interactable = false;
            combatAudioToggle.isOn = false;
            combatAudioToggleLabel.color = combatAudioToggleLabelDisabledColor;
            if (combatAudioDisabledObject != null)
                combatAudioDisabledObject.SetActive(true);
        }
        else
        {
            // The flag is cleared first, then the toggle is restored from the saved preference, so
            // any write OnCombatAudioChange makes stores the same value.
            m_fCombatAudioForcedOff = false;
            combatAudioToggle.interactable = true;
            combatAudioToggle.isOn = !MPermaflags.combatAudioDisabled;
            combatAudioToggleLabel.color = combatAudioToggleLabelEnabledColor;
            if (combatAudioDisabledObject != null)
                combatAudioDisabledObject.SetActive(false);
        }
    }

    public void OnRumbleChange(bool fIgnored)
    {
        if (m_fAwake)
        {
            UISound.BUTTON_SELECT.Play();
        }
        MPermaflags.rumble = rumbleToggle.isOn;
        // Rumble is saved before notifying, so listeners and refreshed rows read the new value.
        NotifyOptionsChanged();
    }
}
