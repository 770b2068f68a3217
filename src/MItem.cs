/*
 * Represents an item template loaded from data, plus per-character copies made with Clone. Item
 * properties are stored as string key-value data through the MData getters and setters, and an
 * optional enchantments block is kept as a separate MStatAdjustments object. Static counters hand
 * out inventory ids and timestamps. The full description comes from running the "ui_descitem"
 * script, whose speech commands are collected into a shared static builder. Deserialize either
 * clones a template named by "parent" and applies a saved quantity and "new" flag, or builds an
 * item from the JSON.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// Items are the base items that are created from the data
// For inventory items, you create a cloned instance of an item that can have character specific data inside of it
public class MItem : MData
{
#region Operators

#region Constructors

	public MStatAdjustments enchantments { get; private set; }

	// Deserialisation only
	public MItem(string id, JSONObject js) : base(Category.ITEM, id, js.ToDictionary())
	{
		// The whole JSON dictionary has already been passed to the base class. Only an
		// object-valued "enchantments" field is also turned into its own MStatAdjustments.
		foreach (string jkey in js.keys)
		{
			switch (jkey)
			{
				case "enchantments":
				{
					JSONObject jsEnchant = js.GetField(jkey);
					if (jsEnchant.IsObject)
						enchantments = new MStatAdjustments("enchantments", jsEnchant.ToDictionary());
					break;
				}
			}
		}
	}

	MItem(string id, Dictionary<speedstr, string> data) : base(Category.ITEM, id, data)
	{
	}

#endregion

#region Implementation of MData

	public override MData ResolveSubData(speedstr strKey)
	{
		// The enchantments object is created on first access, so callers that write enchantments
		// through this path always get an object back.
		if (strKey == "enchantments")
		{
			if (enchantments == null)
				enchantments = new MStatAdjustments("enchantments");
			return enchantments;
		}
		return null;
	}

#endregion

	static int s_invidNext = 1;
	public static void SetNextInvid(int invidNext)
	{
		s_invidNext = invidNext;
	}
	/// <summary>
	/// Post-increment hands out the current value and then advances it, so after SetNextInvid(5)
	/// the first call returns 5 and the next returns 6.
	/// </summary>
	public static int invidNew { get { return s_invidNext++; } }

	static int s_timestampNext = 1;
	public static void SetNextTimestamp(int timestampNext) { s_timestampNext = timestampNext; }
	public static int timestampNew { get { return s_timestampNext++; } }

	public MItem Clone()
	{
		// The data dictionary and enchantments are cloned, so changes to the copy's quantity or
		// flags do not reach the template.
		MItem ret = new MItem(id, data.Clone());
		if (enchantments != null)
			ret.enchantments = enchantments.Clone();

		return ret;
	}

#endregion

#region Types

	public const int INVID_INVALID = 0;
	public const string INVID_INVALID_STRING = "0";
	public const string DESC_ITEM_SCRIPT = "ui_descitem";
	public const string DESC_ITEM_SCRIPT_BUY_STATE = "buy";
	public const string DESC_ITEM_SCRIPT_SELL_STATE = "sell";
	public const string DESC_ITEM_SCRIPT_ACQUIRE_STATE = "acquire";
	public const string DESC_ITEM_SCRIPT_DOUBLE_CLICK_ITEM_STATE = "doubleclickitem";
	public const string DESC_ITEM_SCRIPT_DOUBLE_CLICK_GEAR_STATE = "doubleclickgear";

	public const int TIMESTAMP_INVALID = -1;

#endregion

	// returns the index of the first displayed character, skipping quotes and markup tags
	static int IchSkipNonDisplayed(string str)
	{
		// Leading quotes, whole <...> tags and stray '>' characters are skipped. For example,
		// "\"<b>Sword" returns 4, the index of 'S'. If nothing displayable is found, or a tag is
		// never closed, it returns 0.
		for (int ich = 0; ich < str.Length; ich++)
		{
			if (str[ich] == '"')
				continue;
			if (str[ich] == '<')
			{
				for (ich++; ich < str.Length; ich++)
				{
					if (str[ich] == '>')
						break;
				}
				if (ich >= str.Length)
					break;
			}
			if (str[ich] != '>')
				return ich;
		}
		return 0;
	}

	// sorts empty strings last, ignoring leading quotes and markup tags
	public static int NCmpAlphaSort(string str0, string str1)
	{
		bool fEmpty0 = string.IsNullOrEmpty(str0);
		bool fEmpty1 = string.IsNullOrEmpty(str1);
		// Null and empty count as equal and always sort after non-empty strings.
		if (fEmpty0 && fEmpty1)
			return 0;
		if (fEmpty0)
			return 1;
		if (fEmpty1)
			return -1;
		int ich0 = IchSkipNonDisplayed(str0);
		int ich1 = IchSkipNonDisplayed(str1);
		// The length covers the longer displayed text, so a string that begins with the whole of
		// the other one sorts after it, whichever order they are passed in.
		return string.Compare(str0, ich0, str1, ich1, System.Math.Max(str0.Length - ich0, str1.Length - ich1), System.StringComparison.CurrentCultureIgnoreCase);
	}

	public string cat {get { return GetString("category"); } }
	public string slot { get { return GetString("slot"); } }
	public bool isStackable { get { return GetBool("stackable"); } }
	public int sellValue { get { return GetInt("sellvalue"); } }
	const int DEFAULT_BUY_VALUE_MULTIPLIER = 10;
	private static int s_loadcountLast = -1;
	private static int s_nBuyValueMultiplier = DEFAULT_BUY_VALUE_MULTIPLIER;
	/// <summary>
	/// Reread from the "ui_generic" bucket once per model load. A missing, zero or negative value
	/// falls back to 10.
	/// </summary>
	private static int buyValueMultiplier
	{
		get
		{
			if (ModelManager.loadCount != s_loadcountLast)
			{
				s_loadcountLast = ModelManager.loadCount;
				MBucket bucket = ModelManager.GetBucket("ui_generic");
				if (bucket != null)
				{
					s_nBuyValueMultiplier = bucket.GetInt("STORE_BUY_VALUE_MULTIPLIER", DEFAULT_BUY_VALUE_MULTIPLIER);
				}
				if (s_nBuyValueMultiplier <= 0)
					s_nBuyValueMultiplier = DEFAULT_BUY_VALUE_MULTIPLIER;
			}
			return s_nBuyValueMultiplier;
		}
	}
	public int buyValue
	{
		get
		{
			// int.MinValue marks an absent "buyvalue". Without one, a sellvalue of 5 gives a buy
			// value of 5 × 10 = 50 when the default multiplier applies.
			int nVal = GetInt("buyvalue", int.MinValue);
			if (nVal != int.MinValue)
				return nVal;
			return sellValue * buyValueMultiplier;
		}
		set { SetInt("buyvalue", value); }
	}

	// inventory-managed data
	public int quantity { get { return GetInt("qty", 1); } set { SetInt("qty", value); } }
	public int invid { get { return GetInt("invid", INVID_INVALID); } set { SetInt("invid", value); } }
	public string strInvid { get { return GetString("invid", INVID_INVALID_STRING); } }

	// UI-managed data	
	public bool isNew { get { return GetBool("new", false); } set { SetBool("new", value); } }
	public bool isImportant { get { return GetBool("important", false); } set { SetBool("important", value); } }
	public bool isStoreStock { get { return GetBool("storestock", false); } set { SetBool("storestock", value); } }
	public int timestamp { get { return GetInt("timestamp", TIMESTAMP_INVALID); } set { SetInt("timestamp", value); } }

	public string StrDescription()
	{
		return GetString("description");
	}
	public string StrEnchantments()
	{
		// Returns null when there are no enchantments or when formatting them produces no text.
		if (enchantments == null)
			return null;

		StringBuilder strb = new StringBuilder(); ;
		enchantments.Format(strb, 1);
		if (strb.Length == 0)
			return null;
		return strb.ToString();
	}
	public string StrBlueText()
	{
		string str = null;
		if (enchantments != null)
			str = enchantments.StrBlueText();
		// Blue text from the enchantments takes priority. The item's own "bluetext" is used only
		// when that is null.
		return str ?? GetString("bluetext");
	}
    public override string StrDescribe()
    {
        return StrFullDescription();
    }
	public string StrFullDescription()
	{
		// The builder is set before the script runs because DescItemScriptCallback appends to it.
		// It is reset to null afterwards.
		s_strbDescItem = new StringBuilder();
		ScriptContext.RunScriptDesc(DESC_ITEM_SCRIPT, DESC_ITEM_SCRIPT_ACQUIRE_STATE, DescItemScriptCallback, "item", this);
		string strDescription = s_strbDescItem.ToString();
		s_strbDescItem = null;
		return strDescription;
	}

	static StringBuilder s_strbDescItem;

	static bool DescItemScriptCallback(MEvalContext ectx, MCommand cmd)
	{
		switch (cmd.op)
		{
			// Speech and bark lines are joined with newlines into the description. Returning true
			// marks these commands as handled, and every other op returns false.
			case MCommand.Op.SAY: // hack to use the bark system instead of the dialog system
			case MCommand.Op.SAYPLAYER:
			case MCommand.Op.SAYNPC:
			case MCommand.Op.BARKPLAYER:
			case MCommand.Op.BARKNPC:
			case MCommand.Op.ENQUEPLAYER:
			case MCommand.Op.ENQUENPC:
				if (s_strbDescItem.Length > 0)
					s_strbDescItem.Append('\n');
				s_strbDescItem.Append(cmd.StrArgSay(" "));
				break;
			default:
				return false;
		}
		return true;
	}

#region Serialisation

	public JSONObject Serialize()
	{
		var js = JSONObject.Create(data);
		if (enchantments != null)
		{
			// Enchantments are written as a nested object, which the JSON constructor reads back
			// through the "enchantments" case.
			var jsEnchant = JSONObject.Create(enchantments.data);
			js.AddField("enchantments", jsEnchant);
		}
		return js;
	}

	public static MItem Deserialize(JSONObject jsItem)
	{
		// A "parent" field means the saved item is a copy of a loaded template. If the template no
		// longer exists, null is returned.
		if (jsItem.HasField("parent"))
		{
			string strItemID = jsItem.GetField("parent").str;
			MItem mitem = ModelManager.GetItem(strItemID);
			if (mitem == null)
				return null;

			mitem = mitem.Clone();

			int nQTY = 1;
			string strQTY;
			if (jsItem.HasField("qty"))
			{
				strQTY = jsItem.GetField("qty").str;
				// Non-numeric quantity text makes int.Parse throw. If the field is absent, the
				// quantity defaults to 1.
				nQTY = int.Parse(strQTY);
			}

			mitem.SetInt("qty", nQTY);

			if (jsItem.HasField("new"))
			{
				string strNew = jsItem.GetField("new").str;

				bool isNew;
				// Not New
				if (strNew == "0" || string.Equals(strNew, "false", System.StringComparison.CurrentCultureIgnoreCase))
				{
					isNew = false;
				}
				// New
				else
				{
					isNew = true;
				}
				// We don't save anything for new if false
				if (isNew)
				{
					mitem.isNew = true;
				}
			}

			return mitem;
		}
		else
		{
			string itemId = jsItem.GetField("id").str;
			// Without a parent, the JSON itself is the item data, and its "id" field names the
			// item.
			return new MItem(itemId, jsItem);
		}
	}

#endregion

#region OnAcquire Logic

	public void OnAcquireStore()
	{
		OnAcquire("store");
	}

	public void OnAcquirePlayer()
	{
		OnAcquire("player");
	}

	// THIS SHOULD ONLY BE CALLED ON ITEMS NEWLY ADDED TO STATE
	void OnAcquire(string strState)
	{
		string strScript = GetString("onacquire");
		if (!string.IsNullOrEmpty(strScript))
		{
			MScript script = ModelManager.GetScript(strScript);
			if (script != null)
			{
				// If the onacquire script has no state with this name, it runs with a null state
				// instead.
				if (!string.IsNullOrEmpty(strState) && !script.FHasState(strState))
					strState = null;
				ScriptContext.RunScriptDesc(strScript, strState, null, "item", this);
			}
		}
	}

#endregion
}
