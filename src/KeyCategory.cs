/// <summary>
/// Five key categories with explicit values, World 0 through Dialog 4.
/// </summary>
public enum KeyCategory
{
	World = 0,
	Map = 1,
	Combat = 2,
	UI = 3,
	Dialog = 4
}
