/*
 * Shows or hides a reticle through a small state machine. Update asks for Hidden on every frame,
 * and SetState acts only when the state actually changes, switching the reticle object's active
 * flag.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using Rewired;

public class ShootableReticle : MonoBehaviour
{
	public float reticleSpeed = 1000.0f;
	public float reticleLerp = 0.2f;

	public bool useLeftTrigger = true;
	public bool useRightTrigger = true;

	public Transform reticle;
	public RectTransform reticleBounds;

	private enum State
	{
		Nil, Hidden, Visible
	}
	private State m_state;
	private Vector3 m_posTarget;

	void Update()
	{
		SetState(State.Hidden);
	}

	void SetState(State state)
	{
		if (m_state == state) {
			return;
		}
		if (m_state == State.Nil) {
			// On the first change away from Nil, the reticle's current local position is stored in
			// m_posTarget.
			m_posTarget = this.reticle.transform.localPosition;
		}
		m_state = state;
		switch (m_state) {
			case State.Hidden: 		reticle.gameObject.SetActive(false);	break;
			case State.Visible: 	reticle.gameObject.SetActive(true);	break;
		}
	}
}
