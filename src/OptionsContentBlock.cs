/*
 * Lays out one content row with an optional side image: either a sprite or a portrait built from a
 * named element, placed in the left or right gutter. Portrait element data is cached in a static
 * dictionary shared by all blocks, so each element name is configured from scratch only once until
 * ClearPortraitCache runs. Placing an image sizes it by width and records its height, which
 * EnsureContentFillsPortraitHeight can later apply as the row's minimum height. The block also
 * exposes its side, last picture or portrait, and its CanvasGroup alpha.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Builds portraits from elements in code and caches them to minimize perf impact.
public class OptionsContentBlock : MonoBehaviour
{
    /// <summary>
    /// Keyed by element name; entries persist across blocks and scenes until ClearPortraitCache is
    /// called.
    /// </summary>
    private static Dictionary<string, MWaa.MElement> s_mpStrElement = new Dictionary<string, MWaa.MElement>();
    
    public static void ClearPortraitCache()
    {
        s_mpStrElement.Clear();
    }

    public enum Side
    {
        None,
        Left,
        Right,
    }

    public Side side
    {
        get;
        private set;
    }

    /// <summary>
    /// A block without a CanvasGroup counts as fully opaque.
    /// </summary>
    public float alpha
    {
        get
        {
            if (canvasGroup == null)
            {
                return 1;
            }
            return canvasGroup.alpha;
        }
    }

    /// <summary>
    /// Fetched once and kept; if no CanvasGroup is found, the lookup is tried again on the next
    /// access.
    /// </summary>
    public CanvasGroup canvasGroup
    {
        get
        {
            if (m_cgroup == null)
            {
                m_cgroup = GetComponent<CanvasGroup>();
            }
            return m_cgroup;
        }
    }

    public RectTransform leftPictureParent;

    public RectTransform rightPictureParent;

    public RectTransform contentParent;

    public Image picturePrefab;

    public PortraitBuilder portraitPrefab;

    /// <summary>
    /// The picture last set.
    /// </summary>
    public Sprite picture
    {
        get;
        private set;
    }
        
    /// <summary>
    /// The element name of the portrait to use.
    /// </summary>
    public string portrait
    {
        get;
        private set;
    }

    public bool invertPortrait
    {
        get;
        private set;
    }

    /// <summary>
    /// Ensured in Awake so EnsureContentFillsPortraitHeight has an element to raise.
    /// </summary>
    private LayoutElement m_le = null;

    /// <summary>
    /// Height of the last image placed, set by SizeLayoutElement.
    /// </summary>
    private float m_hPortrait;

    private void Awake()
    {
        m_le = gameObject.EnsureComponent<LayoutElement>();
    }

    /// <summary>
    /// Each call adds a new Image under the left gutter; nothing here removes earlier ones.
    /// </summary>
    public void SetLeftPicture(Sprite spr)
    {
        if (picturePrefab == null)
        {
            return;
        }

        Image image = Instantiate(picturePrefab);
        image.sprite = spr;
        side = Side.Left;
        RectTransform rt = image.transform as RectTransform;
        rt.SetParent(leftPictureParent, false);
        this.SizeLayoutElement(rt, spr);
        picture = spr;
    }

    public void SetRightPicture(Sprite spr)
    {
        if (picturePrefab == null)
        {
            return;
        }

        Image image = Instantiate(picturePrefab);
        image.sprite = spr;
        side = Side.Right;
        RectTransform rt = image.transform as RectTransform;
        rt.SetParent(rightPictureParent, false);
        this.SizeLayoutElement(rt, spr);
        picture = spr;
    }

    /// <summary>
    /// The first request for a name builds the portrait with ConfigureForElement and caches the
    /// returned data; later requests apply the cached data with ConfigureFromData.
    /// </summary>
    private PortraitBuilder PortFromElement(string strElement)
    {
        PortraitBuilder port = Instantiate(portraitPrefab);
        MWaa.MElement waa;
        if (s_mpStrElement.TryGetValue(strElement, out waa))
        {
            port.ConfigureFromData(waa);
        }
        else
        {
            waa = port.ConfigureForElement(strElement);
            s_mpStrElement[strElement] = waa;
        }
        return port;
    }

    public void SetLeftPortrait(string strElement, bool fInvert)
    {
        if (portraitPrefab == null)
        {
            return;
        }

        PortraitBuilder port = this.PortFromElement(strElement);
        // Left portraits get faceLeft false and right portraits faceLeft true.
        port.faceLeft = false;
        port.invert = fInvert;
        
        side = Side.Left;
        RectTransform rt = port.transform as RectTransform;
        rt.SetParent(leftPictureParent, false);
        this.SizeLayoutElement(rt, port);
        portrait = strElement;
        invertPortrait = fInvert;
    }

    public void SetRightPortrait(string strElement, bool fInvert)
    {
        if (portraitPrefab == null)
        {
            return;
        }

        PortraitBuilder port = this.PortFromElement(strElement);
        port.faceLeft = true;
        port.invert = fInvert;
        
        side = Side.Right;
        RectTransform rt = port.transform as RectTransform;
        rt.SetParent(rightPictureParent, false);
        this.SizeLayoutElement(rt, port);
        portrait = strElement;
        invertPortrait = fInvert;
    }

    public void SetSide(Side side)
    {
        this.side = side;
    }

    /// <summary>
    /// Multiplies both gutters' widths, so calls compound: 0.5 twice leaves a quarter of the
    /// original width.
    /// </summary>
    public void ScaleGutters(float g)
    {
        if (leftPictureParent != null)
        {
            LayoutElement le = leftPictureParent.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.preferredWidth *= g;
                le.minWidth *= g;
            }
        }
        if (rightPictureParent != null)
        {
            LayoutElement le = rightPictureParent.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.preferredWidth *= g;
                le.minWidth *= g;
            }
        }
    }

    /// <summary>
    /// Keeps the sprite's aspect at the gutter's current width: a 200×300 sprite in a 100-wide slot
    /// gets height 100 × 300 / 200 = 150.
    /// </summary>
    private void SizeLayoutElement(RectTransform rt, Sprite spr)
    {
        if (rt == null || spr == null)
        {
            return;
        }

        Vector2 sz = spr.rect.size;
        float gAspect = (float)sz.y / (float)sz.x;
        float ghPortrait = rt.rect.width * gAspect;
        m_hPortrait = ghPortrait;
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ghPortrait);
    }

    /// <summary>
    /// Portraits are made square, with height equal to the current width.
    /// </summary>
    private void SizeLayoutElement(RectTransform rt, PortraitBuilder port)
    {
        if (rt == null || port == null)
        {
            return;
        }
        float ghPortrait = rt.rect.width;
        m_hPortrait = ghPortrait;
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ghPortrait);
    }

    /// <summary>
    /// Only raises the row's minimum height, never lowers it, so content beside the image is at
    /// least as tall as the image last placed.
    /// </summary>
    public void EnsureContentFillsPortraitHeight()
    {
        if (this.m_le == null)
        {
            return;
        }
        this.m_le.minHeight = Mathf.Max(this.m_le.minHeight, this.m_hPortrait);
    }

    private CanvasGroup m_cgroup;
}
