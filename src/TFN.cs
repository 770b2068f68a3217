/// <summary>
/// Three-state truth value with Nil at -1 beside False 0 and True 1.
/// </summary>
public enum TFN
{
	Nil = -1,
	False,
	True
}
