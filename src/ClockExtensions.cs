/// <summary>
/// Clock.World.T() and friends; the state lives in ClockState.
/// </summary>
public static class ClockExtensions
{
	/// <summary>
	/// Truncates toward zero: a T of 1.2345 s gives 1234. Past about 24.8 days the value no longer
	/// fits an int.
	/// </summary>
	public static double T(this Clock clock)
	{
		return ClockState.T(clock);
	}

	public static float Dt(this Clock clock)
	{
		return ClockState.Dt(clock);
	}

	public static int Millis(this Clock clock)
	{
		return (int)(ClockState.T(clock) * 1000.0);
	}

	public static bool IsPaused(this Clock clock)
	{
		return ClockState.IsPaused(clock);
	}

	public static void PushPause(this Clock clock)
	{
		ClockState.PushPause(clock);
	}

	public static void PopPause(this Clock clock)
	{
		ClockState.PopPause(clock);
	}

	public static void SetRatio(this Clock clock, double ratio)
	{
		ClockState.SetRatio(clock, ratio);
	}
}
