// Stand-in for UnityEngine's Time: every frame lasts exactly StandIn.frameTime, in game time and
// real time alike, so runs are fast and repeatable.
namespace UnityEngine
{
	public static class Time
	{
		static float s_dtReal;

		public static float time { get; private set; }
		public static float realtimeSinceStartup { get; private set; }
		public static int frameCount { get; private set; }
		public static float deltaTime { get { return s_dtReal; } }
		public static float unscaledDeltaTime { get { return s_dtReal; } }

		internal static void Advance()
		{
			s_dtReal = StandIn.frameTime;
			frameCount++;
			time += deltaTime;
			realtimeSinceStartup += s_dtReal;
		}

		internal static void Reset()
		{
			s_dtReal = 0;
			time = 0;
			realtimeSinceStartup = 0;
			frameCount = 0;
		}
	}
}
