/*
 * A string-keyed property bag with a category and an id, where every value is stored as a string
 * and typed accessors convert ints, bools, floats and comma-separated arrays on the way in and
 * out. When a key is missing, GetString asks the ResolveSubData hook, which subclasses override,
 * before falling back to the default. All number parsing goes through one lazily built MRegEx
 * state machine whose callback accumulates into static fields, and each parse reads its result
 * from those fields right after matching. Enumerating the object yields its keys except "id",
 * "name" and those starting with "//".
 */
using System;
using System.Collections;
using System.Collections.Generic;

/***
 * This architecture lets us have flexible pluggable data where we flow it through our code like a tree
 * rather than a more structured and rigid architecture.
 *
 * This is the base class for our MData items.
 */

public class MData : IEnumerable<speedstr>
{
	public enum Category
	{
		INVALID,
		ANIMSTATEMACHINE,
		COMMAND,
		ACTOR,
		BUCKET,
		EFFECT,
		FLAGS,
		INTERNAL,
		ITEM,
		PARTICLE_EMITTER,
		PLAYER,
		PROJECTILE,
		ROOT,
		SAVESTATE,
		SCRIPT,
		SKILL,
		STAT_ADJUSTMENTS,
		STORE,
		WAA,
		WAA_ELEMENT
	};

	public const string NOID = "_";
	public const string NONAME = "noname";
	public const string BAD_KEY = "__badkey";
	public const string BADSTR = "__BADSTR__";

	/// <summary>
	/// Kept in step with data["id"] by SetId, SetString and the constructors that take an explicit
	/// id.
	/// </summary>
	public string id;
	public Category category;
	public Dictionary<speedstr, string> data; //good old fashioned hashtable containing string:item pairs
	/// <summary>
	/// Returns "noname" when there is no "name" entry and ResolveSubData gives nothing for "name".
	/// </summary>
	public string name { get { return GetString("name", NONAME, false); } }
	/// <summary>
	/// When true, SetInt deletes the key instead of storing "0", so a zero reads back as whatever
	/// default the caller passes.
	/// </summary>
	public bool removeZeroes = true;

	public MData(Category c, string i)
	{
		category = c;
		id = i;
		data = new Dictionary<speedstr, string>();
		data["id"] = id;
	}

	/// <summary>
	/// Copies the entries into a new speedstr-keyed dictionary; the id comes from the "id" entry,
	/// or is null if there is none.
	/// </summary>
	public MData(Category c, Dictionary<string, string> d)
	{
		category = c;
		data = new Dictionary<speedstr, string>();
        foreach (var kvp in d)
            data[kvp.Key] = kvp.Value;
		if (!data.TryGetValue("id", out id))
			id = null;
	}

	/// <summary>
	/// The explicit id sets the field, but an "id" entry already in d is kept, so the field and
	/// data["id"] can differ.
	/// </summary>
	public MData(Category c, string i, Dictionary<string, string> d)
	{
		category = c;
		data = new Dictionary<speedstr, string>();
        foreach (var kvp in d)
            data[kvp.Key] = kvp.Value;
		id = i;
		if (!data.ContainsKey("id"))
			data["id"] = id;
	}

	/// <summary>
	/// Uses the caller's dictionary directly rather than copying it, so later edits on either side
	/// are seen by both.
	/// </summary>
	public MData(Category c, Dictionary<speedstr, string> d)
	{
		category = c;
		data = d;
		if (!data.TryGetValue("id", out id))
			id = null;
	}

	public MData(Category c, string i, Dictionary<speedstr, string> d)
	{
		category = c;
		data = d;
		id = i;
		if (!data.ContainsKey("id"))
			data["id"] = id;
	}

	/// <summary>
	/// Empties the table including the "id" entry, but the id field keeps its value.
	/// </summary>
	public virtual void Clear()
	{
		data.Clear();
	}

    public void SetId(string strId)
    {
        id = strId;
        data["id"] = strId;
    }

	public override string ToString()
	{
		return category + "(" + id + "," + name + ")";
	}

	public virtual string Dump()
	{
		string strDump = ToString();
		foreach (KeyValuePair<speedstr, string> kvp in data)
			strDump += "\n" + kvp.Key + ": " + kvp.Value;

		return strDump;
	}

	// allow the subclass to create transient sub-structures on demand
	public virtual MData ResolveSubData(speedstr strKey)
	{
		return null;
	}

	// support enumerating our keys
	public virtual IEnumerator<speedstr> GetEnumerator()
	{
		if (data != null)
		{
			foreach (speedstr str in data.Keys)
				if (str != "id" && str != "name" && !str.StartsWith("//"))
					yield return str;
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// Returning this routes callers through GetEnumerator, so a subclass override of the key
	/// filter also applies here.
	/// </summary>
	public virtual IEnumerable<speedstr> GetDataKeys()
	{
		return this;
	}

	public virtual bool HasKey(speedstr key)
	{
		return data.ContainsKey(key);
	}

	public virtual void RemoveKey(speedstr key)
	{
		if (data.ContainsKey(key))
			data.Remove(key);
	}

    /// <summary>
    /// Keys are collected first and removed afterwards because removing from the dictionary while
    /// enumerating its Keys throws; removal goes through RemoveKey so subclass overrides run once
    /// per key.
    /// </summary>
    public void RemoveKeysWithPrefix(speedstr strPrefix)
    {
        List<speedstr> lstRemove = null;
        foreach (speedstr key in data.Keys)
        {
            if (key.StartsWith(strPrefix))
            {
                if (lstRemove == null)
                    lstRemove = new List<speedstr>();
                lstRemove.Add(key);
            }
        }

        if (lstRemove == null)
            return;

        foreach (speedstr key in lstRemove)
            RemoveKey(key);
    }

    /// <summary>
    /// Reads the table directly, so unlike GetString it never consults ResolveSubData.
    /// </summary>
    public string GetAndRemoveString(speedstr key, string def = null)
    {
        if (data.TryGetValue(key, out string val))
        {
            RemoveKey(key);
            return val;
        }
        return def;
    }

	/// <summary>
	/// Resolution order: stored value (an empty stored string is returned as is), then the id of
	/// any sub-data ResolveSubData supplies, then defval.
	/// </summary>
	public virtual string GetString(speedstr key, string defval="", bool warnIfNotFound = true)
	{
		string str;
		if (!data.TryGetValue(key, out str))
		{
			MData data = ResolveSubData(key);
			if (data != null)
				return data.id;
			str = defval;
		}
		return str;
	}

	public virtual void SetString(speedstr key, string nv)
	{
		data[key] = nv;
		if (key == "id")
			id = nv;
	}

	public void SetStringNoOverwrite(speedstr key, string nv)
	{
		if (HasKey(key))
			return;
		SetString(key, nv);
	}

	/// <summary>
	/// The default int.MinValue doubles as a "missing or unparsable" marker, which GetAndRemoveBool
	/// and GetTfn test for.
	/// </summary>
	public virtual int GetInt(speedstr key, int defval = int.MinValue, bool warnIfNotFound = true)
	{
		string s = GetString(key, null, warnIfNotFound);
		if (string.IsNullOrEmpty(s))
			return defval;
		if (MData.FTryParseInt(s, out int n))
			return n;
		return defval;
	}

	/// <summary>
	/// Runs the stored text through Madlib.Str before parsing, so the stored value may be a
	/// template that expands to a number.
	/// </summary>
	public int GetMadlibbedInt(speedstr strKey, int defval = int.MinValue, bool warnIfNotFound = true)
	{
		string str = GetString(strKey, null, warnIfNotFound);
		if (string.IsNullOrEmpty(str))
			return defval;
		string strT = Madlib.Str(str);
		if (string.IsNullOrEmpty(strT))
			return defval;

		int n;
		if (FTryParseInt(strT, out n))
			return n;
		return defval;
	}

	public void SetInt(speedstr key, int nv)
	{
		if (removeZeroes && nv == 0)
		{
			RemoveKey(key);
			return;
		}
		SetString(key, System.Convert.ToString(nv));
	}

	public void SetIntNoOverwrite(speedstr key, int nv)
	{
		if (HasKey(key))
			return;
		SetInt(key, nv);
	}

	/// <summary>
	/// A missing key counts as 0: a stored "3" plus 2 becomes "5", while 3 plus -3 removes the key
	/// when removeZeroes is set.
	/// </summary>
	public void AddToInt(speedstr key, int nv)
	{
		int n = GetInt(key, 0, false);
		SetInt(key, n+nv);
	}
	
	// Methods for getting and setting bools,
	// values are stored as integers.

	public const string BOOL_TRUE = "1";
	public const string BOOL_FALSE = "0";

	/// <summary>
	/// Any non-zero integer is true ("2" reads as true), while text that does not parse as an
	/// integer yields defval.
	/// </summary>
	public bool GetBool(speedstr key, bool defval = false, bool warnIfNotFound = true)
	{
		return (GetInt(key, defval ? 1 : 0, warnIfNotFound) != 0);
	}

	/// <summary>
	/// The key is removed only when it held a parsable integer; otherwise it stays and defval is
	/// returned.
	/// </summary>
	public bool GetAndRemoveBool(speedstr key, bool defval = false)
	{
		int n = GetInt(key, int.MinValue, false);
		if (n == int.MinValue)
			return defval;
		RemoveKey(key);
		return n != 0;
	}

	/// <summary>
	/// Three-way result: Nil when the key is missing or not an integer, False for 0 and True for
	/// any other integer.
	/// </summary>
	public TFN GetTfn(speedstr key, bool fWarnIfNotFound = true)
	{
		int n = GetInt(key, int.MinValue, fWarnIfNotFound);
		if (n == int.MinValue)
			return TFN.Nil;
		if (n == 0)
			return TFN.False;
		return TFN.True;
	}

	public void SetBool(speedstr key, bool val)
	{
		SetString(key, val ? BOOL_TRUE : BOOL_FALSE);
	}

	public void SetBoolNoOverwrite(speedstr key, bool val)
	{
		if (HasKey(key))
			return;
		SetBool(key, val);
	}

	// Methods for parsing to our numeric types
	//make sure to use this one if you suspect you're getting an input with a decimal
	static long s_nInt;
	static bool s_fNonInteger;
	static int s_nFracNum;
	static int s_nFracDen;
	static bool s_fNegate;
	static MRegEx s_mreFloat;

	/// <summary>
	/// Group 0 is the minus sign, group 1 accumulates integer digits, group 2 accumulates fraction
	/// digits as a numerator with the denominator scaled by 10 per digit, and group 3 is the '.'
	/// that marks a non-integer; "12.05" leaves s_nInt 12, numerator 5 and denominator 100.
	/// </summary>
	static void HandleParseNumber(char ch, int nGroup)
	{
		switch (nGroup)
		{
		case 0:
			s_fNegate = true;
			break;
		case 1:
			s_nInt = s_nInt * 10 + (ch - '0');
			break;
		case 2:
			s_nFracNum = s_nFracNum * 10 + (ch - '0');
			s_nFracDen *= 10;
			break;
		case 3:
			s_fNonInteger = true;
			break;
		}
	}

	/// <summary>
	/// The machine accepts leading whitespace, an optional '-', digits, an optional '.' followed by
	/// digits, then optional trailing whitespace before the end; there is no exponent form.
	/// </summary>
	static bool FParseNumber(speedstr strIn)
	{
		if (s_mreFloat == null)
		{
    		s_mreFloat = new MRegEx(HandleParseNumber);   			// [-][[0-9][[.[0-9[[^0-9^ ]]
			s_mreFloat.AddState();
			s_mreFloat.AddTransition(MRegEx.CharacterClass.Whitespace, MRegEx.NO_GROUP, 0);
			s_mreFloat.AddTransition('-',  0, 1);
			s_mreFloat.AddTransition(MRegEx.CharacterClass.Digit, 1, 1);
			s_mreFloat.AddTransition('.',  3, 2);
			s_mreFloat.AddState();
			s_mreFloat.AddTransition(MRegEx.CharacterClass.Digit, 1, 1);
			s_mreFloat.AddTransition('.',  3, 2);
			s_mreFloat.AddTransition(MRegEx.CharacterClass.EOF, MRegEx.NO_GROUP, MRegEx.ID_SUCCEED);
			s_mreFloat.AddTransition(MRegEx.CharacterClass.Whitespace, MRegEx.NO_GROUP, 3);
			s_mreFloat.AddState();
			s_mreFloat.AddTransition(MRegEx.CharacterClass.Digit, 2, 2);
			s_mreFloat.AddTransition(MRegEx.CharacterClass.EOF, MRegEx.NO_GROUP, MRegEx.ID_SUCCEED);
			s_mreFloat.AddTransition(MRegEx.CharacterClass.Whitespace, MRegEx.NO_GROUP, 3);
			s_mreFloat.AddState();
			s_mreFloat.AddTransition(MRegEx.CharacterClass.EOF, MRegEx.NO_GROUP, MRegEx.ID_SUCCEED);
		}

		// Resetting here is required because the callback only adds to these fields and never
		// clears them.
		s_nInt = 0;
		s_fNonInteger = false;
		s_nFracNum = 0;
		s_nFracDen = 1;
		s_fNegate = false;
		return s_mreFloat.FTryMatch(strIn);
	}

	/// <summary>
	/// "-2.5" yields s_nInt 2 plus 5/10, giving 2.5, which is then negated to -2.5.
	/// </summary>
	public static bool FTryParseFloat(speedstr strIn, out float g)
	{
		if (!FParseNumber(strIn))
		{
			g = 0;
			return false;
		}

		g = s_nInt;
		if (s_nFracNum != 0)
			g += (float)s_nFracNum/(float)s_nFracDen;
		if (s_fNegate)
			g = -g;
		return true;
	}

	public static bool FTryParseDouble(speedstr strIn, out double g)
	{
		if (!FParseNumber(strIn))
		{
			g = 0;
			return false;
		}

		g = s_nInt;
		if (s_nFracNum != 0)
			g += (double)s_nFracNum/(double)s_nFracDen;
		if (s_fNegate)
			g = -g;
		return true;
	}

	/// <summary>
	/// "0" and "1" are answered without running the parser; anything containing '.' is rejected,
	/// including "3.0".
	/// </summary>
	public static bool FTryParseInt(speedstr strIn, out int n)
	{
		if (strIn == "0")
		{
			n = 0;
			return true;
		}
		if (strIn == "1")
		{
			n = 1;
			return true;
		}
		if (!FParseNumber(strIn) || s_fNonInteger)
		{
			n = 0;
			return false;
		}
		n = (int)s_nInt;
		if (s_fNegate)
			n = -n;
		return true;
	}

	public static bool FTryParseLong(speedstr strIn, out long n)
	{
		if (strIn == "0")
		{
			n = 0;
			return true;
		}
		if (strIn == "1")
		{
			n = 1;
			return true;
		}
		if (!FParseNumber(strIn) || s_fNonInteger)
		{
			n = 0;
			return false;
		}
		n = s_nInt;
		if (s_fNegate)
			n = -n;
		return true;
	}

	/// <summary>
	/// The default is int.MinValue converted to float, mirroring GetInt's missing-value marker.
	/// </summary>
	public float GetFloat(speedstr key, float defval = int.MinValue, bool warnIfNotFound = true)
	{
		string str = GetString(key, "", warnIfNotFound);
		if (string.IsNullOrEmpty(str))
			return defval;
		if (MData.FTryParseFloat(str, out float n))
			return n;
		return defval;
	}

	/// <summary>
	/// Writes with the invariant culture so the decimal separator is always '.', which is the only
	/// one FParseNumber accepts; unlike SetInt, zero is stored rather than removed.
	/// </summary>
	public void SetFloat(speedstr key, float nv)
	{
		SetString(key, System.Convert.ToString(nv, System.Globalization.CultureInfo.InvariantCulture));
	}

	public void SetFloatNoOverwrite(string key, float nv)
	{
		if (HasKey(key))
			return;
		SetFloat(key, nv);
	}

	/// <summary>
	/// A null or empty prefix counts every entry, including "id".
	/// </summary>
	public int CstrCountFlags(speedstr strKeyPrefix)
	{
		if (speedstr.IsNullOrEmpty(strKeyPrefix))
			return data.Count;
		int cstr = 0;
		foreach (speedstr key in data.Keys)
		{
			if (key.StartsWith(strKeyPrefix))
				++cstr;
		}
		return cstr;
	}

	/// <summary>
	/// A missing key reads as "" and therefore as an empty list, because empty items are dropped.
	/// </summary>
	public List<speedstr> GetArray(speedstr key)
	{
		return SplitArray(GetString(key, "", false), true);
	}

	public void SetArray(speedstr key, List<speedstr> items)
	{
		SetString(key, JoinArray(items));
	}

	/// <summary>
	/// The value is trimmed, appended to the parsed list and the whole string is rewritten through
	/// SetArray.
	/// </summary>
	public void AddToArray(speedstr key, speedstr v)
	{
		v = v.Trim();
		List<speedstr> rgstr = HasKey(key) ? GetArray(key) : new List<speedstr>();
		rgstr.Add(v);
		SetArray(key, rgstr);
	}

	/// <summary>
	/// Fills only keys that are absent or empty here, writing the table directly, so SetString
	/// overrides and id syncing are bypassed.
	/// </summary>
	public void CopyNoOverwrite(MData dataIn)
	{
		foreach (KeyValuePair<speedstr, string> kvp in dataIn.data)
		{
			if (!data.TryGetValue(kvp.Key, out string strT) || string.IsNullOrEmpty(strT))
				data[kvp.Key] = kvp.Value;
		}
    }

    public virtual string StrDescribe()
    {
        return null;
    }

	/// <summary>
	/// With fRemoveEmpty, "a, b\,c ,," becomes ["a", "b,c"]: the escaped comma is hidden behind a
	/// placeholder before splitting, each item is trimmed, the empty items are dropped and the
	/// comma is restored.
	/// </summary>
	static List<speedstr> SplitArray(speedstr ins, bool fRemoveEmpty = false)
	{
		List<speedstr> rgstr = new List<speedstr>();

		// We OMIT blanks at the start and end of items, but we KEEP internal ones.
		// We have a special syntax of \, to insert a comma and a way to handle empty elements inside arrays.
		ins = ins.Replace("\\,", "__FAKE_COMMA__");
		foreach (speedstr str in ins.Split(','))
		{
			speedstr strT = str.Trim();
			if (fRemoveEmpty && speedstr.IsNullOrEmpty(strT))
				continue;
			strT = strT.Replace("__FAKE_COMMA__", ",");
			strT = UnescapeComma(strT);
			rgstr.Add(strT);
		}
		return rgstr;
	}

	/// <summary>
	/// Commas inside items are escaped, so ["b,c", "d"] joins to "b\,c,d" and SplitArray reads it
	/// back as the same two items.
	/// </summary>
	static string JoinArray(List<speedstr> a)
	{
		string str = "";
		bool fFirst = true;
		foreach (var s in a)
		{
			if (!fFirst)
				str += ",";
			str += EscapeComma(s);
			fFirst = false;
		}
		return str;
	}

	// Useful string utility
	static string EscapeComma(speedstr s) {return s.Replace(",", "\\,");}
	static string UnescapeComma(speedstr s) {return s.Replace("\\,", ",");}
}
