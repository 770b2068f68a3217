/*
 * Wraps an MData record of category ACTOR with typed properties for stats and flags, each reading
 * or writing one key with a default and no missing-key warning. CreateInstance copies a template
 * from ModelManager and stamps the copy with its own actorid. When isPlayer is true,
 * ResolveSubData goes straight to MPlayer.instance, while HasKey, GetString and GetInt check the
 * actor's own data first and then fall back to MPlayer.instance, so the actor reads as a layer
 * over the player singleton.
 */
using System.Collections.Generic;

public class MActor : MData
{
	public MActor(string id, Dictionary<string, string> data) : base(Category.ACTOR, id, data) { }
	public MActor(string id, Dictionary<speedstr, string> data) : base(Category.ACTOR, id, data) { }

	public const string ACTORID_KEY = "actorid";

	/// <summary>
	/// Returns null when ModelManager has no actor by that name; otherwise the clone gets actorid
	/// "name_hash", for example "guard_48213" for name "guard" and hash code 48213.
	/// </summary>
	public static MActor CreateInstance(string strName)
	{
		MActor actor = ModelManager.GetActor(strName);
		if (actor==null)
			return null;
		MActor actorInstance = actor.Clone();
		actorInstance.SetString(ACTORID_KEY, string.Format("{0}_{1}", actorInstance.name, actorInstance.GetHashCode() ));
		return actorInstance;
	}

	public string actorid { get { return GetString(ACTORID_KEY); } }

	public MActor Clone()
	{
		return new MActor(this.id, data.Clone<speedstr, string>());
	}

	// If this player is the singleton, player
	//	This is just cached for ease of access--MPlayer is transient, currently
	//	isPlayer = MPlayer.instance == this;
	public bool isPlayer { get; set; }
	public bool isPlayerControlled { get { return GetBool("playercontrolled", false, false); } }
	public bool isAnimate { get { return GetBool("animate", false, false); } }
	public bool isCover { get { return GetBool("cover", false, false); } }

	public bool isCorpse { get { return GetBool("corpse", false, false); } set { SetBool("corpse", value); } }

	public int hp { get { return GetInt("hp", 0, false); } set { SetInt("hp", value); } }
	public int maxhp { get { return GetInt("maxhp", 0, false); } set { SetInt("maxhp", value); } }
	public int ap { get { return GetInt("ap", 0, false); } set { SetInt("ap", value); } }
	/// <summary>
	/// Missing maxap, muscle, mysticality and moxie read as 1, while missing hp, ap and speed read
	/// as 0.
	/// </summary>
	public int maxap { get { return GetInt("maxap", 1, false); } set { SetInt("maxap", value); } }
	public int muscle { get { return GetInt("muscle", 1, false); } set { SetInt("muscle", value); } }
	public int mysticality { get { return GetInt("mysticality", 1, false); } set { SetInt("mysticality", value); } }
	public int moxie { get { return GetInt("moxie", 1, false); } set { SetInt("moxie", value); } }

	public int speed { get { return GetInt("speed", 0, false); } }
	public string initscript { get { return GetString("initscript", null, false); } }

	public const string PREFIX_PREVIOUS_ACTION_TARGET_KEY = "lasttarget_";

	/// <summary>
	/// Reads the key "lasttarget_" plus the action id, e.g. "lasttarget_punch"; -1 means no target
	/// grid position has been stored for that action.
	/// </summary>
	public int GetPreviousTarget(string actionid) { return GetInt(PREFIX_PREVIOUS_ACTION_TARGET_KEY + actionid, -1, false); }
	public void SetPreviousTarget(string actionid, int gridpos) { SetInt(PREFIX_PREVIOUS_ACTION_TARGET_KEY+actionid, gridpos); }

	public override MData ResolveSubData(speedstr strKey)
	{
		if (!isPlayer)
			return base.ResolveSubData(strKey);
		return MPlayer.instance.ResolveSubData(strKey);
	}

	public override bool HasKey(speedstr strKey)
	{
		if (base.HasKey(strKey))
			return true;
		
		if (!isPlayer)
			return false;

		return MPlayer.instance.HasKey(strKey);
	}

	public override string GetString(speedstr strKey, string strDef = null, bool fWarnIfMissing = true)
	{
		if (!isPlayer)
			return base.GetString(strKey, strDef, fWarnIfMissing);
			
		string strVal = base.GetString(strKey, null, false);
		if (strVal != null)
			return strVal;
		
		return MPlayer.instance.GetString(strKey, strDef, fWarnIfMissing);
	}

	public override int GetInt(speedstr strKey, int nDef = 0, bool fWarnIfMissing = true)
	{
		if (!isPlayer)
			return base.GetInt(strKey, nDef, fWarnIfMissing);

		// int.MinValue marks a missing key here, so an actor that stores exactly int.MinValue also
		// falls through to the player's value.
		int nVal = base.GetInt(strKey, int.MinValue, false);
		if (nVal != int.MinValue)
			return nVal;
		
		return MPlayer.instance.GetInt(strKey, nDef, fWarnIfMissing);
	}

}
