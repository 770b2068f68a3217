/*
 * Holds a script name with an optional label as a value type, giving a None value, a dotted text
 * form and equality over both strings.
 */
using UnityEngine;

public struct ScriptCallInfo
{
    public string script;
    public string label;

    public static ScriptCallInfo None;

    static ScriptCallInfo()
    {
        None.script = null;
        None.label  = null;
    }

    /// <summary>
    /// A null or empty script means none, even when a label is set.
    /// </summary>
    public bool isNone
    {
        get { return string.IsNullOrEmpty(script); }
    }

    public static ScriptCallInfo Create(string strScript, string strLabel = null)
    {
        ScriptCallInfo sci;
        sci.script = strScript;
        sci.label  = strLabel;

        return sci;
    }

    /// <summary>
    /// Script main with label start gives main.start; without a script, only the label is returned,
    /// and it may be null.
    /// </summary>
    public override string ToString()
    {
        if (script != null)
        {
            if (label != null)
            {
                return script + "." + label;
            }
            else
            {
                return script;
            }
        }
        else
        {
            return label;
        }
    }

    public override bool Equals(object obj)
    {
        if (!(obj is ScriptCallInfo)) {
            return false;
        }
        return this == (ScriptCallInfo)obj;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public static bool operator ==(ScriptCallInfo sciA, ScriptCallInfo sciB)
    {
        // String == compares text, so separately built equal strings still match.
        if (sciA.script == sciB.script &&
            sciA.label  == sciB.label)
        {
            return true;
        }
        return false;
    }

    public static bool operator !=(ScriptCallInfo sciA, ScriptCallInfo sciB)
    {
        return !(sciA == sciB);
    }
}
