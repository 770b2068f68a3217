/*
 * Shows the class selection screen under the UI root and pops itself once the screen raises its
 * choice event; popping destroys the screen.
 */
using UnityEngine;

public class ChooseClassState : GameState {
    public const string NAME = "choose_class";

    private const string UI_PREFAB = "prefabs/ui/character_class_select_switch";

    private ChooseClass m_cc;

    public ChooseClassState() : base(NAME, GameStateFlags.Default) { }

    public override void OnPush() {
        m_cc = GameObject.Instantiate<ChooseClass>(PrefabLoader.Load<ChooseClass>(UI_PREFAB));
        m_cc.transform.SetParent(UI.instance.transform, false);
        m_cc.onChose += OnChose;
    }

    public override void OnPop() {
        // m_cc is set only in OnPush, so this relies on a prior push.
        GameObject.Destroy(m_cc.gameObject);
    }

    private void OnChose() {
        PopSelf();
    }
}
