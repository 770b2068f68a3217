// Stand-in for the engine's Instantiate: copies a GameObject hierarchy by reflection. Components
// of the game's own types keep the engine's rule (serialized fields copied, the rest as their
// constructor leaves them); the stand-ins' own components copy all their fields. Arrays, lists
// and serializable plain objects are copied, and references into the copied hierarchy point at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		const BindingFlags s_bfFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static MethodInfo s_miMemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		internal static GameObject GameObjectOf(Object obj)
		{
			if (obj is GameObject gobj)
				return gobj;
			return obj is Component comp ? comp.gameObject : null;
		}

		internal static Object Clone(Object original)
		{
			GameObject gobjOrig = GameObjectOf(original);
			if (gobjOrig == null)
			{
				Object objClone = (Object)s_miMemberwiseClone.Invoke(original, null);
				objClone.m_nId = new Object().m_nId;
				objClone.name = original.name + "(Clone)";
				return objClone;
			}

			Dictionary<object, object> mpClone = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			List<Component> rgcompOrig = new List<Component>();
			GameObject gobjClone;
			GameObject.s_cAssetBuild++;
			try
			{
				gobjClone = CloneTree(gobjOrig, mpClone, rgcompOrig);
			}
			finally
			{
				GameObject.s_cAssetBuild--;
			}
			foreach (Component compOrig in rgcompOrig)
				CopyFields(compOrig, (Component)mpClone[compOrig], mpClone);

			gobjClone.name = gobjOrig.name + "(Clone)";
			// a plain object keeps its place in the world; a UI one keeps its anchored values
			Transform transClone = gobjClone.transform;
			if (!(transClone is RectTransform))
			{
				transClone.position = gobjOrig.transform.position;
				transClone.rotation = gobjOrig.transform.rotation;
			}
			EnterScene(gobjClone);
			if (gobjClone.isLive)
				Lifecycle.Activate(gobjClone);
			return (Object)mpClone[original];
		}

		// Builds the copy's objects and components (no fields yet), out of the scene.
		static GameObject CloneTree(GameObject gobjOrig, Dictionary<object, object> mpClone, List<Component> rgcompOrig)
		{
			bool fRect = gobjOrig.transform is RectTransform;
			GameObject gobj = fRect ? new GameObject(gobjOrig.name, typeof(RectTransform)) : new GameObject(gobjOrig.name);
			gobj.m_fActiveSelf = gobjOrig.m_fActiveSelf;
			gobj.layer = gobjOrig.layer;
			gobj.tag = gobjOrig.tag;
			gobj.hideFlags = gobjOrig.hideFlags;
			gobj.transform.CopyFrom(gobjOrig.transform);
			mpClone[gobjOrig] = gobj;
			mpClone[gobjOrig.transform] = gobj.transform;
			foreach (Component compOrig in gobjOrig.m_rgcomp)
			{
				if (compOrig is Transform || compOrig.m_fDestroyed)
					continue;
				Component comp = gobj.NewComponent(compOrig.GetType());
				gobj.m_rgcomp.Add(comp);
				mpClone[compOrig] = comp;
				rgcompOrig.Add(compOrig);
			}
			foreach (Transform transChildOrig in gobjOrig.transform.m_rgtransChild)
			{
				if (transChildOrig.m_fDestroyed)
					continue;
				GameObject gobjChild = CloneTree(transChildOrig.gameObject, mpClone, rgcompOrig);
				gobjChild.transform.m_transParent = gobj.transform;
				gobj.transform.m_rgtransChild.Add(gobjChild.transform);
			}
			return gobj;
		}

		static void EnterScene(GameObject gobj)
		{
			gobj.m_fInScene = true;
			GameObject.s_rggobjScene.Add(gobj);
			foreach (Transform transChild in gobj.transform.m_rgtransChild)
				EnterScene(transChild.gameObject);
		}

		// the engine's own bookkeeping classes, copied by hand above
		static bool FCoreType(Type type)
		{
			return type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)
				|| type == typeof(Transform) || type == typeof(RectTransform);
		}

		internal static bool FStandInType(Type type)
		{
			return type.Assembly == typeof(Object).Assembly;
		}

		// A field the engine would keep in a prefab: public or [SerializeField], not static,
		// readonly or [NonSerialized], of a type the engine can store.
		internal static bool FSerializedField(FieldInfo fi)
		{
			if (fi.IsStatic || fi.IsInitOnly || fi.IsDefined(typeof(NonSerializedAttribute), false))
				return false;
			if (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField), false))
				return false;
			return FSerializableType(fi.FieldType);
		}

		static bool FSerializableType(Type type)
		{
			if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
				return true;
			if (type.IsArray)
				return FSerializableType(type.GetElementType());
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return FSerializableType(type.GetGenericArguments()[0]);
			if (type.IsValueType)
				return true;
			return FPlainSerializable(type);
		}

		// a [Serializable] class of the game or the stand-ins (not a system collection)
		internal static bool FPlainSerializable(Type type)
		{
			return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type)
				&& type.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(type);
		}

		static void CopyFields(Component compOrig, Component compClone, Dictionary<object, object> mpClone)
		{
			if (compOrig is Behaviour behOrig)
				((Behaviour)compClone).m_fEnabled = behOrig.m_fEnabled;
			for (Type type = compOrig.GetType(); type != null && !FCoreType(type); type = type.BaseType)
			{
				bool fStandIn = FStandInType(type);
				foreach (FieldInfo fi in type.GetFields(s_bfFields))
				{
					if (fi.IsStatic || (!fStandIn && !FSerializedField(fi)))
						continue;
					fi.SetValue(compClone, CloneValue(fi.GetValue(compOrig), mpClone));
				}
			}
			// each animator gets its own copies of its controller's behaviours, as in the engine
			if (compClone is Animator ator)
			{
				for (int i = 0; i < ator.m_rgsmb.Count; i++)
					ator.m_rgsmb[i] = (StateMachineBehaviour)Clone(ator.m_rgsmb[i]);
			}
		}

		static object CloneValue(object obj, Dictionary<object, object> mpClone)
		{
			if (obj == null)
				return null;
			object objClone;
			if (obj is Object)
				return mpClone.TryGetValue(obj, out objClone) ? objClone : obj;
			Type type = obj.GetType();
			if (type.IsValueType || obj is string || obj is Delegate)
				return obj;
			if (mpClone.TryGetValue(obj, out objClone))
				return objClone;
			if (obj is Array rg)
			{
				Array rgClone = Array.CreateInstance(type.GetElementType(), rg.Length);
				mpClone[obj] = rgClone;
				for (int i = 0; i < rg.Length; i++)
					rgClone.SetValue(CloneValue(rg.GetValue(i), mpClone), i);
				return rgClone;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList lst = (IList)Activator.CreateInstance(type);
				mpClone[obj] = lst;
				foreach (object objItem in (IList)obj)
					lst.Add(CloneValue(objItem, mpClone));
				return lst;
			}
			if (!FPlainSerializable(type))
				return obj;
			objClone = s_miMemberwiseClone.Invoke(obj, null);
			mpClone[obj] = objClone;
			for (Type t = type; t != null; t = t.BaseType)
			{
				foreach (FieldInfo fi in t.GetFields(s_bfFields))
				{
					if (!fi.IsStatic)
						fi.SetValue(objClone, CloneValue(fi.GetValue(obj), mpClone));
				}
			}
			return objClone;
		}
	}
}
