/*
 * Extends the UI Button into a dialog choice with a label, an optional number hotkey and an
 * optional reason line. Setting hotkeyIndex or popup refreshes the bracketed hotkey text. The
 * shown key comes from the popup key bindings when popup is on and a key is bound, and from the
 * digit row otherwise. wasHotkeyPressed checks the digit, keypad and popup keys through the dialog
 * controls.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionButton : Button
{
  public Text labelText;        // required
  public Text hotkeyText;       // optional
  public Text whyText;          // optional

  /// <summary>
  /// Static, so one popup flag is shared by every OptionButton, but the setter refreshes only this
  /// instance's hotkey text.
  /// </summary>
  static bool m_fPopup;
  public bool popup { get { return m_fPopup; } set { m_fPopup = value; UpdateHotkeyText(); } }

  static bool m_fIsOnlyOption;
  public bool isOnlyOption { get { return m_fIsOnlyOption; } set { m_fIsOnlyOption = value; UpdateHotkeyText(); } }

  public bool anyKey { get; set; }

  protected override void Awake()
  {
    base.Awake();

    // The reason text starts hidden and appears only once why gets a non-empty value.
    if (whyText != null)
      whyText.gameObject.SetActive(false);
  }

  // Button
  public void Click()
  {
    onClick.Invoke();
  }

  public string label {
    get
    {
      return labelText.text;
    }
    set
    {
      labelText.text = value;
    }
  }

  public void SetLabelFont(MFont mfont)
  {
    if (mfont == null)
      return;
    // Tries the .fontsettings asset first, then the plain .otf file; if mfont is null or neither
    // file loads, the label keeps its current font, colour and size.
    Font font = PrefabLoader.Load<Font>("fonts/" + mfont.font, ".fontsettings");
    if (font == null)
      font = PrefabLoader.Load<Font>("fonts/" + mfont.font, ".otf", true);   // no settings - try the plain font file
    if (font != null)
    {
      labelText.font = font;
      labelText.color = mfont.color;
      labelText.fontSize = mfont.size;
    }
  }

  public string why
  {
    set
    {
      if (whyText != null) {
        whyText.text = value;
        // A null or empty value hides the reason line.
        whyText.gameObject.SetActive(!string.IsNullOrEmpty(value));
      }
    }
  }

  private int m_iHotkey;
  public int hotkeyIndex
  {
    get { return m_iHotkey; }
    set
    {
      m_iHotkey = value;
      UpdateHotkeyText();
    }
  }

  void UpdateHotkeyText()
  {
    if (hotkeyText != null)
    {
      ControlLegend legend = hotkeyText.GetComponent<ControlLegend>();
      // A negative index hides the hotkey; when a ControlLegend is present it is toggled instead
      // of the object itself.
      if (m_iHotkey < 0)
      {
        if (legend != null)
          legend.enableSelf = false;
        else
          hotkeyText.gameObject.SetActive(false);
      }
      else
      {
        if (legend != null)
          legend.enableSelf = true;
        else
          hotkeyText.gameObject.SetActive(true);
        // For example, index 2 with popup off gives Alpha3 and shows [3].
        hotkeyText.text = string.Format("[{0}]", hotkeyString);
      }
    }
  }

  string hotkeyString { get {
    KeyCode kc = hotkeyDisplayCode;
    switch (kc)
    {
      // None is shown as ?, and digit-row and keypad keys both show the bare digit.
      case KeyCode.None:          return "?";
      case KeyCode.Period:        return ".";
      case KeyCode.Alpha0:        return "0";
      case KeyCode.Alpha1:        return "1";
      case KeyCode.Alpha2:        return "2";
      case KeyCode.Alpha3:        return "3";
      case KeyCode.Alpha4:        return "4";
      case KeyCode.Alpha5:        return "5";
      case KeyCode.Alpha6:        return "6";
      case KeyCode.Alpha7:        return "7";
      case KeyCode.Alpha8:        return "8";
      case KeyCode.Alpha9:        return "9";
      case KeyCode.Keypad0:       return "0";
      case KeyCode.Keypad1:       return "1";
      case KeyCode.Keypad2:       return "2";
      case KeyCode.Keypad3:       return "3";
      case KeyCode.Keypad4:       return "4";
      case KeyCode.Keypad5:       return "5";
      case KeyCode.Keypad6:       return "6";
      case KeyCode.Keypad7:       return "7";
      case KeyCode.Keypad8:       return "8";
      case KeyCode.Keypad9:       return "9";
      default:                    return kc.Str();
    }
  }}

  /// <summary>
  /// True if the digit-row key, the keypad key or, in popup mode, the bound popup key went down
  /// this frame.
  /// </summary>
  public bool wasHotkeyPressed { get {
    KeyCode kc = hotkeyCode;
    if (Controls.dialog.GetKeycodeDown(kc))
      return true;

    kc = hotkeyAltCode;
    if (Controls.dialog.GetKeycodeDown(kc))
      return true;

    kc = hotkeyPopupCode;
    if (Controls.dialog.GetKeycodeDown(kc))
      return true;

    return false;
  }}

  KeyCode hotkeyDisplayCode { get {
    KeyCode kc = hotkeyPopupCode;
    if (kc != KeyCode.None)
      return kc;

    return hotkeyCode;
  }}

  /// <summary>
  /// Applies only in popup mode: index 0 uses the first binding of Interact and index 1 the first
  /// of Dialog_SecondOption. Other indexes and unbound keys give None, so the display falls back to
  /// the digit key.
  /// </summary>
  KeyCode hotkeyPopupCode { get {
    if (!popup)
      return KeyCode.None;

    if (m_iHotkey == 0)
    {
      KeyCombo combo = KeyMapping.Kc(Key.Interact, 0);
      if (combo.isSet)
        return combo.key;
    }
    else if (m_iHotkey == 1)
    {
      KeyCombo combo = KeyMapping.Kc(Key.Dialog_SecondOption, 0);
      if (combo.isSet)
        return combo.key;
    }

    return KeyCode.None;
  }}

  KeyCode hotkeyCode { get {
    // Indexes 0 to 8 map to keys 1 to 9 and index 9 maps to 0, following the keyboard row;
    // hotkeyAltCode does the same on the keypad.
    if (m_iHotkey == 9)
      return KeyCode.Alpha0;
    return KeyCode.Alpha1 + m_iHotkey;
  }}

  KeyCode hotkeyAltCode { get {
    if (m_iHotkey == 9)
      return KeyCode.Keypad0;
    return KeyCode.Keypad1 + m_iHotkey;
  }}
}
