/*
 * An effect record is an MData of category EFFECT that can own a nested MStatAdjustments under
 * "code", is built from JSON and serializes back to it. Every SetString or RemoveKey calls Touch,
 * which bumps a local version and takes a fresh effectid from a static counter; the public version
 * folds in the nested code's version so that edits to either change it. Text descriptions are
 * produced by running the "ui_desceffect" script at a label, with a static callback collecting
 * display-line commands into a shared StringBuilder. A disposable struct pushes an evaluation
 * context and pops it on dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/*********
 * This file handles the effects which represent "states" that changed the player, monster, or item state (e.g. on fire, conditioned, grabbed poison by accident, etc) 
 *********/

public class MEffect : MData
{
    public const string DESC_EFFECT_SCRIPT = "ui_desceffect";

    // Our public labels for strDescript
    public const string DESC_EFFECT_ADD_STATE = "addeffect";
    public const string DESC_EFFECT_BOTTOMBAR = "bottombar";
    public const string DESC_EFFECT_CHARSHEET = "charsheet";
    public const string DESC_EFFECT_CHARSHEET_CARD = "charsheetcard";

    int m_version;

    /// <summary>
    /// The code's version is weighted by 10000: local version 3 with code version 2 gives 20003.
    /// </summary>
    public int version {
        get {
            if (code == null)
                return m_version;
            return m_version + code.version*10000;
        }
    }
    /// <summary>
    /// Assigned from the static counter at construction and again on every Touch, so it changes
    /// with each edit.
    /// </summary>
    public int effectid { get; private set;}

    // classic fields
    public MStatAdjustments code { get; private set;}   // Json looks like:"code":{"forcere":"0","forcest":"1"}


    /// <summary>
    /// Only an object-valued "code" field becomes the stat adjustments; any other form leaves code
    /// null.
    /// </summary>
    public MEffect(string id, JSONObject js) : base(Category.EFFECT, id, js.ToDictionary())
    {        
        if (js.HasField("code") )
        {
            JSONObject code_js = js.GetField("code");
            if ( code_js.IsObject )
            {           
                code = new MStatAdjustments("code", code_js.ToDictionary());
            }
        }

        effectid = s_effectidNext++;
    }

    private MEffect(string id, Dictionary<speedstr, string> dict) : base(Category.EFFECT, id, dict)
    {
        effectid = s_effectidNext++;
    }

    /// <summary>
    /// The clone's table is copied through ExtensionMethods.Clone and its code cloned separately;
    /// it gets a new effectid and its local version starts at 0.
    /// </summary>
    public MEffect Clone()
    {
        MEffect data = new MEffect(id, ExtensionMethods.Clone(this.data));
        if (this.code != null)
            data.code = this.code.Clone();
        return data;
    }

    /// <summary>
    /// The stat adjustments are nested back under "code", mirroring what the JSON constructor
    /// reads.
    /// </summary>
    public JSONObject Serialize()
    {
        JSONObject res = JSONObject.Create(this.data);

        if (this.code != null)
        {
            JSONObject code = JSONObject.Create(this.code.data);
            res.AddField("code", code);
        }

        return res;
    }

    // This allows us to lazily create some data while retaining memory and dataflow flexibility
    public override MData ResolveSubData(speedstr strKey)
    {
        // "enchantments" and "code" are both names for the same object, which is created empty on
        // first request without calling Touch.
        if (strKey == "enchantments" || strKey == "code")
        {
            if (code == null)
                code = new MStatAdjustments("code");
            return code;
        }

        return null;
    }

    /**
     * Any change bumps the version
     */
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

    public bool isNew
    {
        get
        {
            return GetBool("new", false, false);
        }

        set
        {
            SetBool("new", value);
        }
    }

    /// <summary>
    /// Called by the SetString and RemoveKey overrides; bumps m_version and also replaces effectid.
    /// </summary>
    public void Touch()
    {
        ++m_version;
        effectid = s_effectidNext++;
    }

    /// <summary>
    /// Returns 0 when there is no code, when the key is missing or when the expanded value is not
    /// an integer.
    /// </summary>
    public int GetDelta(speedstr strKey)
    {
        if (code == null)
            return 0;
        return code.GetMadlibbedInt(strKey, 0, false);
    }

    // go through the list and return the string representation
    public string StrEnchantments(int nCount = 1)
    {
        if (code == null)
            return null;
        StringBuilder strb = new StringBuilder();
        code.Format(strb, nCount);
        if (strb.Length == 0)
            return null;
        return strb.ToString();
    }

    public string StrBlueText()
    {
        if (code == null)
            return null;            
        return code.StrBlueText();
    }

    static int s_effectidNext = 0;

    public string StrDescCharsheet()
    {
        return StrDesc(DESC_EFFECT_CHARSHEET);
    }

    public string StrDescCharsheetCard()
    {
        return StrDesc(DESC_EFFECT_CHARSHEET_CARD);
    }

    public string StrDescBottomBar()
    {
        return StrDesc(DESC_EFFECT_BOTTOMBAR);
    }

    public string StrDescAdd()
    {
        return StrDesc(DESC_EFFECT_ADD_STATE);
    }

    public override string StrDescribe()
    {
        return StrDescAdd();
    }

    /// <summary>
    /// The builder is static so the static callback can reach it; it is set up before the script
    /// runs, read after it returns, then released.
    /// </summary>
    string StrDesc(string strLabel)
    {
        s_strbDesc = new StringBuilder();
        ScriptContext.RunScriptDesc(DESC_EFFECT_SCRIPT, strLabel, DescEffectScriptCallback, "effect", this);
        string str = s_strbDesc.ToString();
        s_strbDesc = null;
        return str;
    }

    static StringBuilder s_strbDesc;

    /// <summary>
    /// Appends the argument text of each display-line op, newline-separated; returns false for
    /// every other op so those are reported as not handled here.
    /// </summary>
    static bool DescEffectScriptCallback(MEvalContext ectx, MCommand cmd)
    {
        switch (cmd.op)
        {
        case MCommand.Op.SHOWBLUELINE:
        case MCommand.Op.SHOWGREENLINE:
        case MCommand.Op.SHOWLINE:
        case MCommand.Op.SHOWSTAT:
        case MCommand.Op.SHOWREDLINE:
        case MCommand.Op.SHOWTITLE:
        case MCommand.Op.DISPLAYLINE:
        {
            if (s_strbDesc.Length > 0)
                s_strbDesc.Append('\n');
            s_strbDesc.Append(cmd.StrArgSay(" "));
        }
        break;

        default:
            return false;
        }

        return true;
    }
}
/// <summary>
/// Intended for a using block: the constructor pushes a non-null context and Dispose pops it once,
/// logging when the current instance is no longer the context this pusher pushed.
/// </summary>
public struct MEvalContextPusher : IDisposable
{
	public MEvalContext context {get; private set;}

	public MEvalContextPusher(MEvalContext ectx)
	{
		context = ectx;
		if (context != null)
			MEvalContext.Push(context);
	}

	public void Dispose()
	{
		if (context != null)
		{
			if (MEvalContext.instance != context)
				Debug.Log("Evaluation context state is broken");
			context = null;
			MEvalContext.Pop();
		}
	}
}
