/*
 * Reads the Rewired gamepad and keyboard each frame and turns them into per-Key held and
 * pressed-this-frame state. Held gamepad actions are folded into a CommonElement bit set, then
 * ORed with the current keymapping's keyboard bindings. Callers read input through InputProxy
 * objects (player, ui, dialog, prompt, dev, unitydev, actual). Each of these returns either a
 * proxy over the shared singleton state or one that always answers false, depending on inhibit
 * counters, the prompt count, a timed player block and paused clocks. Update resets the modifier
 * state and expires the timed block, then UpdatePlatformControls rebuilds all key state and picks
 * the active controller.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
public class Controls : MonoBehaviour
{
	/// <summary>
	/// One bit per gamepad element. The low 16 bits (Buttons, 0xFFFF) are face buttons, shoulders,
	/// stick clicks and d-pad; bits 16 to 23 (Sticks, 0xFF0000) are stick directions. MaxBit is the
	/// plain number 24, the count of element bits, not a flag.
	/// </summary>
	[Flags]
	public enum CommonElement
	{
		A = 1,
		B = 2,
		X = 4,
		Y = 8,
		StickL = 0x10,
		StickR = 0x20,
		L = 0x40,
		R = 0x80,
		ZL = 0x100,
		ZR = 0x200,
		Plus = 0x400,
		Minus = 0x800,
		Left = 0x1000,
		Up = 0x2000,
		Right = 0x4000,
		Down = 0x8000,
		StickLLeft = 0x10000,
		StickLUp = 0x20000,
		StickLRight = 0x40000,
		StickLDown = 0x80000,
		StickRLeft = 0x100000,
		StickRUp = 0x200000,
		StickRRight = 0x400000,
		StickRDown = 0x800000,
		None = 0,
		MaxBit = 24,
		Sticks = 0xFF0000,
		Buttons = 0xFFFF
	}

	/// <summary>
	/// Values index m_aCInhibit, and Max sizes that array in Awake.
	/// </summary>
	public enum ControlClass
	{
		Player,
		UI,
		Dialog,
		Prompt,
		Dev,
		UnityDev,
		Max
	}

	/// <summary>
	/// The Key overloads read the mapped key state built by UpdateButtonsCommon; the KeyCode
	/// overloads read the raw keyboard. Overloads taking a MetaKey also require the current
	/// modifier state to match it.
	/// </summary>
	public interface InputProxy
	{
		bool GetKey(Key key);

		bool GetKey(Key key, MetaKey metakey);

		bool GetKeyDown(Key key);

		bool GetKeyDown(Key key, MetaKey metakey);

		bool PeekKeyDown(Key key);

		bool PeekKeyDown(Key key, MetaKey metakey);

		bool GetKeycode(KeyCode key);

		bool GetKeycode(KeyCode key, MetaKey metakey);

		bool GetKeycodeDown(KeyCode key);

		bool GetKeycodeDown(KeyCode key, MetaKey metakey);

		bool PeekKeycodeDown(KeyCode key);

		bool PeekKeycodeDown(KeyCode key, MetaKey metakey);

		bool anyKeyDown { get; }
	}

	/// <summary>
	/// Vibrate passes only gAmpLow and gAmpHigh to the joystick; the two frequency fields are not
	/// passed on there.
	/// </summary>
	public struct VibrationValue
	{
		public float gAmpHigh;
		public float gFreqHigh;
		public float gAmpLow;
		public float gFreqLow;
	}

	/// <summary>
	/// Pairs a Rewired action id with the element bit that is set while that action's button is
	/// held.
	/// </summary>
	private struct ActionMapping
	{
		public int action;
		public CommonElement comel;
	}

	/// <summary>
	/// Handed out when a control class is disabled, so callers get false from every query without
	/// checking the class themselves.
	/// </summary>
	private class NoInputProxy : InputProxy
	{
		public bool GetKey(Key key)
		{
			return false;
		}

		public bool GetKey(Key key, MetaKey metakey)
		{
			return false;
		}

		public bool GetKeyDown(Key key)
		{
			return false;
		}

		public bool GetKeyDown(Key key, MetaKey metakey)
		{
			return false;
		}

		public bool PeekKeyDown(Key key)
		{
			return false;
		}

		public bool PeekKeyDown(Key key, MetaKey metakey)
		{
			return false;
		}

		public bool GetKeycode(KeyCode key)
		{
			return false;
		}

		public bool GetKeycode(KeyCode key, MetaKey metakey)
		{
			return false;
		}

		public bool GetKeycodeDown(KeyCode key)
		{
			return false;
		}

		public bool GetKeycodeDown(KeyCode key, MetaKey metakey)
		{
			return false;
		}

		public bool PeekKeycodeDown(KeyCode key)
		{
			return false;
		}

		public bool PeekKeycodeDown(KeyCode key, MetaKey metakey)
		{
			return false;
		}

		public bool anyKeyDown => false;
	}

	/// <summary>
	/// Forwards every query to the singleton, so all proxies share one key state and one set of
	/// consumed presses.
	/// </summary>
	private class AllInputProxy : InputProxy
	{
		public bool GetKey(Key key)
		{
			return Controls.instance.GetKeyPlatform(key);
		}

		public bool GetKey(Key key, MetaKey metakey)
		{
			if (!Controls.instance.FHasMetaKey(metakey))
			{
				return false;
			}
			if (!GetKey(key))
			{
				return false;
			}
			return true;
		}

		public bool GetKeyDown(Key key)
		{
			return Controls.instance.GetKeyDownPlatform(key);
		}

		public bool GetKeyDown(Key key, MetaKey metakey)
		{
			if (!Controls.instance.FHasMetaKey(metakey))
			{
				return false;
			}
			if (!GetKeyDown(key))
			{
				return false;
			}
			return true;
		}

		public bool PeekKeyDown(Key key)
		{
			return Controls.instance.PeekKeyDownPlatform(key);
		}

		public bool PeekKeyDown(Key key, MetaKey metakey)
		{
			if (!Controls.instance.FHasMetaKey(metakey))
			{
				return false;
			}
			if (!PeekKeyDown(key))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Without a metakey this asks for MetaKey.None, so it fails while any modifier is held
		/// (other than the key itself). The GetKeycodeDown and PeekKeycodeDown overloads below
		/// default to Any and ignore modifiers.
		/// </summary>
		public bool GetKeycode(KeyCode keycode)
		{
			return GetKeycode(keycode, MetaKey.None);
		}

		public bool GetKeycode(KeyCode key, MetaKey metakey)
		{
			return Controls.instance.GetKeycode(key, metakey);
		}

		public bool GetKeycodeDown(KeyCode key)
		{
			return GetKeycodeDown(key, MetaKey.Any);
		}

		public bool GetKeycodeDown(KeyCode key, MetaKey metakey)
		{
			return Controls.instance.GetKeycodeDown(key, metakey);
		}

		public bool PeekKeycodeDown(KeyCode key)
		{
			return PeekKeycodeDown(key, MetaKey.Any);
		}

		public bool PeekKeycodeDown(KeyCode key, MetaKey metakey)
		{
			return Controls.instance.PeekKeycodeDown(key, metakey);
		}

		/// <summary>
		/// Consumes the button, keyboard and mouse any-down flags together.
		/// </summary>
		public bool anyKeyDown => Controls.instance.FConsumeAnyDownPlatform();
	}

	/// <summary>
	/// Both repeat times are in Dialog clock seconds, because m_tKeyUpdate is read from
	/// Clock.Dialog.
	/// </summary>
	private const float KEY_REPEAT_DELAY = 0.25f;

	private const float KEY_REPEAT_INTERVAL = 0.15f;

	/// <summary>
	/// Set lazily by the instance getter.
	/// </summary>
	private static Controls s_controls;

	private Controls.NoInputProxy m_noinput = new Controls.NoInputProxy();

	private Controls.AllInputProxy m_allinput = new Controls.AllInputProxy();

	/// <summary>
	/// Nesting counters per ControlClass; a class is blocked while its count is above zero.
	/// Allocated in Awake, so the allow getters need Awake to have run.
	/// </summary>
	private int[] m_aCInhibit;

	private bool m_fInhibitPlayerKeysOnTimer;

	/// <summary>
	/// World clock time at which the timed player block ends; -1 when no timer is set.
	/// </summary>
	private double m_tUninhibitPlayer = -1.0;

	/// <summary>
	/// Number of open prompts. While it is above zero, player, UI and dialog keys are blocked and
	/// only prompt keys pass.
	/// </summary>
	private int m_cPrompt;

	/// <summary>
	/// Realtime seconds since the last keyboard key-down or held gamepad element. It is reset to 0
	/// in UpdatePlatformControls after Update has added this frame's delta.
	/// </summary>
	private double m_dTLastInput;

	/// <summary>
	/// Dialog clock time of the latest UpdateButtonsCommon; this is the base for repeat scheduling.
	/// </summary>
	private double m_tKeyUpdate = -1.0;

	/// <summary>
	/// Indexed by (int)Key: whether the key is held now.
	/// </summary>
	private bool[] m_aFKey = new bool[(int)Key.Max];

	/// <summary>
	/// Whether the key went down, or auto-repeated, during this update.
	/// </summary>
	private bool[] m_aFKeyDown = new bool[(int)Key.Max];

	/// <summary>
	/// Dialog clock time of the next repeat; double.MaxValue after release.
	/// </summary>
	private double[] m_aTNextRepeat = new double[(int)Key.Max];

	/// <summary>
	/// Key reported as pressed for one update; Key.None means none.
	/// </summary>
	private Key m_keyFake = Key.None;

	/// <summary>
	/// Keys whose press a Get*Down call has already returned this frame. Cleared at each update.
	/// </summary>
	private HashSet<Key> m_setKeyDownConsumed = new HashSet<Key>();

	private HashSet<KeyCode> m_setKeycodeDownConsumed = new HashSet<KeyCode>();

	/// <summary>
	/// Whether any button bit was held in the previous update; used for edge detection of
	/// anyButtonDown.
	/// </summary>
	private bool m_fWasAnyButtonDown;

	/// <summary>
	/// Keys set through SetDownNoRepeat. A key is held when any of its element bits is held.
	/// Several keys share an element (A feeds Interact, Dialog_PageDown, Dialog_FirstOption and
	/// UI_Confirm), and the class gating decides which reader sees it. Entries with None get no
	/// gamepad input, but they still take keyboard bindings if they are mappable.
	/// </summary>
	private static Dictionary<Key, CommonElement> s_mpKeyComelDown = new Dictionary<Key, CommonElement>
	{
		{ Key.Movement_Left, CommonElement.Left | CommonElement.StickLLeft | CommonElement.StickRLeft },
		{ Key.Movement_Up, CommonElement.Up | CommonElement.StickLUp | CommonElement.StickRUp },
		{ Key.Movement_Right, CommonElement.Right | CommonElement.StickLRight | CommonElement.StickRRight },
		{ Key.Movement_Down, CommonElement.Down | CommonElement.StickLDown | CommonElement.StickRDown },
		{ Key.Action, CommonElement.X },
		{ Key.Interact, CommonElement.A },
		{ Key.Menus_ShowHideOverlay, CommonElement.Y },
		{ Key.Menus_CharacterSheet, CommonElement.L },
		{ Key.Menus_Inventory, CommonElement.R },
		{ Key.Menus_Map, CommonElement.ZL | CommonElement.Minus },
		{ Key.Menus_Journal, CommonElement.ZR },
		{ Key.Menus_Options, CommonElement.Plus },
		{ Key.Menus_CloseMenu, CommonElement.B },
		{ Key.Map_Wander, CommonElement.X },
		{ Key.Map_BusStop, CommonElement.Y },
		{ Key.Dialog_OptionUp, CommonElement.Up | CommonElement.StickLUp },
		{ Key.Dialog_OptionDown, CommonElement.Down | CommonElement.StickLDown },
		{ Key.Dialog_ScrollUp, CommonElement.StickRUp },
		{ Key.Dialog_ScrollDown, CommonElement.StickRDown },
		{ Key.Dialog_PageUp, CommonElement.None },
		{ Key.Dialog_PageDown, CommonElement.A },
		{ Key.Dialog_FirstOption, CommonElement.A },
		{ Key.Dialog_SecondOption, CommonElement.B },
		{ Key.UI_Confirm, CommonElement.A },
		{ Key.UI_SecondaryAction, CommonElement.X },
		{ Key.UI_NextArea, CommonElement.Y },
		{ Key.UI_PrevArea, CommonElement.None },
		{ Key.UI_LeftTrigger, CommonElement.ZL },
		{ Key.UI_RightTrigger, CommonElement.ZR },
		{ Key.OSK_Accept, CommonElement.Plus },
		{ Key.OSK_Cancel, CommonElement.Minus },
		{ Key.OSK_InsertLeft, CommonElement.Y },
		{ Key.OSK_InsertRight, CommonElement.X },
		{ Key.OSK_ShiftLeft, CommonElement.L },
		{ Key.OSK_ShiftRight, CommonElement.R },
		{ Key.OSK_Backspace, CommonElement.ZL },
		{ Key.OSK_Space, CommonElement.ZR }
	};

	/// <summary>
	/// Keys set through SetDownWithRepeat; while held, they report a press again after
	/// KEY_REPEAT_DELAY and then every KEY_REPEAT_INTERVAL.
	/// </summary>
	private static Dictionary<Key, CommonElement> s_mpKeyComelRepeat = new Dictionary<Key, CommonElement>
	{
		{ Key.UI_Up, CommonElement.Up | CommonElement.StickLUp },
		{ Key.UI_Left, CommonElement.Left | CommonElement.StickLLeft },
		{ Key.UI_Down, CommonElement.Down | CommonElement.StickLDown },
		{ Key.UI_Right, CommonElement.Right | CommonElement.StickLRight },
		{ Key.Inventory_NextCategory, CommonElement.StickRRight | CommonElement.StickRDown },
		{ Key.Inventory_PrevCategory, CommonElement.StickRLeft | CommonElement.StickRUp },
		{ Key.Combat_Target_Up, CommonElement.StickRUp },
		{ Key.Combat_Target_Left, CommonElement.StickRLeft },
		{ Key.Combat_Target_Down, CommonElement.StickRDown },
		{ Key.Combat_Target_Right, CommonElement.StickRRight },
		{ Key.Combat_Target_Next, CommonElement.Y }
	};

	/// <summary>
	/// One-shot flags set in UpdatePlatformControls and UpdateButtonsCommon, cleared by the
	/// matching FConsume method or by the next update.
	/// </summary>
	private bool anyButtonDown;

	private bool anyKeyDown;

	private bool anyMouseDown;

	/// <summary>
	/// Built on the first UpdatePlatformControls call.
	/// </summary>
	private List<ActionMapping> m_aryActmap;

	/// <summary>
	/// Active gamepad; null means keyboard and mouse mode. This drives cursor visibility, glyphs,
	/// vibration and usingGamepad.
	/// </summary>
	private Rewired.Controller m_controllerLast;

	/// <summary>
	/// False until SetController first runs, so the first call applies even when the controller is
	/// null.
	/// </summary>
	private bool m_fEverSetController;

	/// <summary>
	/// Refreshed on each update while Rewired is ready. It is null on Steam Deck or before the
	/// first ready update, and then every KeyCode query returns false.
	/// </summary>
	private Rewired.Keyboard m_keyboard;

	/// <summary>
	/// The key's own modifier is merged into metakey first, so asking for LeftShift with None
	/// matches the Shift state that pressing LeftShift itself creates.
	/// </summary>
	private bool GetKeycode(KeyCode key, MetaKey metakey)
	{
		if (m_keyboard == null)
		{
			return false;
		}
		metakey = MetakeyIncludeMetaKeycode(metakey, key);
		if (!FHasMetaKey(metakey))
		{
			return false;
		}
		if (!m_keyboard.GetKey(key))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Consuming: the first caller in a frame gets true, and later callers get false until
	/// UpdateButtonsCommon clears the set. This holds across all proxies, since they share the
	/// singleton.
	/// </summary>
	public bool GetKeycodeDown(KeyCode key, MetaKey metakey)
	{
		if (m_keyboard == null)
		{
			return false;
		}
		metakey = MetakeyIncludeMetaKeycode(metakey, key);
		if (!FHasMetaKey(metakey))
		{
			return false;
		}
		if (!m_keyboard.GetKeyDown(key))
		{
			return false;
		}
		if (m_setKeycodeDownConsumed.Add(key))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same test as GetKeycodeDown without marking the press consumed.
	/// </summary>
	public bool PeekKeycodeDown(KeyCode key, MetaKey metakey)
	{
		if (m_keyboard == null)
		{
			return false;
		}
		metakey = MetakeyIncludeMetaKeycode(metakey, key);
		if (!FHasMetaKey(metakey))
		{
			return false;
		}
		if (!m_keyboard.GetKeyDown(key))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Does nothing if the singleton does not exist yet. Only one fake key is held, so a second
	/// call before the next update replaces the first.
	/// </summary>
	public static void FakeKeyDown(Key key)
	{
		if (!(s_controls == null))
		{
			s_controls.m_keyFake = key;
		}
	}

	/// <summary>
	/// Adds the modifier that the queried key produces itself. For example, asking for LeftShift
	/// with Control gives ControlAndShift, because holding both makes metaKeyState ControlAndShift.
	/// Any and every other case are returned unchanged.
	/// </summary>
	private MetaKey MetakeyIncludeMetaKeycode(MetaKey metakey, KeyCode keycode)
	{
		switch (metakey)
		{
		case MetaKey.Shift:
		case MetaKey.BothShifts:
			if (keycode == KeyCode.LeftControl || keycode == KeyCode.RightControl)
			{
				return MetaKey.ControlAndShift;
			}
			break;
		case MetaKey.Control:
			if (keycode == KeyCode.LeftShift || keycode == KeyCode.RightShift)
			{
				return MetaKey.ControlAndShift;
			}
			break;
		case MetaKey.None:
			if (keycode == KeyCode.RightShift || keycode == KeyCode.LeftShift)
			{
				return MetaKey.Shift;
			}
			if (keycode == KeyCode.RightControl || keycode == KeyCode.LeftControl)
			{
				return MetaKey.Control;
			}
			break;
		}
		return metakey;
	}

	/// <summary>
	/// Exact match only: Shift does not match while ControlAndShift is held. Any matches every
	/// state.
	/// </summary>
	private bool FHasMetaKey(MetaKey metakey)
	{
		if (metakey != MetaKey.Any)
		{
			return metaKeyState == metakey;
		}
		return true;
	}

	/// <summary>
	/// Loads the keymapping named in the permaflags, or the default if none is found, and stores
	/// the name returned by the lookup back.
	/// </summary>
	public static void InitializeKeyMappings()
	{
		KeyMapping.current = MKeyMapping.KeymapFindOrGetDefault(MPermaflags.keymapping, out var pstrName);
		MPermaflags.keymapping = pstrName;
	}

	public static void SetKeyMapping(string strName)
	{
		KeyMapping.current = MKeyMapping.KeymapFindOrGetDefault(strName, out var pstrName);
		MPermaflags.keymapping = pstrName;
	}

	/// <summary>
	/// Escape, top-row digits 0 to 9 and keypad digits 0 to 9; the range tests rely on those
	/// KeyCode values being consecutive.
	/// </summary>
	public static bool FIsReservedKeycode(KeyCode keycode)
	{
		if (keycode == KeyCode.Escape)
		{
			return true;
		}
		if (keycode >= KeyCode.Alpha0 && keycode <= KeyCode.Alpha9)
		{
			return true;
		}
		if (keycode >= KeyCode.Keypad0 && keycode <= KeyCode.Keypad9)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The gate is evaluated on each access, so a proxy stored by a caller keeps the decision made
	/// when it was fetched.
	/// </summary>
	public static InputProxy player
	{
		get
		{
			if (allowPlayerKeys)
			{
				return instance.m_allinput;
			}
			return instance.m_noinput;
		}
	}

	public static InputProxy ui
	{
		get
		{
			if (allowUIKeys)
			{
				return instance.m_allinput;
			}
			return instance.m_noinput;
		}
	}

	public static InputProxy dialog
	{
		get
		{
			if (allowDialogKeys)
			{
				return instance.m_allinput;
			}
			return instance.m_noinput;
		}
	}

	public static InputProxy prompt
	{
		get
		{
			if (allowPromptKeys)
			{
				return instance.m_allinput;
			}
			return instance.m_noinput;
		}
	}

	/// <summary>
	/// Ignores every inhibit, prompt and pause.
	/// </summary>
	public static InputProxy actual => instance.m_allinput;

	public static InputProxy dev
	{
		get
		{
			if (allowDevKeys)
			{
				return instance.m_allinput;
			}
			return instance.m_noinput;
		}
	}

	public static InputProxy unitydev
	{
		get
		{
			if (allowUnityDevKeys)
			{
				return instance.m_allinput;
			}
			return instance.m_noinput;
		}
	}

	/// <summary>
	/// Creates a GameObject named "controls" on first access. Unity runs Awake while the component
	/// is added, so m_aCInhibit exists before this returns.
	/// </summary>
	public static Controls instance
	{
		get
		{
			if (s_controls == null)
			{
				GameObject obj = new GameObject("controls", typeof(Controls));
				s_controls = obj.GetComponent<Controls>();
			}
			return s_controls;
		}
	}

	public static double timeSinceLastInput => instance.m_dTLastInput;

	/// <summary>
	/// Blocked by an open prompt, the timed block, the Player counter, or a paused World clock. UI
	/// and dialog check the Dialog clock instead.
	/// </summary>
	public static bool allowPlayerKeys
	{
		get
		{
			if (instance.m_cPrompt > 0)
			{
				return false;
			}
			if (instance.m_fInhibitPlayerKeysOnTimer)
			{
				return false;
			}
			if (instance.m_aCInhibit[(int)ControlClass.Player] > 0)
			{
				return false;
			}
			if (ClockExtensions.IsPaused(Clock.World))
			{
				return false;
			}
			return true;
		}
	}

	public static void PushDisablePlayerKeys()
	{
		instance.PushInhibit(ControlClass.Player);
	}

	/// <summary>
	/// Not a counted push, and PopDisablePlayerKeys does not end it. The end time only moves later.
	/// For example, at World time 5 with an end of 7, pushing 1 gives 6, so 7 is kept. Update
	/// clears the block once that time is reached.
	/// </summary>
	public static void PushDisablePlayerKeys(float dT)
	{
		double tUninhibit = ClockState.T(Clock.World) + (double)dT;
		if (tUninhibit > instance.m_tUninhibitPlayer)
		{
			instance.m_tUninhibitPlayer = tUninhibit;
		}
		instance.m_fInhibitPlayerKeysOnTimer = true;
	}

	/// <summary>
	/// Cancels the timed block at once, whatever time remains.
	/// </summary>
	public static void ClearDisablePlayerKeysTime()
	{
		instance.m_tUninhibitPlayer = -1.0;
		instance.m_fInhibitPlayerKeysOnTimer = false;
	}

	public static void PopDisablePlayerKeys()
	{
		instance.PopInhibit(ControlClass.Player);
	}

	/// <summary>
	/// Reflects only the timed block, not the counters, prompts or pause.
	/// </summary>
	public static bool isPlayerInputDisabled => instance.m_fInhibitPlayerKeysOnTimer;

	public static bool allowUIKeys
	{
		get
		{
			if (instance.m_cPrompt > 0)
			{
				return false;
			}
			if (instance.m_aCInhibit[(int)ControlClass.UI] > 0)
			{
				return false;
			}
			if (ClockExtensions.IsPaused(Clock.Dialog))
			{
				return false;
			}
			return true;
		}
	}

	public static void PushDisableUIKeys()
	{
		instance.PushInhibit(ControlClass.UI);
	}

	public static void PopDisableUIKeys()
	{
		instance.PopInhibit(ControlClass.UI);
	}

	public static bool allowDialogKeys
	{
		get
		{
			if (instance.m_cPrompt > 0)
			{
				return false;
			}
			if (instance.m_aCInhibit[(int)ControlClass.Dialog] > 0)
			{
				return false;
			}
			if (ClockExtensions.IsPaused(Clock.Dialog))
			{
				return false;
			}
			return true;
		}
	}

	public static void PushDisableDialogKeys()
	{
		instance.PushInhibit(ControlClass.Dialog);
	}

	public static void PopDisableDialogKeys()
	{
		instance.PopInhibit(ControlClass.Dialog);
	}

	/// <summary>
	/// True only while at least one prompt is open, Prompt is not inhibited, and the Dialog clock
	/// runs.
	/// </summary>
	public static bool allowPromptKeys
	{
		get
		{
			if (instance.m_aCInhibit[(int)ControlClass.Prompt] > 0)
			{
				return false;
			}
			if (ClockExtensions.IsPaused(Clock.Dialog))
			{
				return false;
			}
			if (instance.m_cPrompt == 0)
			{
				return false;
			}
			return true;
		}
	}

	public static void PushDisablePromptKeys()
	{
		instance.PushInhibit(ControlClass.Prompt);
	}

	public static void PopDisablePromptKeys()
	{
		instance.PopInhibit(ControlClass.Prompt);
	}

	/// <summary>
	/// Push and pop must pair; PopPromptInternal clamps the count at zero.
	/// </summary>
	public static void PushPrompt()
	{
		instance.PushPromptInternal();
	}

	public static void PopPrompt()
	{
		instance.PopPromptInternal();
	}

	/// <summary>
	/// Constantly false, so dev always yields NoInputProxy; the Dev push and pop still move the
	/// counter.
	/// </summary>
	public static bool allowDevKeys => false;

	public static void PushDisableDevKeys()
	{
		instance.PushInhibit(ControlClass.Dev);
	}

	public static void PopDisableDevKeys()
	{
		instance.PopInhibit(ControlClass.Dev);
	}

	public static bool allowUnityDevKeys => false;

	public static void PushDisableUnityDevKeys()
	{
		instance.PushInhibit(ControlClass.UnityDev);
	}

	public static void PopDisableUnityDevKeys()
	{
		instance.PopInhibit(ControlClass.UnityDev);
	}

	/// <summary>
	/// Max or any other unlisted value logs an error and returns false.
	/// </summary>
	public static bool FIsControlClassEnabled(ControlClass cls)
	{
		switch (cls)
		{
		case ControlClass.Player:
			return allowPlayerKeys;
		case ControlClass.UI:
			return allowUIKeys;
		case ControlClass.Dialog:
			return allowDialogKeys;
		case ControlClass.Prompt:
			return allowPromptKeys;
		case ControlClass.Dev:
			return allowDevKeys;
		case ControlClass.UnityDev:
			return allowUnityDevKeys;
		default:
			Debug.LogError($"Unhandled control class {cls}!");
			return false;
		}
	}

	/// <summary>
	/// Modifier combination for this frame: reset to None in Update and recomputed in
	/// UpdatePlatformControls.
	/// </summary>
	public MetaKey metaKeyState { get; private set; }

	/// <summary>
	/// Reflects m_keyboard from the latest update; reading instance creates the singleton if
	/// needed.
	/// </summary>
	public static bool hasKeyboard
	{
		get
		{
			if (instance == null)
			{
				return false;
			}
			return instance.m_keyboard != null;
		}
	}

	/// <summary>
	/// Inhibits nest. A pop clamps at zero, so extra pops never leave a negative count, but an
	/// unmatched pop can release a push made by another caller.
	/// </summary>
	private void PushInhibit(ControlClass cls)
	{
		m_aCInhibit[(int)cls]++;
	}

	private void PopInhibit(ControlClass cls)
	{
		m_aCInhibit[(int)cls]--;
		if (m_aCInhibit[(int)cls] < 0)
		{
			m_aCInhibit[(int)cls] = 0;
		}
	}

	private void PushPromptInternal()
	{
		m_cPrompt++;
	}

	private void PopPromptInternal()
	{
		m_cPrompt--;
		if (m_cPrompt < 0)
		{
			m_cPrompt = 0;
		}
	}

	/// <summary>
	/// Subscribes to focus changes; OnDestroy removes the handler so the destroyed component is no
	/// longer called.
	/// </summary>
	private void Awake()
	{
		m_aCInhibit = new int[(int)ControlClass.Max];
		SWOLE.onFocus += OnFocusChanged;
	}

	private void OnDestroy()
	{
		SWOLE.onFocus -= OnFocusChanged;
	}

	/// <summary>
	/// The order matters: metaKeyState is reset before UpdatePlatformControls recomputes it, and
	/// the timed block is expired before this frame's keys are read.
	/// </summary>
	private void Update()
	{
		m_dTLastInput += Clock.Realtime.Dt();
		metaKeyState = MetaKey.None;
		if (m_fInhibitPlayerKeysOnTimer && ClockState.T(Clock.World) >= m_tUninhibitPlayer)
		{
			ClearDisablePlayerKeysTime();
		}
		UpdatePlatformControls();
	}

	/// <summary>
	/// Runs on both focus gain and loss, so keys held while focus was away do not stay stuck down.
	/// </summary>
	private void OnFocusChanged(bool fFocused)
	{
		ClearKeys();
	}

	/// <summary>
	/// Repeat times go to 0 here rather than MaxValue. The next press of a repeat key sets a fresh
	/// time before UpdateKeyRepeat reads it.
	/// </summary>
	private void ClearKeys()
	{
		Array.Clear(m_aFKey, 0, m_aFKey.Length);
		Array.Clear(m_aFKeyDown, 0, m_aFKeyDown.Length);
		Array.Clear(m_aTNextRepeat, 0, m_aTNextRepeat.Length);
		m_setKeyDownConsumed.Clear();
		m_setKeycodeDownConsumed.Clear();
		m_fWasAnyButtonDown = false;
	}

	private void SetDownWithRepeat(Key key, bool fDown)
	{
		SetDownInternal(key, fDown, fRepeat: true);
	}

	private void SetDownNoRepeat(Key key, bool fDown)
	{
		SetDownInternal(key, fDown, fRepeat: false);
	}

	/// <summary>
	/// Only an up-to-down change sets the pressed flag; further presses while held come from
	/// UpdateKeyRepeat. Release sets the held flag false and pushes the repeat time to
	/// double.MaxValue.
	/// </summary>
	private void SetDownInternal(Key key, bool fDown, bool fRepeat)
	{
		int iKey = (int)key;
		if (fDown)
		{
			if (!m_aFKey[iKey])
			{
				m_aFKey[iKey] = true;
				m_aFKeyDown[iKey] = true;
				if (fRepeat)
				{
					// The first repeat comes KEY_REPEAT_DELAY after the press. With m_tKeyUpdate
					// at 10.0 it first fires at 10.25, then 10.40, 10.55 and so on.
					m_aTNextRepeat[iKey] = m_tKeyUpdate + KEY_REPEAT_DELAY;
				}
			}
		}
		else
		{
			m_aFKey[(int)key] = false;
			m_aTNextRepeat[iKey] = double.MaxValue;
		}
	}

	/// <summary>
	/// A held key fires once its repeat time is not later than m_tKeyUpdate, then moves one
	/// interval on, so there is at most one repeat per update. For example, with next at 10.25 and
	/// an update at 10.30, it fires and next becomes 10.40.
	/// </summary>
	private void UpdateKeyRepeat()
	{
		for (int i = 0; i < m_aTNextRepeat.Length; i++)
		{
			if (m_aFKey[i] && !(m_aTNextRepeat[i] > m_tKeyUpdate))
			{
				m_aFKeyDown[i] = true;
				m_aTNextRepeat[i] += KEY_REPEAT_INTERVAL;
			}
		}
	}

	/// <summary>
	/// Union of the key's bits in both maps; TryGetValue leaves None for a missing key, so an
	/// unmapped key gives None.
	/// </summary>
	public static CommonElement ComelFromKey(Key key)
	{
		s_mpKeyComelDown.TryGetValue(key, out var comelDown);
		s_mpKeyComelRepeat.TryGetValue(key, out var comelRepeat);
		return comelDown | comelRepeat;
	}

	/// <summary>
	/// Needs the combo to be set, its key held and the modifier state an exact match. It reads
	/// m_keyboard without a null check, so callers test it first.
	/// </summary>
	private bool FGetKey(KeyCombo key)
	{
		if (key.isSet && m_keyboard.GetKey(key.key) && FHasMetaKey(key.meta))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Pressed flags and consumed sets are cleared before recomputing, so a press lasts for exactly
	/// one update unless it repeats.
	/// </summary>
	private void UpdateButtonsCommon(CommonElement buttons)
	{
		m_tKeyUpdate = ClockExtensions.T(Clock.Dialog);
		Array.Clear(m_aFKeyDown, 0, m_aFKey.Length);
		m_setKeyDownConsumed.Clear();
		m_setKeycodeDownConsumed.Clear();
		// anyButtonDown is true only in the update where some button goes down after none were
		// held. While a button stays held it is false, and releasing then pressing again raises it
		// once more.
		bool fAnyButton = (buttons & CommonElement.Buttons) != 0;
		if (m_fWasAnyButtonDown)
		{
			anyButtonDown = false;
		}
		else if (fAnyButton)
		{
			anyButtonDown = true;
		}
		else
		{
			anyButtonDown = false;
		}
		m_fWasAnyButtonDown = fAnyButton;
		foreach (KeyValuePair<Key, CommonElement> kvp in s_mpKeyComelDown)
		{
			CommonElement comel = kvp.Value;
			// fDown starts from the gamepad bits; keyboard bindings can only add to it.
			bool fDown = (buttons & comel) != 0;
			// Only keys with an index below MaxMappable have a keyboard binding row. Higher keys come from
			// the gamepad alone. The three bindings are ORed, so any one of them, with its
			// required modifier state, presses the key.
			if ((int)kvp.Key < (int)Key.MaxMappable && KeyMapping.current.keys != null && m_keyboard != null)
			{
				KeyMapping.KeyInfo keyInfo = KeyMapping.current.keys[(int)kvp.Key];
				if (FGetKey(keyInfo.kc1))
				{
					fDown = true;
				}
				else if (FGetKey(keyInfo.kc2))
				{
					fDown = true;
				}
				else if (FGetKey(keyInfo.kc3))
				{
					fDown = true;
				}
			}
			// Called for every entry, so a key with no input this frame is released.
			SetDownNoRepeat(kvp.Key, fDown);
		}
		foreach (KeyValuePair<Key, CommonElement> kvp in s_mpKeyComelRepeat)
		{
			CommonElement comel = kvp.Value;
			bool fDown = (buttons & comel) != 0;
			if ((int)kvp.Key < (int)Key.MaxMappable && KeyMapping.current.keys != null && m_keyboard != null)
			{
				KeyMapping.KeyInfo keyInfo = KeyMapping.current.keys[(int)kvp.Key];
				if (FGetKey(keyInfo.kc1))
				{
					fDown = true;
				}
				else if (FGetKey(keyInfo.kc2))
				{
					fDown = true;
				}
				else if (FGetKey(keyInfo.kc3))
				{
					fDown = true;
				}
			}
			SetDownWithRepeat(kvp.Key, fDown);
		}
		// Runs after all SetDown calls, so keys pressed this update already have their first
		// repeat scheduled and do not fire twice.
		UpdateKeyRepeat();
		// A faked key (FakeKeyDown) is down for this one frame.
		if (m_keyFake != Key.None)
		{
			m_aFKeyDown[(int)m_keyFake] = true;
			m_keyFake = Key.None;
		}
	}

	/// <summary>
	/// Held state; reading it does not consume anything.
	/// </summary>
	private bool GetKeyPlatform(Key key)
	{
		return m_aFKey[(int)key];
	}

	/// <summary>
	/// Returns true once per key per update; later calls see the key in the consumed set.
	/// </summary>
	private bool GetKeyDownPlatform(Key key)
	{
		if (!m_aFKeyDown[(int)key])
		{
			return false;
		}
		if (m_setKeyDownConsumed.Add(key))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same test as GetKeyDownPlatform without consuming.
	/// </summary>
	private bool PeekKeyDownPlatform(Key key)
	{
		if (!m_aFKeyDown[(int)key])
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Read-and-clear: true at most once until the next update sets the flag again.
	/// </summary>
	public bool FConsumeAnyKeyDown()
	{
		if (anyKeyDown)
		{
			anyKeyDown = false;
			return true;
		}
		return false;
	}

	public bool FConsumeAnyButtonDown()
	{
		if (anyButtonDown)
		{
			anyButtonDown = false;
			return true;
		}
		return false;
	}

	public bool FConsumeAnyMouseDown()
	{
		if (anyMouseDown)
		{
			anyMouseDown = false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Each consumer is called before the || is evaluated, so all three flags are cleared even when
	/// an earlier one was set.
	/// </summary>
	private bool FConsumeAnyDownPlatform()
	{
		bool fAny = FConsumeAnyButtonDown();
		fAny = (FConsumeAnyKeyDown() || fAny);
		fAny = (FConsumeAnyMouseDown() || fAny);
		return fAny;
	}

	/// <summary>
	/// Returns false, with zero position, when Rewired is not ready or there is no mouse. fMoved
	/// needs a squared delta above 0.1, which is a move longer than about 0.316 screen units.
	/// </summary>
	public static bool FGetMouse(out Vector2 pos, out bool fMoved)
	{
		pos = Vector2.zero;
		fMoved = false;
		if (!ReInput.isReady)
		{
			return false;
		}
		Mouse mouse = ReInput.controllers.Mouse;
		if (mouse == null)
		{
			return false;
		}
		pos = mouse.screenPosition;
		Vector2 screenPositionDelta = mouse.screenPositionDelta;
		fMoved = screenPositionDelta.sqrMagnitude > 0.1f;
		return true;
	}

	private void AddAction(int act, CommonElement comel)
	{
		ActionMapping item = new ActionMapping
		{
			action = act,
			comel = comel
		};
		m_aryActmap.Add(item);
	}

	/// <summary>
	/// When Rewired is not ready, the element set stays None and the controller null.
	/// UpdateButtonsCommon still runs and releases every key, and SetController(null) switches to
	/// keyboard mode.
	/// </summary>
	private void UpdatePlatformControls()
	{
		if (m_aryActmap == null)
		{
			m_aryActmap = new List<ActionMapping>();
			AddAction(Rewired.Action.A, CommonElement.A);
			AddAction(Rewired.Action.B, CommonElement.B);
			AddAction(Rewired.Action.X, CommonElement.X);
			AddAction(Rewired.Action.Y, CommonElement.Y);
			AddAction(Rewired.Action.STICKL, CommonElement.StickL);
			AddAction(Rewired.Action.STICKR, CommonElement.StickR);
			AddAction(Rewired.Action.L, CommonElement.L);
			AddAction(Rewired.Action.R, CommonElement.R);
			AddAction(Rewired.Action.ZL, CommonElement.ZL);
			AddAction(Rewired.Action.ZR, CommonElement.ZR);
			AddAction(Rewired.Action.PLUS, CommonElement.Plus);
			AddAction(Rewired.Action.MINUS, CommonElement.Minus);
			AddAction(Rewired.Action.LEFT, CommonElement.Left);
			AddAction(Rewired.Action.UP, CommonElement.Up);
			AddAction(Rewired.Action.RIGHT, CommonElement.Right);
			AddAction(Rewired.Action.DOWN, CommonElement.Down);
			AddAction(Rewired.Action.STICKLLEFT, CommonElement.StickLLeft);
			AddAction(Rewired.Action.STICKLUP, CommonElement.StickLUp);
			AddAction(Rewired.Action.STICKLRIGHT, CommonElement.StickLRight);
			AddAction(Rewired.Action.STICKLDOWN, CommonElement.StickLDown);
			AddAction(Rewired.Action.STICKRLEFT, CommonElement.StickRLeft);
			AddAction(Rewired.Action.STICKRUP, CommonElement.StickRUp);
			AddAction(Rewired.Action.STICKRRIGHT, CommonElement.StickRRight);
			AddAction(Rewired.Action.STICKRDOWN, CommonElement.StickRDown);
		}
		CommonElement commonElement = CommonElement.None;
		bool fAnyKeyDown = false;
		Rewired.Controller controller = null;
		if (ReInput.isReady)
		{
			Rewired.Player player = ReInput.players.GetPlayer(0);
			if (player != null)
			{
				if (SWOLE.PLATFORMSTEAMDECK)
				{
					m_keyboard = null;
				}
				else
				{
					m_keyboard = player.controllers.Keyboard;
				}
				if (m_keyboard != null)
				{
					// Control takes priority over Shift. For example, LeftControl+LeftShift gives
					// ControlAndShift, while LeftShift+RightShift without Control gives
					// BothShifts, distinct from a single Shift.
					bool fLeftShift = m_keyboard.GetKey(KeyCode.LeftShift);
					bool fRightShift = m_keyboard.GetKey(KeyCode.RightShift);
					if (m_keyboard.GetKey(KeyCode.LeftControl) || m_keyboard.GetKey(KeyCode.RightControl))
					{
						if (fLeftShift || fRightShift)
						{
							metaKeyState = MetaKey.ControlAndShift;
						}
						else
						{
							metaKeyState = MetaKey.Control;
						}
					}
					else if (fLeftShift && fRightShift)
					{
						metaKeyState = MetaKey.BothShifts;
					}
					else if (fLeftShift || fRightShift)
					{
						metaKeyState = MetaKey.Shift;
					}
					if (m_keyboard.GetAnyButtonDown())
					{
						fAnyKeyDown = true;
					}
				}
				// ORs in the bit of each action whose button is held.
				for (int i = 0; i < m_aryActmap.Count; i++)
				{
					ActionMapping actionMapping = m_aryActmap[i];
					if (player.GetButton(actionMapping.action))
					{
						commonElement |= actionMapping.comel;
					}
				}
				anyKeyDown = fAnyKeyDown;
				Mouse mouse = player.controllers.Mouse;
				anyMouseDown = mouse != null && mouse.GetAnyButtonDown();
				// Controller choice in order: any gamepad element held picks the last active
				// controller. A keyboard key-down, or a mouse click off Steam Deck, picks null.
				// Otherwise a still-connected previous controller is kept. Failing that, the first
				// joystick is used before any controller was ever set, or always on Steam Deck.
				if (player == null)
				{
					controller = null;
				}
				else if (commonElement != CommonElement.None)
				{
					controller = player.controllers.GetLastActiveController();
				}
				else if (fAnyKeyDown)
				{
					controller = null;
				}
				else if (!SWOLE.PLATFORMSTEAMDECK && anyMouseDown)
				{
					controller = null;
				}
				else if (m_controllerLast != null && m_controllerLast.isConnected)
				{
					controller = m_controllerLast;
				}
				else if (!m_fEverSetController || SWOLE.PLATFORMSTEAMDECK)
				{
					if (player.controllers.joystickCount > 0)
					{
						controller = player.controllers.Joysticks[0];
					}
					else
					{
						controller = null;
					}
				}
				else
				{
					controller = null;
				}
			}
		}
		UpdateButtonsCommon(commonElement);
		// Any keyboard press or held gamepad element resets the idle timer.
		if (fAnyKeyDown || commonElement != CommonElement.None)
		{
			m_dTLastInput = 0.0;
		}
		SetController(controller);
		// The cursor shows only without a connected controller; with one, it is hidden along with
		// any unforced tooltip.
		if (m_controllerLast == null || !m_controllerLast.isConnected)
		{
			Cursor.visible = true;
			return;
		}
		Cursor.visible = false;
		Link.HideUnforcedTooltip();
	}

	/// <summary>
	/// On a change, the old controller's vibration is cleared before the field is replaced, because
	/// ClearVibrate acts on m_controllerLast. Glyphs are then switched to the new controller. The
	/// first call always applies.
	/// </summary>
	private void SetController(Rewired.Controller controller)
	{
		if (controller != m_controllerLast || !m_fEverSetController)
		{
			if (m_controllerLast != null)
			{
				ClearVibrate();
			}
			m_controllerLast = controller;
			m_fEverSetController = true;
			GlyphTextures.SetController(m_controllerLast);
		}
	}

	/// <summary>
	/// Does not create the singleton, and the next update may select a controller again.
	/// </summary>
	public static void SetNoController()
	{
		if (!(s_controls == null))
		{
			s_controls.SetController(null);
		}
	}

	/// <summary>
	/// Acts only when the current controller is a Rewired Joystick; otherwise returns without
	/// effect.
	/// </summary>
	private void TestVibration()
	{
		if (!(m_controllerLast is Rewired.Joystick joystick))
		{
			return;
		}
		if (joystick.supportsVibration)
		{
			joystick.SetVibration(0.5f, 0.5f, 0.25f, 0.5f);
		}
		else
		{
			Debug.Log($"controller {joystick.name} does not support vibration");
		}
	}

	/// <summary>
	/// A default VibrationValue has zero amplitudes, which stops both motors.
	/// </summary>
	private void ClearVibrate()
	{
		Vibrate(default(VibrationValue));
	}

	/// <summary>
	/// Sends gAmpLow as the first motor value and gAmpHigh as the second. It does nothing in
	/// keyboard mode or for a non-joystick controller.
	/// </summary>
	public void Vibrate(VibrationValue val)
	{
		if (!(m_controllerLast is Rewired.Joystick joystick))
		{
			return;
		}
		joystick.SetVibration(val.gAmpLow, val.gAmpHigh);
	}

	/// <summary>
	/// Does not create the singleton: false before it exists, otherwise whether a controller is
	/// active.
	/// </summary>
	public static bool usingGamepad
	{
		get
		{
			if (s_controls == null)
			{
				return false;
			}
			return s_controls.m_controllerLast != null;
		}
	}
}
