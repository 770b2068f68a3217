// Stand-in for Rewired's controllers. Each reads the keys pressed through the engine stand-in
// (UnityEngine.Input): the keyboard its keys, the mouse its buttons and pointer. No joystick is
// ever plugged in. Nothing is read from real devices.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
	public enum ControllerType
	{
		Keyboard,
		Mouse,
		Joystick
	}

	public interface IControllerTemplate
	{
		Guid typeGuid { get; }
	}

	public interface IControllerTemplateAxis
	{
	}

	public abstract class Controller
	{
		public abstract string name { get; }

		public abstract ControllerType type { get; }

		public bool isConnected
		{
			get { return true; }
		}

		// The stand-in's controllers match no template.
		public int templateCount
		{
			get { return 0; }
		}

		public IList<IControllerTemplate> Templates
		{
			get { return new IControllerTemplate[0]; }
		}

		// Whether a button went down this frame.
		public bool GetAnyButtonDown()
		{
			return FAnyButton(true);
		}

		internal bool FAnyButton(bool fDown)
		{
			foreach (KeyCode kc in keycodes)
			{
				if (fDown ? Input.GetKeyDown(kc) : Input.GetKey(kc))
					return true;
			}
			return false;
		}

		// The key codes that are this controller's buttons.
		internal abstract IEnumerable<KeyCode> keycodes { get; }
	}

	public sealed class Keyboard : Controller
	{
		static List<KeyCode> s_aryKc;

		public override string name
		{
			get { return "Keyboard"; }
		}

		public override ControllerType type
		{
			get { return ControllerType.Keyboard; }
		}

		public bool GetKey(KeyCode key)
		{
			return Input.GetKey(key);
		}

		public bool GetKeyDown(KeyCode key)
		{
			return Input.GetKeyDown(key);
		}

		// Every key code below the mouse buttons is a keyboard key.
		internal override IEnumerable<KeyCode> keycodes
		{
			get
			{
				if (s_aryKc == null)
				{
					s_aryKc = new List<KeyCode>();
					foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
					{
						if (kc > KeyCode.None && kc < KeyCode.Mouse0)
							s_aryKc.Add(kc);
					}
				}
				return s_aryKc;
			}
		}
	}

	public sealed class Mouse : Controller
	{
		static readonly KeyCode[] s_aKc = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 };

		int m_nFrame = -1;
		Vector2 m_posPrev;
		Vector2 m_posCur;

		public override string name
		{
			get { return "Mouse"; }
		}

		public override ControllerType type
		{
			get { return ControllerType.Mouse; }
		}

		public Vector2 screenPosition
		{
			get { return Input.mousePosition; }
		}

		// The move since the frame it was last asked for.
		public Vector2 screenPositionDelta
		{
			get
			{
				if (m_nFrame != Time.frameCount)
				{
					m_posPrev = m_nFrame < 0 ? screenPosition : m_posCur;
					m_posCur = screenPosition;
					m_nFrame = Time.frameCount;
				}
				return m_posCur - m_posPrev;
			}
		}

		internal override IEnumerable<KeyCode> keycodes
		{
			get { return s_aKc; }
		}
	}

	// The game names it, but none is ever plugged in, so it has no buttons and nothing vibrates.
	public sealed class Joystick : Controller
	{
		public override string name
		{
			get { return "Gamepad"; }
		}

		public override ControllerType type
		{
			get { return ControllerType.Joystick; }
		}

		// No known hardware, so the game's glyphs fall back to their first set.
		public Guid hardwareTypeGuid
		{
			get { return Guid.Empty; }
		}

		public bool supportsVibration
		{
			get { return true; }
		}

		public void SetVibration(float leftMotorLevel, float rightMotorLevel)
		{
		}

		public void SetVibration(float leftMotorLevel, float rightMotorLevel, float leftMotorDuration, float rightMotorDuration)
		{
		}

		internal override IEnumerable<KeyCode> keycodes
		{
			get { return new KeyCode[0]; }
		}
	}
}
