using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds an icon object and a tooltip for each state: busy, inactive and active.
/// </summary>
public class BetaDataButton : MonoBehaviour {

	enum State {
		Nil,
		Busy,
		Inactive,
		Active,
	}

	public GameObject activeObject;  // image = download icon
	public GameObject inactiveObject;  // image = cloud icon
	public GameObject busyObject;  // image = loading icon

	public string activeTooltip;
	public string inactiveTooltip;
	public string busyTooltip;
}
