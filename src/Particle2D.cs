using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The older sprite particle effect. TriggerTimed emits at a steady rate for the given time; each
/// particle then lives for its lifetime.
/// </summary>
public class Particle2D : MonoBehaviour
{
	public float rate = 30f;				// particles per second
	public float lifetime = 0.5f;

	List<double> m_aryTDeath = new List<double>();
	double m_tStop = -1;
	float m_cPartOwed;

	public void TriggerTimed(float dT)
	{
		m_tStop = ClockState.T(Clock.World) + dT;
	}

	void Update()
	{
		double tCur = ClockState.T(Clock.World);
		m_aryTDeath.RemoveAll(tDeath => tDeath <= tCur);

		if (tCur < m_tStop)
		{
			m_cPartOwed += rate * ClockState.Dt(Clock.World);
			for (; m_cPartOwed >= 1f; m_cPartOwed -= 1f)
				m_aryTDeath.Add(tCur + lifetime);
		}
	}
}
