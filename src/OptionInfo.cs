/// <summary>
/// Data for one option entry: flag, labels, boolean traits and allowed values.
/// </summary>
public struct OptionInfo
{
	public string flag;

	public string displayName;

	public string tooltip;

	public bool always;

	public bool invert;

	public bool title;

	public bool combat;

	public string[] values;
}
