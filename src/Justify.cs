/// <summary>
/// Text alignment choices: none, left, center or right, in that order.
/// </summary>
public enum Justify
{
	None,
	Left,
	Center,
	Right
}
