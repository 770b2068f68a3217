/*
 * Drives a tree of animated props from the topmost component. Each frame it passes the world delta
 * time down the tree through UpdateFrame. It then runs fixed-length UpdateTick steps drawn from an
 * accumulator. Child props are the direct transform children that carry this component, and the
 * list is rebuilt whenever those children change. Only a prop with no parent drives updates;
 * subclasses fill in the three empty hooks.
 */
using System.Collections.Generic;
using UnityEngine;


public class PropAnimating : MonoBehaviour
{
	/// <summary>
	/// About 1/120 s per tick.
	/// </summary>
	const float TICK_DURATION = 0.008333334f;
	const int MAX_TICKS = 20;


	List<PropAnimating> m_aryPropChild;

	protected PropAnimating parent;
	protected Transform m_xfm;
	protected float m_dTAccum;


	void Awake()
	{
		m_xfm = transform;
		RebuildChildList();
	}


	public void UpdateOnce()
	{
		// Children are driven by their parent's recursion, so only the root acts, and nothing runs
		// twice.
		if (parent != null)
			return;

		// A zero-length tick lets subclasses initialise without advancing time.
		TickRecursive(0);
	}


	void Update()
	{
		if (parent != null)
			return;

		if (Clock.World.IsPaused())
			return;

		float dT = Clock.World.Dt();

		UpdateRecursive(dT);

		m_dTAccum += dT;

		int crepTick = 0;
		while (m_dTAccum >= TICK_DURATION)
		{
			m_dTAccum -= TICK_DURATION;
			crepTick++;
			// The accumulator is always drained, but at most 19 ticks run, because crepTick counts
			// 1..19 before the cap. A 0.25 s frame gives 30 steps: 19 are applied and 11 are
			// discarded.
			if (crepTick < MAX_TICKS)
				TickRecursive(TICK_DURATION);
		}

		if (crepTick > MAX_TICKS)
		{
			GetComponentInParent<Element>();
		}
	}


	void UpdateRecursive(float dT)
	{
		UpdateFrame(dT);

		if (m_aryPropChild != null)
		{
			foreach (PropAnimating prop in m_aryPropChild)
			{
				if (prop.isActiveAndEnabled)
					prop.UpdateRecursive(dT);
			}
		}
	}


	void TickRecursive(float dT)
	{
		UpdateTick(dT);

		if (m_aryPropChild != null)
		{
			foreach (PropAnimating prop in m_aryPropChild)
			{
				if (prop.isActiveAndEnabled)
					prop.TickRecursive(dT);
			}
		}
	}


	public void HandleFlip(Vector3 posRoot)
	{
		UpdateFlip(posRoot);

		if (m_aryPropChild != null)
		{
			foreach (PropAnimating prop in m_aryPropChild)
			{
				if (prop.isActiveAndEnabled)
					prop.HandleFlip(posRoot);
			}
		}
	}


	protected virtual void UpdateFlip(Vector3 posRoot)
	{
	}


	protected virtual void UpdateFrame(float dT)
	{
	}


	protected virtual void UpdateTick(float dT)
	{
	}


	void OnTransformChildrenChanged()
	{
		RebuildChildList();
	}


	void RebuildChildList()
	{
		// Old links are released first, so props moved elsewhere stop pointing here.
		if (m_aryPropChild != null)
		{
			foreach (PropAnimating prop in m_aryPropChild)
			{
				if (prop.parent == this)
					prop.parent = null;
			}
			m_aryPropChild = null;
		}

		for (int iChild = 0; iChild < m_xfm.childCount; iChild++)
		{
			PropAnimating pa = m_xfm.GetChild(iChild).GetComponent<PropAnimating>();
			if (pa == null)
				continue;

			pa.parent = this;
			if (m_aryPropChild == null)
				m_aryPropChild = new List<PropAnimating>();
			m_aryPropChild.Add(pa);
		}
	}
}
