/*
 * Makes a Button that keeps firing onRepeat while it is held: first after RepeatStartTime seconds,
 * then every RepeatInterval seconds. It times this with unscaled real time, so it keeps repeating
 * when Time.timeScale is zero. The base Button still handles press and click as usual.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class RepeatingButton : Button
{
	[System.Serializable]
	public class RepeatEvent : UnityEngine.Events.UnityEvent {}

	public float RepeatStartTime = 1.0f;
	public float RepeatInterval = 0.25f;

	public RepeatEvent onRepeat {
		get { return m_OnRepeat; }
	}

	[SerializeField]
	private RepeatEvent m_OnRepeat = new RepeatEvent();
	/// <summary>
	/// A value of -1 means no press is in progress, and Update skips all work while it is negative.
	/// </summary>
	private float m_tNextRepeat = -1;

	protected override void OnEnable()
	{
		base.OnEnable();
		m_tNextRepeat = -1;
	}

	public override void OnPointerDown(PointerEventData ped)
	{
		m_tNextRepeat = Time.realtimeSinceStartup + RepeatStartTime;
		base.OnPointerDown(ped);
	}

	public override void OnPointerUp(PointerEventData ped)
	{
		base.OnPointerUp(ped);
		m_tNextRepeat = -1;
	}

	private void Update()
	{
		if (m_tNextRepeat < 0) {
			return;
		}

		float tNow = Time.realtimeSinceStartup;
		if (tNow >= m_tNextRepeat) {
			m_tNextRepeat = tNow + RepeatInterval;
			this.onRepeat.Invoke();
		}
	}
}
