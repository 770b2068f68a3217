/*
 * Builds a table of named animation states from a JSON object. Each non-reserved key becomes a
 * state holding its animation name and hash, next state, script and playback speed, while reserved
 * keys set the default state and the default transition time. Before the states are read, the
 * constructor looks up a controller by mecanim id, falling back to the prefixed emergency name.
 * When a controller is found, each state whose animation matches a controller state by exact name
 * takes that state's length and root-motion data. Enumeration yields the stored state names,
 * skipping "id", "name" and keys that begin with "//".
 */
using System.Collections.Generic;
using UnityEngine;
public class MAnimStateMachine : MData
{	
    public const string KEY_MECANIMID = "mecanimid";
    public const string KEY_DEFAULT = "default";
    public const string KEY_TRANSITION_TIME = "transition_time";
    public const string KEY_ANIMATION = "animation";
    public const string KEY_TRANSITION = "transition";
    public const string KEY_SPEED = "speed";
    public const string KEY_SCRIPT = "script";

    public const float TRANSITION_TIME = 0.1f;
    public const string EMERGENCY_MECANIM_PREFIX = "Global_CTRL_";
    
    public string mecanimid;
    public string defaultState;
    /// <summary>
    /// Stays at 0.1 unless the "transition_time" field gives a usable number.
    /// </summary>
    public float defaultTransitionTime = TRANSITION_TIME;
    /// <summary>
    /// Keyed by the raw JSON key, while AnimData.name holds the trimmed form, so " run" is stored
    /// under " run" with name "run".
    /// </summary>
    public Dictionary<string, AnimData> mpNameData = new Dictionary<string, AnimData>();

    
    public MAnimStateMachine (string i, JSONObject jso) : base (Category.ANIMSTATEMACHINE, i)
    {
        // A non-object leaves mecanimid null and the table empty, because the return comes before
        // any field is read.
        if (!jso.IsObject) 
        {
            return;
        }

        // Mecanimid defaults to the record id, and only a non-empty string "mecanimid" field
        // overrides it.
        mecanimid = i;
        bool fMecanimIDExplicitlySpecified = false;
        JSONObject jsoMecanimID = jso.GetField(KEY_MECANIMID);
        if (jsoMecanimID != null && jsoMecanimID.IsString && !string.IsNullOrEmpty(jsoMecanimID.str))
        {
            mecanimid = jsoMecanimID.str;
            fMecanimIDExplicitlySpecified = true;
        }

        HiddenMecanimInfo.Controller mecanimController = HiddenMecanimInfo.CtrlFind(mecanimid);
        bool fHaveMecanimController;
        if (mecanimController.isValid)
        {
            fHaveMecanimController = true;
        }
        else
        {
            // When no controller exists under the plain id, the emergency-prefixed name is tried,
            // so an id of "Hero" also tries "Global_CTRL_Hero".
            mecanimController = HiddenMecanimInfo.CtrlFind(EMERGENCY_MECANIM_PREFIX + mecanimid);
            fHaveMecanimController = mecanimController.isValid;
        }
        
        // Keys and values are read as parallel lists by the same index.
        for (int i1 = 0; i1 < jso.Count; i1++)
        {
            string key = jso.keys[i1];
            JSONObject jsoValue = jso.list[i1];
            
            switch (key)
            {
            // This key was already consumed above, so it must not fall through to the default case
            // and become a state.
            case KEY_MECANIMID: break;
            case KEY_DEFAULT:
                if (jsoValue.IsString)
                {
                    defaultState = jsoValue.str;
                }
                else if (!jsoValue.IsNull)
                {
                    ShipBuilder.ContextError(this, "ignoring field 'default' because it's not a string");
                }
                break;
            
            case KEY_TRANSITION_TIME:
                // A number is taken as is, and a string such as "0.25" is parsed to 0.25. A null
                // value or an empty string keeps the current value, and anything else is reported
                // and ignored.
                if (jsoValue.IsNumber || jsoValue.isInteger)
                {
                    defaultTransitionTime = jsoValue.f;
                }
                else
                {
                    float fValue;
                    if (jsoValue.IsNull) {
                        // do nothing   
                    }
                    else if (jsoValue.IsString && string.IsNullOrEmpty(jsoValue.str)) {
                        // do nothing
                    }
                    else if (jsoValue.IsString && FTryParseFloat(jsoValue.str, out fValue)) {
                        defaultTransitionTime = fValue;
                    }
                    else
                    {
                        ShipBuilder.ContextError(this, "ignoring invalid transition_time " + jsoValue.ToString());
                    }
                }
                    
                break;

            default:
                // A repeated key, or any unreserved key whose value is not an object, is reported
                // as a conflicting state and skipped. A top-level "id" string, for example, ends
                // up here.
                if (mpNameData.ContainsKey(key) || !jsoValue.IsObject)
                {
                    ShipBuilder.ContextError(this, "conflicting state name " + key);
                    break;
                }
                
                // Starting from None gives length 1 and empty root-motion data whenever no
                // controller state matches.
                AnimData animData = AnimData.None;
                animData.name = key.Trim();
                
                string animName = null;
                // With no non-empty "animation" field, animName stays null and animHash stays 0.
                if (jsoValue.GetField(ref animName, KEY_ANIMATION, null) && !string.IsNullOrEmpty(animName)) {
                    animData.animName = animName.Trim();
                    animData.animHash = Animator.StringToHash(animData.animName);
                }

                jsoValue.GetField(ref animData.stateNext, KEY_TRANSITION, null);
                jsoValue.GetField(ref animData.script, KEY_SCRIPT, null);

                // Speed defaults to 1, and a string that fails to parse keeps 1 without reporting
                // an error.
                animData.speed = 1.0f;
                JSONObject jsoSpeed = jsoValue.GetField(KEY_SPEED);
                if (jsoSpeed != null) {
                    if (jsoSpeed.IsNumber || jsoSpeed.isInteger) {
                        animData.speed = jsoSpeed.f;
                    } else {
                        float f;
                        if (jsoSpeed.IsString && !string.IsNullOrEmpty(jsoSpeed.str) && FTryParseFloat(jsoSpeed.str, out f)) {
                            animData.speed = f;
                        }
                    }
                }
                
                if (fHaveMecanimController) {
                    HiddenMecanimInfo.State hiddenState = mecanimController.StateFind(animData.animName);
                    // The looked-up state is trusted only when its name equals the requested
                    // animation name exactly.
                    if (hiddenState.name == animData.animName)
                    {
                        animData.length = hiddenState.length;
                        animData.hasRootMotion = hiddenState.hasRootMotion;
                        animData.rootOffset = hiddenState.rootOffset;
                    }
                }
                
                mpNameData[key] = animData;
                break;
            }
        }
    }

    public override IEnumerator<speedstr> GetEnumerator ()
    {
        if (mpNameData != null) 
        {
            foreach (string keyRaw in mpNameData.Keys)
            {
                speedstr key = keyRaw;
                // The comparisons run on the speedstr form of each key.
                if (key == "id" || key == "name" || key.StartsWith("//"))
                    continue;               
                
                yield return key;
            }
        }   
    }
    
    public struct AnimData
    {
        /// <summary>
        /// Only length is set, so name is null and isNone is true for this value.
        /// </summary>
        public static AnimData None = new AnimData{length = 1.0f};
        
        public string name;
        public string animName;
        public int animHash;
        public string script;
        
        public string stateNext;
        
        public float speed;
        public bool hasRootMotion;
        public float rootOffset;
        public float length;
        
        public bool isNone { get { return name == null; } }

    }
}
