// Stand-in for the hardware side of Rewired: the call a host or test makes to plug in or pull out
// the one gamepad. None is plugged in at start.
namespace Rewired
{
	public static class StandIn
	{
		public static void ConnectJoystick(bool fConnected)
		{
			ReInput.s_joystick.m_fConnected = fConnected;
		}
	}
}
