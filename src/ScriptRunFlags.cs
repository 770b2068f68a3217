/// <summary>
/// None and Desc are both zero; Default 0x23 combines RefreshWaa, IncrementRunCount, RetainRoot.
/// </summary>
public enum ScriptRunFlags
{
	None = 0x0,
	Desc = 0x0,
	RefreshWaa = 0x1,
	IncrementRunCount = 0x2,
	NoExit = 0x4,
	MissingStatesOk = 0x8,
	IsNotImportant = 0x10,
	RetainRoot = 0x20,
	RedirectPositionActions = 0x40,
	RedirectMoveCommands = 0x80,
	Default = 0x23
}
