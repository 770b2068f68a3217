// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with real listener lists; no
// listeners come from serialized data, only from AddListener.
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
	}

	[System.Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void RemoveListener(UnityAction call) { Remove(call); }

		public void Invoke()
		{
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
			foreach (System.Delegate d in Calls())
				((UnityAction<T0, T1>)d)(arg0, arg1);
		}
	}
}
