/*
 * Implements a searchable drop-down: text typed in an InputField filters a list of option strings.
 * UpdateSearch rebuilds one button row per match from a template under itemParent, and a click or
 * Enter on a row makes its string the value. While the field is focused, Update keeps pushing a
 * hide deadline forward and holds game key groups disabled; once the field has been unfocused past
 * the deadline, the list hides and the keys are restored. SetValue is the common path that stores
 * the selection, may mirror it into the field, and raises onValueChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;






[RequireComponent(typeof(RectTransform))]
public class SmartDropDown : MonoBehaviour
{
    /// <summary>
    /// Delay, in Clock.Realtime units, that the list stays up after the field loses focus.
    /// </summary>
    public const double SMART_COMBO_HIDE_DELAY = 0.5;
    /// <summary>
    /// Number of SetButtonHighlight calls Update repeats after each rebuild; each call decrements
    /// m_cFixButtonHighlight, so 2 re-places the highlight on the next two frames.
    /// </summary>
    private const int FIX_BUTTON_HIGHLIGHT_ATTEMPTS = 2;

    public InputField inputField;
    public Button clearButton;

    /// <summary>
    /// Container of the result rows; UpdateSearch destroys and recreates its children on every
    /// search, except itemTemplate and buttonHighlight.
    /// </summary>
    public Transform itemParent;
    /// <summary>
    /// Row template; if unset, itemParent's first child is adopted. It is then deactivated and
    /// moved under this object so it is neither shown nor destroyed.
    /// </summary>
    public Transform itemTemplate;
    /// <summary>
    /// Shown by UpdateSearch and hidden by HideSearch; while it is inactive, SetOptions skips the
    /// rebuild.
    /// </summary>
    public GameObject itemListRoot;

    // If highlightSelectedItem, the last selected item stays highlighted.
    public bool highlightSelectedItem;
    /// <summary>
    /// Image color applied to the selected row's button when highlightSelectedItem is set.
    /// </summary>
    public Color selectedItemColor;

    /// <summary>
    /// When true, the chosen string is written into the field and value returns the field text;
    /// when false, the typed text stays and value returns m_strSelected.
    /// </summary>
    public bool fillInputWithSelectedItem = true;
    /// <summary>
    /// Whether Enter on a row also ends editing of the field.
    /// </summary>
    public bool deactivateInputInSelect = true;

    /// <summary>
    /// Single marker moved onto the row at m_iBtnHighlighted for keyboard navigation; kept as the
    /// last sibling and never destroyed by the rebuild.
    /// </summary>
    public Transform buttonHighlight;

    /// <summary>
    /// Raised by SetValue with the new string, including null when SetOptions resets the selection;
    /// SetValueNoNotify skips it.
    /// </summary>
    public Action<string> onValueChanged;

    List<string> m_aryStr;
    /// <summary>
    /// True while code assigns inputField.text, so OnValueChangeInternal ignores that change
    /// instead of rebuilding the list.
    /// </summary>
    bool m_fSetting;
    /// <summary>
    /// Realtime deadline after which an unfocused field hides the list.
    /// </summary>
    double m_tNotFocused;
    Button m_btnSelected;
    string m_strSelected;
    /// <summary>
    /// Color the Image of the last recolored button had before SetButtonColor changed it.
    /// </summary>
    Color m_colorBtnSelectedPrev;
    /// <summary>
    /// Row index under the keyboard highlight, or -1 for none.
    /// </summary>
    int m_iBtnHighlighted = -1;
    /// <summary>
    /// Update polls both repeaters each frame and moves the highlight one row whenever Update()
    /// returns a positive count.
    /// </summary>
    KeyRepeater m_keyrepDown = KeyRepeater.GetActual(KeyCode.DownArrow, 0.15f, 0.08f, MetaKey.Any, Clock.Realtime);
    KeyRepeater m_keyrepUp = KeyRepeater.GetActual(KeyCode.UpArrow, 0.15f, 0.08f, MetaKey.Any, Clock.Realtime);
    /// <summary>
    /// Frames left in which Update re-applies the highlight; set by UpdateSearch and decremented by
    /// every SetButtonHighlight call.
    /// </summary>
    int m_cFixButtonHighlight = 0;
    /// <summary>
    /// Whether this component currently holds the pushed key-disable state, so pushes and pops stay
    /// paired.
    /// </summary>
    bool m_fDisabledKeys;

    void Awake()
    {
        inputField.onEndEdit.AddListener(OnEndEdit);
        inputField.onValueChanged.AddListener(OnValueChangeInternal);
        // With a multiline field, Enter does not end the edit, and OnValidateInput drops the
        // newline, so Update can use Enter to pick a row.
        inputField.lineType = InputField.LineType.MultiLineNewline;
        inputField.onValidateInput = OnValidateInput;

        // OnBeginEdit runs through SelectNotifier when the field is selected; it disables keys and
        // shows the list.
        SelectNotifier.AddTo(inputField, OnBeginEdit);

        if (clearButton != null)
        {
            clearButton.onClick.AddListener(ClearAndActivate);
        }

        m_tNotFocused = SMART_COMBO_HIDE_DELAY;
    }

    void OnDisable()
    {
        // Pops the key-disable state if still held, so deactivating the drop-down mid-edit does
        // not leave game keys disabled.
        EnableKeys();
    }

    void Update()
    {
        // The list hides only after the field has been unfocused for SMART_COMBO_HIDE_DELAY, which
        // gives a click on a row time to land after focus has left the field.
        if (inputField.isFocused)
        {
            DisableKeys();
            m_tNotFocused = Clock.Realtime.T() + SMART_COMBO_HIDE_DELAY;
        }
        else if (m_tNotFocused < Clock.Realtime.T())
        {
            HideSearch();
            EnableKeys();
        }

        if (itemParent != null && itemParent.gameObject.activeInHierarchy)
        {
            // Re-applies the highlight for a couple of frames after a rebuild, because Destroy
            // takes effect only after the frame in which UpdateSearch ran.
            if (m_cFixButtonHighlight > 0)
            {
                SetButtonHighlight(m_iBtnHighlighted, true);
            }

            if (itemParent != null && itemParent.childCount > 0)
            {
                // The bound childCount - 2 stops before the last child, which is buttonHighlight
                // when it lives under itemParent. Example: three rows plus the marker give
                // childCount 4, so the index can reach 2.
                if (m_keyrepDown.Update() > 0 && m_iBtnHighlighted < itemParent.childCount - 2)
                {
                    ++m_iBtnHighlighted;
                    SetButtonHighlight(m_iBtnHighlighted, true);
                }

                if (m_keyrepUp.Update() > 0 && m_iBtnHighlighted > 0)
                {
                    --m_iBtnHighlighted;
                    SetButtonHighlight(m_iBtnHighlighted, true);
                }

                // Enter invokes the highlighted row's button, which selects it through
                // OnItemButton.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    if (m_iBtnHighlighted >= 0 && m_iBtnHighlighted < itemParent.childCount)
                    {
                        var btn = itemParent.GetChild(m_iBtnHighlighted).GetComponentInChildren<Button>();
                        if (btn != null)
                        {
                            btn.onClick.Invoke();
                        }

                        if (deactivateInputInSelect && inputField != null)
                        {
                            inputField.DeactivateInputField();
                        }
                    }
                    else if (itemParent.childCount == 2) // only one match with "no matches" option
                    {
                        // Row 0 is the only row here, so it is clicked without first being
                        // highlighted.
                        Button btn = itemParent.GetChild(0).GetComponentInChildren<Button>();
                        if (btn != null)
                        {
                            btn.onClick.Invoke();
                        }

                        if (deactivateInputInSelect && inputField != null)
                        {
                            inputField.DeactivateInputField();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pushes a disable onto six key groups; the flag turns repeat calls from Update and
    /// OnBeginEdit into no-ops until EnableKeys.
    /// </summary>
    void DisableKeys()
    {
        if (m_fDisabledKeys)
        {
            return;
        }
        m_fDisabledKeys = true;

        Controls.PushDisableDevKeys();
        Controls.PushDisableDialogKeys();
        Controls.PushDisablePlayerKeys();
        Controls.PushDisablePromptKeys();
        Controls.PushDisableUIKeys();
        Controls.PushDisableUnityDevKeys();
    }

    void EnableKeys()
    {
        if (!m_fDisabledKeys)
        {
            return;
        }
        m_fDisabledKeys = false;

        Controls.PopDisableDevKeys();
        Controls.PopDisableDialogKeys();
        Controls.PopDisablePlayerKeys();
        Controls.PopDisablePromptKeys();
        Controls.PopDisableUIKeys();
        Controls.PopDisableUnityDevKeys();
    }

    /// <summary>
    /// Clears the text with m_fSetting set, so the change itself runs no search, then refocuses the
    /// field.
    /// </summary>
    void ClearAndActivate()
    {
        m_fSetting = true;
        inputField.text = null;
        m_fSetting = false;

        inputField.ActivateInputField();
    }

    void OnBeginEdit(BaseEventData bed)
    {
        DisableKeys();
        UpdateSearch();
    }

    void OnValueChangeInternal(string str)
    {
        if (!m_fSetting)
        {
            UpdateSearch();
        }
    }

    /// <summary>
    /// Returning '\0' makes the InputField discard the character, so Enter never adds a newline.
    /// </summary>
    char OnValidateInput(string str, int iCh, char ch)
    {
        if (ch == '\n')
        {
            return '\0';
        }

        return ch;
    }

    /// <summary>
    /// With filling on, the text the field ends with becomes the value and is announced, even when
    /// it matches no option.
    /// </summary>
    void OnEndEdit(string str)
    {
        if (fillInputWithSelectedItem)
        {
            SetValue(str);
        }

        // Moves focus to the selectable on the right, but only if the field is still selected and
        // the EventSystem is not already partway through a selection change.
        EventSystem evt = EventSystem.current;
        if (!evt.alreadySelecting && evt.currentSelectedGameObject == inputField.gameObject)
        {
            var sel = inputField.FindSelectableOnRight();
            if (sel != null)
            {
                sel.Select();
            }
        }
    }

    public int optionCount => m_aryStr?.Count ?? 0;

    /// <summary>
    /// Copies the options, clears the value with a notification, and rebuilds only when the list is
    /// visible or has no root. A null array gives an empty list and the '&lt;nothing to match&gt;'
    /// row.
    /// </summary>
    public void SetOptions(string[] aStr)
    {
        if (aStr == null)
        {
            m_aryStr = new List<string>();
        }
        else
        {
            m_aryStr = new List<string>(aStr);
        }

        SetValue(null);

        if (itemListRoot == null || itemListRoot.activeSelf)
        {
            UpdateSearch();
        }
    }

    /// <summary>
    /// Same steps as the array overload; each speedstr is converted to string as it is added.
    /// </summary>
    public void SetOptions(IEnumerable<speedstr> ienStr)
    {
        m_aryStr = new List<string>();
        foreach (speedstr str in ienStr)
        {
            m_aryStr.Add(str);
        }

        SetValue(null);

        if (itemListRoot == null || itemListRoot.activeSelf)
        {
            UpdateSearch();
        }
    }

    public void SetOptions(IEnumerable<string> ienStr)
    {
        if (ienStr == null)
        {
            m_aryStr = new List<string>();
        }
        else
        {
            m_aryStr = new List<string>(ienStr);
        }

        SetValue(null);

        if (itemListRoot == null || itemListRoot.activeSelf)
        {
            UpdateSearch();
        }
    }

    public string value
    {
        get
        {
            if (fillInputWithSelectedItem)
            {
                return inputField.text;
            }

            return m_strSelected;
        }
    }

    /// <summary>
    /// Position of m_strSelected in the options: -1 when typed text matches no option, 0 when no
    /// options were set. Out-of-range sets are ignored; a valid set goes through SetValue and
    /// notifies.
    /// </summary>
    public int valueIndex
    {
        get
        {
            if (m_aryStr == null)
            {
                return 0;
            }

            return m_aryStr.IndexOf(m_strSelected);
        }
        set
        {
            if (m_aryStr == null || value < 0 || value > m_aryStr.Count-1)
            {
                return;
            }

            SetValue(m_aryStr[value]);
        }
    }

    public void SetValue(string str)
    {
        SetValueInternal(str, true);
    }

    /// <summary>
    /// With filling on, the string is written to the field under m_fSetting so the write triggers
    /// no new search.
    /// </summary>
    void SetValueInternal(string str, bool fNotify)
    {
        m_strSelected = str;

        if (fillInputWithSelectedItem)
        {
            m_fSetting = true;
            inputField.text = str;
            m_fSetting = false;
        }

        if (fNotify && onValueChanged != null)
        {
            onValueChanged(str);
        }
    }

    public void SetValueNoNotify(string str)
    {
        SetValueInternal(str, false);
    }

    /// <summary>
    /// Rebuilds the rows from m_aryStr filtered by the field text, keeps the keyboard highlight on
    /// the same string if it still matches, and shows the list.
    /// </summary>
    void UpdateSearch()
    {
        if (itemTemplate == null)
        {
            if (itemParent == null)
            {
                return;
            }
            if (itemParent.childCount > 0)
            {
                itemTemplate = itemParent.GetChild(0);
            }
        }
        else if (itemParent == null)
        {
            itemParent = itemTemplate.parent;
        }
        if (itemParent == null || itemTemplate == null)
        {
            return;
        }

        // Moving the inactive template under this object keeps it out of the row indices and out
        // of the destroy loop.
        itemTemplate.gameObject.SetActive(false);
        itemTemplate.SetParent(transform, false);

        // The highlight is remembered by its text, because the rows are about to be recreated.
        string strButtonHighlight = null;
        if (m_iBtnHighlighted >= 0 && m_iBtnHighlighted < itemParent.childCount)
        {
            Text text = itemParent.GetChild(m_iBtnHighlighted).GetComponentInChildren<Text>();
            if (text != null)
            {
                strButtonHighlight = text.text;
            }
        }
        m_iBtnHighlighted = -1;

        for (int ich=itemParent.childCount-1; ich>=0; --ich)
        {
            var chMaybe = itemParent.GetChild(ich);
            if (chMaybe != itemTemplate && chMaybe != buttonHighlight)
            {
                Destroy(chMaybe.gameObject);
            }
        }

        int cstr = 0;
        if (m_aryStr != null)
        {
            string strInput = inputField.text;

            foreach (string str in m_aryStr)
            {
                // Each option that passes ContainsIgnoreCase against the typed text gets a row, in
                // m_aryStr order.
                if (str.ContainsIgnoreCase(strInput))
                {
                    ++cstr;
                    string strCapture = str;

                    Transform ch = Instantiate(itemTemplate);
                    ch.SetParent(itemParent, false);

                    Text text = ch.GetComponentInChildren<Text>();
                    if (text != null)
                    {
                        text.text = strCapture;
                    }

                    Button btn = ch.GetComponentInChildren<Button>();
                    if (btn != null)
                    {
                        // btn and strCapture are declared inside the loop, so each lambda keeps
                        // its own row's values.
                        btn.onClick.AddListener(() => OnItemButton(btn, strCapture));

                        // Re-marks the current selection's row without hiding the list or
                        // notifying.
                        if (highlightSelectedItem && str == m_strSelected)
                        {
                            SelectItemButton(btn, strCapture, false);
                        }

                        if (str == strButtonHighlight)
                        {
                            // cstr already counts this row, so cstr - 1 is its index among the new
                            // rows.
                            m_iBtnHighlighted = cstr-1;
                        }
                    }
                    ch.gameObject.SetActive(true);
                }
            }
        }

        // With no matches, one disabled row shows '<nothing to match>' when there are no options,
        // else '<no matches>'.
        if (cstr == 0)
        {
            Transform ch = Instantiate(itemTemplate);
            ch.SetParent(itemParent, false);

            Text text = ch.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.text = (m_aryStr == null || m_aryStr.Count == 0) ? "<nothing to match>" : "<no matches>";
            }

            Button btn = ch.GetComponentInChildren<Button>();
            if (btn != null)
            {
                btn.interactable = false;
            }

            ch.gameObject.SetActive(true);
        }

        if (itemListRoot != null)
        {
            itemListRoot.SetActive(true);
        }

        if (buttonHighlight != null)
        {
            buttonHighlight.SetAsLastSibling();
        }

        m_cFixButtonHighlight = FIX_BUTTON_HIGHLIGHT_ATTEMPTS;
    }

    void HideSearch()
    {
        if (itemListRoot != null)
        {
            itemListRoot.SetActive(false);
        }
    }

    void OnItemButton(Button btn, string str)
    {
        SelectItemButton(btn, str, true);
    }

    /// <summary>
    /// Moves the selected color from the previous button to btn; on a user click, fHideSearchList
    /// also closes the list and sets the value, which notifies.
    /// </summary>
    void SelectItemButton(Button btn, string str, bool fHideSearchList)
    {
        if (m_btnSelected != btn)
        {
            if (m_btnSelected != null && highlightSelectedItem)
            {
                SetButtonColor(m_btnSelected, m_colorBtnSelectedPrev);
            }
            m_btnSelected = btn;
            if (highlightSelectedItem)
            {
                SetButtonColor(m_btnSelected, selectedItemColor);
            }
        }

        if (fHideSearchList)
        {
            HideSearch();
            SetValue(str);
        }
    }

    /// <summary>
    /// Saves the Image's current color before applying col; the next selection change restores the
    /// old button from that saved color.
    /// </summary>
    void SetButtonColor(Button btn, Color col)
    {
        if (btn == null)
        {
            return;
        }

        Image img = btn.GetComponent<Image>();
        m_colorBtnSelectedPrev = img.color;
        img.color = col;
    }

    /// <summary>
    /// Places the marker on row iBtn and scrolls it fully into view; an invalid index or fHighlight
    /// false hides it and sets m_iBtnHighlighted to -1.
    /// </summary>
    void SetButtonHighlight(int iBtn, bool fHighlight)
    {
        --m_cFixButtonHighlight;

        if (buttonHighlight == null)
        {
            return;
        }

        if (!fHighlight || itemParent == null || iBtn < 0 || iBtn >= itemParent.childCount)
        {
            m_iBtnHighlighted = -1;
            buttonHighlight.gameObject.SetActive(false);
            return;
        }

        buttonHighlight.gameObject.SetActive(true);
        buttonHighlight.localPosition = itemParent.GetChild(iBtn).localPosition;

        ScrollRect scroller = itemParent.GetComponentInParent<ScrollRect>();
        if (scroller != null)
        {
            var rectViewport = scroller.viewport.rect;
            var rectContent = scroller.content.rect;
            // Scrolls only when the content is taller than the viewport; otherwise the divisor
            // below would be zero or negative.
            if (rectContent.height > rectViewport.height)
            {
                var rectHighlight = (buttonHighlight as RectTransform).rect;
                // y is the marker's top measured from the content bottom. At normalized position
                // n, the view shows heights n*(C-V) to n*(C-V)+V, so nMax is the lowest n that
                // shows the top and nMin is the highest n that shows the bottom.
                float y = buttonHighlight.localPosition.y + rectHighlight.yMax - rectContent.yMin;
                float nMin = (y-rectHighlight.height)/(rectContent.height-rectViewport.height);

                float nMax = (y-rectViewport.height)/(rectContent.height-rectViewport.height);
                // Example: content 500, viewport 200, marker 50 high with its top at 300 give nMin
                // ≈ 0.83 and nMax ≈ 0.33; a position of 0.1 rises to 0.33, 0.9 drops to 0.83, and
                // values in between stay.
                if (scroller.verticalNormalizedPosition < nMax)
                {
                    scroller.verticalNormalizedPosition = nMax;
                }
                else if (scroller.verticalNormalizedPosition > nMin)
                {
                    scroller.verticalNormalizedPosition = nMin;
                }
            }
        }
    }
}
