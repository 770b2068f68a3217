/// <summary>
/// Input actions numbered from zero, with None at -1 standing outside them; MaxMappable, value 40,
/// equals the count of members declared before it, then eight OSK keys follow, and Max, value 49,
/// equals the count of every non-negative member before it.
/// </summary>
public enum Key
{
	None = -1,
	Movement_Up,
	Movement_Left,
	Movement_Down,
	Movement_Right,
	Action,
	Interact,
	Menus_ShowHideOverlay,
	Menus_CharacterSheet,
	Menus_Inventory,
	Menus_Map,
	Menus_Journal,
	Menus_Options,
	Menus_CloseMenu,
	Map_Wander,
	Map_BusStop,
	Dialog_OptionUp,
	Dialog_OptionDown,
	Dialog_ScrollUp,
	Dialog_ScrollDown,
	Dialog_PageUp,
	Dialog_PageDown,
	Dialog_FirstOption,
	Dialog_SecondOption,
	UI_Up,
	UI_Left,
	UI_Down,
	UI_Right,
	UI_Confirm,
	UI_NextArea,
	UI_PrevArea,
	UI_SecondaryAction,
	UI_LeftTrigger,
	UI_RightTrigger,
	Inventory_NextCategory,
	Inventory_PrevCategory,
	Combat_Target_Up,
	Combat_Target_Left,
	Combat_Target_Down,
	Combat_Target_Right,
	Combat_Target_Next,
	MaxMappable,
	OSK_Accept,
	OSK_Cancel,
	OSK_InsertLeft,
	OSK_InsertRight,
	OSK_ShiftLeft,
	OSK_ShiftRight,
	OSK_Space,
	OSK_Backspace,
	Max
}
