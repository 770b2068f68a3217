using UnityEngine;

/// <summary>
/// The game's clocks over UnityEngine.Time. Pausing a clock also pauses the ones below it
/// (Console stops Dialog and World, Dialog stops World); Realtime never stops. Clocks advance
/// once a frame, on the first read.
/// </summary>
public static class ClockState
{
	const int CLOCK_COUNT = (int)Clock.Realtime + 1;

	static double[] s_aT = new double[CLOCK_COUNT];
	static int[] s_acPause = new int[CLOCK_COUNT];
	static double[] s_aRatio = { 1, 1, 1, 1 };
	static int s_nFrame = -1;
	static float s_tRealLast;

	public static double T(Clock clock)
	{
		Advance();
		return s_aT[(int)clock];
	}

	public static float Dt(Clock clock)
	{
		if (IsPaused(clock))
			return 0;
		return (float)(Time.unscaledDeltaTime * s_aRatio[(int)clock]);
	}

	public static bool IsPaused(Clock clock)
	{
		if (clock == Clock.Realtime)
			return false;
		for (int i = (int)clock; i <= (int)Clock.Console; i++)
		{
			if (s_acPause[i] > 0)
				return true;
		}
		return false;
	}

	public static void PushPause(Clock clock)
	{
		Advance();
		s_acPause[(int)clock]++;
	}

	public static void PopPause(Clock clock)
	{
		Advance();
		// Unbalanced pops are ignored so the count never goes negative.
		if (s_acPause[(int)clock] > 0)
			s_acPause[(int)clock]--;
	}

	public static void SetRatio(Clock clock, double ratio)
	{
		Advance();
		s_aRatio[(int)clock] = ratio;
	}

	// Adds the real time gone since the last advance to every running clock, scaled by its ratio.
	static void Advance()
	{
		if (s_nFrame == Time.frameCount)
			return;
		s_nFrame = Time.frameCount;

		float tReal = Time.realtimeSinceStartup;
		// Real time goes back only when the engine side restarts in the same process (between
		// tests); the clocks then start again from 0, as in a new process.
		if (tReal < s_tRealLast)
		{
			System.Array.Clear(s_aT, 0, CLOCK_COUNT);
			s_tRealLast = 0f;
		}
		double dT = tReal - s_tRealLast;
		s_tRealLast = tReal;
		for (int i = 0; i < CLOCK_COUNT; i++)
		{
			if (!IsPaused((Clock)i))
				s_aT[i] += dT * s_aRatio[i];
		}
	}
}
