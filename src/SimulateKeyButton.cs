/*
 * Forwards clicks on the Button on this GameObject to SWOLE.instance.HandleKey with the configured
 * hotkey, so the button acts as that key.
 */
using UnityEngine;
using UnityEngine.UI;

public class SimulateKeyButton : MonoBehaviour 
	{
    #region ======================== Variables

	public Key hotkey = Key.None;

    #endregion ======================== Variables

    #region ======================== Functions


	private void Start()
		{
		GetComponent<Button>().onClick.AddListener(OnButtonClick);
		}


	private void OnButtonClick()
		{
		SWOLE.instance.HandleKey(hotkey);
		}

	#endregion ======================== Functions
	}
