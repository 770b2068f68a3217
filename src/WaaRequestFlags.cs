/// <summary>
/// Values are single bits meant to be OR-ed together; a new flag needs the next unused power of
/// two, 0x0040.
/// </summary>
public enum WaaRequestFlags
{
    /// <summary>
    /// Zero means no option is set, so a test like (flags &amp; X) != 0 fails for every flag.
    /// </summary>
    None = 0,

    /// <summary>
    /// Reload all tile and object graphics.
    /// </summary>
    ForceReload = 0x0001,

    /// <summary>
    /// Indicate the intent to match the player's Waa/x/y. This is similar to Teleporting along the current Facet.
    /// If not set, the player's Waa will reset to (urf)/x/y.waa.
    /// </summary>
    PlayerPosition = 0x0002,

    /// <summary>
    /// When true, the client should fade out the UI before reloading the room graphics.
    /// </summary>
    FadeUI = 0x0004,

    /// <summary>
    /// When true, the RoomTitleCard will not be shown after the room reloads.
    /// </summary>
    SuppressTitleCard = 0x0008,

    /// <summary>
    /// When set, the current files will be saved before any other logic is executed.
    /// Generally, should be set to True whenever PlayerPosition is false, to preserve unsaved changes to the room.waa editor data.
    /// </summary>
    Save = 0x0010,

    NoHdr = 0x0020,

    /// <summary>
    /// Asks for the URT to be hidden. Nothing in the game shows a URT, so a load does nothing with it.
    /// </summary>
    HideURT = 0x0040,
}
