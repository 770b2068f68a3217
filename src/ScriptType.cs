/// <summary>
/// Script kinds, with None at zero followed by eleven kinds.
/// </summary>
public enum ScriptType
{
	None,
	Dialog,
	Popup,
	InventoryPopup,
	SilentMovie,
	EndCredits,
	TopTitlePopup,
	Description,
	Combat_Normal, Combat_Popover, Inspect, Inspect_Immersive
}
