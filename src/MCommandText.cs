/*
 * Looks up display text for a command key from the "commandtext" bucket, whose lines have the form
 * "key:text". A variant number greater than zero is appended to the key before the lookup. The
 * key-to-text map is rebuilt lazily whenever ModelManager.loadCount differs from the count it was
 * built at.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/*********
 * This file handles the strings and their (optional) variants in our data. It is designed to be "colocated" with their display location.
 *********/

public class MCommandText
{
	const string BUCKET = "commandtext";

	public static string StrTextForCommand(string strBase, int variant=-1)
	{
		string str = strBase;
		// Variant 0 and the default -1 both use the bare key; "attack" with variant 2 looks up
		// "attack2".
		if (variant > 0)
			str += variant.ToString();

        EnsureLoaded();
        string text;
        if (s_mpStrStr.TryGetValue(str, out text))
            return text;

        return null;
	}

    static Dictionary<string, string> s_mpStrStr = new Dictionary<string, string>();
	static int s_loadcount = -1;

    static void EnsureLoaded()
    {
        // The cached count starts at -1 so that the first call always builds the map.
        if (s_loadcount == ModelManager.loadCount)
            return;

        s_loadcount = ModelManager.loadCount;
        s_mpStrStr.Clear();

        MBucket bucket = ModelManager.GetBucket(BUCKET);
        if (bucket == null || bucket.lines == null)
            return;

        foreach (var str in bucket.lines)
        {
            int ich = str.IndexOf(':');
            // Skips lines with no colon, an empty key (colon first) or empty text (colon last); a
            // later line with the same key overwrites an earlier one.
            if (ich < 0 || ich < 1 || ich >= str.Length-1)
                continue;

            s_mpStrStr[str.Substring(0, ich)] = str.Substring(ich+1);
        }
    }
}
