/// <summary>
/// Shake directions: horizontal only, vertical only, or any direction.
/// </summary>
public enum ShakeStyle
{
	Horizontal,
	Vertical,
	Anywhere
}
