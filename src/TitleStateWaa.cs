/*
 * Title-screen game state. On push it fades the UI, teleports to the title waa and enters Ready.
 * Each update, once no load is pending, it hands off to DLC loading when that poll succeeds.
 * Otherwise C continues from the save list and L opens the load menu. Popping moves it to Popped,
 * which stops the key handling.
 */
using UnityEngine;

public class TitleStateWaa : GameState {
	public const string NAME = "title_screen";

	public override bool FTryGetWaareq(ref WaaRequest waareq) {
		waareq = Waa.waareqTeleport;
		return true;
	}

	public const float SIGN_BUTTON_DELAY = 0.5f;

	const string TITLE_WAA = "aaa_titlescreen";

	enum State {
		Nil, Ready, Popped
	}
	State m_state;

	public TitleStateWaa() : base(NAME, GameStateFlags.AllowDebugOverlay | GameStateFlags.HideUIAtPush | GameStateFlags.RunApplicationInBackground | GameStateFlags.NewControlLegendGroup | GameStateFlags.AllowMenuKeys) {
	}

	void SetState(State state) {
		m_state = state;
	}

	public override void OnPush() {
		FadeState.FadeUIForTicks(3);

		Waa.TeleportToWaa(TITLE_WAA, false);    // don't allow replay of this - causes issues with starting new games, etc

		SWOLE.SetPlatformConstantsOnPlayer();

		SetState(State.Ready);
	}

	public override void OnUpdate() {

		// Input is ignored while a waa is loading or about to load, as it is right after the
		// teleport in OnPush.
		if (Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad) {
			return;
		}

		if (m_state == State.Ready) {
			if (DLC.FTryPollDlcInstalled()) {
				GameStateMachine.Push(new LoadDlcState());
				return;
			}

			// Continue needs at least one save, but the load list opens only when there are two or
			// more.
			if (Controls.ui.GetKeycode(KeyCode.C)) {
				var rgstr = SavedGame.AstrGetSaveFileList();
				if (rgstr != null && rgstr.Length > 0) {
					TryContinue(0);
				}
			}
			else if (Controls.ui.GetKeycode(KeyCode.L)) {
				var rgstr = SavedGame.AstrGetSaveFileList();
				if (rgstr != null && rgstr.Length > 1) {
					PushState(new LoadState());
				}
			}
		}
	}

	public override void OnPop() {
		SetState(State.Popped);
	}

	/// <summary>
	/// When MPlayer.instance.FCanLoad fails, a confirm dialog about missing add-on content is
	/// pushed instead of a load.
	/// </summary>
	void TryContinue(float dTDelay) {
		if (MPlayer.instance.FCanLoad()) {
			GameStateMachine.Push(new DelayState(new LoadLastSavedState(), dTDelay, true));
			return;
		}
		PushState(new ConfirmState("Requires DLC", "The character you selected has been saved with add-on content, but that content isn't loaded right now. You can check your game installation and try again, or choose another character to play.", "Huh", null, null, false, false));
	}
}
