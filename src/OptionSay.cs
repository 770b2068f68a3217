/*
 * Shows one spoken option in a framed bubble. Text and font changes update the label, and the
 * frame sprite is picked from four by whether the label's width is under maxShortLength and
 * whether this is the first option.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;


public class OptionSay : MonoBehaviour {
  [FormerlySerializedAs("text")]
  public Text label;
  public Image frame;

  public float maxShortLength = 100f;
  public Sprite shortFirstSprite;
  public Sprite shortOtherSprite;
  public Sprite longFirstSprite;
  public Sprite longOtherSprite;

  bool m_fIsFirst;
  public bool isFirst
  {
    set
    {
      // The sprite is recomputed only on change; the field starts false, so setting false first
      // does nothing.
      if (m_fIsFirst != value)
      {
        m_fIsFirst = value;
        UpdateSprite();
      }
    }
  }

  public string text {
    set {
      if (value == label.text)
        return;
      label.text = value;
      UpdateSprite();
    }
  }

  public void UpdateSprite()
  {
    if (frame == null)
        return;

    // For example, a preferred width of 80 against the default 100 picks a short sprite.
    if (label.preferredWidth < maxShortLength)
      frame.sprite = m_fIsFirst ? shortFirstSprite : shortOtherSprite;
    else
      frame.sprite = m_fIsFirst ? longFirstSprite : longOtherSprite;
  }

  public void SetFont(string strFont)
  {
    if (string.IsNullOrEmpty(strFont))
      return;
    MFont mf = MFont.Find(strFont);
    if (mf != null)
    {
      Font font = PrefabLoader.Load<Font>("fonts/" + mf.font, ".fontsettings");
      if (font == null)
        font = PrefabLoader.Load<Font>("fonts/" + mf.font, ".otf", true);   // no settings - try the plain font file
      if (font != null)
      {
        label.font = font;
        label.color = mf.color;
        label.fontSize = mf.size;
        // The preferred width depends on the font and size, so the sprite is checked again after
        // they change.
        UpdateSprite();
      }
    }
  }
}
