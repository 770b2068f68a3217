/*
 * Gives a renderer a fixed sorting layer and order. Each instance sits in a shared static list
 * from Start until OnDestroy. UpdateAll pushes each listed object's depth-group layer name and
 * orderInGroup to its renderer.
 */
using System.Collections.Generic;
using UnityEngine;

public class ManualDepthSorter : MonoBehaviour {
	public DepthSortingElement.DepthGroup depthGroup;
	public int orderInGroup;

	private Renderer m_rend;

	private static List<ManualDepthSorter> s_aryMds;

	private void Start() {
		if (s_aryMds == null) {
			s_aryMds = new List<ManualDepthSorter>();
		}
		s_aryMds.Add(this);

		m_rend = GetComponent<Renderer>();
	}

	private void OnDestroy() {
		if (s_aryMds != null) {
			s_aryMds.Remove(this);
		}
	}

	public static void UpdateAll() {
		if (s_aryMds == null) {
			return;
		}
		int cMd = s_aryMds.Count;
		if (cMd == 0) {
			return;
		}

		for (int iMd = cMd - 1; iMd >= 0; iMd--) {
			var mds = s_aryMds[iMd];
			if (mds == null) {
				// The slot is filled with the last candidate and the count shrinks, and the tail
				// is trimmed after the loop.
				s_aryMds[iMd] = s_aryMds[cMd - 1];
				cMd--;
			}
			mds.OnUpdate();
		}
		if (cMd < s_aryMds.Count) {
			s_aryMds.RemoveRange(cMd, s_aryMds.Count - cMd);
		}
	}

	public void OnUpdate() {
		if (m_rend != null) {
			m_rend.sortingOrder = orderInGroup;
			m_rend.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)depthGroup];
		}
	}
}
