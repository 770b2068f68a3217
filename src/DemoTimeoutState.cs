/*
 * Asks a demo player whether to keep playing. It returns to the title screen on "No", or when
 * about eleven seconds of real time pass without an answer. The message counts down on each
 * update, and "Yes" pops the state. The timer reads the realtime clock while the world is paused
 * and blurred.
 */
using UnityEngine;

public class DemoTimeoutState : GameState {
    public const string NAME = "demo_timeout";

    private const float TIMEOUT_TIMEOUT = 10.999999f;   // Kind of a hack to avoid floating-point precision issues.
    private const string TITLE = "Keep playing?";
    private const string MESSAGE = "Select 'Yes' to continue playing. The game will return to the title screen in {0} seconds.";
    private const string YES = "Yes";
    private const string NO = "No";
    private const string PREFAB_NAME_GAMEPAD = "prefabs/ui/confirm_dialog_switch";
    private const string PREFAB_NAME = "prefabs/ui/confirm_dialog";

    private string m_strTitle;
    private string m_strMessage;
    private string m_strYes;
    private string m_strNo;

    private ConfirmDialog m_confirm;

    private float m_dTAccum;		// Time since the dialog opened. When this is > TIMEOUT_TIMEOUT, we return to the title screen.

    public DemoTimeoutState()
        : base(NAME, GameStateFlags.AllowDebugOverlay | GameStateFlags.BlurWorld | GameStateFlags.PauseWorld | GameStateFlags.NewControlLegendGroup) {
        m_strTitle = TITLE;
        m_strMessage = MESSAGE;
        m_strYes = YES;
        m_strNo = NO;
    }

    private string StrMessage() {
        // Example: at 0 seconds this shows 10, and at 0.5 seconds 10.499999 truncates to 10. At
        // 1.0 it shows 9, and it reaches 0 just before the timeout.
        return string.Format(m_strMessage, (int)(TIMEOUT_TIMEOUT - m_dTAccum));
    }

    public override void OnPush() {
        // Gamepad use picks a separate dialog prefab.
        string strPrefab = (Controls.usingGamepad) ? PREFAB_NAME_GAMEPAD : PREFAB_NAME;
        m_confirm = GameObject.Instantiate<ConfirmDialog>(PrefabLoader.Load<ConfirmDialog>(strPrefab));
        m_confirm.Init(m_strTitle, StrMessage(), m_strYes, m_strNo);
        m_confirm.onConfirm += OnConfirm;
        m_confirm.transform.SetParent(UI.dialogParent, false);
        // The dialog is tagged with this state's name and set to always take input.
        m_confirm.stateName = NAME;
        m_confirm.alwaysGetInput = true;
    }

    public override void OnUpdate() {
        m_dTAccum += Clock.Realtime.Dt();
        // The comparison is strict, so the return to title starts on the first update after
        // 10.999999 seconds.
        if (m_dTAccum > TIMEOUT_TIMEOUT) {
            SWOLE.instance.ReturnToTitle(true);
        } else {
            // Update the timer.
            m_confirm.messageText.text = StrMessage();
        }
    }

    public override void OnPop() {
        GameObject.Destroy(m_confirm.gameObject);
    }

    private void OnConfirm(bool f) {
        if (f) {
            PopSelf();
        } else {
            // "No" returns to the title right away instead of waiting out the timer.
            SWOLE.instance.ReturnToTitle(true);
        }
    }
}
