/*
 * Holds a list of strings read from a JSON array and serves them by random pick, by index, or in a
 * shuffled order that avoids quick repeats. The same lines can also be read as key/value props.
 * The first key lookup splits each "key: value" line into the inherited data store, once per case
 * mode, and the case-insensitive mode stores its keys upper-cased. The line count is kept as a
 * string and returned for "linecount" without building props. Lookup resolves "bucket.field"
 * references through the model manager.
 */
using System.Collections.Generic;
using UnityEngine;

public class MBucket : MData {

	public const string KEY_LINE_COUNT = "linecount";
	public List<string> lines = new List<string>();  
	/// <summary>
	/// Stays "0" when the array is missing or yields no lines.
	/// </summary>
	private string m_strLineCount = "0";
    
	/// <summary>
	/// Permutation of line indices for StrUnique, in which the first m_cNUnique entries have not
	/// yet been served this round.
	/// </summary>
	private int[] m_aNUnique;
	private int m_cNUnique;
    private bool m_fConvertedToProps;
    private bool m_fCaseInsensitive;
    public int version { get; private set; }

	public MBucket(string i, JSONObject js): base(Category.BUCKET,i) {
		if (js == null)
			return;
		if (js.IsArray) {
			
			foreach (JSONObject a in js.list) {
				
				if (a.IsString) {
					// Strings starting with "//" are dropped as comments. Numbers are rounded to
					// integers, so 2.6 becomes "3", and other non-string values are stored as
					// their JSON text.
					if (!a.str.StartsWith("//")) {
						lines.Add(ScriptParser.StrProcessEscapement(a.str));
					}
				}
				else if (a.IsNumber) {
					lines.Add(Mathf.RoundToInt(a.f).ToString());
				}
				else if (a.IsBool) {
					lines.Add(a.b.ToString());
				}
				else {
					lines.Add(a.ToString());
				}
			}
		}
		
		if (lines != null && lines.Count > 0) {
			m_strLineCount = lines.Count.ToString();
		}
	}

	public MBucket Clone() {
		// The clone is built from null JSON, so only the id carries over before the lines, count
		// and data are copied. The unique-order state is not copied, so the clone starts a fresh
		// shuffle.
		MBucket clone = new MBucket(id, null);
		if (lines != null)	{
			foreach (string a in lines) {
				clone.lines.Add(a);
			}
		}
		clone.m_strLineCount = this.m_strLineCount;
		clone.data = this.data.Clone();
		return clone;
	}
	
	public string StrRandom() {
		if (lines.Count < 1)
			return "[BUCKET " + id + " IS EMPTY]";
		return lines[Random.Range(0, lines.Count)];
	}

    public string StrIndex(int iStr) {
        if (iStr < 0 || lines.Count <= iStr) {
            return "[BUCKET " + id + " index out of range: " + iStr + "]";
        }
        return lines[iStr];

    }
	
	public string StrUnique() {
		if (lines.Count < 1) {
			return "[BUCKET " + id + " IS EMPTY]";
		}
		
		int idxStr;
		
		if (m_aNUnique == null)	{
			m_aNUnique = new int[lines.Count];
			for (int i = 0; i < m_aNUnique.Length; i++)	{
				m_aNUnique[i] = i;
			}
			Shuffle(m_aNUnique, m_aNUnique.Length);
			m_cNUnique = 0;
		}

		// When a round is used up, the most recently served quarter is held back. With 8 lines,
		// cToRecycle is 2, and positions 0 and 1 (the last two served) swap to positions 7 and 6.
		// The count becomes 6, and only those 6 are reshuffled. Fewer than 4 lines hold nothing
		// back.
		if (m_cNUnique < 1)	{
			const float kRecycleRatio = 0.25f;
			int cToRecycle = (int)(lines.Count * kRecycleRatio);
			for (int i = 0; i < cToRecycle; i++)	{
				int j = m_aNUnique[i];
				m_aNUnique[i] = m_aNUnique[m_aNUnique.Length - 1 - i];
				m_aNUnique[m_aNUnique.Length - 1 - i] = j;
			}
			m_cNUnique = m_aNUnique.Length - cToRecycle;
			Shuffle(m_aNUnique, m_cNUnique);	
		}
		
		// Entries are served from the top of the unserved range downward.
		m_cNUnique--;
		idxStr = m_aNUnique[m_cNUnique];
		return StrIndex(idxStr);
	}
	
	/// <summary>
	/// Swaps each of the first cN entries with a random index in [0, cN), leaving entries beyond cN
	/// untouched.
	/// </summary>
	private void Shuffle(int[] aN, int cN) {
		for (int i = 0; i < cN; i++) {
			int j = UnityEngine.Random.Range(0, cN);
			int tmp = aN[i];
			aN[i] = aN[j];
			aN[j] = tmp;
		}
	}
    
    public void ConvertToProps() {
        ConvertToPropsInternal(false);
    }
    public void ConvertToPropsI() {
        ConvertToPropsInternal(true);
    }
    private void ConvertToPropsInternal(bool fCaseInsensitive) {
        // A repeat call in the same mode returns early. Switching modes parses again, but keys
        // written in the other mode stay in data.
        if (m_fConvertedToProps && m_fCaseInsensitive == fCaseInsensitive) {
            return;
        }
        
        m_fConvertedToProps = true;
        m_fCaseInsensitive = fCaseInsensitive;

        if (lines == null) {
            return;
        }
        foreach (string strLine in lines) {
            if (string.IsNullOrEmpty(strLine)) {
                continue;
            }

            // Lines without a colon are skipped. The key is trimmed but the value is not, so
            // "color: red" stores " red" under "color". A later duplicate key overwrites an
            // earlier one.
            int idxColon = strLine.IndexOf(':');
            if (idxColon < 0) {
                continue;
            }

            string key = strLine.Substring(0, idxColon).Trim();
            if (m_fCaseInsensitive) {
                key = key.ToUpper();
            }
            string value = strLine.Substring(idxColon + 1);
            data[key] = value;
        }
    }

    public override string GetString(speedstr strKey, string strDefault = null, bool fWarnIfNotFound = true) {
        if (strKey == KEY_LINE_COUNT) {
            return m_strLineCount;
        }

        // Always parses in case-sensitive mode, so alternating this with GetStringI parses the
        // lines again each time the mode changes.
        ConvertToProps();
        return base.GetString(strKey, strDefault, fWarnIfNotFound);
    }
    public string GetStringI(string strKey, string strDefault = null, bool fWarnIfNotFound = true)
    {
        ConvertToPropsI();
        return base.GetString(strKey.ToUpper(), strDefault, fWarnIfNotFound);
    }
    /// <summary>
    /// Version counts SetString and RemoveKey calls. Prop parsing writes data directly and does not
    /// bump it.
    /// </summary>
    public override void SetString(speedstr key, string nv) {
        base.SetString(key, nv);
        version++;
    }
    public override bool HasKey(speedstr key) {
        ConvertToProps();
        return base.HasKey(key);
    }
    public override void RemoveKey(speedstr key) {
        base.RemoveKey(key);
        version++;
    }
    public override IEnumerator<speedstr> GetEnumerator ()
    {
        ConvertToProps();
        return base.GetEnumerator();
    }

    public static string Lookup(string strRef, bool fWarnIfNotFound = true) {
        if (string.IsNullOrEmpty(strRef)) {
            return null;
        }
        // The reference is split at the first dot, so "a.b.c" reads field "b.c" from bucket "a". A
        // missing dot, a leading or trailing dot, or an unknown bucket returns the input
        // unchanged.
        int idxDot = strRef.IndexOf('.');
        if (idxDot < 0) {
            return strRef;
        }
        if (idxDot < 1) {
            return strRef;
        }
        if (idxDot >= strRef.Length - 1) {
            return strRef;
        }
        string strBucketID = strRef.Substring(0, idxDot);
        MBucket bucket = null;
        {
            bucket = ModelManager.GetBucket(strBucketID);
        }
        if (bucket == null) {
            return strRef;
        }
        string strField = strRef.Substring(idxDot + 1);

        // The field is read case-insensitively with the reference itself as the default, and the
        // result then passes through Madlib.Str.
        return Madlib.Str(bucket.GetStringI(
            strField, strRef, fWarnIfNotFound));
    }
}
