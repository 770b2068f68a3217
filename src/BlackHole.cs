using UnityEngine;

/// <summary>
/// The black hole effect that scripts start (WORMHOLE): the prefab of the given type, placed among
/// the area's elements at the given world position.
/// </summary>
public static class BlackHole
{
	const string PREFAB_PREFIX = "prefabs/blackhole_";

	public static void Trigger(Vector3 posWorld, string strType)
	{
		GameObject gobj = PrefabLoader.Create(PREFAB_PREFIX + strType);
		if (gobj == null)
			return;
		Transform xfm = gobj.transform;
		if (Waa.instance != null)
			xfm.SetParent(Waa.instance.elementParent, false);
		xfm.position = posWorld;
	}
}
