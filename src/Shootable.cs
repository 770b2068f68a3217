/*
 * Makes a flat 2D shape on the local Z = 0 plane hit-testable, stored as either a polygon or a
 * flat list of triangles. Enabled instances share a static registry. Once per world-clock tick, a
 * newly started drag casts a camera ray, and ShtableGet picks the nearest hit shape that has a
 * listener and fires its onShoot and then onShootAnything with the world hit point. A hit test
 * moves the ray into local space, meets it with Z = 0, rejects points outside the cached bounds,
 * and then tests triangles or the polygon. The polygon test can push the hit point in from the
 * edges by safeDistance. The cached bounds come from UpdateBounds, which Start, SetPoly and
 * SetTriangles call.
 */
using System.Collections.Generic;
using UnityEngine;
    
public class Shootable : MonoBehaviour
{
	/// <summary>
	/// Half-size of the square that Reset builds.
	/// </summary>
	const int		DEFAULT_EXTENTS = 20;

	// locally points on a Z = 0 plane.  They can be paired to make triangles, or in polygon (in which case isTriangles is false)
	[HideInInspector]
	public Vector2[]				points;
	public bool						isTriangles;
	/// <summary>
	/// A value of zero or less turns the inset off. Only polygon mode reads it.
	/// </summary>
	public float					safeDistance = -1f;
	public bool						disableInCombat;
	public System.Action<Vector3>	onShoot; // Parameter is the position of the hit
	/// <summary>
	/// Fires after the hit shape's own onShoot. While it is set, every shape takes part in hit
	/// picking, even one with no handler of its own.
	/// </summary>
	public static System.Action<Vector3>	onShootAnything;
 
	public void ClearCallbacks()
	{
		onShoot = null;

	}
	/// <summary>
	/// Moves all four corners of the local rectangle into world space and encloses them, so a
	/// rotated shape gets an axis-aligned box around the rotated rectangle.
	/// </summary>
	public Bounds					bounds
	{
		get
		{
			Transform		xfm = this.transform;
			Vector3			posMin = xfm.TransformPoint(m_posMin);
			Vector3			posMax = xfm.TransformPoint(m_posMax);
			Vector3			posMin01 = xfm.TransformPoint(new Vector2(m_posMin.x, m_posMax.y));
			Vector3			posMax01 = xfm.TransformPoint(new Vector2(m_posMax.x, m_posMin.y));
	
			Bounds			bounds = new Bounds(posMin, Vector3.zero);
			bounds.Encapsulate(posMax);
			bounds.Encapsulate(posMin01);
			bounds.Encapsulate(posMax01);
			return bounds;
		}
	}
	public Bounds					localBounds
	{
		get
		{
			Bounds			bounds = new Bounds(m_posMin, Vector3.zero);
			bounds.Encapsulate(m_posMax);
			return bounds;
		}
	}

	/// <summary>
	/// Local rectangle around the points. It is zero until UpdateBounds first runs, and any hit
	/// test rejects points outside it.
	/// </summary>
	Vector2							m_posMin;
	Vector2							m_posMax;

	//--------------------------------
	// MonoBehaviour methods und related

	void Awake()
	{
		// The check runs only once, when the object wakes, so combat that starts later does not
		// deactivate it.
		if (disableInCombat && CombatState.isActive)
		{
			this.gameObject.SetActive(false);
			return;
		}
	}

	void OnEnable()
	{
		// OnDisable and OnDestroy both remove the instance. List.Remove does nothing for a missing
		// item, so a second removal is harmless.
		s_aryShtable.Add(this);
	}

	void Reset()
	{
		// set to a decent rect
		points = new Vector2[4];
		// Builds the corners (-20,-20), (20,-20), (20,20), (-20,20): a 40-unit square listed
		// counterclockwise.
		points[0] = - Vector2.one * DEFAULT_EXTENTS;
		points[1] = (Vector2.right - Vector2.up) * DEFAULT_EXTENTS;
		points[2] = -points[0];
		points[3] = -points[1];
	}

	// Use this for initialization
	protected virtual void Start()
	{
		UpdateBounds();
	}

	void OnDisable()
	{
		s_aryShtable.Remove(this);
	}

	protected virtual void OnDestroy()
	{
		s_aryShtable.Remove(this);
	}

	// Update is called once per frame
	static double			s_tLastUpdate = -1;
	/// <summary>
	/// Static, so the drag edge is tracked once for all instances and not per shape.
	/// </summary>
	static bool				s_fWasDragging = false;

	protected virtual void Update()
	{
		double		t = ClockState.T(Clock.World);

		// The timestamp is static, so only the first instance to update at a given world time runs
		// the body. Without it, one drag would shoot once per shape. A paused clock skips the body
		// as well.
		if (t <= s_tLastUpdate)
			return;
		s_tLastUpdate = t;

		Camera		cam = UpRender.worldCamera;

		// Shoots only on the first frame of a drag. Holding the drag does not fire again until it
		// is released.
		if (cam != null && WorldInteraction.isDragging && !s_fWasDragging)
		{
			s_fWasDragging = true;

			Ray		ray = cam.ScreenPointToRay(WorldInteraction.dragPosition);
			ShootAt(ray);
		}
		else if (!WorldInteraction.isDragging)
		{
			s_fWasDragging = false;
		}
	}

	public void FakeOnShoot()
	{
		if (onShoot == null && onShootAnything == null)
			return;

		// Uses the center of the local bounds in world space as the hit position, since no ray is
		// involved.
		Vector3		posShoot = transform.TransformPoint((m_posMin + m_posMax)*0.5f);
		if (onShoot != null)
			onShoot(posShoot);
		if (onShootAnything != null)
			onShootAnything(posShoot);
	}

	public void DeletePoint(int iPos)
	{
		if (points.Length > 3)
		{
			// must be > 3 because delete on triangles is unsupported
			Vector2[]	aryPointsNew = new Vector2[points.Length - 1];
			// Example: with 5 points and iPos 2, indices 0–1 are copied, then 3–4 move down to
			// 2–3. It does nothing when 3 or fewer points remain.
			System.Array.Copy(points, aryPointsNew, iPos);
			System.Array.Copy(points, iPos + 1, aryPointsNew, iPos, aryPointsNew.Length - iPos);
			points = aryPointsNew;
		}
	}

	public void InsertPoint(int iPos, Vector3 posInsert)
	{
		Vector2[]	aryPointsNew = new Vector2[points.Length + 1];
		System.Array.Copy(points, aryPointsNew, iPos);
		// The Vector3 from InverseTransformPoint turns into a Vector2, dropping local z.
		aryPointsNew[iPos] = transform.InverseTransformPoint(posInsert);
		System.Array.Copy(points, iPos, aryPointsNew, iPos + 1, points.Length - iPos);
		points = aryPointsNew;
	}

	public static void ShootAt(Ray ray)
	{
		Vector3			posHit;
		Shootable		shtableHit = ShtableGet(ray, out posHit);
		if (shtableHit == null)
			return;

		if (shtableHit.onShoot != null)
			shtableHit.onShoot(posHit);
		if (onShootAnything != null)
			onShootAnything(posHit);
	}

	public static Shootable ShtableUnderPoint(Vector2 posScreen)
	{
		Camera		cam = UpRender.worldCamera;
		if (cam == null)
			return null;

		Vector3			posHit;
		return ShtableGet(cam.ScreenPointToRay(posScreen), out posHit);
	}

	public static Shootable ShtableGet(Ray ray, out Vector3 posHit)
	{
		Shootable	shtableBest = null;
		Vector3		posBest = Vector3.zero;
		float		dsSquareBest = float.MaxValue;

		// Keeps only a strictly closer hit, so on a tie the shape reached first in this backward
		// scan wins, which is the one registered later.
		for (int i = s_aryShtable.Count - 1; i >= 0; i--)
		{
			Shootable shtable = s_aryShtable[i];

			// With no global listener, a shape without its own handler is skipped, so it does not
			// block shapes behind it.
			if (onShootAnything == null && shtable.onShoot == null)
				continue;

			Vector3	posTest;
			if (!shtable.isActiveAndEnabled || !FDetectHit(shtable, ray, out posTest))
				continue;

			// Squared distance sorts the same as true distance and skips the square root.
			float dsSquare = (posTest - ray.origin).sqrMagnitude;
			if (dsSquare >= dsSquareBest)
				continue;

			dsSquareBest = dsSquare;
			shtableBest = shtable;
			posBest = posTest;
		}

		posHit = posBest;
		return shtableBest;
	}

	protected static bool FDetectHit(Shootable shtable, Ray ray, out Vector3 posHit)
	{
		Vector3	origin = shtable.transform.InverseTransformPoint(ray.origin);
		Vector3	direction = shtable.transform.InverseTransformVector(ray.direction);

		// A product of zero or more means the ray starts on the plane, runs parallel to it, or
		// points away from it. Example: origin z = -10 with direction z = +1 gives -10, so the ray
		// crosses.
		if (origin.z * direction.z >= 0)
		{
			// not going to hit Z == 0 plane
			posHit = Vector3.zero;
			return false;
		}

		// posSolid is in our local space
		Vector2		posSolid = (Vector2)(origin - direction * (origin.z / direction.z));
		if (shtable.FIsPointInside(posSolid, out posSolid))
		{
			// posSolid may have been moved inward by the inset before going back to world space.
			posHit = shtable.transform.TransformPoint(posSolid);
			return true;
		}

		posHit = Vector3.zero;
		return false;
	}

	bool FIsPointInside(Vector2 pos, out Vector2 posOut)
	{
		posOut = pos;
		// Quick reject against the cached rectangle before the costlier shape tests.
		if (pos.x < m_posMin.x  ||  pos.y < m_posMin.y  ||  pos.x > m_posMax.x  ||  pos.y > m_posMax.y)
			return false;

		// Triangle mode ignores safeDistance and leaves posOut as the original point.
		if (isTriangles)
			return FIsPointInTriangles(pos, points);

		return FIsPointInPoly(pos, points, safeDistance, out posOut);
	}

	// From http://wiki.unity3d.com/index.php?title=Crossings_Algorithm
	static bool FIsPointInPoly(Vector2 pos, Vector2[] aPos)
	{
		if (aPos == null  ||  aPos.Length < 3)
			return false;

		// Counts how many edges a horizontal line through pos crosses at or left of pos. An odd
		// count means inside.
		int		cntCrossings = 0;
		Vector2	posPrev = aPos[aPos.Length - 1];

		foreach (Vector2 posEval in aPos)
		{
			if (posPrev.y < posEval.y)
			{
				if (pos.y < posPrev.y || pos.y >= posEval.y)
				{
					posPrev = posEval;
					continue;
				}
			}
			else
			{
				if (pos.y < posEval.y ||  pos.y >= posPrev.y)
				{
					posPrev = posEval;
					continue;
				}
			}

			float	zT = (pos.y - posPrev.y) / (posEval.y - posPrev.y);

			if (posPrev.x + (posEval.x - posPrev.x) * zT <= pos.x)
				++cntCrossings;

			posPrev = posEval;
		}
		return (cntCrossings % 2 == 1);
	}

	// Different version doing a "safe inset"
	// Would be more efficient to test against the concave hull but this is easier to author
	static bool FIsPointInPoly(Vector2 pos, Vector2[] aPos, float sSafe, out Vector2 posOut)
	{
		posOut = pos;
		if (aPos == null  ||  aPos.Length < 3)
			return false;

		int		cntCrossings = 0;
		Vector2	posPrev = aPos[aPos.Length - 1];

		foreach (Vector2 posEval in aPos)
		{
			// Counts an edge only when pos.y lies in [lower y, upper y). A vertex shared by two
			// edges is then counted once. A horizontal edge fails both checks, which keeps the
			// division below from using a zero height.
			if (posPrev.y < posEval.y)
			{
				if (pos.y < posPrev.y || pos.y >= posEval.y)
				{
					posPrev = posEval;
					continue;
				}
			}
			else
			{
				if (pos.y < posEval.y ||  pos.y >= posPrev.y)
				{
					posPrev = posEval;
					continue;
				}
			}

			float	zT = (pos.y - posPrev.y) / (posEval.y - posPrev.y);

			// Example: for the default square and pos (0,0), only the left edge crosses, at x =
			// -20 ≤ 0. The count is 1, so the point is inside.
			if (posPrev.x + (posEval.x - posPrev.x) * zT <= pos.x)
				++cntCrossings;

			posPrev = posEval;
		}
		bool		fInside = (cntCrossings % 2 == 1);

		if (!fInside || sSafe <= 0)
			return fInside;

		// point is inside.  Test distance from each edge, still.

		posPrev = aPos[aPos.Length - 1];
		foreach (Vector2 posEval in aPos)
		{
			// Edges shorter than 0.0001 are skipped so the normalizing division never uses a
			// near-zero length.
			Vector2	dpos = posEval - posPrev;
			float	s = dpos.magnitude;
			if (s < 0.0001f)
			{
				posPrev = posEval;
				continue;
			}
			dpos /= s;
			Vector2	dposEval = pos - posPrev;
			float	eval = Vector2.Dot(dpos, dposEval);
			// eval is how far along the edge the point's perpendicular foot lies. Outside [0, s],
			// the foot is past the segment's ends, so this edge does not push the point.
			if (eval < 0 || eval > s)
			{
				posPrev = posEval;
				continue;
			}

			Vector2	dposCenter = dpos * eval;

			Vector2	dposOff = (dposEval - dposCenter);
			float	sLength = dposOff.magnitude;
			// Rescales the perpendicular offset to exactly sSafe. Example: with sSafe 5 and the
			// point 2 units from the edge, the offset grows 2.5 times, leaving the point 5 units
			// from the edge.
			if (sLength < sSafe)
			{
				// move outward to the appropriate length

				dposOff *= sSafe / sLength;

				// pos is updated in place, so each later edge tests the already moved point.
				pos = posPrev + dposCenter + dposOff;
			}

			posPrev = posEval;
		}

		posOut = pos;
		// Returns true once the point was inside, and the caller uses the moved posOut.
		return true;
	}

	static bool FIsPointInTriangles(Vector2 pos, Vector2[] aPos)
	{
		if (aPos == null  ||  aPos.Length < 3)
			return false;

		int		cTri = aPos.Length / 3;
		// Integer division drops a partial triangle. Its leftover points are only logged and never
		// tested.
		if (cTri * 3 != aPos.Length)
			Debug.Log("Triangle array has " + aPos.Length + " points, should be a multiple of 3");

		int		i = 0;
		for (int iTri = 0; iTri < cTri; iTri++)
		{
			Vector2	pos0 = aPos[i++];
			Vector2	pos1 = aPos[i++];
			Vector2	pos2 = aPos[i++];

			// Cribbed from http://answers.unity3d.com/questions/1187153/input-how-to-determine-if-touchmouse-position-is-w.html
			// evaluate whether the point is on the correct side of each line
			bool	fSide01 = (GSideOfLine(pos, pos0, pos1) < 0);
			bool	fSide12 = (GSideOfLine(pos, pos1, pos2) < 0);
			// The point is in a triangle when it lies on the same side of all three edges, which
			// works for either winding.
			if (fSide01 != fSide12)
				continue;

			bool	fSide20 = (GSideOfLine(pos, pos2, pos0) < 0);
			if (fSide01 == fSide20)
				return true;
		}

		return false;
	}

	static float	GSideOfLine(Vector2 posRef, Vector2 pos0, Vector2 pos1)
	{
		// 2D cross product of the edge and the point's offset from pos0. Its sign tells which side
		// of the line the point lies on.
		return ((pos1.x - pos0.x) * (posRef.y - pos0.y) - (pos1.y - pos0.y) * (posRef.x - pos0.x));
	}

	public void UpdateBounds()
	{
		// An empty or null array leaves the previous bounds in place.
		if (points == null  ||  points.Length == 0)
			return;
		m_posMin = points[0];
		m_posMax = m_posMin;
		for (int i = 0, c = points.Length; i < c; i++)
		{
			Vector2		pos = points[i];
			m_posMin = Vector2.Min(m_posMin, pos);
			m_posMax = Vector2.Max(m_posMax, pos);
		}
	}

	public void SetPoly(Vector2[] aPos)
	{
		// Keeps a reference to the caller's array, not a copy.
		points = aPos;
		isTriangles = false;
		UpdateBounds();
	}

	public void SetTriangles(Vector2[] aPosIn, ushort[] aiPos)
	{
		// convert to real array whose length is a multiple of three positions
		Vector2[]		aPosOut = new Vector2[aiPos.Length];
		for (int i = 0; i < aiPos.Length; i++)
			aPosOut[i] = aPosIn[aiPos[i]];
		points = aPosOut;
		isTriangles = true;
		UpdateBounds();
	}

	//--------------------------------
	// Gizmo drawing

	virtual protected void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		DrawGizmo(false);
	}

	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		DrawGizmo(true);
	}
		
	static float	GCross2(Vector2 v0, Vector2 v1)
	{
		return v0.x * v1.y - v1.x * v0.y;
	}

	void DrawGizmo(bool fSelected)
	{
		if (!enabled)
			return;

		if (points == null || points.Length < 2)
			return;

		Transform		xfm = this.transform;

		if (isTriangles)
		{
			int i = 0;
			// Draws only whole triangles. The cubes below mark points left over from a partial
			// triangle.
			while (i < points.Length - 2)
			{
				Vector3	pos0 = xfm.TransformPoint(points[i++]);
				Vector3	pos1 = xfm.TransformPoint(points[i++]);
				Vector3	pos2 = xfm.TransformPoint(points[i++]);
				Gizmos.DrawLine(pos0, pos1);
				Gizmos.DrawLine(pos0, pos2);
				Gizmos.DrawLine(pos2, pos1);
			}
			// show any stragling points
			for (; i < points.Length; i++)
				Gizmos.DrawWireCube(xfm.TransformPoint(points[i]), Vector3.one);
		}
		else
		{
			Vector2		posPrev = points[points.Length - 1];
			Vector2		posPushPrev = posPrev;
			Vector3		posPrevW = xfm.TransformPoint(posPrev);
			float		s0 = 0;
			foreach (Vector2 posEval in points)
			{
				Vector3	posEvalW = xfm.TransformPoint(posEval);
				// posPrev stays the last vertex, so this sums a fan of cross products from it:
				// twice the polygon's signed area. A positive sum means counterclockwise.
				s0 += GCross2(posPushPrev - posPrev, posEval - posPrev);

				// global space
				Gizmos.DrawLine(posPrevW, posEvalW);

				posPushPrev = posEval;

				posPrevW = posEvalW;
				Gizmos.DrawWireCube(posEvalW, Vector3.one);
			}

			if (fSelected  &&  safeDistance > 0)
			{
				posPushPrev = points[points.Length - 1];
				// The sign of the area flips the offset so the cyan lines fall inside the polygon
				// whichever way it winds.
				float	ds = safeDistance * Mathf.Sign(s0);
				Color	clr = Color.cyan;
				clr.a = 0.25f;
				Gizmos.color = clr;

				foreach (Vector2 posEval in points)
				{
					Vector2	dpos = posEval - posPushPrev;
					// Rotates the edge 90° counterclockwise, to (-y, x), which is the inward
					// normal for a counterclockwise polygon.
					float	sTemp = dpos.y;
					dpos.y = dpos.x;
					dpos.x = -sTemp;
					dpos = dpos.normalized * ds;

					Vector3	posP0 = xfm.TransformPoint(posPushPrev + dpos);
					Vector3	posP1 = xfm.TransformPoint(posEval + dpos);
					Gizmos.DrawLine(posP0, posP1);

					posPushPrev = posEval;
				}
			}
		}

		Vector3		posMin00 = xfm.TransformPoint(m_posMin);
		Vector3		posMax10 = xfm.TransformPoint(new Vector2(m_posMax.x, m_posMin.y));
		Vector3		posMax11 = xfm.TransformPoint(m_posMax);
		Vector3		posMin01 = xfm.TransformPoint(new Vector2(m_posMin.x, m_posMax.y));

		// Draws the cached bounds at a quarter of the current alpha, then restores the color.
		Color		clrSave = Gizmos.color;
		{
			Color	clr = Gizmos.color;
			clr.a *= 0.25f;
			Gizmos.color = clr;
			Gizmos.DrawLine(posMin00, posMax10);
			Gizmos.DrawLine(posMax11, posMax10);
			Gizmos.DrawLine(posMax11, posMin01);
			Gizmos.DrawLine(posMin00, posMin01);
		}
		Gizmos.color = clrSave;
	}
	/// <summary>
	/// Registry of enabled shootables that hit picking scans.
	/// </summary>
	static List<Shootable>		s_aryShtable = new List<Shootable>();
}
