// Stand-in for UnityEngine's MonoBehaviour, coroutines and ScriptableObject: the messages (Awake,
// Start, Update, ...) are found by name and sent by Lifecycle; coroutines step once a frame.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool m_fAwoken;
		internal bool m_fStarted;
		// OnEnable was sent and OnDisable not yet: the behaviour is running
		internal bool m_fEnableSent;

		public static void print(object message)
		{
			Debug.Log(message);
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (m_gobj == null || !m_gobj.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			return Lifecycle.StartCoroutine(this, routine);
		}
	}

	public class YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_mb;
		// the running enumerators: a nested IEnumerator is pushed and runs to its end first
		internal System.Collections.Generic.List<IEnumerator> m_rgien = new System.Collections.Generic.List<IEnumerator>();
		internal object m_objWait;
		internal bool m_fDone;
		internal int m_nFrame;
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public class ScriptableObject : Object
	{
	}
}
