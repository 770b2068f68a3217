/*
 * Shows an option as two text columns split at a slash, applies one font to both, and switches
 * between two extra objects depending on whether this is the first option.
 */
using UnityEngine;
using UnityEngine.UI;


public class OptionSayColumns : MonoBehaviour {
  public Text textLeft;
  public Text textRight;
  public GameObject addFirst;
  public GameObject addNotFirst;

  public bool isFirst
  {
    set
    {
      if (addFirst != null) addFirst.SetActive(value);
      if (addNotFirst != null) addNotFirst.SetActive(!value);
    }
  }

  public void SetText(string strText)
  {
    string strLeft, strRight;
    if (string.IsNullOrEmpty(strText)) { strLeft = null; strRight = null; }
    else
    {
      // Splits at the first slash only, so "Buy/10/x" gives "Buy" and "10/x". With no slash the
      // whole text goes left and the right column is cleared, and null or empty text clears both
      // columns.
      int ich = strText.IndexOf('/');
      strLeft = ich < 0 ? strText : strText.Substring(0, ich);
      strRight = ich < 0 ? null : strText.Substring(ich + 1);
    }
    if (textLeft != null)
      textLeft.text = strLeft;
    if (textRight != null)
      textRight.text = strRight;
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
        // Unlike SetText, this writes both columns without null checks, so both must be assigned.
        textLeft.font = font;
        textLeft.fontSize = mf.size;
        textLeft.color = mf.color;
        textRight.font = font;
        textRight.fontSize = mf.size;
        textRight.color = mf.color;
      }
    }
  }
}
