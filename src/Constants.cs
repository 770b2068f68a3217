using UnityEngine;

public class Constants
{
    public static readonly Vector3 SPEECH_BUBBLE_OFFSET = new Vector3(0f, 40f, 0f);

    public const float BUTTON_MARGIN = 8f;
    public const float DRAG_MIN = 16f;

    public const int MAX_DISABLEPLAYERINPUT_TIME = 20000;

    public const float BODYBUILDER_ANIM_TRANSITION_DURATION = 0.1f;
    /// <summary>
    /// Idle blends use 0.25, two and a half times the 0.1 used for other body builder transitions.
    /// </summary>
    public const float BODYBUILDER_IDLE_TRANSITION_DURATION = 0.25f;

    public const float BUBBLE_DEFAULT_TIME_NONCOMBAT = 2f;
    /// <summary>
    /// Both bubble times are 2, but they are separate constants so each can be tuned on its own.
    /// </summary>
    public const float BUBBLE_DEFAULT_TIME_COMBAT = 2f;

    public const float ELEMENT_UPDATE_SHOOTABLE_INTERVAL = 1f; // Number of seconds between each check if player can shoot a particular element
}
