/// <summary>
/// Holds one record plus a dictionary of child elements, each built from an entry of the record's
/// "elements" JSON field and keyed by its id. A path-style lookup of "element" or "elements"
/// returns a cached view that resolves element ids and enumerates them. Each element counts its own
/// edits: most key changes bump version, keys in the rebuild list also bump versionRebuild, and
/// keys in the no-touch list change neither. MWaaVersioned is a copy that falls back to the
/// parallax bucket for missing keys and records which keys were edited. MParallaxInfo caches that
/// bucket and the base names of its keys, and reloads them whenever ModelManager's load count
/// changes.
/// </summary>
public class MWaa : MData
{
    /// <summary>
    /// The view holds only a back-reference to its owner, so it reflects elements added to or
    /// removed from the owner's dictionary after it was created.
    /// </summary>
    private class MElements : MData
    {
        private MWaa m_waa;

        public MElements(MWaa waa)
            : base(Category.FLAGS, "elements")
        {
            this.m_waa = waa;
        }

        /// <summary>
        /// Returns null when there is no owner, and also when the id is absent, because
        /// ElementForId returns null for unknown ids.
        /// </summary>
        public override MData ResolveSubData(speedstr strKey)
        {
            if (m_waa == null)
            {
                return null;
            }

            return m_waa.ElementForId(strKey);
        }

        /// <summary>
        /// Yields the owner's dictionary keys lazily, so the keys are read at enumeration time
        /// rather than when the view was built.
        /// </summary>
        public override System.Collections.Generic.IEnumerator<speedstr> GetEnumerator()
        {
            foreach (var ie in m_waa.elements.Keys)
            {
                yield return ie;
            }
        }
    }

    public class MElement : MData
    {
        public const int VERSION_INVALID = -1;
        public const string PARENT_ELEMENT = "parentelement";
        public const string KEY_ON_CREATE_SCRIPT = "oncreate";
        public const string KEY_ON_ENTER_VOLUME_SCRIPT = "onentervolume";
        public const string KEY_ON_EXIT_VOLUME_SCRIPT = "onexitvolume";
        public const string KEY_SCRIPT = "script";
        public const string KEY_UNUSEDNODE = "scriptnode";
        public const string KEY_USEDSCRIPT = "usedscript";
        public const string KEY_USEDNODE = "usednode";
        public const string DEFAULT_USEDNODE = "used";

        /// <summary>
        /// Keys whose change bumps versionRebuild in addition to version (see TouchInternal).
        /// </summary>
        private static speedstr[] s_aStrPropRebuild = new speedstr[]
        {
            "door", "usedprefab", "prefab", "usedasset", "asset", "notilt", "crop", "width", "height", "shootableheight", "stretchy", "stretchz", "noshadow", "extendforward", "extendback", "trackposition", "proximity", "shader",
        };

        // Updates which the client does make, but don't undergo versioning.
        private static speedstr[] s_aStrPropNoTouch = new speedstr[]
        {
            "x", "z", "flip", "usedscript", "script", "trackcamera", "floatheight",
            "alpha", "blacklevel", "whitelevel",
            "moving", "idle", "move", "movespeed",
            "animoffset",
        };

        /// <summary>
        /// The four constructors differ only in the dictionary's key type and whether an id is
        /// passed; each one disables removeZeroes and starts both counters at zero.
        /// </summary>
        public MElement(System.Collections.Generic.Dictionary<string, string> data, string strWaaid)
            : base(Category.WAA_ELEMENT, data)
        {
            removeZeroes = false;
            this.waaid = strWaaid;
            this.version = 0;
            this.versionRebuild = 0;
        }

        public MElement(string i, System.Collections.Generic.Dictionary<string, string> d, string strWaaid)
            : base(Category.WAA_ELEMENT, i, d)
        {
            removeZeroes = false;
            this.waaid = strWaaid;
            this.version = 0;
            this.versionRebuild = 0;
        }

        public MElement(System.Collections.Generic.Dictionary<speedstr, string> data, string strWaaid)
            : base(Category.WAA_ELEMENT, data)
        {
            removeZeroes = false;
            this.waaid = strWaaid;
            this.version = 0;
            this.versionRebuild = 0;
        }

        public MElement(string i, System.Collections.Generic.Dictionary<speedstr, string> d, string strWaaid)
            : base(Category.WAA_ELEMENT, i, d)
        {
            removeZeroes = false;
            this.waaid = strWaaid;
            this.version = 0;
            this.versionRebuild = 0;
        }

        /// <summary>
        /// The copy gets cloned data, the same id and the same waaid, but its version counters
        /// restart at zero and it has no nav offset, because those are not stored in the data.
        /// </summary>
        public MWaa.MElement Clone()
        {
            return new MWaa.MElement(this.id, this.data.Clone(), this.waaid);
        }

        /// <summary>
        /// The value is stored before TouchInternal runs, so the counters reflect a change that has
        /// already been applied.
        /// </summary>
        public override void SetString(speedstr key, string nv)
        {
            base.SetString(key, nv);
            TouchInternal(key);
        }

        /// <summary>
        /// Removing a key counts as an edit in the same way as setting it.
        /// </summary>
        public override void RemoveKey(speedstr key)
        {
            base.RemoveKey(key);
            TouchInternal(key);
        }

        /// <summary>
        /// Keys in the no-touch list are checked first and change nothing. For example, "x" leaves
        /// both counters alone, "prefab" adds 1 to version and 1 to versionRebuild, and
        /// "floordecal" adds 1 to version only. Both lists are searched linearly with
        /// Array.IndexOf.
        /// </summary>
        private void TouchInternal(speedstr strKey)
        {
            if (System.Array.IndexOf(s_aStrPropNoTouch, strKey) >= 0)
            {
                return;
            }

            Touch();

            if (System.Array.IndexOf(s_aStrPropRebuild, strKey) >= 0)
            {
                TouchForRebuild();
            }
        }

        /// <summary>
        /// Public so callers can force a version bump without changing any key.
        /// </summary>
        public void Touch()
        {
            ++this.version;
        }

        public void TouchForRebuild()
        {
            ++this.versionRebuild;
        }

        public bool isFloorDecal
        {
            get
            {
                return this.GetBool("floordecal", false, false);
            }

            set
            {
                this.SetBool("floordecal", value);
            }
        }

        public string parentElement
        {
            get
            {
                return this.GetString(PARENT_ELEMENT, null, false);
            }
        }

        public bool interesting
        {
            get
            {
                return this.GetBool("interesting", false, false);
            }

            set
            {
                this.SetBool("interesting", value);
            }
        }

        public bool flip
        {
            get
            {
                return this.GetBool("flip", false, false);
            }

            set
            {
                this.SetBool("flip", value);
            }
        }

        /// <summary>
        /// The nav offset lives only on this object and not in the key data, so Clone and the data
        /// dictionary do not carry it.
        /// </summary>
        public bool hasNavOffset
        {
            get;
            private set;
        }

        public int xNavOffset
        {
            get;
            private set;
        }

        public int yNavOffset
        {
            get;
            private set;
        }

        public void SetNavOffset(int x, int y)
        {
            this.hasNavOffset = true;
            this.xNavOffset = x;
            this.yNavOffset = y;
        }

        /// <summary>
        /// Leaves xNavOffset and yNavOffset at their old values; only hasNavOffset says whether
        /// they apply.
        /// </summary>
        public void ClearNavOffset()
        {
            this.hasNavOffset = false;
        }


        public string waaid
        {
            get;
            private set;
        }

        public string condition
        {
            get
            {
                return GetString("condition", null, false);
            }
        }

        /// <summary>
        /// Because the setter is private, the counter changes only through Touch, by one per
        /// counted edit since construction or cloning.
        /// </summary>
        public int version
        {
            get;
            private set;
        }

        public int versionRebuild
        {
            get;
            private set;
        }

        /// <summary>
        /// Resolution has two steps. If the element has a non-empty value under strScriptKey, that
        /// value is the script name and no state is given. Otherwise the "script" key names an
        /// MScript, and a call is returned only when that script exists in ModelManager and has a
        /// state named strScriptKey. For example, with script="s", no "oncreate" key, and s having
        /// an "oncreate" state, this returns Create("s", "oncreate"); if s lacks that state, it
        /// returns None.
        /// </summary>
        public ScriptCallInfo SciFind(string strScriptKey)
        {
            string nameScript = GetString(strScriptKey, null, false);
            if (!string.IsNullOrEmpty(nameScript))
            {
                return ScriptCallInfo.Create(nameScript, null);
            }

            nameScript = GetString(KEY_SCRIPT, null, false);
            if (string.IsNullOrEmpty(nameScript))
            {
                return ScriptCallInfo.None;
            }

            MScript script = ModelManager.GetScript(nameScript);
            if (script == null)
            {
                return ScriptCallInfo.None;
            }

            if (!script.FHasState(strScriptKey))
            {
                return ScriptCallInfo.None;
            }

            return ScriptCallInfo.Create(nameScript, strScriptKey);
        }

        /// <summary>
        /// These three properties run SciFind on every read, so edits to the script keys are seen
        /// immediately.
        /// </summary>
        public ScriptCallInfo onCreateScript
        {
            get
            {
                return SciFind(KEY_ON_CREATE_SCRIPT);
            }
        }

        public ScriptCallInfo onEnterVolumeScript
        {
            get
            {
                return SciFind(KEY_ON_ENTER_VOLUME_SCRIPT);
            }
        }

        public ScriptCallInfo onExitVolumeScript
        {
            get
            {
                return SciFind(KEY_ON_EXIT_VOLUME_SCRIPT);
            }
        }

    }

    /// <summary>
    /// Created on the first ResolveSubData call for "element" or "elements" and reused afterwards.
    /// </summary>
    private MElements m_elements;

    /// <summary>
    /// Keyed by element id; filled by the JSON constructor or by the Clone methods, and read by the
    /// MElements view.
    /// </summary>
    public System.Collections.Generic.Dictionary<speedstr, MWaa.MElement> elements = new System.Collections.Generic.Dictionary<speedstr, MWaa.MElement>();

    /// <summary>
    /// The base record receives the whole JSON dictionary, and each child of the "elements" field
    /// becomes an element whose id is its JSON key and whose waaid is this record's id i.
    /// </summary>
    public MWaa(string i, JSONObject js)
        : base(Category.WAA, i, js.ToDictionary())
    {
        removeZeroes = false;

        JSONObject jsonElements = js.GetField("elements");
        if ((null != jsonElements) && (null != jsonElements.keys))
        {
            foreach (string key in jsonElements.keys)
            {
                JSONObject jo = jsonElements[key];

                MWaa.MElement element = new MWaa.MElement(key, jo.ToDictionary(), i);

                this.elements[new speedstr(element.id)] = element;
            }
        }
    }

    /// <summary>
    /// Builds a record with no elements; the Clone methods and MWaaVersioned fill the elements
    /// afterwards.
    /// </summary>
    protected MWaa(string id, System.Collections.Generic.Dictionary<speedstr, string> d)
        : base(Category.WAA, id, d)
    {
        removeZeroes = false;
    }

    /// <summary>
    /// Each element is cloned too, so edits to the copy's elements do not reach this record's
    /// elements; the copied elements start with version counters at zero.
    /// </summary>
    public MWaa Clone()
    {
        var other = new MWaa(this.id, this.data.Clone());

        foreach (var kvpair in this.elements)
        {
            other.elements[kvpair.Key] = kvpair.Value.Clone();
        }

        return other;
    }

    /// <summary>
    /// Elements are written straight into the dictionary rather than through SetString, so the
    /// versioned copy starts with an empty change set.
    /// </summary>
    public MWaaVersioned CloneWithVersioning()
    {
        var other = new MWaaVersioned(this.id, this.data.Clone());

        foreach (var kvpair in this.elements)
        {
            other.elements[kvpair.Key] = kvpair.Value.Clone();
        }

        return other;
    }

    public MElement ElementForId(speedstr strId)
    {
        MElement element;

        if (!this.elements.TryGetValue(strId, out element))
        {
            return null;
        }

        return element;
    }

    /// <summary>
    /// Both names return the same cached view; any other key returns null instead of falling back
    /// to the base class.
    /// </summary>
    public override MData ResolveSubData(speedstr strKey)
    {
        if (strKey == "element" || strKey == "elements")
        {
            if (this.m_elements == null)
            {
                this.m_elements = new MElements(this);
            }

            return this.m_elements;
        }

        return null;

    }

    /// <summary>
    /// Scans in the dictionary's enumeration order for keys that start with strId. It returns the
    /// first match whose condition is empty or evaluates to non-zero. If no match passes and
    /// fMayIgnoreCondition is set, it returns the first match whose condition failed; otherwise
    /// null. For example, with "lamp_a" (condition 0) and "lamp_b" (no condition), strId "lamp"
    /// gives lamp_b; if lamp_b's condition also failed, the flag would yield lamp_a.
    /// </summary>
    private MElement ElementConditionedInStartingWithId(string strId, bool fMayIgnoreCondition)
    {
        MElement elementFirst = null;
        foreach (var kv in this.elements)
        {
            if (!kv.Key.StartsWith(strId))
            {
                continue;
            }

            string strCondition = kv.Value.condition;
            if (string.IsNullOrEmpty(strCondition))
            {
                return kv.Value;
            }

            int i = MExpression.EvaluateNoContext(strCondition);
            if (i != 0)
            {
                return kv.Value;
            }

            if (fMayIgnoreCondition && elementFirst == null)
            {
                // Keep searching for a result which does meet the condition.
                elementFirst = kv.Value;
            }
        }

        return elementFirst;
    }

    /// <summary>
    /// Returns null when the "aaa_coldstorage" record is not loaded in ModelManager.
    /// </summary>
    public static MWaa.MElement ElementFromColdStorage(string strId, bool fMayIgnoreCondition = false)
    {
        MWaa waa = ModelManager.GetWaa("aaa_coldstorage");
        if ((null == waa))
        {
            return null;
        }

        return waa.ElementConditionedInStartingWithId(strId, fMayIgnoreCondition);
    }
}

/// <summary>
/// A waa copy whose reads fall back to the parallax bucket and whose writes to non-parallax keys
/// are recorded until ClearChanges.
/// </summary>
public class MWaaVersioned : MWaa
{
    public MWaaVersioned(string id, System.Collections.Generic.Dictionary<speedstr, string> data)
        : base(id, data)
    {
    }

    /// <summary>
    /// Retrieves the key's value from the MWaaVersioned. If the key's value is 1 then the value is obtained from the MParallaxInfo and if the value is 0, defval is returned.
    /// If the key's value is any string which is not "1" or "0" then the value is obtained from the MWaaVersioned.  Otherwise defval is returned.
    /// Used for decor keys that have a parallax fallback value.
    /// </summary>
    public string GetStringParallaxFallback(string key, string defval = "", bool warnIfNotFound = true)
    {
        // Passing null as the default lets a missing key be told apart from a stored value. For
        // example, if the stored value is "1" and the bucket has "0.5", the result is "0.5"; if
        // the bucket lacks the key, defval is returned.
        string value = base.GetString(key, null, warnIfNotFound);
        if (value == "1")
        {
            value = MParallaxInfo.GetString(key);
        }
        else
        if (value == "0")
        {
            value = null;
        }

        if (value != null)
        {
            return value;
        }

        return defval;
    }

    /// <summary>
    /// warnIfNotFound is ignored here. Lookup order is this record, then the parallax bucket, then
    /// defval, so a key absent from both sources gives defval without a warning.
    /// </summary>
    public override string GetString(speedstr key, string defval = "", bool warnIfNotFound = true)
    {
        string value = base.GetString(key, null, false);
        if (value != null)
        {
            return value;
        }

        value = MParallaxInfo.GetString(key);
        if (value != null)
        {
            return value;
        }

        return defval;
    }

    /// <summary>
    /// Holds keys edited through SetString or RemoveKey, excluding parallax-related keys. Only
    /// ClearChanges empties it.
    /// </summary>
    private System.Collections.Generic.HashSet<string> m_setKeysChanged = new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// The value is always stored; the checks below only decide whether the key is recorded.
    /// Excluded keys are parallax layer data names (a bucket base name, an underscore and a suffix)
    /// and keys starting with "parallax" or "foregroundparallax".
    /// </summary>
    public override void SetString(speedstr key, string nv)
    {
        base.SetString(key, nv);
        if (MParallaxInfo.FIsLayerDataName(key))
        {
            return;
        }

        if (key.StartsWith("parallax"))
        {
            return;
        }

        if (key.StartsWith("foregroundparallax"))
        {
            return;
        }

        // The touch mechanism no longer strips out zero default values,
        // so trust the value that is stored.
        this.m_setKeysChanged.Add(key);
    }

    /// <summary>
    /// Applies the same three exclusions as SetString, in a different order; each one simply
    /// returns, so the order does not change the outcome.
    /// </summary>
    public override void RemoveKey(speedstr key)
    {
        base.RemoveKey(key);
        if (key.StartsWith("parallax"))
        {
            return;
        }

        if (key.StartsWith("foregroundparallax"))
        {
            return;
        }

        if (MParallaxInfo.FIsLayerDataName(key))
        {
            return;
        }

        // The touch mechanism no longer strips out zero default values,
        // so trust the value that is stored.
        this.m_setKeysChanged.Add(key);
    }

    public bool FHasChanges()
    {
        return this.m_setKeysChanged.Count > 0;
    }

    public bool FIsChanged(string strKey)
    {
        return this.m_setKeysChanged.Contains(strKey);
    }

    /// <summary>
    /// Linear scan of the change set. An empty prefix returns true whenever any key has changed,
    /// because every string starts with "".
    /// </summary>
    public bool FIsChangedPrefix(string strKey)
    {
        foreach (var kvp in this.m_setKeysChanged)
        {
            if (kvp.StartsWith(strKey))
            {
                return true;
            }
        }

        return false;
    }

    public void ClearChanges()
    {
        this.m_setKeysChanged.Clear();
    }
}

/// <summary>
/// A static cache of the parallax bucket and of the base names of its keys, refreshed lazily by
/// Ensure.
/// </summary>
public class MParallaxInfo
{
    public const string BUCKET_NAME = "data_parallax";

    /// <summary>
    /// Returns the cached list itself rather than a copy, after refreshing it if a reload has
    /// happened.
    /// </summary>
    public static System.Collections.Generic.List<speedstr> LayerNames
    {
        get
        {
            Ensure();
            return s_aryStrBaseName;
        }
    }


    private static MBucket s_bucket;
    private static System.Collections.Generic.List<speedstr> s_aryStrBaseName = new System.Collections.Generic.List<speedstr>();
    /// <summary>
    /// The ModelManager load count seen at the last refresh; when the two differ, Ensure reloads.
    /// </summary>
    private static int s_loadcount;

    /// <summary>
    /// Returns the string associated with the given key or null if the key is not defined.
    /// Unlike MData.GetString it does not allow for a default to be specified.
    /// This is by design as different callers want different defaults.
    /// </summary>
    public static string GetString(speedstr key)
    {
        Ensure();
        return s_bucket != null ? s_bucket.GetString(key, null, false) : null;
    }

    /// <summary>
    /// True when strIn is a base name followed by '_' and at least one more character. With base
    /// "sky": "sky_speed" is true, "sky" is false because it is not longer than the base, and
    /// "skyline" is false because index 3 is not '_'. The length check runs first so that
    /// strIn[strBaseName.Length] stays in range.
    /// </summary>
    public static bool FIsLayerDataName(speedstr strIn)
    {
        Ensure();
        for (int i = 0; i < s_aryStrBaseName.Count; i++)
        {
            speedstr strBaseName = s_aryStrBaseName[i];
            if (strBaseName.Length >= strIn.Length)
            {
                continue;
            }

            if (strIn[strBaseName.Length] != '_')
            {
                continue;
            }

            if (!strIn.StartsWith(strBaseName))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Cheap when the load count is unchanged. The count is stored before the bucket is fetched, so
    /// a missing bucket is not looked up again until the next load. Base names are the text before
    /// the first underscore, and each one is added only once; for example, keys "sky_speed",
    /// "sky_offset" and "ground" add "sky" and "ground".
    /// </summary>
    private static void Ensure()
    {
        if (s_loadcount == ModelManager.loadCount)
        {
            return;
        }
        s_loadcount = ModelManager.loadCount;

        s_bucket = ModelManager.GetBucket(BUCKET_NAME);
        // With no bucket, s_bucket stays null and GetString returns null.
        if (null == s_bucket)
        {
            return;
        }

        foreach (string s in s_bucket)
        {
            speedstr strKey = new speedstr(s);
            int iUnderscore = strKey.IndexOf('_');
            if (iUnderscore >= 0)
            {
                strKey = strKey.Substring(0, iUnderscore);
            }

            if (s_aryStrBaseName.IndexOf(strKey) < 0)
            {
                s_aryStrBaseName.Add(strKey);
            }
        }
    }
}
