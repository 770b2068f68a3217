// Stand-in for UnityEngine's GameObject: a named holder of components made by reflection, with
// active flags, tag and layer. Objects made while a prefab asset is built stay out of the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		// live objects of the scene (not prefab assets), in creation order
		internal static List<GameObject> s_rggobjScene = new List<GameObject>();
		// set while a prefab asset or a clone is built: new objects stay out of the scene
		internal static int s_cAssetBuild = 0;
		// the object whose component is being constructed (read by Component's constructor)
		internal static GameObject s_gobjAdding;

		internal List<Component> m_rgcomp = new List<Component>();
		internal Transform m_transform;
		internal bool m_fActiveSelf = true;
		internal bool m_fInScene;
		string m_strTag = "Untagged";

		public GameObject(string name) : this(name, new Type[0])
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			bool fRect = false;
			foreach (Type type in components)
				fRect |= typeof(RectTransform).IsAssignableFrom(type);
			AddTransform(fRect ? typeof(RectTransform) : typeof(Transform));
			m_fInScene = s_cAssetBuild == 0;
			if (m_fInScene)
				s_rggobjScene.Add(this);
			foreach (Type type in components)
			{
				if (!typeof(Transform).IsAssignableFrom(type))
					AddComponent(type);
			}
		}

		void AddTransform(Type type)
		{
			m_transform = (Transform)NewComponent(type);
			m_rgcomp.Insert(0, m_transform);
		}

		public GameObject gameObject { get { return this; } }

		public Transform transform { get { return m_transform; } }

		/// <summary>
		/// Any int is stored in this stub, unlike Unity, which logs an error for a layer outside 0
		/// to 31.
		/// </summary>
		public int layer { get; set; }

		public string tag
		{
			get { return m_strTag; }
			// Any string is kept as the tag in this stub, unlike Unity, which throws for a tag
			// that is not defined.
			set { m_strTag = value; }
		}

		public bool CompareTag(string tag)
		{
			// A plain string comparison: a tag that is not defined gives false with no error,
			// unlike Unity, which logs one.
			return m_strTag == tag;
		}

		public bool activeSelf { get { return m_fActiveSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				if (!m_fActiveSelf)
					return false;
				Transform transParent = m_transform.m_transParent;
				return transParent == null || transParent.gameObject.activeInHierarchy;
			}
		}

		// in the scene and active: lifecycle messages run
		internal bool isLive { get { return m_fInScene && !m_fDestroyed && activeInHierarchy; } }

		public void SetActive(bool value)
		{
			if (m_fActiveSelf == value)
				return;
			bool fWasLive = isLive;
			m_fActiveSelf = value;
			bool fLive = isLive;
			if (fLive && !fWasLive)
				Lifecycle.Activate(this);
			else if (fWasLive && !fLive)
				Lifecycle.Deactivate(this);
		}

		// --- components

		// Makes a component bound to this object, running its constructor.
		internal Component NewComponent(Type type)
		{
			GameObject gobjPrev = s_gobjAdding;
			s_gobjAdding = this;
			try
			{
				Component comp = (Component)Activator.CreateInstance(type, true);
				comp.m_gobj = this;
				return comp;
			}
			finally
			{
				s_gobjAdding = gobjPrev;
			}
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type type)
		{
			if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
			{
				Debug.LogError("AddComponent: cannot add " + type.Name + " to " + name);
				return null;
			}
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type == typeof(RectTransform) && !(m_transform is RectTransform))
					ReplaceTransform();
				return m_transform;
			}
			foreach (RequireComponent attr in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				if (GetComponent(attr.m_Type0) == null && !attr.m_Type0.IsAbstract)
					AddComponent(attr.m_Type0);
			}
			Component comp = NewComponent(type);
			m_rgcomp.Add(comp);
			if (isLive)
				Lifecycle.Awaken(comp);
			return comp;
		}

		// A UI component asks for a RectTransform: the plain Transform is swapped for one.
		void ReplaceTransform()
		{
			Transform transOld = m_transform;
			RectTransform rt = (RectTransform)NewComponent(typeof(RectTransform));
			rt.CopyFrom(transOld);
			rt.m_transParent = transOld.m_transParent;
			if (rt.m_transParent != null)
				rt.m_transParent.m_rgtransChild[rt.m_transParent.m_rgtransChild.IndexOf(transOld)] = rt;
			rt.m_rgtransChild = transOld.m_rgtransChild;
			foreach (Transform transChild in rt.m_rgtransChild)
				transChild.m_transParent = rt;
			transOld.m_fDestroyed = true;
			m_rgcomp[0] = rt;
			m_transform = rt;
		}

		public T GetComponent<T>()
		{
			foreach (Component comp in m_rgcomp)
			{
				if (comp is T t)
					return t;
			}
			return default(T);
		}

		public Component GetComponent(Type type)
		{
			foreach (Component comp in m_rgcomp)
			{
				if (type.IsInstanceOfType(comp))
					return comp;
			}
			return null;
		}

		public T[] GetComponents<T>()
		{
			List<T> rg = new List<T>();
			GetComponents(rg);
			return rg.ToArray();
		}

		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			foreach (Component comp in m_rgcomp)
			{
				if (comp is T t)
					results.Add(t);
			}
		}

		public T GetComponentInChildren<T>()
		{
			return GetComponentInChildren<T>(false);
		}

		// The object itself is always searched, as the engine's docs say; its children only when
		// active or includeInactive.
		public T GetComponentInChildren<T>(bool includeInactive)
		{
			T t = GetComponent<T>();
			if (t != null)
				return t;
			foreach (Transform transChild in m_transform.m_rgtransChild)
			{
				if (!includeInactive && !transChild.gameObject.activeInHierarchy)
					continue;
				t = transChild.gameObject.GetComponentInChildren<T>(includeInactive);
				if (t != null)
					return t;
			}
			return default(T);
		}

		public Component GetComponentInChildren(Type type, bool includeInactive = false)
		{
			if (!includeInactive && !activeInHierarchy)
				return null;
			Component comp = GetComponent(type);
			if (comp != null)
				return comp;
			foreach (Transform transChild in m_transform.m_rgtransChild)
			{
				comp = transChild.gameObject.GetComponentInChildren(type, includeInactive);
				if (comp != null)
					return comp;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> rg = new List<T>();
			GetComponentsInChildren(includeInactive, rg);
			return rg.ToArray();
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			CollectInChildren(includeInactive, results);
		}

		void CollectInChildren<T>(bool includeInactive, List<T> results)
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			foreach (Component comp in m_rgcomp)
			{
				if (comp is T t)
					results.Add(t);
			}
			foreach (Transform transChild in m_transform.m_rgtransChild)
				transChild.gameObject.CollectInChildren(includeInactive, results);
		}

		public T GetComponentInParent<T>()
		{
			return GetComponentInParent<T>(false);
		}

		public T GetComponentInParent<T>(bool includeInactive)
		{
			for (Transform trans = m_transform; trans != null; trans = trans.m_transParent)
			{
				if (!includeInactive && !trans.gameObject.activeInHierarchy)
					continue;
				T t = trans.gameObject.GetComponent<T>();
				if (t != null)
					return t;
			}
			return default(T);
		}

		// --- find

		public static GameObject Find(string name)
		{
			// Only whole names are compared, so a name with '/' matches nothing unless an object
			// has that exact name; Unity reads such a name as a path through the hierarchy.
			foreach (GameObject gobj in s_rggobjScene)
			{
				if (gobj.name == name && gobj.isLive)
					return gobj;
			}
			return null;
		}

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			// A tag that is not defined gives an empty array in this stub, unlike Unity, which
			// throws.
			List<GameObject> rg = new List<GameObject>();
			foreach (GameObject gobj in s_rggobjScene)
			{
				if (gobj.m_strTag == tag && gobj.isLive)
					rg.Add(gobj);
			}
			return rg.ToArray();
		}
	}
}
