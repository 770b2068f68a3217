/*
 * Holds stat adjustments as an MData whose keys name enchantments and whose values are usually
 * integer amounts, with a version counter bumped on every SetString or RemoveKey.
 * FormatEnchantments turns the keys into display lines, using description formats that
 * EnchantmentsLookup loads from the "ui_enchantments" bucket and rebuilds when
 * ModelManager.loadCount changes. Each line is wrapped in a "<link=ench:key>" tag so it can be
 * highlighted and acted on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class MStatAdjustments : MData
{
    /// <summary>
    /// MEffect.version adds this value times 10000 to its own.
    /// </summary>
    public int version { get; private set;}

	public MStatAdjustments(string id, Dictionary<string, string> data) : base(Category.STAT_ADJUSTMENTS, id, data) {}
	public MStatAdjustments(string id, Dictionary<speedstr, string> data) : base(Category.STAT_ADJUSTMENTS, id, data) {}
    public MStatAdjustments(string id) : base(Category.STAT_ADJUSTMENTS, id) {}

	// methods for accessing enchantment values
	public MStatAdjustments Clone()
	{
        // The copy starts with version 0 because version is not copied.
        return new MStatAdjustments(id, ExtensionMethods.Clone(data));
    }

    public override void SetString(speedstr key, string nv)
    {
        base.SetString(key, nv);
        Touch();
    }

    public override void RemoveKey(speedstr key)
    {
        base.RemoveKey(key);
        Touch();
    }

    public void Touch()
    {
        ++version;
    }

    public void Format(StringBuilder strb, int nCount = 1)
    {
        FormatEnchantments(this, strb, nCount, true);
    }

    /// <summary>
    /// Keys come from GetDataKeys, so "id", "name" and "//" keys are skipped; with fIncludeAll a
    /// key that has no description is printed as its raw name, otherwise it is left out.
    /// </summary>
    public static void FormatEnchantments(MData data, StringBuilder strb, int nCount = 1, bool fIncludeAll = false)
    {
        foreach (speedstr e in data.GetDataKeys())
        {
            string ench = e;
            string strFormat = EnchantmentsLookup.StrDescFromEnchantment(ench);

            if (fIncludeAll && strFormat == null)
                strFormat = ench;
            else if (string.IsNullOrEmpty(strFormat))
                continue;

            if (strb.Length > 0)
                strb.Append('\n');

            // Open Hyperlink similar to a website so we can highlight it and add an action
            strb.Append("<link=ench:");
            strb.Append(ench);
            strb.Append(">");

            // A '*' in the format marks where the value goes; a format without one is copied
            // unchanged.
            int ich = strFormat.IndexOf('*'); // '*' is where the value goes 
            if (ich >= 0) {
                int chStart = ich + 1;

                // Apply cosmetic formatting i.e. make negatives red and add '+' symbols if appropriate
                bool fNegative = false;
                bool fPlus = false;
                // Walks back over any '>' and '+' characters just before the '*'; they set the
                // flags and are not copied, because only strFormat up to ich is appended.
                for (; ich > 0; --ich) {
                    char ch = strFormat[ich - 1];
                    if (ch == '>') {
                        fNegative = true;
                    } else if (ch == '+') {
                        fPlus = true;
                    } else {
                        break;
                    }
                }

                // add the value
                string str = data.GetString(ench, null);
                // Format "+*% Speed" with value 5 and nCount 2 prints "+10% Speed", while value -3
                // prints "-6% Speed", since the plus is dropped for a negative result; a
                // non-integer value is printed as stored, unscaled.
                if (int.TryParse(str, out int n))
                {
                    int delta = n * nCount;

                    if (delta < 0) {
                        // the format already marks negatives, so drop the sign there
                        if (fNegative) {
                            delta = -delta;
                        } else {
                            fPlus = false;
                        }
                    }
                    str = delta.ToString();
                }
                strb.Append(strFormat, 0, ich);
                if (fPlus)
                    strb.Append('+');			
                strb.Append(str);

                strb.Append(strFormat, chStart, strFormat.Length - chStart);
            }
            else
            {
                strb.Append(strFormat);
            }

            strb.Append("</link>");
        }
    }

    /// <summary>
    /// Returns null when there is no "bluetext" entry.
    /// </summary>
    public string StrBlueText()
    {
        return GetString("bluetext", null, false);
    }
}

/// <summary>
/// Holds the enchantment description formats, keyed by enchantment id.
/// </summary>
public class EnchantmentsLookup
{
    static Dictionary<string, string> s_mpIdDesc = new Dictionary<string, string>();
    static int s_loadcount = 0;

    // Given an enchantment type, return a string for its usage.
    // E.g. "*% Heaviness" shows "15% Heaviness"
    public static string StrDescFromEnchantment(string strEnchantment)
    {
        // Reloads lazily whenever the model load count moves on from the count it last loaded at.
        if (s_loadcount != ModelManager.loadCount)
        {
            s_loadcount = ModelManager.loadCount;
            Load();
        }

        string strDesc;
        if (s_mpIdDesc.TryGetValue(strEnchantment, out strDesc))
            return strDesc;

        return null;
    }

    private static void Load()
    {
        s_mpIdDesc.Clear();

        MBucket bucket = ModelManager.GetBucket("ui_enchantments");
        if (bucket == null)
            return;

        // Each line is split at its first comma into a trimmed id and description; lines without a
        // comma are ignored and a later duplicate id replaces an earlier one.
        foreach (var line in bucket.lines)
        {
            int ich = line.IndexOf(',');
            if (ich >= 0)
                s_mpIdDesc[line.Substring(0, ich).Trim()] = line.Substring(ich + 1).Trim();
        }
    }
}
