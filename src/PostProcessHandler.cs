/*
 * Keeps each camera's effect instances in step with a static list of effect keys shared by every
 * handler. Before each render it destroys the instances whose key was removed, then instantiates
 * the prefab "prefabs/" + key for each new key and parents it under the handler.
 */
using UnityEngine;
using System.Collections.Generic;

public class PostProcessHandler : MonoBehaviour
{
	static private List<string> s_aryStrEffect = new List<string>();

	Dictionary<string, PostProcessEffect> m_mpKeyPpe = new Dictionary<string, PostProcessEffect>();

	static public void ClearEffects()
	{
		s_aryStrEffect.Clear();
	}

	static public void AddEffect(string strKey)
	{
		s_aryStrEffect.Add(strKey);
	}

	void OnPreRender()
	{
		List<string> aryKeyDestroy = null;
		foreach (var kvp in m_mpKeyPpe)
		{
			if (!s_aryStrEffect.Contains(kvp.Key))
			{
				if (aryKeyDestroy == null)
					aryKeyDestroy = new List<string>();
				aryKeyDestroy.Add(kvp.Key);
			}
		}
		if (aryKeyDestroy != null)
		{
			foreach (var key in aryKeyDestroy)
			{
				var ppe = m_mpKeyPpe[key];
				m_mpKeyPpe.Remove(key);
				Destroy(ppe.gameObject);
			}
		}

		foreach (var key in s_aryStrEffect)
		{
			if (!m_mpKeyPpe.ContainsKey(key))
			{
				// A key whose prefab fails to load is tried again on the next render.
				var ppePrefab = PrefabLoader.Load<PostProcessEffect>("prefabs/" + key);
				if (ppePrefab == null)
					continue;

				var ppe = Instantiate(ppePrefab);
				ppe.transform.SetParent(transform, false);

				m_mpKeyPpe[key] = ppe;
			}
		}
	}
}
