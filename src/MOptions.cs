/*
 * Builds the list of option descriptions from the ui_options bucket and rebuilds it whenever
 * ModelManager.loadCount changes. A line without a colon starts a new option whose flag is that
 * line. The "field: value" lines after it fill in its visibility, name, tooltip and values.
 * Refresh_Old reads a one-line-per-option format into the same list.
 */
using System.Collections.Generic;

public class MOptions
{
	public const string BUCKET = "ui_options";

	/// <summary>
	/// Starts at -1 so that a load count of 0 still triggers the first build.
	/// </summary>
	static int s_loadcountLast = -1;
	static List<OptionInfo> s_aryOptinfo = new List<OptionInfo>();
	
	/// <summary>
	/// Returns the shared list itself, which a later refresh clears and refills.
	/// </summary>
	public static List<OptionInfo> optionInfo { get {
		Refresh();
		return s_aryOptinfo;
	}}

	static void Refresh()
	{
		if (s_loadcountLast == ModelManager.loadCount)
			return;

		s_loadcountLast = ModelManager.loadCount;
		s_aryOptinfo.Clear();
		MBucket bucket = ModelManager.GetBucket(BUCKET);
		if (bucket == null)
			return;

		if (bucket.lines == null)
			return;

		OptionInfo soCur = new OptionInfo();
		foreach (string strLine in bucket.lines)
		{
			var strT = strLine.Trim();
			if (string.IsNullOrEmpty(strT))
				continue;

			int iCrack = strLine.IndexOf(':');
			if (iCrack < 0)
			{
				// The previous option is kept only if it has a flag, so field lines before the
				// first flag line are discarded.
				if (soCur.flag != null)
					s_aryOptinfo.Add(soCur);
				soCur = new OptionInfo();
				soCur.flag = strT;
				continue;
			}

			string strField = strLine.Substring(0, iCrack).Trim();
			string strVal = strLine.Substring(iCrack+1).Trim();
			switch (strField)
			{
			case "visible":
				// Tokens are not trimmed, so "always, title" sets always but not title. Unknown
				// tokens are ignored.
				foreach (var strVis in strVal.Split(','))
				{
					switch (strVis)
					{
					case "always": soCur.always = true; break;
					case "title": soCur.title = true; break;
					case "combat": soCur.combat = true; break;
					case "invert": soCur.invert = true; break;
					}
				}
				break;
			case "name":
				soCur.displayName = strVal;
				break;
			case "tooltip":
				// Example: "(Shows hints)" becomes "literal:Shows hints".
				if (strVal.StartsWith('(') && strVal.EndsWith(')'))
					strVal = strVal.Substring(1, strVal.Length-2);
				soCur.tooltip = "literal:" + strVal;
				break;
			case "values":
				var aryValues = strVal.Split(',');
				soCur.values = new string[aryValues.Length];
				for (int i = 0; i < aryValues.Length; ++i)
					soCur.values[i] = aryValues[i].Trim();
				break;
			}
		}
		// The last option has no later flag line to flush it, so it is added here.
		if (soCur.flag != null)
			s_aryOptinfo.Add(soCur);
	}

	static void Refresh_Old()
	{
		if (s_loadcountLast == ModelManager.loadCount)
			return;

		s_loadcountLast = ModelManager.loadCount;
		s_aryOptinfo.Clear();
		MBucket bucket = ModelManager.GetBucket(BUCKET);
		if (bucket != null && bucket.lines != null)
		{
			foreach (string strLine in bucket.lines)
			{
				speedstr[] aryStr;
				if (!Arguments.FTrySplitArgs(strLine, out aryStr, ArgumentsStyle.Deluxe))
					continue;
				if (aryStr.Length < 2)
					continue;

				int iStr = 0;
				// Line format: the flag, then any of the keywords invert, always, title and
				// combat, then a name and an optional tooltip. For example, "hints invert Hints
				// (Tip)" is an inverted option named Hints with tooltip Tip. values stays null.
				string strComp = aryStr[iStr++];
				bool fInvert = false;
				bool fAlways = false;
				bool fTitle = false;
				bool fCombatOnly = false;
				for (int i = 0; i < aryStr.Length; i++)
				{
					if (aryStr[iStr] == "invert")
					{
						++iStr;
						fInvert = true;
					}
					else if (aryStr[iStr] == "always")
					{
						++iStr;
						fAlways = true;
					}
					else if (aryStr[iStr] == "title")
					{
						++iStr;
						fTitle = true;
					}
					else if (aryStr[iStr] == "combat")
					{
						++iStr;
						fCombatOnly = true;
					}
					else
					{
						break;
					}
				}
				// A line with no name after its keywords is skipped.
				if (iStr >= aryStr.Length)
					continue;

				speedstr strName = aryStr[iStr++];
				speedstr strTooltip = (iStr < aryStr.Length) ? aryStr[iStr++] : (speedstr)(string)null;
				if (strTooltip.StartsWith('(') && strTooltip.EndsWith(')'))
					strTooltip = strTooltip.Substring(1, strTooltip.Length-2);

				OptionInfo options;
				options.flag = strComp;
				options.displayName = strName;
				options.tooltip = strTooltip;
				options.always = fAlways;
				options.invert = fInvert;
				options.title = fTitle;
				options.combat = fCombatOnly;
				options.values = null;

				s_aryOptinfo.Add(options);
			}
		}
	}
}
