/*
 * Turns a drag over any registered Shootable into ground positions. A shot on any of them sets the
 * shared isTouching flag. While the flag stays set and a drag is active, each update casts the
 * drag point through the world camera, keeps the hit nearest the ray origin and passes it to
 * onTouch with y set to 0. Each detector is registered from Start until OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class GroundTouchDetector : Shootable {
	public Action<Vector3> onTouch;

	public static bool isTouching;

	static List<Shootable> s_aryShtable = new List<Shootable>();

	static public void OnShoot(Vector3 pos) {
		isTouching = true;
	}

	public static void Register(Shootable shtable) {
		if (shtable == null) {
			return;
		}
		s_aryShtable.Add(shtable);
		shtable.onShoot += OnShoot;
	}

	public static void Unregister(Shootable shtable) {
		if (shtable == null) {
			return;
		}
		s_aryShtable.Remove(shtable);
		shtable.onShoot -= OnShoot;
	}

	private Vector3 m_posTouchLast;

	protected override void Start() {
		base.Start();
		Register(this);
	}

	protected override void OnDestroy() {
		Unregister(this);
		base.OnDestroy();
	}

	protected override void Update() {
		base.Update();

		// Pausing keeps the flag, while a finished drag, a pending load or a missing camera clears
		// it.
		if (ClockState.IsPaused(Clock.World) || !isTouching) {
			return;
		}

		if (!WorldInteraction.isDragging || Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad) {
			isTouching = false;
			return;
		}
		var camera = UpRender.worldCamera;
		if (camera == null) {
			isTouching = false;
			return;
		}

		var ray = camera.ScreenPointToRay(WorldInteraction.dragPosition);
		float rSqrdMin = float.MaxValue;
		Vector3 posTouchBest = m_posTouchLast;
		// The loop runs backward so destroyed entries can be removed in place.
		for (int iSht = s_aryShtable.Count - 1; iSht >= 0; iSht--) {
			var sht = s_aryShtable[iSht];
			if (sht == null) {
				s_aryShtable.RemoveAt(iSht);
				continue;
			}
			if (FDetectHit(sht, ray, out var posTouch)) {
				float rSqrd = (posTouch - ray.origin).sqrMagnitude;
				if (rSqrd < rSqrdMin) {
					rSqrdMin = rSqrd;
					posTouchBest = posTouch;
				}
			}
		}
		if (rSqrdMin < float.MaxValue) {
			m_posTouchLast = posTouchBest;
			if (onTouch != null) {
				var posOut = m_posTouchLast;
				posOut.y = 0f;
				onTouch(posOut);
			}
		}
	}

	protected override void OnDrawGizmos() {
		base.OnDrawGizmos();

		Gizmos.color = Color.red;
		Gizmos.DrawSphere(m_posTouchLast, 5f);
	}
}
