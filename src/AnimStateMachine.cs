/*
 * Plays named animation states on layer 0 of an Animator. The states come from an
 * MAnimStateMachine model that is looked up by name, and the class runs each state's script at
 * entry points such as start, end, loop, tick and animation markers. Setup binds the animator and
 * model. SetState crossfades into a state's animation hash, and ManageTransition, script
 * TRANSITION commands and TRIGGERFRAME markers can also move between states. OnStateUpdate stores
 * the animator's normalized time in m_gNext. PreUpdate and PostUpdate act only once that sample
 * has moved past m_gPrev: PreUpdate detects cycle wraps and transition readiness, and PostUpdate
 * auto-transitions and commits the sample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

public class AnimStateMachine : StateMachineBehaviour {
    /// <summary>
    /// Script entry names. An empty marker name reaches scripts as MARKER, and TRIGGER, INTERRUPT
    /// and RESORT markers also set flags or counters in OnMarker.
    /// </summary>
    private const string START = "start";
    private const string LOOP = "loop";
    private const string MARKER = "marker";
    public const string TRIGGER = "trigger";
    private const string END = "end";
    private const string RESORT = "resort";
    private const string TICK = "tick";
    private const string INTERRUPT = "interrupt";

    /// <summary>
    /// Serialized model name read through dataName. Setup reloads the model only when the name it
    /// is given differs from this one.
    /// </summary>
    [SerializeField] protected string stateMachineId;

    public string dataName {
        get { return stateMachineId; }
        private set { stateMachineId = value; }
    }
    public MData dataRoot { get; private set; }

    private Animator m_ator;
    private MAnimStateMachine m_masm;
    private string m_strStateTransitionDefault; // used only if there is no stateNext for the current animState
    /// <summary>
    /// Normalized start time passed as gOffset when ManageTransition falls back to the default
    /// state.
    /// </summary>
    private float m_gOffsetStateTransitionDefault;

    /// <summary>
    /// Current state. The previous state is kept so FTryGetMoveDistance can still report root
    /// motion while crossfading out of it.
    /// </summary>
    private MAnimStateMachine.AnimData m_ad;
    private MAnimStateMachine.AnimData m_adPrev;
    /// <summary>
    /// Flags the current state was started with, minus ForceStartAnimation, which affects only that
    /// one start.
    /// </summary>
    private StartAnimFlags m_saf;
    /// <summary>
    /// Normalized times whose integer part counts finished cycles. m_gPrev is the last committed
    /// sample, and m_gNext is the newest one or m_gPrev - 1 while no new sample has arrived.
    /// </summary>
    private float m_gPrev;
    private float m_gNext;

    private bool m_fWantSync;       // want to sync this animation to beats
    private int m_cCycleSync;       // cCycle for the above
    /// <summary>
    /// Any negative value means transitionTime falls back to the model's default.
    /// </summary>
    private float m_dTTransitionOverride = -1f;
    private float m_dTFadeEntering;
    /// <summary>
    /// True until the first SetStateInternal, so the first DetectTransition marks the machine ready
    /// at once. It is set again when a state's hash is missing from the animator.
    /// </summary>
    private bool m_fForceImmediateTransition = true;

    /// <summary>
    /// Set by empty or TRIGGER markers and cleared whenever the animator enters a state.
    /// FReadyToAdvanceScriptQueue reads it.
    /// </summary>
    private bool m_fHitQueueMarker;
    private bool m_fInterruptible;
    /// <summary>
    /// Set when an auto-transition resolves to the current state. It blocks further readiness
    /// checks until DetectTransition sees the cycle wrap.
    /// </summary>
    private bool m_fAutoTransitionedToSameState;
    /// <summary>
    /// Hash of the state being crossfaded into. While it equals the current hash, OnStateUpdate
    /// ignores samples; OnStateEnter clears it to zero.
    /// </summary>
    private int m_nStateEntering;
    public bool isReadyToTransition { get; private set; }
    /// <summary>
    /// Each RESORT marker adds one, and each OnStateExit consumes one by requesting another depth
    /// resort.
    /// </summary>
    private int m_cResortOnExit;
    /// <summary>
    /// Created on first script call and reused for every later state and script entry.
    /// </summary>
    private MEvalContext m_ectx;

    private static List<AnimatorClipInfo> s_aAciTmp = new List<AnimatorClipInfo>();
    /// <summary>
    /// Instance whose script is running right now, so the static TrySyncAnimation can reach it.
    /// </summary>
    private static AnimStateMachine s_asmRunningScript;

    /// <summary>
    /// When the animator changes, the BodyBuilder marker subscription moves from the old animator's
    /// parents to the new one's, and the current state is forgotten. Passing the same name again
    /// does not re-enter the default state.
    /// </summary>
    public void Setup(Animator ator, MData data, string strAsmName, bool fMissingStateMachineOkay = false) {
        if (m_ator != ator) {
            if (m_ator != null) {
                // unsubscribe from BB event stream
                var bb = m_ator.GetComponentInParent<BodyBuilder>();
                if (bb != null) {
                    bb.onMarker -= OnMarker;
                }
            }

            m_ator = ator;
            dataRoot = data;

            if (m_ator != null) {
                // subscribe to BB event stream
                var bb = m_ator.GetComponentInParent<BodyBuilder>();
                if (bb != null) {
                    bb.onMarker += OnMarker;
                }
            }

            // we changed animators so we don't know what state we on anymore!
            m_ad = MAnimStateMachine.AnimData.None;
        }

        // A new non-empty name loads the model and snaps to its default state without a fade. An
        // empty name drops the model, which makes isSetUp false.
        if (dataName != strAsmName) {
            dataName = strAsmName;
            if (!string.IsNullOrEmpty(dataName)) {
                m_masm = ModelManager.GetAnimStateMachine(dataName);
                if (m_masm != null) {
                    if (!string.IsNullOrEmpty(m_masm.defaultState)) {
                        SetState(m_masm.defaultState, StartAnimFlags.Snap);
                    }
                }
            } else {
                m_masm = null;
            }
        }
    }

    /// <summary>
    /// Unity callbacks and SetStateInternal do nothing unless this is true.
    /// </summary>
    public bool isSetUp {
        get { return m_masm != null; }
    }

    public void SetDefaultState(string strState, float gOffset) {
        m_strStateTransitionDefault = strState;
        m_gOffsetStateTransitionDefault = gOffset;
    }

    public void SetTransitionTime(float dT) {
        m_dTTransitionOverride = dT;
    }

    public void ClearTransitionTime() {
        m_dTTransitionOverride = -1f;
    }

    public bool FHasState(string strName) {
        if (m_masm == null) {
            return false;
        }

        return m_masm.mpNameData.ContainsKey(strName);
    }

    /// <summary>
    /// True only after an empty or TRIGGER marker has fired in the named state since the animator
    /// last entered a state.
    /// </summary>
    public bool FReadyToAdvanceScriptQueue(string strName) {
        if (m_ad.name == strName && m_fHitQueueMarker) {
            return true;
        }
        return false;
    }

    public bool FIsInterruptible() {
        return m_fInterruptible;
    }

    public void PreUpdate(float dT) {
        // A state with hash 0 has no animation, so it is checked on every call. Otherwise the
        // check waits for a sample newer than m_gPrev. TICK runs on every call.
        if (m_ad.animHash == 0 || m_gNext > m_gPrev) {
            DetectTransition(dT);
        }
        CallScript(TICK);
    }

    public void PostUpdate() {
        if (m_ad.animHash == 0 || m_gNext > m_gPrev) {
            ManageTransition();
            m_gPrev = m_gNext;
        }
        // Marks m_gNext as empty so the next OnStateUpdate sample is taken and nothing advances
        // until it arrives.
        m_gNext = m_gPrev-1f;
    }
    public string stateName => m_ad.name;
    public MAnimStateMachine.AnimData state => m_ad;
    public bool syncStateToRhythm => m_fWantSync;
    public MAnimStateMachine.AnimData StateForName(string strName) {
        if (m_masm == null) {
            return MAnimStateMachine.AnimData.None;
        }

        MAnimStateMachine.AnimData ad;
        // An unknown name returns whatever default value TryGetValue leaves in ad.
        m_masm.mpNameData.TryGetValue(strName, out ad);
        return ad;
    }
    public void PrepareForDestruction() {
        ClearScriptQueue();
    }

    void OnMarker(string strName) {
        // NOTE: this gets called mid-transition!!
        if (String.IsNullOrEmpty(strName)) {
            m_fHitQueueMarker = true;
            strName = MARKER;
        } else if (strName == TRIGGER) {
            m_fHitQueueMarker = true;
        } else if (strName == INTERRUPT) {
            m_fInterruptible = true;
        } else if (strName == RESORT){
            if (m_ator != null) {
                // Requests a depth resort now and queues one more for the next state exit.
                Resort();
                m_cResortOnExit++;
            }
        }
        CallScript(strName);
    }

    void Resort() {
        if (m_ator == null) {
            return;
        }

        DepthSortingElement dse = m_ator.GetComponentInParent<DepthSortingElement>();
        if (dse == null) {
            return;
        }

        dse.RequestUpdate();
    }
    
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        if (!isSetUp) {
            return;
        }

        // Only the state SetStateInternal crossfaded into clears the entering hash and re-reads
        // m_gPrev from the animator. Every state entered clears both marker flags.
        if (stateInfo.shortNameHash == m_nStateEntering) {
            m_nStateEntering = 0;
            m_gPrev = stateInfo.normalizedTime;
        }
        m_fHitQueueMarker = false;
        m_fInterruptible = false;
    }

    /// <summary>
    /// Precedence: the SetTransitionTime override first, then the model's default, then the
    /// MAnimStateMachine constant when no model is loaded.
    /// </summary>
    public float transitionTime => m_dTTransitionOverride >= 0f ? m_dTTransitionOverride : m_masm != null ? m_masm.defaultTransitionTime : MAnimStateMachine.TRANSITION_TIME;

    public bool isInTransition {
        get {
            if (m_ator == null) {
                return false;
            }

            // Layer 0 has next-clip info only while a crossfade is running.
            if (m_ator.GetNextAnimatorClipInfoCount(0 /*layerIndex*/ ) == 0) {
                return false;
            }

            return true;
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        if (!isSetUp) {
            return;
        }

        // Samples from other states are ignored, as are samples taken while still entering the
        // current state. With hash 0 and nothing entering, the second check also returns, so no
        // time is recorded.
        if (m_ad.animHash != 0) {
            if (stateInfo.shortNameHash != m_ad.animHash) {
                return;
            }
        }

        if (m_nStateEntering == m_ad.animHash) {
            return;
        }

        float gNext = stateInfo.normalizedTime;
        // A sample behind m_gPrev is dropped, so time never runs backward.
        if (gNext < m_gPrev) {
            return;
        }

        // When m_gNext already holds a valid sample, only a smaller one replaces it. For example,
        // with m_gPrev 1.0 and m_gNext 1.2, a later 1.3 is ignored.
        if (m_gNext >= m_gPrev && gNext > m_gNext) {
            return;
        }
        
        m_gNext = gNext;
    }

    void DetectTransition(float dT) {
        // Readiness means the end of the current cycle falls within transitionTime plus one tick.
        // For example, length 2s, transition 0.25s and dT 1/60 give dg 0.125 and dgTic about
        // 0.0083. Then m_gPrev 0.4 with m_gNext 0.88 gives floor(1.013) = 1, which differs from 0,
        // so the state is ready.
        float gfPrev = Mathf.Floor(m_gPrev);
        if (!m_fAutoTransitionedToSameState && !isReadyToTransition) {
            bool fReadyToTransition;
            if (m_fForceImmediateTransition) {
                fReadyToTransition = true;
            } else if (m_ad.animHash == 0) {
                fReadyToTransition = true;
            } else if (m_ad.length <= transitionTime) {
                // tricky case; don't know what THIS looks like!
                fReadyToTransition = true;
            } else {
                float dg = transitionTime / m_ad.length;
                float dgTic = dT / m_ad.length;
                float gfCur = Mathf.Floor(m_gNext + dg + dgTic);
                if (gfPrev != gfCur) {
                    fReadyToTransition = true;
                } else {
                    fReadyToTransition = false;
                }
            }
            if (fReadyToTransition) {
                isReadyToTransition = true;
            }
        }

        // A change in the integer part means the cycle wrapped. LOOP then runs, and the same-state
        // block is lifted so ManageTransition may act again.
        var gfCycle = Mathf.Floor(m_gNext);
        if (gfPrev != gfCycle) {
            m_fAutoTransitionedToSameState = false;
            CallScript(LOOP);
            return;
        }

        if (m_ad.animHash == 0) {
            // if the state has length 0, another auto transition won't happen, so reset this
            m_fAutoTransitionedToSameState = false;
        }
    }

    void ManageTransition() {
        // manages transitions between states if we don't get a transition signal from the script
        var gfPrev = Mathf.Floor(m_gPrev);
        // The next state is the current state's stateNext. Failing that it is the default state,
        // unless the Wander flag is set, in which case nothing follows.
        if (!m_fAutoTransitionedToSameState && isReadyToTransition) {
            string strsfStateNext;
            float offset = 0.0f;
            if (!String.IsNullOrEmpty(m_ad.stateNext)) {
                strsfStateNext = m_ad.stateNext;
            } else if (!m_saf.HasFlag(StartAnimFlags.Wander)) {
                strsfStateNext = m_strStateTransitionDefault;
                offset = m_gOffsetStateTransitionDefault;
            } else {
                strsfStateNext = null;
            }

            if (!String.IsNullOrEmpty(strsfStateNext)) {
                // A comma list is sampled so every name has equal odds. For "a,b,c", a starts
                // chosen, b replaces it with odds 1/2, and c replaces the result with odds 1/3,
                // leaving each at 1/3.
                var ich = strsfStateNext.IndexOf(',');
                if (ich >= 0) {
                    // we don't worry about gPrev being within 1 at the start here, because fAutoTransition will always be false at the start
                    int cStatesTotal = 1;
                    int ichMic = 0, ichMac = ich;

                    while (true) {
                        var ichNext = strsfStateNext.IndexOf(',', ich + 1);
                        if (ichNext < 0) {
                            break;
                        }
                        ++cStatesTotal;
                        if (UnityEngine.Random.Range(0, cStatesTotal) == 0) {
                            ichMic = ich + 1;
                            ichMac = ichNext;
                        }
                        ich = ichNext;
                    }
                    ++cStatesTotal; // for the part after the last comma.
                    if (UnityEngine.Random.Range(0, cStatesTotal) == 0) {
                        ichMic = ich + 1;
                        ichMac = strsfStateNext.Length;
                    }

                    strsfStateNext = strsfStateNext.Substring(ichMic, ichMac - ichMic);
                }

                // If the pick is the current state, nothing restarts. Readiness is dropped until
                // the next cycle wrap.
                if (m_ad.name != strsfStateNext) {
                    using (new Lc("auto-transition " + dataName + " from " + m_ad.name + " to " + strsfStateNext)) {

                        // The fade fits the time left in the cycle, clamped to between 0 and
                        // transitionTime. For example, length 2s with m_gNext 0.9 and gfPrev 0
                        // gives 0.2s. Only Wander carries over into the new state.
                        var dT = m_ad.length * (1.0f - (m_gNext - gfPrev));
                        SetStateInternal(strsfStateNext, m_saf & StartAnimFlags.PreservedInTransition, Mathf.Clamp(dT, 0, transitionTime), offset, -1f, -1f);
                    }
                } else {
                    isReadyToTransition = false;
                    m_fAutoTransitionedToSameState = true;
                }
            }
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        if (!isSetUp) {
            return;
        }

        // Each exit consumes one pending resort queued by a RESORT marker.
        if (m_cResortOnExit > 0) {
            --m_cResortOnExit;
            Resort();
        }
    }

    /// <summary>
    /// Passes dTLeft -1 so the fade defaults to transitionTime unless Snap or dTTransition says
    /// otherwise.
    /// </summary>
    public void SetState(string strName, StartAnimFlags saf, float gOffset = 0.0f, float rdT = -1f, float dTTransition = -1f) {
        SetStateInternal(strName, saf, -1f, gOffset, rdT, dTTransition);
    }

    void SetStateInternal(string strState, StartAnimFlags saf, float dTLeft, float gOffset, float rdT, float dTTransition) {
        if (String.IsNullOrEmpty(strState)) {
            return;
        }

        if (!isSetUp) {
            return;
        }

        // Cleared even when the checks below return early.
        m_fForceImmediateTransition = false;

        strState = strState.Trim();
        if (!m_masm.mpNameData.TryGetValue(strState, out MAnimStateMachine.AnimData ad)) {
            return;
        }

        if (m_ator == null) {
            return;
        }

        // END runs with the old state still current. START runs after the swap, so SYNCANIMATION
        // in it sets m_fWantSync before the restart check below.
        ClearScriptQueue();
        CallScript(END);

        m_fAutoTransitionedToSameState = false;
        // Re-entering the same state leaves its animation running unless ForceStartAnimation is
        // set or the START script asked for beat sync.
        bool fNew = m_ad.name != ad.name || saf.HasFlag(StartAnimFlags.ForceStartAnimation);
        m_adPrev = m_ad;
        m_ad = ad;
        m_saf = saf & ~StartAnimFlags.NotPreservedOnStart;
        isReadyToTransition = false;
        m_fWantSync = false;
        CallScript(START);

        // States without an animation hash only run scripts.
        if (m_ad.animHash == 0) {
            return;
        }

        if (!fNew && !m_fWantSync) {
            return;
        }

        if (!m_ator.HasState(0, m_ad.animHash)) {
            // if this state doesn't appear in the animator, we force ourselves to be ready
            // to transition to whatever state they were trying to arrive at immediately.  this can allow us
            // to have a half-baked but still testable animState system with several states that are not yet
            // wired up in
            m_fForceImmediateTransition = true;
            isReadyToTransition = true;
            return;
        }

        float dT;
        // Fade time: 0 for Snap, then an explicit dTTransition, then transitionTime on the
        // SetState path, otherwise the remaining-cycle time from ManageTransition.
        if (m_saf.HasFlag(StartAnimFlags.Snap)) {
            dT = 0.0f;
        } else if (dTTransition >= 0f) {
            dT = dTTransition;
        } else if (dTLeft < 0.0f) {
            dT = transitionTime;
        } else {
            dT = dTLeft;
        }

        // A positive rdT scales the state's speed. The floor keeps the speed above zero.
        float speed = m_ad.speed;
        if (rdT > 0f) {
            speed *= rdT;
        }
        speed = Mathf.Max(0.0001f, speed); // speed of 0.0 should be >> speed of 0.0001

        // adjsut speed to fit one cycle per sync
        if (m_fWantSync && SoundPlayer.isBeatPlaying) {
            float c =  m_cCycleSync < 1 ? 1 : m_cCycleSync;
            float sAvg = (m_ad.length / (speed * c));
            float B = (float)SoundPlayer.bps;
            float h = sAvg * B;

            // we want to stay within 50%...
            if (Mathf.Abs(speed - h) > Mathf.Abs(speed - 2f * h)) {
                h *= 2f;
                c *= 0.5f;
            } else if (Mathf.Abs(speed - h) > Mathf.Abs(speed - 0.5f * h)) {
                h *= 0.5f;
                c *= 2f;
            }


            // update speed and offset:
            speed = h;
            gOffset = (float)SoundPlayer.uBeat / c;
        }

        // The speed applies to the whole Animator. The crossfade start offset is in seconds
        // (gOffset * length), while m_gPrev keeps the normalized value.
        m_ator.speed = speed;
        m_nStateEntering = m_ad.animHash;
        m_dTFadeEntering = dT;
        m_ator.CrossFadeInFixedTime(m_ad.animHash, dT, 0 /*layer*/, gOffset*m_ad.length);
        m_gPrev = gOffset;
        m_gNext = m_gPrev-1f;
    }

    void ReportInfo() {
    }

    void ClearScriptQueue() {
        // Nothing is cleared before the first script has run.
        if (m_ectx != null) {
            ScriptQueue.ClearQueue(m_ectx);
        }
    }

    void CallScript(string strEntry) {
        // Does nothing when the current state has no script.
        if (String.IsNullOrEmpty(m_ad.script) || m_masm == null) {
            return;
        }
        if (m_ectx == null) {
            m_ectx = new MEvalContext(null /*aliases*/, ScriptRunFlags.RedirectPositionActions|ScriptRunFlags.RedirectMoveCommands);
            m_ectx.scriptHandler = new CallbackScriptHandler(HandleCommand);
            // WAA_ELEMENT data gets a "me" alias that points at its element id.
            if (dataRoot != null && dataRoot.category == MData.Category.WAA_ELEMENT) {
                m_ectx.AddAliasInternal("me", "element:"+dataRoot.id);
            }
        }
        // The previous value is saved and restored, so a script that starts another state's script
        // nests correctly.
        AnimStateMachine asmPrev = s_asmRunningScript;
        s_asmRunningScript = this;
        using (new Lc("from animation state machine " + m_masm.id + ", state " + m_ad.name + (dataRoot != null ? ", for element " : " (for no known element)") + (dataRoot != null ? dataRoot.id : ""))) {
            ScriptContext.RunScript(m_ectx, m_ad.script, strEntry);
        }
        s_asmRunningScript = asmPrev;
    }

    /// <summary>
    /// Returns true for the three ops handled here and false for any other op.
    /// </summary>
    bool HandleCommand(MEvalContext ectx, MCommand cmd) {
        switch (cmd.op) {
        case MCommand.Op.SYNCANIMATION: {
            int cargs = cmd.argCount;
            // With no argument, sync spans 2 cycles. The flag takes effect during the next
            // SetStateInternal.
            int cCycle = (cargs > 0) ? cmd.NArg(0) : 2;
            m_fWantSync = true;
            m_cCycleSync = cCycle;
        } break;
        case MCommand.Op.TRIGGERFRAME: {
            // The trigger goes through the parent BodyBuilder when there is one; otherwise
            // OnMarker is called directly.
            var bb = m_ator.GetComponentInParent<BodyBuilder>();
            if (bb != null) {
                bb.OnAnimationMarker(TRIGGER);
            } else {
                OnMarker(TRIGGER);
            }
        } break;
        case MCommand.Op.TRANSITION: {
            int cargs = cmd.argCount;
            if (cargs > 0) {
                string strState = (string)cmd.StrArg(0);
                float dT = cargs > 1 ? cmd.DtArg(1) : transitionTime;
                // Keeps only the Wander flag. The second argument, when given, sets the fade time.
                SetStateInternal(strState, m_saf & StartAnimFlags.Wander, -1.0f, 0.0f, -1f, dT);
            }
        } break;
        default: {
            return false;
        }
        }
        return true;
    }

    /// <summary>
    /// Does nothing unless a state machine's script is running right now.
    /// </summary>
    public static void TrySyncAnimation(int cCycle) {
        if (s_asmRunningScript == null) {
            return;
        }
        s_asmRunningScript.m_fWantSync = true;
        s_asmRunningScript.m_cCycleSync = cCycle;
    }

    public bool FTryGetMoveDistance(out float s) {
        if (m_ator == null) {
            s = 0;
            return false;
        }

        // Reports sideways motion as the x of deltaPosition in the animator's local space. This
        // happens for root-motion states, and also while crossfading from a root-motion previous
        // state into the current one.
        if (m_ad.hasRootMotion) {
            s = m_ator.transform.InverseTransformVector(m_ator.deltaPosition).x;
            return true;
        }

        if (m_adPrev.hasRootMotion) {
            if (m_ator.GetNextAnimatorStateInfo(0).shortNameHash == m_ad.animHash) {
                if (m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash == m_adPrev.animHash) {
                    s = m_ator.transform.InverseTransformVector(m_ator.deltaPosition).x;
                    return true;
                }
            }
        }

        s = 0;
        return false;
    }

    private string m_strLogPrefix;
    private string strLogPrefix {
        get {
            // Built from dataName at first use and then reused.
            if (m_strLogPrefix==null) { m_strLogPrefix = "[ASM "+dataName+"] "; }
            return m_strLogPrefix;
        }
    }
    /// <summary>
    /// Calls compile away unless LOGGING or DEBUG_LOGGING is defined. A message prints only when
    /// the data's "animlog" value is at least its verbosity.
    /// </summary>
    [System.Diagnostics.Conditional("LOGGING")] [System.Diagnostics.Conditional("DEBUG_LOGGING")]
    void Log(string str, int verbosity = 1) {
        if (dataRoot!=null) {
            if (dataRoot.GetInt("animlog",0,false) >= verbosity) {
                Debug.Log(strLogPrefix + str);
            }
        }
    }

    [Flags]
    public enum StartAnimFlags {
        None    = 0x0,
        Snap    = 0x1, // means "don't fade to the playing state; snap to it!"
        Wander  = 0x2, // only preserved until the first transition or script change
        ForceStartAnimation = 0x4, // start the animation even if we are trying to play the state we are currenly in

        /// <summary>
        /// Wander carries into auto-transitions; ForceStartAnimation is stripped as soon as a state
        /// starts.
        /// </summary>
        PreservedInTransition = Wander,
        NotPreservedOnStart = ForceStartAnimation
    }
}
