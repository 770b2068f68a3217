/// <summary>
/// Combinable bits; ProcessFunctions, Deluxe and DeluxeNoErrors are unions of lower bits.
/// </summary>
[System.Flags]
public enum ArgumentsStyle
{
	None = 0x0,
	ProcessBuiltInFunctions = 0x1,
	ProcessScriptFunctions = 0x2,
	ProcessFunctions = 0x3,
	Madlib = 0x4,
	StripWhitespace = 0x8,
	Deluxe = 0xF,
	HideMadlibErrors = 0x10,
	DeluxeNoErrors = 0x1F
}
