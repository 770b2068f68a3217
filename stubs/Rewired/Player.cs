// Stand-in for Rewired's Player. Its actions are the gamepad's, and no gamepad is ever plugged in,
// so no action is held. The game reads the keyboard itself, through its own key maps (KeyMapping)
// and Keyboard.GetKey.
using System.Collections.Generic;

namespace Rewired
{
	public sealed class Player
	{
		public sealed class ControllerHelper
		{
			Controller m_controllerLast;

			public Keyboard Keyboard
			{
				get { return ReInput.s_keyboard; }
			}

			public Mouse Mouse
			{
				get { return ReInput.s_mouse; }
			}

			public int joystickCount
			{
				get { return 0; }
			}

			public IList<Joystick> Joysticks
			{
				get { return new Joystick[0]; }
			}

			// The controller with a button held; else the last one found.
			public Controller GetLastActiveController()
			{
				if (ReInput.s_keyboard.FAnyButton(false))
					m_controllerLast = ReInput.s_keyboard;
				else if (ReInput.s_mouse.FAnyButton(false))
					m_controllerLast = ReInput.s_mouse;
				return m_controllerLast;
			}
		}

		readonly ControllerHelper m_controllers = new ControllerHelper();

		public ControllerHelper controllers
		{
			get { return m_controllers; }
		}

		public bool GetButton(int actionId)
		{
			return false;
		}
	}
}
