/// <summary>
/// Which waa a game state wants shown. A different waaid or uid makes Waa load it again.
/// </summary>
public struct WaaRequest
{
	public string waaid;
	public int uid;
	public WaaRequestFlags flags;

	public static WaaRequest None
	{
		get { return new WaaRequest { waaid = null, uid = 0, flags = WaaRequestFlags.None }; }
	}

	public bool isNone
	{
		get { return string.IsNullOrEmpty(waaid); }
	}
}
