/*
 * Keeps a shared list of axis-aligned boxes with 2D impulses, and DposImpulse sums those whose box
 * contains a point, bounds inclusive. The first AddImpulse creates the tracker object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ImpulseTracker : MonoBehaviour {
	private static ImpulseTracker s_imptrack;

	static List<Impulse> s_aryImp = new List<Impulse>();
	static int s_iImpSplit;

	public struct Impulse {
		public Vector3 posMin;
		public Vector3 posMax;
		public Vector2 impulse;
	}

	public static void AddImpulse(Vector3 posMin, Vector3 posMax, Vector2 impulse) {
		if (s_imptrack == null) {
			s_imptrack = new GameObject("impulse tracker", new Type[]{ typeof(ImpulseTracker) }).GetComponent<ImpulseTracker>();
		}
		s_aryImp.Add(new Impulse {
			posMin = posMin,
			posMax = posMax,
			impulse = impulse
		});
	}

	public static bool anyImpulses { get { return s_aryImp.Count > 0; } }

	public static Vector2 DposImpulse(Vector3 pos) {
		Vector2 impulseTotal = Vector2.zero;
		for (int iImp = 0; iImp < s_aryImp.Count; iImp++) {
			var imp = s_aryImp[iImp];
			var dpos = imp.posMin - pos;
			if (dpos.x > 0f || dpos.y > 0f || dpos.z > 0f) {
				continue;
			}
			dpos = pos - imp.posMax;
			if (dpos.x > 0f || dpos.y > 0f || dpos.z > 0f) {
				continue;
			}
			impulseTotal += imp.impulse;
		}
		return impulseTotal;
	}

	private ImpulseTracker() {
	}

	/// <summary>
	/// Only entries present at the previous Update are dropped, so each impulse lasts one full
	/// tracker update before removal, whatever the script order.
	/// </summary>
	private void Update() {
		s_aryImp.RemoveRange(0, s_iImpSplit);
		s_iImpSplit = s_aryImp.Count;
	}
}
