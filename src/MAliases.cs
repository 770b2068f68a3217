/*
 * Gathers alias tables from JSON objects into two static maps, one for plain names and one for
 * names written with a "(*)" suffix, and answers lookups with null when nothing matches; a change
 * in ModelManager.loadCount discards earlier entries before the next merge.
 */
using System;
using System.Collections.Generic;

public class MAliases
{
	static int s_loadcount;
	static Dictionary<string, string> s_mpStrStrBasic;
	static Dictionary<string, string> s_mpStrStrFunc;
	public static void Consume(JSONObject jsAliases)
	{
		if (s_loadcount != ModelManager.loadCount)
		{
			s_mpStrStrBasic = null;
			s_loadcount = ModelManager.loadCount;
		}

		if (!jsAliases.IsObject)
			return;

		if (s_mpStrStrBasic == null)
		{
			s_mpStrStrBasic = new Dictionary<string, string>();
			s_mpStrStrFunc = new Dictionary<string, string>();
		}

		foreach (KeyValuePair<string, string> kvp in jsAliases.ToDictionary())
		{
			// A key such as "foo(*)" is stored as "foo" in the function map.
			if (kvp.Key.EndsWith("(*)"))
				s_mpStrStrFunc[kvp.Key.Substring(0, kvp.Key.Length-3)] = kvp.Value;
			else
				s_mpStrStrBasic[kvp.Key] = kvp.Value;
		}
	}

	public static string StrAliasBasic(string strIn)
	{
		if (s_mpStrStrBasic == null)
			return null;
		string str;
		if (!s_mpStrStrBasic.TryGetValue(strIn, out str))
			return null;
		return str;
	}


	public static string StrAliasFunc(string strIn)
	{
		if (s_mpStrStrFunc == null)
			return null;
		string str;
		if (!s_mpStrStrFunc.TryGetValue(strIn, out str))
			return null;
		return str;
	}
}
