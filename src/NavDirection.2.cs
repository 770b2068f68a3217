/// <summary>
/// None is 0, so a default value means no direction.
/// </summary>
public enum NavDirection
{
	None,
	Left,
	Right,
	Up,
	Down
}
