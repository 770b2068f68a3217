// Stand-in for UnityEngine's Component and Behaviour: a part of one GameObject; the lookups pass
// through to it. Behaviour.enabled sends OnEnable/OnDisable as the engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject m_gobj;

		public Component()
		{
			m_gobj = GameObject.s_gobjAdding;
		}

		internal override string GetName() { return m_gobj != null ? m_gobj.name : base.GetName(); }
		internal override void SetName(string str)
		{
			if (m_gobj != null)
				m_gobj.name = str;
			else
				base.SetName(str);
		}

		public GameObject gameObject { get { return m_gobj; } }

		public Transform transform { get { return m_gobj != null ? m_gobj.transform : null; } }

		/// <summary>
		/// Any string is compared as it is, so a tag that is not defined gives false here, where
		/// Unity logs an error.
		/// </summary>
		public bool CompareTag(string tag) { return m_gobj.CompareTag(tag); }

		public T GetComponent<T>() { return m_gobj.GetComponent<T>(); }
		public Component GetComponent(Type type) { return m_gobj.GetComponent(type); }
		public T[] GetComponents<T>() { return m_gobj.GetComponents<T>(); }

		public T GetComponentInChildren<T>() { return m_gobj.GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return m_gobj.GetComponentInChildren<T>(includeInactive); }
		public T[] GetComponentsInChildren<T>() { return m_gobj.GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gobj.GetComponentsInChildren<T>(includeInactive); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gobj.GetComponentsInChildren(includeInactive, results); }

		public T GetComponentInParent<T>() { return m_gobj.GetComponentInParent<T>(false); }
	}

	public class Behaviour : Component
	{
		internal bool m_fEnabled = true;

		public bool enabled
		{
			get { return m_fEnabled; }
			set
			{
				if (m_fEnabled == value)
					return;
				m_fEnabled = value;
				if (this is MonoBehaviour mb && m_gobj != null && m_gobj.isLive && !m_fDestroyed)
				{
					if (value)
						Lifecycle.Awaken(mb);
					else
						Lifecycle.Disable(mb);
				}
			}
		}

		public bool isActiveAndEnabled
		{
			get { return m_fEnabled && m_gobj != null && m_gobj.activeInHierarchy; }
		}
	}
}
