using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A small Verlet rope: vertices under gravity, held by stick (fixed length), lock (pinned) and
/// cone (angle from straight down) constraints. OnUpdate steps it at a fixed rate, relaxing the
/// constraints a set number of times per step.
/// </summary>
public class Verlet
{
	const float GRAVITY = -9.8f;
	const float DAMPING = 0.995f;			// velocity kept per step, so a swing dies down
	const int STEPS_MAX = 10;				// per OnUpdate, so a long frame cannot stall

	struct Stick
	{
		public int iA;
		public int iB;
		public float sLength;
		public float gA;
		public float gB;
	}

	struct Cone
	{
		public int iA;
		public int iB;
		public float radMax;
	}

	float m_dTStep;
	int m_cIteration;
	float m_dTOwed;
	List<Vector3> m_aryPos = new List<Vector3>();
	List<Vector3> m_aryPosPrev = new List<Vector3>();
	Dictionary<int, Vector3> m_mpIPosLock = new Dictionary<int, Vector3>();
	List<Stick> m_aryStick = new List<Stick>();
	List<Cone> m_aryCone = new List<Cone>();

	public Verlet(float dTStep, int cIteration)
	{
		m_dTStep = dTStep;
		m_cIteration = cIteration;
	}

	public int cVertex { get { return m_aryPos.Count; } }

	public int AddVertex(Vector3 pos)
	{
		m_aryPos.Add(pos);
		m_aryPosPrev.Add(pos);
		return m_aryPos.Count - 1;
	}

	public Vector3 PosVertex(int iPos)
	{
		return m_aryPos[iPos];
	}

	/// <summary>
	/// Pins the vertex where it is now.
	/// </summary>
	public void AddLockConstraint(int iPos)
	{
		m_mpIPosLock[iPos] = m_aryPos[iPos];
	}

	/// <summary>
	/// Keeps the two vertices at their present distance. gA and gB say how readily each end moves:
	/// a length error is shared in proportion to them, and an end with 0 does not move.
	/// </summary>
	public void AddStickConstraint(int iA, int iB, float gA, float gB)
	{
		Stick stick;
		stick.iA = iA;
		stick.iB = iB;
		stick.sLength = (m_aryPos[iB] - m_aryPos[iA]).magnitude;
		stick.gA = gA;
		stick.gB = gB;
		m_aryStick.Add(stick);
	}

	/// <summary>
	/// Keeps vertex iB within radMax of straight down from vertex iA.
	/// </summary>
	public void AddConeConstraint(int iA, int iB, float radMax)
	{
		Cone cone;
		cone.iA = iA;
		cone.iB = iB;
		cone.radMax = radMax;
		m_aryCone.Add(cone);
	}

	/// <summary>
	/// Adds dV to the vertex's velocity.
	/// </summary>
	public void AddImpulse(int iPos, Vector3 dV)
	{
		m_aryPosPrev[iPos] -= dV * m_dTStep;
	}

	public void OnUpdate(float dT)
	{
		m_dTOwed += dT;
		int cStep = 0;
		while (m_dTOwed >= m_dTStep && cStep < STEPS_MAX)
		{
			m_dTOwed -= m_dTStep;
			cStep++;
			Step();
		}
		if (cStep == STEPS_MAX)
			m_dTOwed = 0f;
	}

	void Step()
	{
		Vector3 dPosGravity = new Vector3(0f, GRAVITY * m_dTStep * m_dTStep, 0f);
		for (int i = 0; i < m_aryPos.Count; i++)
		{
			Vector3 pos = m_aryPos[i];
			m_aryPos[i] = pos + (pos - m_aryPosPrev[i]) * DAMPING + dPosGravity;
			m_aryPosPrev[i] = pos;
		}

		for (int iIteration = 0; iIteration < m_cIteration; iIteration++)
		{
			foreach (Stick stick in m_aryStick)
			{
				float gTotal = stick.gA + stick.gB;
				if (gTotal <= 0f)
					continue;
				Vector3 dPos = m_aryPos[stick.iB] - m_aryPos[stick.iA];
				float s = dPos.magnitude;
				if (s < 0.000001f)
					continue;
				Vector3 dPosFix = dPos * ((s - stick.sLength) / s);
				m_aryPos[stick.iA] += dPosFix * (stick.gA / gTotal);
				m_aryPos[stick.iB] -= dPosFix * (stick.gB / gTotal);
			}

			foreach (Cone cone in m_aryCone)
			{
				Vector3 dPos = m_aryPos[cone.iB] - m_aryPos[cone.iA];
				float s = dPos.magnitude;
				if (s < 0.000001f)
					continue;
				Vector3 dir = dPos / s;
				float dot = Vector3.Dot(dir, Vector3.down);
				if (Mathf.Acos(Mathf.Clamp(dot, -1f, 1f)) <= cone.radMax)
					continue;
				// Swing the end back to the edge of the cone, in the plane of its swing
				Vector3 dirSide = dir - Vector3.down * dot;
				if (dirSide.sqrMagnitude < 0.000001f)
					continue;
				dirSide = dirSide.normalized;
				m_aryPos[cone.iB] = m_aryPos[cone.iA] + (Vector3.down * Mathf.Cos(cone.radMax) + dirSide * Mathf.Sin(cone.radMax)) * s;
			}

			foreach (KeyValuePair<int, Vector3> kvp in m_mpIPosLock)
				m_aryPos[kvp.Key] = kvp.Value;
		}
	}

	public void DrawGizmo()
	{
		foreach (Stick stick in m_aryStick)
			Gizmos.DrawLine(m_aryPos[stick.iA], m_aryPos[stick.iB]);
	}
}
