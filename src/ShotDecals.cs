/*
 * Spawns a decal at each hit point on the shootables it subscribes to in Awake, either this
 * object's own or all in its children. Each decal is parented here. Only maxDecals are kept, and
 * the oldest are destroyed first. Decal sort offsets are renumbered so the newest draws on top of
 * a reference renderer.
 */
using System.Collections.Generic;
using UnityEngine;


public class ShotDecals : MonoBehaviour
{
	public GameObject					decalPrefab;
	public Renderer						referenceRenderer;
	public int							renderOrderOffset = 1;
	public int							maxDecals = 50;
	public bool							selfOnly;

	List<GameObject>					m_aryGobjDecal;
	List<SelfDepthSorter>				m_arySdsDecal;

	void Awake()
	{
		if (selfOnly)
		{
			Shootable	shtable = GetComponent<Shootable>();
			if (shtable != null)
				shtable.onShoot += OnShoot;
		}
		else
		{
			Shootable[]	aShtable = GetComponentsInChildren<Shootable>();
			foreach (Shootable shtable in aShtable)
				shtable.onShoot += OnShoot;
		}
	}

	void OnShoot(Vector3 posWorld)
	{
		if (decalPrefab == null)
			return;

		GameObject		gobjDecal = UnityEngine.Object.Instantiate(decalPrefab);

		Transform		xfmSelf = this.transform;
		Transform		xfmDecal = gobjDecal.transform;
		// The parent is set first, then the world position, and the identity local rotation lines
		// the decal up with this object.
		xfmDecal.SetParent(xfmSelf, true);
		xfmDecal.position = posWorld;
		xfmDecal.localRotation = Quaternion.identity;

		SelfDepthSorter	sds = null;
		if (referenceRenderer != null)
		{
			sds = gobjDecal.GetComponentInChildren<SelfDepthSorter>();
			if (sds != null)
			{
				sds.parent = referenceRenderer;
				sds.orderOffset = renderOrderOffset;
			}
		}

		// The lists are created on the first hit.
		if (m_aryGobjDecal == null)
		{
			m_aryGobjDecal = new List<GameObject>();
			m_arySdsDecal = new List<SelfDepthSorter>();
		}

		// Trims to one below the limit before adding. Example: with maxDecals 50 and 50 decals,
		// one is destroyed and the new one makes 50. A limit of 0 or less acts as 1.
		int			iLastDecal = Mathf.Max(0, maxDecals - 1);
		while (m_aryGobjDecal.Count > iLastDecal)
		{
			GameObject		gobjDie = m_aryGobjDecal[0];
			m_aryGobjDecal.RemoveAt(0);
			Object.Destroy(gobjDie);
		}
		m_aryGobjDecal.Add(gobjDecal);

		if (sds != null)
			m_arySdsDecal.Add(sds);
	
		// adjust sort order for all decals to ensure latest shot on top
		for (int i = 0; i < m_arySdsDecal.Count; i++)
		{
			SelfDepthSorter	sdsI = m_arySdsDecal[i];
			// Decals destroyed by the trim compare equal to null in Unity, so they are dropped
			// here, and i is stepped back so no entry is skipped.
			if (sdsI == null)
			{
				m_arySdsDecal.RemoveAt(i);
				i--;
				continue;
			}

			// The offset rises with list order, and the newest is last. Example: with offset 1 and
			// three decals, they get 1, 2 and 3.
			sdsI.orderOffset = renderOrderOffset + i;
		}
	}
}
