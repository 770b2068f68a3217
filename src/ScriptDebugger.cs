/*
 * Holds inspector-set references and settings for a script debugger panel: the templates, three
 * state colours, the pause, single-step and play buttons, and an inactivity timeout.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

using AudioUtilityNamespace;

public class ScriptDebugger : MonoBehaviour
{
	//
	// Public Data
	//

	public GameObject queueTemplate;
	public GameObject commandDetails;

	public Color selectedColor;
	public Color unselectedColor;
	public Color pausedColor = Color.yellow;

	public Button pauseButton;
	public Button oneStepButton;
	public Button playButton;

	public float INACTIVE_TIMEOUT = 2.0f;
}
