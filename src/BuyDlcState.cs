/*
 * Sends the player to the game's store page. When the Steam overlay is enabled, it opens the
 * overlay store; otherwise it asks through a confirm dialog and opens the page in the browser on
 * "Yes". Either way the state pops itself on its next update.
 */
using UnityEngine;
using Steamworks;

public class BuyDlcState : GameState {
    public const string NAME = "buydlc";

    public BuyDlcState()
        : base(NAME, GameStateFlags.PauseDialog | GameStateFlags.DisablePlayerInput | GameStateFlags.DisableUIInput) {
    }

    public override void OnPush() {
        // Without the overlay the store can't be shown in game, so the browser route is offered
        // instead.
        if (SteamUtils.IsOverlayEnabled()) {
            // Call Steam DLC page
            AppId_t appid = SteamManager.APPID;
            SteamFriends.ActivateGameOverlayToStore(appid, EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
        }
        else {
            GameStateMachine.Push(
                new ConfirmState(
                    "Visit the Steam store",
                    "Do you want to view available DLC in Steam?",
                    "Yes",
                    "No",
                    OnConfirmViewStoreSteam));
        }
    }

    public override void OnUpdate() {
        // Immediately close this state.
        PopSelf();
    }

    private void OnConfirmNoPurchase(bool fIgnore) {
        PopSelf();
    }

    private static void OnConfirmViewStoreSteam(bool f) {
        // A "No" answer ends here with nothing opened.
        if (f == false) {
            return;
        }

        Application.OpenURL("https://store.steampowered.com/app/1939160/Shadows_Over_Loathing/");
        
    }
}
