/// <summary>
/// Script run outcomes: success, two failure kinds, and five control-flow signals.
/// </summary>
public enum Result
{
	OK,
	FailInternal,
	FailScript,
	Continue,
	Break,
	Exit,
	Stop,
	Goto
}
