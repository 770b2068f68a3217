/*
 * Drives hanging, swinging signs from one Verlet simulation shared by a whole tree of nested
 * SignSwing components. In Awake each node registers with a SignSwing parent, randomizes its
 * starting x rotation and hooks its Shootable. In Start the root, the node with no SignSwing
 * parent, builds the simulation: it adds a locked vertex at its own position and then walks the
 * tree recursively, adding vertices and stick constraints. Each frame the root steps the
 * simulation and turns every node toward its simulated segment. Shots become impulses on a node's
 * vertex and can pass up to the parent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SignSwing : MonoBehaviour {

	public float armLength = 1f;
	public bool constrainAngle;
	[Range(0f,180f)]
	public float maxAngle = 45f;
	public Vector2 randomStartRange = new Vector2(0f, 0f);
	[Range(-180f,180f)]
	public float initialRotationAngle;
	public float shotImpulse = 1f;
	public string uiName;

	/// <summary>
	/// Invoked with uiName for each direct shot, but not for the parent calls that follow it.
	/// </summary>
	public static Action<string> onHit;

	Vector3 m_dVAccum = Vector3.zero;
	SignSwing m_ssParent;
	List<SignSwing> m_arySsChild;
    SignSwing m_ssRoot;
	Vector3 m_eulBase = Vector3.zero;
    Verlet m_verlet;
    /// <summary>
    /// Filled only on the root: the vertex that orients each node, and the vertex that node hangs
    /// from.
    /// </summary>
    Dictionary<SignSwing,int> m_mpSsIpos;
    Dictionary<SignSwing,int> m_mpSsIposParent;

	void Awake() {
		Transform t = transform.parent;
		if (t != null)
		{
			m_ssParent = t.GetComponent<SignSwing>();
			if (m_ssParent != null)
				m_ssParent.AddChild(this);
		}

		m_eulBase = transform.localEulerAngles;
		Vector3 rot = m_eulBase;
		rot.x = UnityEngine.Random.Range(randomStartRange.x, randomStartRange.y);
		transform.localEulerAngles = rot;

		Shootable s = GetComponent<Shootable>();
		if (s)
			s.onShoot += OnShoot;
	}

	void Start()
	{
		if (m_ssParent == null)
		{
			Vector3 eul = transform.eulerAngles;
			eul.x = initialRotationAngle;
			transform.eulerAngles = eul;

			m_verlet = new Verlet(1f/60f, 15);
			m_mpSsIpos = new Dictionary<SignSwing, int>();
			m_mpSsIposParent = new Dictionary<SignSwing, int>();
			int iPos = m_verlet.AddVertex(transform.position);
			m_verlet.AddLockConstraint(iPos);
			// The locked root vertex is the anchor that the whole chain hangs from.
			MakeChain(this, iPos, 0f, Mathf.Min(1f, 1f));
		}
	}

	/// <summary>
	/// Gives a leaf one vertex at arm's end, along its local down axis. A node with children gets
	/// one vertex per child at that child's position, and the first one orients the node. So every
	/// node gets an entry in both maps.
	/// </summary>
	void MakeChain(SignSwing ssCur, int iPosPrev, float gPrev, float gCur)
	{
        ssCur.m_ssRoot = this;
		m_mpSsIposParent.Add(ssCur, iPosPrev);
        if (ssCur.m_arySsChild == null)
		{
			Vector3 pos = ssCur.transform.position + ssCur.transform.TransformDirection(Vector3.down) * ssCur.armLength;
			int iPosThis = m_verlet.AddVertex(pos);
			m_verlet.AddStickConstraint(iPosPrev, iPosThis, gPrev, gCur);
			if (ssCur.constrainAngle)
				m_verlet.AddConeConstraint(iPosPrev, iPosThis, this.maxAngle * Mathf.Deg2Rad);
			m_mpSsIpos.Add(ssCur, iPosThis);
		}
		else
		{
			bool fFirst = true;
			foreach (SignSwing ssChild in ssCur.m_arySsChild)
			{
				int iPosThis = m_verlet.AddVertex(ssChild.transform.position);
				m_verlet.AddStickConstraint(iPosPrev, iPosThis, gPrev, gCur);
				if (fFirst)
				{
					fFirst = false;
					m_mpSsIpos.Add(ssCur, iPosThis);
				}
				MakeChain(ssChild, iPosThis, gCur, 0.5f);
			}
		}
	}

	protected void AddChild(SignSwing ss)
	{
		if (m_arySsChild == null)
			m_arySsChild = new List<SignSwing>();
		m_arySsChild.Add(ss);
	}

	protected void AddForce(Vector3 dV)
	{
		// Impulses reach the simulation only after the root's Start has set m_ssRoot.
		m_dVAccum += dV;
        if (m_ssRoot != null)
        {
            int iPos = m_ssRoot.m_mpSsIpos[this];
            m_ssRoot.m_verlet.AddImpulse(iPos, dV);
        }
	}

	void Update () {
		// Only the root owns m_verlet, so a child with an active parent does nothing here.
		if (m_ssParent != null && m_ssParent.gameObject.activeSelf)
			return;

        float dt = ClockState.Dt(Clock.World);
        if (dt == 0)
            return;

        if (m_verlet != null)
        {
            m_verlet.OnUpdate(dt);
            UpdateLookAt(this);
        }
	}

	void UpdateLookAt(SignSwing ss)
	{
		int iPosThis = m_mpSsIpos[ss];
		int iPosParent = m_mpSsIposParent[ss];
		Vector3 posThis = m_verlet.PosVertex(iPosThis);
		Vector3 posParent = m_verlet.PosVertex(iPosParent);
		// Rotates the segment a quarter turn in the y-z plane. A segment hanging straight down by
		// 1 gives (0,0,1), so the node faces +z with world up.
		Vector3 dPos = new Vector3(0, posThis.z - posParent.z, posParent.y - posThis.y);
		// Up flips once the child vertex rises above its parent vertex.
		Vector3 up = dPos.z < 0 ? -Vector3.up : Vector3.up;
		ss.transform.LookAt(ss.transform.position + dPos, up);
		Vector3 pos = ss.transform.localPosition;
		// Local z is reset to zero after every reorientation.
		pos.z = 0f;
		ss.transform.localPosition = pos;
		if (ss.m_arySsChild == null)
			return;
		foreach (SignSwing ssChild in ss.m_arySsChild)
			UpdateLookAt(ssChild);
	}

	void OnShoot(Vector3 posHit)
	{
		OnShootInternal(posHit, 1f);
		if (onHit != null)
			onHit(uiName);
	}

	void OnShootInternal(Vector3 posHit, float uMax)
	{
		Vector3 d = posHit - transform.position;
		d.x = 0f;
		// Distance from the pivot in the y-z plane, measured in half-arm units. With armLength 2
		// and a hit 0.5 away, u = 0.5, so the impulse is shotImpulse × 0.5 and the parent is also
		// hit.
		float u = d.magnitude / (0.5f * armLength);
		AddForce(Vector3.forward * shotImpulse * u * uMax);
		if (m_ssParent != null && u < 1f) {
			u = 1f - u;
			m_ssParent.OnShootInternal(posHit, uMax);
		}
	}

	void OnDrawGizmos()
	{
		Gizmos.color = Color.blue;
		DrawGizmo();
	}

	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.green;
		DrawGizmo();
	}

	void DrawGizmo () {
        // In edit mode, and before Start, there is no simulation, so each unchained node draws its
        // arm instead.
        if (m_verlet != null && m_verlet.cVertex > 0)
            m_verlet.DrawGizmo();
        else if (m_ssRoot == null)
        {
            Gizmos.DrawLine(transform.position, transform.position - transform.up * armLength);
        }
	}
}
