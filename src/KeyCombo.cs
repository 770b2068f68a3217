using System;
using System.Linq;
using UnityEngine;

public struct KeyCombo
{
    public KeyCode key;
    public MetaKey meta;

    /// <summary>
    /// The meta is compared exactly, so the default Any matches only combos whose meta is Any, not
    /// combos with every meta.
    /// </summary>
    public bool FIs(KeyCode keyIn, MetaKey metaIn = MetaKey.Any)
    {
        return key == keyIn && meta == metaIn;
    }





    public override string ToString()
    {
        string keyString = key.ToString();
        // trim cruft off key names, so "UpArrow" is "Up" which is more self-explanatory
        if(keyString.EndsWith("Arrow"))
            keyString = keyString.Substring(0,keyString.Length-5).Trim();
        // Any and a numeric zero meta both print the key alone; any other meta is written first,
        // as "<meta>+Up".
        if(meta == MetaKey.Any || meta == 0)
        {
            return keyString;
        }else{
            return meta.ToString()+"+"+keyString;
        }
    }

    public bool isSet
    {
        get
        {
            // Only the key decides this, so a combo with no key is unset whatever its meta.
            return key != 0;
        }
    }

    public static KeyCombo None
    {
        get
        {
            return new KeyCombo()
            {
                key=KeyCode.None,
                meta=MetaKey.Any
            };
        }
    }


    
    // Meta-keys complicate comparison, so give the full functionality (more than Equals) as its own checker.
    public static bool operator ==(KeyCombo kc, KeyCombo kcOther)
    {
        return kc.key == kcOther.key && kc.meta == kcOther.meta;
    }

    public static bool operator !=(KeyCombo kc, KeyCombo kcOther)
    {
        return !(kc==kcOther);
    }


    // equals override just calls the operator
    public override bool Equals(System.Object o)
    {
        if (o == null || !(o is KeyCombo))
        {
            return false;
        }
        return this == (KeyCombo)o;
    }



    public override int GetHashCode()
    {
        return base.GetHashCode();
    }



}
