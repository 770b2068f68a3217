/*
 * Displays a formatted line of text, an optional icon and a tooltip link for an option row. If a
 * command is set, Awake replaces the main and alternate formats with that command's text when it
 * is non-empty. Setters then format their inserts into the chosen template.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsIconAndSay : MonoBehaviour
{
    public Text insertText;
    public string textFormat;
    public string alternateTextFormat;
    public Image iconImage;
    public string command;

    private void Awake()
    {
        if (!string.IsNullOrEmpty(this.command))
        {
            string str = MCommandText.StrTextForCommand(this.command, -1);
            if (!string.IsNullOrEmpty(str))
            {
                this.textFormat = str;
            }
            // Index -1 supplies the main format and index 1 the alternate one; an empty result
            // keeps the serialized format.
            str = MCommandText.StrTextForCommand(this.command, 1);
            if (!string.IsNullOrEmpty(str))
            {
                this.alternateTextFormat = str;
            }
        }
    }

    public string textInsert
    {
        set
        {
            // The value fills the format's placeholders, such as {0}.
            insertText.text = string.Format(textFormat, value);
        }
    }

    public void SetAlternateInsert(string str)
    {
        insertText.text = string.Format(alternateTextFormat, str);
    }
    public void SetAlternateInserts(params object[] aStr)
    {
        insertText.text = string.Format(alternateTextFormat, aStr);
    }

    public Sprite icon
    {
        set
        {
            // A null sprite hides the icon instead of showing an empty image.
            if (value == null)
            {
                iconImage.gameObject.SetActive(false);
                return;
            }
            iconImage.sprite = value;
            iconImage.gameObject.SetActive(true);
        }
    }

    public string tooltipText
    {
        set
        {
            // Searches inactive children too, and sets only the first Link found; with no Link
            // nothing changes.
            Link link = GetComponentInChildren<Link>(true);
            if (link != null)
            {
                link.href = "literal:" + value;
            }
        }
    }
}
