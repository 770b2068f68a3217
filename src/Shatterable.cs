/*
 * Reacts to the object being shot: hides an optional object, runs any particle effects on this
 * object for particleDuration, and plays the hit sound. Subscribes in Start through the Shootable
 * found here or in a child.
 */
using UnityEngine;


[RequireComponent(typeof(Shootable))]
public class Shatterable : MonoBehaviour
{
	public GameObject removeOnHit;
	public string hitSound;
	public float particleDuration = 0.2f;

	void Start()
	{
		Shootable shootable = GetComponentInChildren<Shootable>();
		shootable.onShoot += OnShoot;
	}

	void OnShoot( Vector3 pos)
	{
		if (removeOnHit != null)
			removeOnHit.SetActive(false);

		Particle2D particle = GetComponent<Particle2D>();
		if (particle != null)
			particle.TriggerTimed(particleDuration);

		MeshParticle	meshParticle = GetComponent<MeshParticle>();
		if (meshParticle != null)
			meshParticle.TriggerTimed(particleDuration);

		SoundPlayer.instance.PlaySound(hitSound);
	}
}
