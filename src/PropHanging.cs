/*
 * Simulates a hanging prop as a two-point Verlet pendulum. Point 0 is pulled toward the
 * transform's position, and point 1 hangs length away, with gravity along the degHang direction.
 * Each tick integrates both points, adds impulses to the free end, and enforces the length and
 * anchor constraints. It then sets the z rotation from the segment's angle. State is rebuilt on
 * the first tick after re-enabling, and UpdateFlip mirrors the stored points about the root's x.
 */
using UnityEngine;


public class PropHanging : PropAnimating
{
	public const float RESTITUTION = 0.5f;


	public float degHang; // 180 = upright at rest, 0 and 360 = upside down at rest
	public float gravity;
	public float length;
	public float impulseResponseScale;

	private Vector2[] m_aPosPrev;
	private Vector2[] m_aPos;
	private bool m_fInitted;


	void OnDisable()
	{
		// this causes registers to re-init when we get turned back on
		// which is useful in ways because e.g. 1x1 standees get merged and once deactivated are entirely new
		m_fInitted = false;
	}


	protected override void UpdateFlip(Vector3 posRoot)
	{
		float x2 = posRoot.x * 2;
		m_aPosPrev[0].x = x2 - m_aPosPrev[0].x;
		m_aPosPrev[1].x = x2 - m_aPosPrev[1].x;
		m_aPos[0].x = x2 - m_aPos[0].x;
		m_aPos[1].x = x2 - m_aPos[1].x;
	}


	protected override void UpdateTick(float dT)
	{
		if (!m_fInitted)
		{
			m_fInitted = true;
			// degHang 0 gives 270°, so the end starts length below the anchor; degHang 180 gives
			// 90°, above it.
			float degRadHang = (degHang + 270) * Mathf.Deg2Rad;
			Vector2 posHang = new Vector2(Mathf.Cos(degRadHang) * length, Mathf.Sin(degRadHang) * length);
			m_aPosPrev = new Vector2[2];
			m_aPos = new Vector2[2];
			m_aPos[0] = m_xfm.position;
			m_aPos[1] = m_aPos[0] + posHang;
			m_aPosPrev[0] = m_aPos[0];
			m_aPosPrev[1] = m_aPos[1];
		}
		else
		{
			Tick(dT);
		}

		Vector2 posDelta = m_aPos[1] - m_aPos[0];
		// A segment pointing straight down (atan2 = -π/2) gives -2π, which is 0°.
		float degRad = Mathf.Atan2(posDelta.y, posDelta.x) - Mathf.PI * 1.5f;
		float deg = degRad * Mathf.Rad2Deg;
		Vector3 angle = m_xfm.eulerAngles;
		angle.z = deg;
		m_xfm.eulerAngles = angle;
	}


	private void Tick(float dT)
	{
		if (ImpulseTracker.anyImpulses && impulseResponseScale > 0.000001f)
		{
			float dTWorldClock = Clock.World.Dt();
			if (dTWorldClock > 0.000001f)
			{
				Vector2 posVelImpulse = ImpulseTracker.DposImpulse(m_xfm.TransformPoint(new Vector3(0, -length, 0)));
				// Scaling by the tick's share of the frame means the ticks in one frame together
				// add about impulseResponseScale times the impulse.
				float scale = (impulseResponseScale * dT / dTWorldClock);
				m_aPos[1] += posVelImpulse * scale;
			}
		}

		// flip positions
		for (int iPos = 0; iPos < m_aPos.Length; iPos++)
		{
			// Velocity is implied by current minus previous. The new point is written into the
			// previous array, and the swap below makes it current.
			Vector2 posNext = m_aPos[iPos] - m_aPosPrev[iPos];
			float degRad = (degHang + 270) * Mathf.Deg2Rad;
			Vector2 posGravity = new Vector2(gravity * Mathf.Cos(degRad), gravity * Mathf.Sin(degRad));
			posNext += posGravity * dT * dT;
			m_aPosPrev[iPos] = m_aPos[iPos] + posNext;
		}
		var posSwap = m_aPos;
		m_aPos = m_aPosPrev;
		m_aPosPrev = posSwap;


		// restrict based on distance
		Vector2 posLength = m_aPos[1] - m_aPos[0];
		float lengthOverage = posLength.magnitude;
		if (lengthOverage > 0.000001f)
		{
			// With length 1 and a current span of 1.2, the factor is 0.25·(-0.2/1.2). Each end
			// moves 0.05, closing 0.1 of the 0.2 gap.
			Vector2 posLengthCorrect = posLength * (RESTITUTION * 0.5f * ((length - lengthOverage) / lengthOverage));
			m_aPos[0] -= posLengthCorrect;
			m_aPos[1] += posLengthCorrect;
		}

		// restrict fixed point
		posLength = m_aPos[0] - (Vector2)m_xfm.position;
		lengthOverage = posLength.magnitude;
		if (lengthOverage > 0.000001f)
		{
			// The anchor moves halfway back toward the transform each tick instead of snapping to
			// it.
			Vector2 posLengthCorrect = posLength * RESTITUTION;
			m_aPos[0] -= posLengthCorrect;
		}
	}
}
