using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class MPlayer : MData {
	/// <summary>
	/// Used to track flags that we don't want to persist into our save data.
	/// </summary>
	public MData dailyflags;
	/// <summary>
	/// Mapping of invids to MItem.
	/// </summary>
	public Dictionary<int,MItem> items;
	/// <summary>
	/// Mapping of slot names to INVIDs of items.
	/// </summary>
	public Dictionary<string, int> gear;
	/// <summary>
	/// Mapping of effect IDs to MEffect.
	/// </summary>
	public Dictionary<string, MEffect> effects;
	/// <summary>
	/// Mapping of skill IDs to MSkill.
	/// </summary>
	public Dictionary<string, MSkill> skills;
	/// <summary>
	/// Properties that may not show up in the .data dictionary because they don't
	/// have a default. (ie they're set to null) Helps the serialization/deserialization
	/// know which nulls to store in the file.
	/// </summary>
	public HashSet<speedstr> propertyNames;
	/// <summary>
	/// Mapping of store IDs to Store.
	/// </summary>
	public Dictionary<string, Store> stores;

	static private MPlayer s_player = null;
	public static MPlayer instance {
		get {
			// The first access creates the player and clears it, so every dictionary exists before
			// any caller uses it.
			if (s_player == null) {
				s_player = new MPlayer();
				s_player.Clear();
			}
			return s_player;
		}
	}

	private MPlayer() : base(MData.Category.PLAYER, "PLAYER") {
	}

	public override void Clear() {
		base.Clear();
		// The id is written again because base.Clear() empties data.
		data["id"] = "PLAYER";
		dailyflags = new MData(MData.Category.FLAGS, KEY_DAILYFLAGS);
		items = new Dictionary<int, MItem>();
		gear = new Dictionary<string, int>();
		effects = new Dictionary<string, MEffect>();
		skills = new Dictionary<string, MSkill>();
		stores = new Dictionary<string, Store>();
		propertyNames = new HashSet<speedstr>();
		m_setNHashUsed.Clear();
		// AccumulateTimePlayed(0) writes the seconds count and the formatted time into the newly
		// cleared data.
		AccumulateTimePlayed(0);
	}

	public string strInvidLastAdded {
		get;
		private set;
	}
	#region Constants
	#region Persistent Properties
	public int xp {
		get { return GetInt (KEY_XP, 0, false); }
	}
	public string classStat {		// allow data to vary, but keep this short for efficient array index
		get { return GetString (KEY_CLASS_STAT, "", false); }
	}
	public int level {
		get { return GetInt("level", 0, false); }
	}
	public int meat {
		get { return GetInt("meat", 0, false); }
	}
	public int meatbonus {
		get { return GetInt(KEY_MEAT_BONUS, 0, false); }
	}
	public int x {
		get { return GetInt("x", 0, false); }
		set { SetInt("x", value); }
	}
	public int z {
		get { return GetInt("z", 0, false); }
		set { SetInt("z", value); }
	}
	public bool hasGamepad {
		get { return GetBool (KEY_HAS_GAMEPAD, false, false); }
		set { SetBool (KEY_HAS_GAMEPAD, value); }
	}
	public int screenSizeHoriz {
		set { SetInt (KEY_SCREEN_SIZE_HORIZ, value); }
	}
	public int screenSizeVert {
		set { SetInt (KEY_SCREEN_SIZE_VERT, value); }
	}
	public string StrMovableMapIconCoords (string strWaaid) {
		string strKey = KEY_MOVABLE_MAP_ICON_PREFIX + strWaaid;
		return GetString (strKey, null, false);
	}
	public void SetMovableMapIconCoords (string strWaaid, string strCoords) {
		string strKey = KEY_MOVABLE_MAP_ICON_PREFIX + strWaaid;
		SetString (strKey, strCoords);
	}
	public bool nerdMode {
		get { return GetBool (KEY_NERD_MODE, false, false); }
		set { SetBool (KEY_NERD_MODE, value); }
	}
	public bool showCombatGrid {
		get { return GetBool (KEY_SHOW_COMBAT_GRID, false, false); }
		set { SetBool (KEY_SHOW_COMBAT_GRID, value); }
	}
	public bool saveInventoryOptions {
		get { return GetBool (KEY_SAVE_INVENTORY_OPTIONS, false, false); }
		set { SetBool (KEY_SAVE_INVENTORY_OPTIONS, value); }
	}
	public bool finishedTutorial {
		get { return GetBool (KEY_FINISHED_TUTORIAL, false, false); }
	}
	public bool autoLevel {
		get { return GetBool(KEY_AUTO_LEVEL, false, false); }
		set { SetBool(KEY_AUTO_LEVEL, value); }
	}
	public bool FHasSeenOption (string strOption) {
		string strKey = "option_new_" + strOption;
		// An option is seen when its "option_new_" flag is false or missing, so it reads as unseen
		// only while that flag is set to true.
		return !GetBool (strKey, false, false);
	}
	public void SetHasSeenOption (string strOption) {
		string strKey = "option_new_" + strOption;
		SetBool (strKey, false);
	}
	/// <summary>
	/// This takes a count of seconds; hours are not wrapped, so 90061 gives "25:01:01".
	/// </summary>
	public static string FormatTime (int n) {
		int nSeconds = n % 60;
		int nMinutes = (n / 60) % 60;
		int nHours = n / 3600;
		return string.Format("{0:d2}:{1:d2}:{2:d2}", nHours, nMinutes, nSeconds);
	}
	public int secondsPlayed {
		get { return GetInt(KEY_SECONDS_PLAYED, 0, false); }
	}
	public void AccumulateTimePlayed (int dN) {
		int nSeconds = secondsPlayed;
		nSeconds += dN;
		SetInt(KEY_SECONDS_PLAYED, nSeconds);
		UpdateTimePlayed(nSeconds);
	}
	void UpdateTimePlayed (int n) {
		SetString(KEY_TIME_PLAYED, FormatTime(n));
		
	}
	public string timePlayed {
		get {
			string str = GetString(KEY_TIME_PLAYED, null, false);
			if (!string.IsNullOrEmpty(str)) {
				return str;
			}
			return FormatTime(0);
		}
	}
	#endregion
	public const string KEY_XP = "xp";
	public const string KEY_CLASS_STAT = "class_stat";
	/// <summary>
	/// if in permaflags, then this key will prevent this save from becoming a "load point", ubt abilitiy to hit 'Load' at a menu
	/// </summary>
	const string KEY_CANTLOAD = "CANTLOAD";
	const string KEY_MARKUSED_PREFIX = "_used_";
	public const string STATS_SCRIPT = "ui_playerstats";
	public const string CHARSHEET_STATS_STATE = "charsheet";
	public const string INVENTORY_STATS_STATE = "inventory";
	const string APPEARANCE_CHANGED_SCRIPT = "player_appearancechanged";
	
	public const string KEY_DAILYFLAGS = "dailyflags";
	public const string KEY_DAILYFLAGS_FULL = "player.dailyflags";
	public const string KEY_PERMAFLAGS = "permaflags";
	public const string KEY_PERMAFLAGS_FULL = "player.permaflags";
	public const string KEY_DIALOGSTATE = "dialog_state";
	public const string KEY_LOCATION = "location";
	public const string KEY_AUTO_LEVEL = "auto_level";
	public const string KEY_NEW_MAP_LOCATIONS = "new_map_locations";
	public const string KEY_UNVISITED_MAP_LOCATIONS = "unvisited_map_locations";
	public const string KEY_PREFIX_MAP_LOCATION = "map_";
	public const string KEY_POSITION_X = "x";
    public const string KEY_POSITION_Z = "z";
    public const string KEY_FACING = "facing";
	public const string KEY_AUTO_LEVEL_SKILL = "_autolevelskill_";
	public const string KEY_AUTO_LEVEL_LAST_XP = "_autolevellastxp_";
	const string KEY_NERD_MODE = "nerdmode";
	const string KEY_FINISHED_TUTORIAL = "finishedtutorial";
	const string KEY_SHOW_COMBAT_GRID = "showcombatgrid";
	const string KEY_SAVE_INVENTORY_OPTIONS = "saveinventoryoptions";
	const string KEY_MEAT_BONUS = "meatbonus";
	const string KEY_MOVABLE_MAP_ICON_PREFIX = "_movable_map_icon_";	// this is where the last coordinates for movable icons is saved so it keeps it position on reloading
	const string KEY_CURSED_SLOT_PREFIX = "cursed_";	// player.items.cursed_ring will be non-zero if the indicated gear slot is cursed
	const string KEY_TIME_PLAYED = "timeplayed";
	const string KEY_SECONDS_PLAYED = "secondsplayed";
	const string KEY_COLLECT_HAT_PREFIX = "collect_hat_";

	const string KEY_COLLECTED_MEAT = "collected_meat";
	const string KEY_HAS_GAMEPAD = "hasgamepad";
    const string KEY_SCREEN_SIZE_HORIZ = "screensizehoriz";
    const string KEY_SCREEN_SIZE_VERT = "screensizevert";
	#endregion

	/// <summary>
	/// A save is loadable unless the CANTLOAD flag is set.
	/// </summary>
	public bool FCanLoad() {
		if (GetBool(KEY_CANTLOAD, false, false)) {
			return false;
		}
		return true;
	}

	public void SetLocation (string waaid) {
		SetString (KEY_LOCATION, waaid);
	}

	public string location {
		get { return GetString (KEY_LOCATION, null, false); }
	}

	bool m_fHasNewItems = false;
	/// <summary>
	/// NOTE: Falsifying will also falsify new item flags on items. Setting to true will let
	/// the client know that _some_ new item has arrived. (It will scan the items list to determine
	/// which one.)
	/// </summary>
	public bool hasNewItems {
		get { return m_fHasNewItems; }
		set {
			// Setting the same value again is a no-op. Only changing it to false clears the isNew
			// flag on every item.
			if (m_fHasNewItems == value) {
				return;
			}
			m_fHasNewItems = value;
			if (!m_fHasNewItems) {
				foreach(MItem item in items.Values) {
					item.isNew = false;
				}
			}
		}
	}

	void HandleEquipPreference (MItem item, int invid, TFN tfnEquip) {
		if (tfnEquip == TFN.False) {
			return;
		}
		if (item.cat != "gear") {
			return;
		}
		string strSlot = item.slot;
		if (string.IsNullOrEmpty(strSlot)) {
			return;
		}
		if (FIsSlotCursed(strSlot)) {
			return;
		}

		int invidExisting;
		// Nil equips only into an empty slot, True replaces whatever is there, and False never
		// equips. A cursed slot is never changed.
		if (tfnEquip == TFN.Nil && gear.TryGetValue (strSlot, out invidExisting) && invidExisting != 0) {
			return;
		}

		EquipItem (strSlot, invid);
	}

	#region Effects, Exploration Flags, Items and Skills
	public void AddEffect(string str) {	
		if (effects.ContainsKey(str)) 
			return;
		MEffect effect = ModelManager.GetEffect(str);
		if (effect == null)
			return;
		effect = effect.Clone();
		effects[str] = effect;
	}
	
	public void RemoveEffect(string str) {
		effects.Remove(str);
	}
	
	public void RemoveAllEffects() {
		effects.Clear();
	}

	public void RemoveAllEffects (string strPrefix) {
		List<string> listStr = new List<string>();
		foreach (string id in effects.Keys) {
			if (id.StartsWith(strPrefix)) {
				listStr.Add(id);
			}
		}
		foreach (string id in listStr) {
			effects.Remove(id);
		}
	}

	/// <summary>
	/// Used to indicate the presence of new map locations added.
	/// </summary>
	public bool hasNewMapLocations {
		get { return HasKey (KEY_NEW_MAP_LOCATIONS); }
	}

	public void ClearNewMapLocations() {
		RemoveKey (KEY_NEW_MAP_LOCATIONS);
	}

	/// <summary>
	/// Returns false if the location was already unlocked, so it is added to the new and unvisited
	/// lists only once.
	/// </summary>
	public bool FTryMapUnlock (speedstr strName) {
		string str = KEY_PREFIX_MAP_LOCATION + (string) strName;
		if (GetBool(str, false, false)) {
			return false;
		}
		SetBool (str, true);
		AddToArray (KEY_NEW_MAP_LOCATIONS, strName);
		AddToArray (KEY_UNVISITED_MAP_LOCATIONS, strName);
		return true;
	}

	/// <summary>
	/// Removes the map location name string from the list of unvisited, and notifies any listeners that the list
	/// of remaining unvisited map locations has been changed.
	/// </summary>
	/// <param name="strName">String name.</param>
	public void SetMapLocationVisited (speedstr strName) {
		List<speedstr> list = GetArray (KEY_UNVISITED_MAP_LOCATIONS);
		// The array is written back only when something was removed, so listeners are notified
		// only on a real change.
		if (list.Remove(strName)) {
			SetArray (KEY_UNVISITED_MAP_LOCATIONS, list);
		}
	}

	public bool FIsSlotCursed (string strSlot) {
		return GetBool (KEY_CURSED_SLOT_PREFIX + strSlot, false, false);
	}

	public void EquipItem (speedstr strSlot, int invid) {		
		// Only slots that already exist in gear can be equipped; unknown slot names are ignored.
		if (!gear.ContainsKey((string) strSlot)) {
			return;
		}
        gear[(string)strSlot] = invid;
		OnAppearanceChanged();
	}

	public void UnequipItem (speedstr strSlot) {
		if (!gear.ContainsKey((string) strSlot)) {
			return;
		}
        gear[(string)strSlot] = 0;
		OnAppearanceChanged();
	}

	void OnAppearanceChanged() {
		ScriptContext.RunScriptDesc (APPEARANCE_CHANGED_SCRIPT, null, null);
	}
	
	/// <summary>
	/// Adds a number of an item at once. Used by Ev.ItemGive.
	/// </summary>
	/// <param name="itemSrc">MItem reference that is source of data</param>
	/// <param name="cItem">Number of items to give. If stackable this will be the stack size. If not
	/// stackable then you'll get cItem copies of the item.</param>
	/// <returns>Returns the invid of the item added</returns>
	public int AddItem (MItem item, int cItem, TFN tfnEquip) {
		strInvidLastAdded = "0";

		// A count below 1 or a null item adds nothing, and strInvidLastAdded stays "0".
		if (cItem < 1) {
			return 0;
		}
		if (item == null) {
			return 0;
		}
		// Collecting a hat is recorded in permaflags, so it is kept even after the item leaves the
		// inventory.
		if (item.cat == "gear" && item.slot == "hat") {
			MPermaflags.SetBool(KEY_COLLECT_HAT_PREFIX + item.id, true);
		}
		// A stackable item is merged into the first stack with the same id, and its invid is
		// returned. No new-item flag is raised and no equip is tried.
		if (item.isStackable) {
			string strId = item.id;
			foreach (MItem itemStack in items.Values) {
				if (itemStack.id == strId) {
					itemStack.quantity += cItem;
					itemStack.timestamp = MItem.timestampNew;
					strInvidLastAdded = itemStack.strInvid;
					return itemStack.invid;
				}
			}
		}

		// The backing field is set directly so that the property setter's work is bypassed.
		m_fHasNewItems = true;

		int invidResult = 0;
		// A stackable item is added once with the whole count, and a non-stackable one is added as
		// cItem copies, each with a new invid. Only the last invid is returned.
		while (cItem > 0) {
			bool fIsStackableNew = item.isStackable;
			int invidT = item.invid;
			int cItemAdd = fIsStackableNew ? cItem : 1;
			cItem -= cItemAdd;
			MItem itemAdd = item.Clone();
			itemAdd.timestamp = MItem.timestampNew;
			// A stackable item keeps its source invid unless that is 0. Every copy of a
			// non-stackable item gets a new invid.
			if (!fIsStackableNew || invidT == 0) {
				invidT = MItem.invidNew;
				itemAdd.invid = invidT;
			}
			invidResult = invidT;
			strInvidLastAdded = itemAdd.strInvid;
			itemAdd.quantity = cItemAdd;
			itemAdd.isNew = true;
			items[invidT] = itemAdd;
			itemAdd.OnAcquirePlayer();
			HandleEquipPreference(itemAdd, invidT, tfnEquip);
		}

		return invidResult;
	}	// AddItem

	public int AddItem (string strId, int cItem, TFN tfnEquip) {
		MItem item = ModelManager.GetItem(strId);
		if (item == null) {
			strInvidLastAdded = "0";
			return 0;
		}
		return AddItem(item, cItem, tfnEquip);
	}

	public void RemoveItem (int invid, int cItem = 1) {
		MItem item;
		if (!items.TryGetValue(invid, out item)) {
			// nothing, we've apparently never had this item
			return;
		}
		if (item.quantity < 0) {
			// ??? an invalid quantity for an item?
			return;
		}
		// When the removal count is at least the quantity, the whole entry is removed, and the
		// first gear slot holding it is cleared without running the appearance script.
		if (item.quantity <= cItem) {
			// just remove the entire item from our player's items
			items.Remove (invid);
			// and also unequip the item, in case it had been equipped
			string strSlot = null;
			foreach (KeyValuePair<string, int> kv in gear) {
				if (kv.Value == invid) {
					strSlot = kv.Key;
					break;
				}
			}
			if (strSlot != null) {
				gear[strSlot] = 0;
			}
		} else {
			item.quantity -= cItem;
		}
	}
		
	public void RemoveItem (string strId, int cItem = 1) {
		if (cItem < 1) {
			return;
		}
		int invid = 0;
		List<int> listInvid = null;
		foreach (MItem item in items.Values) {
			if (item.id == strId) {
				// For a stackable item, or a count of 1, the first match takes the whole removal.
				// Otherwise up to cItem separate non-stackable copies are collected and removed
				// one at a time.
				if (item.isStackable || cItem == 1) {
					invid = item.invid;
					break;
				}
				if (listInvid == null) {
					listInvid = new List<int>();
				}
				listInvid.Add (item.invid);
				if (listInvid.Count >= cItem) {
					break;
				}
			}
		}
		if (invid != 0) {
			RemoveItem (invid, cItem);
		}
		if (listInvid != null) {
			for (int i = 0; i < listInvid.Count; ++i) {
				RemoveItem(listInvid[i], 1);
			}
		}
	}
	
	/// <summary>
	/// Get the total # of a given item. If there are duplicates with slightly different
	/// names, they'll both be counted. If you need exact counts then call FindItem and
	/// count an individual item's quantity.
	/// </summary>
	/// <returns>The total # of this item the user has.</returns>
	/// <param name="strId">Store id name of item.</param>
	public int CItem(string strId) {
		int cItem = 0;
		foreach (var itemKVP in items) {
			MData item = itemKVP.Value;
			if (item.id == strId) {
				// This reads the quantity from the item's "qty" key.
				int itemQuantity = item.GetInt("qty", 0, false);
				cItem += itemQuantity;
			}
		}
		return cItem;
	}

	/// <summary>
	/// Add XP earned by our player.
	/// </summary>
	/// <param name="dXp">How much xp has the player earned</param>
	public void AddXP(int dXp) {
		SetInt (KEY_XP, xp + dXp);
	}

	public bool FTryRemoveXP (int dXp) {
		int xpOld = xp;
		// XP is never taken below zero; if there is not enough, nothing changes and false is
		// returned.
		if (xpOld < dXp) {
			return false;
		}
		SetInt (KEY_XP, xpOld - dXp);
		return true;
	}
	
	/// <summary>
	/// Add money the player has found.
	/// </summary>
	/// <param name="meat">The amount of money to add.</param>
	public void AddMeat(int meat) {
		// Only gains add to the lifetime total in permaflags. The balance is clamped at 0, so a
		// large negative amount empties it without an error.
		if (meat > 0) {
			MPermaflags.AddToInt(KEY_COLLECTED_MEAT, meat);
		}
		int meatNew = GetInt("meat", 0, false) + meat;
		if (meatNew < 0) {
			meatNew = 0;
		}
		SetInt("meat", meatNew);
	}
	
	public bool FTrySubtractMeat (int meatSubtract) {
		int meatOld = meat;
		// As with XP, the subtraction is refused rather than making the balance negative.
		if (meatOld < meatSubtract) {
			return false;
		}
		SetInt ("meat", meatOld - meatSubtract);
		return true;
	}
	#endregion

	#region Used Waa Tracking
	HashSet<int> m_setNHashUsed = new HashSet<int>();

	public void MarkUsed (speedstr idWaa, speedstr idElement) {
		if (speedstr.IsNullOrEmpty(idWaa)) {
			// With no waa id the key is "_used_<element>". Otherwise it is
			// "_used_<waa>.<element>", which SplitUsedWaaAndElement splits at the first dot.
			SetBool(KEY_MARKUSED_PREFIX + (string) idElement, true);
		} else {
			SetBool(KEY_MARKUSED_PREFIX + (string) idWaa + "." + (string) idElement, true);
		}
		MarkUsedInternal(idWaa, idElement);
	}

	private static int NHashUsed (speedstr idWaa, speedstr idElement) {
		// The XOR of the two hashes is order-free and can collide, so FIsUsed may report true for
		// a pair that was never marked.
		return idWaa.GetHashCode() ^ idElement.GetHashCode();
	}

	void MarkUsedInternal (speedstr idWaa, speedstr idElement) {
		m_setNHashUsed.Add(NHashUsed(idWaa, idElement));
	}

	/// <summary>
	/// Checks xxx_Used keys in player flags to see if the player has already used one of the
	/// dialog options, so that "greyed out" options still remain clearly visible.
	/// </summary>
	/// <returns><c>true</c>, if used was fhased, <c>false</c> otherwise.</returns>
	/// <param name="idWaa">Identifier waa.</param>
	/// <param name="idElement">Identifier element.</param>
	public bool FIsUsed (speedstr idWaa, speedstr idElement) {
		if (m_setNHashUsed.Contains(NHashUsed(idWaa, idElement))) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// A key without the prefix yields two empty parts. Only the first two dot-separated parts are
	/// used.
	/// </summary>
	private static void SplitUsedWaaAndElement (speedstr strIn, out speedstr strWaa, out speedstr strElement) {
		if (!strIn.StartsWith(KEY_MARKUSED_PREFIX)) {
			strWaa = "";
			strElement = "";
			return;
		}
		speedstr[] astrSplit = strIn.Substring(KEY_MARKUSED_PREFIX.Length).Split('.');
		if (astrSplit.Length > 1) {
			strWaa = astrSplit[0];
			strElement = astrSplit[1];
		} else {
			strWaa = "";
			strElement = astrSplit[0];
		}
	}

	/// <summary>
	/// Used by MAPI when we reset the intro sequence. We want to be able to use the intro with Jack and Bean again.
	/// </summary>
	/// <param name="strWaaid">String waaid.</param>
	public void MarkAllUnused (speedstr strWaaid) {
		string strUsed = KEY_MARKUSED_PREFIX + (string) strWaaid;
		List<speedstr> list = new List<speedstr>();
		foreach (speedstr str in this.data.Keys) {
			// This matches keys starting with the waa id itself as well as its _used_ keys, and
			// all of them are removed from data.
			if (str.StartsWith(strWaaid) || str.StartsWith(strUsed)) {
				list.Add(str);
			}
		}
		foreach (speedstr str in list) {
			speedstr strWaa;
			speedstr strElement;
			SplitUsedWaaAndElement(str, out strWaa, out strElement);
			m_setNHashUsed.Remove(NHashUsed(strWaa, strElement));
			this.data.Remove(str);
		}
	}
	#endregion

	#region Properties
	public void AddProperty (speedstr strKey, string strValue) {
		SetString (strKey, strValue);
		// Only top-level keys, those with no dot, are tracked as properties for serialization.
		if (strKey.IndexOf('.') < 0) {
			propertyNames.Add (strKey);
		}
	}

	public void AddProperty (speedstr strKey, int nValue) {
		SetInt (strKey, nValue);
		if (strKey.IndexOf('.') < 0) {
			propertyNames.Add (strKey);
		}
	}

	public void RemoveProperty (speedstr strKey) {
		RemoveKey (strKey);
		if (strKey.IndexOf('.') < 0) {
			propertyNames.Remove (strKey);
		}
	}
	#endregion

	#region Core MData Overrides (data[] functions)
	/// <summary>
	/// SetString the specified key to a string value. This extends MData.SetString by checking
	/// the special "gear." directive to update our gear if the Waas wish.
	/// </summary>
	/// <param name="strKey">Key we wish to change in our data structure.</param>
	/// <param name="strValue">String value to associace with that key.</param>
	public override void SetString(speedstr strKey, string strValue) {
		speedstr[] astrSplit;
		// A key of the form "gear.<slot>" writes straight into the gear map and never into data.
		// int.Parse throws on a non-integer value.
		if (strKey.FTrySplit('.', out astrSplit) && astrSplit.Length > 1 && astrSplit[0] == "gear") {
			gear[((string)astrSplit[1]).Trim()] = int.Parse(strValue);
			return;
		}
		base.SetString(strKey, strValue);
	}

	MEvalContext m_ectxFlagAdjustments;
	int m_nGetFlagAdjustmentsDepth;

	/// <summary>
	/// If we find "x is added/removed here" flags, they'll show up in these tables below. We need to collate all of them to see
	/// if we hit +x here, +y there, -y elsewhere, then cancel out somehow. Returns false if there are
	/// no flag adjustments, else returns true.
	/// </summary>
	/// <returns><c>true</c>, if String get flag adjustments was fed, <c>false</c> if no adjustment> found.</returns>
	/// <param name="strKey">String in, the key that we want to apply the adjustments to.</param>
	bool FTryGetFlagAdjustments (speedstr strKey, out int dNOut) {
		using (Lc lcPop = Lc.LcStringCombo2<string>("finding flag adjustments for ").Add<speedstr>(strKey)) {

			if (m_ectxFlagAdjustments == null) {
				m_ectxFlagAdjustments = new MEvalContext("flag_adjustments", ScriptRunFlags.None);
			}
		
			dNOut = 0;
			int sum = 0;
			bool fHasAdjustments = false;
			// The eval context is pushed only on the outermost call. Adjustment lookups can read
			// player keys again and nest; the depth count keeps the push and pop balanced.
			if (m_nGetFlagAdjustmentsDepth <= 0) {
				MEvalContext.Push(m_ectxFlagAdjustments);
			}
			m_nGetFlagAdjustmentsDepth++;
			try {
				// Skills that are known but not usable add nothing. Effects always count. Gear
				// counts only while its invid is still in the inventory.
				foreach (var kvp in skills) {
					if (kvp.Value == null || !kvp.Value.isUsable) {
						continue;
					}
					int delta = kvp.Value.GetDelta(strKey);
					if (delta != 0) {
						fHasAdjustments = true;
						sum += delta;
					}
				}
				foreach (var kvp in effects) {
					if (kvp.Value != null) {
						int delta = kvp.Value.GetDelta(strKey);
						if (delta != 0) {
							fHasAdjustments = true;
							sum += delta;
						}
					}
				}
				foreach (var kvp in gear) {
					// Empty slots hold invid 0, and invids start at 1, so values below 1 are
					// skipped.
					if (kvp.Value >= 1) {
						MItem invGear;
						if (items.TryGetValue(kvp.Value, out invGear) && invGear != null) {
							if (invGear.enchantments != null) {
								int delta = invGear.enchantments.GetMadlibbedInt(strKey, 0, false);
								if (delta != 0) {
									fHasAdjustments = true;
									sum += delta;
								}
							}
						}
					}
				}
			} finally {
				m_nGetFlagAdjustmentsDepth--;
				if (m_nGetFlagAdjustmentsDepth <= 0) {
					m_nGetFlagAdjustmentsDepth = 0;
					// It is popped only if it is still on top, so a mismatched push inside a
					// script does not pop another context.
					if (MEvalContext.instance == m_ectxFlagAdjustments) {
						MEvalContext.Pop();
					}
				}
			}

			dNOut = sum;
			return fHasAdjustments;
		}
	}
	#endregion

	#region MData Subtype Resolvers
	private enum SubDataKey {
		gear,
		effects,
		skills,
		inventory,
		permaflags,
		dailyflags
	}

	static Dictionary<speedstr, SubDataKey> s_mpStrSdk = new Dictionary<speedstr, SubDataKey>() {
		{"gear", SubDataKey.gear},
		{"effects", SubDataKey.effects},
		{"effect", SubDataKey.effects}, // Needed due to bug in Dd where #(player.effect) is used instead of #(player.effects)
		{"skills", SubDataKey.skills},
		{"skill", SubDataKey.skills},	// Needed due to bug in Dd where #(player.skill) is used instead of #(player.skills)
		{"inventory", SubDataKey.inventory},
		{"items", SubDataKey.inventory},	// beware, way overloaded term
		{"item", SubDataKey.inventory},		// beware, way overloaded term
		{"permaflags", SubDataKey.permaflags},
		{"dailyflags", SubDataKey.dailyflags},
	};

	private class MGear : MData {
		static private MGear s_gear = new MGear();
		public static MGear instance {
			get {
				return s_gear;
			}
		}

		public MGear() : base(MData.Category.FLAGS, "gear") {
		}
		
		/// <summary>
		/// Each view reads through MPlayer.instance at call time, so it always reflects the current
		/// dictionaries after a Clear or a load.
		/// </summary>
		public override MData ResolveSubData (speedstr strKey) {
			int invid;
			if (MPlayer.instance.gear.TryGetValue((string) strKey, out invid)) {
				if (invid != 0) {
					MItem item;
					if (MPlayer.instance.items.TryGetValue(invid, out item) && item != null) {
						return item;
					}
				}
			}
			
			return null;
		}

		/// <summary>
		/// A value that does not parse as an integer is ignored. Any slot name is accepted here,
		/// unlike EquipItem.
		/// </summary>
		public override void SetString (speedstr key, string nv) {
			int invid;
			if (!nv.TryParseInt(out invid)) {
				return;
			}
			MPlayer.instance.gear[(string) key] = invid;
		}

		public override IEnumerator<speedstr> GetEnumerator () {
			foreach (var str in MPlayer.instance.gear.Keys) {
				yield return str;
			}
		}
	}
	
	private class MEffects : MData {
		static private MEffects s_effects = new MEffects();
		public static MEffects instance {
			get {
				return s_effects;
			}
		}

		public MEffects() : base(MData.Category.FLAGS, "effects") {
		}
		
		public override MData ResolveSubData (speedstr strKey) {
			MEffect effect;
			if (MPlayer.instance.effects.TryGetValue((string) strKey, out effect) && effect != null) {
				return effect;
			}
			
			return null;
		}

		public override void SetString (speedstr key, string nv) {
		}

		public override IEnumerator<speedstr> GetEnumerator () {
			foreach (var str in MPlayer.instance.effects.Keys) {
				yield return str;
			}
		}
	}

	private class MSkills : MData {
		static private MSkills s_skills = new MSkills();
		public static MSkills instance {
			get {
				return s_skills;
			}
		}

		public MSkills() : base(MData.Category.FLAGS, "skills") {
		}
		
		public override MData ResolveSubData (speedstr strKey) {
			MSkill skill;
			if (MPlayer.instance.skills.TryGetValue((string) strKey, out skill)) {
				return skill;
			}
			
			return null;
		}

		public override void SetString (speedstr key, string nv) {
		}

		public override IEnumerator<speedstr> GetEnumerator () {
			foreach (var str in MPlayer.instance.skills.Keys) {
				yield return str;
			}
		}
	}

	private class MInventory : MData {
		static private MInventory s_inv = new MInventory();

		public static MInventory instance {
			get {
				return s_inv;
			}
		} 

		public MInventory() : base(MData.Category.FLAGS, "inventory") {
		}

		/// <summary>
		/// A numeric key is looked up as an invid. Any other key returns the first item whose id
		/// matches.
		/// </summary>
		public override MData ResolveSubData (speedstr strKey) {
			int invid;
			if (strKey.TryParseInt(out invid)) {
				MItem item;
				if (MPlayer.instance.items.TryGetValue(invid, out item)) {
					return item;
				}
			} else {
				foreach (var item in MPlayer.instance.items.Values) {
					if (item.id == strKey) {
						return item;
					}
				}
			}
			return null;
		}
		public override void SetString (speedstr key, string nv) {
		}

		public override IEnumerator<speedstr> GetEnumerator () {
			foreach (int invid in MPlayer.instance.items.Keys) {
				// Invids are listed as decimal strings so script keys can round-trip into
				// ResolveSubData.
				yield return invid.ToString();
			}
		}
	}
	#endregion
	#region MData Overrides
	public override MData ResolveSubData (speedstr strKey) {
		SubDataKey sdk;
		if (s_mpStrSdk.TryGetValue(strKey, out sdk)) {
			switch (sdk) {
				case SubDataKey.gear:
					return MGear.instance;
				case SubDataKey.effects:
					return MEffects.instance;
				case SubDataKey.skills:
					return MSkills.instance;
				case SubDataKey.inventory:
					return MInventory.instance;
				case SubDataKey.permaflags:
					return MPermaflags.instance;
				case SubDataKey.dailyflags:
					return dailyflags;
			}
		}

		return null;
	}

	public override string GetString (speedstr strKey, string strDef = null, bool fWarnIfMissing = true) {
		// The _used_ keys skip the fallbacks and adjustments below. A skill bonus on such a key
		// would make a dialog option that was already chosen look unused.
		if (strKey.StartsWith(KEY_MARKUSED_PREFIX)) {
			// Bug fix: Careful not to run flag adjustments against our *_used_*** keys.
			// If the player has +4 wits from intelligence, it's super awkward when we
			// define a dialog option that isn't shown as greyed out after you've already chosen
			// that dialog option.
			return base.GetString (strKey, strDef, fWarnIfMissing);
		}

		// 1. Expect to find what we're looking for stored in our data dictionary
		// 2. If we have a defby= definition specifying a default, grab it manually
		// 3. Otherwise go to the dailyflags and permaflags dictionaries
		// 4. Otherwise see if we specified a requested default.
		string strZoom = base.GetString (strKey, null, false);

		// A declared property with no stored value counts as "0", or as the caller's default if
		// one is given, and so it never falls through to the flag dictionaries.
		if (strZoom == null && propertyNames.Contains(strKey)) {
			if (strDef == null) {
				strZoom = "0";
			} else {
				strZoom = strDef;
			}
		}
		if (strZoom == null) {
			strZoom = dailyflags.GetString(strKey, null, false);
		}
		// nothing particularly transient about permaflags
		// especially when you're gaining / losing magic gear.
		if (strZoom == null) {
			strZoom = MPermaflags.GetString(strKey, (string) null, false);
		}
		// fIsDefault marks that no stored value was found; adjustments are still tried then, so an
		// absent key can come out as a pure bonus, for example +2 from gear becomes "2".
		bool fIsDefault = strZoom == null;
		if (strZoom == null) {
			strZoom = strDef;
		}
		int n = 0;
		// Adjustments apply only to integer values or to a missing value. A non-numeric stored
		// string is returned unchanged.
		if (fIsDefault || strZoom.TryParseInt(out n)) {
			int dN;
			// When the key was missing and strDef does not parse, n stays 0, so the result is the
			// bonus alone.
			if (FTryGetFlagAdjustments(strKey, out dN)) {
				fIsDefault = false;
				if (dN != 0) {
					n += dN;
					strZoom = n.ToString();
				}
			}
		}
		return strZoom;
	}

	/// <summary>
	/// We allow "dailyflags" to reset to clean slate when a new day begins.
	/// </summary>
	public void RemoveDailyFlags() {
		dailyflags.Clear();
	}


	#endregion

	#region Skill Methods	
	public void AddSkill(string strSkill, bool fUsable) {
		bool fNewSkill = false;
		MSkill skill;
		if (!skills.TryGetValue(strSkill, out skill)) {
			skill = ModelManager.GetSkill(strSkill);
			if (skill == null) {
				return;
			}
			skill = skill.Clone();
			skills[strSkill] = skill;
			skill.isNew = true;
			skill.isUsable = fUsable;
			fNewSkill = true;
		} else if (skill.isUsable != fUsable) {
			skill.isNew = true;
			skill.isUsable = fUsable;
			fNewSkill = true;
		}
		if (fNewSkill) {
			SetBool("new_skills", true);
		}
	}

	public bool FKnowsSkill (string strSkill) {
		return skills.ContainsKey(strSkill);
	}

	public bool FCanUseSkill (string strSkill) {
		MSkill skill;
		if (!skills.TryGetValue(strSkill, out skill)) {
			return false;
		}
		// A key mapped to null reports the skill as unusable, and only asserts that the model
		// defines it.
		if (skill == null) {
			skill = ModelManager.GetSkill(strSkill);
            Debug.Assert (skill != null, "MSkill \"" + strSkill + "\" does not exist in game model.");
			return false;
		}
		return skill.isUsable;
	}

	public void RemoveSkill(string strSkill) {
		skills.Remove(strSkill);
	}
	#endregion

	#region Gear
	/// <summary>
	/// Returns the #(player.items.x) item in our gear.
	/// </summary>
	/// <returns>INVID of the item found.</returns>
	/// <param name="strSlot">Gear slot name to lookup.</param>
	public int InvidGetGear(string strSlot) {
		int invid;
		if (gear.TryGetValue(strSlot, out invid)) {
			return invid;
		}
		return 0;
	}

	/// <summary>
	/// Returns the item referenced in the specified slot.
	/// </summary>
	/// <param name="strSlot">Gear slot name.</param>
	/// <returns>Our item, or null if unable to locate.</returns>
	public MItem ItemGetGear(string strSlot) {
		int invid = InvidGetGear(strSlot);
		if (invid == 0) {
			return null;
		}
		MItem item;
		if (items.TryGetValue(invid, out item)) {
			return item;
		}
		return null;
	}

	/// <summary>
	/// Checks the player gear dictionary to determine whether anything is equipped in the specified slot.
	/// </summary>
	/// <returns><c>true</c>, if anything is equipped in the specified slot, <c>false</c> otherwise.</returns>
	/// <param name="strSlot">Slot.</param>
	public bool FHasGear(string strSlot) {
		int invid;
		if (gear.TryGetValue(strSlot, out invid)) {
			// A slot holding invid 0 is empty, and an unknown slot also reports nothing equipped.
			if (invid == 0) {
				// some garbage data, must report we have nothing equipped
				// for empty slots it'll be set to invid = 0
				return false;
			}
		} else {
			// bug: there should never be a case where we ask about an unmapped slot name, since #(player.gear.YOUR_SLOT_NAME)
			// will fail on its own if we don't recognize the slot name "YOUR_SLOT_NAME"
			return false;
		}
		return true;
	}
	#endregion

	#region Stats Paragraphs
	static StringBuilder s_strbOut;

	public static string StrParagraph (string strScript, string strState = null) {
		// The builder is static and is set only for the duration of the script run, so
		// StrParagraph is not reentrant.
		s_strbOut = new StringBuilder();
		ScriptContext.RunScriptDesc (strScript, strState, HandleCommandStrParagraph, null, null);
		string str = s_strbOut.ToString();
		s_strbOut = null;
		return str;
	}

	public static string StrCharSheetStats () {
		return StrParagraph (STATS_SCRIPT, CHARSHEET_STATS_STATE);
	}

	public static string StrInventoryStats () {
		return StrParagraph (STATS_SCRIPT, INVENTORY_STATS_STATE);
	}

	static bool HandleCommandStrParagraph (MEvalContext ectx, MCommand cmd) {
		if (cmd.op == MCommand.Op.SAY) {
			string str = cmd.StrArgSay(" ");
			// SAY lines are joined with newlines and no trailing newline. Other commands are
			// ignored, and true is returned for every command.
			if (s_strbOut.Length > 0) {
				s_strbOut.Append('\n');
			}
			s_strbOut.Append(str);
		}
		return true;
	}
	#endregion

	#region Serialization
	/// <remarks>
	/// NOTE: Because of the cool stuff that ScriptContext can do like #(inc xp 30) to
	/// increment the xp data value, we're kinda committed to having key names all the time
	/// instead of having a "Player class" with a Json serialized automatically. (String as key)
	/// </remarks>

	public JSONObject Serialize () {
		JSONObject js = JSONObject.Create (JSONObject.Type.OBJECT);

		foreach (speedstr strKey in data.Keys) {
			// base.GetString is called so the stored value is written without flag adjustments or
			// fallbacks; saving adjusted values would apply the bonuses twice after a reload.
			js.AddField((string) strKey, base.GetString(strKey, "", true));
		}

		JSONObject jsDaily = JSONObject.Create(JSONObject.Type.OBJECT);
		foreach (speedstr dailyKey in dailyflags)
		{
		   jsDaily.AddField((string) dailyKey, dailyflags.GetString(dailyKey, "", true));
		}
		
		JSONObject jsItems = JSONObject.Create (JSONObject.Type.OBJECT);
		foreach (KeyValuePair<int,MItem> kvp in items) {
			JSONObject jsItem = kvp.Value.Serialize ();
			jsItems.AddField (kvp.Key.ToString (), jsItem);
		}

		JSONObject jsGear = JSONObject.Create (JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string, int> kvp in gear) {
			jsGear.AddField (kvp.Key, kvp.Value);
		}

		JSONObject jsEffects = JSONObject.Create (JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string, MEffect> kvp in effects) {
			JSONObject jsEffect = kvp.Value.Serialize ();
			jsEffects.AddField (kvp.Key, jsEffect);
		}

		JSONObject jsSkills = JSONObject.Create (JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string, MSkill> kvp in skills) {
			JSONObject jsSkill = kvp.Value.Serialize ();
			jsSkills.AddField (kvp.Key, jsSkill);
		}
		
		JSONObject jsStores = JSONObject.Create (JSONObject.Type.OBJECT);
		foreach (Store store in stores.Values) {
			JSONObject jsStoreItems = JSONObject.Create (JSONObject.Type.OBJECT);
			foreach (KeyValuePair<int,MItem> kvp in store.items) {
				JSONObject jsItem = kvp.Value.Serialize ();
				jsStoreItems.AddField (kvp.Key.ToString (), jsItem);
			}
			JSONObject jsStore = JSONObject.Create (JSONObject.Type.OBJECT);
			jsStore.AddField ("id", store.id);
			jsStore.AddField ("items", jsStoreItems);
			
			jsStores.AddField (store.id, jsStore);
		}

		// Property names are saved in their own array so that keys with no value in data can still
		// be restored and default to "0" after loading.
		JSONObject jsProperties = JSONObject.Create (JSONObject.Type.ARRAY);
		foreach (speedstr strProperty in propertyNames) {
			string str = (string) strProperty;
			jsProperties.Add (str);
		}

		JSONObject jsRoot = JSONObject.Create (JSONObject.Type.OBJECT);
		jsRoot.AddField ("flags", js);
		jsRoot.AddField (KEY_DAILYFLAGS, jsDaily);
		jsRoot.AddField ("items", jsItems);
		jsRoot.AddField ("gear", jsGear);
		jsRoot.AddField ("effects", jsEffects);
		jsRoot.AddField ("skills", jsSkills);
		jsRoot.AddField ("stores", jsStores);
		jsRoot.AddField ("properties", jsProperties);
		
		return jsRoot;
	}

	public void Deserialize (JSONObject js) {
		foreach (string strKey in js.keys) {
			JSONObject jsField = js.GetField (strKey);
			if (jsField != null) {
				string strVal = jsField.str;
				if (strVal != null) {
					SetString (strKey, strVal);
				}
			}
		}

		JSONObject jsFlags = js.GetField ("flags");
		// The flags object replaces data as a whole, so any value SetString wrote in the loop
		// above is discarded unless it went to another dictionary, such as the "gear." keys that
		// go into gear.
		data = jsFlags.ToDictionarySpeedstr ();
		
		// Top-level string fields are reapplied after data is replaced and are recorded as
		// property names, so they are kept on the next save.
		foreach (string strKey in js.keys) {
			JSONObject jsField = js.GetField (strKey);
			if (jsField.type == JSONObject.Type.STRING) {
				propertyNames.Add (strKey);
				SetString (strKey, jsField.str);
			}
		}

		JSONObject jsArrayProps = js.GetField ("properties");
		if (jsArrayProps != null && jsArrayProps.IsArray) {
			foreach (JSONObject js1 in jsArrayProps.list) {
				if (js1.IsString) {
					propertyNames.Add (js1.str);
				}
			}
		}

		JSONObject jsDailyFlags = js.GetField(KEY_DAILYFLAGS);
		dailyflags = new MData (MData.Category.FLAGS, KEY_DAILYFLAGS, jsDailyFlags.ToDictionary ());

		// we do not want to maintain a deep architecture where instances of MEffect, MItem, MStore etc. have a
		// field like MStore.jsData which is a JSONObject field and indicates their provenance.

		JSONObject jsItems = js.GetField ("items");
		items = new Dictionary<int, MItem> ();
		int invidMax = 1;
		int timestampMax = 1;
		// hasNewItems is recomputed from the loaded items; it becomes true if any one of them is
		// flagged new.
		m_fHasNewItems = false;
		for (int i = 0; i < jsItems.keys.Count; ++i) {
			string strKey = jsItems.keys[i];
			JSONObject jsItem = jsItems.GetField (strKey);
			MItem item = MItem.Deserialize(jsItem);
			if (item != null) {
				// int.Parse throws if an item key is not an integer, which stops the whole load.
				int invid = int.Parse (strKey);
				item.invid = invid;
				items.Add (invid, item);
				if (!m_fHasNewItems) {
					m_fHasNewItems = item.isNew;
				}
				// invidMax ends one past the highest invid in both the inventory and the stores,
				// so new items never reuse an existing invid; with invids 4 and 9 it becomes 10.
				if (invid >= invidMax) {
					invidMax = invid + 1;
				}
				
				int timestamp = item.timestamp;
				// A timestamp of -1 is replaced by the invid, so older items sort in the order
				// they were added; for example invids 3 and 7 get timestamps 3 and 7.
				if (timestamp == -1) {
					// items created legacy will have a "timestamp=-1" and MItem.Deserialize will have
					// incremented this.timestampNext accordingly. This will cause newest first order
					// to revert to invid order -- the order in which items were added
					// "before timestamps" -- because this.timestampNext will have been something higher.
					// instead we'll just make the timestamp match invid, and the new timestampNext will logically
					// be highest among all.
					timestamp = invid;
					item.timestamp = invid;
				}
				// timestampMax ends one past the highest timestamp seen, so MItem.SetNextTimestamp
				// gives new items a timestamp above every loaded one.
				if (timestamp >= timestampMax) {
					timestampMax = timestamp + 1;
				}
			}
		}

		JSONObject jsGear = js.GetField ("gear");
		gear = new Dictionary<string, int> ();
		for (int i = 0; i < jsGear.keys.Count; ++i) {
			string strSlot = jsGear.keys[i];
			// The JSON number is cast to int, so a fractional slot value is truncated.
			int invid = (int) jsGear.GetField (strSlot).f;
			gear.Add (strSlot, invid);
		}

		JSONObject jsEffects = js.GetField ("effects");
		effects = new Dictionary<string, MEffect> ();
		foreach (string strKey in jsEffects.keys) {
			MEffect effect = new MEffect (strKey, jsEffects.GetField (strKey));
			effects.Add (strKey, effect);
		}

		JSONObject jsSkills = js.GetField ("skills");
		skills = new Dictionary<string, MSkill> ();
		foreach (string strKey in jsSkills.keys) {
			JSONObject jsSkill = jsSkills.GetField (strKey);
			MSkill skill;
			// A skill saved as a bool or number is rebuilt from the game model with only its
			// usable state taken from the file; a saved object carries its full state instead.
			if (jsSkill.type == JSONObject.Type.BOOL || jsSkill.type == JSONObject.Type.NUMBER) {
				// This result is used without Clone(), unlike AddSkill, so isUsable and isNew are
				// set on the object that ModelManager.GetSkill returned.
				skill = ModelManager.GetSkill (strKey);
				if (skill == null) {
					continue;
				}
				if (jsSkill.type == JSONObject.Type.BOOL) {
					skill.isUsable = jsSkill.b;
				} else {
					skill.isUsable = ((int)jsSkill.f) != 0;
				}
				// In this format the "_new" marker is a separate string key; GetAndRemoveString
				// takes it out so it is not stored twice.
				if (GetAndRemoveString (strKey + "_new") == "1") {
					skill.isNew = true;
				}
			} else if (jsSkill.type == JSONObject.Type.OBJECT) {
				skill = new MSkill (strKey, jsSkill);
			} else {
				continue;
			}
			skills.Add (strKey, skill);
		}

		JSONObject jsStores = js.GetField ("stores");
		stores = new Dictionary<string, Store> ();
		if (jsStores != null) {
			for (int i = 0; i < jsStores.keys.Count; ++i) {
				string storeId = jsStores.keys[i];
				JSONObject jsStore = jsStores[storeId];
				Store store = new Store(storeId);

				JSONObject jsItems2 = jsStore.GetField("items");
				if (jsItems2 != null) {
					for (int j = 0; j < jsItems2.keys.Count; ++j) {
						string strKey = jsItems2.keys[j];
						MItem item = MItem.Deserialize(jsItems2[strKey]);
						store.AddItemLoading (item);

						int invid = int.Parse(strKey);
						if (invid >= invidMax) {
							invidMax = invid + 1;
						}
					}
				}
				stores[storeId] = store;
			}
		}

		// Only the seconds count is trusted on load; the formatted time string is rebuilt from it.
		UpdateTimePlayed(secondsPlayed);
		// This must run after the store items are read, because their invids also raise invidMax.
		MItem.SetNextInvid(invidMax);
		MItem.SetNextTimestamp(timestampMax);

		// The used-hash set is a cache of the _used_ keys in data, so it must be rebuilt after
		// data is replaced or FIsUsed reports nothing as used.
		m_setNHashUsed.Clear();
		foreach (var kvp in data) {
			// Only keys whose stored value is exactly "1" rebuild the used-set; a used flag saved
			// in any other form is not restored here.
			if (kvp.Value == "1") {
				if (kvp.Key.StartsWith(KEY_MARKUSED_PREFIX)) {
					speedstr strWaa;
					speedstr strElement;
					SplitUsedWaaAndElement(kvp.Key, out strWaa, out strElement);
					MarkUsedInternal(strWaa, strElement);
				}
			}
		}
	}
	#endregion
}
