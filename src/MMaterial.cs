/*
 * Maps material ids to a shader name plus optional parameters read from the data_materials bucket.
 * The parsed table is cached until ModelManager.loadCount changes. Lines look like "id: shader,
 * name=value, ...". Looking up an unknown id falls back to using the id itself as the shader, with
 * no parameters.
 */
using System.Collections.Generic;

public class MMaterial
{
	public const string BUCKET_NAME = "data_materials";

	public struct MatInfo
	{
		public string shader;
		public Dictionary<string,string> parms;
	}

	/// <summary>
	/// The load count the cache was built for; a mismatch makes EnsureLoaded clear the table and
	/// parse it again.
	/// </summary>
	static int s_loadcount;
	static Dictionary<string, MatInfo> s_mpStrMatinfo = new Dictionary<string, MatInfo>();

	public static MatInfo MatinfoForName(string strName)
	{
		EnsureLoaded();
		MatInfo matinfo;
		if (s_mpStrMatinfo.TryGetValue(strName, out matinfo))
			return matinfo;

		return new MatInfo{shader=strName};
	}

	static void EnsureLoaded()
	{
		if (s_loadcount == ModelManager.loadCount)
			return;

		s_loadcount = ModelManager.loadCount;
		s_mpStrMatinfo.Clear();
		MBucket bucket = ModelManager.GetBucket(BUCKET_NAME);
		if (bucket == null)
			return;

		int iline = 0;
		foreach (string strLine in bucket.lines)
		{
			iline += 1;
			int icolon = strLine.IndexOf(':');
			if (icolon < 0)
			{
				LogError(strLine, "need at least [id: shader], got [" + strLine + "]");
				continue;
			}

			speedstr[] aryParms;
			if (!Arguments.FTrySplitArgs(strLine, icolon + 1, strLine.Length, out aryParms, ArgumentsStyle.Madlib | ArgumentsStyle.StripWhitespace)
				|| aryParms.Length == 0)
			{
				LogError(strLine, "need at least [id: shader], got [" + strLine + "]");
				continue;
			}
			MatInfo matinfo = new MatInfo{shader=aryParms[0]};
			for (int iParm = 1; iParm < aryParms.Length; ++iParm)
			{
				// A parameter like "a=b=c" splits into three parts and is rejected. parms stays
				// null for a line that names only a shader.
				speedstr[] aryKv = aryParms[iParm].Split('=');
				if (aryKv.Length != 2)
				{
					LogError(strLine, "parameter [" + (string)aryParms[iParm] + "] should look like [name=value]");
					continue;
				}
				if (matinfo.parms == null)
					matinfo.parms = new Dictionary<string, string>();
				matinfo.parms[aryKv[0]] = aryKv[1];
			}

			// The key is the untrimmed text before the colon; a repeated id replaces the earlier
			// entry.
			s_mpStrMatinfo[strLine.Substring(0, icolon)] = matinfo;
		}
	}

	static void LogError(string strLine, string strError)
	{
	}
}
