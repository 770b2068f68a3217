/// <summary>
/// Offers to load newly installed content through a small step machine advanced on every enter and
/// update. The first step pushes a confirm dialog and stores the answer. "Yes" starts loading the
/// content and then polls until the asset bundles finish initializing; "No" goes straight to
/// popping. Each step's action runs once, when SetState first moves to it.
/// </summary>
public class LoadDlcState : GameState {

    public const string NAME = "load_dlc";
    enum State {
        Nil,
        AskToLoad,
        Loading,
        Popping,
    }

    State m_state;
    /// <summary>
    /// Nil until the dialog answers, then True or False; AskToLoad waits while it is Nil.
    /// </summary>
    TFN m_tfnConfirmLoad = TFN.Nil;

    public LoadDlcState()
        : base(NAME, GameStateFlags.AllowDebugOverlay | GameStateFlags.BlurWorld | GameStateFlags.PauseDialog | GameStateFlags.RunApplicationInBackground | GameStateFlags.NewControlLegendGroup) {
    }

    public override void OnEnter() {
        UpdateState();
    }

    public override void OnUpdate() {
        UpdateState();
    }

    private void UpdateState() {
        switch (m_state) {
            // Popping needs nothing more here, since PopSelf ran on entering that step.
            default:
                break;
            case State.Nil:
                SetState(State.AskToLoad);
                break;
            case State.AskToLoad:
                if (m_tfnConfirmLoad == TFN.True) {
                    SetState(State.Loading);
                } else if (m_tfnConfirmLoad == TFN.False) {
                    SetState(State.Popping);
                }
                break;
            case State.Loading:
                // Checked on every update until initialization reports done, then the state pops.
                if (AssetBundleManager.FTryCompleteInit()) {
                    SetState(State.Popping);
                }
                break;
        }
    }

    private void SetState(State state) {
        // Repeated requests for the current step are ignored, so the dialog is pushed and loading
        // is started only once.
        if (state == m_state) {
            return;
        }

        m_state = state;
        switch (m_state) {
            default:
                break;
            case State.AskToLoad:
                GameStateMachine.Push(
                    new ConfirmState(
                        "Load new content?",
                        "New content has been installed. Do you want to start using it now?",
                        "Yes",
                        "No",
                        OnConfirmLoad
                    )
                );
                break;
            case State.Loading:
                AssetBundleManager.TryLoadDlc();
                break;
            case State.Popping:
                PopSelf();
                break;
        }
    }

    private void OnConfirmLoad(bool fLoad) {
        // Only records the answer; the step changes on the next UpdateState.
        m_tfnConfirmLoad = fLoad ? TFN.True : TFN.False;
    }
}
