/// <summary>
/// Starts gameplay from the last saved game once the UI fader is on, or pops itself when there is
/// no saved game.
/// </summary>
public class LoadLastSavedState : GameState {
    public LoadLastSavedState() : base("load_last_saved", GameStateFlags.FadeUI) { }
    public override void OnUpdate() {
        string save = SavedGame.StrLastSaved();
        if (!string.IsNullOrEmpty(save)) {
            // Waits for the fade requested by the FadeUI flag before starting.
            if (FadeState.instance.uiFader.isOn) {
                SWOLE.instance.StartGameplay(save);
            }
        }
        else {
            PopSelf();
        }
    }
}
