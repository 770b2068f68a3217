/*
 * Groups shadow casters under an integer id and projects each of them onto one plane, the plane
 * through this object's position that faces along its forward axis. Each group takes a fresh id
 * when it wakes and sits in the static list only while it is enabled. The static helpers find a
 * group by that id. Project raises the light to stay above the highest shadow top seen so far, and
 * that remembered height sinks a little every frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShadowGroup : MonoBehaviour
{
	// Static methods

	public static List<ShadowGroup>	groups = new List<ShadowGroup>();

	public const int				GROUPID_INVALID = -1;

	private static int				s_groupidNext;


	/// <summary>
	/// Scans the enabled groups and adds to the first one whose id matches; if no enabled group has
	/// that id, nothing happens.
	/// </summary>
	public static void AddShadowToGroup(ShadowCaster shadow, int groupid)
	{
		for (int i = 0; i < groups.Count; i++)
		{
			ShadowGroup group = groups[i];
			if (group.m_groupid == groupid)
			{
				group.AddShadow(shadow);
				break;
			}
		}
	}

	public static void RemoveShadowFromGroup(ShadowCaster shadow, int groupid)
	{
		for (int i = 0; i < groups.Count; i++)
		{
			ShadowGroup group = groups[i];
			if (group.m_groupid == groupid)
			{
				group.RemoveShadow(shadow);
				break;
			}
		}
	}


	private void Awake()
	{
		// Ids count up from 0 across all groups, so a live group never takes GROUPID_INVALID (-1).
		m_groupid = s_groupidNext++;
	}

	private void OnEnable()
	{
		groups.Add(this);
	}

	private void OnDisable()
	{
		groups.Remove(this);
	}

	private void OnDestroy()
	{
		groups.Remove(this);
	}

	public void AddShadow(ShadowCaster shadow)
	{
		if (!m_aryShadow.Contains(shadow))
			m_aryShadow.Add(shadow);
		// The id is set even when the shadow is already listed, so a repeat add is harmless.
		shadow.groupid = m_groupid;
	}

	public void RemoveShadow(ShadowCaster shadow)
	{
		if (m_aryShadow.Contains(shadow))
			m_aryShadow.Remove(shadow);
		// Clears the id only if it still names this group, so removing a shadow that has moved to
		// another group leaves its new id alone.
		if (shadow.groupid == m_groupid)
			shadow.groupid = GROUPID_INVALID;
	}

	public void Project(Vector3 posLight)
	{
		if (m_aryShadow.Count == 0)
			return;

		if (SWOLE.DONT_SHADOW_UPWARD)
		{
			// Example: with m_yMaxPrev = 3 and a minimum height of 2, the light's y becomes at
			// least 5.
			posLight.y = Mathf.Max(posLight.y, m_yMaxPrev + SWOLE.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER);
		}

		// The loop below raises the remembered height again to at least the highest current yMax,
		// so the clamp eases off only when the casters move down.
		m_yMaxPrev -= ClockState.Dt(Clock.World) * SWOLE.SHADOW_GROUP_Y_MAX_SINK_RATE;

		Vector4 plane = (Vector4)transform.forward;
		// w = dot(normal, position), so a point p lies on the plane exactly when dot(normal, p)
		// equals w.
		plane.w = Vector3.Dot((Vector3)plane, transform.position);

		for (int i = 0; i < m_aryShadow.Count; i++)
		{
			ShadowCaster shadow = m_aryShadow[i];
			shadow.Project(posLight, plane);
			m_yMaxPrev = Mathf.Max(m_yMaxPrev, shadow.yMax);
		}
	}
	

	private List<ShadowCaster>	m_aryShadow = new List<ShadowCaster>();
	private int					m_groupid;
	private float				m_yMaxPrev;
}
