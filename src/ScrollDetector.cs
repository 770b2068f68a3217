/*
 * Re-raises every scroll event the EventSystem sends to this object as onScroll, passing the
 * scroll delta and the pointer's screen position so inspector listeners can use them.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ScrollDetector : MonoBehaviour, IScrollHandler
{
	[System.Serializable]
	public class ScrollEvent : UnityEvent<Vector2, Vector2>
	{
	}

	[SerializeField]
	private ScrollEvent m_OnScroll = new ScrollEvent();
	public ScrollEvent onScroll {
		get{return m_OnScroll;}
	}

	public void OnScroll(PointerEventData ped)
	{
		m_OnScroll.Invoke(ped.scrollDelta, ped.position);
	}
}
