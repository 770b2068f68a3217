using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// CombatManager implements turn-based combat.
/// 
/// It provides the UI around the combat scripts. When a combat script reports that the 
/// player should choose a combat action, CombatManager will set up a UI grid to allow the 
/// player to choose a target and a combat action. Then it will run the appropriate scripts, 
/// allowing the combat scripts to conclude the turn and decide whether combat should 
/// continue or conclude.
/// 
/// The combat action grid shows A) a list of skills, and B) a list of useful items.
/// (Currently the player can only use skills and items in combat.)
/// 
/// The allowed targets are read from the acting actor's "targets" list, and only those 
/// targets that exist are offered.
/// </summary>

public class CombatManager : MonoBehaviour
{
    /// <summary>Key that marks a MWaa.MElement as an actor in combat. This has no value.</summary>
    public const string KEY_IS_ACTOR = "isactor";
    /// <summary>Key that marks the actor whose turn it is. The value is 1. Normally there will only be one 
    /// such actor, but that is not absolutely ensured, so don't do that.</summary> 
    public const string KEY_IS_CURRENT_ACTOR = "isacting";
    /// <summary>Key that marks an actor as a target. The value is 1, Normally there will only be one such actor
    /// per target function, but it is possible to select multiple.</summary>
    public const string KEY_IS_TARGET_ACTOR = "istarget";
    /// <summary>Key 'combatposition' (KEY_GRID_POSITION) has an actor's combat position, -1 to 31.</summary>
    public const string KEY_GRID_POSITION = "combatposition";
    /// <summary>
    /// Holds the action_id of the last confirmed action, so the same skill or item button is
    /// selected again on this actor's next turn.
    /// </summary>
    public const string KEY_PREVIOUS_ACTION = "previousaction";
    public const string KEY_PREFIX_USE_ONCE = "usedonce_";
    public const float KEYBOARD_TARGETING_ROWCOLUMN_SLACK = 5f;

    public CanvasGroup  playerActionGroup;
    public CombatActionGrid skillActionGrid;
    public CombatActionGrid itemActionGrid;
    public Text         itemsLabel;
    public Text         totalApText;
    public Text         doItButtonActionText;
    public Text         doItButtonApText;
    public Button       doItButton;
    public GameObject   doItButtonFirstThreeFights;
    public Image        doItDisabledOverlay;
    public Text         targetDescriptionText;
    public Text         actionDescriptionText;
    public GameObject   targetIndicatorPrefab;

    public string totalApFormat = "You\u00A0have {0}\u00A0Action\u00A0Point{1}.";
    public string noApFormat = "You\u00A0have no\u00A0Action\u00A0Points\u00A0left.";
    public string doItButtonDefaultActionText = "DO IT";
    /// <summary>
    /// {0} is the AP cost, so a cost of 2 shows "(2 AP)".
    /// </summary>
    public string doItButtonApCost = "({0} AP)";

    public static MData dataCombatNamespace { get; private set; }

    public static CombatManager instance { get; private set; }

    void Awake()
    {
        // Only one CombatManager may exist at a time, because other code reaches it through the
        // static instance.
        Debug.Assert(instance == null);
        instance = this;
    }
    void OnDestroy()
    {
        // Leaving the current state still runs its exit work. For example, leaving PlayerInput
        // ends a pending choose-combat-action event, and leaving Exit pops the blur.
        SetState(State.Nil);
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Starts a combat encounter. The specified scripts are run.
    /// </summary>
    /// <param name="strScript">The script that sets up combat. (Likely USB_Combat).</param>
    /// <param name="strState">The script state for the setup script (likely "SETUP", the default).</param>
    public void StartCombat(string strScript, string strState)
    {
        // Leaving Nil is what creates m_ectxCombat, so this must run before the setup script uses
        // that context.
        SetState(State.WaitForRequest);

        // Run the script that sets up the combat.
        ScriptContext.RunScript(m_ectxCombat, strScript, strState);
    }

    /// <summary>
    /// Ends combat immediately and with extreme prejudice.
    /// </summary>
    public void ForceSurrender()
    {
        // A surrender is a loss: the fight ends as a script's endfight(lose) ends it.
        SetState(State.Exit);
        CombatState.EndFight("lose");
    }

    /// <summary>
    /// Expected to be called once per frame from outside; it is not Unity's Update.
    /// </summary>
    public void OnUpdate()
    {
        switch (m_state)
        {
        case State.Nil:
            break;  // Nothing to do.
        case State.Exit:
            break;  // Nothing to do either

        default:
            // Once the combat context has no script queue left, nothing can drive another turn, so
            // the fight is ended.
            if (!ScriptQueue.FHasQueue(m_ectxCombat))
                CombatState.EndFight(null);
            break;
        }

        // While the world clock is paused, no combat input, state change or target refresh
        // happens.
        if (ClockState.IsPaused(Clock.World))
            return;

        // If everyone's dead, the player surrenders, or the fight is over, we are in exit state.
        if (m_state == State.Exit)
            return;

        // Grid navigation and confirm are read only while the player has at least one skill or
        // item to pick.
        if (this.haveOptions && m_state == State.PlayerInput)
        {
            NavDirection dir = NavDirection.None;

            // These need to not be PeekKeyDown or we'll end up buttons and targets both getting selected
            if (Controls.ui.GetKeyDown(Key.UI_Left) && !Controls.ui.PeekKeyDown(Key.Combat_Target_Left))
                dir = NavDirection.Left;
            else if (Controls.ui.GetKeyDown(Key.UI_Right) && !Controls.ui.PeekKeyDown(Key.Combat_Target_Right))
                dir = NavDirection.Right;
            else if (Controls.ui.GetKeyDown(Key.UI_Down) && !Controls.ui.PeekKeyDown(Key.Combat_Target_Down))
                dir = NavDirection.Down;
            else if (Controls.ui.GetKeyDown(Key.UI_Up) && !Controls.ui.PeekKeyDown(Key.Combat_Target_Up))
                dir = NavDirection.Up;

            // Called every frame, including with None when no direction key was pressed.
            CombatActionGrid.TryNavigate(dir);

            // I'm not wild about this, but they have to make it possible to activate the "DO IT" button while it
            // says "Choose an action..."
            if (doItButton.interactable && Controls.ui.GetKeyDown(Key.UI_Confirm))
                this.OnDoItButton();
        }

        // Runs after input, so a confirm this frame has already moved the state on before the
        // options check.
        UpdateState();

        if (m_state == State.PlayerInput)
        {
            if (Controls.ui.GetKeyDown(Key.UI_SecondaryAction))
                CombatLog.ToggleOpenStatic();
        }

        // [NOTE] It's a bit odd to do this when it might not be the player's turn
        if (m_state == State.PlayerInput && m_aryEleTarget.Count > 0)
        {
            using (var p = new MEvalContextPusher(m_ectxCombat))
            {
                MData dataTarget;
                // A target whose grid position is -1 is not on the battlefield, so it is treated
                // as no target.
                if (MEvalContext.FTryGetNamespace("target", false, out dataTarget)
                    && dataTarget != null && dataTarget.GetInt(KEY_GRID_POSITION, -1, true) == -1) {
                    // XXX: if the target is on an empty space, actually un-target them.
                    // This will happen if a character dies during combat.
                    dataTarget = null;
                }

                int iTarget = -1;

                if (dataTarget != null) {
                    // Finds the current target's index in the offered list. If it is no longer
                    // offered, the index stays -1.
                    for (int iTry = 0; iTry < m_aryEleTarget.Count; ++iTry) {
                        if (m_aryEleTarget[iTry].element == dataTarget) {
                            iTarget = iTry;
                            break;
                        }
                    }
                }

                // Still nothing? Choose first element.
                if (iTarget < 0 && m_aryEleTarget.Count > 0)
                    iTarget = 0;

                // "TAB" to select the next target in the grid.
                if (Controls.ui.GetKeyDown(Key.Combat_Target_Next, MetaKey.Shift))
                    iTarget = (iTarget + m_aryEleTarget.Count - 1) % m_aryEleTarget.Count;
                else
                if (Controls.ui.GetKeyDown(Key.Combat_Target_Next))
                    iTarget = (iTarget + 1) % m_aryEleTarget.Count;

                // Up/down/left/right move among targets, as well.
                if (iTarget >= 0)
                {
                    // Pressing left and right together cancels out to 0, which then allows up/down
                    // to be read.
                    int gridx = 0, gridy = 0;
                    if (Controls.ui.GetKeyDown(Key.Combat_Target_Left))
                        --gridx;
                    if (Controls.ui.GetKeyDown(Key.Combat_Target_Right))
                        ++gridx;

                    // Vertical keys are ignored while a horizontal move is pending, so a single
                    // press never moves diagonally.
                    if (gridx == 0)
                    {
                        if (Controls.ui.GetKeyDown(Key.Combat_Target_Up)) ++gridy;
                        if (Controls.ui.GetKeyDown(Key.Combat_Target_Down)) --gridy;
                    }

                    if (gridx != 0 || gridy != 0)
                    {
                        Element eleCurTarget = m_aryEleTarget[iTarget];
                        if (eleCurTarget != null)
                        {
                            const float rowColumnSlack = 5.0f;

                            var posCurTarget = eleCurTarget.transform.position;
                            // Screen directions map onto the world X/Z plane: right is +x and up
                            // is +z.
                            Vector3 dpDesired = new Vector3((float)gridx, 0, (float)gridy);
                            float dmNearest = 0.0f;
                            int iNearest = -1;
                            for (int iTarget2 = 0; iTarget2 < m_aryEleTarget.Count; ++iTarget2)
                            {
                                Element ele2 = m_aryEleTarget[iTarget2];
                                if (ele2.element == null || ele2.element.id == eleCurTarget.element.id)
                                    continue;
                                Vector3 posTarget2 = ele2.transform.position - posCurTarget;
                                float dot = Vector3.Dot(posTarget2, dpDesired);
                                // A candidate must lie at least 5 world units along the pressed
                                // direction. Targets in the same row or column as the current one
                                // are skipped.
                                if (dot < rowColumnSlack)
                                    continue;
                                // The score is dot / distance², which equals cos(angle) /
                                // distance, so nearer and better-aligned targets win. Pressing
                                // right: a target at (10,0) scores 10/100 = 0.1, and one at (6,8)
                                // scores 6/100 = 0.06.
                                float distSqDirected = dot / posTarget2.sqrMagnitude;
                                if (distSqDirected < dmNearest)
                                    continue;
                                dmNearest = distSqDirected;
                                iNearest = iTarget2;
                            }
                            // If no target qualifies, the selection stays where it was.
                            if (iNearest >= 0)
                                iTarget = iNearest;
                        }
                    }
                }

                // Finally, actually change the selection.
                if (iTarget >= 0)
                    SetTargetElement(m_aryEleTarget[iTarget]);
                }
        }

        // Does work only when a state or target change has marked the target dirty.
        UpdateTargets();
    }

    enum State { Nil, WaitForRequest, PlayerInput, Exit };

    void SetState(State state)
    {
        // Re-entering the same state is a no-op, so exit and enter work runs only on a real
        // change.
        if (m_state == state)
            return;

        // Leave old state
        switch (m_state) {
        case State.Nil:
            // Leaving Nil is the one-time setup: namespace, contexts and help counter. It runs
            // again only after a return to Nil.
            dataCombatNamespace = new MData(MData.Category.FLAGS, "combat");
            // set up a context to run combat scripts
            m_ectxCombat = new MEvalContext("combat manager", ScriptRunFlags.Default);
            ScriptContext.EnsureContextNamespaces(m_ectxCombat);
            m_ectxCombat.scriptHandler = new CallbackScriptHandler(HandleCommand);
            UpdateEctx(m_ectxCombat);

            // set up a context to run description scripts in
            m_ectxDesc = new MEvalContext("combat manager (descriptions)", ScriptRunFlags.None);
            ScriptContext.EnsureContextNamespaces(m_ectxDesc);
            m_csh = new CallbackScriptHandler(HandleCommand);
            m_ectxDesc.scriptHandler = m_csh;

            // Figure out if we should display help.
            int fightCounter = MPlayer.instance.GetInt("__internal_fight_counter", 0, false);
            m_fShowDoItHelp = fightCounter < 3;
            MPlayer.instance.SetInt("__internal_fight_counter", fightCounter + 1);

            ClearOptions();
            UpdateDoItButton();
            if (targetDescriptionText != null)
                targetDescriptionText.text = null;

            if (totalApText != null)
                totalApText.gameObject.SetActive(false);
            break;
        case State.PlayerInput:
            if (m_dataActorCur != null) {
                // Clears the acting marker so scripts do not see this actor as acting between
                // turns.
                m_dataActorCur.RemoveKey(KEY_IS_CURRENT_ACTOR);
                m_dataActorCur = null;
            }
            ClearTargets();
            m_aryEleTarget.Clear();
            UpdateEctx(m_ectxCombat);
            // Ending the queued event lets the script queue move past the choose-combat-action
            // step.
            if (EventIDExtensions.IsValid(m_eidCombatActionEvent)) {
                ScriptQueue.HandleEndEvent(m_eidCombatActionEvent);
                m_eidCombatActionEvent = ScriptQueue.EventID.None;
            }
            break;
        case State.Exit:
            // Entering Exit pushes no blur here, but leaving Exit pops one.
            if (state != State.Exit)
                Blur.Pop();
            break;
        }

        m_state = state;

        // Enter new state
        switch (m_state) {
        case State.PlayerInput:
            // m_dataActorCur must already be set, as HandleCommand does before entering
            // PlayerInput.
            m_dataActorCur.SetBool(KEY_IS_CURRENT_ACTOR, true);
            UpdateEctx(m_ectxCombat);

            if (totalApText != null)
            {
                // AP text appears only for the player or for actors with a positive maxap.
                if (m_dataActorCur.GetBool("player", false, false) || m_dataActorCur.GetInt("maxap", 0, false) > 0)
                {
                    int ap = m_dataActorCur.GetInt("ap", 0, false);
                    if (ap < 1)
                        totalApText.text = noApFormat;
                    else
                    {
                        string strFormat = this.totalApFormat;
                        // A "lookup:" prefix makes the rest of the string a key for MBucket.Lookup
                        // instead of literal text.
                        if (strFormat.StartsWith("lookup:"))
                            strFormat = MBucket.Lookup(strFormat.Substring("lookup:".Length));

                        // 1 AP gives "Action Point."; 3 AP gives "Action Points.".
                        totalApText.text = string.Format(strFormat, ap, (ap > 1) ? "s" : "");
                    }
                    totalApText.gameObject.SetActive(true);
                }
                else
                {
                    totalApText.gameObject.SetActive(false);
                }
            }

            // Targets are filled before the buttons so the button setup sees this turn's target
            // list.
            SetupTargets(m_dataActorCur);

            SetupActionButtons(m_dataActorCur);
            break;
        case State.Exit:
            ScriptQueue.ClearAllQueues();
            break;

        case State.Nil:
        case State.WaitForRequest:
            break;
        }

        // This bit gets the "Items" label faded down when there are no items to choose.
        if (itemsLabel != null)
        {
            Color color = itemsLabel.color;
            // The Items label drops to half opacity when the item grid has no buttons.
            color.a = (itemActionGrid.actionParent.childCount == 0) ? 0.5f : 1.0f;
            itemsLabel.color = color;
        }

        // Groups of cosmetic and non-cosmetic things that need setting or un-setting at the end of
        // actual player input.
        if (m_state == State.PlayerInput)
        {
            // The action panel is clickable only during player input. In every other state it is
            // dimmed and passes clicks through.
            playerActionGroup.alpha = 1.0f;
            playerActionGroup.interactable = true;
            playerActionGroup.blocksRaycasts = true;

            // At the start of player input, release the forced-open combat log.
            CombatLog.UnforceOpen();
        }
        else
        {
            playerActionGroup.alpha = 0.5f;
            playerActionGroup.interactable = false;
            playerActionGroup.blocksRaycasts = false;

            // Any time we finish player input, the combat log should open and stay open.
            // This is a convenient way to make the combat log slide up at the end of combat,
            // too!
            CombatLog.ForceOpen();

            if (this.totalApText != null)
                totalApText.gameObject.SetActive(false);
        }

        // Now update the controls legend.
        if (doItButton != null)
        {
            bool active = m_state == State.PlayerInput;
            foreach (var controlLegend in doItButton.GetComponentsInChildren<ControlLegend>(true))
                controlLegend.enableSelf = active;
        }

        // Any state change forces the next UpdateTargets to rebuild the target text and button
        // states.
        m_fTargetDirty = true;
    }

    void UpdateState()
    {
        State statePrev;
        // Repeats until a pass makes no state change, so a chain of changes settles within one
        // call.
        do
        {
            statePrev = m_state;
            switch (m_state)
            {
            case State.PlayerInput:
                // With no skill or item available, the turn is handed straight back to the
                // scripts.
                if (!this.haveOptions)
                {
                    // No options. Skip the player input (and player action). This will happen
                    // for magically incapacitated characters, or just ones that are out of money
                    // for items, have no items, no skills, etc.
                    SetState(State.WaitForRequest);
                }
                break;

            case State.WaitForRequest:
            case State.Exit:
                break;
            }
        }
        while (m_state != statePrev);
    }

    void ClearTargets()
    {
        if (m_eleTarget != null)
        {
            // Resets the old target's istarget flag before the reference is dropped.
            var data = m_eleTarget.element;
            if (data != null)
                data.SetBool(KEY_IS_TARGET_ACTOR, false);
            m_eleTarget = null;
        }
        if (m_gobjTargetIndicator != null)
        {
            m_gobjTargetIndicator.SetActive(false);
        }
    }

    /// <summary>
    /// Sets the target to the element with the given data's id, or clears the target if the
    /// data is null.
    /// </summary>
    /// <param name="dataTarget"></param>
    public void SetTarget(MData dataTarget)
    {
        if (dataTarget == null)
        {
            SetTargetElement(null);
            return;
        }
        Element ele = Waa.instance.ElementForId(dataTarget.id);
        SetTargetElement(ele);
    }

    void SetTargetElement(Element ele)
    {
        // Reselecting the current target does not mark it dirty or re-run the script context
        // update.
        if (m_eleTarget == ele)
            return;

        m_fTargetDirty = true;

        // The old target is unflagged and the indicator hidden before the new target is flagged,
        // so the flag is never left on two targets through this path.
        ClearTargets();
        m_eleTarget = ele;
        if (ele != null)
        {
            var data = ele.element;
            if (data != null)
            {
                data.SetBool(KEY_IS_TARGET_ACTOR, true);

                // OH NO. We "cache" Waa stuff in Combat.
                // OH NO. We load a prefab.
                if (m_gobjTargetIndicator == null && targetIndicatorPrefab != null)
                {
                    // The indicator is instantiated once and then reused for every later target.
                    m_gobjTargetIndicator = GameObject.Instantiate(targetIndicatorPrefab);
                    if (Waa.instance != null && Waa.instance.elementParent != null)
                        m_gobjTargetIndicator.transform.SetParent(Waa.instance.elementParent, false);
                }

                if (m_gobjTargetIndicator != null)
                {
                    var reticle = m_gobjTargetIndicator.GetComponent<CombatReticle>();
                    if (reticle != null)
                    {
                        // With a CombatReticle the indicator follows the target itself; without
                        // one it is parented to the target.
                        reticle.targetElement = m_eleTarget;
                    }
                    else
                    {
                        // Legacy method.
                        m_gobjTargetIndicator.transform.SetParent(m_eleTarget.transform, false);
                    }
                    m_gobjTargetIndicator.SetActive(true);
                }
            }
        }

        // Refreshes the "target" namespace in the combat context to the new target.
        UpdateEctx(m_ectxCombat);
    }

    void UpdateTargets()
    {
        if (m_state != State.PlayerInput)
            return;

        if (!m_fTargetDirty)
            return;
        m_fTargetDirty = false;

        MData dataTarget = (m_eleTarget != null) ? m_eleTarget.element : null;
        string strDesc;
        if (dataTarget == null)
        {
            // XXX: this can happen if a combat encounter wraps up because the 
            // target died, and there are no more viable targets.
            if (m_state == State.PlayerInput)
                strDesc = "No target";
            else
                strDesc = "";
        }
        else
        {
            // See if there's a combat description script here:
            strDesc = StrDescribeTarget("ui_desctarget", m_dataActorCur, dataTarget);
            if (string.IsNullOrEmpty(strDesc))
                strDesc = dataTarget.GetString("name", dataTarget.id);
            strDesc = Madlib.Str(strDesc);
        }

        // Shows the description text prepared above.
        targetDescriptionText.text = strDesc;

        // Update all the buttons. This can be somewhat heavy, but optimizing it
        // can make the game very buggy easily.
        CombatActionButton.UpdateAllStates();

        // With a button selected, the DO IT button shows that action; otherwise it keeps its
        // previous fields.
        CombatActionButton cabSelected = CombatActionButton.selected;
        if (cabSelected != null)
            UpdateCombatAction(cabSelected, false);
        else
            this.UpdateDoItButton();
    }

    public Result RunScriptDesc(string strScript, string strState, MEvalContext.HandleCommand callback, string strExtra, MData dataExtra)
    {
        // Aliases are dropped before UpdateEctx re-adds me and target from the current actor and
        // target.
        m_ectxDesc.RemoveAliasInternal("me");
        m_ectxDesc.RemoveAliasInternal("target");
        UpdateEctx(m_ectxDesc);
        if (callback == null)
            m_csh.SetOnCommand(callback);
        else
            m_csh.SetOnCommand(callback);

        // optionally add a custom namespace for the duration of the (synchronous) script process
        if (strExtra == null && dataExtra == null)
        {
            return ScriptContext.RunScript(m_ectxDesc, strScript, strState);
        }
        else
        {
            // The extra namespace exists only for this synchronous run and is removed before
            // returning.
            m_ectxDesc.AddNamespace(strExtra, dataExtra);

            Result result = ScriptContext.RunScript(m_ectxDesc, strScript, strState);

            m_ectxDesc.RemoveNamespace(strExtra);
            return result;
        }
    }

    void UpdateEctx(MEvalContext ectx)
    {
        if (m_dataActorCur != null)
            ectx.AddNamespace("me", m_dataActorCur);

        if (m_eleTarget != null)
        {
            MData data = m_eleTarget.element;
            if (data != null)
                ectx.AddNamespace("target", data);
        }
    }

    void SetupTargets(MData dataActorCur)
    {
        // The list is rebuilt from scratch each turn. A null actor or an empty "targets" value
        // leaves it empty.
        m_aryEleTarget.Clear();
        if (dataActorCur == null)
            return;

        string strTargets = dataActorCur.GetString("targets", null, false);
        if (string.IsNullOrEmpty(strTargets))
            return;

        // "targets" is a comma-separated list of element ids. Blank entries and ids with no
        // element are skipped, so "a, ,b" offers a and b.
        foreach (string str in strTargets.Split(','))
        {
            string strTrim = str.Trim();
            if (string.IsNullOrEmpty(strTrim))
                continue;

            Element ele = Waa.instance.ElementForId(strTrim);
            if (ele == null)
                continue;

            m_aryEleTarget.Add(ele);
        }
    }

    bool haveOptions { get { return skillActionGrid.actionCount > 0 || itemActionGrid.actionCount > 0; } }

    void ClearOptions()
    {
        skillActionGrid.Clear();
        itemActionGrid.Clear();

        CombatActionButton.ClearAll();
    }

    void SetupActionButtons(MData actorCur)
    {
        this.ClearOptions();

        // Used below to reselect last turn's action if it is still offered.
        string strPreviousAction = actorCur.GetString(KEY_PREVIOUS_ACTION, null);

        CombatActionButton cabSelect = null;

        // if the player is in combat mode, set up some useful items
        if (actorCur.GetBool("player", false, false))
        {
            foreach (MItem item in MPlayer.instance.items.Values)
            {
                string strSlot = item.GetString("slot", null);
                // Only items whose slot is "combatitem", in any case, are offered, and items
                // always cost 0 AP.
                if (!string.IsNullOrEmpty(strSlot) && string.Equals(strSlot, "combatitem", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // A per-iteration copy gives each closure its own item.
                    MItem itemCapture = item;
                    CombatActionButton cab = itemActionGrid.AddAction(
                        (CombatActionButton cabIn) => { OnCombatActionButton(cabIn); },
                        () => { OnDoUseItem(itemCapture); },
                        itemCapture.GetString("icon", null));
                    cab.item = item;
                    cab.action_id = itemCapture.id;
                    cab.apCost = 0;

                    if (cab.action_id == strPreviousAction)
                        cabSelect = cab;
                }
            }
        }

        // set up actions for the actor's current skills
        var aryStrSkills = actorCur.GetArray("skills");
        foreach (speedstr strSkillEntry in aryStrSkills)
        {
            string strSkill = (string)strSkillEntry;
            MSkill skill = ModelManager.GetSkill(strSkill);
            // Unknown skills and non-combat skills get no button.
            if (skill == null || !skill.isCombat)
                continue;

            // A skill without an "apcost" costs 1 AP.
            int apcost = skill.GetInt("apcost", 1, false);
            string strIconButton = skill.StrIcon();

            CombatActionButton cab = skillActionGrid.AddAction(
                (CombatActionButton cabIn) => { OnCombatActionButton(cabIn); },
                () => { OnDoSkill(skill); },
                strIconButton);

            cab.skill = skill;
            cab.action_id = skill.id;
            cab.apCost = apcost;

            if (cab.action_id == strPreviousAction)
                cabSelect = cab;
        }

        // Sorting happens before the fallback, so firstButton is the first skill in sorted order.
        skillActionGrid.AutoSortCombatSkills();

        // Without a previous action, the first skill is selected, then the first item if there are
        // no skills.
        if (cabSelect == null)
        {
            cabSelect = skillActionGrid.firstButton;
            if (cabSelect == null)
                cabSelect = itemActionGrid.firstButton;
        }

        // Rebuild the layouts now so the grids are sized before a button is selected.
        LayoutRebuilder.ForceRebuildLayoutImmediate(skillActionGrid.transform as RectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(itemActionGrid.transform as RectTransform);

        if (cabSelect != null)
            CombatActionButton.SetSelected(cabSelect);
    }

    bool HandleCommandButtonDescription(MEvalContext ectx, MCommand cmd)
    {
        if (cmd.op == MCommand.Op.SAY)
        {
            string str = cmd.StrArgSay("");
            // A null builder means no line has been collected yet. Later lines are joined with
            // newlines.
            if (m_strbButtonDescription == null)
                m_strbButtonDescription = new StringBuilder();
            else
                m_strbButtonDescription.Append('\n');

            m_strbButtonDescription.Append(str);
        }
        // Every command is consumed, so description scripts never write to the combat log.
        return true; // consume
    }

    string StrDescribeTarget(string strScript, MData actorMe, MData dataTarget)
    {
        // FailInternal adds an error line to the description instead of leaving it blank.
        if (RunScriptDesc(strScript, null, HandleCommandButtonDescription, null, null) == Result.FailInternal)
        {
            if (m_strbButtonDescription == null)
                m_strbButtonDescription = new StringBuilder();
            m_strbButtonDescription.Append("Error running target description script [" + strScript + "]");
        }

        if (m_strbButtonDescription == null)
            return "";

        var strReturn = m_strbButtonDescription.ToString();
        // Reset so the next description starts empty.
        m_strbButtonDescription = null;
        return strReturn;
    }

    void OnCombatActionButton(CombatActionButton cab)
    {
        UpdateCombatAction(cab, true);
    }

    void UpdateCombatAction(CombatActionButton cab, bool fSettingNew)
    {
        string context = null;
        MData dataArg = null;
        if (cab.skill != null)
        {
            context = "skill";
            dataArg = cab.skill;
        }
        // If a button has both a skill and an item, the item wins.
        if (cab.item != null)
        {
            context = "item";
            dataArg = cab.item;
        }

        // The setcurrentaction script runs only when the player picks a button, not on periodic
        // refreshes.
        if (fSettingNew)
            RunScriptDesc("ui_descaction", "setcurrentaction", null, context, dataArg);

        SetupDoItButton(cab.buttonText, cab.description, cab.apCost, cab.isAllowed);
    }

    string m_strTextDoIt;
    string m_strActionDoIt;
    int m_apCostDoIt;
    bool m_fAvailableDoIt;
    bool m_fShowDoItHelp;

    void SetupDoItButton(string strButtonText, string strAction, int apCost, bool fAvailable)
    {
        m_strTextDoIt = strButtonText;
        m_strActionDoIt = strAction;
        m_apCostDoIt = apCost;
        m_fAvailableDoIt = fAvailable;

        UpdateDoItButton();
    }

    void UpdateDoItButton()
    {
        doItButton.interactable = m_fAvailableDoIt;
        doItDisabledOverlay.enabled = !m_fAvailableDoIt;

        // Outside player input the button texts are cleared. Its interactable flag still comes
        // from the last stored action.
        if (m_state != State.PlayerInput)
        {
            actionDescriptionText.text = null;
            if (doItButtonApText != null)
                doItButtonApText.text = "";
            if (doItButtonFirstThreeFights != null)
                doItButtonFirstThreeFights.gameObject.SetActive(false);
            if (doItButtonActionText != null)
                doItButtonActionText.text = "";
            return;
        }

        if (doItButtonApText != null)
        {
            // AP cost is hidden during the help fights, for actors without AP, and for 0-cost
            // actions.
            if (!m_fShowDoItHelp && m_dataActorCur != null && (m_dataActorCur.GetBool("player", false, false) || m_dataActorCur.GetInt("maxap", 0, false) > 0))
            {
                if (m_apCostDoIt == 0)
                    doItButtonApText.gameObject.SetActive(false);
                else
                {
                    doItButtonApText.text = string.Format(doItButtonApCost, m_apCostDoIt);
                    doItButtonApText.gameObject.SetActive(true);
                }
            }
            else
                doItButtonApText.gameObject.SetActive(false);
        }

        if (doItButtonFirstThreeFights != null)
            doItButtonFirstThreeFights.SetActive(m_fShowDoItHelp);

        // Pushing the combat context lets Madlib text resolve me and target.
        using (var p = new MEvalContextPusher(m_ectxCombat))
        {
            // update "do it" button
            if (doItButtonActionText != null)
            {
                string strButtonText = Madlib.Str(string.IsNullOrEmpty(m_strTextDoIt) ? doItButtonDefaultActionText : m_strTextDoIt);
                doItButtonActionText.text = strButtonText;
            }

            // A null description clears the text instead of formatting.
            actionDescriptionText.text = m_strActionDoIt != null ? Madlib.Str(m_strActionDoIt) : null;
        }
    }

    void OnDoSkill(MSkill skill)
    {
        // The script defaults to an empty string when the skill has none.
        m_dataActorCur.SetString("combataction", skill.GetString("script", "", true));
        m_dataActorCur.SetString("combatskill", skill.id);
    }

    void OnDoUseItem(MItem item)
    {
        m_dataActorCur.SetString("combataction", item.GetString("script", "", true));
        m_dataActorCur.SetString("combatitem", item.id);
    }

    public void OnDoItButton()
    {
        CombatActionButton cabSelected = CombatActionButton.selected;
        if (cabSelected == null)
        {
            Debug.LogError("The player clicked \"DO IT\", but there's no combat action selection. This should not happen!");
            return;
        }

        // Recorded before the action runs, so the next turn reselects this action.
        m_dataActorCur.SetString(KEY_PREVIOUS_ACTION, cabSelected.action_id);
        cabSelected.actionDo.Invoke();

        // After doing a combat action, drop out of player input. This will allow the combat
        // system to (1) run event queues, and (2) check for end of combat victory or defeat,
        // and (3) call out to scripts that we should resume player input with.
        if (m_state == State.PlayerInput)
            SetState(State.WaitForRequest);
    }

    public void OnEndCombatButton()
    {
        SetState(State.Exit);
    }

    void LogLine(string str)
    {
        CombatLog.Log(Madlib.Str(str));
    }

    bool HandleCommand(MEvalContext ectx, MCommand cmd)
    {
        bool fHandled = true;
        switch (cmd.op)
        {
        case MCommand.Op.SAY:
            {
                string str = cmd.StrArgSay(" ");
                this.LogLine(str);
                break;
            }

        // combat command table
        case MCommand.Op.CHOOSECOMBATACTION:
            // Needs at least one argument, the actor id or grid position.
            if (cmd.argCount == 1 || cmd.argCount >= 1)
            {
                // A queued command opens an event that stays open until PlayerInput is left.
                if (cmd.isQueuified)
                {
                    m_eidCombatActionEvent = ScriptQueue.EidCreate("choose_combat_action", cmd.StrArg(0));
                    ScriptQueue.HandleStartEvent(m_eidCombatActionEvent);
                }

                // array of actors
                m_dataActorCur = ElementFindActor(cmd.StrArg(0));
                // Entering PlayerInput builds targets and buttons for the actor found above.
                SetState(State.PlayerInput);
            }
            break;
        default:
            fHandled = false;
            break;
        }
        return fHandled;
    }

    public static MWaa.MElement ElementActorFromGridpos(int gridpos)
    {
        foreach (MWaa.MElement ele in Waa.instance.waa.elements.Values)
        {
            // Returns the first actor at that position; -1 matches off-grid actors.
            if (ele.GetBool(KEY_IS_ACTOR, false) && ele.GetInt(KEY_GRID_POSITION, -1) == gridpos)
                return ele;
        }
        return null;
    }

    public static MWaa.MElement ElementFindActor(string str)
    {
        int gridpos;

        // Actor ids are tried first; a number is read as a grid position only when no id matches.
        foreach (MWaa.MElement ele in Waa.instance.waa.elements.Values)
        {
            if (ele.GetBool(KEY_IS_ACTOR, false) && ele.id == str)
                return ele;
        }

        // XXX: awful hack support for old style command sequence.
        if (string.IsNullOrEmpty(str))
            return null;
        // The leading-digit test rejects signed text such as "-1" or "+3" before parsing.
        if (!char.IsDigit(str[0]))
            return null;
        if (!int.TryParse(str, out gridpos))
            return null;

        return ElementActorFromGridpos(gridpos);
    }

    List<Element> m_aryEleTarget = new List<Element>();

    MEvalContext m_ectxCombat;
    MEvalContext m_ectxDesc;
    CallbackScriptHandler m_csh;
    State m_state;
    MData m_dataActorCur;
    ScriptQueue.EventID m_eidCombatActionEvent;

    Element m_eleTarget;
    GameObject m_gobjTargetIndicator;
    bool m_fTargetDirty;

    StringBuilder m_strbButtonDescription;
}
