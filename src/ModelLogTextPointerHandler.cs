/*
 * Forwards UI pointer enter and exit events on its object to the assigned callbacks, passing its
 * own GameObject. When a callback is unset, that event is ignored.
 */
using UnityEngine;
using System;
using UnityEngine.EventSystems;

public class ModelLogTextPointerHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
	public Action<GameObject> onPointerEnter;
	public Action<GameObject> onPointerExit;

	public void OnPointerEnter(PointerEventData ped) {
		if (this.onPointerEnter != null) {
			this.onPointerEnter(this.gameObject);
		}
	}

	public void OnPointerExit(PointerEventData ped) {
		if (this.onPointerExit != null) {
			this.onPointerExit(this.gameObject);
		}
	}
}
