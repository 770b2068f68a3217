/// <summary>
/// Members after NIL count up from zero in declaration order, so inserting or reordering entries
/// shifts every later value.
/// </summary>
public enum UISound
{
    /// <summary>
    /// Sentinel meaning no sound; being -1 keeps it outside the zero-based range of real cues.
    /// </summary>
    NIL = -1,
    BUTTON_CLICK, // generic (non-custom) button press
    BUTTON_CLICK_CANCEL, // generic (non-custom) button press to cancel/back
    BUTTON_SELECT, // used for toggles, radio buttons and checkboxes
    BUTTON_DIALOG, // used for most buttons in Dialogs
    INVENTORY_OPEN, // shared by backpack, hands, manage
    INVENTORY_CLOSE,
    CHARACTERSHEET_OPEN,
    CHARACTERSHEET_CLOSE,
    OPTIONS_OPEN,
    OPTIONS_CLOSE,
    SETTINGS_OPEN,
    SETTINGS_CLOSE,
    MAP_OPEN,
    MAP_CLOSE,
    UPGRADE_SKILL,
    SFX_TEST,
    RETURN_TO_TITLE,
    DELETE_CHAR_CHECK,
    DELETE_CHAR_UNCHECK,
    DELETE_CHAR_BUTTON,
    DELETE_CHAR_CONFIRM,
    DELETE_CHAR_CANCEL,
    STORE_OPEN,
    STORE_CLOSE,
    STORE_BUY_ITEM,
    STORE_SELL_ITEM,
}
