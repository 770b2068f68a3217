/*
 * Runs a scripted conversation window: while a script runs, OnCommand classifies each command,
 * counts options and queues a copy. When the run ends, PostRunScript either closes the dialog or
 * replays the queue through FHandleCommand, which builds faded-in content blocks and option
 * buttons. A clicked button only records its uid. The next Update passes that uid to OnButton,
 * which runs the target script state and restarts the cycle. Each frame, Update also handles
 * auto-scrolling, content fades, option input and control indicators. The nested DialogShowHider
 * fades the whole window in and out, and it destroys the content once the window is hidden.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements IScriptHandler so scripts can feed it commands. stype comes from the virtual StypeGet
/// in Awake, so a subclass such as EndCreditsDialog can change how PostRunScript decides to close.
/// </summary>
public class Dialog : MonoBehaviour, IScriptHandler
{
    /// <summary>
    /// Seconds on the Dialog clock for the whole window's alpha to go from 0 to 1 in
    /// DialogShowHider. At 60 frames per second each frame adds about 0.167, so a fade takes about
    /// six frames.
    /// </summary>
    private const float DIALOG_FADE_TIME = 0.1f;
    /// <summary>
    /// Every WolText under added content or options has its font size multiplied by this factor and
    /// truncated to int. For example, 20 becomes 25 and 18 becomes 22, because 22.5 truncates.
    /// </summary>
    private const float SWITCH_TEXT_SCALE = 1.25f;
    /// <summary>
    /// Width bounds for the stored width setting, applied in OnTrigger. A stored 1200 is clamped to
    /// 1000, and a stored 600 is clamped to 800.
    /// </summary>
    private const int MIN_DIALOG_WIDTH = 800;
    private const int MAX_DIALOG_WIDTH = 1000;
    private const int DEFAULT_DIALOG_WIDTH = 900;
    /// <summary>
    /// Game state key read with DEFAULT_DIALOG_WIDTH as the fallback when the key has no value.
    /// </summary>
    private const string KEY_DIALOG_WIDTH = "__dialog_width";
    /// <summary>
    /// Value of m_uidClicked that means no click is pending. OnButton also ignores any uid at or
    /// beyond the current record count.
    /// </summary>
    private const uint UID_INVALID = uint.MaxValue;

    // Template for what to do when "hit bottom of reasonable text box". Can be left null for none. But might be nice to see a little divider between screens
    [SerializeField] protected Transform cutoffTemplate;

    // Container that things are placed in
    [SerializeField] protected Transform contentParent;
    /// <summary>
    /// Holds option buttons and icon rows. Its CanvasGroup, if it has one, is dimmed and made
    /// non-interactable until the viewport has scrolled down to the options.
    /// </summary>
    [SerializeField] protected Transform optionParent;

    /// <summary>
    /// Optional. Every scroll calculation checks it for null, and without it the dialog never
    /// auto-scrolls.
    /// </summary>
    [SerializeField] private ScrollRect dialogScroll;

    /// <summary>
    /// The indicators below are turned on in UpdatePrompts only when each of their ancestors up to
    /// anyControlsAvailableIndicator is active.
    /// </summary>
    [SerializeField] private GameObject scrollAvailableIndicator;
    [SerializeField] private GameObject multipleOptionsAvailableIndicator;
    [SerializeField] private GameObject moreIndicator;
    [SerializeField] private GameObject anyControlsAvailableIndicator;

    // Templates for things to place into the content region
    [SerializeField] private OptionsContentBlock contentBlockPrefab;
    /// <summary>
    /// Used instead of contentBlockPrefab while m_fNoGutters is set by the NOGUTTERS command.
    /// </summary>
    [SerializeField] private OptionsContentBlock contentBlockNoGuttersPrefab;
    [SerializeField] private LayoutElement separatorPrefab;
    [SerializeField] private OptionSay sayPrefab;
    [SerializeField] private OptionSay sayCenteredPrefab;
    [SerializeField] private OptionSay sayLeftPrefab;
    [SerializeField] private OptionSay sayRightPrefab;
    /// <summary>
    /// The prefabs below are instantiated per command in FHandleCommand and wrapped in a content
    /// block by AddContent.
    /// </summary>
    [SerializeField] private OptionSayColumns sayColumnsPrefab;

    [SerializeField] private Text addStatPrefab;
    [SerializeField] private OptionsIconAndSay addSkillPrefab;
    [SerializeField] private OptionsIconAndSay removeSkillPrefab;
    [SerializeField] private OptionsIconAndSay progressSkillPrefab;
    [SerializeField] private OptionsLevelSkill levelSkillPrefab;
    [SerializeField] private OptionsIconAndSay addPerkPrefab;
    [SerializeField] private OptionsIconAndSay removePerkPrefab;
    [SerializeField] private OptionsIconAndSay addItemPrefab;
    [SerializeField] private OptionsIconAndSay mapUnlockPrefab;
    [SerializeField] private OptionsIconAndSay addEffectPrefab;
    [SerializeField] private OptionsIconAndSay showIconPrefab;

    /// <summary>
    /// Plain option prefab, also used for the OK button that PostRunScript adds to an inventory
    /// popup that has no options.
    /// </summary>
    [SerializeField] protected OptionButton optionPrefab;
    [SerializeField] private OptionButton greyOptionPrefab;
    [SerializeField] private OptionButton sayOptionPrefab;
    [SerializeField] private OptionButton greySayOptionPrefab;
    /// <summary>
    /// Used for ANYKEYOPTION; its anyKey flag lets any key press click it in UpdateOptions.
    /// </summary>
    [SerializeField] private OptionButton anyKeyOptionPrefab;

    [SerializeField] private OptionImage leftpicturePrefab;
    [SerializeField] private OptionImage rightpicturePrefab;
    [SerializeField] private OptionImage pictureOnTheLeftPrefab;
    [SerializeField] private OptionImage pictureOnTheRightPrefab;

    /// <summary>
    /// Moved to the left-middle edge of the focused button. contextCursorOther is used only in
    /// Popup mode, where it marks the second interactable button.
    /// </summary>
    public RectTransform contextCursor;
    public RectTransform contextCursorOther;

    [SerializeField] private GameObject debugObjectsRoot;
    /// <summary>
    /// When present, FHandleCommand fills these with the script and label of the command being
    /// replayed.
    /// </summary>
    [SerializeField] private Text debugScriptName;
    [SerializeField] private Text debugStateName;

    /// <summary>
    /// Most content blocks kept under contentParent before the oldest ones are removed in
    /// OcbAddBlock. The first trigger of each session replaces it with the DIALOG_CUTOFF expression
    /// from the ui_generic bucket, if that is set.
    /// </summary>
    public int maxContentChildren = 20;

    /// <summary>
    /// Decay rate in the exponential easing of UpdateScroll. Only its absolute value is used.
    /// </summary>
    [SerializeField] private float autoScrollSmooth = 0.9f;
    /// <summary>
    /// Smallest auto-scroll step per frame, so the final approach does not crawl. Overshoot is
    /// snapped back to the target.
    /// </summary>
    [SerializeField] private float autoScrollOffset = 1f;
    /// <summary>
    /// Auto-scroll speed cap in content units per scaled second. m_rdT scales time, so faster
    /// dialog speeds scroll faster.
    /// </summary>
    [SerializeField] private float autoScrollMaxSpeed = 500f;
    [SerializeField] private float gamepadScrollSpeed = 500f;
    /// <summary>
    /// Seconds for a queued CanvasGroup to fade from 0 to 1, before m_rdT scaling. A value below
    /// 1e-6 makes fades instant.
    /// </summary>
    [SerializeField] private float contentFadeTime = 0.3f;
    /// <summary>
    /// Format for spoken options. With the default, a label Hello becomes "Hello", including the
    /// quotes.
    /// </summary>
    [SerializeField] private string sayOptionFormat = "\"{0}\"";

    /// <summary>
    /// Context of the script the dialog serves. PostRunScript, IsRunning and OnButton compare it by
    /// reference, and when it is null RunScript closes the dialog instead of running anything.
    /// </summary>
    protected MEvalContext m_ectx;
    /// <summary>
    /// Script name recorded at each EnsureTriggered call and compared in FIsRunning.
    /// </summary>
    private string m_strScriptLast;
    /// <summary>
    /// True only while RunScript is inside its ScriptContext.RunScript call. PostRunScript uses it
    /// to know that a run with nothing queued came from a click and that the old options should go.
    /// </summary>
    private bool m_fIAmRunningAScript;
    /// <summary>
    /// Number of option and prompt commands accepted since the last clear. It is published to the
    /// script as numoptions, and when it is zero a plain dialog closes after the run.
    /// </summary>
    private int m_cOptionQueued;
    private SelectionManager m_selman;
    /// <summary>
    /// The current sprite and portrait for each side. A picture command clears that side's portrait
    /// and a portrait command clears its sprite, so at most one of each pair is set. AddContent
    /// applies them to new side blocks.
    /// </summary>
    private Sprite m_sprLeftLast;
    private Sprite m_sprRightLast;
    private string m_strLeftPortraitLast;
    private bool m_fInvertLeftPortraitLast;
    private string m_strRightPortraitLast;
    private bool m_fInvertRightPortraitLast;
    /// <summary>
    /// Icon row that ICONOPTION appends to. It is reset to null whenever another option is added,
    /// the screen is cleared or a script is started, so the next icon starts a new row.
    /// </summary>
    private Transform m_xfmIconRowCur;
    /// <summary>
    /// Set by DEFAULTOPTION and consumed by the next clickable option or icon, which becomes
    /// m_selDefaultOption. PostRunScript then selects it.
    /// </summary>
    private bool m_fNextOptionIsDefault;
    private Selectable m_selDefaultOption;
    protected bool m_fNoGutters;
    private ScrollState m_scrolls;
    /// <summary>
    /// Auto-scroll target, given as the position of the viewport's bottom edge measured from the
    /// top of the content. UpdateScroll clamps it to the range from hView to hContent.
    /// </summary>
    private float m_yAutoScroll;
    /// <summary>
    /// Bottom edge position last applied or observed. OnTrigger sets it to -1, and UpdatePrompts
    /// and UpdateCanvasFades read it.
    /// </summary>
    private float m_yBottomPrev;
    /// <summary>
    /// Content height seen in the last UpdateScroll. A change in it tells content growth apart from
    /// a user scroll.
    /// </summary>
    private float m_hPrev;
    /// <summary>
    /// Speed multiplier taken from the dialog speed setting. Values below 0.1 become 1, and values
    /// above 9.9 make scrolling and fades instant through isInstant.
    /// </summary>
    private float m_rdT;
    private bool m_fOverrideInstant;
    private TextAnchor m_taJustifyOriginal;
    /// <summary>
    /// m_ctrlgrp is the control legend group that was active when the dialog triggered.
    /// UpdatePrompts shows indicators only while that group is still active.
    /// </summary>
    private ControlLegendGroup m_clg;
    private int m_ctrlgrp;
    /// <summary>
    /// Clone of cutoffTemplate shown once old content has been removed. Cls and Depopulate destroy
    /// it.
    /// </summary>
    private Transform m_xfmCutoff;
    private CanvasGroup m_cgroupOptionParent;
    private CanvasGroup m_cgroupFadeDialog;
    private DialogShowHider m_dialogshowhider;

    /// <summary>
    /// Queued copies of the commands received during a script run. PostRunScript replays them in
    /// order once the run ends.
    /// </summary>
    private List<MCommand> m_aryCmdQueued = new List<MCommand>();
    /// <summary>
    /// Index in contentParent of the first child added by the current population. It is the scroll
    /// target after a run, and it is the most old blocks that trimming may remove.
    /// </summary>
    private int m_iXfmTopOfNewContent = -1;
    /// <summary>
    /// Pending scroll request, where -1 means none. An index below childCount scrolls that child's
    /// top into view, and an index equal to childCount scrolls to the bottom of the last child.
    /// </summary>
    private int m_iXfmAutoScroll = -1;
    /// <summary>
    /// CanvasGroups waiting to fade in. They are processed strictly in order, and UpdateCanvasFades
    /// hands any leftover alpha budget to the next one.
    /// </summary>
    private List<CanvasGroup> m_aryCgroupFadeIn = new List<CanvasGroup>();
    private State m_state = State.Nil;
    /// <summary>
    /// One record per clickable button, and the index in this list is the button's uid. It is
    /// cleared at trigger and on every button press.
    /// </summary>
    private List<ButtonRecord> m_aryButrec = new List<ButtonRecord>();
    private uint m_uidClicked = UID_INVALID;

    /// <summary>
    /// Work stack shared by all instances and reused across calls. StripRaycastTargets empties it
    /// before returning.
    /// </summary>
    private static Stack<Transform> s_stackXfmStripRaycastTargets = new Stack<Transform>();

    /// <summary>
    /// True when the INSTANT command is on or the speed multiplier is above 9.9. Scrolling then
    /// jumps straight to its target and every queued fade completes in the same frame.
    /// </summary>
    private bool isInstant
    {
        get
        {
            if (m_fOverrideInstant)
            {
                return true;
            }
            if (m_rdT > 9.9f)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps the vertical part of the content layout's current alignment and replaces only the
    /// horizontal part. For example, MiddleLeft set to Right becomes MiddleRight. None restores the
    /// alignment captured in Awake.
    /// </summary>
    private Justify justify
    {
        set
        {
            HorizontalOrVerticalLayoutGroup layout = contentParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
            // Without a layout group on contentParent, justification is silently ignored.
            if (layout == null)
            {
                return;
            }
            if (value == Justify.None)
            {
                layout.childAlignment = m_taJustifyOriginal;
                return;
            }
            switch (layout.childAlignment)
            {
            case TextAnchor.UpperLeft:
            case TextAnchor.UpperCenter:
            case TextAnchor.UpperRight:
                switch (value)
                {
                case Justify.Left:
                    layout.childAlignment = TextAnchor.UpperLeft;
                    break;
                case Justify.Center:
                    layout.childAlignment = TextAnchor.UpperCenter;
                    break;
                case Justify.Right:
                    layout.childAlignment = TextAnchor.UpperRight;
                    break;
                }
                break;
            case TextAnchor.MiddleLeft:
            case TextAnchor.MiddleCenter:
            case TextAnchor.MiddleRight:
                switch (value)
                {
                case Justify.Left:
                    layout.childAlignment = TextAnchor.MiddleLeft;
                    break;
                case Justify.Center:
                    layout.childAlignment = TextAnchor.MiddleCenter;
                    break;
                case Justify.Right:
                    layout.childAlignment = TextAnchor.MiddleRight;
                    break;
                }
                break;
            case TextAnchor.LowerLeft:
            case TextAnchor.LowerCenter:
            case TextAnchor.LowerRight:
                switch (value)
                {
                case Justify.Left:
                    layout.childAlignment = TextAnchor.LowerLeft;
                    break;
                case Justify.Center:
                    layout.childAlignment = TextAnchor.LowerCenter;
                    break;
                case Justify.Right:
                    layout.childAlignment = TextAnchor.LowerRight;
                    break;
                }
                break;
            }
        }
    }

    private void Awake()
    {
        // stype is set through the virtual StypeGet before registration. OnDestroy undoes the
        // registration.
        stype = StypeGet();
        ScriptContext.RegisterScriptHandler(this);
        if (cutoffTemplate != null)
        {
            // The template stays hidden; only clones made in OcbAddBlock are shown.
            cutoffTemplate.gameObject.SetActive(false);
        }
        HorizontalOrVerticalLayoutGroup layout = contentParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (layout != null)
        {
            // Captured so that justify None can restore the alignment set up in the scene.
            m_taJustifyOriginal = layout.childAlignment;
        }
        m_selman = new SelectionManager(null);
        // The selection manager does not act by itself. UpdateOptions reads its current selection,
        // and OnSelect scrolls the chosen option into view.
        m_selman.autoAction = false;
        m_selman.isDialog = true;
        m_selman.onSelect += OnSelect;
        m_cgroupOptionParent = optionParent.GetComponent<CanvasGroup>();
        m_cgroupFadeDialog = GetComponent<CanvasGroup>();
        if (m_cgroupFadeDialog != null)
        {
            // The window starts fully transparent, and DialogShowHider raises the alpha when
            // content appears.
            m_cgroupFadeDialog.alpha = 0;
        }
        SetDebugObjectsVisible(false);
        // Must come after m_selman and the canvas groups are assigned. Create runs one show/hide
        // step at once, which moves the state to Inactive, deactivates this GameObject and calls
        // Depopulate.
        m_dialogshowhider = DialogShowHider.Create(this);
    }

    private void OnDestroy()
    {
        ScriptContext.UnregisterScriptHandler(this);
    }

    /// <summary>
    /// m_clg is fetched here, so a SetControlLegendGroup call made before Start only records the
    /// group number.
    /// </summary>
    private void Start()
    {
        m_clg = GetComponent<ControlLegendGroup>();
    }

    /// <summary>
    /// Read and cleared by the next UpdateScroll, which treats it like a page-down key press.
    /// </summary>
    public void PageDown()
    {
        m_scrolls = ScrollState.More;
    }

    /// <summary>
    /// Selection changes from the selection manager arrive here, and the scroll view jumps so the
    /// selected option is visible.
    /// </summary>
    private void OnSelect(Selectable sel)
    {
        if (sel == null || dialogScroll == null)
        {
            return;
        }
        RectTransform rtSel = sel.transform as RectTransform;
        dialogScroll.JumpTo(rtSel);
    }

    private void SetState(State state)
    {
        if (m_state == state)
        {
            return;
        }
        m_state = state;
    }

    /// <summary>
    /// Measures positions from the top of the content. yBottom is where the viewport's bottom edge
    /// falls. With hContent 1000 and hView 400, hScrollable is 600, so a normalized position of 1
    /// (the top) gives yBottom 400 and 0 gives 1000.
    /// </summary>
    private void UpdateScroll()
    {
        float dt = ClockExtensions.Dt(Clock.Dialog);
        if (dialogScroll == null)
        {
            return;
        }

        float hView = ((RectTransform)dialogScroll.transform).sizeDelta.y;
        float hContent = dialogScroll.content.sizeDelta.y;
        float hScrollable = hContent - hView;
        float yBottom = hContent - hScrollable * dialogScroll.verticalNormalizedPosition;

        // A pending scroll request takes priority over keys, and it is valid only while its index
        // is in the range 0 to childCount.
        if (m_iXfmAutoScroll >= 0 && m_iXfmAutoScroll <= contentParent.childCount && contentParent.childCount > 0)
        {
            bool fToTop;
            RectTransform rtTarget;
            if (m_iXfmAutoScroll < contentParent.childCount)
            {
                // An index inside the children aligns that child's top edge with the viewport top.
                // An index equal to childCount targets the bottom of the last child.
                fToTop = true;
                rtTarget = contentParent.GetChild(m_iXfmAutoScroll) as RectTransform;
            }
            else
            {
                fToTop = false;
                rtTarget = contentParent.GetChild(contentParent.childCount - 1) as RectTransform;
            }
            m_iXfmAutoScroll = -1;
            if (rtTarget != null)
            {
                // The top-right corner (rect.max) or bottom-left corner (rect.min) of the target
                // is converted into content-local space.
                Vector3 pos = fToTop ? (Vector3)rtTarget.rect.max : (Vector3)rtTarget.rect.min;
                pos = dialogScroll.content.InverseTransformPoint(rtTarget.TransformPoint(pos));
                // pos.y minus yMin is the target's height above the content bottom. For a child
                // top 700 above the bottom, with hView 400 and hContent 1000, yTarget is 300 and
                // the target bottom is 700, so the child's top sits at the viewport top. A
                // negative yTarget, as for the last child's bottom, clamps to the content end.
                float yTarget = pos.y - dialogScroll.content.rect.yMin - hView;
                m_yAutoScroll = hContent - Mathf.Max(yTarget, 0);
            }
            else
            {
                // A child without a RectTransform falls back to scrolling to the very bottom.
                m_yAutoScroll = hContent;
            }
            SetState(State.AutoScroll);
        }
        else if (Controls.dialog.GetKeyDown(Key.Dialog_PageUp))
        {
            // Page up moves one viewport height up, but not past the top, where the bottom edge
            // equals hView.
            m_yAutoScroll = Mathf.Max(yBottom - hView, hView);
            SetState(State.AutoScroll);
        }
        else if (m_scrolls == ScrollState.More || Controls.dialog.GetKeyDown(Key.Dialog_PageDown))
        {
            m_scrolls = ScrollState.None;
            // Page down moves one viewport height down, but not past the content end.
            m_yAutoScroll = Mathf.Min(yBottom + hView, hContent);
            SetState(State.AutoScroll);
        }
        else if (Controls.dialog.GetKey(Key.Dialog_ScrollUp))
        {
            // Held scroll keys move the target rather than the current position, so holding a key
            // keeps extending a scroll already in progress.
            m_yAutoScroll = Mathf.Max(hView, m_yAutoScroll - gamepadScrollSpeed * dt);
            SetState(State.AutoScroll);
        }
        else if (Controls.dialog.GetKey(Key.Dialog_ScrollDown))
        {
            m_yAutoScroll = Mathf.Min(hContent, m_yAutoScroll + gamepadScrollSpeed * dt);
            SetState(State.AutoScroll);
        }
        else if (hContent == m_hPrev && Mathf.Abs(yBottom - m_yBottomPrev) > 1)
        {
            SetState(State.Idle);
        }

        if (m_state == State.AutoScroll)
        {
            m_yAutoScroll = Mathf.Clamp(m_yAutoScroll, hView, hContent);
            // Content that fits in the viewport cannot scroll, so the target is dropped.
            if (hContent <= hView)
            {
                m_yBottomPrev = hContent;
                SetState(State.Idle);
            }
            else if (isInstant)
            {
                m_yBottomPrev = m_yAutoScroll;
                SetState(State.Idle);
            }
            else
            {
                // The step is the remaining distance times exp(-|smooth|·dt), capped at
                // autoScrollMaxSpeed·dt. With 300 units left, smooth 0.9 and dt 1/60, dy is about
                // 295 but the cap allows about 8.3. At 5 units left, dy is about 4.9 and the frame
                // stops about 0.07 short. On the next frame the tiny dy is raised to
                // autoScrollOffset, overshoots and snaps to the target.
                float dtScaled = dt * m_rdT;
                float dy = (m_yAutoScroll - yBottom) * Mathf.Exp(-Mathf.Abs(autoScrollSmooth) * dtScaled);
                float yNew;
                float dyAbs = Mathf.Abs(dy);
                // A step under 0.01 units counts as arrival.
                if (dyAbs < 0.01f)
                {
                    yNew = m_yAutoScroll;
                    SetState(State.Idle);
                }
                else
                {
                    if (dyAbs < autoScrollOffset)
                    {
                        dy = autoScrollOffset * Mathf.Sign(dy);
                    }
                    float dyMax = autoScrollMaxSpeed * dtScaled;
                    yNew = yBottom + Mathf.Clamp(dy, -dyMax, dyMax);
                    // Snaps to the target whenever the step would cross it, in either direction,
                    // and ends the auto-scroll.
                    if (yBottom < m_yAutoScroll)
                    {
                        if (yNew >= m_yAutoScroll)
                        {
                            yNew = m_yAutoScroll;
                            SetState(State.Idle);
                        }
                    }
                    else if (yNew < m_yAutoScroll)
                    {
                        yNew = m_yAutoScroll;
                        SetState(State.Idle);
                    }
                }
                m_yBottomPrev = yNew;
            }
            // Converts the bottom edge back to a normalized position. With hContent 1000,
            // hScrollable 600 and a bottom edge of 700, the result is (1000 − 700) / 600 = 0.5.
            dialogScroll.verticalNormalizedPosition = Mathf.Clamp01((hContent - m_yBottomPrev) / hScrollable);
        }
        else
        {
            // Outside auto-scroll, the real position is tracked so the next auto-scroll starts
            // from where the user left it.
            m_yBottomPrev = yBottom;
        }
        m_hPrev = hContent;
    }

    /// <summary>
    /// Reads option input only when the caller reports a steady scroll and the option group is
    /// interactable, which means faded in past 0.8 and not dimmed. Otherwise both cursors are
    /// hidden.
    /// </summary>
    private void UpdateOptions(bool fCanAct)
    {
        if (fCanAct && (m_cgroupOptionParent == null || m_cgroupOptionParent.interactable))
        {
            m_selman.OnUpdate();
            // In Popup mode the first two interactable Buttons each get a cursor, and only buttons
            // that got a cursor are polled. The first answers to Interact and the second to
            // Dialog_SecondOption, and either one also answers to its own hotkey.
            if (stype == ScriptType.Popup)
            {
                int cButtons = 0;
                if (m_selman != null && m_selman.all != null)
                {
                    foreach (Selectable sel in m_selman.all)
                    {
                        if (sel == null || !sel.interactable)
                        {
                            continue;
                        }
                        Button btn = sel as Button;
                        if (btn == null)
                        {
                            continue;
                        }
                        RectTransform rtCursor = cButtons == 0 ? contextCursor : cButtons == 1 ? contextCursorOther : null;
                        if (rtCursor != null)
                        {
                            RectTransform rtSel = sel.transform as RectTransform;
                            Rect rect = rtSel.rect;
                            rtCursor.position = rtSel.TransformPoint(new Vector2(rect.min.x, rect.center.y));
                            rtCursor.gameObject.SetActive(true);
                            // A listener that fires records a uid, so once one button has fired
                            // this frame, the buttons after it are not polled.
                            if (m_uidClicked == UID_INVALID)
                            {
                                if (Controls.dialog.GetKeyDown(cButtons == 0 ? Key.Interact : Key.Dialog_SecondOption))
                                {
                                    btn.onClick.Invoke();
                                }
                                else
                                {
                                    OptionButton option = btn as OptionButton;
                                    if (option != null && option.wasHotkeyPressed)
                                    {
                                        option.onClick.Invoke();
                                    }
                                }
                            }
                        }
                        cButtons++;
                    }
                }
                if (cButtons < 1 && contextCursor != null)
                {
                    contextCursor.gameObject.SetActive(false);
                }
                if (cButtons < 2 && contextCursorOther != null)
                {
                    contextCursorOther.gameObject.SetActive(false);
                }
            }
            else
            {
                // Outside Popup mode, the single cursor follows the selection manager's current
                // selection.
                Selectable selCur = m_selman.current;
                if (contextCursor != null)
                {
                    if (selCur != null)
                    {
                        RectTransform rtSel = selCur.transform as RectTransform;
                        Rect rect = rtSel.rect;
                        contextCursor.position = rtSel.TransformPoint(new Vector2(rect.min.x, rect.center.y));
                        contextCursor.gameObject.SetActive(true);
                    }
                    else
                    {
                        contextCursor.gameObject.SetActive(false);
                    }
                }
                if (contextCursorOther != null)
                {
                    contextCursorOther.gameObject.SetActive(false);
                }
                if (m_uidClicked == UID_INVALID)
                {
                    // Scans interactable selectables in order, and the first match wins. For
                    // OptionButtons the order is any-key options on any key, then hotkeys, then
                    // Interact on the current selection. The scan also tracks whether exactly one
                    // OptionButton exists, which enables the single-option shortcut below.
                    Key keySelect = Key.Interact;
                    bool fSingle = true;
                    OptionButton optionSingle = null;
                    Button btnClick = null;
                    foreach (Selectable sel in m_selman.all)
                    {
                        if (sel == null || !sel.interactable)
                        {
                            continue;
                        }
                        OptionButton option = sel as OptionButton;
                        if (option != null)
                        {
                            if (fSingle)
                            {
                                if (optionSingle != null)
                                {
                                    fSingle = false;
                                    optionSingle = null;
                                }
                                else
                                {
                                    optionSingle = option;
                                }
                            }
                            if (option.anyKey)
                            {
                                if (Controls.dialog.anyKeyDown)
                                {
                                    btnClick = option;
                                    break;
                                }
                            }
                            else if (option.wasHotkeyPressed)
                            {
                                btnClick = option;
                                break;
                            }
                            if (sel != selCur || !Controls.dialog.GetKeyDown(keySelect))
                            {
                                continue;
                            }
                            btnClick = option;
                            break;
                        }
                        // Reached only for selectables that are not OptionButtons. If the current
                        // selection is a plain Button, the single-option shortcut is disabled, and
                        // Interact clicks it once the scan reaches it.
                        Button btnCur = selCur as Button;
                        if (btnCur != null)
                        {
                            fSingle = false;
                            if (sel == selCur && Controls.dialog.GetKeyDown(keySelect))
                            {
                                btnClick = btnCur;
                            }
                        }
                    }
                    if (btnClick != null)
                    {
                        btnClick.onClick.Invoke();
                    }
                    else if (optionSingle != null && !optionSingle.popup)
                    {
                        if (Controls.dialog.GetKeycodeDown(KeyCode.Return) || Controls.dialog.GetKeycodeDown(KeyCode.KeypadEnter) || Controls.dialog.GetKeycodeDown(KeyCode.Space) || Controls.dialog.GetKeyDown(Key.Interact))
                        {
                            optionSingle.onClick.Invoke();
                        }
                    }
                }
            }
            // Button listeners only record a uid, and the script runs here after the input scan.
            // The uid is cleared before OnButton, so a click recorded during that script run
            // survives to a later frame.
            if (m_uidClicked != UID_INVALID)
            {
                uint uid = m_uidClicked;
                m_uidClicked = UID_INVALID;
                OnButton(uid);
            }
            return;
        }

        if (contextCursor != null)
        {
            contextCursor.gameObject.SetActive(false);
        }
        if (contextCursorOther != null)
        {
            contextCursorOther.gameObject.SetActive(false);
        }
    }

    protected virtual void Update()
    {
        // The dialog does nothing until triggered, and a paused Dialog clock freezes scrolling,
        // fades and input.
        if (!isTriggered)
        {
            return;
        }
        SetDebugObjectsVisible(true);
        if (ClockExtensions.IsPaused(Clock.Dialog))
        {
            return;
        }
        // Options react only when this frame's scroll moved the normalized position by less than
        // 0.001, so buttons passing under the cursor during an auto-scroll cannot be activated.
        // The order matters: fades read the m_yBottomPrev and m_hPrev values that UpdateScroll has
        // just written.
        float yNormPrev = dialogScroll != null ? dialogScroll.verticalNormalizedPosition : 0;
        UpdateScroll();
        UpdateCanvasFades();
        float yNorm = dialogScroll != null ? dialogScroll.verticalNormalizedPosition : 0;
        bool fScrollSteady = Mathf.Abs(yNormPrev - yNorm) < 0.001f;
        UpdateOptions(fScrollSteady);
        UpdatePrompts();
    }

    private void UpdatePrompts()
    {
        bool fScroll = false;
        bool fMultipleOptions = false;
        bool fMore = false;
        // Indicators are worked out only while this dialog's control legend group is active;
        // otherwise all of them are turned off.
        if (ControlLegend.activeGroup == m_ctrlgrp)
        {
            int cInteractable = 0;
            foreach (Selectable sel in m_selman.all)
            {
                if (sel != null && sel.interactable)
                {
                    cInteractable++;
                }
            }
            fMultipleOptions = cInteractable > 1;
            // More content lies below when the viewport bottom is over 5 units above the content
            // end and no auto-scroll is carrying it there.
            if (m_yBottomPrev < m_hPrev - 5 && m_state != State.AutoScroll)
            {
                fMore = true;
            }
            if (dialogScroll != null)
            {
                float hView = ((RectTransform)dialogScroll.transform).sizeDelta.y;
                float hContent = dialogScroll.content.sizeDelta.y;
                if (hView < hContent - 5)
                {
                    fScroll = true;
                }
            }
        }

        bool fAnyControls = false;
        // Walks up from the indicator's parent. The indicator counts as shown only if every
        // ancestor up to the shared anyControlsAvailableIndicator, or up to the root, is active. A
        // shown indicator also switches the shared container on. The container's own active state
        // is not checked, because it is what gets enabled.
        bool FIndicatorShown(GameObject objIndicator, bool fShow)
        {
            if (!fShow)
            {
                return false;
            }
            for (Transform xfm = objIndicator.transform.parent; ; xfm = xfm.parent)
            {
                if (xfm == null || xfm.gameObject == anyControlsAvailableIndicator)
                {
                    fAnyControls = true;
                    return true;
                }
                if (!xfm.gameObject.activeSelf)
                {
                    return false;
                }
            }
        }

        if (scrollAvailableIndicator != null)
        {
            scrollAvailableIndicator.SetActive(FIndicatorShown(scrollAvailableIndicator, fScroll));
        }
        if (multipleOptionsAvailableIndicator != null)
        {
            multipleOptionsAvailableIndicator.SetActive(FIndicatorShown(multipleOptionsAvailableIndicator, fMultipleOptions));
        }
        if (moreIndicator != null)
        {
            moreIndicator.SetActive(FIndicatorShown(moreIndicator, fMore));
        }
        if (anyControlsAvailableIndicator != null)
        {
            anyControlsAvailableIndicator.SetActive(fAnyControls);
        }
    }

    /// <summary>
    /// Spends one alpha budget per frame, dt·m_rdT / contentFadeTime, across the fade queue in
    /// order. With 0.3 s and 60 frames per second the budget is about 0.056. A group at 0.98 uses
    /// 0.02 and leaves the queue, and the remaining 0.036 goes to the next group. When instant, the
    /// budget is Count + 1, which finishes every group with budget left over.
    /// </summary>
    private void UpdateCanvasFades()
    {
        float dt = ClockExtensions.Dt(Clock.Dialog);
        dt *= m_rdT;
        float dAlpha = isInstant || contentFadeTime < 1e-06f ? m_aryCgroupFadeIn.Count + 1 : dt / contentFadeTime;
        while (m_aryCgroupFadeIn.Count > 0 && dAlpha > 0)
        {
            CanvasGroup cgroup = m_aryCgroupFadeIn[0];
            float alpha = cgroup.alpha;
            if (alpha + dAlpha < 1)
            {
                cgroup.alpha = alpha + dAlpha;
                dAlpha = 0;
                // Content becomes clickable once its alpha passes 0.8, before the fade has
                // finished.
                if (cgroup.alpha > 0.8f)
                {
                    cgroup.interactable = true;
                }
                break;
            }
            dAlpha -= 1 - alpha;
            cgroup.alpha = 1;
            cgroup.interactable = true;
            m_aryCgroupFadeIn.RemoveAt(0);
        }

        // Only budget left after all content has faded drives the options group. It is shown at
        // full alpha once the viewport bottom reaches the content end, or reaches the point where
        // the options' top lines up with the viewport top, minus a 5-unit tolerance. Otherwise it
        // is dimmed to 0.5.
        if (dAlpha > 0 && m_cgroupOptionParent != null)
        {
            float yOptionsVisible = m_hPrev;
            if (dialogScroll != null)
            {
                RectTransform rtOptions = optionParent as RectTransform;
                RectTransform rtContent = dialogScroll.content;
                float yOptionsTop = rtContent.InverseTransformPoint(rtOptions.TransformPoint(rtOptions.rect.max)).y - rtContent.rect.yMin - dialogScroll.viewport.rect.height;
                yOptionsVisible = Mathf.Min(yOptionsVisible, m_hPrev - yOptionsTop);
            }
            yOptionsVisible -= 5;
            float alphaTarget = m_yBottomPrev < yOptionsVisible ? 0.5f : 1f;
            float alpha = m_cgroupOptionParent.alpha;
            if (alpha > alphaTarget)
            {
                alpha -= dAlpha;
                if (alpha < alphaTarget)
                {
                    alpha = alphaTarget;
                }
                // A group that is dimming loses interactability at once. A brightening group
                // regains it only above 0.8, so options dimmed to 0.5 ignore input.
                m_cgroupOptionParent.interactable = false;
            }
            else
            {
                alpha += dAlpha;
                if (alpha > alphaTarget)
                {
                    alpha = alphaTarget;
                }
                m_cgroupOptionParent.interactable = alpha > 0.8f;
            }
            m_cgroupOptionParent.alpha = alpha;
        }
    }

    private void SetDebugObjectsVisible(bool fVisible)
    {
        if (debugObjectsRoot != null)
        {
            debugObjectsRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Any of these prompt states on the game state stack counts as an open option, as does any
    /// active, interactable selectable. OnPostRunScript closes the dialog when this is false.
    /// </summary>
    public bool hasOptions
    {
        get
        {
            if (GameStateMachine.HasState("prompt"))
            {
                return true;
            }
            if (GameStateMachine.HasState("dialinput"))
            {
                return true;
            }
            if (GameStateMachine.HasState("prompticons"))
            {
                return true;
            }
            if (GameStateMachine.HasState("confirm"))
            {
                return true;
            }
            if (m_selman != null && m_selman.all != null)
            {
                foreach (Selectable sel in m_selman.all)
                {
                    if (sel != null && sel.IsActive() && sel.interactable)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// DialogShowHider polls this to decide whether to fade the window in or out. It becomes false
    /// as soon as the dialog is untriggered, even though the children remain until Depopulate runs.
    /// </summary>
    public bool hasContentOrOptions
    {
        get
        {
            return isTriggered && (contentParent.childCount > 0 || optionParent.childCount > 0);
        }
    }

    /// <summary>
    /// EnsureTriggered calls this on every content add, but it does its work only before
    /// isTriggered is set, so width and speed are read once per session. A stored width of 1200
    /// becomes 1000, and a speed of 0 becomes 1.
    /// </summary>
    protected virtual void OnTrigger()
    {
        if (isTriggered)
        {
            return;
        }
        RectTransform rtDialog = transform as RectTransform;
        int width = MEvalContext.GetInt((speedstr)KEY_DIALOG_WIDTH, DEFAULT_DIALOG_WIDTH, false);
        width = Mathf.Clamp(width, MIN_DIALOG_WIDTH, MAX_DIALOG_WIDTH);
        rtDialog.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        m_rdT = MPermaflags.dialogSpeed;
        if (m_rdT < 0.1f)
        {
            m_rdT = 1;
        }
        // The -1 bottom edge and zero height reset the scroll tracking for the new session, and
        // the view starts at the top.
        m_yBottomPrev = -1;
        m_hPrev = 0;
        if (dialogScroll != null)
        {
            dialogScroll.verticalNormalizedPosition = 1;
        }
    }

    /// <summary>
    /// Called by EndDialog before isTriggered is cleared, so overrides still see the dialog as
    /// triggered. The gutter setting does not carry into the next session.
    /// </summary>
    protected virtual void OnUntrigger()
    {
        if (isTriggered)
        {
            m_fNoGutters = false;
        }
    }

    public bool isTriggered { get; private set; }

    /// <summary>
    /// Always returns true.
    /// </summary>
    public bool allowChangeHandler
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// The context is dropped before EndDialog, and queued commands are discarded even when the
    /// dialog was not triggered.
    /// </summary>
    public void Close()
    {
        if (isTriggered)
        {
            m_ectx = null;
            EndDialog();
        }
        ClearQueuedCommands();
    }

    public string StrDescription()
    {
        return "conversation type " + stype.ToString();
    }

    /// <summary>
    /// Presses a uniformly chosen recorded button at once through OnButton, bypassing the deferred
    /// click. A close-dialog record can be chosen, which closes the window. Returns the index, or
    /// -1 when untriggered or when no records exist.
    /// </summary>
    public int RandomButton()
    {
        if (!isTriggered)
        {
            return -1;
        }
        if (m_aryButrec == null || m_aryButrec.Count == 0)
        {
            return -1;
        }
        int iButton = UnityEngine.Random.Range(0, m_aryButrec.Count);
        OnButton((uint)iButton);
        return iButton;
    }

    /// <summary>
    /// Every content or option add goes through here. The context and script name are updated on
    /// each call, so they follow the latest caller. Only the first call of a session pushes
    /// DialogState, captures the control legend group, clears the button records and reads the
    /// cutoff.
    /// </summary>
    private void EnsureTriggered(MEvalContext ectx)
    {
        m_ectx = ectx;
        m_strScriptLast = ectx.sciRoot.script;
        OnTrigger();
        if (isTriggered)
        {
            return;
        }
        isTriggered = true;
        GameStateMachine.Push(new DialogState(this));
        SetControlLegendGroup(ControlLegend.activeGroup);
        m_uidClicked = UID_INVALID;
        m_aryButrec.Clear();
        MBucket bucket = ModelManager.GetBucket("ui_generic");
        if (bucket != null)
        {
            string strCutoff = bucket.GetString((speedstr)"DIALOG_CUTOFF", null, false);
            if (!string.IsNullOrEmpty(strCutoff))
            {
                // The cutoff is evaluated as an expression without a context. A missing or empty
                // value keeps the current maxContentChildren.
                maxContentChildren = MExpression.EvaluateNoContext((speedstr)strCutoff);
            }
        }
    }

    /// <summary>
    /// Stores the group and applies it to the ControlLegendGroup when one exists. Before Start,
    /// m_clg is still null, so only the number is kept.
    /// </summary>
    private void SetControlLegendGroup(int ctrlgrp)
    {
        m_ctrlgrp = ctrlgrp;
        if (m_clg != null)
        {
            m_clg.SetGroup(m_ctrlgrp);
        }
    }

    /// <summary>
    /// The per-run state is reset on every call, but teardown runs once per session. Content is not
    /// destroyed here: hasContentOrOptions turns false, and DialogShowHider fades out and
    /// depopulates once the window is hidden.
    /// </summary>
    protected void EndDialog()
    {
        OnUntrigger();
        m_ectx = null;
        m_strScriptLast = null;
        m_fOverrideInstant = false;
        if (!isTriggered)
        {
            return;
        }
        isTriggered = false;
        OptionsContentBlock.ClearPortraitCache();
        SetDebugObjectsVisible(false);
        if (anyControlsAvailableIndicator != null)
        {
            anyControlsAvailableIndicator.SetActive(false);
        }
        if (multipleOptionsAvailableIndicator != null)
        {
            multipleOptionsAvailableIndicator.SetActive(false);
        }
        if (moreIndicator != null)
        {
            moreIndicator.SetActive(false);
        }
        if (scrollAvailableIndicator != null)
        {
            scrollAvailableIndicator.SetActive(false);
        }
        if (contextCursor != null)
        {
            contextCursor.gameObject.SetActive(false);
        }
        if (contextCursorOther != null)
        {
            contextCursorOther.gameObject.SetActive(false);
        }
        // Pops DialogState together with the states the state machine treats as its children.
        GameStateMachine.TryPopWithChildren(DialogState.NAME);
    }

    private void ClearQueuedCommands()
    {
        m_aryCmdQueued.Clear();
        m_cOptionQueued = 0;
    }

    /// <summary>
    /// Full reset used when the window hides: portraits, pictures, justification, default selection
    /// and the selection manager's scan, as well as all children. Cls keeps the portraits,
    /// justification and selection.
    /// </summary>
    protected void Depopulate()
    {
        m_sprLeftLast = null;
        m_sprRightLast = null;
        m_strLeftPortraitLast = null;
        m_fInvertLeftPortraitLast = false;
        m_strRightPortraitLast = null;
        m_fInvertRightPortraitLast = false;
        m_xfmIconRowCur = null;
        justify = Justify.None;
        DestroyChildren(contentParent);
        DestroyChildren(optionParent);
        optionParent.gameObject.SetActive(false);
        m_aryCgroupFadeIn.Clear();
        m_selDefaultOption = null;
        if (m_xfmCutoff != null)
        {
            DestroyChild(m_xfmCutoff);
            m_xfmCutoff = null;
        }
        m_selman.Setup(null);
    }

    /// <summary>
    /// Clears both panels for the CLS and CLEAR commands but keeps the per-side portraits, so later
    /// lines on a side still show their speaker.
    /// </summary>
    protected void Cls()
    {
        m_xfmIconRowCur = null;
        DestroyChildren(contentParent);
        DestroyChildren(optionParent);
        optionParent.gameObject.SetActive(false);
        m_aryCgroupFadeIn.Clear();
        if (m_xfmCutoff != null)
        {
            DestroyChild(m_xfmCutoff);
            m_xfmCutoff = null;
        }
    }

    /// <summary>
    /// Destroy only takes effect at the end of the frame, so each child is also detached by
    /// DestroyChild. That makes childCount drop at once; without it this loop would never end.
    /// </summary>
    private void DestroyChildren(Transform xfmParent)
    {
        while (xfmParent.childCount > 0)
        {
            DestroyChild(xfmParent.GetChild(xfmParent.childCount - 1));
        }
    }

    private void DestroyChild(Transform xfm)
    {
        Destroy(xfm.gameObject);
        xfm.SetParent(null, false);
    }

    /// <summary>
    /// The icon row is reset so options from the new run start a fresh row. A missing context
    /// closes the dialog instead of running. An internal failure also closes it.
    /// </summary>
    private void RunScript(string strScript, string strState)
    {
        m_xfmIconRowCur = null;
        if (m_ectx == null)
        {
            Close();
            return;
        }
        m_fIAmRunningAScript = true;
        using (Lc.LcStringCombo2("Calling ").Add(strScript).Add(".").Add(strState).Add(" from a dialog option"))
        {
            if (ScriptContext.RunScript(m_ectx, strScript, strState) == Result.FailInternal)
            {
                Close();
            }
        }
        m_fIAmRunningAScript = false;
    }

    /// <summary>
    /// Decides whether the run ends the dialog. A Popup closes only when a teleport is pending. An
    /// inventory popup or the end credits close on Exit or FailInternal. Every other type closes
    /// when no option was queued, or on Exit or FailInternal. A closing run from another context
    /// only drops the queue and leaves this dialog open.
    /// </summary>
    public void PostRunScript(MEvalContext ectx, Result res)
    {
        bool fClose = false;
        switch (stype)
        {
        case ScriptType.Popup:
            if (Waa.isGoingToTeleport)
            {
                fClose = true;
            }
            break;
        case ScriptType.InventoryPopup:
        case ScriptType.EndCredits:
            if (res == Result.Exit || res == Result.FailInternal)
            {
                fClose = true;
            }
            break;
        default:
            if (m_cOptionQueued == 0)
            {
                fClose = true;
            }
            else if (res == Result.Exit || res == Result.FailInternal)
            {
                fClose = true;
            }
            break;
        }
        if (fClose)
        {
            if (m_ectx == ectx || m_ectx == null)
            {
                Close();
                return;
            }
            ClearQueuedCommands();
            return;
        }

        // Snapshot taken before ClearQueuedCommands zeroes the count. The inventory popup check
        // below needs the value from this run.
        int cOptionQueued = m_cOptionQueued;
        if (m_aryCmdQueued.Count > 0)
        {
            // New content starts at the current child count. This is both the later scroll target
            // and the limit on how many old blocks may be trimmed.
            m_iXfmTopOfNewContent = contentParent.childCount;
            // An untriggered dialog may still hold leftovers from a session that is fading out, so
            // everything is wiped. A live dialog keeps its content as history and loses only the
            // previous options.
            if (!isTriggered)
            {
                Depopulate();
            }
            else
            {
                DestroyChildren(optionParent);
            }
            using (Lc.LcStringCombo2("populating ").Add(stype).Add(" after script"))
            {
                foreach (MCommand cmd in m_aryCmdQueued)
                {
                    using (Lc.FuncOf<MCommand>(new MLog.StrGetContext(MCommand.StrDescribeCommand), cmd))
                    {
                        FHandleCommand(ectx, cmd);
                    }
                }
            }
            ClearQueuedCommands();
        }
        else if (m_ectx != null && m_ectx.rootThreadUid == ectx.rootThreadUid && m_fIAmRunningAScript)
        {
            DestroyChildren(optionParent);
        }

        m_fNextOptionIsDefault = false;
        // The remaining steps apply only when the finishing run shares the dialog's root thread.
        // Otherwise a pending default selection is dropped.
        if (!isTriggered || m_ectx == null || m_ectx.rootThreadUid != ectx.rootThreadUid)
        {
            m_selDefaultOption = null;
            return;
        }

        // An inventory popup whose run queued no options gets an OK button mapped to a
        // close-dialog record, so the player can always dismiss it.
        if (stype == ScriptType.InventoryPopup && cOptionQueued == 0)
        {
            OptionButton optionOk = AddButton(m_ectx, optionPrefab, "ok", "lookup:ui_inventorylabels.popup_default_button", null, false, null);
            uint uidCloseInvpopup = UidAddCloseDialogButton();
            optionOk.onClick.AddListener(() => OnClickButton(uidCloseInvpopup));
        }

        // New options begin fully transparent and non-interactable. They are queued behind the
        // content fades, so they appear after the text.
        if (optionParent.childCount > 0)
        {
            optionParent.gameObject.SetActive(true);
            if (m_cgroupOptionParent != null)
            {
                m_aryCgroupFadeIn.Add(m_cgroupOptionParent);
                m_cgroupOptionParent.alpha = 0;
                m_cgroupOptionParent.interactable = false;
            }
        }
        else
        {
            optionParent.gameObject.SetActive(false);
        }

        // Runs one show/hide step now, which can reactivate the dialog's GameObject before the
        // selection manager scans optionParent.
        m_dialogshowhider.ForceUpdate();
        m_selman.Setup(optionParent.gameObject);

        // With a keyboard, interactable options get hotkey indices 0, 1, 2… in selection-manager
        // order, and greyed ones get -1. For example, options [A, greyed B, C] become 0, -1 and 1.
        // Without a keyboard every index is -1.
        int cInteractable = 0;
        bool fHasKeyboard = SWOLE.HAS_KEYBOARD;
        foreach (Selectable sel in m_selman.all)
        {
            if (sel == null)
            {
                continue;
            }
            OptionButton option = sel as OptionButton;
            if (option == null)
            {
                continue;
            }
            if (option.interactable)
            {
                option.hotkeyIndex = fHasKeyboard ? cInteractable : -1;
                cInteractable++;
            }
            else
            {
                option.hotkeyIndex = -1;
            }
        }

        // Tells each interactable option whether it is the only one.
        bool fOnlyOption = cInteractable == 1;
        foreach (Selectable sel in m_selman.all)
        {
            if (sel == null || !sel.interactable)
            {
                continue;
            }
            OptionButton option = sel as OptionButton;
            if (option != null)
            {
                option.isOnlyOption = option.interactable && fOnlyOption;
            }
        }

        // Selected without notification, so OnSelect does not jump the scroll before the
        // auto-scroll to new content.
        if (m_selDefaultOption != null)
        {
            m_selman.SetSelectedNoNotify(m_selDefaultOption);
            m_selDefaultOption = null;
        }
        OnPostRunScript(res);
    }

    /// <summary>
    /// Closes the dialog when the context is gone, the run exited or failed, or no options remain
    /// open. Otherwise it pads any trailing portrait block to full portrait height and asks
    /// UpdateScroll to bring the top of the new content into view. A -1 index leaves the scroll
    /// alone.
    /// </summary>
    protected virtual void OnPostRunScript(Result res)
    {
        if (m_ectx == null || res == Result.Exit || res == Result.FailInternal || !hasOptions)
        {
            Close();
            return;
        }
        m_ectx.SetFlag(ScriptRunFlags.RefreshWaa, true);
        EnsureInvisibleSeparatorIfPreviousPortrait(OptionsContentBlock.Side.Left);
        EnsureInvisibleSeparatorIfPreviousPortrait(OptionsContentBlock.Side.Right);
        m_scrolls = ScrollState.ToTransform;
        m_iXfmAutoScroll = m_iXfmTopOfNewContent;
    }

    /// <summary>
    /// Splits a trailing bracketed reason off a label. For example, "Open door [locked]" gives the
    /// label "Open door" and the reason "[locked]", brackets kept. Only whitespace may follow the
    /// ']'. A '[' at index 0 is not searched, so a label like "[x]" stays whole. An empty label
    /// passes through with no reason.
    /// </summary>
    private static speedstr StrSplitWhy(speedstr strLabel, out speedstr strWhy)
    {
        if (speedstr.IsNullOrEmpty(strLabel))
        {
            strWhy = (speedstr)(string)null;
            return strLabel;
        }
        int i = strLabel.Length - 1;
        while (true)
        {
            char ch = strLabel[i];
            if (ch == ']')
            {
                break;
            }
            if (i <= 0 || !char.IsWhiteSpace(ch))
            {
                strWhy = (speedstr)(string)null;
                return strLabel;
            }
            i--;
        }
        for (i--; i > 0; i--)
        {
            if (strLabel[i] == '[')
            {
                strWhy = strLabel.Substring(i).Trim();
                strLabel = strLabel.Substring(0, i).Trim();
                return strLabel;
            }
        }
        strWhy = (speedstr)(string)null;
        return strLabel;
    }

    /// <summary>
    /// Splits "script.state" at the first dot. For example, "shop.enter" gives ("shop", "enter"),
    /// and "a.b.c" gives ("a", "b.c"). With no dot, or a dot at the start or end, the whole string
    /// is a state in the context's current script, so ".enter" stays ".enter".
    /// </summary>
    private static void GetScriptAndState(MEvalContext ectx, string strTarget, out string strScript, out string strState)
    {
        int iDot = strTarget.IndexOf('.');
        if (iDot > 0 && iDot < strTarget.Length - 1)
        {
            strScript = strTarget.Substring(0, iDot);
            strState = strTarget.Substring(iDot + 1);
            return;
        }
        strScript = ectx.sciContext.script;
        strState = strTarget;
    }

    public ScriptType stype { get; protected set; }

    public bool IsRunning(string strScript, UnityEngine.Object objRef)
    {
        return FIsRunning(strScript, objRef);
    }

    /// <summary>
    /// Matches only the exact context object the dialog is serving, and only while triggered.
    /// </summary>
    public bool IsRunning(MEvalContext ectx)
    {
        if (!isTriggered)
        {
            return false;
        }
        if (m_ectx != ectx)
        {
            return false;
        }
        return true;
    }

    protected virtual ScriptType StypeGet()
    {
        return ScriptType.Dialog;
    }

    /// <summary>
    /// Compares script names only. objRef plays no part here, and an override may use it.
    /// </summary>
    protected virtual bool FIsRunning(string strScript, UnityEngine.Object objRef)
    {
        if (!isTriggered)
        {
            return false;
        }
        if (m_strScriptLast != strScript)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Called while a script runs. Returns false for commands this dialog does not handle. Option
    /// and prompt commands raise the option count. Once-options whose state key is already set are
    /// dropped. CLS and CLEAR wipe the screen and the queue at once, INSTANT applies immediately,
    /// and ADDAVAILABLESKILL is accepted but never queued or shown.
    /// </summary>
    public bool OnCommand(MEvalContext ectx, MCommand cmd)
    {
        bool fHandled = true;
        bool fSkipQueue = false;
        switch (cmd.op)
        {
        case MCommand.Op.ADDAVAILABLESKILL:
            fSkipQueue = true;
            break;
        case MCommand.Op.OPTION:
        case MCommand.Op.SAYOPTION:
        case MCommand.Op.GREYOPTION:
        case MCommand.Op.GRAYOPTION:
        case MCommand.Op.GREYSAYOPTION:
        case MCommand.Op.GRAYSAYOPTION:
        case MCommand.Op.ANYKEYOPTION:
        case MCommand.Op.ICONOPTION:
            m_cOptionQueued++;
            break;
        case MCommand.Op.OPTION_ONCE:
        case MCommand.Op.SAYOPTION_ONCE:
        case MCommand.Op.GREYOPTION_ONCE:
        case MCommand.Op.GRAYOPTION_ONCE:
        case MCommand.Op.GREYSAYOPTION_ONCE:
        case MCommand.Op.GRAYSAYOPTION_ONCE:
            if (MEvalContext.GetStateBool((speedstr)cmd.StrOptionOnceKey()))
            {
                fSkipQueue = true;
                break;
            }
            m_cOptionQueued++;
            break;
        case MCommand.Op.PROMPT:
        case MCommand.Op.PROMPTDIALS:
        case MCommand.Op.PROMPTLIST:
        case MCommand.Op.PROMPTYESNO:
        case MCommand.Op.PROMPTOKAY:
            m_cOptionQueued++;
            break;
        case MCommand.Op.CLEAR:
        case MCommand.Op.CLS:
            Cls();
            ClearQueuedCommands();
            fSkipQueue = true;
            break;
        case MCommand.Op.INSTANT:
            m_fOverrideInstant = cmd.argCount > 0 ? cmd.FArg(0) : true;
            fSkipQueue = true;
            break;
        case MCommand.Op.NOGUTTERS:
        case MCommand.Op.JUSTIFY:
        case MCommand.Op.ICONOPTIONROW:
        case MCommand.Op.DEFAULTOPTION:
        case MCommand.Op.SAY:
        case MCommand.Op.SAYCENTER:
        case MCommand.Op.SAYCENTERED:
        case MCommand.Op.SAYCOLUMN:
        case MCommand.Op.SAYCOLUMNS:
        case MCommand.Op.LEFTSAY:
        case MCommand.Op.RIGHTSAY:
        case MCommand.Op.SAYLEFT:
        case MCommand.Op.SAYRIGHT:
        case MCommand.Op.LEFTSPEAK:
        case MCommand.Op.RIGHTSPEAK:
        case MCommand.Op.SPEAKLEFT:
        case MCommand.Op.SPEAKRIGHT:
        case MCommand.Op.PICTURE:
        case MCommand.Op.LEFTPICTURE:
        case MCommand.Op.RIGHTPICTURE:
        case MCommand.Op.PICTURELEFT:
        case MCommand.Op.PICTURERIGHT:
        case MCommand.Op.PICTUREROW:
        case MCommand.Op.LEFTPORTRAIT:
        case MCommand.Op.RIGHTPORTRAIT:
        case MCommand.Op.SETCREDITSPOSITION:
        case MCommand.Op.ADDEFFECT:
        case MCommand.Op.ADDITEM:
        case MCommand.Op.SHOWICON:
        case MCommand.Op.ADDSKILL:
        case MCommand.Op.REMOVESKILL:
            break;
        default:
            fHandled = false;
            break;
        }

        if (fHandled)
        {
            // numoptions is updated after every handled command, so a script can read how many
            // options it has queued so far.
            ectx.SetState((speedstr)"numoptions", m_cOptionQueued);
            if (!fSkipQueue)
            {
                MCommand cmdQueued = cmd.CmdQueuify();
                switch (cmdQueued.op)
                {
                case MCommand.Op.ADDITEM:
                    // The item argument is fixed to the inventory id that was last added when the
                    // command ran, not when the queue is replayed.
                    cmdQueued.ReplaceArg(0, (speedstr)MPlayer.instance.strInvidLastAdded);
                    break;
                case MCommand.Op.SHOWICON:
                    // A namespace icon is resolved now and its arguments are rewritten to icon,
                    // name and tooltip. A second argument goes through StrArgSay with the
                    // namespace name. The rewritten command always has three arguments, so at
                    // replay FHandleCommand skips its one-argument namespace lookup and uses the
                    // raw values.
                    if (cmd.argCount > 0 && cmd.argCount <= 2 && MEvalContext.FTryGetNamespace(cmdQueued.StrArg(0), false, out MData data))
                    {
                        speedstr strIcon = (speedstr)data.GetString((speedstr)"icon", null, false);
                        speedstr strName = (speedstr)data.GetString((speedstr)"name", data.id, false);
                        speedstr strTooltip = (speedstr)data.StrDescribe();
                        cmdQueued.ReplaceArg(0, strIcon);
                        if (cmd.argCount > 1)
                        {
                            strName = (speedstr)cmd.StrArgSay((string)strName);
                            cmdQueued.ReplaceArg(1, strName);
                        }
                        else
                        {
                            cmdQueued.AddArg(strName);
                        }
                        cmdQueued.AddArg(strTooltip);
                    }
                    break;
                }
                m_aryCmdQueued.Add(cmdQueued);
            }
        }
        return fHandled;
    }

    /// <summary>
    /// Replays one queued command into UI objects. It is called only from PostRunScript and returns
    /// false for operations it does not build.
    /// </summary>
    private bool FHandleCommand(MEvalContext ectx, MCommand cmd)
    {
        bool fHandled = true;
        if (debugScriptName != null)
        {
            debugScriptName.text = ectx.sciContext.script;
        }
        if (debugStateName != null)
        {
            debugStateName.text = ectx.sciContext.label;
        }

        switch (cmd.op)
        {
        // Acts only on an EndCreditsDialog. The first argument naming a scene element or a world
        // element becomes the anchor; world elements use floatheight as y. Any other argument is
        // evaluated as the next x, y or z offset, and arguments beyond three are ignored. For
        // example, ["door", "0", "50"] gives the door's position plus (0, 50, 0).
        case MCommand.Op.SETCREDITSPOSITION:
            {
                EndCreditsDialog dialogCredits = this as EndCreditsDialog;
                if (dialogCredits == null)
                {
                    break;
                }
                bool fFoundAnchor = false;
                Vector3 posAnchor = Vector3.zero;
                Vector3 posOffset = Vector3.zero;
                int iAxis = 0;
                for (int iArg = 0, cArg = cmd.argCount; iArg < cArg; iArg++)
                {
                    string strArg = (string)cmd.StrArg(iArg);
                    if (!fFoundAnchor)
                    {
                        Element element = ectx.ElementFind((speedstr)strArg);
                        if (element != null)
                        {
                            posAnchor = element.positionTransform.position;
                            fFoundAnchor = true;
                            continue;
                        }
                        if (Waa.instance != null && Waa.instance.waa != null)
                        {
                            MWaa.MElement melement = Waa.instance.waa.ElementForId((speedstr)strArg);
                            if (melement != null)
                            {
                                fFoundAnchor = true;
                                posAnchor.x = melement.GetInt((speedstr)"x", 0, false);
                                posAnchor.y = melement.GetInt((speedstr)"floatheight", 0, false);
                                posAnchor.z = melement.GetInt((speedstr)"z", 0, false);
                                continue;
                            }
                        }
                    }
                    if (iAxis < 3)
                    {
                        posOffset[iAxis] = (float)MExpression.Evaluate((speedstr)strArg);
                        iAxis++;
                    }
                }
                dialogCredits.SetPositioning(posAnchor + posOffset);
                break;
            }
        // A leading integer sets the spacing, default 10. The remaining arguments are
        // comma-separated sprite names, and missing sprites are skipped. Scale is
        // referencePixelsPerUnit / 200, so at 100 a 256×128 sprite is laid out at 128×64.
        case MCommand.Op.PICTUREROW:
            {
                if (cmd.argCount == 0)
                {
                    break;
                }
                int iArgFirst = 0;
                int spacing;
                if (ExtensionMethods.TryParseInt((string)cmd.StrArg(0), out spacing))
                {
                    iArgFirst++;
                }
                else
                {
                    spacing = 10;
                }
                GameObject objRow = new GameObject("picturerow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                HorizontalLayoutGroup layoutRow = objRow.GetComponent<HorizontalLayoutGroup>();
                layoutRow.childAlignment = TextAnchor.UpperCenter;
                layoutRow.spacing = spacing;
                layoutRow.childControlWidth = true;
                layoutRow.childControlHeight = true;
                layoutRow.childScaleWidth = true;
                layoutRow.childScaleHeight = true;
                layoutRow.childForceExpandWidth = false;
                layoutRow.childForceExpandHeight = false;
                objRow.GetComponent<LayoutElement>().flexibleWidth = 1;
                Transform xfmRow = objRow.transform;
                float scale = 1;
                CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
                if (scaler != null)
                {
                    scale = scaler.referencePixelsPerUnit / 200f;
                }
                for (int iArg = iArgFirst; iArg < cmd.argCount; iArg++)
                {
                    speedstr strArg = cmd.StrArg(iArg);
                    foreach (speedstr strSprite in strArg.Split(','))
                    {
                        Sprite spr = SpriteLoader.SpriteDontCareForName((string)strSprite, -1f);
                        if (spr == null)
                        {
                            continue;
                        }
                        GameObject objPicture = new GameObject((string)strSprite, typeof(Image), typeof(LayoutElement));
                        objPicture.GetComponent<Image>().sprite = spr;
                        LayoutElement elPicture = objPicture.GetComponent<LayoutElement>();
                        Rect rect = spr.rect;
                        elPicture.preferredWidth = rect.width * scale;
                        elPicture.preferredHeight = rect.height * scale;
                        objPicture.transform.SetParent(xfmRow, true);
                    }
                }
                AddContent(ectx, layoutRow, OptionsContentBlock.Side.None);
                break;
            }
        // PICTURE adds a stand-alone image block. The side variants only record the sprite, which
        // the next say on that side shows. A second argument of "right" moves any variant to the
        // right side. A missing sprite clears that side's picture.
        case MCommand.Op.PICTURE:
        case MCommand.Op.LEFTPICTURE:
        case MCommand.Op.RIGHTPICTURE:
        case MCommand.Op.PICTURELEFT:
        case MCommand.Op.PICTURERIGHT:
            {
                if (cmd.argCount == 0)
                {
                    break;
                }
                string strPicture = (string)cmd.StrArg(0);
                bool fRight = cmd.op == MCommand.Op.RIGHTPICTURE || cmd.op == MCommand.Op.PICTURERIGHT;
                if (cmd.argCount > 1 && (string)cmd.StrArg(1) == "right")
                {
                    fRight = true;
                }
                Sprite spr = SpriteLoader.SpriteDontCareForName(strPicture, -1f);
                if (cmd.op == MCommand.Op.PICTURE)
                {
                    if (spr != null)
                    {
                        float scale = 1;
                        CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
                        if (scaler != null)
                        {
                            scale = scaler.referencePixelsPerUnit / 200f;
                        }
                        Rect rect = spr.rect;
                        // The parent takes the full width and the image's height. The image keeps
                        // a new RectTransform's default centered anchors, so it sits in the
                        // middle.
                        GameObject objParent = new GameObject("picture_parent", typeof(RectTransform), typeof(LayoutElement));
                        LayoutElement elParent = objParent.GetComponent<LayoutElement>();
                        elParent.flexibleWidth = 1;
                        elParent.preferredHeight = rect.height * scale;
                        GameObject objPicture = new GameObject("picture", typeof(RectTransform), typeof(Image));
                        objPicture.GetComponent<Image>().sprite = spr;
                        RectTransform rtPicture = objPicture.GetComponent<RectTransform>();
                        rtPicture.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.width * scale);
                        rtPicture.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.height * scale);
                        rtPicture.SetParent(objParent.transform, false);
                        AddContent(ectx, elParent, OptionsContentBlock.Side.None);
                    }
                }
                else if (fRight)
                {
                    m_sprRightLast = spr;
                    m_strRightPortraitLast = null;
                    m_fInvertRightPortraitLast = false;
                }
                else
                {
                    m_sprLeftLast = spr;
                    m_strLeftPortraitLast = null;
                    m_fInvertLeftPortraitLast = false;
                }
                break;
            }
        // A portrait name, then "invert" anywhere among the later arguments, mirrors it. Setting a
        // portrait clears that side's picture.
        case MCommand.Op.LEFTPORTRAIT:
        case MCommand.Op.RIGHTPORTRAIT:
            {
                if (cmd.argCount == 0)
                {
                    break;
                }
                string strPortrait = (string)cmd.StrArg(0);
                bool fInvert = false;
                for (int iArg = 1; iArg < cmd.argCount; iArg++)
                {
                    if ((string)cmd.StrArg(iArg) == "invert")
                    {
                        fInvert = true;
                    }
                }
                if (cmd.op == MCommand.Op.LEFTPORTRAIT)
                {
                    m_strLeftPortraitLast = strPortrait;
                    m_fInvertLeftPortraitLast = fInvert;
                    m_sprLeftLast = null;
                }
                else
                {
                    m_strRightPortraitLast = strPortrait;
                    m_fInvertRightPortraitLast = fInvert;
                    m_sprRightLast = null;
                }
                break;
            }
        // With more than one argument the first names the font. The side block takes the current
        // left portrait or picture.
        case MCommand.Op.LEFTSAY:
        case MCommand.Op.SAYLEFT:
        case MCommand.Op.LEFTSPEAK:
        case MCommand.Op.SPEAKLEFT:
            {
                OptionSay say = Instantiate(sayLeftPrefab);
                say.text = cmd.StrArgSay(" ");
                if (cmd.argCount > 1)
                {
                    say.SetFont((string)cmd.StrArg(0));
                }
                AddContent(ectx, say, OptionsContentBlock.Side.Left);
                break;
            }
        case MCommand.Op.RIGHTSAY:
        case MCommand.Op.SAYRIGHT:
        case MCommand.Op.RIGHTSPEAK:
        case MCommand.Op.SPEAKRIGHT:
            {
                OptionSay say = Instantiate(sayRightPrefab);
                say.text = cmd.StrArgSay(" ");
                if (cmd.argCount > 1)
                {
                    say.SetFont((string)cmd.StrArg(0));
                }
                AddContent(ectx, say, OptionsContentBlock.Side.Right);
                break;
            }
        case MCommand.Op.SAY:
        case MCommand.Op.SAYCENTER:
        case MCommand.Op.SAYCENTERED:
            {
                // SAY uses the plain prefab; both centered spellings use the centered one.
                OptionSay say = Instantiate(cmd.op == MCommand.Op.SAY ? sayPrefab : sayCenteredPrefab);
                say.text = cmd.StrArgSay(" ");
                if (cmd.argCount > 1)
                {
                    say.SetFont((string)cmd.StrArg(0));
                }
                AddContent(ectx, say, OptionsContentBlock.Side.None);
                break;
            }
        case MCommand.Op.SAYCOLUMN:
        case MCommand.Op.SAYCOLUMNS:
            {
                OptionSayColumns sayColumns = Instantiate(sayColumnsPrefab);
                sayColumns.SetText(cmd.StrArgSay(" "));
                if (cmd.argCount > 1)
                {
                    sayColumns.SetFont((string)cmd.StrArg(0));
                }
                AddContent(ectx, sayColumns, OptionsContentBlock.Side.None);
                break;
            }
        // An unknown skill still shows a line with a placeholder. Perks use their own prefab.
        case MCommand.Op.ADDSKILL:
            {
                if (cmd.argCount < 1)
                {
                    break;
                }
                MSkill skill = ModelManager.GetSkill((string)cmd.StrArg(0));
                OptionsIconAndSay iconSay;
                if (skill == null)
                {
                    iconSay = Instantiate(addSkillPrefab);
                    iconSay.textInsert = "[unknown skill " + (string)cmd.StrArg(0) + "]";
                }
                else
                {
                    iconSay = Instantiate(skill.isPerk ? addPerkPrefab : addSkillPrefab);
                    iconSay.textInsert = (string)Madlib.Str((speedstr)skill.name) + (cmd.op == MCommand.Op.ADDAVAILABLESKILL ? "(available)" : "");
                    string strIcon = skill.StrIcon();
                    if (strIcon != null)
                    {
                        iconSay.icon = SpriteLoader.SpriteDontCareForName(strIcon, -1f);
                    }
                    iconSay.tooltipText = skill.StrDescAdd();
                }
                AddContent(ectx, iconSay, OptionsContentBlock.Side.None);
                break;
            }
        case MCommand.Op.REMOVESKILL:
            {
                if (cmd.argCount < 1)
                {
                    break;
                }
                // The perk prefab is chosen only for a known perk. Unknown skills fall back to the
                // skill prefab with a placeholder name.
                MSkill skill = ModelManager.GetSkill((string)cmd.StrArg(0));
                OptionsIconAndSay iconSay;
                if (skill != null && skill.isPerk)
                {
                    iconSay = Instantiate(removePerkPrefab);
                }
                else
                {
                    iconSay = Instantiate(removeSkillPrefab);
                }
                if (skill != null)
                {
                    iconSay.textInsert = (string)Madlib.Str((speedstr)skill.name);
                    string strIcon = skill.StrIcon();
                    if (!string.IsNullOrEmpty(strIcon))
                    {
                        iconSay.icon = SpriteLoader.SpriteDontCareForName(strIcon, -1f);
                    }
                }
                else
                {
                    iconSay.textInsert = "[unknown skill " + (string)cmd.StrArg(0) + "]";
                }
                AddContent(ectx, iconSay, OptionsContentBlock.Side.None);
                break;
            }
        // Shows nothing when the inventory id is not in the player's items. A count other than 1
        // switches to the alternate text with both name and count.
        case MCommand.Op.ADDITEM:
            {
                if (cmd.argCount < 1)
                {
                    break;
                }
                int invid = cmd.NArg(0);
                MItem item;
                if (MPlayer.instance.items.TryGetValue(invid, out item) && item != null)
                {
                    OptionsIconAndSay iconSay = Instantiate(addItemPrefab);
                    string strName = (string)Madlib.Str((speedstr)item.name);
                    int count = cmd.argCount > 1 ? cmd.NArg(1) : 1;
                    if (count == 1)
                    {
                        iconSay.textInsert = strName;
                    }
                    else
                    {
                        iconSay.SetAlternateInserts(new object[] { strName, count });
                    }
                    string strIcon = item.GetString((speedstr)"icon", null, false);
                    if (strIcon != null)
                    {
                        iconSay.icon = SpriteLoader.SpriteDontCareForName(strIcon, -1f);
                    }
                    iconSay.tooltipText = item.StrFullDescription();
                    AddContent(ectx, iconSay, OptionsContentBlock.Side.None);
                }
                break;
            }
        // An effect the player does not have still shows, with a placeholder name and no icon.
        case MCommand.Op.ADDEFFECT:
            {
                if (cmd.argCount < 1)
                {
                    break;
                }
                OptionsIconAndSay iconSay = Instantiate(addEffectPrefab);
                string strEffect = (string)cmd.StrArg(0);
                MEffect effect;
                if (!MPlayer.instance.effects.TryGetValue(strEffect, out effect) || effect == null)
                {
                    iconSay.textInsert = "[unknown effect " + strEffect + "]";
                }
                else
                {
                    iconSay.textInsert = (string)Madlib.Str((speedstr)effect.name);
                    iconSay.icon = SpriteLoader.SpriteDontCareForName(effect.GetString((speedstr)"icon", null, false), -1f);
                    iconSay.tooltipText = effect.StrDescAdd();
                }
                AddContent(ectx, iconSay, OptionsContentBlock.Side.None);
                break;
            }
        case MCommand.Op.SHOWICON:
            {
                if (cmd.argCount == 0)
                {
                    break;
                }
                speedstr strIcon = (speedstr)(string)null;
                speedstr strName = (speedstr)(string)null;
                speedstr strTooltip = (speedstr)(string)null;
                MData data;
                // The namespace lookup applies only to a single argument. When it yields nothing,
                // the raw arguments are read as icon, name and tooltip.
                if (cmd.argCount == 1 && MEvalContext.FTryGetNamespace(cmd.StrArg(0), true, out data))
                {
                    strIcon = (speedstr)data.GetString((speedstr)"icon", null, false);
                    strName = (speedstr)data.GetString((speedstr)"name", data.id, false);
                    strTooltip = (speedstr)data.StrDescribe();
                }
                if (speedstr.IsNull(strIcon) && speedstr.IsNull(strName) && speedstr.IsNull(strTooltip))
                {
                    strIcon = cmd.StrArgRaw(0);
                    strName = cmd.argCount > 1 ? cmd.StrArgRaw(1) : (speedstr)(string)null;
                    strTooltip = cmd.argCount > 2 ? cmd.StrArgRaw(2) : (speedstr)(string)null;
                }
                Sprite spr = SpriteLoader.SpriteDontCareForName((string)strIcon, -1f);
                OptionsIconAndSay iconSay = Instantiate(showIconPrefab);
                iconSay.icon = spr;
                iconSay.textInsert = (string)strName;
                iconSay.tooltipText = (string)strTooltip;
                AddContent(ectx, iconSay, OptionsContentBlock.Side.None);
                break;
            }
        case MCommand.Op.ICONOPTIONROW:
            StartIconRow(ectx);
            break;
        // Needs at least a target and an icon. With more than three arguments the third becomes
        // lastoption; otherwise the icon name does. With more than two arguments StrArgSay
        // supplies the tooltip. A missing sprite adds nothing, although OnCommand has already
        // counted the option.
        case MCommand.Op.ICONOPTION:
            {
                if (cmd.argCount < 2)
                {
                    break;
                }
                speedstr strTarget = cmd.StrArg(0);
                speedstr strIcon = cmd.StrArg(1);
                speedstr strLastOption = cmd.argCount > 3 ? cmd.StrArg(2) : strIcon;
                speedstr strTooltip = (speedstr)(cmd.argCount > 2 ? cmd.StrArgSay(" ") : null);
                float scale = 1;
                CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
                if (scaler != null)
                {
                    scale = scaler.referencePixelsPerUnit / 200f;
                }
                Sprite spr = SpriteLoader.SpriteDontCareForName((string)strIcon, -1f);
                if (spr == null)
                {
                    break;
                }
                GameObject objIcon = new GameObject((string)strIcon, typeof(Image), typeof(Button), typeof(LayoutElement));
                Transform xfmIcon = objIcon.transform;
                objIcon.GetComponent<Image>().sprite = spr;
                LayoutElement elIcon = objIcon.GetComponent<LayoutElement>();
                Rect rect = spr.rect;
                elIcon.preferredWidth = rect.width * scale;
                elIcon.preferredHeight = rect.height * scale;
                if (!string.IsNullOrEmpty((string)strTooltip))
                {
                    // The tooltip is carried by a Link stretched over the whole icon.
                    // StripRaycastTargets leaves Link graphics hittable, so hovering still works.
                    GameObject objLink = new GameObject("link", typeof(Link));
                    RectTransform rtLink = objLink.transform as RectTransform;
                    rtLink.anchorMin = Vector2.zero;
                    rtLink.anchorMax = Vector2.one;
                    rtLink.offsetMin = Vector2.zero;
                    rtLink.offsetMax = Vector2.zero;
                    rtLink.SetParent(xfmIcon, false);
                    objLink.GetComponent<Link>().href = "literal:" + (string)strTooltip;
                }
                string strScript, strState;
                GetScriptAndState(ectx, (string)strTarget, out strScript, out strState);
                Button btn = objIcon.GetComponent<Button>();
                btn.transition = Selectable.Transition.None;
                uint uidButton = UidAddButton(strScript, strState, (string)strLastOption, cmd.op);
                btn.onClick.AddListener(() => OnClickButton(uidButton));
                // Icons join the current row, and a row is started when none is open.
                if (m_xfmIconRowCur == null)
                {
                    StartIconRow(ectx);
                }
                xfmIcon.SetParent(m_xfmIconRowCur, false);
                if (m_fNextOptionIsDefault)
                {
                    m_fNextOptionIsDefault = false;
                    m_selDefaultOption = btn;
                }
                break;
            }
        case MCommand.Op.DEFAULTOPTION:
            // Marks the next clickable option or icon as the initial selection. Greyed options do
            // not consume the mark.
            m_fNextOptionIsDefault = true;
            break;
        case MCommand.Op.OPTION:
        case MCommand.Op.SAYOPTION:
        case MCommand.Op.GREYOPTION:
        case MCommand.Op.GRAYOPTION:
        case MCommand.Op.GREYSAYOPTION:
        case MCommand.Op.GRAYSAYOPTION:
        case MCommand.Op.ANYKEYOPTION:
        case MCommand.Op.OPTION_ONCE:
        case MCommand.Op.SAYOPTION_ONCE:
        case MCommand.Op.GREYOPTION_ONCE:
        case MCommand.Op.GRAYOPTION_ONCE:
        case MCommand.Op.GREYSAYOPTION_ONCE:
        case MCommand.Op.GRAYSAYOPTION_ONCE:
            {
                if (cmd.argCount < 1)
                {
                    break;
                }
                string strOnceKey = null;
                switch (cmd.op)
                {
                case MCommand.Op.OPTION_ONCE:
                case MCommand.Op.SAYOPTION_ONCE:
                case MCommand.Op.GREYOPTION_ONCE:
                case MCommand.Op.GRAYOPTION_ONCE:
                case MCommand.Op.GREYSAYOPTION_ONCE:
                case MCommand.Op.GRAYSAYOPTION_ONCE:
                    strOnceKey = cmd.StrOptionOnceKey();
                    break;
                }
                string strTarget = (string)cmd.StrArg(0);
                speedstr strLabel;
                // The label falls back to "[blank button]". An ANYKEYOPTION with only a target
                // gets an empty label.
                if (cmd.argCount > 1 || cmd.op != MCommand.Op.ANYKEYOPTION)
                {
                    strLabel = (speedstr)cmd.StrArgSay("[blank button]");
                }
                else
                {
                    strLabel = (speedstr)"";
                }
                speedstr strWhy;
                strLabel = StrSplitWhy(strLabel, out strWhy);
                int iArg = 1;
                int iArgLast = cmd.argCount - 1;
                MFont font = null;
                // Only when at least three arguments exist can argument 1 name a font; if it does,
                // it is consumed.
                if (iArg < iArgLast)
                {
                    font = MFont.Find((string)cmd.StrArg(1));
                    if (font != null)
                    {
                        iArg++;
                    }
                }
                MCommand.Op op = cmd.op;
                // For plain or spoken options, an argument left before the last one is a
                // condition, and a false condition greys the option. For example, with [target,
                // condition, label], argument 1 is first tried as a font and then evaluated as the
                // condition.
                if ((op == MCommand.Op.OPTION || op == MCommand.Op.SAYOPTION || op == MCommand.Op.OPTION_ONCE || op == MCommand.Op.SAYOPTION_ONCE) && iArg < iArgLast)
                {
                    if (!cmd.FArg(iArg))
                    {
                        switch (op)
                        {
                        case MCommand.Op.OPTION:
                            op = MCommand.Op.GRAYOPTION;
                            break;
                        case MCommand.Op.OPTION_ONCE:
                            op = MCommand.Op.GRAYOPTION_ONCE;
                            break;
                        case MCommand.Op.SAYOPTION:
                            op = MCommand.Op.GRAYSAYOPTION;
                            break;
                        case MCommand.Op.SAYOPTION_ONCE:
                            op = MCommand.Op.GRAYSAYOPTION_ONCE;
                            break;
                        }
                    }
                }
                // lastoption records the label before sayOptionFormat adds the quotes.
                string strLastOption = (string)strLabel;
                OptionButton btnPrefab;
                bool fClickable = true;
                switch (op)
                {
                case MCommand.Op.SAYOPTION:
                case MCommand.Op.SAYOPTION_ONCE:
                    btnPrefab = sayOptionPrefab;
                    strLabel = (speedstr)string.Format(sayOptionFormat, strLabel);
                    break;
                case MCommand.Op.GREYSAYOPTION:
                case MCommand.Op.GRAYSAYOPTION:
                case MCommand.Op.GREYSAYOPTION_ONCE:
                case MCommand.Op.GRAYSAYOPTION_ONCE:
                    btnPrefab = greySayOptionPrefab;
                    strLabel = (speedstr)string.Format(sayOptionFormat, strLabel);
                    fClickable = false;
                    break;
                case MCommand.Op.GREYOPTION:
                case MCommand.Op.GRAYOPTION:
                case MCommand.Op.GREYOPTION_ONCE:
                case MCommand.Op.GRAYOPTION_ONCE:
                    btnPrefab = greyOptionPrefab;
                    fClickable = false;
                    break;
                case MCommand.Op.ANYKEYOPTION:
                    btnPrefab = anyKeyOptionPrefab;
                    break;
                default:
                    btnPrefab = optionPrefab;
                    break;
                }
                string strScript;
                // The target is split, and strTarget is reused to hold just the state name. That
                // state also names the button.
                GetScriptAndState(ectx, strTarget, out strScript, out strTarget);
                OptionButton option = AddButton(ectx, btnPrefab, strTarget, (string)strLabel, (string)strWhy, cmd.op == MCommand.Op.ANYKEYOPTION, font);
                // Greyed options get no record and no listener, so they cannot be clicked or
                // become the default.
                if (option != null && fClickable)
                {
                    uint uidOption = UidAddButton(strScript, strTarget, strLastOption, cmd.op);
                    if (!string.IsNullOrEmpty(strOnceKey))
                    {
                        // A click sets the once key, so OnCommand drops this option on later runs.
                        option.onClick.AddListener(() =>
                        {
                            ectx.SetState((speedstr)strOnceKey, true);
                            OnClickButton(uidOption);
                        });
                    }
                    else
                    {
                        option.onClick.AddListener(() => OnClickButton(uidOption));
                    }
                    if (m_fNextOptionIsDefault)
                    {
                        m_fNextOptionIsDefault = false;
                        m_selDefaultOption = option;
                    }
                }
                break;
            }
        case MCommand.Op.CLEAR:
        case MCommand.Op.CLS:
            Cls();
            break;
        case MCommand.Op.PROMPT:
            {
                // Ignored while a text prompt is already open or with fewer than four arguments.
                // The hint is taken only when more than four are given. The typed text is stored
                // in promptvalue before the deferred click runs the target.
                if (GameStateMachine.HasState("prompt") || cmd.argCount < 4)
                {
                    break;
                }
                EnsureTriggered(ectx);
                string strTitle = (string)cmd.StrArg(0);
                string strTarget = (string)cmd.StrArg(1);
                string strDefault = (string)cmd.StrArg(2);
                string strHint = cmd.argCount > 4 ? (string)cmd.StrArg(3) : null;
                string strText = cmd.StrArgSay(" ");
                string strScript;
                GetScriptAndState(ectx, strTarget, out strScript, out strTarget);
                uint uidResponse = UidAddButton(strScript, strTarget, null, cmd.op);
                GameStateMachine.Push(new TextInputState(strTitle, strDefault, strHint, strText, strResponse =>
                {
                    ectx.SetState((speedstr)"promptvalue", (speedstr)strResponse);
                    OnClickButton(uidResponse);
                }, true));
                break;
            }
        case MCommand.Op.PROMPTLIST:
            {
                // Needs five to seven arguments. An empty response removes promptvalue instead of
                // setting it.
                if (GameStateMachine.HasState("prompticons") || cmd.argCount < 5 || cmd.argCount > 7)
                {
                    break;
                }
                EnsureTriggered(ectx);
                string strTarget = (string)cmd.StrArg(3);
                string strScript;
                GetScriptAndState(ectx, strTarget, out strScript, out strTarget);
                uint uid = UidAddButton(strScript, strTarget, null, cmd.op);
                GameStateMachine.Push(new PromptIconListState((string)cmd.StrArg(0), (string)cmd.StrArgRaw(1), (string)cmd.StrArgRaw(2), cmd.argCount > 5 ? (string)cmd.StrArg(4) : null, cmd.argCount > 6 ? (string)cmd.StrArg(5) : null, cmd.StrArgSay(" "), strResponse =>
                {
                    if (string.IsNullOrEmpty(strResponse))
                    {
                        ectx.RemoveStateInstance((speedstr)"promptvalue");
                    }
                    else
                    {
                        ectx.SetState((speedstr)"promptvalue", (speedstr)strResponse);
                    }
                    OnClickButton(uid);
                }));
                break;
            }
        case MCommand.Op.PROMPTDIALS:
            {
                if (GameStateMachine.HasState("dialinput") || cmd.argCount < 1)
                {
                    break;
                }
                // Allows 1 to 20 dials. Dial values are stored 1-based, so a dial at index 0 sets
                // dialvalue1 to 1.
                int cDials = cmd.NArg(1);
                if (cDials < 1 || cDials > 20)
                {
                    break;
                }
                string strTitle = (string)cmd.StrArg(0);
                string strTarget = (string)cmd.StrArg(2);
                string strHint = cmd.argCount < 4 ? null : (string)cmd.StrArg(3);
                string strText = cmd.StrArgSay(" ");
                string strScript;
                GetScriptAndState(ectx, strTarget, out strScript, out strTarget);
                EnsureTriggered(ectx);
                uint uid = UidAddButton(strScript, strTarget, null, cmd.op);
                GameStateMachine.Push(new DialInputState(strTitle, cDials, strHint, strText, (strResponse, aDial) =>
                {
                    ectx.SetState((speedstr)"promptvalue", (speedstr)strResponse);
                    if (aDial != null)
                    {
                        for (int iDial = 0; iDial < aDial.Length; iDial++)
                        {
                            ectx.SetState((speedstr)("dialvalue" + (iDial + 1).ToString()), aDial[iDial] + 1);
                        }
                    }
                    OnClickButton(uid);
                }));
                break;
            }
        case MCommand.Op.PROMPTYESNO:
            {
                // Needs exactly five arguments: target, title, yes, no and text. promptvalue
                // becomes "1" or "0".
                if (cmd.argCount != 5)
                {
                    break;
                }
                string strTarget = (string)cmd.StrArg(0);
                string strTitle = (string)cmd.StrArg(1);
                string strYes = (string)cmd.StrArg(2);
                string strNo = (string)cmd.StrArg(3);
                string strText = (string)cmd.StrArg(4);
                string strScript;
                GetScriptAndState(ectx, strTarget, out strScript, out strTarget);
                EnsureTriggered(ectx);
                uint uid = UidAddButton(strScript, strTarget, null, cmd.op);
                GameStateMachine.Push(new ConfirmState(strTitle, strText, strYes, strNo, fConfirmed =>
                {
                    ectx.SetState((speedstr)"promptvalue", (speedstr)(fConfirmed ? "1" : "0"));
                    OnClickButton(uid);
                }, true, false));
                break;
            }
        case MCommand.Op.PROMPTOKAY:
            {
                // Needs exactly four arguments and has no second button.
                if (cmd.argCount != 4)
                {
                    break;
                }
                string strTarget = (string)cmd.StrArg(0);
                string strTitle = (string)cmd.StrArg(1);
                string strOkay = (string)cmd.StrArg(2);
                string strText = (string)cmd.StrArg(3);
                string strScript;
                GetScriptAndState(ectx, strTarget, out strScript, out strTarget);
                EnsureTriggered(ectx);
                uint uid = UidAddButton(strScript, strTarget, null, cmd.op);
                GameStateMachine.Push(new ConfirmState(strTitle, strText, strOkay, null, fConfirmed =>
                {
                    ectx.SetState((speedstr)"promptvalue", (speedstr)(fConfirmed ? "1" : "0"));
                    OnClickButton(uid);
                }, true, false));
                break;
            }
        case MCommand.Op.NOGUTTERS:
            // With no argument gutters are removed; a numeric 0 restores them.
            if (cmd.argCount > 0)
            {
                m_fNoGutters = cmd.NArg(0) != 0;
            }
            else
            {
                m_fNoGutters = true;
            }
            break;
        case MCommand.Op.JUSTIFY:
            {
                // With no argument, or an unknown word, the alignment captured in Awake is
                // restored.
                string strJustify = cmd.argCount > 0 ? (string)cmd.StrArg(0) : "default";
                switch (strJustify)
                {
                case "left":
                    justify = Justify.Left;
                    break;
                case "center":
                case "centered":
                case "middle":
                    justify = Justify.Center;
                    break;
                case "right":
                    justify = Justify.Right;
                    break;
                default:
                    justify = Justify.None;
                    break;
                }
                break;
            }
        default:
            fHandled = false;
            break;
        }
        return fHandled;
    }

    /// <summary>
    /// The row copies optionParent's spacing, or uses 10 without a layout group. It is assigned to
    /// m_xfmIconRowCur after AddOption, because AddOption resets that field to null.
    /// </summary>
    private void StartIconRow(MEvalContext ectx)
    {
        GameObject objRow = new GameObject("optionicons", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        HorizontalOrVerticalLayoutGroup layoutOptions = optionParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
        float spacing = layoutOptions != null ? layoutOptions.spacing : 10f;
        HorizontalLayoutGroup layoutRow = objRow.GetComponent<HorizontalLayoutGroup>();
        layoutRow.childAlignment = TextAnchor.UpperCenter;
        layoutRow.spacing = spacing;
        layoutRow.childControlWidth = true;
        layoutRow.childControlHeight = true;
        layoutRow.childScaleWidth = true;
        layoutRow.childScaleHeight = true;
        layoutRow.childForceExpandWidth = false;
        layoutRow.childForceExpandHeight = false;
        objRow.GetComponent<LayoutElement>().flexibleWidth = 1;
        AddOption(ectx, layoutRow);
        m_xfmIconRowCur = objRow.transform;
    }

    protected OptionButton AddButton(MEvalContext ectx, OptionButton btnPrefab, string strName, string strLabel, string strWhy, bool fAnyKey, MFont font)
    {
        EnsureTriggered(ectx);
        OptionButton option = Instantiate(btnPrefab);
        // The popup flag removes the button from the single-option Enter shortcut in
        // UpdateOptions.
        option.popup = this.stype == ScriptType.Popup;
        option.name = strName;
        option.label = strLabel;
        option.why = strWhy;
        option.anyKey = fAnyKey;
        option.SetLabelFont(font);
        AddOption(ectx, option);
        return option;
    }

    /// <summary>
    /// Adds a separator only after a visible last block (alpha not 0), first stretching that block
    /// to its portrait's height.
    /// </summary>
    private void EnsureSeparator()
    {
        if (separatorPrefab == null)
        {
            return;
        }

        if (contentParent.childCount == 0)
        {
            return;
        }
        OptionsContentBlock ocbEnd = contentParent.GetChild(contentParent.childCount - 1).GetComponent<OptionsContentBlock>();
        if (ocbEnd == null || ocbEnd.alpha == 0)
        {
            return;
        }

        ocbEnd.EnsureContentFillsPortraitHeight();

        var objSep = Instantiate(separatorPrefab);
        Transform xfm = objSep.transform;
        xfm.SetParent(contentParent, false);
    }

    /// <summary>
    /// Only a side block on the same side is stretched, so a portrait does not overhang the next
    /// block.
    /// </summary>
    private void EnsureInvisibleSeparatorIfPreviousPortrait(OptionsContentBlock.Side side)
    {
        if (contentParent.childCount == 0 || side == OptionsContentBlock.Side.None)
        {
            return;
        }
        OptionsContentBlock ocbEnd = contentParent.GetChild(contentParent.childCount - 1).GetComponent<OptionsContentBlock>();
        if (ocbEnd == null)
        {
            return;
        }

        if (side == ocbEnd.side)
        {
            ocbEnd.EnsureContentFillsPortraitHeight();
        }
    }

    /// <summary>
    /// Order matters: the separator goes after the old last block before the new block is parented,
    /// and portrait padding also runs before it. Each new block starts transparent and is queued to
    /// fade in.
    /// </summary>
    private OptionsContentBlock OcbAddBlock(MEvalContext ectx, OptionsContentBlock.Side side)
    {
        EnsureTriggered(ectx);
        EnsureSeparator();

        OptionsContentBlock ocb;
        if (m_fNoGutters)
        {
            ocb = Instantiate(contentBlockNoGuttersPrefab);
        }
        else
        {
            ocb = Instantiate(contentBlockPrefab);
        }

        EnsureInvisibleSeparatorIfPreviousPortrait(side);
        Transform xfm = ocb.transform;
        StripRaycastTargets(xfm);
        xfm.SetParent(contentParent, false);
        ocb.SetSide(side);

        if (ocb.canvasGroup != null)
        {
            var d = ocb.canvasGroup;
            d.alpha = 0;
            m_aryCgroupFadeIn.Add(d);
        }
        // Trims the oldest blocks, but never more than m_iXfmTopOfNewContent, so blocks from the
        // current population survive. For example, with 25 children, a cap of 20 and new content
        // starting at 18, five are removed and the start moves to 13.
        if (contentParent.childCount > this.maxContentChildren)
        {
            int cDelndirs = Mathf.Min(contentParent.childCount - this.maxContentChildren, m_iXfmTopOfNewContent);

            m_iXfmTopOfNewContent -= cDelndirs;
            while (cDelndirs > 0)
            {
                cDelndirs--;
                Transform xfmDelnd = contentParent.GetChild(0);
                xfmDelnd.SetParent(null, false);
                Destroy(xfmDelnd.gameObject);
            }
            // The cutoff marker is cloned once, next to the template, as its first sibling.
            if (m_xfmCutoff == null && cutoffTemplate != null)
            {
                m_xfmCutoff = Instantiate(cutoffTemplate);
                m_xfmCutoff.SetParent(cutoffTemplate.parent, false);
                m_xfmCutoff.SetAsFirstSibling();
                m_xfmCutoff.gameObject.SetActive(true);
            }
        }
        return ocb;
    }

    /// <summary>
    /// Adds a component to the content area. Without content block prefabs it goes straight under
    /// contentParent. Otherwise the last block is reused if it is on the same side (or the content
    /// has no side), still transparent, and shows the same portrait, invert flag and picture.
    /// Failing that, a new block is made and given the current portrait or picture for its side.
    /// </summary>
    private void AddContent(MEvalContext ectx, Component compContent, OptionsContentBlock.Side side = OptionsContentBlock.Side.None)
    {
        if (compContent == null)
        {
            return;
        }

        EnsureTriggered(ectx);

        if (contentBlockPrefab == null && contentBlockNoGuttersPrefab == null)
        {
            compContent.transform.SetParent(contentParent, false);
            return;
        }

        OptionsContentBlock ocb = null;
        if (contentParent.childCount > 0)
        {
            OptionsContentBlock ocbEnd = contentParent.GetChild(contentParent.childCount - 1).GetComponent<OptionsContentBlock>();
            if (ocbEnd != null && (ocbEnd.side == side || side == OptionsContentBlock.Side.None))
            {
                if (ocbEnd.alpha == 0)
                {
                    string strPortraitLast = side == OptionsContentBlock.Side.Left ? m_strLeftPortraitLast : m_strRightPortraitLast;
                    bool fInvertCurPortrait = side == OptionsContentBlock.Side.Left ? m_fInvertLeftPortraitLast : m_fInvertRightPortraitLast;
                    Sprite sprPictureLast = side == OptionsContentBlock.Side.Left ? m_sprLeftLast : m_sprRightLast;
                    if (ocbEnd.portrait == strPortraitLast && ocbEnd.invertPortrait == fInvertCurPortrait && ocbEnd.picture == sprPictureLast)
                    {
                        ocb = ocbEnd;
                    }
                }
            }
        }
        if (ocb == null)
        {
            ocb = OcbAddBlock(ectx, side);
            if (side == OptionsContentBlock.Side.Left)
            {
                if (this.m_strLeftPortraitLast != null)
                {
                    ocb.SetLeftPortrait(this.m_strLeftPortraitLast, this.m_fInvertLeftPortraitLast);
                }
                else if (this.m_sprLeftLast != null)
                {
                    ocb.SetLeftPicture(this.m_sprLeftLast);
                }
            }
            else if (side == OptionsContentBlock.Side.Right)
            {
                if (this.m_strRightPortraitLast != null)
                {
                    ocb.SetRightPortrait(this.m_strRightPortraitLast, this.m_fInvertRightPortraitLast);
                }
                else if (this.m_sprRightLast != null)
                {
                    ocb.SetRightPicture(this.m_sprRightLast);
                }
            }
        }

        // A line directly after another say line in the same block is marked as not first.
        OptionSay say = compContent as OptionSay;
        if (say != null)
        {
            bool fIsFirst = true;
            if (ocb.contentParent.childCount > 0
                && ocb.contentParent.GetChild(ocb.contentParent.childCount - 1).GetComponent<OptionSay>() != null)
            {
                fIsFirst = false;
            }
            if (say != null)
            {
                say.isFirst = fIsFirst;
            }
        }

        StripRaycastTargets(compContent.transform);
        compContent.transform.SetParent(ocb.contentParent, false);

        // The first child fades with its block's group, which is queued once. Later children get
        // their own CanvasGroup, so only the new line fades in.
        if (ocb.canvasGroup != null)
        {
            if (ocb.contentParent.childCount == 1)
            {
                CanvasGroup cgroup = ocb.canvasGroup;
                if (!this.m_aryCgroupFadeIn.Contains(cgroup))
                {
                    this.m_aryCgroupFadeIn.Add(cgroup);
                    cgroup.alpha = 0;
                }
            }
            else
            {
                CanvasGroup cgroup = compContent.gameObject.AddComponent<CanvasGroup>();
                this.m_aryCgroupFadeIn.Add(cgroup);
                cgroup.alpha = 0;
            }
        }

        // Inactive children are included in the scaling.
        foreach (var wt in compContent.GetComponentsInChildren<WolText>(true))
        {
            wt.fontSize = (int)(wt.fontSize * SWITCH_TEXT_SCALE);
        }
    }

    /// <summary>
    /// Walks the subtree depth first with the shared stack. It turns off raycast targeting for
    /// every Graphic except Links, so only links and tooltips catch the pointer.
    /// </summary>
    private void StripRaycastTargets(Transform xfmRoot)
    {
        s_stackXfmStripRaycastTargets.Push(xfmRoot);
        while (s_stackXfmStripRaycastTargets.Count > 0)
        {
            Transform xfm = s_stackXfmStripRaycastTargets.Pop();
            Graphic gra = xfm.GetComponent<Graphic>();
            if (gra != null && !typeof(Link).IsAssignableFrom(gra.GetType()))
            {
                gra.raycastTarget = false;
            }
            for (int i = 0; i < xfm.childCount; i++)
            {
                s_stackXfmStripRaycastTargets.Push(xfm.GetChild(i));
            }
        }
    }

    private void AddOption(MEvalContext ectx, Component compOption)
    {
        if (compOption == null)
        {
            return;
        }
        EnsureTriggered(ectx);
        compOption.transform.SetParent(optionParent, false);
        // Adding any option ends the open icon row.
        m_xfmIconRowCur = null; // might've been triggered from inside an iconrow and we just changed that
        foreach (var wt in compOption.GetComponentsInChildren<WolText>(true))
        {
            wt.fontSize = (int)(wt.fontSize * SWITCH_TEXT_SCALE);
        }
    }

    private uint UidAddButton(string strScript, string strState, string strLastOption, MCommand.Op op)
    {
        // The uid is the record's index, so the first record of a session is 0.
        uint uid = (uint)m_aryButrec.Count;
        this.m_aryButrec.Add(new ButtonRecord
        {
            script = strScript,
            state = strState,
            lastOption = strLastOption,
            lastOp = op,
        });
        return uid;
    }

    private uint UidAddCloseDialogButton()
    {
        uint uid = (uint)m_aryButrec.Count;
        this.m_aryButrec.Add(new ButtonRecord
        {
            closeDialog = true,
        });
        return uid;
    }

    /// <summary>
    /// Only records the click; UpdateOptions acts on it next frame.
    /// </summary>
    private void OnClickButton(uint uid)
    {
        m_uidClicked = uid;
    }

    /// <summary>
    /// Out-of-range uids are ignored. The records are cleared before running, so the next run
    /// numbers its buttons from 0.
    /// </summary>
    private void OnButton(uint uid)
    {
        if (uid >= m_aryButrec.Count)
        {
            return;
        }
        ButtonRecord butrec = this.m_aryButrec[(int)uid];
        this.m_aryButrec.Clear();

        if (butrec.closeDialog)
        {
            Close();
            return;
        }

        UISound.BUTTON_DIALOG.Play();

        // The script sees the clicked label and the lowercase command name, for example
        // "sayoption".
        m_ectx.SetState("lastoption", butrec.lastOption);
        m_ectx.SetState("lastnavcommand", butrec.lastOp.ToString().ToLower());
        RunScript(butrec.script, butrec.state);
    }

    /// <summary>
    /// Lives on its own GameObject beside the dialog, so its Update keeps running while the
    /// dialog's GameObject is deactivated and can bring it back.
    /// </summary>
    private class DialogShowHider : MonoBehaviour
    {
        private Dialog m_dialog;

        private enum DialogFadeState
        {
            Nil,
            Inactive,
            Hidden,
            Showing,
            Shown,
            Hiding,
        };
        private DialogFadeState m_diafade;
        private double m_tDiafade = 0;

        /// <summary>
        /// Parents this helper under the dialog's own parent.
        /// </summary>
        public Dialog dialog
        {
            set
            {
                if (value == m_dialog)
                {
                    return;
                }
                m_dialog = value;
                if (m_dialog != null)
                {
                    Transform xfmDialog = m_dialog.transform;
                    this.transform.SetParent(xfmDialog.parent, false);
                }
            }
        }

        protected DialogShowHider() { }

        public static DialogShowHider Create(Dialog dialog)
        {
            DialogShowHider ctrlHand = new GameObject("show-hide-" + dialog.gameObject.name, typeof(DialogShowHider)).GetComponent<DialogShowHider>();
            ctrlHand.dialog = dialog;

            // The immediate Update moves the state from Nil to Inactive, which hides and
            // depopulates the dialog straight away.
            ctrlHand.Update();
            return ctrlHand;
        }

        public void ForceUpdate()
        {
            Update();
        }

        private void Update()
        {
            if (m_dialog == null)
            {
                return;
            }

            UpdateDiafade();
        }

        private static double T()
        {
            return ClockExtensions.T(Clock.Realtime);
        }

        /// <summary>
        /// Switches the dialog's GameObject only when crossing into or out of Inactive. The window
        /// takes input and blocks raycasts only while Showing or Shown. Entering Inactive or Hidden
        /// zeroes the alpha and resets the legend group. It also depopulates when the old state was
        /// not Inactive, for example Hiding to Hidden.
        /// </summary>
        private void SetDiafade(DialogFadeState diafade)
        {
            if (diafade == m_diafade)
            {
                return;
            }

            bool fWasActive = m_diafade != DialogFadeState.Inactive;
            bool fNowActive = diafade != DialogFadeState.Inactive;
            if (fWasActive != fNowActive)
            {
                m_dialog.gameObject.SetActive(fNowActive);
            }
            m_diafade = diafade;
            m_tDiafade = T();

            if (m_dialog.m_cgroupFadeDialog != null)
            {
                switch (m_diafade)
                {
                case DialogFadeState.Showing:
                case DialogFadeState.Shown:
                    m_dialog.m_cgroupFadeDialog.interactable = true;
                    m_dialog.m_cgroupFadeDialog.blocksRaycasts = true;
                    break;
                default:
                    m_dialog.m_cgroupFadeDialog.interactable = false;
                    m_dialog.m_cgroupFadeDialog.blocksRaycasts = false;
                    break;
                }
            }

            switch (m_diafade)
            {
            case DialogFadeState.Inactive:
            case DialogFadeState.Hidden:
                if (m_dialog.m_cgroupFadeDialog != null)
                {
                    m_dialog.m_cgroupFadeDialog.alpha = 0;
                }
                if (fWasActive)
                {
                    m_dialog.Depopulate();
                }
                m_dialog.SetControlLegendGroup(0);
                break;
            }
        }

        /// <summary>
        /// Showing is held back while the world is loading or about to load.
        /// </summary>
        private static bool isWaaLoading
        {
            get
            {
                if (Waa.instance == null || !Waa.instance.isLoadingOrGoingToLoad)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Moves one state per frame. Inactive or Hidden goes to Showing once there is content and
        /// nothing is loading. Showing and Hiding change the alpha by dt / DIALOG_FADE_TIME until
        /// it reaches 1 or 0. Losing content reverses a fade midway. A hidden dialog that is no
        /// longer triggered goes Inactive.
        /// </summary>
        private void UpdateDiafade()
        {
            switch (m_diafade)
            {
            case DialogFadeState.Nil:
                SetDiafade(DialogFadeState.Inactive);
                break;
            case DialogFadeState.Inactive:
                if (!isWaaLoading && m_dialog.hasContentOrOptions)
                {
                    SetDiafade(DialogFadeState.Showing);
                }
                else if (m_dialog.isTriggered)
                {
                    SetDiafade(DialogFadeState.Hidden);
                }
                break;
            case DialogFadeState.Hidden:
                if (!m_dialog.isTriggered)
                {
                    SetDiafade(DialogFadeState.Inactive);
                }
                else if (!isWaaLoading && m_dialog.hasContentOrOptions)
                {
                    SetDiafade(DialogFadeState.Showing);
                }
                break;
            case DialogFadeState.Showing:
                if (!m_dialog.hasContentOrOptions)
                {
                    SetDiafade(DialogFadeState.Hiding);
                }
                else if (m_dialog.m_cgroupFadeDialog == null)
                {
                    SetDiafade(DialogFadeState.Shown);
                }
                else if (m_dialog.m_cgroupFadeDialog.alpha >= 1)
                {
                    SetDiafade(DialogFadeState.Shown);
                }
                else
                {
                    float aNew = m_dialog.m_cgroupFadeDialog.alpha + ClockExtensions.Dt(Clock.Dialog) / DIALOG_FADE_TIME;
                    m_dialog.m_cgroupFadeDialog.alpha = aNew;
                }
                break;
            case DialogFadeState.Shown:
                if (!m_dialog.hasContentOrOptions)
                {
                    SetDiafade(DialogFadeState.Hiding);
                }
                break;
            case DialogFadeState.Hiding:
                if (m_dialog.hasContentOrOptions)
                {
                    SetDiafade(DialogFadeState.Showing);
                }
                else if (m_dialog.m_cgroupFadeDialog == null)
                {
                    SetDiafade(DialogFadeState.Hidden);
                }
                else if (m_dialog.m_cgroupFadeDialog.alpha <= 0)
                {
                    SetDiafade(DialogFadeState.Hidden);
                }
                else
                {
                    float aNew = m_dialog.m_cgroupFadeDialog.alpha - ClockExtensions.Dt(Clock.Dialog) / DIALOG_FADE_TIME;
                    m_dialog.m_cgroupFadeDialog.alpha = aNew;
                }
                break;
            }
        }
    }

    /// <summary>
    /// A closeDialog record carries nothing else and makes OnButton close instead of running a
    /// script.
    /// </summary>
    private struct ButtonRecord
    {
        public string script;
        public string state;
        public string lastOption;
        public MCommand.Op lastOp;
        public bool closeDialog;
    }

    /// <summary>
    /// More is set by PageDown and consumed by UpdateScroll as a page-down.
    /// </summary>
    private enum ScrollState
    {
        None = 0,
        ToTransform = 1,
        ToY = 2,
        More = 3,
    }

    /// <summary>
    /// AutoScroll means UpdateScroll is driving the scroll position. Idle leaves it to the user.
    /// </summary>
    private enum State
    {
        Nil = -1,
        AutoScroll = 0,
        Idle = 1,
    }
}
