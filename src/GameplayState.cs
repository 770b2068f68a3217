/*
 * Hosts normal play for one loaded character. Pushing loads the save, teleports to the saved area
 * and builds the world tray overlays. A load that doesn't succeed sends the game back to the title
 * with an error dialog on the next update. OnExit re-requests the current area at the player's
 * position. Popping saves only after a good load, destroys the overlays and clears the player.
 */
using UnityEngine;
using System;

public class GameplayState : GameState {
	public const string NAME = "gameplay";

    private const string OVERLAY_PREFAB = "prefabs/ui/top_bar";
    private const string EFFECTS_PREFAB = null;
    private const string ACTION_PREFAB = "prefabs/ui/action_overlay";
    private const string SPEEDRUNNER_PREFAB = "prefabs/ui/speedrunner_overlay";

	private string m_strSave;

    private enum LoadResult {
        Nil,
        Failed,
        CantLoad,
        Succeeded,
    }

    private GameObject m_gobjOverlay;
    private GameObject m_gobjEffects;
    private GameObject m_gobjAction;
    private GameObject m_gobjSpeedrunner;

    private LoadResult m_loadresult;

    /// <summary>
    /// This form has no save name, so OnPush leaves the result Failed.
    /// </summary>
    public GameplayState()
        : base(NAME, GameStateFlags.Default) {
        m_strSave = null;
    }

    public string strWaaRestore {
        // The area id of the pending teleport request.
        get { return Waa.waareqTeleport.waaid; }
    }

    public override bool FTryGetWaareq(ref WaaRequest waareq) {
        // Hands back the pending teleport request as this state's area request.
        waareq = Waa.waareqTeleport;
        return true;
    }
    
    public GameplayState(string strSave)
        : base("gameplay", GameStateFlags.AllowDebugOverlay | GameStateFlags.NewControlLegendGroup | GameStateFlags.AllowMenuKeys) {
        m_strSave = strSave;
    }

    public override void OnPush() {
        // Failed is the starting value. Only a complete load reaches Succeeded, and only a player
        // that FCanLoad rejects gives CantLoad.
        m_loadresult = LoadResult.Failed;
        // Load the given save.

        string strWaa;
        // Needs a save name, a file that loads, and a non-empty area string from that file.
        if (!string.IsNullOrEmpty(m_strSave) && SavedGame.LoadFile(m_strSave, out strWaa) && !string.IsNullOrEmpty(strWaa)) {
            if (MPlayer.instance.FCanLoad()) {
                // The area string is comma separated. Example: "a,3,5" teleports to point (3, 5)
                // in area a, and "a,3,5,f" also sets facing f. "a" or "a,3" teleport to the area
                // itself.
                var astrParts = strWaa.Split(',');
                if (astrParts.Length > 0) {
                    MWaa mWaa = ModelManager.GetWaa(astrParts[0]);
                    // An unknown area id leaves the result Failed.
                    if (mWaa != null) {
                        if (astrParts.Length == 3 || astrParts.Length == 4) {
                            Waa.TeleportWithPoint(astrParts[0], int.Parse(astrParts[1]), int.Parse(astrParts[2]), false);
                            if (astrParts.Length == 4) {
                                Waa.SetFacingNextTeleport(astrParts[3]);
                            }
                        }
                        else {
                            Waa.TeleportToWaa(astrParts[0], false);
                        }
                        Waa.FadeUINextTeleport();
                        Waa.NoHdrNextTeleport();
                        m_loadresult = LoadResult.Succeeded;
                    }
                }
            } else {
                m_loadresult = LoadResult.CantLoad;
            }
        }

        // Runs whatever the load result.
        Tracking.OnLoadCharacter();

        string strOverlay = OVERLAY_PREFAB;
        string strEffects = EFFECTS_PREFAB;
        string strAction = ACTION_PREFAB;
        string strSpeedrunner = SPEEDRUNNER_PREFAB;

        m_gobjOverlay = GameObject.Instantiate<GameObject>(PrefabLoader.Load<GameObject>(strOverlay));
        m_gobjOverlay.transform.SetParent(UI.worldTrayParent, false);

        // The effects overlay is made only when its prefab path is non-empty; the others follow
        // the same check except the top bar, which is always made.
        if (!string.IsNullOrEmpty(strEffects)) {
            m_gobjEffects = GameObject.Instantiate<GameObject>(PrefabLoader.Load<GameObject>(strEffects));
            m_gobjEffects.transform.SetParent(UI.worldTrayParent, false);
        }

        if (!string.IsNullOrEmpty(strAction)) {
            m_gobjAction = GameObject.Instantiate<GameObject>(PrefabLoader.Load<GameObject>(strAction));
            m_gobjAction.transform.SetParent(UI.worldTrayParent, false);
        }

        if (!string.IsNullOrEmpty(strSpeedrunner)) {
            m_gobjSpeedrunner = GameObject.Instantiate<GameObject>(PrefabLoader.Load<GameObject>(strSpeedrunner));
            m_gobjSpeedrunner.transform.SetParent(UI.worldTrayParent, false);
        }
    }

    public override void OnUpdate() {
        if (m_loadresult == LoadResult.Succeeded) {
            return;
        }
        
        string strMessage = "That save didn't load properly. Please contact customer support, and we'll help you get your character back!";
        string button = "I will!";
        // CantLoad swaps in a message about missing content; Failed keeps the default support
        // message.
        switch (m_loadresult) {
            case LoadResult.CantLoad:
                strMessage = "This character requires specific content that is not installed. Try installing that content, or choose another character to play for now.";
                button = "Okay";
                break;

            case LoadResult.Failed:
                break;
        }

        SWOLE.instance.ReturnToTitle(true);
        // The error dialog has no "No" button and no callback, and it is placed above the UI fader
        // so it draws over it.
        GameStateMachine.Push(new ConfirmState("Something went wrong!", strMessage, button, null, null, false, true));
    }

    public override void OnExit() {
        // Skipped while an area load is under way or pending, and when the pending teleport
        // targets another area.
        if (Waa.instance.isLoadingOrGoingToLoad) {
            return;
        }

        WaaRequest waareq = Waa.waareqTeleport;
        if (waareq.waaid != Waa.instance.waaid) {
            return;
        }

        PlayerController player = PlayerController.instance;
        if (player != null) {
            // Re-teleports into the current area at the player's position, or to the area itself
            // when no player exists.
            Waa.TeleportWithPoint(waareq.waaid, player.transform.position, true);
        } else {
            Waa.TeleportToWaa(waareq.waaid, true);
        }
    }

    public override void OnPop() {
        // Save the current state.
        if (m_loadresult == LoadResult.Succeeded) {
            // Failed or refused loads skip saving.
            SWOLE.MaybeSave();
        }

        // Unity treats unset or destroyed objects as false, so missing overlays, such as the
        // effects one, are skipped.
        if (m_gobjOverlay) {
            GameObject.Destroy(m_gobjOverlay);
        }

        if (m_gobjEffects) {
            GameObject.Destroy(m_gobjEffects);
        }

        if (m_gobjAction) {
            GameObject.Destroy(m_gobjAction);
        }

        if (m_gobjSpeedrunner) {
            GameObject.Destroy(m_gobjSpeedrunner);
        }

        // The player is cleared last, after the save above.
        MPlayer.instance.Clear();
    }
}
