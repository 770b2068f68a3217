using System.Collections.Generic;
using UnityEngine;
using System;


public class ShootingGalleryTargetRail : MonoBehaviour
{
	[Serializable]
	public struct Target
	{
		public NamedShootable prefab;
		public string hitId;
	}

	public Target[]		targets;

	public Target[]		specialTargetSequence;						// target object that has specialHitMessage
	public int			specialTargetFirstDelay;
	public float		length = 100;								// each rail must be this length outside of its ends
	public float		targetSpacing = 200;
	public float		targetSpeed = 50;							// rail speed, uses unscaled deltatime
	public float		endRadius = 10;								// the end of the rail is curved
	public int			specialTargetInterval = 5;					// every X board hit messages there is a special one
	public System.Action<string>			onHitTarget;

	private int	m_iTargetSpecialTargetSequence;

	struct TargetInfo
	{
		public Transform	xfm;
		public float		s;
	};

	List<TargetInfo>		m_aryTarget = new List<TargetInfo>();
	int						m_cTargetNextSpecialTarget = -1;

	// Use this for initialization
	void Start()
	{
		m_cTargetNextSpecialTarget = specialTargetFirstDelay;
		m_iTargetSpecialTargetSequence = 0;
		float		lengthEnd = endRadius * Mathf.PI * 0.5f;
		// Random start phase, so the first target sits anywhere within one spacing before the left
		// curve.
		float		s = UnityEngine.Random.Range(0, targetSpacing) - lengthEnd;
		while (s < length + lengthEnd)
		{
			PlaceTarget(s);
			s += targetSpacing;
		}
		// With a forward speed the list is reversed so the last entry has the smallest s, which is
		// where Update adds new targets.
		if (targetSpeed >= 0)
			m_aryTarget.Reverse();
	}

	// Update is called once per frame
	void Update()
	{
		float dt = Clock.World.Dt();
		if (dt <= 0)
			return;

		float		dsTarget = targetSpeed * dt;
		float		lengthEnd = endRadius * Mathf.PI * 0.5f;

		for (int i = m_aryTarget.Count - 1; i >= 0; i--)
		{
			TargetInfo	ti = m_aryTarget[i];

			// update distance
			float		s = ti.s + dsTarget;
			// Targets leave once they pass either end curve, a quarter circle of length
			// endRadius*pi/2 on each side.
			if (s < -lengthEnd || s > length + lengthEnd)
			{
				// past rail
				m_aryTarget.RemoveAt(i);
				UnityEngine.Object.Destroy(ti.xfm.gameObject);
				continue;
			}
			ti.s = s;
			m_aryTarget[i] = ti;
			UpdatePosition(ti);
		}

		// see if there's space for another target
		if (targetSpeed < 0)
		{
			if ((m_aryTarget.Count == 0))
			{
				PlaceTarget(length + lengthEnd);
				return;
			}
			float		sLast = m_aryTarget[m_aryTarget.Count - 1].s;
			// For reverse speed, a new target is added one spacing after the last one once there
			// is room before the right end.
			if (sLast <= length + lengthEnd - targetSpacing)
			{
				PlaceTarget(sLast + targetSpacing);
			}
		}
		else
		{
			if ((m_aryTarget.Count == 0))
			{
				PlaceTarget(-lengthEnd);
				return;
			}
			float		sLast = m_aryTarget[m_aryTarget.Count - 1].s;
			if (sLast >= targetSpacing - lengthEnd)
			{
				PlaceTarget(sLast - targetSpacing);
			}
		}
	}

	void PlaceTarget(float s)
	{
		Target			target;
		target.prefab = null;
		target.hitId = null;

		// A counter at zero or below plays the special sequence one entry per target; when it runs
		// out, the counter resets to specialTargetInterval.
		if (m_cTargetNextSpecialTarget <= 0)
		{
			if (specialTargetSequence != null  &&  m_iTargetSpecialTargetSequence < specialTargetSequence.Length)
			{
				target = specialTargetSequence[m_iTargetSpecialTargetSequence];
				m_iTargetSpecialTargetSequence++;
			}
			else
			{
				m_iTargetSpecialTargetSequence = 0;
				m_cTargetNextSpecialTarget = specialTargetInterval;
			}

		}
		// Regular targets count down towards the next special run; targets must not be empty.
		if (target.prefab == null)
		{
			m_cTargetNextSpecialTarget--;
			target = targets[UnityEngine.Random.Range(0, targets.Length)];
		}

		NamedShootable			targetNew = UnityEngine.Object.Instantiate(target.prefab);
		targetNew.id = target.hitId;
		targetNew.onHit += OnHitTarget;

		TargetInfo			tiNew;
		tiNew.xfm = targetNew.transform;
		tiNew.s = s;
		tiNew.xfm.SetParent(this.transform, false);

		m_aryTarget.Add(tiNew);
		UpdatePosition(tiNew);
	}

	void UpdatePosition(TargetInfo ti)
	{
		if (ti.s < 0)
		{
			// we're on the left end; rotate us axially upward; still horizontal as far as we're concerned

			float	ang = - ti.s / endRadius;
			Vector3	dir = ti.xfm.localEulerAngles;
			dir.z = ang * 180.0f / Mathf.PI;
			ti.xfm.localEulerAngles = dir;

			Vector3	pos = transform.position		// origin of rail
							- transform.right * length * 0.5f	// distance to mid: rail server from MIDPOINT of it
							- transform.up * endRadius;	// start angled down
			// Works on world x/y directly, so the end curves are placed right only while the rail
			// is unrotated.
			pos.x -= Mathf.Sin(ang) * endRadius;
			pos.y += Mathf.Cos(ang) * endRadius;
			pos.z = ti.xfm.position.z;

			ti.xfm.position = pos;
			return;
		}

		if (ti.s < length)
		{
			// in our rail, normal movement
			Vector3	pos = transform.position + transform.right * (ti.s - length * 0.5f);
			ti.xfm.position = pos;
			return;
		}

		// must be on the right end
		float	ang0 = (ti.s - length) / endRadius;	// rotate us axially upward; still horizontal as far as we're concerned
		Vector3	dir0 = ti.xfm.localEulerAngles;
		dir0.z = - ang0 * 180.0f / Mathf.PI;
		ti.xfm.localEulerAngles = dir0;

		Vector3	pos0 = transform.position			// origin of rail
						+ transform.right * length * 0.5f	// distance to mid; rail server from MIDPOINT of it
						- transform.up * endRadius;		// start angled down
		pos0.x += Mathf.Sin(ang0) * endRadius;
		pos0.y += Mathf.Cos(ang0) * endRadius;
		pos0.z = ti.xfm.position.z;

		ti.xfm.position = pos0;
	}

	void OnHitTarget(string strId)
	{
		if (onHitTarget != null)
			onHitTarget(strId);
	}

	public void ForceSpecialTargetNext()
	{
		// if not already on a sequence, start the sequence
		if (m_cTargetNextSpecialTarget > 0)
		{
			m_cTargetNextSpecialTarget = 0;
			m_iTargetSpecialTargetSequence = 0;
		}
	}
}
