/*
 * A Button that also raises onLongPress once the pointer has been held down for longPressTime real
 * seconds. Pointer down records the time and pointer up clears it. Update fires and clears the
 * time at the threshold, so one hold gives at most one long press, while the base Button handling
 * still runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class LongPressButton : Button, IPointerDownHandler, IPointerUpHandler
{
	[Serializable]
	public class LongPressEvent : UnityEvent {}

	public float longPressTime = 1.0f;

	public LongPressEvent onLongPress
	{
		get { return m_OnLongPress; }
	}

	[SerializeField]
	LongPressEvent m_OnLongPress = new LongPressEvent();

	override public void OnPointerDown(PointerEventData ped)
	{
		m_tDown = Time.realtimeSinceStartup;
		base.OnPointerDown(ped);
	}

	override public void OnPointerUp(PointerEventData ped)
	{
		base.OnPointerUp(ped);
		m_tDown = -1;
	}

	/// <summary>
	/// Pointer-down time in real seconds, or -1 when not held.
	/// </summary>
	float m_tDown = -1.0f;
	void Update()
	{
		if (m_tDown < 0)
			return;
		if (Time.realtimeSinceStartup - m_tDown >= longPressTime)
		{
			m_tDown = -1;
			onLongPress.Invoke();
		}
	}
}
