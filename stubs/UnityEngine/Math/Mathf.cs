// Stand-in for UnityEngine's Mathf: float helpers with the engine's formulas.
using System;

namespace UnityEngine
{
	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Deg2Rad = PI * 2f / 360f;
		public const float Rad2Deg = 1f / Deg2Rad;
		public static readonly float Epsilon = float.Epsilon;

		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Tan(float f) { return (float)Math.Tan(f); }
		public static float Acos(float f) { return (float)Math.Acos(f); }
		public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Abs(float f) { return Math.Abs(f); }
		public static int Abs(int n) { return Math.Abs(n); }
		public static float Exp(float f) { return (float)Math.Exp(f); }

		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }

		public static int Max(params int[] rgn)
		{
			if (rgn.Length == 0)
				return 0;
			int n = rgn[0];
			for (int i = 1; i < rgn.Length; i++)
				n = Math.Max(n, rgn[i]);
			return n;
		}

		public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
		public static float Floor(float f) { return (float)Math.Floor(f); }
		public static float Ceil(float f) { return (float)Math.Ceiling(f); }
		public static float Round(float f) { return (float)Math.Round(f); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }
		public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
		public static int RoundToInt(float f) { return (int)Math.Round(f); }

		public static float Clamp(float f, float fMin, float fMax)
		{
			if (f < fMin)
				return fMin;
			if (f > fMax)
				return fMax;
			return f;
		}

		public static int Clamp(int n, int nMin, int nMax)
		{
			if (n < nMin)
				return nMin;
			if (n > nMax)
				return nMax;
			return n;
		}

		public static float Clamp01(float f)
		{
			if (f < 0f)
				return 0f;
			if (f > 1f)
				return 1f;
			return f;
		}

		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

		public static float Repeat(float t, float fLength)
		{
			return Clamp(t - Floor(t / fLength) * fLength, 0f, fLength);
		}

		public static float LerpAngle(float a, float b, float t)
		{
			float f = Repeat(b - a, 360f);
			if (f > 180f)
				f -= 360f;
			return a + f * Clamp01(t);
		}

		public static bool Approximately(float a, float b)
		{
			return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
		}
	}
}
