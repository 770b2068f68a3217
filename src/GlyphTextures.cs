/*
 * Holds the configured gamepad glyph sets and resolves sprites for GamepadGlyph. Awake stores the
 * instance in a static field and indexes every set as a map from set guid to sprite name to
 * sprite. SetController picks the guid that fits the current controller and pushes it to
 * GamepadGlyph. SprFind looks up a sprite by guid and name, and StrSpriteForKey turns a Key into a
 * sprite name through iconMappings. The static methods return null or do nothing until an instance
 * has woken.
 */
using UnityEngine;
using System.Collections.Generic;    // list

public class GlyphTextures : MonoBehaviour
{
    static GlyphTextures s_glyphtextures;
    
    [System.Serializable]
    public struct GamepadGlyphTexture
    {
        public string name; // its category i.e. PS4, XBoxone
        public string guid;
        public Texture2D texture;
        public Sprite[] sprites;
    }
    public GamepadGlyphTexture[] glyphTextures;




    [System.Serializable]
    public struct IconMapping
    {
        public Controls.CommonElement comel;
        public string spriteName;
    }
    public IconMapping[] iconMappings;

    /// <summary>
    /// Set sprites for all GamepadGlyphs
    /// </summary>
    /// <param name="controller"></param>
    public static void SetController(Rewired.Controller controller)
    {
        if (s_glyphtextures == null || s_glyphtextures.glyphTextures == null || s_glyphtextures.glyphTextures.Length == 0)
        {
            return;
        }
        if (controller != null && controller.type == Rewired.ControllerType.Joystick)
        {
            Rewired.Joystick joy = controller as Rewired.Joystick;

            // it = -1 checks the joystick's hardware guid first, then each template's guid in
            // order. The first guid with an indexed set becomes current.
            for (int it = -1; it < controller.templateCount; it++)
            {
                string strGuid = (it < 0) ? joy.hardwareTypeGuid.ToString() : controller.Templates[it].typeGuid.ToString();
                if (!s_glyphtextures.m_mpStrguidMpStrSprite.ContainsKey(strGuid))
                    continue;
                
                 GamepadGlyph.SetGlyphGuid(strGuid);
                 return;
            }
            GamepadGlyph.SetGlyphGuid(s_glyphtextures.glyphTextures[0].guid);  // fall back to the first glyph set
        }
        else
        {
            // A null or non-joystick controller sets the current guid to null.
            GamepadGlyph.SetGlyphGuid(null);
        }
    }

    public static Sprite SprFind(string strGuid, string strSprite)
    {
        if (s_glyphtextures == null) return null;

        // Dictionary keys cannot be null, so a null guid is looked up as an empty string instead.
        if (strGuid == null)
            strGuid = "";

        if (!s_glyphtextures.m_mpStrguidMpStrSprite.TryGetValue(strGuid, out var mp))
            return null;

        mp.TryGetValue(strSprite, out var spr);
        return spr;
    }

    public static string StrSpriteForKey(Key key)
    {
        if (s_glyphtextures == null) return null;
        
		Controls.CommonElement comel = Controls.ComelFromKey(key);
        
		foreach (IconMapping icm in s_glyphtextures.iconMappings)
		{
			// Elements are flags. The first mapping whose flags overlap the key's element wins, so
			// the order of iconMappings decides.
			if ((icm.comel & comel) != 0)
			{
				return icm.spriteName;
			}
		}
        
        return null;
    }

    private void Awake()
    {
        s_glyphtextures = this;

        m_mpStrguidMpStrSprite = new Dictionary<string, Dictionary<string, Sprite>>();
        foreach (GamepadGlyphTexture ggt in glyphTextures)
        {
            IndexGlyphs(ggt);
        }
    }

    Dictionary<string, Dictionary<string, Sprite>> m_mpStrguidMpStrSprite;
    
    void IndexGlyphs(GamepadGlyphTexture ggt)
    {
        Dictionary<string, Sprite> mp = new Dictionary<string, Sprite>();
        foreach (Sprite spr in ggt.sprites)
        {
            // A repeated sprite name within a set keeps the last sprite, and a repeated guid
            // replaces the earlier set.
            mp[spr.name] = spr;
        }
        m_mpStrguidMpStrSprite[ggt.guid] = mp;
    }

    void OnDestroy()
    {
        s_glyphtextures = null;
    }
}
