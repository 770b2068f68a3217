/*
 * Shows the animation studio UI while this state is on the stack. The first push creates it under
 * the dialog parent, and after that pushes and pops only show or hide the same object.
 */
using UnityEngine;

public class AnimStudioState : GameState {
    public const string NAME = "anim_studio";

    private GameObject s_gobjStudio;

    public AnimStudioState()
        : base(NAME, GameStateFlags.Default) {
    }

    public override void OnPush() {
        if (s_gobjStudio == null) {
            s_gobjStudio = PrefabLoader.Create<GameObject>("prefabs/ui/anim_studio");
            s_gobjStudio.transform.SetParent(UI.dialogParent, false);
        }

        s_gobjStudio.SetActive(true);
    }

    public override void OnPop() {
        s_gobjStudio.SetActive(false);
    }
}
