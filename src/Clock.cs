/// <summary>
/// Four clock choices, numbered zero to three in declared order.
/// </summary>
public enum Clock
{
	World,
	Dialog,
	Console,
	Realtime
}
