/*
 * Declares the debug overlay's toggle and clear keys, a history limit, and inspector references to
 * its command line, info panels with their texts, data editor and console canvas group.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugOverlay : MonoBehaviour {


	public const KeyCode TOGGLE_VISIBLE_KEY = KeyCode.BackQuote;
	
	private const KeyCode CLEAR_INPUT_KEYCODE = KeyCode.Escape;


	//--- Console ---//
	private const int MAX_HISTORY = 100;

	public InputField commandLine;

	public GameObject playerPositionObject;
	public Text playerPositionText;

	public GameObject clutterInfoObject;
	public Text	clutterInfoText;

	public GameObject soundInfoObject;

	public GameObject scriptDebuggerObject;
	
	public GameObject debugInfoObject;
	public Text debugInfoText;
	
	public GameObject bugAlertObject;
	public Image bugAlertImage;
	
	public GameObject fpsInfoObject;	// fps
	
	
	public MDataEditor dataEditor;	// Data editor

	public CanvasGroup consoleGroup;
}
