/// <summary>
/// Combinable state bits, one per power of two up to 0x40000, plus named preset unions.
/// </summary>
[System.Flags]
public enum GameStateFlags
{
	None = 0x0,
	AllowDebugOverlay = 0x1,
	BlurWorld = 0x2,
	FadeWorld = 0x4,
	FadeUI = 0x8,
	HideWorldAtPush = 0x10,
	HideUIAtPush = 0x20,
	HideWorldTrays = 0x40,
	PauseWorld = 0x80,
	PauseDialog = 0x100,
	IsTransition = 0x200,
	DisablePlayerInput = 0x400,
	DisableUIInput = 0x800,
	RunApplicationInBackground = 0x1000,
	NewControlLegendGroup = 0x2000,
	Dialog = 0x4000,
	DialogPrompt = 0x8000,
	DialogExempt = 0x10000,
	AllowMenuKeys = 0x20000,
	EscapeToClose = 0x40000,
	/// <summary>
	/// Presets: Default 0x2001 is AllowDebugOverlay plus NewControlLegendGroup, DefaultTransition
	/// is IsTransition alone, DialogRelated the three Dialog bits.
	/// </summary>
	Default = 0x2001,
	DefaultTransition = 0x200,
	DialogRelated = 0x1C000
}
