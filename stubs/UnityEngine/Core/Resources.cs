// Stand-in for UnityEngine's Resources: text assets are files under StandIn.resourcesPath; a
// prefab is a shipped text file (<path>.prefab, one child a line: "name: Component, Component",
// "a/b" for a grandchild, an empty name for the root itself; a reference field is bound to the
// child named after it; "child.event -> Component.Method" or "...Method(arg)" makes a persistent call
// of that event to the nearest such component above the child, else the prefab's first;
// "child.field = value" sets a plain field, an array's count of entries, a reference to the object
// at that path, or a vector property ("x y"); a reference left empty is null; "~name: ..." makes
// that child a prefab of its own, taken out of the root once every line is read, so that it stays
// out of the scene and of the root's copies while references to it stay) or
// else a blank placeholder holding the requested component; missing art is a blank object. An object holding a UI component has a RectTransform, as under a canvas.
// A StateMachineBehaviour type listed on an object is a behaviour of its Animator's controller.
// Prefabs are kept out of the scene until instantiated. Each path loads once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public static class Resources
	{
		static Dictionary<string, GameObject> s_mpPrefab = new Dictionary<string, GameObject>();
		static Dictionary<(string, Type), Object> s_mpAsset = new Dictionary<(string, Type), Object>();
		static Dictionary<string, Type> s_mpType = new Dictionary<string, Type>();

		public static T Load<T>(string path) where T : Object
		{
			return (T)Load(path, typeof(T));
		}

		static Object Load(string path, Type type)
		{
			if (type == typeof(GameObject))
				return Prefab(path, null);
			if (typeof(Component).IsAssignableFrom(type))
				return Prefab(path, type);

			Object obj;
			if (s_mpAsset.TryGetValue((path, type), out obj) && obj)
				return obj;
			if (type == typeof(TextAsset))
				obj = LoadText(path);
			else if (!type.IsAbstract)
			{
				obj = (Object)(type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type));
				obj.name = LastPart(path);
			}
			if (obj != null)
				s_mpAsset[(path, type)] = obj;
			return obj;
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation();
		}

		internal static void Reset()
		{
			s_mpPrefab.Clear();
			s_mpAsset.Clear();
		}

		static string FullPath(string path)
		{
			return Path.Combine(StandIn.resourcesPath, path);
		}

		static string LastPart(string path)
		{
			return path.Substring(path.LastIndexOf('/') + 1);
		}

		static TextAsset LoadText(string path)
		{
			foreach (string strExt in new[] { ".json", ".txt", ".bytes" })
			{
				string strFile = FullPath(path) + strExt;
				if (File.Exists(strFile))
				{
					TextAsset txt = new TextAsset(File.ReadAllBytes(strFile));
					txt.name = LastPart(path);
					return txt;
				}
			}
			return null;
		}

		// --- prefabs

		// The prefab at path (read from its file, or a blank one), and in it the component asked for.
		static Object Prefab(string path, Type typeComp)
		{
			GameObject.s_cAssetBuild++;
			try
			{
				GameObject gobj;
				if (!s_mpPrefab.TryGetValue(path, out gobj) || !gobj)
				{
					gobj = new GameObject(LastPart(path));
					string strFile = FullPath(path) + ".prefab";
					if (File.Exists(strFile))
						ReadPrefab(gobj, strFile);
					s_mpPrefab[path] = gobj;
				}
				if (typeComp == null)
					return gobj;
				Component comp = gobj.GetComponentInChildren(typeComp, true);
				if (comp == null && !typeComp.IsAbstract && !File.Exists(FullPath(path) + ".prefab"))
				{
					comp = AddToPrefab(gobj, typeComp);
					FillPlaceholders(comp, comp, 1);
				}
				return comp;
			}
			finally
			{
				GameObject.s_cAssetBuild--;
			}
		}

		static void ReadPrefab(GameObject gobjRoot, string strFile)
		{
			List<Component> rgcomp = new List<Component>();
			List<string> rgstrMember = new List<string>();
			List<GameObject> rggobjOwn = new List<GameObject>();
			foreach (string strLine in File.ReadAllLines(strFile))
			{
				string str = strLine.Trim();
				if (str.Length == 0 || str.StartsWith("#"))
					continue;
				int ichColon = str.IndexOf(':');
				if (str.Contains("->") || (str.Contains("=") && ichColon < 0))
				{
					rgstrMember.Add(str);
					continue;
				}
				if (ichColon < 0)
					continue;
				Transform trans = gobjRoot.transform;
				string strPath = str.Substring(0, ichColon).Trim();
				foreach (string strName in strPath.TrimStart('~').Split('/'))
				{
					if (strName.Length == 0)
						continue;
					Transform transChild = trans.Find(strName);
					if (transChild == null)
					{
						transChild = new GameObject(strName).transform;
						transChild.SetParent(trans, false);
					}
					trans = transChild;
				}
				if (strPath.StartsWith('~'))
					rggobjOwn.Add(trans.gameObject);
				foreach (string strType in str.Substring(ichColon + 1).Split(','))
				{
					if (strType.Trim().Length == 0)
						continue;
					Type type = FindType(strType.Trim());
					if (type == null)
					{
						Debug.LogWarning("Prefab " + strFile + ": no component type " + strType.Trim());
						continue;
					}
					if (typeof(StateMachineBehaviour).IsAssignableFrom(type))
					{
						Animator ator = trans.gameObject.GetComponent<Animator>() ?? trans.gameObject.AddComponent<Animator>();
						ator.m_rgsmb.Add((StateMachineBehaviour)Activator.CreateInstance(type, true));
						continue;
					}
					Component comp = AddToPrefab(trans.gameObject, type);
					if (comp != null)
						rgcomp.Add(comp);
				}
			}
			// once every line is read, so that a reference can find a child listed after it
			foreach (Component comp in rgcomp)
				FillPlaceholders(comp, comp, 0);
			foreach (string str in rgstrMember)
			{
				if (!(str.Contains("->") ? FAddPersistentCall(gobjRoot, str) : FSetField(gobjRoot, str)))
					Debug.LogWarning("Prefab " + strFile + ": cannot read the line " + str);
			}
			// a template the code copies, as a prefab of its own: kept out of the scene, not in the root's copies
			foreach (GameObject gobj in rggobjOwn)
				gobj.transform.SetParent(null, false);
		}

		// The object has the component (added if missing); an object holding a UI component, or
		// asked for as a RectTransform, has a RectTransform, as under a canvas.
		static Component AddToPrefab(GameObject gobj, Type type)
		{
			if (typeof(RectTransform).IsAssignableFrom(type) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(type))
				gobj.AddComponent<RectTransform>();
			return gobj.GetComponent(type) ?? gobj.AddComponent(type);
		}

		// "child.member", where an empty child is the root: the child and the member's name.
		static Transform MemberOwner(GameObject gobjRoot, string strFrom, out string strMember)
		{
			int ichDot = strFrom.LastIndexOf('.');
			strMember = strFrom.Substring(ichDot + 1);
			if (ichDot < 0)
				return null;
			return ichDot == 0 ? gobjRoot.transform : gobjRoot.transform.Find(strFrom.Substring(0, ichDot));
		}

		// "child.event -> Component.Method": the event is a field or property of one of the child's
		// components; the target is the nearest component of that type above it (or on it), else
		// the prefab's first.
		static bool FAddPersistentCall(GameObject gobjRoot, string str)
		{
			int ichArrow = str.IndexOf("->");
			string strFrom = str.Substring(0, ichArrow).Trim();
			string strTo = str.Substring(ichArrow + 2).Trim();
			// "Method(arg)" gives the call a fixed argument
			string strArg = null;
			int ichParen = strTo.IndexOf('(');
			if (ichParen >= 0)
			{
				strArg = strTo.Substring(ichParen + 1).TrimEnd(')').Trim();
				strTo = strTo.Substring(0, ichParen).Trim();
			}
			string strEvent;
			Transform trans = MemberOwner(gobjRoot, strFrom, out strEvent);
			int ichTo = strTo.LastIndexOf('.');
			Type typeTarget = ichTo < 0 ? null : FindType(strTo.Substring(0, ichTo));
			if (trans == null || typeTarget == null)
				return false;
			Component compTarget = null;
			for (Transform transUp = trans; transUp != null && compTarget == null; transUp = transUp.parent)
				compTarget = transUp.GetComponent(typeTarget);
			if (compTarget == null)
				compTarget = gobjRoot.GetComponentInChildren(typeTarget, true);
			if (compTarget == null)
				return false;
			foreach (Component comp in trans.GetComponents<Component>())
			{
				Type type = comp.GetType();
				PropertyInfo pi = type.GetProperty(strEvent);
				FieldInfo fi = type.GetField(strEvent);
				object ev = pi != null ? pi.GetValue(comp) : fi != null ? fi.GetValue(comp) : null;
				if (ev is Events.UnityEventBase evBase)
				{
					evBase.AddPersistentCall(compTarget, strTo.Substring(ichTo + 1), strArg);
					return true;
				}
			}
			return false;
		}

		// "child.field = value": a plain (string, number, bool, enum) field of one of the child's
		// components, the count of an array's entries, for a reference the path of an object under
		// the root, or a vector property ("x y").
		static bool FSetField(GameObject gobjRoot, string str)
		{
			int ichEq = str.IndexOf('=');
			string strField;
			Transform trans = MemberOwner(gobjRoot, str.Substring(0, ichEq).Trim(), out strField);
			if (trans == null)
				return false;
			foreach (Component comp in trans.GetComponents<Component>())
			{
				FieldInfo fi = comp.GetType().GetField(strField, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (fi != null)
				{
					string strValue = str.Substring(ichEq + 1).Trim();
					if (fi.FieldType.IsArray)
					{
						// an array of entries: as many as the value says, each filled as the component is
						Array rg = Array.CreateInstance(fi.FieldType.GetElementType(), int.Parse(strValue));
						for (int i = 0; i < rg.Length; i++)
						{
							object objEntry = Activator.CreateInstance(fi.FieldType.GetElementType());
							FillPlaceholders(objEntry, comp, 0);
							rg.SetValue(objEntry, i);
						}
						fi.SetValue(comp, rg);
					}
					else if (typeof(Object).IsAssignableFrom(fi.FieldType))
					{
						// a reference: the object at that path under the root, or its component
						Transform transTo = strValue.Length == 0 ? gobjRoot.transform : gobjRoot.transform.Find(strValue);
						if (transTo == null)
							return false;
						fi.SetValue(comp, fi.FieldType == typeof(GameObject) ? (object)transTo.gameObject : transTo.GetComponent(fi.FieldType));
					}
					else
						fi.SetValue(comp, fi.FieldType.IsEnum ? Enum.Parse(fi.FieldType, strValue) : Convert.ChangeType(strValue, fi.FieldType, System.Globalization.CultureInfo.InvariantCulture));
					return true;
				}
				// a vector property, such as a RectTransform's sizeDelta, pivot or anchoredPosition: "x y"
				PropertyInfo pi = comp.GetType().GetProperty(strField);
				if (pi != null && pi.PropertyType == typeof(Vector2))
				{
					string[] rgstr = str.Substring(ichEq + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
					pi.SetValue(comp, new Vector2(float.Parse(rgstr[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(rgstr[1], System.Globalization.CultureInfo.InvariantCulture)));
					return true;
				}
			}
			return false;
		}

		static Type FindType(string strName)
		{
			Type typeFound;
			if (s_mpType.TryGetValue(strName, out typeFound))
				return typeFound;
			foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] rgtype;
				try
				{
					rgtype = asm.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					rgtype = e.Types;
				}
				foreach (Type type in rgtype)
				{
					if (type != null && (type.FullName == strName || type.Name == strName) && (typeof(Component).IsAssignableFrom(type) || typeof(StateMachineBehaviour).IsAssignableFrom(type)))
					{
						typeFound = type;
						break;
					}
				}
				if (typeFound != null)
					break;
			}
			s_mpType[strName] = typeFound;
			return typeFound;
		}

		// Gives the empty serialized fields of the component (or of an entry it holds) what the engine
		// would: empty arrays, lists and strings, a reference the child named after it; at level 0 (a
		// shipped prefab) any other reference stays null, while a blank prefab gets blank objects (as
		// children of its object), and the blank components get the same, one level further.
		static void FillPlaceholders(object objTarget, Component comp, int nLevel)
		{
			for (Type type = objTarget.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
			{
				foreach (FieldInfo fi in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!Cloner.FSerializedField(fi) || fi.GetValue(objTarget) != null)
						continue;
					object obj = Placeholder(fi, comp, nLevel);
					if (obj != null)
						fi.SetValue(objTarget, obj);
				}
			}
		}

		static object Placeholder(FieldInfo fi, Component comp, int nLevel)
		{
			Type type = fi.FieldType;
			if (type == typeof(string))
				return "";
			if (type.IsArray && nLevel == 0)
				return Array.CreateInstance(type.GetElementType(), 0);
			if (type.IsArray)
			{
				// entries of a [Serializable] type holding engine references: one blank entry, as a
				// real prefab has its entries filled in
				Type typeEntry = type.GetElementType();
				bool fEntry = typeEntry.IsDefined(typeof(SerializableAttribute), false) && (typeEntry.IsValueType || typeEntry.GetConstructor(Type.EmptyTypes) != null)
					&& Array.Exists(typeEntry.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), fiEntry => Cloner.FSerializedField(fiEntry) && typeof(Object).IsAssignableFrom(fiEntry.FieldType));
				Array rg = Array.CreateInstance(typeEntry, fEntry ? 1 : 0);
				if (fEntry)
				{
					object objEntry = Activator.CreateInstance(typeEntry);
					FillPlaceholders(objEntry, comp, nLevel);
					rg.SetValue(objEntry, 0);
				}
				return rg;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return Activator.CreateInstance(type);
			if (Cloner.FPlainSerializable(type))
				return type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
			bool fGameObject = type == typeof(GameObject);
			// blank objects go two levels deep; past that a component still gets its plain fields
			if (nLevel > 2 || (!fGameObject && !typeof(Component).IsAssignableFrom(type)))
				return null;
			Transform transNamed = comp.transform.Find(fi.Name);
			if (transNamed != null)
			{
				if (fGameObject)
					return transNamed.gameObject;
				Component compNamed = transNamed.GetComponent(type);
				if (compNamed != null)
					return compNamed;
			}
			// a shipped prefab leaves it null; a blank one of an abstract type cannot be made
			if (type.IsAbstract || nLevel == 0)
				return null;
			GameObject gobj = new GameObject(fi.Name);
			gobj.transform.SetParent(comp.transform, false);
			if (fGameObject)
				return gobj;
			Component compNew = AddToPrefab(gobj, type);
			if (compNew != null)
				FillPlaceholders(compNew, compNew, nLevel + 1);
			return compNew;
		}
	}

	public class TextAsset : Object
	{
		byte[] m_rgb;

		internal TextAsset(byte[] rgb)
		{
			m_rgb = rgb;
		}

		public string text
		{
			get
			{
				string str = System.Text.Encoding.UTF8.GetString(m_rgb);
				return str.Length > 0 && str[0] == '\uFEFF' ? str.Substring(1) : str;
			}
		}

		public byte[] bytes { get { return m_rgb; } }

		public override string ToString()
		{
			return text;
		}
	}

	// Every operation here is finished when it is made; a handler added to completed afterwards
	// runs at once, as the engine does.
	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get { return true; } }

		public event Action<AsyncOperation> completed
		{
			add { value(this); }
			remove { }
		}
	}

	public class AssetBundleRequest : AsyncOperation
	{
		public Object asset { get { return null; } }
	}

	public class AssetBundleCreateRequest : AsyncOperation
	{
		public AssetBundle assetBundle { get { return null; } }
	}

	// No bundle exists on disk here: loading one gives null.
	public class AssetBundle : Object
	{
		public static AssetBundleCreateRequest LoadFromFileAsync(string path)
		{
			return new AssetBundleCreateRequest();
		}

		public string[] GetAllAssetNames()
		{
			return new string[0];
		}

		public T LoadAsset<T>(string name) where T : Object
		{
			return null;
		}

		public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
		{
			return new AssetBundleRequest();
		}
	}
}
