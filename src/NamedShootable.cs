using UnityEngine;

/// <summary>
/// A Shootable that tells who was hit: each hit raises onHit with this target's id, as the
/// shooting gallery's rail expects.
/// </summary>
public class NamedShootable : Shootable
{
	public string id;
	public System.Action<string> onHit;

	protected override void Start()
	{
		base.Start();
		onShoot += OnShoot;
	}

	void OnShoot(Vector3 posHit)
	{
		if (onHit != null)
			onHit(id);
	}
}
