// Stand-in for UnityEngine's Animator and its state types: the played state is kept; there is no
// controller, so parameters go unread, no clip plays and no state machine runs.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		internal int m_nHash;
		internal float m_gTime;

		public int shortNameHash { get { return m_nHash; } }
		public float normalizedTime { get { return m_gTime; } }
	}

	public struct AnimatorClipInfo
	{
	}

	public abstract class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
	}

	public class Animator : Behaviour
	{
		internal readonly List<StateMachineBehaviour> m_rgsmb = new List<StateMachineBehaviour>();
		AnimatorStateInfo m_asiCur;

		public float speed { get; set; } = 1f;

		// No root motion.
		public Vector3 deltaPosition { get { return Vector3.zero; } }

		// A stable 32-bit hash of the name (FNV-1a).
		public static int StringToHash(string name)
		{
			uint n = 2166136261u;
			foreach (char ch in name)
			{
				n ^= ch;
				n *= 16777619u;
			}
			return (int)n;
		}

		public void SetBool(string name, bool value) { }
		public void SetTrigger(string name) { }

		public void Play(string stateName, int layer)
		{
			Play(StringToHash(stateName), layer, 0f);
		}

		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			m_asiCur.m_nHash = stateNameHash;
			m_asiCur.m_gTime = normalizedTime;
		}

		// No blending: the state is entered at once.
		public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
		{
			Play(stateHashName, layer, 0f);
		}

		// Without a controller there are no states.
		public bool HasState(int layerIndex, int stateID)
		{
			return false;
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			return m_asiCur;
		}

		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
		{
			return new AnimatorStateInfo();
		}

		public int GetNextAnimatorClipInfoCount(int layerIndex)
		{
			return 0;
		}

		public T GetBehaviour<T>() where T : StateMachineBehaviour
		{
			foreach (StateMachineBehaviour smb in m_rgsmb)
			{
				if (smb is T)
					return (T)smb;
			}
			return null;
		}

		public void Rebind()
		{
			m_asiCur = new AnimatorStateInfo();
		}
	}
}
