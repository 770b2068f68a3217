/*
 * Forwards each named button press to onButton when a handler is set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class BasicMenu : MonoBehaviour {
	public Action<string> onButton;

	public void OnButton(String strName) {
		if (onButton != null) {
			onButton(strName);
		}
	}
}
