using System.Collections.Generic;    // list
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Image that is specialized in Buttons/KeyboardKeys icons
/// To use select sprite in image, and then select key (Input Mapping). That's all :)
/// 
/// If sprite is not found, it will keep the current sprite
/// </summary>
[AddComponentMenu("UI/Gamepad Glyph", 12)]
public class GamepadGlyph : Image
{

    protected override void Awake()
    {
        // The static list is what SetGlyphGuid walks, so each glyph must be added here and removed
        // in OnDestroy.
        s_aryGg.Add(this);

        UpdateSpriteInfo();

        // key is cleared first so SetKeyInternal does not skip the serialized key as unchanged.
        Key keySav = this.key;
        this.key = Key.None;
        SetKeyInternal(keySav);

        UpdateSpriteFromGuid();
    }

    void UpdateSpriteInfo()
    {
        Sprite spr = sprite;
        if (spr != null)
        {
            m_fHaveSpriteInfo = true;
            m_strName = spr.name;
        }
        else
        {
            m_fHaveSpriteInfo = false;
        }
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_aryGg.Remove(this);
    }

    /// <summary>
    /// Sprite
    /// </summary>
    public new Sprite sprite
    {
        get { return base.sprite; }
        set
        {
            base.sprite = value;
            UpdateSpriteInfo();
            UpdateSpriteFromGuid();
        }
    }

    void UpdateSpriteFromGuid()
    {
        // Without a sprite name there is nothing to look up, so the sprite already set is kept.
        if (!m_fHaveSpriteInfo || string.IsNullOrEmpty(m_strName))
            return;

        
        // A null controller guid looks up the entry stored under the empty string, if any.
        Sprite spr = GlyphTextures.SprFind(s_strGuidCurrentController, m_strName);
        if (spr != null)
        {
            base.sprite = spr;
            base.SetNativeSize();   // hmmm, this seems a lit aggressive
        }
    }


    
    /// <summary>
    /// Lookup the sprite and change key if not found
    /// </summary>
    /// <param name="keyNew"></param>
    public void SetKey(Key keyNew)
    {
        ControlLegend leg = GetComponent<ControlLegend>();
        // With a ControlLegend its enableSelf flag is toggled; without one the whole object is
        // shown or hidden.
        if (keyNew != Key.None)
        {
            if (leg != null)
                leg.enableSelf = true;
            else
                gameObject.SetActive(true);
        }
        else
        {
            if (leg != null)
                leg.enableSelf = false;
            else
                gameObject.SetActive(false);
        }

        SetKeyInternal(keyNew);
    }
    void SetKeyInternal(Key keyNew)
    {
        // None leaves the current sprite name in place, so a hidden glyph keeps its last image.
        if (keyNew == Key.None || keyNew == key)
            return;

        key = keyNew;
        m_strName = GlyphTextures.StrSpriteForKey(key);
        m_fHaveSpriteInfo = true;
        UpdateSpriteFromGuid();
    }

    public static void SetGlyphGuid(string strGuid)
    {
        // An unchanged guid returns early, so glyphs are not refreshed again.
        if (s_strGuidCurrentController == strGuid)
            return;
        s_strGuidCurrentController = strGuid;

        foreach (GamepadGlyph gg in s_aryGg)
        {
            gg.UpdateSpriteFromGuid();
        }

        ControlLegend.ForceUpdateAll();
    }

    public Key key = Key.None;

    static List<GamepadGlyph> s_aryGg = new List<GamepadGlyph>();

    // current texture
    static string s_strGuidCurrentController;

    bool m_fHaveSpriteInfo;
    string m_strName;
}
