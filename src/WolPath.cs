/// <summary>
/// Holds a path along with its length
/// </summary>
public struct WolPath
{
	private System.Collections.Generic.List<UnityEngine.Vector3> m_aryPos;

	public static WolPath New(System.Collections.Generic.List<UnityEngine.Vector3> aryPos, float s)
	{
		WolPath path = new WolPath();
		path.m_aryPos = aryPos;
		path.length = s;
		return path;
	}//New()

	public static WolPath Empty;
	static WolPath()
	{
		Empty.m_aryPos = null;
		Empty.length = 0;
	}//+Empty

	/// <summary>
	/// A path counts as empty only when it has no list, so a non-null list with zero points is not
	/// empty here.
	/// </summary>
	public bool isEmpty { get { return this.m_aryPos == null; } }
	public int Count { get { return this.m_aryPos.Count; } }
	/// <summary>
	/// Indexes from the end: with 3 points, index 0 reads element 2. Pathing stores points
	/// goal-first, so index 0 is the start.
	/// </summary>
	public UnityEngine.Vector3 this[int iPos]
	{
		get { return this.m_aryPos[Count - 1 - iPos]; }
		set { this.m_aryPos[Count - 1 - iPos] = value; }
	}//indexer this[]
	public float length { get; set; }
}//WolPath
