// Stand-in for UnityEngine's Random: one xorshift128 generator whose state can be saved and put back.
// It starts from a fixed seed, so runs repeat.
using System;

namespace UnityEngine
{
	public static class Random
	{
		[Serializable]
		public struct State
		{
			[SerializeField] internal uint s0;
			[SerializeField] internal uint s1;
			[SerializeField] internal uint s2;
			[SerializeField] internal uint s3;
		}

		static State s_state;

		static Random()
		{
			InitState(0);
		}

		public static State state
		{
			get { return s_state; }
			set { s_state = value; }
		}

		public static void InitState(int seed)
		{
			s_state.s0 = (uint)seed;
			s_state.s1 = s_state.s0 * 1812433253u + 1u;
			s_state.s2 = s_state.s1 * 1812433253u + 1u;
			s_state.s3 = s_state.s2 * 1812433253u + 1u;
		}

		static uint NextUInt()
		{
			uint t = s_state.s0 ^ (s_state.s0 << 11);
			s_state.s0 = s_state.s1;
			s_state.s1 = s_state.s2;
			s_state.s2 = s_state.s3;
			s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
			return s_state.s3;
		}

		// 0 to 1, both included.
		public static float value
		{
			get { return (NextUInt() & 0x7FFFFFu) / 8388607f; }
		}

		// Both ends included.
		public static float Range(float fMin, float fMax)
		{
			return fMin + (fMax - fMin) * value;
		}

		// The max is excluded; with max below min the range runs (max, min].
		public static int Range(int nMin, int nMax)
		{
			if (nMin < nMax)
				return nMin + (int)(NextUInt() % (uint)((long)nMax - nMin));
			if (nMin > nMax)
				return nMin - (int)(NextUInt() % (uint)((long)nMin - nMax));
			return nMin;
		}
	}
}
