/*
 * Loads game definitions from JSON into static dictionaries, one per data type, keyed by name.
 * Callers stage one or more JSON texts with ReadJson, which merges them into one pending object.
 * ParseJson then turns each top-level section into model objects, drops the pending data, resets
 * the overwrite flag and raises onAfterLoad. Scripts come either as nested JSON arrays or as text
 * that ScriptParser turns into the same nested shape, and a stack of open blocks nests their
 * commands. Lookups by type name go through switch statements, or through wrappers registered in
 * the static constructor.
 */
using MHGame;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ModelManager
{
	/// <summary>
	/// Empties the dictionaries in place rather than replacing them, so the MDataList wrappers
	/// built in the static constructor still see the live data. loadCount is not reset, so
	/// hasLoaded stays true after a Clear.
	/// </summary>
	public static void Clear()
	{
		s_jsoTemp = null;
		s_fOverwriteOk = false;
		actors.Clear();
		animstatemachines.Clear();
		buckets.Clear();
		effects.Clear();
		items.Clear();
		particles.Clear();
		projectiles.Clear();
		scripts.Clear();
		skills.Clear();
		waas.Clear();
	}
	/// <summary>
	/// Parse errors propagate to the caller. Empty or non-object input is ignored without changing
	/// the overwrite flag. The flag is OR-ed in, so if any staged text asks for overwrite, the
	/// whole next ParseJson call overwrites.
	/// </summary>
	public static void ReadJson(string text, bool fOverwriteOk=false)
	{
		JSONObject alldata;
		using (Timer.Get("load json"))
		{
			try
			{
				alldata = JSONObject.ParseStream(text);
			}
			catch (Exception)
			{
				throw;
			}
		}
		if (alldata == null || alldata.Count == 0) { return; }
		if (!alldata.IsObject) { return; }
		s_fOverwriteOk |= fOverwriteOk;
		if (s_jsoTemp == null)
		{
			s_jsoTemp = alldata;
		}
		else
		{
			using (Timer.Get("merge json"))
				s_jsoTemp.Merge(alldata, JSONObject.MergeOptions.DUPLICATE); // duplicated data is then merged
		}
	}
	/// <summary>
	/// Counts ParseJson calls. It is incremented before parsing, so it also rises when parsing
	/// throws or nothing was staged.
	/// </summary>
	public static int loadCount { get; private set; }

	public static bool hasLoaded { get { return loadCount > 0;  } }

	public static void ParseJson()
	{
		using (Timer.Get("parse json"))
		{
			ParseJsonInternal();
		}
	}
	/// <summary>
	/// The finally block drops the pending data and the overwrite flag even on an exception.
	/// onAfterLoad runs only when parsing returns normally, and it also runs when nothing was
	/// staged, because the parse then just returns.
	/// </summary>
	private static void ParseJsonInternal()
	{
		try
		{
			++loadCount;
			ParseJson(s_jsoTemp);
			s_jsoTemp = null;
			onAfterLoad?.Invoke();
		}
		finally
		{
			s_jsoTemp = null;
			s_fOverwriteOk = false;
		}
	}

	public static Action onAfterLoad;

	private delegate void ParseTypeFunction(JSONObject jso);
	/// <summary>
	/// A missing section is skipped. Exceptions from the section parser are caught here, so later
	/// sections still load. Entries the parser added before the failure stay in their dictionary,
	/// and the rest of that section is lost.
	/// </summary>
	private static void ParseType(JSONObject alldata, string strField, ParseTypeFunction parse)
	{
		using (new Lc("reading ").Add(strField).Add(" from JSON data"))
		{
			try
			{
				JSONObject jsActors = alldata.GetField(strField);
				if (jsActors != null)
				{
					parse(jsActors);
				}
			}
			catch (Exception e)
			{
				using (Lc.Obj(e))
				{
				}
			}
		}

	}

	/// <summary>
	/// Sections are parsed in this fixed order. When "textscripts" is present, any "scripts"
	/// section in the same data is ignored.
	/// </summary>
	private static void ParseJson(JSONObject alldata)
	{
		if (alldata == null) { return; }
		ParseType(alldata, "actors", ParseActors);
		ParseType(alldata, "anims", ParseAnims);
		ParseType(alldata, "buckets", ParseBuckets);
		ParseType(alldata, "effects", ParseEffects);
		ParseType(alldata, "emitters", ParseParticles);
		ParseType(alldata, "items", ParseItems);
		ParseType(alldata, "projectiles", ParseProjectiles);
		ParseType(alldata, "aliases", ParseAliases);
		if (alldata.HasField("textscripts"))
		{
			ParseType(alldata, "textscripts", ParseRawScripts);
		}
		else
		{
			ParseType(alldata, "scripts", (JSONObject jso) => ParseScripts(jso));
		}
		ParseType(alldata, "skills", ParseSkills);
		ParseType(alldata, "waas", ParseWaas);

		string strInput = "Game input data:";
		foreach (string key in alldata.keys)
		{
			strInput += " " + alldata[key].list.Count.ToString() + " " + key + ",";
		}
		var strDescription = new System.Text.StringBuilder();
		strDescription.Append("Loaded data:");
		strDescription.AppendFormat(" {0} actors", actors.Count);
		strDescription.AppendFormat(" {0} anim state machines", animstatemachines.Count);
		strDescription.AppendFormat(", {0} buckets", buckets.Count);
		strDescription.AppendFormat(", {0} effects", effects.Count);
		strDescription.AppendFormat(", {0} emitters", particles.Count);
		strDescription.AppendFormat(", {0} projectiles", projectiles.Count);
		strDescription.AppendFormat(", {0} items", items.Count);
		strDescription.AppendFormat(", {0} scripts", scripts.Count);
		strDescription.AppendFormat(", {0} skills", skills.Count);
		strDescription.AppendFormat(", {0} waas", waas.Count);
	}
	/// <summary>
	/// Maps singular and plural type names, and particle/emitter aliases, to MDataList wrappers. It
	/// is filled once in the static constructor and read by DataGetTypeResolver.
	/// </summary>
	static Dictionary<speedstr, MData> s_mpStrDataTypes = new Dictionary<speedstr, MData>();

#region parse functions

	/// <summary>
	/// Presents one model dictionary as MData. ResolveSubData looks up an entry by key, enumeration
	/// yields the keys, and SetString ignores writes. It holds a reference to the dictionary, so it
	/// only sees current data while that same dictionary instance stays in the static field.
	/// </summary>
	public class MDataList<T> : MData where T : MData
	{
		Dictionary<string, T> m_mpStrData;
		public MDataList(string strType, Dictionary<string, T> mpStrData) : base(Category.INTERNAL, strType) {
			m_mpStrData = mpStrData;
		}
		public override MData ResolveSubData(speedstr strKey)
		{
			if (m_mpStrData.TryGetValue(strKey, out T value))
			{
				return value;
			}
			return null;
		}
		public override void SetString(speedstr key, string nv)
		{
		}
		public override IEnumerator<speedstr> GetEnumerator()
		{
			foreach (var key in m_mpStrData.Keys)
			{
				yield return key;
			}
		}
	}

	/// <summary>
	/// These public fields must keep their dictionary instances. Assigning a new dictionary would
	/// detach the wrapper registered for that type.
	/// </summary>
	public static Dictionary<string, MActor> actors = new Dictionary<string, MActor>();
	public static Dictionary<string, MAnimStateMachine> animstatemachines = new Dictionary<string, MAnimStateMachine>();
	public static Dictionary<string, MBucket> buckets = new Dictionary<string, MBucket>();
	public static Dictionary<string, MEffect> effects = new Dictionary<string, MEffect>();
	public static Dictionary<string, MItem> items = new Dictionary<string, MItem>();
	public static Dictionary<string, MParticleSystem> particles = new Dictionary<string, MParticleSystem>();
	public static Dictionary<string, MProjectile> projectiles = new Dictionary<string, MProjectile>();
	public static Dictionary<string, MScript> scripts = new Dictionary<string, MScript>();
	public static Dictionary<string, MSkill> skills = new Dictionary<string, MSkill>();
	public static Dictionary<string, MWaa> waas = new Dictionary<string, MWaa>();

	public static MScript GetScript(string strName)
	{
		if (scripts.TryGetValue(strName, out MScript ret))
		{
			return ret;
		}
		return null;
	}

	/// <summary>
	/// Each wrapper is registered under every name its type accepts. Its type string is the
	/// singular name, and particles use "emitter".
	/// </summary>
	static ModelManager()
	{
		MData mData;
		#region s_mpStrDataTypes
		s_mpStrDataTypes[(speedstr)"actor"]
			= s_mpStrDataTypes[(speedstr)"actors"] = mData = new MDataList<MActor>("actor", actors);
		s_mpStrDataTypes[(speedstr)"anim"]
			= s_mpStrDataTypes[(speedstr)"anims"] = mData = new MDataList<MAnimStateMachine >("anim", animstatemachines);
		s_mpStrDataTypes[(speedstr)"bucket"]
			= s_mpStrDataTypes[(speedstr)"buckets"] = mData = new MDataList<MBucket >("bucket", buckets);
		s_mpStrDataTypes[(speedstr)"effect"]
			= s_mpStrDataTypes[(speedstr)"effects"] = mData = new MDataList<MEffect>("effect", effects);
		s_mpStrDataTypes[(speedstr)"item"]
			= s_mpStrDataTypes[(speedstr)"items"] = mData = new MDataList<MItem>("item", items);
		s_mpStrDataTypes[(speedstr)"particle"] = s_mpStrDataTypes[(speedstr)"particles"]
			= s_mpStrDataTypes[(speedstr)"emitter"] = s_mpStrDataTypes[(speedstr)"emitters"]
			= mData = new MDataList<MParticleSystem>("emitter", particles);
		s_mpStrDataTypes[(speedstr)"projectile"]
			= s_mpStrDataTypes[(speedstr)"projectiles"] = mData = new MDataList<MProjectile>("projectile", projectiles);
		s_mpStrDataTypes[(speedstr)"script"]
			= s_mpStrDataTypes[(speedstr)"scripts"] = mData = new MDataList<MScript>("script", scripts);
		s_mpStrDataTypes[(speedstr)"skill"]
			= s_mpStrDataTypes[(speedstr)"skills"] = mData = new MDataList<MSkill>("skill", skills);
		s_mpStrDataTypes[(speedstr)"waa"]
			= s_mpStrDataTypes[(speedstr)"waas"] = mData = new MDataList<MWaa>("waa", waas);
		#endregion
	}

	/// <summary>
	/// Returns the live key collection, not a copy, so a later load or Clear changes what the
	/// caller sees. An unrecognised type name, which is matched case-sensitively, gives null.
	/// </summary>
	public static IEnumerable<string> GetNamesByType(string strType)
	{
		switch (strType)
		{
			case "actor":
			case "actors":
				return ModelManager.actors.Keys;
			case "anim":
			case "anims":
				return ModelManager.animstatemachines.Keys;
			case "bucket":
			case "buckets":
				return ModelManager.buckets.Keys;
			case "effect":
			case "effects":
				return ModelManager.effects.Keys;
			case "item":
			case "items":
				return ModelManager.items.Keys;
			case "particle":
			case "particles":
			case "emitter":
			case "emitters":
				return ModelManager.particles.Keys;
			case "projectile":
			case "projectiles":
				return ModelManager.projectiles.Keys;
			case "script":
			case "scripts":
				return ModelManager.scripts.Keys;
			case "skill":
			case "skills":
				return ModelManager.skills.Keys;
			case "waa":
			case "waas":
				return ModelManager.waas.Keys;
		}
		return null;
	}

	/// <summary>
	/// Gives null both for an unknown type name and for an unknown id within a known type.
	/// </summary>
	public static MData GetDataByType(string strType, string strId)
	{
		switch (strType)
		{
			case "actor":
			case "actors":
				return ModelManager.GetData(ModelManager.actors, strId);
			case "anim":
			case "anims":
				return ModelManager.GetData(ModelManager.animstatemachines, strId);
			case "bucket":
			case "buckets":
				return ModelManager.GetData(ModelManager.buckets, strId);
			case "effect":
			case "effects":
				return ModelManager.GetData(ModelManager.effects, strId);
			case "item":
			case "items":
				return ModelManager.GetData(ModelManager.items, strId);
			case "particle":
			case "particles":
			case "emitter":
			case "emitters":
				return ModelManager.GetData(ModelManager.particles, strId);
			case "projectile":
			case "projectiles":
				return ModelManager.GetData(ModelManager.projectiles, strId);
			case "script":
			case "scripts":
				return ModelManager.GetData(ModelManager.scripts, strId);
			case "skill":
			case "skills":
				return ModelManager.GetData(ModelManager.skills, strId);
			case "waa":
			case "waas":
				return ModelManager.GetData(ModelManager.waas, strId);
		}
		return null;
	}
	/// <summary>
	/// A null dictionary or a missing key gives default(T), which is null for these reference
	/// types.
	/// </summary>
	private static T GetData<T>(Dictionary<string, T> dict, string strKey) where T : MData
	{
		if (dict == null) { return default(T); }
		if (!dict.TryGetValue(strKey, out T mdata)) { return default(T); }
		return mdata;
	}

	/// <summary>
	/// TryGetValue leaves m null when the name is not registered, so unknown names give null.
	/// </summary>
	public static MData DataGetTypeResolver(speedstr str)
	{
		s_mpStrDataTypes.TryGetValue(str, out MData m);
		return m;
	}

	/// <summary>
	/// Each typed getter returns null for an unknown name. Dictionary throws ArgumentNullException
	/// for a null name.
	/// </summary>
	public static MWaa GetWaa(string strName)
	{
		if (waas.TryGetValue(strName, out MWaa ret))
		{
			return ret;
		}
		return null;
	}

	public static MEffect GetEffect(string strName)
	{
		if (effects.TryGetValue(strName, out MEffect ret))
		{
			return ret;
		}
		return null;
	}

	public static MItem GetItem(string strName)
	{
		if (items.TryGetValue(strName, out MItem ret))
		{
			return ret;
		}
		return null;
	}

	public static MSkill GetSkill(string strName)
	{
		if (skills.TryGetValue(strName, out MSkill ret))
		{
			return ret;
		}
		return null;
	}

	public static MBucket GetBucket(string strName)
	{
		if (buckets.TryGetValue(strName, out MBucket ret))
		{
			return ret;
		}
		return null;
	}

	public static bool IsEffect(string strName)
	{
		return effects.ContainsKey(strName);
	}
	public static bool IsItem(string strName)
	{
		return items.ContainsKey(strName);
	}

	public static MParticleSystem GetPsys(string strName)
	{
		if (particles.TryGetValue(strName, out MParticleSystem ret))
		{
			return ret;
		}
		return null;
	}

	public static MProjectile GetProjectile(string strName)
	{
		if (projectiles.TryGetValue(strName, out MProjectile ret))
		{
			return ret;
		}
		return null;
	}

	public static MActor GetActor(string strName)
	{
		if (actors.TryGetValue(strName, out MActor ret))
		{
			return ret;
		}
		return null;
	}

	public static MAnimStateMachine GetAnimStateMachine(string strName)
	{
		if (animstatemachines.TryGetValue(strName, out MAnimStateMachine ret))
		{
			return ret;
		}
		return null;
	}

	/// <summary>
	/// JSON null, arrays and scalars all fail this check, which makes each section parser skip its
	/// whole section.
	/// </summary>
	private static bool FIsObject(JSONObject js)
	{
		return js != null && js.type == JSONObject.Type.OBJECT;
	}

	/// <summary>
	/// With overwrite off, a name already loaded makes Add throw. ParseType catches that, so the
	/// remaining actors in the section are not loaded.
	/// </summary>
	private static void ParseActors(JSONObject jsActors)
	{
		if (!FIsObject(jsActors)) { return; }
		// each key will have an object with it's actor params
		foreach (var key in jsActors.keys)
		{
			JSONObject actdata = jsActors[key];
			MActor cActor = new MActor(key, actdata.ToDictionary());
			if (s_fOverwriteOk)
				actors[key] = cActor;
			else
				actors.Add(key, cActor);
		}
	}

	private static void ParseAnims(JSONObject jsAnims)
	{
		if (!FIsObject(jsAnims)) { return; }
		foreach (var key in jsAnims.keys)
		{
			JSONObject jsAnim = jsAnims[key];
			MAnimStateMachine cAnim = new MAnimStateMachine(key, jsAnim);
			if (s_fOverwriteOk)
				animstatemachines[key] = cAnim;
			else
				animstatemachines.Add(key, cAnim);
		}
	}

	private static void ParseBuckets(JSONObject jsBuckets)
	{
		if (!FIsObject(jsBuckets)) { return; }
		foreach (var key in jsBuckets.keys)
		{
			JSONObject jsBucket = jsBuckets[key];
			MBucket cBucket = new MBucket(key, jsBucket);
			if (s_fOverwriteOk)
				buckets[key] = cBucket;
			else
				buckets.Add(key, cBucket);
		}
	}


	private static void ParseEffects(JSONObject jsEffects)
	{
		if (!FIsObject(jsEffects)) { return; }
		foreach (var key in jsEffects.keys)
		{
			JSONObject effdata = jsEffects[key];
			MEffect cEffect = new MEffect(key, effdata);
			if (s_fOverwriteOk)
				effects[key] = cEffect;
			else
				effects.Add(key, cEffect);
		}
	}

	private static void ParseItems(JSONObject jsItems)
	{
		if (!FIsObject(jsItems)) { return; }
		foreach (var key in jsItems.keys)
		{
			JSONObject itemdata = jsItems[key];
			MItem mItem = new MItem(key, itemdata);
			if (s_fOverwriteOk)
				items[key] = mItem;
			else
				items.Add(key, mItem);
		}
	}

	/// <summary>
	/// Non-object entries are skipped one by one here, while actors convert every entry regardless
	/// of its type.
	/// </summary>
	private static void ParseParticles(JSONObject jsParticles)
	{
		if (!FIsObject(jsParticles)) { return; }
		foreach (var key in jsParticles.keys)
		{
			JSONObject psysdata = jsParticles[key];
			if (psysdata.type == JSONObject.Type.OBJECT)
			{

				MParticleSystem psys = new MParticleSystem(key, psysdata.ToDictionary());
				if (s_fOverwriteOk)
					particles[key] = psys;
				else
					particles.Add(key, psys);
			}
		}
	}

	private static void ParseProjectiles(JSONObject jsProjectiles)
	{
		if (!FIsObject(jsProjectiles)) { return; }
		foreach (var key in jsProjectiles.keys)
		{
			JSONObject projectiledata = jsProjectiles[key];
			if (projectiledata.type == JSONObject.Type.OBJECT)
			{

				var projectile = new MProjectile(key, projectiledata.ToDictionary());
				if (s_fOverwriteOk)
					projectiles[key] = projectile;
				else
					projectiles.Add(key, projectile);
			}
		}
	}

	/// <summary>
	/// Unlike the other parsers, no object check is made here before the section is handed on.
	/// </summary>
	private static void ParseAliases(JSONObject jsAliases)
	{
		MAliases.Consume(jsAliases);
	}

	/// <summary>
	/// Each string value is script text. ScriptParser returns a map from node name to command lists
	/// of string arguments, plus per-node line maps. The result is rebuilt as JSON, so that
	/// ParseScripts handles text and JSON scripts the same way. For example, a node "start" holding
	/// one command of two arguments becomes {"start":[[a,b]]}. Non-string values and text the
	/// parser rejects (null result) are skipped.
	/// </summary>
	private static void ParseRawScripts(JSONObject jsScriptsRaw)
	{
		if (!FIsObject(jsScriptsRaw)) { return; }
		JSONObject jsScripts = JSONObject.Create(JSONObject.Type.OBJECT);
		var xmpStrSakMpIsAriStr = new Dictionary<string, Dictionary<string, Dictionary<int, int>>>();
		foreach (string scriptName in jsScriptsRaw.keys)
		{
			using (new Lc("parsing script ").Add(scriptName))
			{
				JSONObject jsonScriptText = jsScriptsRaw[scriptName];
				if (!jsonScriptText.IsString) { continue; }

				Dictionary<string, Dictionary<int, int>> mpStrskMpIsiLine;
				Dictionary<string, List<List<string>>> script = ScriptParser.MpstrAryaryStrParseScript(jsonScriptText.str, out mpStrskMpIsiLine);
				if (script == null) { continue; }
				var jsStates = JSONObject.Create(JSONObject.Type.OBJECT);
				jsScripts.AddField(scriptName, jsStates);
				foreach (var nodePair in script)
				{
					var jsnode = JSONObject.Create(JSONObject.Type.ARRAY);
					jsStates.AddField(nodePair.Key, jsnode);
					foreach (var cmdlist in nodePair.Value)
					{
						var jsCmdlist = JSONObject.Create(JSONObject.Type.ARRAY);
						jsnode.Add(jsCmdlist);
						foreach (var arg in cmdlist)
						{
							jsCmdlist.Add(arg);
						}
					}
				}
				// Line maps are kept per script name so that ParseScripts can give each command
				// its source line.
				xmpStrSakMpIsAriStr[scriptName] = mpStrskMpIsiLine;
			}
		}

		ParseScripts(jsScripts, xmpStrSakMpIsAriStr);
	}

	/// <summary>
	/// Compiles one script from text and stores it under strId, replacing any existing script,
	/// because overwrite is forced on. The previous flag is restored in finally. It returns false
	/// when ScriptParser rejects the text. No line map is passed on, and exceptions from
	/// ParseScripts reach the caller.
	/// </summary>
	public static bool FTryParseAndLoadScript(string strId, string strCode)
	{
		bool fOldOverwriteSetting = s_fOverwriteOk;
		try
		{
			Dictionary<string, Dictionary<int, int>> mpStrskMpIsiLine;
			Dictionary<string, List<List<string>>> script = ScriptParser.MpstrAryaryStrParseScript(strCode, out mpStrskMpIsiLine);
			if (script == null) { return false; }
			var jsAllScripts = JSONObject.Create(JSONObject.Type.OBJECT);
			var jsStates = JSONObject.Create(JSONObject.Type.OBJECT);
			jsAllScripts.AddField(strId, jsStates);
			foreach (var nodePair in script)
			{
				var jsnode = JSONObject.Create(JSONObject.Type.ARRAY);
				jsStates.AddField(nodePair.Key, jsnode);
				foreach (var cmdlist in nodePair.Value)
				{
					var jsCmdlist = JSONObject.Create(JSONObject.Type.ARRAY);
					jsnode.Add(jsCmdlist);
					foreach (var arg in cmdlist)
					{
						jsCmdlist.Add(arg);
					}
				}
			}

			s_fOverwriteOk = true;
			ParseScripts(jsAllScripts);
		}
		finally
		{
			s_fOverwriteOk = fOldOverwriteSetting;
		}

		return true;
	}

	/// <summary>
	/// Decides whether a repeated name replaces an entry or makes Dictionary.Add throw.
	/// </summary>
	private static bool s_fOverwriteOk = false;
	/// Assumption is that all scripts are named.
	private static void ParseScripts(JSONObject jsScripts, Dictionary<string, Dictionary<string, Dictionary<int, int>>> mpStrscriptMpstrscriptMpisjoNline = null)
	{
		if (!FIsObject(jsScripts)) { return; }
		foreach (string scriptName in jsScripts.keys)
		{
			using (new Lc("loading script ").Add(scriptName))
			{
				JSONObject jsonScript = jsScripts[scriptName];
				Dictionary<string, Dictionary<int, int>> jssript_mpjsonScriptjsonnode_mpijsoLine = null;
				if (mpStrscriptMpstrscriptMpisjoNline != null)
				{
					mpStrscriptMpstrscriptMpisjoNline.TryGetValue(scriptName, out jssript_mpjsonScriptjsonnode_mpijsoLine);
				}
				MScript script;

				// An array value is a script with a single argument-less state named "start".
				if (jsonScript.IsArray)
				{
					// shortcut for unnamed nodes
					script = new MScript(scriptName);
					var started = script.NewState((speedstr)"start", null);
					if (!FTryParseScriptState(scriptName, started, jsonScript))
					{
						continue;
					}

				}
				else if (jsonScript.keys != null)
				{
					// normal full script syntax
					script = new MScript(scriptName);
					foreach (string node in jsonScript.keys)
					{
						using (new Lc("loading node ").Add(node))
						{
							JSONObject jsstateArgs = jsonScript[node];
							// Node values without a list, such as strings or numbers, are skipped.
							if (jsstateArgs == null || jsstateArgs.list == null) { continue; }
							Dictionary<int, int> jssate_mpjsonnodeiNline = null;
							if (jssript_mpjsonScriptjsonnode_mpijsoLine != null)
							{
								jssript_mpjsonScriptjsonnode_mpijsoLine.TryGetValue(node, out jssate_mpjsonnodeiNline);
							}
							string strName = node;
							string[] LArgsName = null;
							// Splits a key like "attack(a, b)" into the name "attack" and its
							// argument names. With no '(' after the first character, or no ')'
							// after it, the whole key is the name. For "hit()" the name becomes
							// "hit" and the arguments stay null, because the text between the
							// brackets is empty.
							int iClose = node.IndexOf('(');
							if (iClose > 0)
							{
								int iLastClose = node.LastIndexOf(')');
								if (iLastClose > iClose)
								{
									string strArgs = node.Substring(iClose + 1, iLastClose - iClose - 1);
									speedstr[] aryStrArgName;
									if (!string.IsNullOrEmpty(strArgs) &&
										Arguments.FTrySplitArgs(strArgs, out aryStrArgName, ArgumentsStyle.Deluxe))
									{
										LArgsName = new string[aryStrArgName.Length];
										for (int i = 0; i < LArgsName.Length; ++i)
										{
											LArgsName[i] = aryStrArgName[i];
										}
									}
									strName = node.Substring(0, iClose).Trim();
								}
							}



							var state = script.NewState(strName, LArgsName);
							FTryParseScriptState(scriptName, state, jsstateArgs, jssate_mpjsonnodeiNline);
						}
					}
				}
				else
				{
					// Values that are neither an array nor an object are skipped, and no script is
					// stored for them.
					continue;
				}

				if (s_fOverwriteOk)
					scripts[scriptName] = script;
				else
					scripts.Add(scriptName, script);
			}
		}
	}

	/// <summary>
	/// One open block on the nesting stack: the command that owns it, and whether commands now go
	/// to its else branch.
	/// </summary>
	private struct ConditionalBlock
	{
		public MCommand cmd;
		public bool haveElse;
	}

	/// <summary>
	/// Walks the command lists in order. The first element is the op name and the rest are
	/// arguments. A command goes into the block on top of the stack instead of the state. FI and
	/// ROF close the top block, and ELSE switches it to its else branch. These three make no
	/// command, and on an empty stack they are ignored. Empty lists are skipped, and an empty or
	/// missing name stops reading the rest of the state. Line numbers are looked up by command
	/// index.
	/// </summary>
	private static bool FTryParseScriptState(string strScript, MScript.State state, JSONObject jState, Dictionary<int, int> mpIjsoNline = null)
	{
		Stack<ConditionalBlock> aryConditional = new Stack<ConditionalBlock>();


		for (int iCommand = 0; iCommand < jState.list.Count; ++iCommand)
		{
			JSONObject cmdata = jState.list[iCommand];
			if (cmdata.list == null || cmdata.list.Count == 0) { continue; }
			// first element of each cmdata list is the command name
			string strName = cmdata.list[0].str;
			if (string.IsNullOrEmpty(strName))
			{
				break;
			}

			MCommand.Op command = MCommand.StringToOp(strName, true);
			switch (command)
			{
				case MCommand.Op.FI:
					if (aryConditional.Count > 0)
					{
						aryConditional.Pop();
					}
					continue;
				case MCommand.Op.ELSE:
					if (aryConditional.Count > 0)
					{
						var conditional = aryConditional.Pop();
						conditional.haveElse = true;
						aryConditional.Push(conditional);
					}
					continue;
				case MCommand.Op.ROF:
					if (aryConditional.Count > 0)
					{
						aryConditional.Pop();
					}
					continue;

				default:
					break;
			}

			MCommand.Op cmdOp = command;
			// An ELSEIF becomes an IF placed in the else branch of the current IF, and then takes
			// over that stack entry. For IF a, x, ELSEIF b, y, FI: x goes into a's then-branch, IF
			// b into a's else-branch and y into b's then-branch. The single FI closes the whole
			// chain.
			if (cmdOp == MCommand.Op.ELSEIF)
			{
				cmdOp = MCommand.Op.IF;
			}
			MCommand cmd = new MCommand(cmdOp);
			if (mpIjsoNline != null &&
				mpIjsoNline.TryGetValue(iCommand, out int iLine))
			{
				cmd.lineNumber = iLine;
			}
			// Numbers are stored as the text of their float value, and booleans as "1" or "0".
			// Other element kinds, such as null, objects or arrays, are dropped.
			for (int i = 1; i < cmdata.list.Count; ++i)
			{
				if (cmdata.list[i].IsString)
				{
					cmd.AddArg(cmdata.list[i].str);
				}
				else if (cmdata.list[i].IsNumber)
				{
					cmd.AddArg(cmdata.list[i].f.ToString());
				}
				else if (cmdata.list[i].IsBool)
				{
					cmd.AddArg(cmdata.list[i].b ? "1" : "0");
				}
			}

			if (aryConditional.Count > 0)
			{
				var cond2 = aryConditional.Pop();
				switch (cond2.cmd.op)
				{
					case MCommand.Op.IF:
						if (command == MCommand.Op.ELSEIF)
						{
							cond2.haveElse = true;
						}
						if (cond2.haveElse)
						{
							cond2.cmd.AddCommandElse(cmd);
						}
						else
						{
							cond2.cmd.AddCommand(cmd);
						}
						if (command == MCommand.Op.ELSEIF)
						{
							cond2.cmd = cmd;
							cond2.haveElse = false;
						}
						aryConditional.Push(cond2);
						break;
					case MCommand.Op.FOR:
						cond2.cmd.AddCommand(cmd);
						aryConditional.Push(cond2);
						break;
					case MCommand.Op.FOREACH:
						cond2.cmd.AddCommand(cmd);
						aryConditional.Push(cond2);
						break;
					case MCommand.Op.SWITCH:
					case MCommand.Op.CASE:
					case MCommand.Op.DEFAULT:
						cond2.cmd.AddCommand(cmd);
						aryConditional.Push(cond2);
						break;
					// These blocks are not pushed back, so each one takes exactly the next command
					// and then closes. In QUEUE, x, y: x goes into the QUEUE, and y goes to
					// whatever block or state was open before it.
					case MCommand.Op.QUEUE:
					case MCommand.Op.QUEUEBEAT:
					case MCommand.Op.ASIDE:
					case MCommand.Op.ASIDEBEAT:
					case MCommand.Op.ASIDEWAIT:
						cond2.cmd.AddCommand(cmd);
						break;
					default:
						state.AddCommand(cmd);
						break;
				}
			}
			else
			{
				state.AddCommand(cmd);
			}

			// look for things like IF, FOREACH, and FOR. Once we encounter open curly, everything gets piped to that instruction
			switch (command)
			{
				case MCommand.Op.IF:
				case MCommand.Op.FOR:
				case MCommand.Op.FOREACH:
				case MCommand.Op.SWITCH:
				case MCommand.Op.CASE:
				case MCommand.Op.DEFAULT:
				case MCommand.Op.QUEUE:
				case MCommand.Op.QUEUEBEAT:
				case MCommand.Op.ASIDE:
				case MCommand.Op.ASIDEBEAT:
				case MCommand.Op.ASIDEWAIT:
					var opdata = new ConditionalBlock
					{
						cmd = cmd,
						haveElse = false
					};
					aryConditional.Push(opdata);
					break;
				default:
					break;
			}
		}

		// Blocks still open at the end are discarded. The commands already attached to them stay.
		while (aryConditional.Count > 0)
		{
			aryConditional.Pop();
		}
		return true;
	}



	/// <summary>
	/// Skills and waas follow the same pattern as actors. With overwrite off, a repeated name ends
	/// the section at that entry.
	/// </summary>
	private static void ParseSkills(JSONObject jsSkills)
	{
		if (!FIsObject(jsSkills)) { return; }
		foreach (var key in jsSkills.keys)
		{
			JSONObject skilldata = jsSkills[key];
			MSkill mSkill = new MSkill(key, skilldata);
			if (s_fOverwriteOk)
				skills[key] = mSkill;
			else
				skills.Add(key, mSkill);
		}
	}

	private static void ParseWaas(JSONObject jsWaas)
	{
		if (!FIsObject(jsWaas)) { return; }
		foreach (var key in jsWaas.keys)
		{
			JSONObject waadata = jsWaas[key];
			MWaa mWaa = new MWaa(key, waadata);
			if (s_fOverwriteOk)
				waas[key] = mWaa;
			else
				waas.Add(key, mWaa);
		}
	}

	#endregion

	/// <summary>
	/// Merged JSON waiting between ReadJson and ParseJson. It is null when nothing is staged.
	/// </summary>
	static JSONObject s_jsoTemp = null;
}
