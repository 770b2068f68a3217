/*
 * Runs one fight as a game state. Pushing registers the instance as the current combat and
 * subscribes to area load events. Each area load creates a fresh combat manager, and a reload
 * destroys it until the next load. While started, each update scales the world clock and audio
 * rate by the combat speed and ticks the manager. Ending goes through TryToEnd, which pops later.
 * Popping restores the clock, tears down combat objects and can queue a win/lose script node to
 * run after the next transition.
 */
using UnityEngine;

public class CombatState : GameState
{
    public const string NAME = "combat";

    private const int EXTRA_UI_FADE_TICKS = 5;

    /// <summary>
    /// Each constructor takes the next value, so instances get increasing, distinct uids, the first
    /// being 32768.
    /// </summary>
    private static int s_uidNext = 32768;

    // This is the current CombatState on the stack.
    static CombatState s_combatstate = null;

    /// <summary>
    /// Stays true during TryToEnd; it turns false only at Ended or Popped.
    /// </summary>
    public static bool isActive
    {
        get { return s_combatstate != null && !s_combatstate.isEnding; }
    }

    // Force the current combat (if any) to end in escape.
    public static void ForceSurrender() {
        // Does nothing until an area load has created the manager.
        if (s_combatstate != null && s_combatstate.m_combat != null) {
            s_combatstate.m_combat.ForceSurrender();
        }
    }

    // End the current CombatState (if any).
    public static void EndFight(string strNodeWinLose) {
        if (s_combatstate == null) {
            return;
        }

        // The node is run after the next transition once this state pops; a null or empty node
        // schedules nothing.
        s_combatstate.EndFightInternal(strNodeWinLose);
    }

    private string m_waaid;
    private int m_uid;
    private string m_strScript;
    private string m_strState;
    private string m_strScriptWinLose;
    private string m_strNodeWinLose;

    private CombatManager m_combat = null;

    enum State
    {
        Nil,
        Pushed,
        Started,
        WaitForWaaReload,
        TryToEnd,
        Ended,
        Popped,
    }

    private State m_state;

    public override bool FTryGetWaareq(ref WaaRequest waareq) {
        // Requests this fight's area with faded UI, tagged with the instance's uid.
        waareq.waaid = m_waaid;
        waareq.flags = WaaRequestFlags.FadeUI | WaaRequestFlags.HideURT;
        waareq.uid = m_uid;
        return true;
    }

    public override bool FTryGetMusic(ref string strMusic, ref float gVolMusic) {
        // Both music values are left untouched.
        return true;   // Pretend we found a new music thing.
    }

    private bool isEnding
    {
        get { return m_state == State.Ended || m_state == State.Popped; }
    }

    public CombatState(string waaid, string strScript, string strState, string strScriptWinLose)
        : base(NAME, GameStateFlags.AllowDebugOverlay | GameStateFlags.NewControlLegendGroup | GameStateFlags.AllowMenuKeys) {
        m_waaid = waaid;
        m_strScript = strScript;
        m_strState = strState;
        m_strScriptWinLose = strScriptWinLose;

        m_uid = s_uidNext++;
    }

    public override void OnPush() {
        SetState(State.Pushed);
    }

    public override void OnUpdate() {
        if (m_state == State.Started && m_combat != null) {
            // Example: combat speed 1.0 with clockspeed evaluating to 150 gives ratio 1.5. A
            // result of 20000 is capped to 10000, giving 100.0. Zero or negative results leave the
            // base speed.
            float rdT = MPermaflags.combatSpeed;

            MData data = CombatManager.dataCombatNamespace;
            if (data != null) {
                string strSpeedMod = data.GetString("clockspeed", null, false);
                if (!string.IsNullOrEmpty(strSpeedMod)) {
                    int zPercent = MExpression.Evaluate(strSpeedMod);

                    // Cap this at some arbitrary positive large number.
                    if (zPercent > 0) {
                        zPercent = Mathf.Min(zPercent, 10000);
                        float mod = zPercent * 0.01f;
                        rdT *= mod;
                    }
                }
            }

            PushClock(rdT);
            m_combat.OnUpdate();
        }

        if (m_state == State.TryToEnd) {
            // The pop waits until GameStateMachine.IsState reports this state's name; until then
            // TryToEnd is rechecked on every update.
            if (GameStateMachine.IsState(NAME)) {
                PopSelf();
            }
        }
    }

    public override void OnPop() {
        SetState(State.Popped);
        // Popped already resets the world ratio, but PopClock must still run to undo a pushed
        // audio rate.
        PopClock();
    }

    private void SetState(State state) {
        m_state = state;
        switch (state) {
            case State.Pushed:
                FadeState.FadeUIForTicks(EXTRA_UI_FADE_TICKS);

                Waa.onWaaLoaded += OnWaaLoaded;
                Waa.onWaaReloading += OnWaaReloading;

                // Only one combat is tracked. A second push logs an error but still replaces the
                // static reference.
                if (s_combatstate != null) {
                    UnityEngine.Debug.LogError("CombatState pushed while another CombatState is active!");
                }
                s_combatstate = this;
                break;

            case State.Started:
                // Runs on every area load event, so after each reload the manager is rebuilt from
                // the same script and state.
                m_combat = GameObject.Instantiate<CombatManager>(PrefabLoader.Load<CombatManager>("prefabs/ui/combat_manager"));
                m_combat.transform.SetParent(UI.instance.transform, false);
                m_combat.StartCombat(m_strScript, m_strState);
                break;

            case State.WaitForWaaReload:
                // OnUpdate ticks only in Started, so nothing updates between this teardown and the
                // next load. Queued scripts are cleared as well.
                if (m_combat != null) {
                    GameObject.Destroy(m_combat.gameObject);
                }
                ScriptQueue.ClearAllQueues();
                break;

            case State.Ended:
                // Leaves through a zero-delay DelayState with faded UI that then calls PopSelf.
                GameStateMachine.Push(new DelayState(PopSelf, 0.0f, true));
                break;

            case State.Popped:
                // Force clock back to main simulation speed.
                Clock.World.SetRatio(1.0);

                // Popping before any area load has set m_combat, or after a reload destroyed it,
                // skips destroying the manager.
                if (m_combat != null) {
                    GameObject.Destroy(m_combat.gameObject);
                }
                ScriptQueue.ClearAllQueues();

                PopText.DestroyAll();
                CombatSpeechBubble.DestroyAll();

                Waa.onWaaLoaded -= OnWaaLoaded;
                Waa.onWaaReloading -= OnWaaReloading;

                // The static is cleared only when it points to this instance, so popping an older
                // combat leaves a newer one registered.
                if (s_combatstate == this) {
                    s_combatstate = null;
                } else {
                    UnityEngine.Debug.LogError("CombatState popped while something else (" + s_combatstate + ") is the current state!");
                }

                // A close through OnClose passes null here, so no win/lose node is scheduled.
                if (!string.IsNullOrEmpty(m_strNodeWinLose)) {
                    Waa.RunAfterNextTransition(m_strScriptWinLose, m_strNodeWinLose, true);
                }

                Waa.NoHdrNextTeleport();
                break;
            case State.TryToEnd:
                break;
        }
    }

    private void OnWaaReloading(Waa waa) {
        SetState(State.WaitForWaaReload);
    }

    private void OnWaaLoaded(Waa waa) {
        SetState(State.Started);
    }

    private bool m_fPushedClock = false;

    private void PushClock(float rdT) {
        // OnUpdate calls this every frame, and popping first undoes the previous frame's push,
        // keeping audio rate pushes and pops balanced.
        PopClock();
        Clock.World.SetRatio(rdT);
        SoundPlayer.instance.PushAudioRate(rdT);
        m_fPushedClock = true;
    }

    private void PopClock() {
        // The flag makes extra pops, such as OnPop with nothing pushed, do nothing.
        if (!m_fPushedClock) {
            return;
        }

        m_fPushedClock = false;
        Clock.World.SetRatio(1.0);
        SoundPlayer.instance.PopAudioRate();
    }

    public override void OnClose() {
        EndFightInternal(null);
    }

    public void EndFightInternal(string strNodeWinLose) {
        // Stored before the state change and read later in the Popped step.
        m_strNodeWinLose = strNodeWinLose;
        SetState(State.TryToEnd);
    }
}
