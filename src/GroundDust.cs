/*
 * Spawns dustPrefab at each hit reported by the first child Shootable's onShoot, parenting it to
 * this object while keeping its world position.
 */
using UnityEngine;

public class GroundDust : MonoBehaviour {
	public Transform dustPrefab;

	private Shootable m_shtable;

	private void Start() {
		m_shtable = GetComponentInChildren<Shootable>();
		if (m_shtable != null) {
			m_shtable.onShoot += OnShoot;
		}
	}

	private void OnShoot(Vector3 pos) {
		if (dustPrefab != null) {
			var xfmDust = Instantiate(dustPrefab);
			xfmDust.position = pos;
			xfmDust.SetParent(transform, true);
		}
	}
}
