using System;

// A DelayState waits for some period of time, then pushes something else.
public class DelayState : GameState {

    public const string NAME = "delay";

    GameState m_stateToPush; // The state to push after the delay expires.
    System.Action m_action;  // OR the action to execute after delay expires.
    float m_dT;               // How long to wait before popping, in seconds.

    /// <summary>
    /// Measured on the dialog clock and fixed on each enter, so re-entering restarts the wait.
    /// </summary>
    double m_tEnd;            // The time the delay will end.

    public DelayState(GameState stateToPush, float dT, bool fFadeUI = false) :
        base(NAME, (fFadeUI ? GameStateFlags.FadeUI : default(GameStateFlags)) | GameStateFlags.DisablePlayerInput | GameStateFlags.DisableUIInput) {
        m_stateToPush = stateToPush;
        m_dT = dT;
    }
    
    public DelayState(Action action, float dT, bool fFadeUI = false) :
        base(NAME, (fFadeUI ? GameStateFlags.FadeUI : default(GameStateFlags)) | GameStateFlags.DisablePlayerInput | GameStateFlags.DisableUIInput) {
        m_action = action;
        m_dT = dT;
    }

    public override void OnEnter() {
        // We use the dialog clock.
        m_tEnd = Clock.Dialog.T() + m_dT;
    }

    public override void OnUpdate() {
        if (Clock.Dialog.T() >= m_tEnd) {
            // Don't go until the UI has faded out.
            if (!F(GameStateFlags.FadeUI) || FadeState.instance.uiFader.isOn) {
                // Pops everything above this delay and then the delay itself, so states pushed
                // meanwhile are discarded.
                GameStateMachine.PopTo(name);
                GameStateMachine.Pop(name);

                // Runs after popping, so a pushed state or the action sees the stack without the
                // delay.
                if (m_stateToPush != null) {
                    GameStateMachine.Push(m_stateToPush);
                }

                if (m_action != null) {
                    m_action();
                }
            }
        }
    }
}
