/*
 * Raises a serializable UnityEvent when a pointer click on this object is reported.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ClickDetector : MonoBehaviour, IPointerClickHandler {
	[System.Serializable]
	public class ClickEvent : UnityEvent {}

	public ClickEvent onClick {
		get { return m_OnClick; }
	}

	[SerializeField]
	private ClickEvent m_OnClick = new ClickEvent();

	public void OnPointerClick(PointerEventData ped) {
		// A press that turned into a drag is not treated as a click.
		if ( ped.dragging ) {
			return;
		}
		m_OnClick.Invoke();
	}

}
