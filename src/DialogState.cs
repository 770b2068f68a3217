/*
 * Tracks one open Dialog as a game state. Its flags depend on the dialog's script type. It pops
 * itself once the dialog is gone or no longer triggered, and popping while the dialog is still
 * triggered closes it.
 */
using UnityEngine;

public class DialogState : GameState {

    public static string NAME = "dialog";

    public override Transform XfmGetFirstInteractable() {
        // A missing dialog or a popup offers no first interactable.
        if (m_dialog == null || m_dialog.stype == ScriptType.Popup) {
            return null;
        }
        return m_dialog.transform;
    }
    
    private Dialog m_dialog;

    public DialogState(Dialog dialogTarget)
        : base(NAME, GameStateFlags.AllowDebugOverlay | GameStateFlags.Dialog) {
        m_dialog = dialogTarget;
        if (m_dialog != null) {
            // Inspect types hide the world trays and block player and UI input but don't pause the
            // world. Popups only allow menu keys. Any type not listed gets the same flags as
            // Dialog.
            switch (m_dialog.stype) {
                case ScriptType.Dialog:
                case ScriptType.Combat_Normal:
                case ScriptType.Combat_Popover:
                default:
                    AddFlags(GameStateFlags.BlurWorld | GameStateFlags.PauseWorld | GameStateFlags.DisableUIInput | GameStateFlags.NewControlLegendGroup);
                    break;
                case ScriptType.Inspect:
                case ScriptType.Inspect_Immersive:
                    AddFlags(GameStateFlags.HideWorldTrays | GameStateFlags.DisablePlayerInput | GameStateFlags.DisableUIInput | GameStateFlags.NewControlLegendGroup);
                    break;
                case ScriptType.Popup:
                    AddFlags(GameStateFlags.AllowMenuKeys);
                    break;
            }
        }
    }

    public override void OnUpdate() {
        // If the dialog is closed, pop.
        if (m_dialog == null || !m_dialog.isTriggered) {
            PopSelf();
        }
    }

    public override void OnPop() {
        // Close is skipped when the dialog has already ended, so a dialog that closed itself is
        // not closed again.
        if (m_dialog != null && m_dialog.isTriggered) {
            m_dialog.Close();
        }
    }
}
