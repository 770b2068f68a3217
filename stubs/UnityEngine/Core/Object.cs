// Stand-in for UnityEngine's Object: names, instance ids and the engine's null rule (a destroyed
// object compares equal to null); Instantiate clones by reflection, Destroy waits for the end of the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum HideFlags
	{
		None = 0,
		DontSave = 52,
	}

	public class Object
	{
		static int s_nNextId = 0;

		internal int m_nId;
		internal bool m_fDestroyed;
		string m_strName = "";

		public Object()
		{
			m_nId = ++s_nNextId;
		}

		/// <summary>
		/// Reading or setting the name of a destroyed object still works in this stub, unlike
		/// Unity, which throws a MissingReferenceException.
		/// </summary>
		public string name
		{
			get { return GetName(); }
			set { SetName(value); }
		}

		internal virtual string GetName() { return m_strName; }
		internal virtual void SetName(string str) { m_strName = str; }

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID()
		{
			return m_nId;
		}

		public override string ToString()
		{
			return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";
		}

		internal static bool IsNull(Object obj)
		{
			return ReferenceEquals(obj, null) || obj.m_fDestroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool fNullA = IsNull(a);
			bool fNullB = IsNull(b);
			if (fNullA || fNullB)
				return fNullA && fNullB;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static implicit operator bool(Object obj)
		{
			return !IsNull(obj);
		}

		// --- instantiate

		public static T Instantiate<T>(T original) where T : Object
		{
			if (IsNull(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			return (T)Cloner.Clone(original);
		}

		// --- destroy

		public static void Destroy(Object obj)
		{
			if (!IsNull(obj))
				Lifecycle.QueueDestroy(obj);
		}

		// --- find

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<T> rg = new List<T>();
			foreach (Object obj in FindAll(typeof(T)))
				rg.Add((T)obj);
			return rg.ToArray();
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object obj in FindAll(type))
				return obj;
			return null;
		}

		// Active scene objects and their enabled components, as the engine finds them.
		static IEnumerable<Object> FindAll(Type type)
		{
			foreach (GameObject gobj in GameObject.s_rggobjScene.ToArray())
			{
				if (IsNull(gobj) || !gobj.activeInHierarchy)
					continue;
				if (type.IsInstanceOfType(gobj))
					yield return gobj;
				foreach (Component comp in gobj.m_rgcomp.ToArray())
				{
					if (type.IsInstanceOfType(comp) && !IsNull(comp) && (!(comp is Behaviour) || ((Behaviour)comp).enabled))
						yield return comp;
				}
			}
		}
	}
}
