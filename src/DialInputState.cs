/*
 * Prompts the player with a set of dials whose options are the lines of a named model bucket. On
 * submit it pops and hands the joined chosen values and their indexes to a callback. The default
 * selection submits whatever the dials currently show.
 */
using System;
using UnityEngine;

public class DialInputState : PromptState {

    public const string NAME = "dialinput";
    private const string PREFAB_NAME = "prefabs/ui/dials_ui";

    private string m_strBucket;
    private int m_cStrOut;
    private string m_strDefault;
    private string m_strText;
    private Action<string, int[]> m_onSubmit;

    private Dials m_dials;

    public DialInputState(string strBucket, int cStrOut, string strDefault, string strText, Action<string, int[]> onSubmit)
        : base(NAME, true) {
        m_strBucket = strBucket;
        m_cStrOut = cStrOut;
        m_strDefault = strDefault;
        m_strText = strText;
        m_onSubmit = onSubmit;
    }

    public override void OnPush() {
        m_dials = GameObject.Instantiate<Dials>(PrefabLoader.Load<Dials>(PREFAB_NAME));
        m_dials.transform.SetParent(UI.dialogParent, false);
        m_dials.onSubmit += OnSubmit;

        // Set up params for the dials.
        m_dials.optionCount = m_cStrOut;
        // Defaults are pipe separated, e.g. "a|b" gives { "a", "b" }; null gives no defaults.
        m_dials.defaults = m_strDefault == null ? null : m_strDefault.Split('|');
        m_dials.text = m_strText;

        MBucket bucket = ModelManager.GetBucket(m_strBucket);
        // Without the bucket, the dials get no options and Init is never called.
        if (bucket != null) {
            m_dials.options = bucket.lines.ToArray();
        } else {
            return;
        }

        m_dials.Init();
    }

    public override void OnPop() {
        if (m_dials != null) {
            GameObject.Destroy(m_dials.gameObject);
            m_dials = null;
        }
    }

    private void OnSubmit() {
        string[] astr = null;
        int[] aindex = null;
        if (m_dials != null) {
            // Read before PopSelf, because OnPop destroys the dials and clears m_dials.
            astr = m_dials.currentValues;
            aindex = m_dials.currentIndexes;
        }

        PopSelf();

        if (m_onSubmit != null) {
            // The values are joined with no separator, e.g. { "ab", "c" } becomes "abc".
            m_onSubmit(string.Concat(astr), aindex);
        }
    }

    public override void SelectDefault() {
        OnSubmit();
    }
}
