// Stand-in for UnityEngine's Input: the keys the host or a test presses through StandIn. Key
// changes take effect at the start of the next frame; the mouse stays in the screen's middle.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		static HashSet<KeyCode> s_setDown = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_setDownPrev = new HashSet<KeyCode>();
		// pressed for one frame: down on the next frame, up the frame after
		static List<KeyCode> s_rgkeyPress = new List<KeyCode>();
		static List<KeyCode> s_rgkeyTapped = new List<KeyCode>();
		// held or released by StandIn.SetKey, from the next frame on
		static Dictionary<KeyCode, bool> s_mpkeySet = new Dictionary<KeyCode, bool>();
		static HashSet<KeyCode> s_setHeld = new HashSet<KeyCode>();

		internal static void Press(KeyCode key)
		{
			s_rgkeyPress.Add(key);
		}

		internal static void Set(KeyCode key, bool fDown)
		{
			s_mpkeySet[key] = fDown;
		}

		internal static void BeginFrame()
		{
			s_setDownPrev = new HashSet<KeyCode>(s_setDown);
			foreach (KeyCode key in s_rgkeyTapped)
			{
				if (!s_setHeld.Contains(key))
					s_setDown.Remove(key);
			}
			s_rgkeyTapped.Clear();
			foreach (KeyValuePair<KeyCode, bool> kv in s_mpkeySet)
			{
				if (kv.Value)
				{
					s_setHeld.Add(kv.Key);
					s_setDown.Add(kv.Key);
				}
				else
				{
					s_setHeld.Remove(kv.Key);
					s_setDown.Remove(kv.Key);
				}
			}
			s_mpkeySet.Clear();
			foreach (KeyCode key in s_rgkeyPress)
			{
				s_setDown.Add(key);
				s_rgkeyTapped.Add(key);
			}
			s_rgkeyPress.Clear();
		}

		internal static void Reset()
		{
			s_setDown.Clear();
			s_setDownPrev.Clear();
			s_rgkeyPress.Clear();
			s_rgkeyTapped.Clear();
			s_mpkeySet.Clear();
			s_setHeld.Clear();
		}

		public static bool GetKey(KeyCode key) { return s_setDown.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return s_setDown.Contains(key) && !s_setDownPrev.Contains(key); }

		public static Vector3 mousePosition { get { return new Vector3(Screen.width / 2, Screen.height / 2, 0); } }
	}
}
