/// <summary>
/// Singleton pathfinder around the obstacles defined in PathMesh.  Returns a WolPath describing the shortest
/// path found from a start position to a goal position, walking directly when the goal is within tolerance.
/// </summary>
public class Pathing : UnityEngine.MonoBehaviour
{
	private class Node
	{
		public UnityEngine.Vector2 pos;
		public float sHeur;
		public bool isReached;

		public float s = float.MaxValue;
		public int iNodePrev = -1;
		public int index = -1;
	}//Node

	private class Edge
	{
		public int iNodeFrom, iNodeTo, iObsIgnore;
		public float dS;
		public bool isTested, isClear, isOpen;
		public int index = -1;
	}//Edge


	private static Pathing s_instance;

	private System.Collections.Generic.Dictionary<int, Node> m_mpHashNode = new System.Collections.Generic.Dictionary<int, Node>();
	private System.Collections.Generic.Dictionary<int, Edge> m_mpHashEdge = new System.Collections.Generic.Dictionary<int, Edge>();
	private System.Collections.Generic.List<Node> m_aryNode = new System.Collections.Generic.List<Node>();

	private System.Collections.Generic.List<Edge> m_aryEdgeOpen = new System.Collections.Generic.List<Edge>();
	private System.Collections.Generic.List<Edge> m_aryEdge = new System.Collections.Generic.List<Edge>();

	private const float DEFAULT_GOAL_TOLERANCE = 1;
	/// <summary>
	/// Searches allowed per frame through PathFindWithToken; LateUpdate refills it.
	/// </summary>
	private const int PATHFIND_TOKENS_PER_UPDATE = 1;
	private int m_cToken = PATHFIND_TOKENS_PER_UPDATE;
	private const float WORLD_BOUNDS_SLACK = 0.0001f;

	public float standoffDistance = 0.5f;
    private PathMesh.Mm m_mmWorld;
    private UnityEngine.Vector2 m_posGoal;

	/// <summary>
	/// Singleton instance accessor
	/// </summary>
	public static Pathing instance
	{
		get
		{
			if (s_instance == null)
			{
				// Hidden from scene saves; Awake registers it as the instance.
				var go = new UnityEngine.GameObject("pathing", typeof(Pathing));
				go.hideFlags = UnityEngine.HideFlags.DontSave;
				s_instance = go.GetComponent<Pathing>();
			}
			return s_instance;
		}
	}//+ISingleton.Instance

	void Awake()
	{
		if (s_instance == null)
			s_instance = this;
	}//Awake()

	void OnDestroy()
	{
		if (s_instance == this)
			s_instance = null;
	}//OnDestroy()

    void ClearCache()
    {
        m_aryNode.Clear();
        m_aryEdgeOpen.Clear();
        m_aryEdge.Clear();
        m_mpHashNode.Clear();
        m_mpHashEdge.Clear();
    }//ClearCache

    static int[] s_aiPosObstacle = new int[5];

    int AddNode(UnityEngine.Vector2 pos)
    {
		// Points outside the world bounds plus slack get no node; callers treat -1 as rejected.
		if (!m_mmWorld.FContains(pos, WORLD_BOUNDS_SLACK))
			return -1;
		
        // Integer cells: points in the same unit cell share a node and keep the first point seen.
        int iPosX = (int)pos.x; // could have used precise behavior but not uniform across platforms
        int iPosY = (int)pos.y;
        // Different cells can still hash equal, since the shift by 16 overlaps high bits and
        // ignores sign.
        int hash = iPosX.GetHashCode() ^ (iPosY.GetHashCode() << 16);

        Node node;
        if (!m_mpHashNode.TryGetValue(hash, out node))
        {
            node = new Node();
            node.pos = pos;
            node.sHeur = (pos - m_posGoal).magnitude;
            node.index = m_aryNode.Count;
            m_mpHashNode.Add(hash, node);
            m_aryNode.Add(node);
        }

        return node.index;
    }//AddNode()

    // An existing edge between the same nodes is reused
    int AddEdge(int iNodeFrom, int iNodeTo, int iObsIgnore)
    {
        if (iNodeFrom < 0 || iNodeTo < 0)
            return -1;

        // Same pairing hash as AddNode; iObsIgnore of a reused edge stays as first set.
        int hash = iNodeFrom.GetHashCode() ^ (iNodeTo.GetHashCode() << 16);

        Edge edge;
        if (!m_mpHashEdge.TryGetValue(hash, out edge))
        {
            edge = new Edge();
            edge.iNodeFrom = iNodeFrom;
            edge.iNodeTo = iNodeTo;
            edge.iObsIgnore = iObsIgnore;
            edge.dS = (m_aryNode[iNodeTo].pos - m_aryNode[iNodeFrom].pos).magnitude;
            edge.index = m_aryEdge.Count;
            m_mpHashEdge.Add(hash, edge);
            m_aryEdge.Add(edge);
        }

        return edge.index;
    }//AddEdge()

    // Since arrays can expand, this ought to make the opening call on multiple nodes cleaner...
    void OpenEdge(int iEdge)
    {
        if (iEdge < 0)
            return;
        
        Edge edge = m_aryEdge[iEdge];
        OpenEdge(edge);
    }//OpenEdge()

    void OpenEdge(Edge edge)
    {
        // Tested edges are never reopened, so each edge's obstacle query runs at most once.
        if (edge.isTested || edge.isOpen)
            return;
        
        edge.isOpen = true;
        m_aryEdgeOpen.Add(edge);
    }//OpenEdge()

    void OpenEdgesFrom(int iNode)
    {
        for (int i = m_aryEdge.Count - 1; i >= 0; i--)
        {
            Edge edge = m_aryEdge[i];
            if (edge.iNodeFrom == iNode)
            {
                OpenEdge(edge);
            }
        }
    }//OpenEdgesFrom()

    /// <summary>
    /// Returns true when the segment is free. On a hit, adds the obstacle's corners, its outline
    /// edges and silhouette edges to the destination, the goal and every node on the path so far.
    /// </summary>
    bool FIsClear(UnityEngine.Vector2 posFrom, UnityEngine.Vector2 posTo, int iNodeFrom, int iNodeTo, int iObsIgnore)
    {
        PathMesh.HitReport report;
        if (!PathMesh.FGetHitObstacle(posFrom, posTo, iObsIgnore, out report))
            return true;

        // Hit node is invalid - world boundary...
        if (report.iObs < 0)
            return false;

        // Create the bounding box points...
        int iPos, iPosId;
        for (iPos = 0; iPos < 4; iPos++)
        {
            iPosId = AddNode(report.obs.Pos(iPos));
            // Corners outside the world give -1; AddEdge then adds nothing for them.
            s_aiPosObstacle[iPos] = iPosId;
        }
        s_aiPosObstacle[4] = s_aiPosObstacle[0];    // for convenience in the next section


        // Add the edges around the obstacle's outline...
        int iNode0, iNode1;
        for (int i = 0; i < 4; i++)
        {
            iNode0 = s_aiPosObstacle[i];
            iNode1 = s_aiPosObstacle[i + 1];
            AddEdge(iNode0, iNode1, report.iObs);
            AddEdge(iNode1, iNode0, report.iObs);   // no reason to treat edges as directed.
        }

        int[] aiSilhouette;


        // Add the obstacle edges connecting to the edge's destination node (iNodeTo)
        if (iNodeTo >= 0)
        {
            // There is often a trail from a silhouette node back to the 
            // destination by way of the target obstacle.  Attach an edge 
            // from each silhouette designator to the destination 
            // node per the target obstacle...

            aiSilhouette = report.obs.AiposSilhouette(posTo);
            if (aiSilhouette != null)
            {
                AddEdge(s_aiPosObstacle[aiSilhouette[0]], iNodeTo, report.iObs);
                AddEdge(s_aiPosObstacle[aiSilhouette[1]], iNodeTo, report.iObs);
            }
            // shouldn't be case that we're inside an obstacle... ignore
        }

        // Add the obstacle edges connecting to the goal node (node 1)...
        if (iNodeTo != 1)
        {
            aiSilhouette = report.obs.AiposSilhouette(m_aryNode[1].pos);
            if (aiSilhouette != null)
            {
                AddEdge(s_aiPosObstacle[aiSilhouette[0]], 1, report.iObs);
                AddEdge(s_aiPosObstacle[aiSilhouette[1]], 1, report.iObs);
            } 
            // if is silhouette is null : goal inside this obstacle?
        }

        // Add the sihouette edges of the path so far (assuming all the path so far is valid)...
        int iNodePath = iNodeFrom;
        // Only path edges are opened; the others wait until their from-node is reached.
        while (iNodePath >= 0)
        {
            Node nodePath = m_aryNode[iNodePath];
            aiSilhouette = report.obs.AiposSilhouette(nodePath.pos);
            if (aiSilhouette != null)
            {
                OpenEdge(AddEdge(iNodePath, s_aiPosObstacle[aiSilhouette[0]], report.iObs));
                OpenEdge(AddEdge(iNodePath, s_aiPosObstacle[aiSilhouette[1]], report.iObs));
            }
            iNodePath = nodePath.iNodePrev;
        }

        return false;
    }//FIsClear()

	int CompareEdgesByEstimatedLength(Edge edge0, Edge edge1)
	{
		Node node0 = m_aryNode[edge0.iNodeFrom];
        Node node1 = m_aryNode[edge0.iNodeTo];
		float ss0 = node0.s + edge0.dS + node1.sHeur;
		node0 = m_aryNode[edge1.iNodeFrom];
        node1 = m_aryNode[edge1.iNodeTo];
		float ss1 = node0.s + edge1.dS + node1.sHeur;

		// descending, so the shortest estimate is last
		if (ss0 < ss1)
			return +1;
		else if (ss1 < ss0)
			return -1;
		else
			return 0;
	}//CompareEdgesByEstimatedLength()

	// could make sense to maintain this in a sorted tree...
	void SortOpenEdges()
	{
		m_aryEdgeOpen.Sort(CompareEdgesByEstimatedLength);
	}//SortOpenEdges()

	public WolPath PathFind(UnityEngine.Vector3 posStart, UnityEngine.Vector3 posGoal, float sGoal = DEFAULT_GOAL_TOLERANCE)
	{
		return this.PathFind2(posStart.Xz(), posGoal.Xz(), sGoal);
	}//PathFind()

	public WolPath PathFindWithToken(UnityEngine.Vector3 posStart, UnityEngine.Vector3 posGoal, out bool fToken, float sGoal = DEFAULT_GOAL_TOLERANCE)
	{
		// Once the tokens for this frame are used, returns Empty with fToken false so the caller
		// can retry next frame.
		if (m_cToken > 0)
		{
			m_cToken --;
			fToken = true;
			return PathFind(posStart, posGoal, sGoal);
		}
		else
		{
			fToken = false;
			return WolPath.Empty;
		}
			
	}//PathFindWithToken()


    /// <summary>
    /// The returned path runs goal to start, which WolPath's reversed indexer turns into
    /// start-first order.
    /// </summary>
    WolPath PathFind2(UnityEngine.Vector2 posStartRaw, UnityEngine.Vector2 posGoalRaw, float sGoal = DEFAULT_GOAL_TOLERANCE)
    {
        // Clamp the start and goal positions to the closest inside point for testing
		UnityEngine.Vector2 posStart;
		int iRegion = PathMesh.RegionForPoint(posStartRaw, out posStart);
        // The goal is clamped within the start's region so both ends are comparable.
        UnityEngine.Vector2 posGoal = PathMesh.PosNearest(posGoalRaw, iRegion);

		// check if the goal is close enough, and if so walk the straight line path...
        var dpos = posGoal - posStart;
		float dmag = dpos.magnitude;
		if (dmag <= sGoal)
        {
			// Can roll direct - construct path directly...
            var list = new System.Collections.Generic.List<UnityEngine.Vector3>();
            // Direct path has length 0; the clamped start is added only when it moved more than
            // the slack.
            list.Add(posGoal.WithY3(0));
            var dbacktrack = posStart - posStartRaw;
			if (dbacktrack.magnitude > WORLD_BOUNDS_SLACK)
                list.Add(posStart.WithY3(0));			
            list.Add(posStartRaw.WithY3(0));
            return WolPath.New(list, /*s*/ 0);
        }

        ClearCache();

        int iter = 1000;
		m_mmWorld = PathMesh.worldBounds;

		int iNodeStart = AddNode(posStart);
		if (iNodeStart < 0)
			return WolPath.Empty;
        // Mark the start before adding the goal, since the start must be reached with s = 0.
        m_aryNode[iNodeStart].s = 0;
        m_aryNode[iNodeStart].isReached = true;
		m_posGoal = posGoal;
		int iNodeGoal = AddNode(posGoal);
		if (iNodeGoal < 0)
			return WolPath.Empty;
        OpenEdge(AddEdge(iNodeStart, iNodeGoal, PathMesh.IobsLookup(posStart, -WORLD_BOUNDS_SLACK)));

		while (m_aryEdgeOpen.Count > 0)
		{
			if (iter-- <= 0)
			{
				UnityEngine.Debug.LogError("Pathing: emergency exit!");
				break;
			}
			SortOpenEdges();
			Edge edgeCur = m_aryEdgeOpen[m_aryEdgeOpen.Count - 1];
			edgeCur.isOpen = false;		// skip top edge hereafter
			m_aryEdgeOpen.RemoveAt(m_aryEdgeOpen.Count - 1);
			Node nodeFrom = m_aryNode[edgeCur.iNodeFrom];
			Node nodeTo = m_aryNode[edgeCur.iNodeTo];

			// if not better then existing reach...
			if (nodeTo.isReached && nodeTo.s <= nodeFrom.s + edgeCur.dS)
				continue;

			// test edge[0] reach...
			if (!edgeCur.isTested)
			{
				edgeCur.isTested = true;
				edgeCur.isClear = FIsClear(nodeFrom.pos, nodeTo.pos, edgeCur.iNodeFrom, edgeCur.iNodeTo, edgeCur.iObsIgnore);

                // Could add the edges to all free edges by the host node, but handling edge cases elsewhere.
                // We just want to find a silhouette map back to the start, when the path hits obstacles.  For
                // moving free edges, the only relevant obstacles are not in your hair.
			}

			// Blocked edges stay closed; FIsClear has already opened the detour edges.
			if (!edgeCur.isClear)
				continue;

			// the edge is valid: the node is now reached...
			nodeTo.isReached = true;
			nodeTo.iNodePrev = edgeCur.iNodeFrom;
			nodeTo.s = nodeFrom.s + edgeCur.dS;
			nodeTo.s = nodeFrom.s + edgeCur.dS;

			if (edgeCur.iNodeTo == iNodeGoal)
				break;

			OpenEdgesFrom(edgeCur.iNodeTo);
		}

		var nodeGoal = m_aryNode[iNodeGoal];
		// return empty if the goal wasn't reached (in which case the caller should keep trying till timeout)...
		if (!nodeGoal.isReached)
			return WolPath.Empty;

		var ary = new System.Collections.Generic.List<UnityEngine.Vector3>();
		for (int i = iNodeGoal; i >= 0; )
		{
			var n = m_aryNode[i];
			ary.Add(n.pos.WithY3(0));
			i = n.iNodePrev;
		}
		return WolPath.New(ary, nodeGoal.s);
    }//PathFind2()

	void LateUpdate()
	{
		// Runs after every Update, so each frame allows PATHFIND_TOKENS_PER_UPDATE searches.
		m_cToken = PATHFIND_TOKENS_PER_UPDATE;
	}//LateUpdate()
}//Pathing
