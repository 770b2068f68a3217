/*
 * Runs script commands and resolves script variable names against a stack of evaluation contexts.
 * Contexts are pushed and popped on a static stack, and every static accessor works on whichever
 * context is on top at the time of the call. A dotted key is first alias-translated at its head,
 * then walked segment by segment from a root object that checks the active context's namespaces
 * before built-in roots and type resolvers; the leaf name is then read or written on the object
 * found, with the player as the fallback. CommandCallback applies one parsed command to the game
 * world after the script's handler has declined it. Clones share namespace objects and root thread
 * ids so aside queues can later rendezvous with their origin.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;

// defines an execution context and namespace domain for MScript script execution
// contexts are pushed and popped
// names are resolved according to the namespaces of active contexts

public class MEvalContext
{
	public delegate bool HandleCommand(MEvalContext ectx, MCommand cmd);

	//----------------------------------------------------------------------------------------------------------------------------
	// stack APIs

	[System.Diagnostics.Conditional("PROFILE_EVAL_CONTEXT")]
	static void ProfBegin(string str) { }

	/// <summary>
	/// The Conditional attribute makes the compiler drop every call to this and to ProfBegin,
	/// including evaluation of the arguments, unless PROFILE_EVAL_CONTEXT is defined for the build.
	/// </summary>
	[System.Diagnostics.Conditional("PROFILE_EVAL_CONTEXT")]
	static void ProfEnd() { }

	/// <summary>
	/// The stack is created lazily on the first push, so Pop and instance must tolerate a null
	/// stack as well as an empty one.
	/// </summary>
	public static void Push(MEvalContext ectx)
	{
		if (s_stackEctx == null)
			s_stackEctx = new Stack<MEvalContext>();
		s_stackEctx.Push(ectx);
	}

	/// <summary>
	/// Returns null instead of throwing when nothing has been pushed, so an unbalanced Pop is
	/// silent.
	/// </summary>
	public static MEvalContext Pop()
	{
		if (s_stackEctx == null || s_stackEctx.Count == 0)
			return null;
		return s_stackEctx.Pop();
	}

	/// <summary>
	/// Peeks without removing, so every static get, set and alias call below reads the innermost
	/// pushed context; with no context pushed it yields null and alias and namespace lookups fall
	/// back to the built-in roots.
	/// </summary>
	public static MEvalContext instance
	{
		get
		{
			if (s_stackEctx == null || s_stackEctx.Count == 0)
				return null;
			return s_stackEctx.Peek();
		}
	}

	//----------------------------------------------------------------------------------------------------------------------------
	// static key interface for manipulating single namespace

	public static void AddAlias(string strName, string strValue)
	{
		// Aliases land on the top context only; with nothing pushed the alias is dropped without
		// an error.
		var ectx = instance;
		if (ectx == null)
			return;
		ectx.AddAliasInternal(strName, strValue);
	}

	public static void RemoveAlias(string strName)
	{
		var ectx = instance;
		if (ectx == null)
			return;
		ectx.RemoveAliasInternal(strName);
	}

	/// <summary>
	/// Convenience overload for callers that want the leaf key as a plain string; it forwards to
	/// the speedstr overload and converts the result.
	/// </summary>
	public static MData ResolveContext(speedstr strKey, out string strKeyOut, bool fWarnIfNotFound)
	{
		speedstr strKeyOut2;
		var data = ResolveContext(strKey, out strKeyOut2, fWarnIfNotFound);
		strKeyOut = strKeyOut2;
		return data;
	}

	/// <summary>
	/// Maps a type prefix such as the part before the colon in "actor:bob" to a resolver object;
	/// both singular and plural spellings are accepted, and unknown types are passed on to
	/// ModelManager.
	/// </summary>
	static MData DataGetTypeResolver(speedstr strType)
	{
		// special case for waa subdata
		if (strType == "element" || strType == "elements")
		{
			// Element lookups need a loaded world, so this returns null when none is present,
			// which makes the caller report failure.
			if (Waa.instance == null || Waa.instance.waa == null)
				return null;
			return Waa.instance.waa.ResolveSubData(strType);
		}

		if (strType == "waa" || strType == "waas")
			return s_waares;

		if (strType == "actor" || strType == "actors")
			return s_actorres;

		return ModelManager.DataGetTypeResolver(strType);
	}

	/// <summary>
	/// On any resolution failure the whole original key is handed back unchanged together with the
	/// player, so a bad path such as "nosuch.gold" becomes a lookup of the key "nosuch.gold" on the
	/// player rather than an error.
	/// </summary>
	public static MData ResolveContext(speedstr strKey, out speedstr strKeyOut, bool fWarnIfNotFound)
	{
		MData data;
		if (!FTryResolveContextInternal(strKey, out strKeyOut, out data, fWarnIfNotFound, false))
		{
			strKeyOut = strKey;
			return MPlayer.instance;
		}
		return data;
	}

	/// <summary>
	/// Unlike ResolveContext this also resolves the final segment, so the result is the namespace
	/// object itself and no leaf key remains.
	/// </summary>
	public static bool FTryGetNamespace(speedstr strKey, bool fErrorIfMissing, out MData dataOut)
	{
		speedstr strKey2;
		return FTryResolveContextInternal(strKey, out strKey2, out dataOut, fErrorIfMissing, true);
	}

	/// <summary>
	/// Walks a key such as "actor:bob.hp": an optional type prefix before the colon picks the
	/// starting object, each dot-separated segment then descends through ResolveSubData, and the
	/// remainder is returned as the leaf key. Tracing "player.gold": the loop resolves "player"
	/// from the root, leaving data as the player and strKeyOut as "gold". For "gold" alone nothing
	/// is walked and the root maps to the player.
	/// </summary>
	static bool FTryResolveContextInternal(speedstr strKey, out speedstr strKeyOut, out MData dataOut, bool fErrorIfMissing, bool fIncludeTail)
	{
		MData data = s_dataroot;
		speedstr strKeyRest = strKey;

		var iStart = strKeyRest.IndexOf('.');
		var iColon = strKeyRest.IndexOf(':');

		// translate the root key, if it is set for us
		if (iColon < 0)
		{
			// Only keys without a colon are alias-translated, and only the head segment before the
			// first dot; "foo.bar" with foo aliased to "npc" becomes "npc.bar".
			var ectx = instance;
			if (ectx != null)
			{
				var strHead = iStart >= 0 ? strKeyRest.Substring(0, iStart) : strKeyRest;

				var strHeadTranslated = ectx.StrFromAlias(strHead);
				if (strHead != strHeadTranslated)
				{
					if (iStart < 0)
						strKeyRest = strHeadTranslated;
					else
						strKeyRest = strHeadTranslated + strKey.Substring(iStart);

					// The alias target may itself contain dots or a type prefix, so both positions
					// are recomputed; the translated head is not looked up as an alias again.
					iStart = strKeyRest.IndexOf('.');
					iColon = strKeyRest.IndexOf(':');
				}
			}
		}

		// A colon at index 0 is not treated as a type prefix, so the colon stays part of the key
		// being walked.
		if (iColon > 0)
		{
			// A colon that appears after the first dot, as in "a.b:c", is rejected outright rather
			// than parsed.
			if (iStart > 0 && iColon > iStart)
			{
				dataOut = null;
				strKeyOut = null;
				return false;
			}

			string strType = strKeyRest.Substring(0, iColon);
			var newData = DataGetTypeResolver(strType);

			if (newData == null)
			{
				dataOut = null;
				strKeyOut = null;
				return false;
			}
			data = newData;
			strKeyRest = strKeyRest.Substring(iColon + 1);
			iStart = strKeyRest.IndexOf('.');
		}

		// The test is greater than zero, so a key starting with a dot stops the walk immediately
		// and the dot stays in the leaf key.
		while (iStart > 0)
		{
			var str = strKeyRest.Substring(0, iStart);
			var newData = data.ResolveSubData(str);

			if (newData == null)
			{
				dataOut = null;
				strKeyOut = null;
				return false;
			}

			strKeyRest = strKeyRest.Substring(iStart + 1);
			data = newData;
			iStart = strKeyRest.IndexOf('.');
		}

		// Used by FTryGetNamespace: the last segment must resolve too, so "dialog_state" returns
		// the namespace object and strKeyOut ends up empty.
		if (fIncludeTail)
		{
			var newData = data.ResolveSubData(strKeyRest);
			if (newData == null)
			{
				// Only at the root does a bare name get a second chance through the type
				// resolvers, which is how a namespace named "waas" or "actors" resolves to the
				// resolver objects.
				if (data == s_dataroot)
					newData = DataGetTypeResolver(strKeyRest);

				if (newData == null)
				{
					dataOut = null;
					strKeyOut = null;
					return false;
				}
			}

			data = newData;
			strKeyRest = "";
		}

		// The root itself is never handed out; a path that stays at the root, such as a bare leaf
		// key, reads and writes on the player.
		if (data == null || data == s_dataroot)
			dataOut = MPlayer.instance;
		else
			dataOut = data;

		strKeyOut = strKeyRest;

		return true;
	}

	/// <summary>
	/// Each accessor lets ResolveContext overwrite strKey with the leaf, so
	/// GetString("camera.zoom") calls GetString("zoom") on the camera parameters. A failed path
	/// still returns the player, so these never return a null target.
	/// </summary>
	public static string GetString(speedstr strKey, string strDefault = null, bool fWarnIfNotFound = true)
	{
		return ResolveContext(strKey, out strKey, fWarnIfNotFound).GetString(strKey, strDefault, fWarnIfNotFound);
	}

	public static int GetInt(speedstr strKey, int nDefault = 0, bool fWarnIfNotFound = true)
	{
		return ResolveContext(strKey, out strKey, fWarnIfNotFound).GetInt(strKey, nDefault, fWarnIfNotFound);
	}

	public static bool GetBool(speedstr strKey, bool fDefault = false, bool fWarnIfNotFound = true)
	{
		return ResolveContext(strKey, out strKey, fWarnIfNotFound).GetBool(strKey, fDefault, fWarnIfNotFound);
	}

	/// <summary>
	/// Setters always resolve without warnings; a failed path writes the full key onto the player.
	/// </summary>
	public static void SetString(speedstr strKey, string strValue)
	{
		ResolveContext(strKey, out strKey, false).SetString(strKey, strValue);
	}

	public static void SetInt(speedstr strKey, int nValue)
	{
		ResolveContext(strKey, out strKey, false).SetInt(strKey, nValue);
	}

	public static void SetBool(speedstr strKey, bool fValue)
	{
		ResolveContext(strKey, out strKey, false).SetBool(strKey, fValue);
	}

	public static List<speedstr> GetArray(speedstr strKey)
	{
		return ResolveContext(strKey, out strKey, false).GetArray(strKey);
	}

	public static void SetArray(speedstr strKey, List<speedstr> aryStr)
	{
		ResolveContext(strKey, out strKey, false).SetArray(strKey, aryStr);
	}

	/// <summary>
	/// The warning flag affects only resolution; the removal itself is performed by the resolved
	/// object.
	/// </summary>
	public static bool GetAndRemoveBool(speedstr strKey, bool fDefault, bool fWarnIfNotFound = true)
	{
		return ResolveContext(strKey, out strKey, fWarnIfNotFound).GetAndRemoveBool(strKey, fDefault);
	}

	/// <summary>
	/// HasKey is an alias of FIsSet; both test the leaf on the resolved object, so a failed path
	/// checks the player for the full key.
	/// </summary>
	public static bool FIsSet(speedstr strKey)
	{
		return ResolveContext(strKey, out strKey, false).HasKey(strKey);
	}
	public static bool HasKey(speedstr strKey) { return FIsSet(strKey); }

	public static void RemoveKey(speedstr strKey)
	{
		ResolveContext(strKey, out strKey, false).RemoveKey(strKey);
	}

	//----------------------------------------------------------------------------------------------------------------------------
	// convenient state namespace interface

	public static bool HasState(speedstr strKey)
	{
		// All state helpers target the "dialog_state" namespace as resolved through the top
		// context; if that context has none, resolution falls to ModelManager's type resolver, and
		// a null result makes getters return their defaults and setters do nothing.
		return HasKeyInNamespace("dialog_state", strKey);
	}

	public static void RemoveState(speedstr strKey)
	{
		RemoveKeyInNamespace("dialog_state", strKey);
	}

	public static string GetStateString(speedstr strKey)
	{
		return GetStringInNamespace("dialog_state", strKey);
	}

	public static int GetStateInt(speedstr strKey)
	{
		return GetIntInNamespace("dialog_state", strKey);
	}

	public static bool GetStateBool(speedstr strKey)
	{
		return GetBoolInNamespace("dialog_state", strKey);
	}

	public static List<speedstr> GetStateArray(speedstr strKey)
	{
		return GetArrayInNamespace("dialog_state", strKey);
	}

	public static string GetAndRemoveStateString(speedstr strKey)
	{
		return GetAndRemoveStringInNamespace("dialog_state", strKey);
	}

	public static bool GetAndRemoveStateBool(speedstr strKey)
	{
		return GetAndRemoveBoolInNamespace("dialog_state", strKey);
	}

	public static void SetStateString(speedstr strKey, string strValue)
	{
		SetStringInNamespace("dialog_state", strKey, strValue);
	}

	public static void SetStateInt(speedstr strKey, int nValue)
	{
		SetIntInNamespace("dialog_state", strKey, nValue);
	}

	public static void SetStateBool(speedstr strKey, bool fValue)
	{
		SetBoolInNamespace("dialog_state", strKey, fValue);
	}

	public static void SetStateArray(speedstr strKey, List<speedstr> aryStrValue)
	{
		SetArrayInNamespace("dialog_state", strKey, aryStrValue);
	}

	//----------------------------------------------------------------------------------------------------------------------------
	// convenient namespace interface

	public static bool HasKeyInNamespace(speedstr strNamespace, speedstr strKey)
	{
		// These helpers resolve the namespace as a whole and pass true as the error flag; if it
		// cannot be resolved they return a default (false, 0 or null) instead of falling back to
		// the player.
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return false;

		return data.HasKey(strKey);
	}

	public static void RemoveKeyInNamespace(speedstr strNamespace, speedstr strKey)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return;

		data.RemoveKey(strKey);
	}

	public static string GetStringInNamespace(speedstr strNamespace, speedstr strKey)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return null;

		return data.GetString(strKey, null, false);
	}

	public static int GetIntInNamespace(speedstr strNamespace, speedstr strKey)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return 0;

		return data.GetInt(strKey, 0, false);
	}

	public static bool GetBoolInNamespace(speedstr strNamespace, speedstr strKey)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return false;

		return data.GetBool(strKey, false, false);
	}

	public static List<speedstr> GetArrayInNamespace(speedstr strNamespace, speedstr strKey)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return null;

		return data.GetArray(strKey);
	}

	public static string GetAndRemoveStringInNamespace(speedstr strNamespace, speedstr strKey, string strDefault = null)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return strDefault;

		return data.GetAndRemoveString(strKey, strDefault);
	}

	public static bool GetAndRemoveBoolInNamespace(speedstr strNamespace, speedstr strKey, bool fDefault = false)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return fDefault;

		return data.GetAndRemoveBool(strKey, fDefault);
	}

	public static void SetStringInNamespace(speedstr strNamespace, speedstr strKey, string strValue)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return;

		data.SetString(strKey, strValue);
	}

	public static void SetIntInNamespace(speedstr strNamespace, speedstr strKey, int nValue)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return;

		data.SetInt(strKey, nValue);
	}

	public static void SetBoolInNamespace(speedstr strNamespace, speedstr strKey, bool fValue)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return;

		data.SetBool(strKey, fValue);
	}

	public static void SetArrayInNamespace(speedstr strNamespace, speedstr strKey, List<speedstr> aryStr)
	{
		MData data;
		if (!FTryGetNamespace(strNamespace, true, out data))
			return;

		data.SetArray(strKey, aryStr);
	}

	//----------------------------------------------------------------------------------------------------------------------------
	// script return value

	public static void PushReturn(string strReturn)
	{
		// A single slot, not a stack: a second push before a pop overwrites the first value.
		s_strReturn = strReturn;
	}

	public static string StrPopReturn()
	{
		// Clears the slot after reading, so a second pop without a new push returns null.
		string strRet = s_strReturn;
		s_strReturn = null;
		return strRet;
	}

	//----------------------------------------------------------------------------------------------------------------------------

	public MEvalContext ectxQueue { get { return this; } }

	//----------------------------------------------------------------------------------------------------------------------------
	// script flags to retain root triggers after script completion

	public void SetFlag(ScriptRunFlags srf, bool fOn)
	{
		// Bitwise set or clear; with RetainRoot already set, SetFlag(NoExit, true) leaves both
		// set, and SetFlag(RetainRoot, false) then leaves only NoExit.
		if (fOn)
			m_srf |= srf;
		else
			m_srf &= ~srf;
	}

	/// <summary>
	/// Each property tests one bit of m_srf; a context created with IncrementRunCount | NoExit
	/// reports true for exactly those two.
	/// </summary>
	public bool reloadWaaAfter						{ get { return (m_srf & ScriptRunFlags.RefreshWaa) != 0; } }
	public bool incrementScriptsRunCount			{ get { return (m_srf & ScriptRunFlags.IncrementRunCount) != 0; } }
	public bool noExit								{ get { return (m_srf & ScriptRunFlags.NoExit) != 0; } }
	public bool missingStatesOk						{ get { return (m_srf & ScriptRunFlags.MissingStatesOk) != 0; } }
	public bool isNotImportant						{ get { return (m_srf & ScriptRunFlags.IsNotImportant) != 0; } }
	/// <summary>
	/// Enum.HasFlag gives the same answer as the bit tests above for a single flag.
	/// </summary>
	public bool retainRoot							{ get { return m_srf.HasFlag(ScriptRunFlags.RetainRoot); } }

	//----------------------------------------------------------------------------------------------------------------------------

	public uint uid { get; private set; }
	public uint rootThreadUid { get; private set; } // same as uid in normal contexts. in an "aside" context, this is the uid of the originating context.
	public string description { get {
		// The constructor always stores a non-empty purpose, so this yields the form "intro (7)",
		// or "<unknown> (7)" for a context built with no purpose.
		if (!string.IsNullOrEmpty(m_strDesc))
			return m_strDesc + " (" + uid.ToString() + ")";
		return uid.ToString();
	}}

	public MEvalContext(string strPurpose, ScriptRunFlags srf = ScriptRunFlags.None)
	{
		// Ids come from a static counter starting at 1, so 0 stays free for UID_INVALID; a fresh
		// context is its own root thread.
		uid = s_uidNext++;
		rootThreadUid = uid;

		// Clone passes null here, so every clone is described as "<unknown>".
		m_strDesc = string.IsNullOrEmpty(strPurpose) ? "<unknown>" : strPurpose;
		m_srf = srf;
	}

	public void Reset()
	{
		// The dialog_state object survives a reset emptied, while every other namespace is
		// dropped.
		if (m_mpStrNamespaceData != null)
		{
			MData mDataState;
			// The same object is put back rather than a new one, so clones that share it also see
			// their state cleared.
			m_mpStrNamespaceData.TryGetValue("dialog_state", out mDataState);
			m_mpStrNamespaceData.Clear();
			if (mDataState != null)
			{
				mDataState.Clear();
				m_mpStrNamespaceData["dialog_state"] = mDataState;
			}
		}

		// Aliases are cleared too, but flags, uid, root uid and the handler are kept.
		if (m_mpStrStrAlias != null)
			m_mpStrStrAlias.Clear();
	}

	public void AddAliasInternal(speedstr strName, string strTarget)
	{
		// An empty name is ignored.
		if (string.IsNullOrEmpty(strName))
			return;

		// An empty target means the same as removing the alias.
		if (string.IsNullOrEmpty(strTarget))
		{
			RemoveAliasInternal(strName);
			return;
		}

		if (m_mpStrStrAlias == null)
			m_mpStrStrAlias = new Dictionary<speedstr, string>();
		m_mpStrStrAlias[strName] = strTarget;
	}

	public void RemoveAliasInternal(speedstr strName)
	{
		if (!speedstr.IsNullOrEmpty(strName) && m_mpStrStrAlias != null)
			m_mpStrStrAlias.Remove(strName);
	}

	/// <summary>
	/// Returns the input unchanged when there is no alias table, no matching entry or an empty
	/// name, so callers can always use the result.
	/// </summary>
	speedstr StrFromAlias(speedstr str)
	{
		if (m_mpStrStrAlias == null || speedstr.IsNullOrEmpty(str))
			return str;

		string strTo;
		if (!m_mpStrStrAlias.TryGetValue(str, out strTo))
			return str;

		return strTo;
	}

	public MEvalContext Clone()
	{
		// The clone gets a new uid but keeps the flags, the call infos and the root thread uid, so
		// it counts as the same thread for rendezvous purposes.
		var ectx = new MEvalContext(null, m_srf);

		if (m_mpStrNamespaceData != null)
		{
			// AddNamespace stores the same MData references, so the clone and the original read
			// and write one shared set of namespace objects.
			foreach (var kv in m_mpStrNamespaceData)
				ectx.AddNamespace(kv.Key, kv.Value);
		}

		if (m_mpStrStrAlias != null)
		{
			foreach (var kv in m_mpStrStrAlias)
				ectx.AddAliasInternal(kv.Key, kv.Value);
		}

		// Assigned after the constructor, which had set rootThreadUid to the clone's own uid.
		ectx.rootThreadUid = this.rootThreadUid;
		ectx.sciRoot = this.sciRoot;
		ectx.sciContext = this.sciContext;

		return ectx;
	}

	public MEvalContext CloneAside()
	{
		var ectx = this.Clone();
		// Clone leaves the handler null; an aside copy keeps it so its queued commands still get
		// the handler's first chance in CommandCallback.
		ectx.scriptHandler = this.scriptHandler;

		return ectx;
	}

	//----------------------------------------------------------------------------------------------------------------------------
	// namespaces

	public void AddNamespace(speedstr strName, MData data)
	{
		// Replaces any existing namespace of the same name.
		if (m_mpStrNamespaceData == null)
			m_mpStrNamespaceData = new Dictionary<speedstr, MData>();

		m_mpStrNamespaceData[strName] = data;
	}

	public void RemoveNamespace(speedstr strName)
	{
		if (m_mpStrNamespaceData != null)
			m_mpStrNamespaceData.Remove(strName);
	}

	public MData GetNamespace(speedstr strName)
	{
		// Returns null for an empty name, an unknown name, or when no namespace was ever added.
		if (speedstr.IsNullOrEmpty(strName))
			return null;

		MData data;
		if (m_mpStrNamespaceData != null && m_mpStrNamespaceData.TryGetValue(strName, out data))
			return data;

		return null;
	}

	public MData EnsureNamespace(speedstr strName)
	{
		var data = GetNamespace(strName);
		if (data != null)
			return data;

		// Creates the namespace on first use as a FLAGS-category MData with removeZeroes turned
		// off, and registers it so later GetNamespace calls find the same object.
		data = new MData(MData.Category.FLAGS, strName);
		data.removeZeroes = false;
		AddNamespace(strName, data);
		return data;
	}

	//----------------------------------------------------------------------------------------------------------------------------
	// convenient state namespace interface

	public void RemoveStateInstance(speedstr strKey)
	{
		// Unlike the static RemoveState, this acts on this context even when it is not on top of
		// the stack, and does nothing if it has no state namespace.
		var dstate = GetNamespace("dialog_state");
		if (dstate != null)
			dstate.RemoveKey(strKey);
	}

	public void SetState(speedstr strKey, speedstr strValue)
	{
		// EnsureNamespace guarantees the following GetNamespace returns non-null, so the state
		// setters never create a second object.
		EnsureNamespace("dialog_state");
		GetNamespace("dialog_state").SetString(strKey, strValue);
	}

	public void SetState(speedstr strKey, int nValue)
	{
		EnsureNamespace("dialog_state");
		GetNamespace("dialog_state").SetInt(strKey, nValue);
	}

	public void SetState(speedstr strKey, bool fValue)
	{
		EnsureNamespace("dialog_state");
		GetNamespace("dialog_state").SetBool(strKey, fValue);
	}

	public void SetState(speedstr strKey, List<speedstr> aryStrValue)
	{
		EnsureNamespace("dialog_state");
		GetNamespace("dialog_state").SetArray(strKey, aryStrValue);
	}

	//----------------------------------------------------------------------------------------------------------------------------

	public bool FIsActiveHandler()
	{
		// True only while a handler is attached and reports this context as running.
		if (scriptHandler == null)
			return false;

		if (!scriptHandler.IsRunning(this))
			return false;

		return true;
	}

	//----------------------------------------------------------------------------------------------------------------------------

	void AddActor(MCommand cmd, string strId, string strActor, int x, int z)
	{
		// Unknown actor names are ignored. The element is built from actor.data.Clone(), has cold
		// storage resolved and its marker removed, then gets its id, position and the flags set
		// below.
		var actor = ModelManager.GetActor(strActor);
		if (actor == null)
			return;

		var waa = Waa.instance.waa;
		if (waa == null)
			return;

		var e = new MWaa.MElement(actor.data.Clone(), waa.id);
		e = Waa.MeleResolveColdStorage(e);
		e.RemoveKey("coldstorage");

		e.SetId(strId);
		e.SetBool("isactor", true);
		e.SetInt("x", x);
		e.SetInt("z", z);

		e.SetBool("__forceshootable", true);
		e.SetBool("noclip", true);

		// Any element already stored under strId is replaced; the caller decides how to refresh
		// the world afterwards.
		waa.elements[strId] = e;
	}

	public Element ElementFind(speedstr strId)
	{
		if (Waa.instance == null)
			return null;

		// The id is alias-translated with this context's aliases, while the fallback namespace
		// lookup below resolves through the top context.
		strId = StrFromAlias(strId);

		var e = Waa.instance.ElementForId(strId);
		if (e != null)
		{
			// An element found by direct id whose condition is false is reported as missing, with
			// no fallback to the namespace path.
			if (!e.condition)
				return null;
			return e;
		}

		// A namespace holding an element counts only if its category is WAA_ELEMENT; its id is
		// then looked up again in the world.
		MData d;
		if (!FTryGetNamespace(strId, false, out d))
			return null;

		if (d.category != MData.Category.WAA_ELEMENT)
			return null;

		e = Waa.instance.ElementForId(d.id);
		if (e == null || !e.condition)
			return null;

		return e;
	}

	MWaa.MElement MelementFind(speedstr strId)
	{
		// Same lookup order as ElementFind, but returns the element data and does not check its
		// condition, so it also finds elements that are currently hidden.
		if (Waa.instance == null)
			return null;

		var waa = Waa.instance.waa;
		if (waa == null)
			return null;

		strId = StrFromAlias(strId);

		var e = waa.ElementForId(strId);
		if (e != null)
			return e;

		MData d;
		if (!FTryGetNamespace(strId, false, out d))
			return null;

		if (d.category != MData.Category.WAA_ELEMENT)
			return null;

		// The namespace path returns the data object itself, cast to the element type, rather than
		// a fresh lookup by id.
		e = d as MWaa.MElement;
		return e;
	}

	//----------------------------------------------------------------------------------------------------------------------------

	public void CommandCallback(MCommand cmd)
	{
		// Popup scripts are treated differently in several cases below: sounds, sound sequences
		// and rumble depend on this flag.
		bool fIsPopup = false;
		if (scriptHandler != null && scriptHandler.stype == ScriptType.Popup)
			fIsPopup = true;

		// The command sound plays before the handler is consulted, so it plays even when the
		// handler consumes the command.
		SoundPlayer.instance.PlayCommandSound(cmd.op, fIsPopup);

		// give the script's handler a chance to handle it first
		if (scriptHandler != null && scriptHandler.OnCommand(this, cmd))
			return;

		// Cases that jump to default just break, so bad arguments or missing targets make a
		// command a silent no-op.
		switch (cmd.op)
		{
		case MCommand.Op.CREATENEWCHARACTER:
			MPlayer.instance.Clear();
			break;

		case MCommand.Op.SAVE:
		{
			string strNameInMemo = null;
			// Without arguments the save name is null; otherwise the text from the first argument
			// onward is taken via StrArgRest.
			if (cmd.argCount > 0)
				strNameInMemo = cmd.StrArgRest(0);

			SavedGame.Save(strNameInMemo);
			break;
		}

		case MCommand.Op.CONTINUELASTSAVE:
		{
			// Pushes a zero-delay state wrapping the load instead of loading inline.
			GameStateMachine.Push(new DelayState(new LoadLastSavedState(), 0f, true));
			break;
		}

		case MCommand.Op.EXITTOTITLE:
			SWOLE.instance.ReturnToTitle(true);
			break;

		case MCommand.Op.QUITGAME:
			SWOLE.QuitGameFromScript();
			break;

		case MCommand.Op.BUYDLC:
			SWOLE.BuyDlc();
			break;

		case MCommand.Op.CONSUME:
		{
			// Removes one of the item whose id is on the script-context namespace; without that
			// namespace nothing happens.
			var d = GetNamespace(ScriptContext.KEY_SCRIPT_CONTEXT_DATA);
			if (d != null)
				MPlayer.instance.RemoveItem(d.id, 1);
			break;
		}
	
		case MCommand.Op.MARKUSED:
		{
			var d = GetNamespace(ScriptContext.KEY_SCRIPT_CONTEXT_DATA);
			if (d != null)
			{
				var waa = Waa.instance != null ? Waa.instance.waa : null;
				// Outside a loaded world the mark is recorded with an empty world id.
				string strWaa = (waa != null) ? waa.id : "";
				MPlayer.instance.MarkUsed(strWaa, d.id);
			}
			break;
		}

		case MCommand.Op.SOUND:
		case MCommand.Op.PLAYSOUND:
		case MCommand.Op.PLAYSOUNDLOCAL:
		{
			// Argument layout is [element] name [volume] [pitch or "music"] [x y z];
			// PLAYSOUNDLOCAL needs the element plus a name, the others only a name.
			if (cmd.op == MCommand.Op.PLAYSOUNDLOCAL && cmd.argCount < 2)
				goto default;
			if (cmd.argCount < 1)
				goto default;

			int i = 0;

			speedstr strElementId = null;
			if (cmd.op == MCommand.Op.PLAYSOUNDLOCAL)
			{
				strElementId = cmd.StrArg(i);
				i++;
			}

			speedstr strName = cmd.StrArg(i);
			i++;

			float fVol = 1f;
			float flPitch = 1f;
			var fBgm = false;

			if (i < cmd.argCount)
			{
				// An empty volume argument keeps 1; otherwise the percent is scaled, so 50 gives
				// 0.5, and a zero volume skips the sound and the rumble.
				if (!string.IsNullOrEmpty(cmd.StrArg(i)))
				{
					fVol = cmd.NArg(i) * 0.01f;
					if (fVol < 0.00001f)
						goto default;
				}
				i++;
			}

			if (i < cmd.argCount)
			{
				var strPitch = cmd.StrArg(i);
				if (!string.IsNullOrEmpty(strPitch))
				{
					// The literal "music" in the pitch slot routes the sound to the music player
					// and leaves pitch at 1; "200" would give pitch 2.
					if (strPitch == "music")
					{
						fBgm = true;
					}
					else
					{
						flPitch = cmd.NArg(i) * 0.01f;
						if (flPitch < 0.0001f)
							goto default;
					}
				}
				i++;
			}

			// int.MinValue is passed for every coordinate that is not given.
			int x = int.MinValue;
			int y = int.MinValue;
			int z = int.MinValue;

			if (i < cmd.argCount) { x = cmd.NArg(i); i++; }
			if (i < cmd.argCount) { y = cmd.NArg(i); i++; }
			if (i < cmd.argCount) { z = cmd.NArg(i); i++; }

			// A local sound needs a visible element with a body builder; otherwise nothing plays.
			if (cmd.op == MCommand.Op.PLAYSOUNDLOCAL)
			{
				var el = ElementFind(strElementId);
				if (el == null)
					goto default;
				var bb = el.bodybuilder;
				if (bb == null)
					goto default;
				bb.PlaySound(strName, fVol, flPitch, x, y, z);
			}
			else if (fBgm)
			{
				SoundPlayer.instance.PlaySoundMusic(strName, fVol, flPitch, x, y, z);
			}
			else
			{
				SoundPlayer.instance.PlaySound(strName, fVol, flPitch, x, y, z);
			}
			// Rumble runs for every sound that reached this point, including music.
			Rumble.PlayRumbleForSound(strName, fIsPopup);
			break;
		}

		case MCommand.Op.PLAYSOUNDS:
		{
			// Arguments are a name prefix, a duration read with DtArg, and one or more
			// space-separated name lists; prefix "step_" with "a b" queues "step_a" and "step_b".
			if (cmd.argCount < 3)
				break;

			string strPrefix = cmd.StrArg(0);
			float flt = cmd.DtArg(1);

			var aryStrSounds = new List<string>();
			for (int i = 2; i < cmd.argCount; i++)
			{
				var aryParts = ((string)cmd.StrArg(i)).Split(' ');
				for (int j = 0; j < aryParts.Length; j++)
					aryStrSounds.Add(strPrefix + aryParts[j]);
			}

			bool fLoop = false;
			// The sequence loops only when the command comes from a popup script.
			if (fIsPopup)
				fLoop = true;

			SoundPlayer.instance.PlaySoundSequence(aryStrSounds, flt, fLoop);
			break;
		}

		case MCommand.Op.SETSOUNDPARAM:
		{
			// Fewer than two arguments are rejected; any extra arguments are ignored.
			if (cmd.argCount != 2 && cmd.argCount < 2)
				goto default;
			var strParam = cmd.StrArg(0);
			var nVal = cmd.NArg(1);
			SoundPlayer.SetParameter(strParam, nVal);
			break;
		}

		case MCommand.Op.STOPSOUNDS:
		{
			// With no arguments every element in the current world stops its sounds and then the
			// global player stops too.
			if (cmd.argCount == 0)
			{
				if (Waa.instance != null && Waa.instance.waa != null)
				{
					foreach (speedstr strId in Waa.instance.waa.elements.Keys)
					{
						var str = strId;
						var el = Waa.instance.ElementForId(str);
						if (el != null)
							el.StopSounds();
					}
				}
				SoundPlayer.StopSounds();
			}
			else
			{
				// With arguments only the named elements are stopped; ids that do not resolve are
				// skipped.
				if (Waa.instance == null || Waa.instance.waa == null)
					goto default;
				for (int i = 0; i < cmd.argCount; i++)
				{
					var strElementId = cmd.StrArg(i);
					var element = ElementFind(strElementId);
					if (element != null)
						element.StopSounds();
				}
			}
			break;
		}

		case MCommand.Op.PLAYRUMBLE:
		{
			if (cmd.argCount < 1)
				goto default;
			string strName = cmd.StrArg(0);
			// An explicit second argument is inverted into the local flag; without it popup
			// scripts rumble locally.
			var fLocal = cmd.argCount > 1 ? !cmd.FArg(1) : fIsPopup;
			Rumble.PlayRumbleForName(strName, fLocal);
			break;
		}

		case MCommand.Op.SCREENSHAKE:
		{
			if (Waa.instance == null)
				goto default;

			var camShake = CameraShake.instance;
			if (camShake == null)
				goto default;

			// Defaults are intensity 20 for 0.5 of DtArg's units; a direction string other than
			// the listed ones keeps Anywhere.
			var Direction = ShakeStyle.Anywhere;
			float intensity = 20f;
			float timeShake = .5f;
			if (cmd.argCount > 0) { intensity = cmd.NArg(0); }
			if (cmd.argCount > 1) { timeShake = cmd.DtArg(1); }
			if (cmd.argCount > 2)
			{
				var strDir = cmd.StrArg(2);
				switch (strDir.Trim().ToLower())
				{
				default: break;
				case "anywhere": case "any": break;
				case "horizontal": case "horiz": Direction = ShakeStyle.Horizontal; break;
				case "vertical": case "vert": Direction = ShakeStyle.Vertical; break;
				}
			}
			
			camShake.Shake(intensity, timeShake, Direction);
			break;
		}
		
		case MCommand.Op.DISABLEPLAYERINPUT:
		{
			if (cmd.argCount < 1)
				goto default;
			// Zero or negative durations are ignored and large ones are clamped to the constant
			// before conversion, so 500 becomes 0.5.
			int nMs = cmd.NArg(0);
			if (nMs <= 0)
				goto default;
			if (nMs > Constants.MAX_DISABLEPLAYERINPUT_TIME)
				nMs = Constants.MAX_DISABLEPLAYERINPUT_TIME;
			Controls.PushDisablePlayerKeys(nMs * 0.001f);
			break;
		}

		case MCommand.Op.ANIMATE:
		case MCommand.Op.ANIMATESNAP:
		case MCommand.Op.ANIMATEFORCE:
		{
			if (cmd.argCount < 2 || Waa.instance == null)
				goto default;

			// The element must be visible; the second argument names the animation.
			var strElementId = cmd.StrArg(0);
			var el = ElementFind(strElementId);
			if (el == null)
				goto default;

			string strAni = cmd.argCount < 2 ? null : (string)cmd.StrArg(1);

			var fSnapAtEnd = cmd.op == MCommand.Op.ANIMATESNAP;
			var fForce = cmd.op == MCommand.Op.ANIMATEFORCE;
			var fNotImportant = this.isNotImportant;
			int nKnown = -1;
			float flKnown = -1f;

			// Tokens after the animation are keywords or values: the first non-keyword is parsed
			// as a float into flKnown, the next is evaluated as an expression into nKnown, and
			// later ones are ignored.
			for (int i = 2; i < cmd.argCount; i++)
			{
				string str = cmd.StrArg(i);
				switch (str)
				{
				case "force": fForce = true; break;
				case "snap": fSnapAtEnd = true; break;
				case "notimportant": fNotImportant = true; break;
				default:
					if (flKnown < 0f)
						str.TryParseFloat(out flKnown);
					else if (nKnown < 0)
						nKnown = MExpression.Evaluate(str);
					break;
				}
			}

			var bb = el.bodybuilder;
			if (bb == null)
				goto default;

			// Only queued commands get an event id, so the queue can track completion; immediate
			// commands pass None.
			var eidAnimation = cmd.isQueuified ? ScriptQueue.EidCreate(strAni, el.gameObject.name) : ScriptQueue.EventID.None;
			bb.FTryTriggerAnimation(strAni, eidAnimation, fSnapAtEnd, fForce, fNotImportant, flKnown, nKnown);
			break;
		}

		case MCommand.Op.REFRESHWAA:
		{
			if (Waa.instance == null)
				goto default;

			Waa.instance.UpdateElementsAfterScript();
			break;
		}

		case MCommand.Op.REFRESHELEMENT:
		{
			// Fewer than one argument is rejected; extras are ignored. MelementFind is used, so
			// hidden elements can be refreshed.
			if (cmd.argCount != 1 && cmd.argCount < 1)
				goto default;

			if (Waa.instance == null)
				goto default;

			string strId = cmd.StrArg(0);
			var e = MelementFind(strId);
			if (e == null)
				goto default;

			Waa.instance.UpdateElement(e.id);
			break;
		}

		case MCommand.Op.CHANGEWAAPROPERTY:
		{
			var waa = (Waa.instance != null) ? Waa.instance.waa : null;
			if (waa == null || cmd.argCount < 2)
				goto default;
			// The value is the rest of the command from the second argument on, so it may contain
			// spaces.
			string strKey = cmd.StrArg(0);
			string strValue = cmd.StrArgRest(1);
			waa.SetString(strKey, strValue);
			break;
		}

		case MCommand.Op.CHANGEELEMENTPROPERTY:
		{
			if (cmd.argCount < 3)
				goto default;
			string strElementId = cmd.StrArg(0);
			var element = MelementFind(strElementId);
			if (element == null)
				goto default;
			// Same pattern as the world property: third argument onward becomes the value; the
			// element may be hidden.
			string strKey = cmd.StrArg(1);
			string strValue = cmd.StrArgRest(2);
			element.SetString(strKey, strValue);
			break;
		}

		case MCommand.Op.REMOVEELEMENTPROPERTY:
		{
			if (cmd.argCount < 2)
				goto default;
			string strElementId = cmd.StrArg(0);
			string strKey = cmd.StrArg(1);
			var element = MelementFind(strElementId);
			if (element == null)
				goto default;
			element.RemoveKey(strKey);
			break;
		}

		case MCommand.Op.PULLELEMENT:
		{
			if (cmd.argCount < 2 || Waa.instance == null)
				goto default;

			var waa = Waa.instance.waa;
			if (waa == null)
				goto default;

			// Copies an element from another world by id, optionally overriding x and z from the
			// third and fourth arguments.
			string strWaa = cmd.StrArg(0);
			string strId = cmd.StrArg(1);

			var waa2 = ModelManager.GetWaa(strWaa);
			if (waa2 == null)
				goto default;

			var waaSrc = waa2.ElementForId(strId);
			if (waaSrc == null)
				goto default;

			// The copy is edited and inserted, leaving the source world's element as it was found.
			waaSrc = waaSrc.Clone();

			if (cmd.argCount > 2)
				waaSrc.SetInt("x", cmd.NArg(2));

			if (cmd.argCount > 3)
				waaSrc.SetInt("z", cmd.NArg(3));

			// On an id clash numeric suffixes are tried from 1 to 999: with "door" and "door1"
			// taken the copy becomes "door2"; fFound remains true only if all 999 are taken, which
			// abandons the pull.
			if (waa.ElementForId(waaSrc.id) != null)
			{
				// conflict; pick a new name
				bool fFound = true;
				for (int i = 1; i < 1000; i++)
				{
					var strIdNew = waaSrc.id + i.ToString();
					if (waa.ElementForId(strIdNew) == null)
					{
						fFound = false;
						waaSrc.id = strIdNew;
						waaSrc.SetString("id", strIdNew);
						break;
					}
				}
				if (fFound)
					goto default;
			}

			waa.elements[waaSrc.id] = waaSrc;

			// The final id is written to the top context's dialog_state so the script can find the
			// copy.
			SetStateString("pullelementid", waaSrc.id);

			// The RefreshWaa flag chooses between refreshing the whole world and refreshing just
			// the new element.
			if (this.reloadWaaAfter)
				Waa.instance.UpdateElementsAfterScript();
			else
				Waa.instance.UpdateElement(waaSrc.id);

			break;
		}

		case MCommand.Op.ADDACTOR:
		{
			// Fewer than four arguments are rejected; arguments are id, actor name, x and z.
			if (cmd.argCount != 4 && cmd.argCount < 4)
				goto default;

			speedstr strId = cmd.StrArg(0);
			AddActor(cmd, strId, cmd.StrArg(1), cmd.NArg(2), cmd.NArg(3));

			// The refresh runs even if AddActor returned without adding anything.
			if (this.reloadWaaAfter)
				Waa.instance.UpdateElementsAfterScript();
			else
				Waa.instance.UpdateElement(strId);
			break;
		}

		case MCommand.Op.REPLACEACTOR:
		case MCommand.Op.REMOVEACTOR:
		case MCommand.Op.REMOVEELEMENT:
		{
			if (cmd.argCount < 1)
				goto default;

			// A removal that fails, or an unknown id, abandons the command before any refresh.
			if (Waa.instance.waa == null)
				goto default;

			speedstr strActor = cmd.StrArg(0);

			var e = MelementFind(strActor);
			if (e == null || !Waa.instance.FTryRemoveElement(e.id))
				goto default;

			// Replacement re-adds at the removed element's x and z under the argument text, which
			// differs from e.id when the argument was an alias.
			if (cmd.op == MCommand.Op.REPLACEACTOR && cmd.argCount > 1)
			{
				int x = e.GetInt("x", 0, false);
				int z = e.GetInt("z", 0, false);
				AddActor(cmd, strActor, cmd.StrArg(1), x, z);
			}

			if (this.reloadWaaAfter)
				Waa.instance.UpdateElementsAfterScript();
			else
				Waa.instance.UpdateElement(strActor);
			break;
		}

		case MCommand.Op.MOVE:
		case MCommand.Op.PATH:
		case MCommand.Op.TELEPORT:
		case MCommand.Op.MOVE3D:
		case MCommand.Op.ANIMOVE:
		{
			if (Waa.instance == null)
				goto default;

			// Minimum counts are 3, or 4 for MOVE3D and ANIMOVE; the combined test below rejects
			// only counts under the minimum.
			int cMinArgs = cmd.op == MCommand.Op.MOVE3D || cmd.op == MCommand.Op.ANIMOVE ? 4 : 3;
			int cMaxArgs = cmd.op == MCommand.Op.MOVE3D ? 7 : cmd.op == MCommand.Op.ANIMOVE ? 5 : 6;

			if ((cmd.argCount < cMinArgs || cmd.argCount > cMaxArgs) && cmd.argCount < cMinArgs)
				goto default;

			string strElementId = cmd.StrArg(0);
			var el = ElementFind(strElementId);
			if (el == null)
				goto default;

			var bb = el.bodybuilder;
			if (bb == null)
				goto default;

			int i = 1;

			var v = new Vector3();
			// Arguments are id, x, y (MOVE3D only) and z; "MOVE npc 10 4 200 force" gives v = (10,
			// 0, 6) after the z scaling, speed 200 and force on.
			v.x = cmd.NArg(i++);
			if (cmd.op == MCommand.Op.MOVE3D)
				v.y = cmd.NArg(i++);
			else
				v.y = 0;
			v.z = cmd.NArg(i++) * 1.5f;
			// ANIMOVE never reads a speed and passes -1; the others use -1 only when the argument
			// is absent.
			float flSpeed = cmd.op != MCommand.Op.ANIMOVE && cmd.argCount > i ? cmd.NArg(i++) : -1f;

			bool fForce = false;
			string strFacing = null;
			// Remaining tokens set force when equal to "force"; the first other token becomes the
			// facing and later ones are ignored.
			for (; i < cmd.argCount; i++)
			{
				var str = cmd.StrArg(i);
				if (str == "force")
					fForce = true;
				else if (strFacing == null)
					strFacing = str;
			}

			var eidMovement = cmd.isQueuified ? ScriptQueue.EidCreate("move", el.gameObject.name) : ScriptQueue.EventID.None;
			switch (cmd.op)
			{
			default:
			case MCommand.Op.MOVE:
				bb.MoveTo(v, flSpeed, strFacing, eidMovement, fForce, isNotImportant);
				break;
			case MCommand.Op.PATH:
				bb.PathTo(v, flSpeed, strFacing, eidMovement, fForce, isNotImportant);
				break;
			case MCommand.Op.TELEPORT:
				bb.TeleportTo(v, eidMovement, fForce, isNotImportant);
				break;
			case MCommand.Op.MOVE3D:
				bb.MoveTo3D(v, flSpeed, strFacing, eidMovement, fForce, isNotImportant);
				break;
			case MCommand.Op.ANIMOVE:
				bb.AnimMoveTo(v, strFacing, eidMovement, fForce, isNotImportant);
				break;
			}
			break;
		}

		case MCommand.Op.SHOWCLASSCHOOSER:
		{
			if (SWOLE.instance == null)
				goto default;

			SWOLE.instance.ShowClassChooser();
			break;
		}

		case MCommand.Op.NPCSTORE:
		{
			SWOLE.instance.PushStateByName("store");
			break;
		}

		case MCommand.Op.STARTFIGHT:
		{
			if (cmd.argCount != 2)
				goto default;

			// Requires exactly two arguments, party and encounter.
			string strParty = cmd.StrArg(0);

			string strEncounter = cmd.StrArg(1);
			string strCombatant = sciContext.script;
			// "boss.phase1" splits into combatant "boss" and encounter "phase1"; without a dot
			// after index 0 the combatant is the current script's name.
			int iScript = strEncounter.IndexOf('.');
			if (iScript > 0)
			{
				strCombatant = strEncounter.Substring(0, iScript);
				strEncounter = strEncounter.Substring(iScript + 1);
			}

			GameStateMachine.Push(new DelayState(new CombatState(strParty, strCombatant, strEncounter, strCombatant), 0f, true));
			break;
		}

		case MCommand.Op.ENDFIGHT:
		{
			if (!GameStateMachine.HasState("combat"))
				goto default;

			CombatState.EndFight(cmd.argCount > 0 ? (string)cmd.StrArg(0) : null);
			break;
		}

		case MCommand.Op.QUEUE:
		case MCommand.Op.QUEUEBEAT:
		case MCommand.Op.ASIDE:
		case MCommand.Op.ASIDEBEAT:
		case MCommand.Op.ASIDEWAIT:
		{
			// QUEUE runs the block on this context's queue; ASIDE variants run it on a clone so it
			// proceeds independently.
			var ectxQueue = this;
			switch (cmd.op)
			{
			case MCommand.Op.ASIDE:
			case MCommand.Op.ASIDEBEAT:
				ectxQueue = CloneAside();
				break;

			// The waiting clone becomes its own root thread so the rendezvous below can name it.
			case MCommand.Op.ASIDEWAIT:
				ectxQueue = CloneAside();
				ectxQueue.rootThreadUid = ectxQueue.uid;
				break;
			}

			// BEAT variants start with a beat delay carrying the optional first argument; the
			// others add a delay only when the first argument is a positive duration.
			switch (cmd.op)
			{
			case MCommand.Op.QUEUEBEAT:
			case MCommand.Op.ASIDEBEAT:
			{
				var cmdQueueBeat = new MCommand(MCommand.Op.BEATDELAY);
				if (cmd.argCount > 0)
					cmdQueueBeat.AddArg(cmd.StrArg(0));
				ScriptQueue.StartOrAppendQueue(cmdQueueBeat, ectxQueue);
				break;
			}

			default:
				if (cmd.argCount > 0 && cmd.DtArg(0) > 0f)
				{
					var cmdDelay = new MCommand(MCommand.Op.DELAY);
					cmdDelay.AddArg(cmd.StrArg(0));
					ScriptQueue.StartOrAppendQueue(cmdDelay, ectxQueue);
				}
				break;
			}

			// Block commands are queuified and appended in order after any leading delay.
			int cCommandBlock = cmd.blockSize;
			if (cCommandBlock > 0)
			{
				for (int i = 0; i < cCommandBlock; i++)
				{
					ScriptQueue.StartOrAppendQueue(cmd.CmdBlock(i).CmdQueuify(), ectxQueue);
				}
			}

			// The rendezvous goes on this context's queue, carrying the clone's uid as text.
			if (cmd.op == MCommand.Op.ASIDEWAIT)
			{
				var cmdRendezvous = new MCommand(MCommand.Op.RENDEZVOUS);
				cmdRendezvous.AddArg(ectxQueue.rootThreadUid.ToString());
				ScriptQueue.StartOrAppendQueue(cmdRendezvous, this);
			}

			break;
		}

		case MCommand.Op.RENDEZVOUS:
		{
			// Without an argument the context rendezvouses on its own root thread; the argument is
			// read with NArg and cast to uint.
			uint uidParent = this.rootThreadUid;
			if (cmd.argCount > 0)
			{
				uidParent = (uint)cmd.NArg(0);
			}
			ScriptQueue.RendezvousQueue(this, uidParent);
			break;
		}

		case MCommand.Op.FIREPROJECTILE:
		{
			if (cmd.argCount < 3)
				goto default;

			// Arguments are source part, projectile id, target part, then optional keep-alive and
			// attach flags.
			var pssrc = cmd.PartArg(0);
			if (pssrc == null)
				goto default;
			var elSrc = ElementFind(pssrc.Value.root);
			if (elSrc == null)
				goto default;

			var pstgt = cmd.PartArg(2);
			if (pstgt == null)
				goto default;
			var elTgt = ElementFind(pstgt.Value.root);
			if (elTgt == null)
				goto default;

			MProjectile mproj = ModelManager.GetProjectile(cmd.StrArg(1));
			if (mproj == null)
				goto default;

			var xfmSrcPart = elSrc.bodybuilder.XfmFromPart(pssrc.Value.part, true);
			if (xfmSrcPart == null)
				goto default;

			Vector3 vPosSrc = xfmSrcPart.TransformPoint(pssrc.Value.offset);
			Vector3 vPosTgt;
			// A named part or a non-zero offset places the target on that part; otherwise the body
			// builder's default projectile target is used.
			if (!speedstr.IsNullOrEmpty(pstgt.Value.part) || pstgt.Value.offset != Vector3.zero)
			{
				var xfmTgtPart = elTgt.bodybuilder.XfmFromPart(pstgt.Value.part, true);
				if (xfmTgtPart == null)
					goto default;
				vPosTgt = xfmTgtPart.TransformPoint(pstgt.Value.offset);
			}
			else
			{
				vPosTgt = elTgt.bodybuilder.PosProjectileTarget();
			}

			var proj = Projectile.Create(mproj);
			var eidProjectile = cmd.isQueuified ? ScriptQueue.EidCreate("projectile", mproj.id) : ScriptQueue.EventID.None;

			// Both flags default to false when absent.
			bool dontDestroy = cmd.argCount > 3 ? cmd.FArg(3) : false;
			bool fAttach = cmd.argCount > 4 ? cmd.FArg(4) : false;

			proj.dontDestroy = dontDestroy;

			if (fAttach)
				proj.AttachAtTarget(elTgt);
			proj.Fire(vPosSrc, vPosTgt, eidProjectile);

			// The projectile's id is stored in dialog_state so a later REFIREPROJECTILE can find
			// it.
			SetStateString("projectileid", proj.id);
			break;
		}

		case MCommand.Op.REFIREPROJECTILE:
		{
			if (cmd.argCount < 2)
				goto default;

			// Re-targets an existing projectile found by id; the target rules match
			// FIREPROJECTILE.
			Projectile proj = Projectile.ProjFind(cmd.StrArg(0));
			if (proj == null)
				goto default;

			var pstgt = cmd.PartArg(1);
			if (pstgt == null)
				goto default;
			var el = ElementFind(pstgt.Value.root);
			if (el == null)
				goto default;

			Vector3 vPosTgt;
			if (!speedstr.IsNullOrEmpty(pstgt.Value.part) || pstgt.Value.offset != Vector3.zero)
			{
				var xfmPart = el.bodybuilder.XfmFromPart(pstgt.Value.part, true);
				if (xfmPart == null)
					goto default;
				vPosTgt = xfmPart.TransformPoint(pstgt.Value.offset);
			}
			else
			{
				vPosTgt = el.bodybuilder.PosProjectileTarget();
			}

			var eidProjectile = cmd.isQueuified ? ScriptQueue.EidCreate("projectile", proj.id) : ScriptQueue.EventID.None;

			bool dontDestroy = cmd.argCount > 2 ? cmd.FArg(2) : false;
			// The attach flag is read from the fourth argument, following the keep-alive flag.
			bool fAttach = cmd.argCount > 3 ? cmd.FArg(3) : false;

			proj.dontDestroy = dontDestroy;

			// An unset attach flag clears any earlier attachment rather than leaving it in place.
			if (fAttach)
				proj.AttachAtTarget(el);
			else
				proj.ClearAttach();
			proj.Fire(vPosTgt, eidProjectile);

			SetStateString("projectileid", proj.id);
			break;
		}

		case MCommand.Op.FIREBEAM:
		{
			// Requires exactly three arguments, and the particle system must be a beam.
			if (cmd.argCount != 3)
				goto default;

			var pssrc = cmd.PartArg(0);
			if (pssrc == null)
				goto default;
			var elSrc = ElementFind(pssrc.Value.root);
			if (elSrc == null)
				goto default;

			var pstgt = cmd.PartArg(2);
			if (pstgt == null)
				goto default;
			var elTgt = ElementFind(pstgt.Value.root);
			if (elTgt == null)
				goto default;

			MParticleSystem mpsys = ModelManager.GetPsys(cmd.StrArg(1));
			if (mpsys == null || !mpsys.isBeam)
				goto default;

			var xfmSrcPart = elSrc.bodybuilder.XfmFromPart(pssrc.Value.part, true);
			if (xfmSrcPart == null)
				goto default;
			// Beam ends are given as part transforms plus local offsets, so the offset is not
			// transformed here and the beam follows the parts as they move.
			Vector3 vPosSrc = pssrc.Value.offset;

			var xfmTgtPart = elTgt.bodybuilder.XfmFromPart(pstgt.Value.part, true);
			if (xfmTgtPart == null)
				goto default;

			Vector3 vPosTgt;
			if (!speedstr.IsNullOrEmpty(pstgt.Value.part) || pstgt.Value.offset != Vector3.zero)
			{
				vPosTgt = pstgt.Value.offset;
			}
			else
			{
				// The default target point is converted into the target part's local space to
				// match the local offsets used above.
				vPosTgt = xfmTgtPart.InverseTransformPoint(elTgt.bodybuilder.PosProjectileTarget());
			}

			var beam = BeamEmitter.Create(mpsys);

			var eidProjectile = cmd.isQueuified ? ScriptQueue.EidCreate("beam", mpsys.id) : ScriptQueue.EventID.None;

			beam.startTransform = xfmSrcPart;
			beam.startPosition = vPosSrc;
			beam.endTransform = xfmTgtPart;
			beam.endPosition = vPosTgt;
			beam.Trigger(eidProjectile);
			break;
		}

		case MCommand.Op.PARTICLEBURST:
		{
			if (cmd.argCount < 2 || Waa.instance == null)
				goto default;

			var strElementId = cmd.StrArg(0);
			var el = ElementFind(strElementId);
			if (el == null)
				goto default;

			var bb = el.bodybuilder;
			if (bb == null)
				goto default;

			var strPSys = cmd.StrArgRest(1);
			bb.BurstParticles(strPSys);
			break;
		}

		case MCommand.Op.RIPPLE:
		{
			if (cmd.argCount < 2 || Waa.instance == null)
				goto default;

			// The position is the part's point in world space, then the optional third to fifth
			// arguments are added as world-space offsets.
			var pssrc = cmd.PartArg(0);
			if (pssrc == null)
				goto default;
			var elSrc = ElementFind(pssrc.Value.root);
			if (elSrc == null)
				goto default;
			var xfmSrcPart = elSrc.bodybuilder.XfmFromPart(pssrc.Value.part, true);
			if (xfmSrcPart == null)
				goto default;
			Vector3 vPosSrc = xfmSrcPart.TransformPoint(pssrc.Value.offset);
			
			string strType = cmd.StrArg(1);
			if (cmd.argCount > 2)
				vPosSrc.x += cmd.NArg(2);
			if (cmd.argCount > 3)
				vPosSrc.y += cmd.NArg(3);
			if (cmd.argCount > 4)
				vPosSrc.z += cmd.NArg(4);
			
			Ripple.instance.Trigger(vPosSrc, strType);
			break;
		}
		
		case MCommand.Op.WORMHOLE:
		{
			if (cmd.argCount < 2 || Waa.instance == null)
				goto default;

			var pssrc = cmd.PartArg(0);
			if (pssrc == null)
				goto default;
			var elSrc = ElementFind(pssrc.Value.root);
			if (elSrc == null)
				goto default;
			var xfmSrcPart = elSrc.bodybuilder.XfmFromPart(pssrc.Value.part, true);
			if (xfmSrcPart == null)
				goto default;
			Vector3 vPosSrc = xfmSrcPart.TransformPoint(pssrc.Value.offset);
			
			string strType = cmd.StrArg(1);
			if (cmd.argCount > 2)
				vPosSrc.x += cmd.NArg(2);
			if (cmd.argCount > 3)
				vPosSrc.y += cmd.NArg(3);
			if (cmd.argCount > 4)
				vPosSrc.z += cmd.NArg(4);
			
			BlackHole.Trigger(vPosSrc, strType);
			break;
		}

		case MCommand.Op.WAA:
		case MCommand.Op.WAAFORCE:
		{
			if (cmd.argCount < 1)
				goto default;

			// The first argument names the destination; later tokens are facing words, fade
			// pattern names or coordinates.
			string str = cmd.StrArg(0);

			int nX = int.MaxValue;
			int nZ = int.MaxValue;

			String strFadePattern = null;
			String strFadePatternNext = null;

			var tfn = TFN.Nil;

			for (int i = 1; i < cmd.argCount; i++)
			{
				string strTok = cmd.StrArg(i);

				// "left" or "sinister" sets TFN.True and "right" or "dexter" sets TFN.False.
				switch (strTok)
				{
				case "left": case "sinister":
					tfn = TFN.True;
					continue;
				case "right": case "dexter":
					tfn = TFN.False;
					continue;
				}

				// Tokens naming a known world fade pattern fill the first and then the second
				// pattern; further ones are ignored.
				if (FadeState.instance.worldFader.FHasFadePattern(strTok))
				{
					if (strFadePattern == null)
						strFadePattern = strTok;
					else if (strFadePatternNext == null)
						strFadePatternNext = strTok;
				}
				else
				{
					if (nX == int.MaxValue)
						nX = cmd.NArg(i);
					else if (nZ == int.MaxValue)
						nZ = cmd.NArg(i);
				}
			}

			// A point is used only when both x and z were given; a single number is ignored.
			if (nX != int.MaxValue && nZ != int.MaxValue)
				Waa.TeleportWithPoint(str, nX, nZ, true);
			else 
				Waa.TeleportToWaa(str, true);
			// These next-teleport settings are made after the teleport request, with the facing
			// and patterns always written, even when they are Nil and null.
			if (cmd.op == MCommand.Op.WAAFORCE)
				Waa.ForceNextTeleport();
			Waa.SetFacingNextTeleport(tfn);
			Waa.SetFadePatternsNextTeleport(strFadePattern, strFadePatternNext);
			break;
		}

		case MCommand.Op.FADE:
		{
			// The first argument is the duration in ms, defaulting to 0; "ui" selects the UI fader
			// and "world" forces the world fader and sets the override.
			int ms = (cmd.argCount > 0) ? cmd.NArg(0) : 0;
			var fUi = false;

			var fOverrideWorldBlock = false;
			
			String strFadePattern = null;
			String strFadeToPattern = null;
			var fComplete = false;
			var fluff = -1;
			var fHoldComplete = false;
			var fluffHold = -1;
			
			for (int i = 1; i < cmd.argCount; i++)
			{
				string strTok = cmd.StrArg(i);
				switch (strTok)
				{
				case "ui":
					fUi = true;
					continue;
				case "world":
					fUi = false;
					fOverrideWorldBlock = true;
					continue;
				}

				int fluffParsed;
				// An integer before any pattern sets fluff; one after the first pattern sets the
				// hold value; "FADE 500 circle 3" leaves fluff -1 with hold 3, while "FADE 500 2
				// circle" sets fluff 2.
				if (strTok.TryParseInt(out fluffParsed))
				{
					if(strFadePattern == null && !fComplete) {
						fComplete = true;
						fluff = fluffParsed;
					}
					else if(strFadeToPattern == null && !fHoldComplete)
					{
						fHoldComplete = true;
						fluffHold = fluffParsed;
					}
				}
				else if (strFadePattern == null)
					strFadePattern = strTok;
				else if (strFadeToPattern == null)
					strFadeToPattern = strTok;
			}

			// With one pattern, fading from and to use the same one.
			if (strFadeToPattern == null)
				strFadeToPattern = strFadePattern;

			// Without a separate hold value the hold mirrors fluff, so in the second example above
			// the hold is 2 too.
			if (!fHoldComplete)
			{
				fHoldComplete = fComplete;
				fluffHold = fluff;
			}

			var eidFade = cmd.isQueuified ? ScriptQueue.EidCreate("fade", strFadeToPattern ?? "default") : ScriptQueue.EventID.None;
			(fUi ? FadeState.instance.uiFader : FadeState.instance.worldFader).StartFadeFromScript(
				ms, fOverrideWorldBlock, eidFade, fluff, strFadePattern, fluffHold, strFadeToPattern);

			break;
		}

		case MCommand.Op.SPEECHBUBBLE:
		case MCommand.Op.THOUGHTBUBBLE:
		{
			// Needs an element and non-empty speech text; the prefab chosen depends on speech or
			// thought.
			var strSay = cmd.StrArgSay(null);
			if (cmd.argCount < 2 || string.IsNullOrEmpty(strSay))
				goto default;

			var strElementId = cmd.StrArg(0);
			var element = ElementFind(strElementId);
			if (element == null)
				goto default;

			var bubble = PrefabLoader.Create<CombatSpeechBubble>(cmd.op == MCommand.Op.SPEECHBUBBLE ? "prefabs/ui/speech_bubble" : "prefabs/ui/thought_bubble");
			if (bubble == null)
				goto default;

			var xfmAttach = element.positionTransform;
			// The x offset comes from the second argument when there are more than two, and y from
			// the third when there are more than three.
			int x = (cmd.argCount > 2) ? cmd.NArg(1) : 0;
			int y = (cmd.argCount > 3) ? cmd.NArg(2) : 0;

			float timeout = 2f;
			string strFont = null;
			var tfn = TFN.Nil;
			// Tokens from the fourth up to, but not including, the last are read: "left" gives
			// TFN.False, "right" TFN.True, a known font name sets the font, and anything else is
			// evaluated as milliseconds, so 1500 gives 1.5.
			for (int i = 3; i < cmd.argCount - 1; i++)
			{
				var tok = cmd.StrArg(i);
				if (tok == "left")
					tfn = TFN.False;
				else if (tok == "right")
					tfn = TFN.True;
				else if (MFont.Find(tok) != null)
					strFont = tok;
				else
					timeout = MExpression.Evaluate(tok) * 0.001f;
			}

			bubble.timeout = timeout;
			bubble.Trigger(xfmAttach, strSay, new Vector3(x, y, 0), tfn, strFont);
			break;
		}

		case MCommand.Op.CLOSEPOPUP:
		{
			Popup.CloseAnyPopup();
			break;
		}

		case MCommand.Op.POPTEXT:
		{
			if (cmd.argCount < 2)
				goto default;

			// The first argument is a part spec; with no part the offset is taken relative to the
			// element's position transform.
			var pssrc = cmd.PartArg(0);
			if (pssrc == null)
				goto default;
			var pspop = pssrc.Value;

			var elSrc = ElementFind(pspop.root);
			if (elSrc == null)
				goto default;

			var actor = elSrc.element;

			Vector3 vPosSrc;
			if (!speedstr.IsNullOrEmpty(pspop.part))
			{
				var xfmSrcPart = elSrc.bodybuilder.XfmFromPart(pspop.part, true);
				if (xfmSrcPart == null)
					goto default;
				vPosSrc = xfmSrcPart.TransformPoint(pspop.offset);
			}
			else
			{
				vPosSrc = elSrc.positionTransform.TransformPoint(pspop.offset);
			}

			var strType = "";
			var ptype = PopText.Motion.bounce;
			// A motion name is read from the second argument only when there are more than two
			// arguments; a name that fails to parse keeps bounce.
			if (cmd.argCount > 2)
			{
				strType = cmd.StrArg(1);
				try
				{
					ptype = (PopText.Motion)Enum.Parse(typeof(PopText.Motion), strType);
				}
				catch (Exception e)
				{
					// The parse exception is handled inside this using scope and nothing else is
					// done.
					using (Lc.Obj<Exception>(e))
					{
					}
				}
			}

			PopText.Pop(vPosSrc, cmd.StrArgSay(" "), actor.id, ptype);
			break;
		}

		case MCommand.Op.TARGET:
		{
			// Targeting applies only while a combat manager exists; otherwise the command does
			// nothing.
			if (cmd.argCount > 0)
			{
				if (CombatManager.instance != null)
				{
					var actorTgt = CombatManager.ElementFindActor(cmd.StrArg(0));
					CombatManager.instance.SetTarget(actorTgt);
				}
			}
			break;
		}

		case MCommand.Op.SYNCANIMATION:
		case MCommand.Op.TRIGGERFRAME:
		case MCommand.Op.TRANSITION:
		case MCommand.Op.PUSHRANDOM:
		case MCommand.Op.POPRANDOM:
		case MCommand.Op.CLEARRANDOM:
		case MCommand.Op.CHOOSECOMBATACTION:
		case MCommand.Op.DISABLESKILL:
		case MCommand.Op.SUPERDISABLESKILL:
		case MCommand.Op.ADDNPCSTOREITEM:
		case MCommand.Op.REMOVENPCSTOREITEM:
		case MCommand.Op.DELAY:
		case MCommand.Op.BEATDELAY:
			goto default; // independent microthreads only

		default:
			break;
		}
	}

	//----------------------------------------------------------------------------------------------------------------------------

	private class MDataRoot : MData
	{
		public MDataRoot()
			: base(MData.Category.ROOT, "data_root")
		{
		}

		/// <summary>
		/// Namespaces on the top context are checked first, so a namespace named "player" or
		/// "camera" hides the built-in root of that name.
		/// </summary>
		public override MData ResolveSubData(speedstr strKey)
		{
			// dynamic namespaces can override it
			var ectx = MEvalContext.instance;
			if (ectx != null)
			{
				var dataNamespace = ectx.GetNamespace(strKey);
				if (dataNamespace != null)
					return dataNamespace;
			}

			// Names not in the table return null; camera and waa also return null when their
			// objects are absent.
			SubDataKey sdk;
			if (!s_mpStrSdk.TryGetValue(strKey, out sdk))
				return null;

			switch (sdk)
			{
			case SubDataKey.player:
				return MPlayer.instance;

			case SubDataKey.camera:
				if (Waa.instance != null && Waa.instance.followCamera != null)
					return Waa.instance.followCamera.parameters;
				break;

			case SubDataKey.waa:
				if (Waa.instance != null)
					return Waa.instance.waa;
				break;

			case SubDataKey.keymapping:
				return s_keymapres;

			case SubDataKey.gamestate:
				return s_gamestateres;

			case SubDataKey.combat:
				return CombatManager.dataCombatNamespace;
			}

			return null;
		}

		enum SubDataKey
		{
			player,
			camera,
			waa,
			keymapping,
			gamestate,
			combat,
		}

		/// <summary>
		/// The null key maps to the player, and several spellings share one root, such as the six
		/// keymap forms.
		/// </summary>
		static Dictionary<speedstr ,SubDataKey> s_mpStrSdk = new Dictionary<speedstr, SubDataKey>()
		{
			{ null,			SubDataKey.player },
			{ "player",		SubDataKey.player },
			{ "camera",		SubDataKey.camera },
			{ "waa",		SubDataKey.waa},

			{ "key",		SubDataKey.keymapping },
			{ "keys",		SubDataKey.keymapping },
			{ "keymap",		SubDataKey.keymapping },
			{ "keymaps",	SubDataKey.keymapping },
			{ "keymapping",	SubDataKey.keymapping },
			{ "keymappings",SubDataKey.keymapping },

			{ "gamestate",	SubDataKey.gamestate },

			{ "combat",		SubDataKey.combat },
		};
	}

	private class WaaResolver : MData
	{
		public WaaResolver()
			: base(MData.Category.INTERNAL, "waas")
		{
		}

		/// <summary>
		/// The loaded world is returned when its id matches, ahead of ModelManager's copy, so edits
		/// reach the live one.
		/// </summary>
		public override MData ResolveSubData(speedstr strKey)
		{
			if (Waa.instance != null && Waa.instance.waa != null && Waa.instance.waa.id == strKey)
				return Waa.instance.waa;

			return ModelManager.GetWaa(strKey);
		}

		/// <summary>
		/// Writes on this resolver are ignored, so it acts read-only.
		/// </summary>
		public override void SetString(speedstr key, string nv)
		{
		}

		public override IEnumerator<speedstr> GetEnumerator()
		{
			foreach (var str in ModelManager.waas.Keys)
				yield return str;
		}
	}

	private class ActorResolver : MData
	{
		public ActorResolver()
			: base(MData.Category.INTERNAL, "actors")
		{
		}

		/// <summary>
		/// During combat, actor elements in the current world match by id first, then an integer
		/// key such as "3" is tried as a grid position; otherwise the actor definition comes from
		/// ModelManager.
		/// </summary>
		public override MData ResolveSubData(speedstr strKey)
		{
			if (CombatManager.instance != null)
			{
				if (Waa.instance != null && Waa.instance.waa != null)
				{
					foreach (var e in Waa.instance.waa.elements.Values)
					{
						if (e.GetBool("isactor", false, false) && e.id == strKey)
							return e;
					}
				}

				int i;
				// int.TryParse decides which keys count as grid positions.
				if (int.TryParse(strKey, out i))
				{
					MData elActor = CombatManager.ElementActorFromGridpos(i);
					if (elActor != null)
						return elActor;
				}
			}

			return ModelManager.GetActor(strKey);
		}

		public override void SetString(speedstr key, string nv)
		{
		}

		public override IEnumerator<speedstr> GetEnumerator()
		{
			foreach (var str in ModelManager.actors.Keys)
				yield return str;
		}
	}

	private class KeymapResolver : MData
	{
		public KeymapResolver()
			: base(MData.Category.INTERNAL, "keymap")
		{
		}

		/// <summary>
		/// A null result becomes "?", which happens when a caller passes null as the default and
		/// the key is unknown or unmapped.
		/// </summary>
		public override string GetString(speedstr strKey, string strDef = "", bool fWarnIfNotFound = true)
		{
			string ret = this.GetStringInternal(strKey, strDef, fWarnIfNotFound);
			return ret != null ? ret : "?";
		}

		string GetStringInternal(speedstr strKey, string strDef = "", bool fWarnIfNotFound = true)
		{
			if (speedstr.IsNullOrEmpty(strKey))
				return strDef;

			var key = MKeyMapping.KeyFromString(strKey);
			if (key == Key.None)
				return strDef;

			var kc = KeyMapping.current.KcForKey(key);
			if (!kc.isSet)
				return strDef;

			return kc.ToString();
		}

		public override void SetString(speedstr key, string nv)
		{
		}

		public override IEnumerator<speedstr> GetEnumerator()
		{
			// Key names are listed for every value below MaxMappable.
			for (int iKey = 0; iKey < (int)Key.MaxMappable; iKey++)
				yield return ((Key)iKey).ToString();
		}
	}

	private class GamestateResolver : MData
	{
		public GamestateResolver()
			: base(MData.Category.INTERNAL, "gamestate")
		{
		}

		/// <summary>
		/// "current" gives the top state's name, "stack" the whole stack as text, and any other
		/// name "1" or "0" depending on whether that state is present.
		/// </summary>
		public override string GetString(speedstr strKey, string strDef = "", bool fWarnIfNotFound = true)
		{
			if (speedstr.IsNullOrEmpty(strKey))
				return strDef;

			if (strKey == "current")
			{
				var gs = GameStateMachine.state;
				if (gs == null)
					return strDef;
				return gs.name;
			}

			if (strKey == "stack")
			{
				return GameStateMachine.StrStack();
			}

			if (!GameStateMachine.HasState(strKey))
				return "0";

			return "1";
		}

		public override void SetString(speedstr strKey, string strIgnored)
		{
		}

		public override IEnumerator<speedstr> GetEnumerator()
		{
			return GameStateMachine.GetEnumerator();
		}
	}

	/// <summary>
	/// These single instances are what the type prefixes and root names resolve to; the root is
	/// compared by reference during resolution.
	/// </summary>
	private static MDataRoot s_dataroot = new MDataRoot();
	private static WaaResolver s_waares = new WaaResolver();
	private static ActorResolver s_actorres = new ActorResolver();
	private static KeymapResolver s_keymapres = new KeymapResolver();
	private static GamestateResolver s_gamestateres = new GamestateResolver();

	//----------------------------------------------------------------------------------------------------------------------------

	static Stack<MEvalContext> s_stackEctx;
	/// <summary>
	/// Shared by all contexts; see PushReturn.
	/// </summary>
	static string s_strReturn;

	//----------------------------------------------------------------------------------------------------------------------------

	public ScriptCallInfo sciContext;
	/// <summary>
	/// Clone copies both call infos; STARTFIGHT reads the script name from sciContext.
	/// </summary>
	public ScriptCallInfo sciRoot;
	/// <summary>
	/// Gets the first chance at every command and marks whether the script runs as a popup; Clone
	/// does not copy it but CloneAside does.
	/// </summary>
	public IScriptHandler scriptHandler;

	/// <summary>
	/// Created lazily; values may be shared with clones, so clearing one affects the others.
	/// </summary>
	Dictionary<speedstr, MData> m_mpStrNamespaceData;
	/// <summary>
	/// Maps a head segment to replacement text, consulted by key resolution and element lookup.
	/// </summary>
	Dictionary<speedstr, string> m_mpStrStrAlias;
	string m_strDesc;
	/// <summary>
	/// Bit set of ScriptRunFlags read by the flag properties.
	/// </summary>
	ScriptRunFlags m_srf;

	//----------------------------------------------------------------------------------------------------------------------------

	static uint s_uidNext = 1;
	/// <summary>
	/// Never issued by the constructor, since the counter starts at 1.
	/// </summary>
	public const uint UID_INVALID = 0;
}
