/*
 * Builds a layered UI portrait from data. Each named part Image gets a sprite looked up by its
 * key, with or without the "portrait_" prefix. Decal Images are created from the keys "decal"
 * through "decal9", and then an alpha, a horizontal flip and an optional invert material are
 * applied to the children. ConfigureForElement finds an element record through a chain of sources,
 * may run its oncreate script, and passes the result to ConfigureFromData, which rebuilds the
 * parts and decals. Awake caches the sprites of keepDefault parts so that a later missing entry
 * can restore them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class PortraitBuilder : MonoBehaviour {
    /// <summary>
    /// Binds a data key (name) to the Image that shows it; keepDefault makes the sprite assigned in
    /// the scene the fallback when the data has no entry for this part.
    /// </summary>
    [System.Serializable]
    public struct Part {
        public string name;
        public Image image;
        public bool keepDefault;
    }
    public Part[] parts;
    /// <summary>
    /// Part names treated as absent: a decal whose argument list names one of these is dropped by
    /// ParsePropInfo.
    /// </summary>
    public string[] missingParts;
    public RectTransform root;
    public Image frame;
    [SerializeField]
    protected bool invertImages = false;
    /// <summary>
    /// The setter reapplies materials only when the value actually changes.
    /// </summary>
    public bool invert {
        get { return invertImages; }
        set {
            if (invertImages != value) {
                invertImages = value;
                UpdateAlphaAndMaterial();
            }
        }
    }
    public Material invertMaterial;
    [SerializeField]
    bool facingLeft = false;
    /// <summary>
    /// A change of facing flips the root and resizes every part and decal; setting the same value
    /// does nothing.
    /// </summary>
    public bool faceLeft {
        get { return facingLeft; }
        set {
            if (facingLeft != value) {
                facingLeft = value;
                UpdateSizesAndFacing();
            }
        }
    }

    /// <summary>
    /// When true, ConfigureForElement skips both Waa lookups and starts at cold storage; it is
    /// reset to false when no element is found and mayIgnoreColdStorageCondition is set.
    /// </summary>
    public bool forceColdStorage = false;
    public bool mayIgnoreColdStorageCondition = true;
    /// <summary>
    /// Entries are destroyed and cleared at the start of each ConfigureFromData, so only decals
    /// from the latest data remain.
    /// </summary>
    Dictionary<string,Image> m_mpStrImageDecal; // maps names of decals to their images
    /// <summary>
    /// Read from the data's "alpha" key (default 1) and applied to every non-frame child Image in
    /// UpdateAlphaAndMaterial.
    /// </summary>
    float m_gAlpha = 1f;
    const string PORTRAIT_PREFIX = "portrait_";
    
    /// <summary>
    /// Runs before any ConfigureFromData call can overwrite the scene sprites; the map is created
    /// lazily, so it stays null when no keepDefault part has a sprite.
    /// </summary>
    void Awake() {
        // Cache original sprites that may be used on the parts, but can be removed.
        foreach(Part part in parts) {
            if(part.keepDefault && part.image != null) {
                Sprite sprite = part.image.sprite;
                if(sprite != null) {
                    if(m_mpStrNameStrSpritePartOrig == null)
                        m_mpStrNameStrSpritePartOrig = new Dictionary<string, Sprite>();
                    m_mpStrNameStrSpritePartOrig[part.name] = sprite;
                }
            }
        }
    }
    Dictionary<string, Sprite> m_mpStrNameStrSpritePartOrig; // second map collects original sprites in case a field may be removed
        
    /// <summary>
    /// Tries "portrait_" + key first and falls back to the bare key, so "portrait_hair" wins over
    /// "hair"; null data gives null for every key.
    /// </summary>
    string GetDataString(MData data, string strKey) {
        if(data == null)
            return null;
        string str = data.GetString(PORTRAIT_PREFIX + strKey);
        if(str != null)
            return str;
        return data.GetString(strKey); // try without prefix, too
    }
    
    /// <summary>
    /// Null data is allowed: every part then gets a null sprite name, old decals are still removed,
    /// no new decals are added and alpha resets to 1.
    /// </summary>
    public void ConfigureFromData(MData data) {
        for(int iPart = 0; iPart < parts.Length; iPart++) {
            Part part = parts[iPart];
            string strSprite = GetDataString(data, part.name);
            ReplacePart(part, strSprite);
        }

        if(m_mpStrImageDecal != null) {
            foreach(Image image in m_mpStrImageDecal.Values)
                Destroy(image.gameObject);
            m_mpStrImageDecal.Clear();
        }

        if(data != null) {
            // Ten decal slots, keyed "decal", "decal1" … "decal9", with the first slot unnumbered.
            for(int iDecal = 0; iDecal < 10; iDecal++) {
                string strKey = (iDecal == 0) ? "decal" : "decal" + iDecal;
                AddDecal(data, strKey);
            }
        }
        m_gAlpha = (data != null) ? data.GetFloat("alpha", 1f) : 1f;
        
        // Alpha and material go last so they also cover the decals just created; the alpha of 1
        // that ReplacePart sets is replaced here by m_gAlpha.
        UpdateFacing();
        UpdateAlphaAndMaterial();
    }
    
    public MWaa.MElement ConfigureForPlayer() {
        return ConfigureForElement("player");
    }
    /// <summary>
    /// Search order is the live UI element from Waa.instance, then the Waa model, then cold
    /// storage, then a new element built from the actor's data. Only the last three set
    /// fScriptOnCreate, so a live UI element is used as it is.
    /// </summary>
    public MWaa.MElement ConfigureForElement(string strElement) {
        MWaa.MElement elem = null;
        bool fScriptOnCreate = false;
        if(!forceColdStorage) {
            if(Waa.instance != null) {
                Element uielem = Waa.instance.ElementForId(strElement);
                if(uielem != null)
                    elem = uielem.element;
            }
            MWaa waa = Waa.instance != null ? Waa.instance.waa : null;
            if(elem == null && waa != null) {
                elem = waa.ElementForId(strElement);
                fScriptOnCreate = true;
            }
        }
        if(elem == null) {
            elem = MWaa.ElementFromColdStorage(strElement, mayIgnoreColdStorageCondition);
            fScriptOnCreate = true;
        }
        if(elem == null) {
            MActor actor = ModelManager.GetActor(strElement);
            if(actor != null) {
				elem = new MWaa.MElement(actor.data.Clone(), Waa.instance != null ? Waa.instance.waaid : "<no WAA>");
                elem = Waa.MeleResolveColdStorage(elem);
                fScriptOnCreate = true;
            }
        }
        // The oncreate script runs on the result of elem.Clone() with "portrait" set true, and
        // that element is exposed to the script as "element", "me" and the script context data.
        if(elem != null) {
            if(fScriptOnCreate) {
                ScriptCallInfo sci = elem.onCreateScript;
                if(!sci.isNone) {
                    elem = elem.Clone();
					elem.SetBool("portrait", true);
                    MEvalContext evalctx = new MEvalContext("portrait oncreate");
                    evalctx.scriptHandler = new CallbackScriptHandler(null);
                    evalctx.AddNamespace("element", elem);
                    evalctx.AddNamespace("me", elem);
                    evalctx.AddNamespace(ScriptContext.KEY_SCRIPT_CONTEXT_DATA, elem);
                    using(Lc logIndent = Lc.LcStringCombo2("running oncreate of [").Add(elem.id).Add("] for a portrait")) {
                        ScriptContext.RunScript(evalctx, sci.script, sci.label);
                    }
                }
            }
        } else {
            // When no source has the element, forceColdStorage is cleared if allowed, and
            // ConfigureFromData(null) below blanks the portrait.
            if(mayIgnoreColdStorageCondition)
                forceColdStorage = false;
        }
        ConfigureFromData(elem);
        return elem;
    }
    
    /// <summary>
    /// Linear search by part name that returns the first match's Image transform, or null when no
    /// part has that name.
    /// </summary>
    Transform XfmFromPart(string strPart) {
        foreach(Part part in parts) {
            if(part.name == strPart)
                return part.image.transform;
        }
        return null;
    }
    
    /// <summary>
    /// A null sprite name on a keepDefault part restores the sprite cached in Awake, or null if
    /// none was cached. "none" in any case clears the sprite, and any other name loads a centered
    /// sprite by that name. The Image is enabled only when it ends up with a sprite, and UpdateSize
    /// skips disabled Images.
    /// </summary>
    protected void ReplacePart (Part part, string strSprite, float gAlpha = 1) {
        if(part.image == null)
            return;
        if(part.keepDefault && strSprite == null && m_mpStrNameStrSpritePartOrig != null) {
            // We may want to use the default sprite if something later takes it away. Fish it out.
            m_mpStrNameStrSpritePartOrig.TryGetValue(part.name, out Sprite spriteOrig);
            part.image.sprite = spriteOrig;                
        } else if(!strSprite.FEqualsIgnoreCase("none")) {
            Sprite sprite = SpriteLoader.SpriteCenteredForName(strSprite);
            part.image.sprite = sprite;
        } else {
            part.image.sprite = null;
        }
        if(part.image.sprite != null) {
            part.image.enabled = true;
            Color clr = part.image.color.WithAlpha(gAlpha);
            part.image.color = clr;
        } else {
            part.image.enabled = false;
        }
        UpdateSize(part.image);
    }

    /// <summary>
    /// Parses an argument string of the form asset [part] x y z rotation. For "scar head 1 2 3 45",
    /// "head" matches a part, so iPos becomes 2 and the coordinate window shifts by one, giving pos
    /// (1,2,3) relative to head and a rotation of 45. "scar 1 2" gives pos (1,2,zDefault).
    /// </summary>
    BodyBuilder.PropInfo ParsePropInfo(MData data, string strKey, string strProp, float zDefault = 0) {
        var pi = new BodyBuilder.PropInfo() {
            asset = null,
            part = null,
            xfmPart = null,
            pos = new Vector3(0, 0, zDefault),
            rotation = 0,
        };
        if(String.IsNullOrEmpty(strProp))
            return pi;
        speedstr[] aStrArg;
        if(!Arguments.FTrySplitArgs(strProp, out aStrArg, ArgumentsStyle.Deluxe))
            return pi;
        pi.asset = (string)aStrArg[0];
        if(String.IsNullOrEmpty(pi.asset))
            return pi;
        int iPos;
        int iArgPos = iPos = 1;
        // Up to three coordinates are read, and each part name found raises iPos so that it does
        // not take a coordinate slot. Arguments that are neither numbers, missing parts nor part
        // names are evaluated as expressions.
        for(; iArgPos < aStrArg.Length && iArgPos < iPos + 3; iArgPos++) {
            string strArg = (string)aStrArg[iArgPos];
            float u;
            if(float.TryParse(strArg, out u)) {
                pi.pos[iArgPos - iPos] = u;
            } else if(Array.IndexOf(missingParts, strArg) >= 0) {
                // A default PropInfo has a null asset, which makes AddDecal return without
                // creating anything.
                return new BodyBuilder.PropInfo();
            } else {
                Transform xfmPart = XfmFromPart(strArg);
                if(xfmPart != null) {
                    pi.xfmPart = xfmPart;
                    pi.part = strArg;
                    iPos++;
                } else {
                    u = MExpression.EvaluateNoContext(strArg);
                    pi.pos[iArgPos - iPos] = u;
                }
            }
        }
        // The argument after the coordinates is the Z rotation in degrees, parsed as a float or
        // else evaluated as an expression; when it is absent, rotation stays 0.
        if(iArgPos < aStrArg.Length && !float.TryParse((string)aStrArg[iArgPos], out pi.rotation)) {
            pi.rotation = MExpression.EvaluateNoContext(aStrArg[iArgPos]);
        }
        return pi;
    }

    /// <summary>
    /// Creates a new Image GameObject named after the key and parents it to the referenced part's
    /// transform, or to root when there is none, so a decal bound to a part moves with it.
    /// </summary>
    void AddDecal(MData data, string strKey) {
        BodyBuilder.PropInfo pi = ParsePropInfo(data, strKey, GetDataString(data, strKey), 0);
        if(String.IsNullOrEmpty(pi.asset))
            return;
        Sprite sprite = SpriteLoader.SpriteCenteredForName(pi.asset);
        if(sprite == null)
            return;
        Image image = new GameObject(strKey, typeof(Image)).GetComponent<Image>();
        image.sprite = sprite;
        Transform xfm = image.transform;
        Transform xfmParent = pi.xfmPart;
        if(xfmParent == null)
            xfmParent = root;
        xfm.SetParent(xfmParent, false);
        xfm.localPosition = pi.pos;
        xfm.eulerAngles = xfm.eulerAngles.WithZ(pi.rotation);
        if(m_mpStrImageDecal == null)
            m_mpStrImageDecal = new Dictionary<string, Image>();
        m_mpStrImageDecal[strKey] = image;
        UpdateSize(image);
    }
    

    void UpdateSizesAndFacing() {
        UpdateFacing();
        for(int iPart = 0; iPart < parts.Length; iPart++)
            UpdateSize(parts[iPart].image);
        if(m_mpStrImageDecal != null) {
            foreach(Image image in m_mpStrImageDecal.Values) {
                if(image != null) {
                    UpdateSize(image);
                }
            }
        }
    }
    
    /// <summary>
    /// Taking Abs before applying the sign makes repeated calls give the same result: a scale x of
    /// 2 becomes -2 when facing left and stays -2.
    /// </summary>
    void UpdateFacing () {
        // Just flip the horizontal axis of the root
        Vector3 vec = root.localScale;
        vec.x = Mathf.Abs(vec.x) * (facingLeft ? -1f : 1f);
        root.localScale = vec;
    }
    
    /// <summary>
    /// Resize the RectTransform depending on the current sprite
    /// </summary>
    /// <param name="image">Image.</param>
    void UpdateSize (Image image) {
        if(image == null || !image.enabled)
            return;
        if(image.sprite != null) {
            // The size comes from sprite.bounds, so it is in units rather than pixels.
            Bounds bounds = image.sprite.bounds;
            RectTransform rectTransform = image.transform as RectTransform;
            // caching position/pivot
            Vector3 pos = rectTransform.localPosition;
            Vector2 pivot = image.sprite.pivot;
            Vector2 pixelRect = image.sprite.rect.size;
            // sprite.pivot is in pixels; dividing it by the sprite rect gives the normalized pivot
            // that RectTransform expects, e.g. (32,16) on a 64x32 sprite becomes (0.5,0.5).
            pivot.x /= pixelRect.x;
            pivot.y /= pixelRect.y;
            // Changing the pivot and size moves localPosition, which is why the cached value is
            // written back afterwards.
            rectTransform.pivot = pivot;
            // changing the size
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, bounds.size.x);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bounds.size.y);
            // restoring position
            rectTransform.localPosition = pos;
        }
    }

    /// <summary>
    /// Covers Images on active children except frame, which keeps its own color and material.
    /// invertMaterial is used only while invert is true; otherwise the material is set to null, so
    /// the default material applies.
    /// </summary>
    void UpdateAlphaAndMaterial() {
        Material materialInvert = this.invert ? this.invertMaterial : null;
        // set material on all images (including children that are not disabled) for inverting
        foreach(Image image in this.GetComponentsInChildren<Image>()) {
            if(image != this.frame) {
                image.color = image.color.WithAlpha(m_gAlpha);
                image.material = materialInvert;
            }
        }
    }
}
