// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with real listener lists, and the
// persistent calls a prefab sets up (a method of an object, by name, with a fixed argument or the
// event's), which run first.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	public abstract class UnityEventBase
	{
		// Listeners added at run time are not serialized, so a copy made by Instantiate starts
		// with none, as in the engine: they are kept beside the event, not in a field the cloner
		// would copy.
		static readonly ConditionalWeakTable<UnityEventBase, List<System.Delegate>> s_mpListener = new ConditionalWeakTable<UnityEventBase, List<System.Delegate>>();

		List<System.Delegate> m_aryListener
		{
			get { return s_mpListener.GetValue(this, ev => new List<System.Delegate>()); }
		}

		protected void Add(System.Delegate call)
		{
			if (call != null)
				m_aryListener.Add(call);
		}

		protected void Remove(System.Delegate call)
		{
			m_aryListener.Remove(call);
		}

		public void RemoveAllListeners()
		{
			m_aryListener.Clear();
		}

		// a copy, so a listener may add or remove listeners while the event runs
		protected System.Delegate[] Calls()
		{
			return m_aryListener.ToArray();
		}

		// Kept in a serialized field, so a copy made by Instantiate calls the copy's objects.
		[SerializeField] List<PersistentCall> m_rgcallPersistent = new List<PersistentCall>();

		internal void AddPersistentCall(Object target, string strMethod, string strArg = null)
		{
			m_rgcallPersistent.Add(new PersistentCall { target = target, methodName = strMethod, argument = strArg });
		}

		// Each persistent call, given the event's arguments when its method takes them.
		protected void InvokePersistent(params object[] rgarg)
		{
			foreach (PersistentCall call in m_rgcallPersistent.ToArray())
			{
				if (call.target == null)
					continue;
				foreach (System.Reflection.MethodInfo mi in call.target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
				{
					System.Reflection.ParameterInfo[] rgparam = mi.GetParameters();
					int cParam = rgparam.Length;
					// a fixed argument goes to a method of one parameter, in its type
					if (call.argument != null && mi.Name == call.methodName && cParam == 1)
					{
						mi.Invoke(call.target, new[] { System.Convert.ChangeType(call.argument, rgparam[0].ParameterType, System.Globalization.CultureInfo.InvariantCulture) });
						break;
					}
					if (call.argument == null && mi.Name == call.methodName && (cParam == 0 || cParam == rgarg.Length))
					{
						mi.Invoke(call.target, cParam == 0 ? null : rgarg);
						break;
					}
				}
			}
		}
	}

	[System.Serializable]
	class PersistentCall
	{
		public Object target;
		public string methodName;
		public string argument;
	}

	[System.Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void RemoveListener(UnityAction call) { Remove(call); }

		public void Invoke()
		{
			InvokePersistent();
			foreach (System.Delegate d in Calls())
				((UnityAction)d)();
		}
	}

	[System.Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { Add(call); }
		public void RemoveListener(UnityAction<T0> call) { Remove(call); }

		public void Invoke(T0 arg0)
		{
			InvokePersistent(arg0);
			foreach (System.Delegate d in Calls())
				((UnityAction<T0>)d)(arg0);
		}
	}

	[System.Serializable]
	public class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) { Add(call); }
		public void RemoveListener(UnityAction<T0, T1> call) { Remove(call); }

		public void Invoke(T0 arg0, T1 arg1)
		{
			InvokePersistent(arg0, arg1);
			foreach (System.Delegate d in Calls())
				((UnityAction<T0, T1>)d)(arg0, arg1);
		}
	}
}
