/*
 * Shows the keyboard options screen under the UI parent, and its close event pops the state.
 * Entering makes the first CanvasGroup under the screen interactable, and exiting turns that off,
 * so the table takes input only between the two. Popping updates area elements, closes and
 * destroys the screen, and requests a top bar refresh.
 */
using UnityEngine;

public class KeyboardOptionsState : MenuOverlayState {

    public const string NAME = "keyboard_options";

    private KeyboardOptions m_keyopts;

    public KeyboardOptionsState()
        : base(NAME) {
        AddFlags(GameStateFlags.NewControlLegendGroup | GameStateFlags.EscapeToClose);
    }

    public override void OnPush() {
        string strPrefab = "prefabs/ui/keyboard_options";
        m_keyopts = GameObject.Instantiate<KeyboardOptions>(PrefabLoader.Load<KeyboardOptions>(strPrefab));
        m_keyopts.transform.SetParent(UI.uiParent, false);
        m_keyopts.onClose += OnCloseUI;
    }

    public override void OnEnter() {
        base.OnEnter();
        m_keyopts.Refresh();

        if (m_keyopts != null) {
            // GetComponentInChildren also checks the screen's own object, so a CanvasGroup on the
            // root is picked first.
            CanvasGroup canvasgroupTable = m_keyopts.GetComponentInChildren<CanvasGroup>();
            if (canvasgroupTable != null) {
                canvasgroupTable.interactable = true;
            }
        }
    }

    public override void OnExit() {
        base.OnExit();

        if (m_keyopts != null) {
            CanvasGroup canvasgroupTable = m_keyopts.GetComponentInChildren<CanvasGroup>();
            if (canvasgroupTable != null) {
                canvasgroupTable.interactable = false;
            }
        }
    }

    public override void OnPop() {
        // Skipped when no area instance exists.
        if (Waa.instance != null) {
            Waa.instance.UpdateElementsAfterScript();
        }

        m_keyopts.OnClose();
        GameObject.Destroy(m_keyopts.gameObject);
        m_keyopts = null;

        TopBar.RequestUpdate();
    }

    private void OnCloseUI() {
        PopSelf();
    }
}
