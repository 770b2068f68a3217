/// <summary>
/// Modifier requirements, from none and any up to control plus shift.
/// </summary>
public enum MetaKey
{
	None = 0,
	Any = 1,
	Shift = 2,
	Control = 3,
	BothShifts = 4,
	ControlAndShift = 5
}
