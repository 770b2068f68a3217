/*
 * Stores each player's key bindings and converts them to and from text. A KeyMapping holds one
 * KeyInfo per mappable Key, and each KeyInfo has up to three KeyCombo bindings that are filled in
 * order. MKeyMapping keeps a static cache of named mappings. The cache is rebuilt when
 * ModelManager.loadCount changes: lines from the "ui_keymappings" bucket are parsed first, then
 * saved MPermaflags entries whose keys start with "keymap_" overlay any mapping with the same
 * name. AddOrUpdateMapping writes a mapping back in that same text form. Parsing and FixupMetaKeys
 * also adjust Shift handling so that a key bound with Shift in one category does not also trigger
 * its unshifted bindings.
 */
using System.Text;
using System.Collections.Generic;

using UnityEngine;

public static class KeyExtensions
{
	// find the menus that are associated with the specified key.  If the key is unassigned, return false with a null array.
	public static bool FTrySplitMenus(this Key key, out string[] aStrOut)
	{
		aStrOut = null;
		if (key == Key.None)
			return false;
		var str = key.ToString();
		if (string.IsNullOrEmpty(str))
			return false;

		// Each underscore-separated part is word-split, so Menus_CharacterSheet gives ["Menus",
		// "Character Sheet"].
		var aStr = str.Split('_');
		if (aStr == null || aStr.Length == 0)
			return false;

		for (int i=0; i<aStr.Length; i++)
		{
			aStr[i] = StrSplitCaps(aStr[i]);
		}
		aStrOut = aStr;
		return true;
	}

	// returns a string representing the key, splitting it if is is multiple words.
	public static string Str(this Key key)
	{
		var str = key.ToString ();
		// Only the text after the last underscore is kept, so Combat_Target_Up gives "Up" and
		// Menus_CloseMenu gives "Close Menu".
		var ich = str.LastIndexOf ('_');
		if (ich >= 0)
			str = str.Substring (ich+1);
		return StrSplitCaps (str);
	}

	public static string Str(this KeyCode keycode)
	{
		return StrSplitCaps (keycode.ToString ());
	}

	public static string StrSplitCaps(string str)
	{
		if (str == null)
			return null;
		// Null is handled here because SplitCaps itself would fail on a null string.
		return str.SplitCaps ();
	}

	/// <summary>
	/// A space is inserted before an uppercase letter only if some lowercase letter came earlier
	/// with no uppercase letter in between. Digits and symbols do not reset this. For example,
	/// "PageUp" becomes "Page Up", "UIConfirm" stays "UIConfirm", and "a1B" becomes "a1 B".
	/// </summary>
	public static string SplitCaps(this string str)
	{
		var bld = new System.Text.StringBuilder ();
		bool wasLower = false;
		for (int ich=0; ich<str.Length; ich++)
		{
			char ch = str [ich];
			if (char.IsUpper (ch))
			{
				if (wasLower)
					bld.Append (' ');
				wasLower = false;
			}
			else if (char.IsLower (ch))
				wasLower = true;
			bld.Append (ch);
		}

		return bld.ToString ();
	}

	/// <summary>
	/// The left and right variants of each modifier collapse to one MetaKey, and every other key
	/// code gives MetaKey.None.
	/// </summary>
	public static MetaKey ToMeta (this KeyCode key)
	{
		if (key == KeyCode.LeftShift || key == KeyCode.RightShift)
			return MetaKey.Shift;
		if (key == KeyCode.LeftControl || key == KeyCode.RightControl)
			return MetaKey.Control;
		return MetaKey.None;
	}
}

/// <summary>
/// This is a value type, but copies share the same keys array. Use Clone before editing if the
/// source must stay unchanged.
/// </summary>
public struct KeyMapping
{
	/// <summary>
	/// Kc reads bindings from this mapping. Its keys array stays null until a mapping is assigned,
	/// and Kc then returns KeyCombo.None.
	/// </summary>
	public static KeyMapping current;


	public string name;
	public KeyInfo[] keys; // indexed by Key.  NULL if unassigned

	public struct KeyInfo
	{
		public Key key;
		public KeyCombo kc1;
		public KeyCombo kc2;
		public KeyCombo kc3;

		/// <summary>
		/// The category decides which keys must keep their Shift bindings apart, both in
		/// FTryParseKeymapping and in FixupMetaKeys. Keys that are not listed fall into World.
		/// </summary>
		public KeyCategory keycat {
			get
			{
				switch (key)
				{
					case Key.Movement_Up:
					case Key.Movement_Left:
					case Key.Movement_Down:
					case Key.Movement_Right:
					case Key.Action:
					case Key.Interact:
					case Key.Menus_ShowHideOverlay:
					case Key.Menus_CharacterSheet:
					case Key.Menus_Inventory:
					case Key.Menus_Map:
					case Key.Menus_Journal:
					case Key.Menus_Options:
					case Key.Menus_CloseMenu:
						return KeyCategory.World;
						
					case Key.Map_Wander:
					case Key.Map_BusStop:
						return KeyCategory.Map;

					case Key.Dialog_OptionUp:
					case Key.Dialog_OptionDown:
					case Key.Dialog_ScrollUp:
					case Key.Dialog_ScrollDown:
					case Key.Dialog_PageUp:
					case Key.Dialog_PageDown:
					case Key.Dialog_FirstOption:
					case Key.Dialog_SecondOption:
						return KeyCategory.Dialog;

					case Key.UI_Up:
					case Key.UI_Left:
					case Key.UI_Down:
					case Key.UI_Right:
					case Key.UI_Confirm:
					case Key.UI_NextArea:
					case Key.UI_PrevArea:
					case Key.UI_SecondaryAction:
					case Key.UI_LeftTrigger:
					case Key.UI_RightTrigger:
					case Key.Inventory_NextCategory:
					case Key.Inventory_PrevCategory:
						return KeyCategory.UI;
	
					case Key.Combat_Target_Up:
					case Key.Combat_Target_Left:
					case Key.Combat_Target_Down:
					case Key.Combat_Target_Right:
					case Key.Combat_Target_Next:
						return KeyCategory.Combat;

					default:
						return KeyCategory.World;
				}
			}
		}

		/// <summary>
		/// Fills the first empty slot, in the order kc1, kc2, kc3. Set slots are always contiguous
		/// from kc1, so the FIs checks cover every existing binding. The method returns false for a
		/// duplicate combo or when all three slots are already full.
		/// </summary>
		public bool FMap(KeyCode keycode, MetaKey metakey = MetaKey.Any)
		{
			if (!kc1.isSet)
			{
				kc1 = new KeyCombo { key = keycode, meta = metakey };
			}
			else if (kc1.FIs(keycode, metakey))
			{
				return false;
			}
			else if (!kc2.isSet)
			{
				kc2 = new KeyCombo { key = keycode, meta = metakey };
			}
			else if (kc2.FIs(keycode, metakey))
			{
				return false;
			}
			else if (!kc3.isSet)
			{
				kc3 = new KeyCombo { key = keycode, meta = metakey };
			}
			else
				return false;
			return true;
		}

		// Unmap the specific key combo if it is mapped.
		public void Unmap(KeyCombo kc)
		{
			// Later combos shift down into the removed slot. This keeps set slots contiguous from
			// kc1, which FMap depends on.
			if (kc == kc1)
			{
				kc1 = kc2;
				kc2 = kc3;
				kc3 = KeyCombo.None;
			}
			else if (kc == kc2)
			{
				kc2 = kc3;
				kc3 = KeyCombo.None;
			}
			else if (kc == kc3)
			{
				kc3 = KeyCombo.None;
			}
		}
	}

	public bool isNull
	{
		get { return keys == null; }
	}

	static KeyMapping()
	{
		current.keys = null;
	}


	public KeyMapping Clone()
	{
		// The array is copied, so FMap or Unmap on the clone's KeyInfo entries leaves the original
		// unchanged.
		return new KeyMapping
		{
			name = name,
			keys = keys != null ? (KeyInfo[])keys.Clone() : null
		};
	}

	public static Key KeyFromString(string strKey, bool fWarnIfMissing)
	{
		if (string.IsNullOrEmpty (strKey))
			return Key.None;
		return MKeyMapping.KeyFromString(strKey, fWarnIfMissing);
	}

	public static KeyCombo Kc(string strKey, int iKeycode = 0)
	{
		Key key = KeyFromString (strKey, false);
		if (key == Key.None)
			return KeyCombo.None;
		return Kc (key, iKeycode);
	}

	public static KeyCombo Kc(Key key, int iKeycode = 0)
	{
		if (current.isNull)
			return KeyCombo.None;
		return current.KcForKey (key, iKeycode);
	}

	public KeyCombo KcForKey (Key key, int iKeycode = 0)
	{
		if (keys == null)
			return KeyCombo.None;
		// iKeycode 1 selects kc2 and 2 selects kc3. Any other value, including 0 and negatives,
		// selects kc1.
		switch (iKeycode)
		{
			case 1:
				return keys [(int) key].kc2;
			case 2:
				return keys [(int) key].kc3;
			default:
				return keys [(int) key].kc1;
		}
	}

	// Make sure the keymap is populated.
	// This will reset a keymapping so it won't have any keys until the user
	// makes a change.
	public void Ensure()
	{
		if (keys == null)
		{
			// Only a null array is allocated, so an existing mapping is never reset here. Each
			// entry from Movement_Up onward gets its own Key stamped on it, which keycat needs.
			// Entries with an index below Movement_Up keep the enum's default value.
			keys = new KeyInfo[(int)Key.MaxMappable];
			for (Key key = Key.Movement_Up; (int)key < keys.Length; key++)
				keys[(int)key].key = key;
		}
	}

	public bool FMapKey(Key key, KeyCode keycode, MetaKey keycodeMeta = MetaKey.Any)
	{
		// Allocating on demand means the first binding made on an empty mapping leaves every other
		// key unbound.
		Ensure();
		return keys[(int) key].FMap(keycode, keycodeMeta);
	}

	public void UnmapKey(Key key, KeyCombo kc)
	{
		// Unmapping from a mapping whose array was never allocated does nothing.
		if (keys == null)
			return;

		keys[(int)key].Unmap(kc);
	}
}

// a collection of static functions to manage the key mapping array
public class MKeyMapping
{
	/// <summary>
	/// Keyed by keymap name. Because s_nLoadcount starts at -1, the first EnsureKeyMappings call
	/// always builds the cache.
	/// </summary>
	static Dictionary<string, KeyMapping> s_mpStrKeymap = new Dictionary<string, KeyMapping>();
	static int s_nLoadcount = -1;
	/// <summary>
	/// Holds the name of the first mapping parsed successfully, checking bucket lines before saved
	/// entries. It is cleared on every rebuild.
	/// </summary>
	static string s_strDefault = null;
	private const string BUCKET = "ui_keymappings";
	public const string KEY_KEYMAP_PREFIX = "keymap_";
	private static string s_strLogCategory;

	/// <summary>
	/// Looks up the requested name first, then the default. strNameUsed reports which one was used.
	/// If neither is found, the returned mapping has a null name and null keys (isNull is true),
	/// and strNameUsed keeps the requested name.
	/// </summary>
	public static KeyMapping KeymapFindOrGetDefault(string strName, out string strNameUsed)
	{
		KeyMapping keymap;
		keymap.name = null;
		keymap.keys = null;
		strNameUsed = strName;
		EnsureKeyMappings();
		if (s_mpStrKeymap == null)
			return keymap;
		if (!string.IsNullOrEmpty(strName) && s_mpStrKeymap.TryGetValue(strName, out keymap))
			return keymap;
		if (!string.IsNullOrEmpty(s_strDefault) && s_mpStrKeymap.TryGetValue(s_strDefault, out keymap))
		{
			strNameUsed = s_strDefault;
			return keymap;
		}
		return keymap;
	}

	public static void AddOrUpdateMapping(KeyMapping keymap)
	{
		EnsureKeyMappings();
		// The cache entry is replaced immediately. The text saved below is what a later rebuild
		// reads back through the "keymap_" overlay.
		s_mpStrKeymap[keymap.name] = keymap;

		StringBuilder strb = new StringBuilder(keymap.name);
		char ch = ':';
		// Builds "name:Key=combo|combo,Key=..." with one entry per KeyInfo. Unset combos are left
		// out, and KeyCombo.ToString supplies each combo's text.
		foreach (var key in keymap.keys)
		{
			strb.Append(ch);
			ch = ',';
			strb.Append(key.key.ToString());
			strb.Append('=');
			if (key.kc1.isSet)
			{
				strb.Append(key.kc1.ToString());
			}
			if (key.kc2.isSet)
			{
				strb.Append('|');
				strb.Append(key.kc2.ToString());
			}
			if (key.kc3.isSet)
			{
				strb.Append('|');
				strb.Append(key.kc3.ToString());
			}
		}

		MPermaflags.SetString(MKeyMapping.KEY_KEYMAP_PREFIX + keymap.name, strb.ToString());
	}

	public static IEnumerable<string> names
	{
		get {
			EnsureKeyMappings ();
			// This returns the dictionary's live key collection, so it changes when the cache is
			// rebuilt or added to.
			return s_mpStrKeymap.Keys;
		}
	}
	
	// load the key mappings from the bucket so that we can read them.
	static void EnsureKeyMappings()
	{
		// Rebuilds only when the model has been reloaded since the last build.
		if (ModelManager.loadCount == s_nLoadcount)
			return;
		s_nLoadcount = ModelManager.loadCount;
		s_mpStrKeymap.Clear();
		s_strDefault = null;
		MBucket bucket = ModelManager.GetBucket(BUCKET);
		// A missing or empty bucket returns here, before the saved overlay runs, so the cache
		// stays empty.
		if (bucket == null || bucket.lines == null || bucket.lines.Count <= 0)
			return;
		s_strLogCategory = "DATA";
		foreach (string strT in bucket.lines)
		{
			KeyMapping keymapT;
			if (!FTryParseKeymapping(strT, out keymapT))
				continue;
			s_mpStrKeymap[keymapT.name] = keymapT;
			if (s_strDefault == null)
				s_strDefault = keymapT.name;
		}

		// overlay any keymappings stored in the save file
		s_strLogCategory = "SAVE";
		foreach (var keyvalue in MPermaflags.data)
		{
			KeyMapping keymapT;
			// The cached name comes from the text before the colon in the value, not from the part
			// of the flag key after the prefix.
			if (keyvalue.Key.StartsWith(MKeyMapping.KEY_KEYMAP_PREFIX) && FTryParseKeymapping(keyvalue.Value, out keymapT))
			{
				s_mpStrKeymap[keymapT.name] = keymapT;
				if (s_strDefault == null)
					s_strDefault = keymapT.name;
			}
		}
	}

	static void Log(string strErr)
	{
	}

	/// <summary>
	/// Worked example: "Default:Action=Space|Shift+E,Interact=E" gives Action the bindings Space
	/// (Any) and E (Shift), and gives Interact E (Any). Shifted E is recorded for World, which is
	/// Interact's category, so the final pass changes Interact's E to MetaKey.None.
	/// </summary>
	static bool FTryParseKeymapping(string str, out KeyMapping keymap)
	{
		keymap.name = null;
		keymap.keys = null;

		// format:
		//  [keymapName]:[Key]=[MetaKey]+[KeyCode][|...][,]
		int ichColon = str.IndexOf(':');
		// The name must be at least one character, so a colon at index 0 fails just like a missing
		// colon.
		if (ichColon <= 0)
		{
			Log("Key mapping doesn't have a : after the name:\n"+str);
			return false;
		}
		var strName = str.Substring(0, ichColon);
		var aStrKeyMap = str.Substring(ichColon+1).Split(',');

		// keys is null at this point, so this allocates a fresh array with every entry unbound.
		keymap.Ensure();

		// map of categories to hashsets of keys that are used with the shift meta key
		var mpCatHkeycodeShifted = new Dictionary<KeyCategory, HashSet<KeyCode>>();
		mpCatHkeycodeShifted[KeyCategory.Combat] = new HashSet<KeyCode>();
		mpCatHkeycodeShifted[KeyCategory.Dialog] = new HashSet<KeyCode>();
		mpCatHkeycodeShifted[KeyCategory.Map] = new HashSet<KeyCode>();
		mpCatHkeycodeShifted[KeyCategory.UI] = new HashSet<KeyCode>();
		mpCatHkeycodeShifted[KeyCategory.World] = new HashSet<KeyCode>();

		if (aStrKeyMap != null)
		{
			for (int iStr = 0; iStr < aStrKeyMap.Length; iStr++)
			{
				var strKey = aStrKeyMap[iStr];
				if (string.IsNullOrEmpty(strKey))
					continue;

				// break the string into the multiple key codes
				int istrEquals = strKey.IndexOf('=');
				if (istrEquals < 0)
				{
					Log("Key mapping [" + strName + "]: entry [" + strKey + "] doesn't have the required '=' separator");
					continue;
				}
				var strActKey = strKey.Substring(0, istrEquals);
				// This is this class's own KeyFromString with warnings on, so the two alias names
				// are also accepted here.
				var key = KeyFromString(strActKey);
				if (key == Key.None)
				{
					Log("Key mapping [" + strName + "]: entry [" + strKey + "] has unknown left side [" + strActKey + "]");
					continue;
				}

				// break the right side into up to three key codes.
				string[] astrJoinedKeyCodes = strKey.Substring(istrEquals + 1).Split('|');
				if (astrJoinedKeyCodes.Length == 0)
				{
					Log("Key mapping [" + strName + "]: entry [" + strKey + "] has no key codes");
					continue;
				}

				// Entries beyond the third are ignored, because the loop below reads only indexes
				// 0 to 2.
				if (astrJoinedKeyCodes.Length > 3)
				{
					Log("Key mapping [" + strName + "]: entry [" + strKey + "] has " + astrJoinedKeyCodes.Length + " key codes, only the first 3 will be used");
				}

				int ikey = (int) key;
				// FMap is called three times per entry. Missing or empty slots pass KeyCode 0
				// (KeyCode.None) with MetaKey.Any.
				for (int i = 0; i < 3; i++)
				{
					MetaKey keycodeMeta;
					KeyCode keycode;
					if (i < astrJoinedKeyCodes.Length && !string.IsNullOrEmpty(astrJoinedKeyCodes[i]))
					{
						string strJoinedKeycodes = astrJoinedKeyCodes[i];
						int ichPlus = strJoinedKeycodes.IndexOf('+');
						// Text before '+' is the modifier and text after it is the key code, as in
						// "Shift+E". Without a '+', the modifier is Any.
						if (ichPlus >= 0)
						{
							keycodeMeta = MetaKeyFromString(strJoinedKeycodes.Substring(0, ichPlus));
							keycode = KeyCodeFromString(strJoinedKeycodes.Substring(ichPlus + 1));
						}
						else
						{
							keycodeMeta = MetaKey.Any;
							keycode = KeyCodeFromString(strJoinedKeycodes);
						}
					}
					else {
						keycodeMeta = MetaKey.Any;
						keycode = 0;
					}
					
					keymap.keys[ikey].FMap(keycode, keycodeMeta);

					// The keycode is recorded under the action's category even if FMap rejected it
					// as a duplicate.
					if (keycodeMeta == MetaKey.Shift)
					{
						mpCatHkeycodeShifted[keymap.keys[ikey].keycat].Add(keycode);
					}
				}
			}

			// Fix up these key mappings for the case where a key has 2 mappings, one shifted and one not.
			// The non-shifted mapping, if it was pressed, would always lead to have to press the shift key.
			// We could be stricter about this, allowing the non-shifted mapping in some rare cases where the game needs it.
			for (int ikey = 0; ikey < keymap.keys.Length; ikey++)
			{
				// The copy is used only for reading. Writes go through the array because KeyInfo
				// is a struct, and a change made to the copy would be lost.
				var keymapkey = keymap.keys[ikey];
				// Only Any is narrowed to None here. FixupMetaKeys also widens None back to Any
				// when no Shift binding conflicts.
				if (keymapkey.kc1.meta == MetaKey.Any && mpCatHkeycodeShifted[keymapkey.keycat].Contains(keymapkey.kc1.key))
					keymap.keys[ikey].kc1.meta = MetaKey.None;
				if (keymapkey.kc2.meta == MetaKey.Any && mpCatHkeycodeShifted[keymapkey.keycat].Contains(keymapkey.kc2.key))
					keymap.keys[ikey].kc2.meta = MetaKey.None;
				if (keymapkey.kc3.meta == MetaKey.Any && mpCatHkeycodeShifted[keymapkey.keycat].Contains(keymapkey.kc3.key))
					keymap.keys[ikey].kc3.meta = MetaKey.None;
			}
		}
		// The name is set only on success. An early return leaves both name and keys null.
		keymap.name = strName;
		return true;
	}

	// Fix up the meta keys.  The rules are:
	// 1. if any key is mapped to a key combo with shift, all other
	//   key combos in the same category (keyinfo.keycat) that use that key
	//   without shift must not allow shift.
	// 2. all other key combos without shift allow shift.
	public static void FixupMetaKeys(ref KeyMapping keymap)
	{
		// map of categories to hashsets of keys that are used with the shift meta key
		var mpCatHkeycodeShifted = new Dictionary<KeyCategory, HashSet<KeyCode>>();
		mpCatHkeycodeShifted [KeyCategory.Combat] = new HashSet<KeyCode> ();
		mpCatHkeycodeShifted [KeyCategory.Dialog] = new HashSet<KeyCode> ();
		mpCatHkeycodeShifted [KeyCategory.Map] = new HashSet<KeyCode> ();
		mpCatHkeycodeShifted [KeyCategory.UI] = new HashSet<KeyCode> ();
		mpCatHkeycodeShifted [KeyCategory.World] = new HashSet<KeyCode> ();

		for (int ikey = 0; ikey < keymap.keys.Length; ikey++)
		{
			KeyMapping.KeyInfo keymapkey = keymap.keys [ikey];
			if (keymapkey.kc1.meta == MetaKey.Shift)
				mpCatHkeycodeShifted [keymapkey.keycat].Add (keymapkey.kc1.key);
			if (keymapkey.kc2.meta == MetaKey.Shift)
				mpCatHkeycodeShifted [keymapkey.keycat].Add (keymapkey.kc2.key);
			if (keymapkey.kc3.meta == MetaKey.Shift)
				mpCatHkeycodeShifted [keymapkey.keycat].Add (keymapkey.kc3.key);
		}
		for (int ikey = 0; ikey < keymap.keys.Length; ikey++)
		{
			KeyMapping.KeyInfo keymapkey = keymap.keys [ikey];
			if (keymapkey.kc1.meta == MetaKey.Any || keymapkey.kc1.meta == MetaKey.None)
			{
				if (mpCatHkeycodeShifted [keymapkey.keycat].Contains (keymapkey.kc1.key))
					keymap.keys [ikey].kc1.meta = MetaKey.None;
				else
					keymap.keys [ikey].kc1.meta = MetaKey.Any;
			}
			if (keymapkey.kc2.meta == MetaKey.Any || keymapkey.kc2.meta == MetaKey.None)
			{
				if (mpCatHkeycodeShifted [keymapkey.keycat].Contains (keymapkey.kc2.key))
					keymap.keys [ikey].kc2.meta = MetaKey.None;
				else
					keymap.keys [ikey].kc2.meta = MetaKey.Any;
			}
			if (keymapkey.kc3.meta == MetaKey.Any || keymapkey.kc3.meta == MetaKey.None)
			{
				if (mpCatHkeycodeShifted [keymapkey.keycat].Contains (keymapkey.kc3.key))
					keymap.keys [ikey].kc3.meta = MetaKey.None;
				else
					keymap.keys [ikey].kc3.meta = MetaKey.Any;
			}
		}
	}

	/// <summary>
	/// Returns Key.None when the text is not a Key member. A parse that does yield None is also
	/// reported. Two names that are not Key members, Movement_Jump and UI_Sort, are mapped onto
	/// Action and UI_SecondaryAction.
	/// </summary>
	public static Key KeyFromString(string str, bool fWarnIfMissing = true)
	{
		Key key = Key.None; // no key
		try
		{
			key = (Key) System.Enum.Parse(typeof (Key), str);
			if (key == Key.None)
			{
				if (fWarnIfMissing)
					Log("KeyFromString: actually found Key [" + str + "], which isn't allowed here");
			}
		}
		catch (System.ArgumentException)
		{
			if (str == "Movement_Jump")
				key = Key.Action;
			else if (str == "UI_Sort")
				key = Key.UI_SecondaryAction;
			else {
				key = Key.None;
				if (fWarnIfMissing)
					Log("KeyFromString: invalid Key [" + str + "]");
			}
		}
		return key;
	}

	// converts a string to a key code.  This tries to parse Unity's keycodes and doesn't handle the special
	// case where there are multiple names for one keycode.
	static KeyCode KeyCodeFromString(string str)
	{
		KeyCode key = KeyCode.None;
		if (!string.IsNullOrEmpty(str))
		{
			switch (str.ToLower ())
			{
				case "up":
					return KeyCode.UpArrow;
				case "left":
					return KeyCode.LeftArrow;
				case "down":
					return KeyCode.DownArrow;
				case "right":
					return KeyCode.RightArrow;
			}
		}
		try {
			key = (KeyCode) System.Enum.Parse (typeof (KeyCode), str);
		} catch (System.ArgumentException) {
			key = KeyCode.None;
			Log ("KeyCodeFromString: invalid key code [" + str + "]");
		}
		return key;
	}

	/// <summary>
	/// Modifier text that cannot be parsed falls back to Any rather than None.
	/// </summary>
	static MetaKey MetaKeyFromString(string str)
	{
		MetaKey key = MetaKey.Any;
		try {
			key = (MetaKey) System.Enum.Parse (typeof (MetaKey), str);
		} catch (System.ArgumentException) {
			key = MetaKey.Any;
			Log ("MetaKeyFromString: invalid key code [" + str + "]");
		}
		return key;
	}
}
