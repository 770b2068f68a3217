/// <summary>
/// Corner-graph pathfinder over axis-aligned rectangles: straight edges are tried first, and a
/// blocked edge spawns edges around the corners of the obstacle it hit. All state lives on the
/// shared instance, so calls must not overlap.
/// </summary>
public class PathFindMap
{
	/// <summary>
	/// Axis-aligned rectangle; min must be &lt;= max on both axes or the region tests below
	/// disagree.
	/// </summary>
	public struct Obstacle
	{
		public UnityEngine.Vector2 min, max;

		/// <summary>
		/// Given a point in one of the regions to the left/above/right/below the obstacle (as indicated by posRef)
		/// calculates the most appropriate vertices of the obstacle that cast shadows from the reference point.  
		/// The index numbers are relative to the obstacle's CCW-first vertex and go CCW
		/// </summary>
		public void ClassifyPoint(UnityEngine.Vector2 posRef, out int iPosLeft, out int iPosRight)
		{
			// Above or below one of the edges...
			if (posRef.x <= this.min.x)          // to the left of vertical edge
			{
				// Left of the box: the upper-left corner (3) is the left silhouette unless the
				// point is also above the top, where it becomes upper-right (2).
				iPosLeft = posRef.y >= this.max.y ? 2 : 3;
				iPosRight = posRef.y <= this.min.y ? 1 : 0;
			}
			else if (posRef.x >= this.max.x)    // to the right of vertical edge
			{
				// Right of the box: the lower-right corner (1) is the left silhouette unless the
				// point is below the bottom, where lower-left (0) takes over.
				iPosLeft = posRef.y <= this.min.y ? 0 : 1;
				iPosRight = posRef.y >= this.max.y ? 3 : 2;
			}
			else if (posRef.y <= this.min.y)    // below horizontal edge
			{
				iPosLeft = 0;
				iPosRight = 1;
			}
			else if (posRef.y >= this.max.y)    // above horizontal edge
			{
				iPosLeft = 2;
				iPosRight = 3;
			}
			else
			{
				// Point lies inside the rectangle; pick the nearer side by comparing offsets from
				// the center.
				UnityEngine.Vector2 posCenter = (this.min + this.max) * 0.5f;  // center point of the obstacle
				UnityEngine.Vector2 posDelta = posRef - posCenter;

				// Ties go to the horizontal branch, so a point on the diagonal is treated as left
				// or right of center.
				if (UnityEngine.Mathf.Abs(posDelta.x) < UnityEngine.Mathf.Abs(posDelta.y))
				{
					// The point falls vertically inside the obstacle's rect...
					if (posDelta.y < 0)
					{
						iPosLeft = 0;
						iPosRight = 1;
					}
					else
					{
						iPosLeft = 2;
						iPosRight = 3;
					}
				}
				else
				{
					// The point falls horizontally inside the obstacle's rect...
					if (posDelta.x < 0)
					{
						iPosLeft = 3;
						iPosRight = 0;
					}
					else
					{
						iPosLeft = 1;
						iPosRight = 2;
					}
				}
			}
		}//ClassifyPoint()

		/// <summary>
		/// Returns the indexed vertex position adjusted to its containing obstacle.  Indices work CCW from the
		/// bottom left corner (0 = (left, bottom), 1 = (right, bottom), ...)
		/// </summary>
		public UnityEngine.Vector2 Pos(int iPos)
		{
			UnityEngine.Vector2 pos;
			// Corners 0 and 3 lie on min.x and 1 and 2 on max.x, e.g. Pos(3) = (min.x, max.y).
			// Indices must stay in 0..3.
			pos.x = iPos % 3 == 0 ? this.min.x : this.max.x;
			pos.y = iPos < 2 ? this.min.y : this.max.y;
			return pos;
		}//Pos()

		/// <summary>
		/// Positive sSlack grows the box and negative shrinks it; the test includes the border.
		/// </summary>
		public bool FContains(UnityEngine.Vector2 posRef, float sSlack = 0f)
		{
			if (posRef.x < this.min.x - sSlack || posRef.x > this.max.x + sSlack || posRef.y < this.min.y - sSlack || posRef.y > this.max.y + sSlack)
				return false;

			return true;
		}//FContains()
	}//Obstacle

	public struct Edge
	{
		/// <summary>
		/// Edges are directed; both ends index m_aryNode of the current search only.
		/// </summary>
		public int iNodeFrom, iNodeTo;  // indices into m_aryNode
		public float s;                 // length of the edge
		public bool fBlocked;
	}//Edge

	// PRIVATE

	private struct Node
	{
		public UnityEngine.Vector2 pos;
		public int iObs;			// obs containing this node, -1 = none
		public int iPosObs;			// vertex index of the containing obstacle, -1 = none
		/// <summary>
		/// -1 until the node is reached; following these edges back leads to the start.
		/// </summary>
		public int iEdgeTo;			// edge from the parent node (the best path from the start to this node)
		/// <summary>
		/// float.MaxValue means not yet reached; the search tests for that exact value.
		/// </summary>
		public float sCur;          // current estimation of path cost
		public float sHeur;         // heuristic estimation of the remaining cost to the goal
	}//Node

	private static PathFindMap s_pfm;
	private System.Collections.Generic.List<Obstacle> m_aryObs;
	private System.Collections.Generic.List<Node> m_aryNode = new System.Collections.Generic.List<Node>();
	/// <summary>
	/// Keyed by a position hash; a node is reused only when its position matches.
	/// </summary>
	private System.Collections.Generic.Dictionary<int,int> m_mpHashInode = new System.Collections.Generic.Dictionary<int,int>();
	private System.Collections.Generic.List<Edge> m_aryEdge = new System.Collections.Generic.List<Edge>();
	private System.Collections.Generic.Dictionary<int,int> m_mpHashIedge = new System.Collections.Generic.Dictionary<int, int>();
	/// <summary>
	/// Edges that exist but have not yet been put on the open list.
	/// </summary>
	private System.Collections.Generic.HashSet<int> m_setIedgeUnreached = new System.Collections.Generic.HashSet<int>();
	private System.Collections.Generic.List<int> m_aryIedgeOpen = new System.Collections.Generic.List<int>();
	private System.Collections.Generic.List<int> m_aryIobsIgnore = new System.Collections.Generic.List<int>();
	private UnityEngine.Vector2 m_posGoal;

	/// <summary>
	/// Singleton instance accessor
	/// </summary>
	public static PathFindMap instance { get { if (s_pfm == null) s_pfm = new PathFindMap(); return s_pfm; } }

	/// <summary>
	/// Client can set the obstacles to clip against
	/// </summary>
	public static void SetObstacles(System.Collections.Generic.List<PathFindMap.Obstacle> aryObs)
	{
		instance.m_aryObs = aryObs;
	}//SetObstacles()

	public static System.Collections.Generic.List<UnityEngine.Vector2> AryposFindPath(UnityEngine.Vector2 posStart, UnityEngine.Vector2 posGoal, int iObsIgnore = -1)
	{
		return instance.FindPath(posStart, posGoal, iObsIgnore);
	}//AryposFindPath()

	public static float GAdjustPath(System.Collections.Generic.List<UnityEngine.Vector2> aryPos)
	{
		return instance.AdjustPath(aryPos);
	}//GAdjustPath()

	public static float GAdjustPath(System.Collections.Generic.List<UnityEngine.Vector3> aryPos)
	{
		return instance.AdjustPath(aryPos);
	}//GAdjustPath()

	public static void DrawGizmos(UnityEngine.Transform xfmContext)
	{
		instance.DrawGizmosInternal(xfmContext);
	}//DrawGizmos()

	/// <summary>
	/// Returns the positions from start to goal, or null when the goal is unreachable or the
	/// 1000-step cap hits first. Clears all graph state, so gizmos show only the latest search.
	/// </summary>
	private System.Collections.Generic.List<UnityEngine.Vector2> FindPath(UnityEngine.Vector2 posStart, UnityEngine.Vector2 posGoal, int iObsIgnore)
	{
		m_posGoal = posGoal;
		m_aryNode.Clear();
		m_aryEdge.Clear();
		m_mpHashInode.Clear();
		m_mpHashIedge.Clear();
		m_setIedgeUnreached.Clear();
		m_aryIedgeOpen.Clear();
		m_aryIobsIgnore.Clear();
		// iObsIgnore may be -1; the clip test then ignores no extra obstacle, since no obstacle
		// has index -1.
		m_aryIobsIgnore.Add(iObsIgnore);

		// Obstacles holding the start or goal are skipped, or every edge from those points would
		// count as blocked.
		IgnoreObstaclesAt(posStart);
		IgnoreObstaclesAt(posGoal);

		int iInodeStart = InodeAdd(posStart);
		Node n0 = m_aryNode[iInodeStart];
		// Node is a struct, so it is copied out, edited and written back.
		n0.sCur = 0; m_aryNode[iInodeStart] = n0;

		int iInodeGoal = InodeAdd(posGoal);
		// The direct edge is tried first; obstacles only add detour nodes once it fails.
		AddEdge(iInodeStart, iInodeGoal);

		OpenEdgesFrom(iInodeStart);
		int c01 = 0;

		// Speculative processing -----------------------------------
		for (;;)
		{
			if (++c01 > 1000)
			{
				UnityEngine.Debug.Log("PathFindMap iterated 1000 times without ending...");
				break;
			}

			// Done when the goal is reached or nothing is left to try...
			if (m_aryNode[iInodeGoal].sCur != float.MaxValue || m_aryIedgeOpen.Count == 0)
				break;

			// Sorted descending by estimated total, so the cheapest edge is at the end and removal
			// is O(1).
			SortOpenEdges();

			int iEdge = m_aryIedgeOpen[m_aryIedgeOpen.Count-1];
			m_aryIedgeOpen.RemoveAt(m_aryIedgeOpen.Count-1);
			Edge edge = m_aryEdge[iEdge];

			// If this edge is already reached better another way, ignore...
			if (m_aryNode[edge.iNodeTo].sCur < float.MaxValue)
				continue;

			// Test the edge...
			int iCross = IobsTestLineSegment(m_aryNode[edge.iNodeFrom].pos, m_aryNode[edge.iNodeTo].pos);
			// A negative index means no obstacle hit, so the edge is walkable.
			if (iCross < 0)
			{
				// Process the reached node
				Node nreached = m_aryNode[edge.iNodeTo];
				
				// Turn on the step that took us to this node
				nreached.sCur = m_aryNode[edge.iNodeFrom].sCur + edge.s;
				nreached.iEdgeTo = iEdge;

				// commit 
				m_aryNode[edge.iNodeTo] = nreached;

				// See if we made it to the goal...
				if (edge.iNodeTo == iInodeGoal)
					// SUCCESS
					break;
	
				OpenEdgesFrom(edge.iNodeTo);
				continue;
			}

			// Mark it blocked...
			edge.fBlocked = true;
			m_aryEdge[iEdge] = edge;

			// Add the silhouette edges for every node along the path so far,
			// starting back at the edge-from node
			int iNodeCur = edge.iNodeFrom;
			// Walk back along parent edges so every node on the current best path gets detour
			// edges around the new obstacle, not just the last one.
			for(;;)
			{
				AddSilhouetteEdges(iCross, iNodeCur, edge.iNodeTo);
				AddSilhouetteEdges(iCross, iNodeCur, iInodeGoal);
				OpenEdgesFrom(iNodeCur);

				Node n = m_aryNode[iNodeCur];
				if (n.iEdgeTo < 0)
				{
					// back at the start--continue processing...
					break;
				}
				iNodeCur = m_aryEdge[n.iEdgeTo].iNodeFrom;
			}
		}
		// End of speculative processing -----------------------------------

		// FAIL - unreachable!
		if (m_aryNode[iInodeGoal].sCur == float.MaxValue)
			return null;

		// Now back out and compose the path (by recording the last reached edge of each node)...
		System.Collections.Generic.List<UnityEngine.Vector2> list = new System.Collections.Generic.List<UnityEngine.Vector2>();
		// Goal back to start; reversed below into start-first order.
		for(int iNodeCur = iInodeGoal; iNodeCur >= 0;)
		{
			Node n = m_aryNode[iNodeCur];
			list.Add(n.pos);
			int iEdgeTo = n.iEdgeTo;
			if (iEdgeTo < 0)
				break;
			Edge e = m_aryEdge[iEdgeTo];
			iNodeCur = e.iNodeFrom;
		}
		list.Reverse();
		return list;
	}//FindPath()

	private void IgnoreObstaclesAt(UnityEngine.Vector2 pos)
	{
		for (int i = 0; i < m_aryObs.Count; i++)
		{
			// The negative slack shrinks the box by 0.01, so a point on or near an edge does not
			// make the obstacle ignored.
			if (m_aryObs[i].FContains(pos, -.01f))
				m_aryIobsIgnore.Add(i);
		}
	}//IgnoreObstaclesAt()

	private int InodeAdd(UnityEngine.Vector2 pos, int iObs = -1, int iPosObs = -1)
	{
		// Equal positions share one node; a hash match at a different position gets its own node.
		int hash = pos.GetHashCode();
		int iNode;
		if (m_mpHashInode.TryGetValue(hash, out iNode) && m_aryNode[iNode].pos == pos)
			return iNode;

		Node node;
		node.pos = pos;
		node.iObs = iObs;
		node.iPosObs = iPosObs;
		node.iEdgeTo = -1;

		node.sCur = float.MaxValue;
		// Straight-line distance to the goal; m_posGoal must be set before nodes are added.
		node.sHeur = (m_posGoal - pos).magnitude + 0f;

		// add
		iNode = m_aryNode.Count;
		m_aryNode.Add(node);
		m_mpHashInode[hash] = iNode;
		return iNode;
	}//InodeAdd()

	private void AddEdge (int iNodeFrom, int iNodeTo)
	{
		// Unique only while iNodeTo < 10000; a repeated pair is ignored.
		int hash = iNodeFrom * 10000 + iNodeTo;
		if (m_mpHashIedge.ContainsKey(hash))
			return;

		Edge edge;
		edge.iNodeFrom = iNodeFrom;
		edge.iNodeTo = iNodeTo;
		edge.s = (m_aryNode[iNodeTo].pos - m_aryNode[iNodeFrom].pos).magnitude;
		edge.fBlocked = false;

		int iEdge = m_aryEdge.Count;
		m_aryEdge.Add(edge);
		m_mpHashIedge.Add(hash, iEdge);
		m_setIedgeUnreached.Add(iEdge);
	}//AddEdge()

	private void SortOpenEdges()
	{
		m_aryIedgeOpen.Sort((int iEdge0, int iEdge1) =>
		{
			if (iEdge0 == iEdge1)
				return 0;

			Edge eFront = m_aryEdge[iEdge0];
			Edge eBack = m_aryEdge[iEdge1];

			float sHeurFront = m_aryNode[eFront.iNodeFrom].sCur + eFront.s + m_aryNode[eFront.iNodeTo].sHeur;
			float sHeurBack = m_aryNode[eBack.iNodeFrom].sCur + eBack.s + m_aryNode[eBack.iNodeTo].sHeur;

			// Reversed compare gives descending order: largest estimate first, smallest last.
			return sHeurBack.CompareTo(sHeurFront);
		});
	}//SortOpenEdges()

	private int IobsTestLineSegment(UnityEngine.Vector2 pos0, UnityEngine.Vector2 pos1)
	{
		// Clip the ray to any obstacle encountered.  

		float uBest;
		int iObsBest;
		if (FTryClipSegment(pos0, pos1, out uBest, out iObsBest))
			return iObsBest;
		return -1;
	}//IobsTestLineSegment()

	private UnityEngine.Vector2 PosClipSegment(UnityEngine.Vector2 pos0, UnityEngine.Vector2 pos1)
	{
		float uBest;
		int iObsBest;
		if (FTryClipSegment(pos0, pos1, out uBest, out iObsBest))
			return UnityEngine.Vector2.Lerp(pos0, pos1, uBest);
		return pos1;
	}//PosClipSegment()

	private bool FTryClipSegment(UnityEngine.Vector2 pos0, UnityEngine.Vector2 pos1, out float uBest, out int iObsBest)
	{
		// Any value above 1 means no hit; real hits are below 1.
		uBest = 2f;
		iObsBest = -1;

		UnityEngine.Vector2 delta = pos1 - pos0;
		// Near-zero components use special cases because their reciprocals would be infinite.
		bool fzero0ory = System.Math.Abs(delta.y) < 1e-6f;
		bool fzero0orx = System.Math.Abs(delta.x) < 1e-6f;
		// A zero-length segment never reports a hit.
		if (fzero0ory && fzero0orx)
			return false;

		UnityEngine.Vector2 uinv;	// uinv = (1/delta.x, 1/delta.y);
		uinv.x = 1/delta.x;
		uinv.y = 1/delta.y;

		UnityEngine.Vector2 min = UnityEngine.Vector2.Min(pos0, pos1);
		UnityEngine.Vector2 max = UnityEngine.Vector2.Max(pos0, pos1);

		// Always test against all obstacles
		for (int iObs = 0; iObs < this.m_aryObs.Count; iObs++)
		{
			if (m_aryIobsIgnore.Contains(iObs))
				continue;

			Obstacle obs = this.m_aryObs[iObs];

			// Quick reject on the wholly outside cases...
			if (obs.min.x >= max.x || obs.min.y >= max.y || obs.max.x <= min.x || obs.max.y <= min.y)
				continue;

			// p(u) = delta(u) + pos0
			// Clipped to obstacles p(u) = k where x or y = min.x ... max.y

			// k = delta(u) + pos0 
			//  ==> u = (k - pos0) / delta
			//  ==> u = (k - pos0) * (1/delta)
			// u-front = (bboxMin - pos0) * oneOverDelta;
			// u-back = (bboxMax - pos0) * oneOverDelta;

			UnityEngine.Vector2 uFront = UnityEngine.Vector2.Scale(obs.min - pos0, uinv);
			UnityEngine.Vector2 uBack = UnityEngine.Vector2.Scale(obs.max - pos0, uinv);

			// Vertical segment: hits only when x is strictly inside the box, then uses the y entry
			// parameter.
			if (fzero0orx)
			{
				if (pos0.x > obs.min.x && pos0.x < obs.max.x)
				{
					float u = UnityEngine.Mathf.Min(uFront.y, uBack.y);
					{
						if (!(u >= 1 || UnityEngine.Mathf.Max(uFront.y, uBack.y) <= 0))
						{
							if (u < uBest)
							{
								uBest = u;
								iObsBest = iObs;
							}
						}
					}
				}
			}
			else if (fzero0ory)
			{
				if (pos0.y > obs.min.y && pos0.y < obs.max.y)
				{
					float u = UnityEngine.Mathf.Min(uFront.x, uBack.x);
					{
						if (!(u >= 1 || UnityEngine.Mathf.Max(uFront.x, uBack.x) <= 0))
						{
							if (u < uBest)
							{
								uBest = u;
								iObsBest = iObs;
							}
						}
					}
				}
			}
			else
			{
				// Slab test: reject hits too early or too late, otherwise take the latest entry
				UnityEngine.Vector2 uInFront = UnityEngine.Vector2.Min(uFront, uBack);
				// Slab method: the segment misses if it enters either slab at u >= 1, leaves
				// either at u <= 0, or the x and y intervals do not overlap.
				if (!(uInFront.x >= 1 || uInFront.y >= 1))
				{
					uBack = UnityEngine.Vector2.Max(uFront, uBack);
					if (!(uBack.x <= 0 || uBack.y <= 0))
					{
						uFront = uInFront;
						{
							if (!(uFront.x >= uBack.y || uFront.y >= uBack.x))
							{
								// The later of the two slab entries is where the segment enters
								// the box.
								float u = UnityEngine.Mathf.Max(uFront.x, uFront.y);
								if (u < uBest)
								{
									uBest = u;
									iObsBest = iObs;
								}
							}
						}
					}
				}
			}
		}

		return iObsBest >= 0;
	}//FTryClipSegment()

	private void OpenEdgesFrom(int iNodeFrom)
	{
		int iTop = m_aryIedgeOpen.Count;
		foreach (int iEdge in m_setIedgeUnreached)
		{
			if (m_aryEdge[iEdge].iNodeFrom == iNodeFrom)
			{
				m_aryIedgeOpen.Add(iEdge);
			}
		}

		// Removal waits until after the set loop, since changing a HashSet while enumerating it
		// throws.
		for (int iEdge = iTop; iEdge < m_aryIedgeOpen.Count; iEdge++)
			m_setIedgeUnreached.Remove(m_aryIedgeOpen[iEdge]);
	}//OpenEdgesFrom()

	private void AddSilhouetteEdges(int iObs, int iNodeFrom, int iNodeTo)
	{
		Obstacle obs = m_aryObs[iObs];
		UnityEngine.Vector2 posFrom = m_aryNode[iNodeFrom].pos;
		UnityEngine.Vector2 posTo = m_aryNode[iNodeTo].pos;

		// The silhouette vertices are the ones that create left and right clockwise sweep...
		int iPosLeftFrom, iPosRightFrom;
		obs.ClassifyPoint(posFrom, out iPosLeftFrom, out iPosRightFrom);
		int iPosLeftTo, iPosRightTo;
		obs.ClassifyPoint(posTo, out iPosLeftTo, out iPosRightTo);

		// Add clockwise edges...
		int iNodeSwing;
		{
			// CW 
			iNodeSwing = iNodeFrom;
			// Step corners clockwise (index - 1 mod 4) from the from-point's left silhouette to
			// the to-point's right one, chaining edges; the loop ends only on reaching
			// iPosRightTo.
			for (int iPos = iPosLeftFrom; ; iPos = (iPos + 3)%4)
			{
				int iPosNodePrev = InodeAdd(obs.Pos(iPos), iObs, iPos);
				AddEdge(iNodeSwing, iPosNodePrev);
				iNodeSwing = iPosNodePrev;

				if (iPos == iPosRightTo)
					break;
			}
			AddEdge(iNodeSwing, iNodeTo);
		}

		// Add counter-clockwise edges...
		{
			// CCW
			iNodeSwing = iNodeFrom;
			// Mirror route counter-clockwise so both ways around the obstacle are offered.
			for (int iPos = iPosRightFrom; ; iPos = (iPos + 1)%4)
			{
				int iPosNodeNext = InodeAdd(obs.Pos(iPos), iObs, iPos);
				AddEdge(iNodeSwing, iPosNodeNext);
				iNodeSwing = iPosNodeNext;
				if (iPos == iPosLeftTo)
					break;
			}
			AddEdge(iNodeSwing, iNodeTo);
		}

	}//AddSilhouetteEdges()

	private void DrawGizmosInternal(UnityEngine.Transform xfmContext)
	{
		// Draw the edges (store intermediate permutations of the path)
		foreach (int iEdge in m_setIedgeUnreached)
			DrawEdge(iEdge, UnityEngine.Color.grey, xfmContext);
		// Copied to an array so the loop never enumerates the live list.
		foreach (int iEdge in m_aryIedgeOpen.ToArray())
			DrawEdge(iEdge, UnityEngine.Color.white, xfmContext);

		// Draw the assembled path...
		for (int iEdge = 0; iEdge < m_aryEdge.Count; iEdge++)
		{
			// Don't draw lines covered above
			if (m_setIedgeUnreached.Contains(iEdge) || m_aryIedgeOpen.Contains(iEdge))
				continue;

			if (m_aryEdge[iEdge].fBlocked)
				DrawEdge(iEdge, UnityEngine.Color.red, xfmContext);
			else 
				DrawEdge(iEdge, UnityEngine.Color.green, xfmContext);
		}
	}//DrawGizmosInternal()

	private void DrawEdge(int iEdge, UnityEngine.Color col, UnityEngine.Transform xfmContext)
	{
		Edge edge = m_aryEdge[iEdge];
		UnityEngine.Gizmos.color = col;
		UnityEngine.Gizmos.DrawLine(xfmContext.TransformPoint(m_aryNode[edge.iNodeFrom].pos), xfmContext.TransformPoint(m_aryNode[edge.iNodeTo].pos));
	}//DrawEdge()

	/// <summary>
	/// Cuts each segment at the first obstacle it hits and returns the total length removed. Edits
	/// the list in place; later segments start from the cut point.
	/// </summary>
	private float AdjustPath(System.Collections.Generic.List<UnityEngine.Vector2> aryPos)
	{
		if (aryPos == null || aryPos.Count < 2)
			return 0;

		float s = 0;
		UnityEngine.Vector2 pos0 = aryPos[0];
		for (int i = 1; i < aryPos.Count; i++ )
		{
			UnityEngine.Vector2 pos1 = aryPos[i];

			// Clip each segment to the first obstacle it hits
			{
				UnityEngine.Vector2 posAdjusted = PosClipSegment(pos0, pos1);
				s += (posAdjusted - pos1).magnitude;
				aryPos[i] = posAdjusted;
				pos0 = posAdjusted;
			}
		}
		return s;
	}//AdjustPath()

	private float AdjustPath(System.Collections.Generic.List<UnityEngine.Vector3> aryPos)
	{
		if (aryPos == null || aryPos.Count < 2)
			return 0;

		// Walk the vertices from the first, clipping each segment and dropping vertices that collapse.
		float s = 0;
		UnityEngine.Vector2 pos0 = (UnityEngine.Vector2)aryPos[0];		// current best hit location
		int cpos = 1;
		for (int i = 1; i < aryPos.Count; i++)
		{
			UnityEngine.Vector3 pos1 = aryPos[i];		// the pos that will be replaced with the clipped position if possible

			// Clip each segment to the first obstacle it hits
			{
				UnityEngine.Vector2 posAdjusted = PosClipSegment(pos0, pos1);
				s += (posAdjusted - (UnityEngine.Vector2)pos1).magnitude;
				// A point within 0.001 of the last kept point is dropped, not stored, so collapsed
				// segments vanish.
				if ((posAdjusted - pos0).sqrMagnitude >= 1e-6f)
				{
					pos1.x = posAdjusted.x;
					pos1.y = posAdjusted.y;
					// Compacts in place; cpos <= i always, so no unread entry is overwritten.
					// Original y is kept.
					aryPos[cpos++] = pos1;
					pos0 = posAdjusted;
				}
			}
		}
		if (aryPos.Count > cpos)
			aryPos.RemoveRange(cpos, aryPos.Count-cpos);

		return s;
	}//AdjustPath()
}//PathFindMap
