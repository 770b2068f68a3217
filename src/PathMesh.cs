/*
 * Builds a 2D map of where movement is allowed on the world's x-z plane and answers movement
 * queries against it through one scene-wide instance. Rebuild and OnObstacleMoved only raise
 * flags; Update then gathers collider boxes from Waa.instance elements and clutter, grows them and
 * shrinks the world by inflateDistance, and MakeChains clips and welds their edges into polygons,
 * with the world outline counter-clockwise and obstacle outlines clockwise. The static queries
 * read the last build through s_pm: RegionForPoint and PosNearest put points on the walkable side
 * of a region's winding, PosLimit stops a move at the first boundary edge and slides or steers
 * along it, and FGetHitObstacle and IobsLookup test the obstacle boxes directly. Before the first
 * build, or with no instance, queries see empty lists or defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


// PathMesh keeps the walkable area of the world as a set of Regions: the
// outline of the world bounds with every Obstacle cut out of it. Obstacles are
// axis-aligned rectangles (Mm); their outlines are built from ChainSegs that
// are clipped against each other and the world, then welded into Regions.
public class PathMesh : MonoBehaviour
{
    #region Constants
    /// <summary>
    /// Minimum time, as measured by Clock.World.T(), between the last rebuild and an automatic
    /// rebuild triggered by OnObstacleMoved; the moved flag stays set until this much time has
    /// passed.
    /// </summary>
    public float minAutoRebuildInterval = 0.2f;
    /// <summary>
    /// Amount every obstacle is grown, and the world shrunk, on each axis when no PlayerController
    /// instance exists; see inflateDistance.
    /// </summary>
    public float obstacleInflateDistance = 0.5f;

    /// <summary>
    /// Near-zero threshold for parallel lines in FIntersectLines, slack on segment parameters, the
    /// test for a clipped segment lying on a box border, and the cutoff for negligible moves.
    /// </summary>
    public const float SEGMENT_INTERSECT_TOLERANCE = .000001f;
    /// <summary>
    /// Compared with squared distances when welding segment ends, so ends closer than 0.01 count as
    /// joined, and with plain coordinate differences in PosLimit.
    /// </summary>
    public const float SHORT_SEGMENT_TOLERANCE = .0001f;
    public const float IOBS_FIND_TOLERANCE = -0.0001f;
    /// <summary>
    /// Slack in AiposSilhouette: a point within this distance of a box side counts as lying beyond
    /// that side.
    /// </summary>
    public const float FIND_SILHOUETTE_TOLERANCE = 0.0002f;

    public const string WORLD_SEGMENT_ID = "WAA border";
    public const string MYSTERY_ELEMENT_ID  = "unknown element";
    public const string CLUTTER_ID = "<clutter>";
    public const string NOTHING_ID = "<nothing>";
    public const string INVALID_ID = "<invalid id>";

    public float DEBUG_OBSTACLE_HEIGHT = 5f;
    public float DEBUG_CHAIN_SEGMENT_Y = 5f;
    public float DEBUG_CHAIN_Y = 5f;
    #endregion // Constants

    #region Member Variables
    /// <summary>
    /// The single live instance, set in Awake and cleared in OnDestroy; every static query reads
    /// the built data through it and falls back to a default when it is null.
    /// </summary>
    private static PathMesh s_pm;

    public bool DEBUG_AUTO_POPULATE = false;
    /// <summary>
    /// Set by Refresh, or by the throttled moved flag in Update, to request a rebuild on the next
    /// Update.
    /// </summary>
    private bool m_fDirty = false;
    /// <summary>
    /// Set by OnObstacleMoved and turned into m_fDirty only once minAutoRebuildInterval has passed
    /// since m_tRebuilt, so a burst of moves causes at most one rebuild per interval.
    /// </summary>
    private bool m_fObstacleMoved = false;
    private double m_tRebuilt = 0;

    /// <summary>
    /// World width passed to Rebuild, clamped to at least 1; it becomes the x extent of the world
    /// box.
    /// </summary>
    private float m_w;

    /// <summary>
    /// Inflated obstacle boxes from the last rebuild; MakeChains removes boxes that lie fully
    /// inside another, so indices from IobsLookup and FGetHitObstacle refer to this filtered list.
    /// </summary>
    private List<Obstacle> m_aryObs = new List<Obstacle>();
    /// <summary>
    /// Closed polygons from the last rebuild; entries are reused by index on the next build, so
    /// their point lists are not reallocated.
    /// </summary>
    private List<Region> m_aryReg = new List<Region>();
    private Mm m_mmWorld = new Mm();

    /// <summary>
    /// Working list of directed chain segments; it is empty after MakeChains because welding
    /// consumes every segment.
    /// </summary>
    private List<ChainSeg> m_aryCs = new List<ChainSeg>();
    /// <summary>
    /// Scratch output for ChainSeg.CcsClip, sized 3 because one clip yields at most three pieces.
    /// </summary>
    private ChainSeg[] s_aCsTemp = new ChainSeg[3];
    #endregion // Member Variables

    #region Types
    /// <summary>
    /// Axis-aligned box given by its min and max corners; every test counts the boundary as inside,
    /// so boxes that share only an edge still touch.
    /// </summary>
    public struct Mm
    {
        public Vector2 min;
        public Vector2 max;

        public Vector2 center { get { return (min + max) * .5f; } }
        public Vector2 extents { get { return (max - min) * .5f; } }

        public bool FTouches(Mm mm)
        {
            if (max.x < mm.min.x || mm.max.x < min.x ||
                    max.y < mm.min.y || mm.max.y < min.y)
                return false;
            return true;
        }

        /// <summary>
        /// Like FTouches, but a gap of up to gSlack between the boxes still counts as touching; a
        /// negative slack demands an overlap of at least that much.
        /// </summary>
        public bool FTouches(Mm mm, float gSlack)
        {
            if (max.x + gSlack < mm.min.x || mm.max.x + gSlack < min.x ||
                    max.y + gSlack < mm.min.y || mm.max.y + gSlack < min.y)
                return false;
            return true;
        }

        /// <summary>
        /// True when mm lies entirely inside this box, edges included; used to drop nested
        /// obstacles and to find segments lying inside a clip box.
        /// </summary>
        public bool FContains(Mm mm)
        {
            if (mm.min.x < min.x || mm.max.x > max.x ||
                    mm.min.y < min.y || mm.max.y > max.y)
                return false;
            return true;
        }

        public bool FContains(Vector2 pos)
        {
            if (pos.x < min.x || pos.x > max.x ||
                    pos.y < min.y || pos.y > max.y)
                return false;
            return true;
        }

        /// <summary>
        /// Point test against this box grown by sInflate on every side, e.g. box (0,0)-(1,1) with
        /// sInflate 0.5 accepts (1.4,-0.2).
        /// </summary>
        public bool FContains(Vector2 pos, float sInflate)
        {
            if (pos.x < min.x - sInflate || pos.x > max.x + sInflate ||
                    pos.y < min.y - sInflate || pos.y > max.y + sInflate)
                return false;
            return true;
        }

        public Mm MmOffset(Vector2 dPos)
        {
            return new Mm {
                min = min + dPos,
                max = max + dPos,
            };
        }

        /// <summary>
        /// The 3D overload reduces the offset through Xz and defers to the 2D one.
        /// </summary>
        public Mm MmOffset(Vector3 dPos)
        {
            return MmOffset(dPos.Xz());
        }
    } // struct Mm


    /// <summary>
    /// Inflated collision box of one element or clutter item.
    /// </summary>
    public struct Obstacle
    {
        public Mm mm;

        /// <summary>
        /// Corner indices 0..3 walk the box clockwise from min: 0 = (min.x,min.y), 1 =
        /// (min.x,max.y), 2 = (max.x,max.y), 3 = (max.x,min.y). Any other index, such as 4, falls
        /// back to corner 0, which lets callers close the loop with Pos(j + 1).
        /// </summary>
        public Vector2 Pos(int iPos)
        {
            return new Vector2(
                    (iPos == 2 || iPos == 3) ? mm.max.x : mm.min.x,
                    (iPos == 1 || iPos == 2) ? mm.max.y : mm.min.y);
        }

        /// <summary>
        /// Indexed by AiposSilhouette's 3x3 code; each entry names the two corners that bound the
        /// box outline as seen from a point in that band, and the centre band, index 8, has none.
        /// </summary>
        private static int[][] s_aaiPosSilhouette = new int[][] {
            new int[] { 1, 3 },
            new int[] { 2, 0 },
            new int[] { 1, 0 },
            new int[] { 0, 2 },
            new int[] { 3, 1 },
            new int[] { 3, 2 },
            new int[] { 0, 3 },
            new int[] { 2, 1 },
            null,
        };

        /// <summary>
        /// Classifies posRef by x as left (0), right (3) or between (6), and by y as below (0),
        /// above (1) or between (2). For example, a point left of and below the box gives index 0
        /// and corners 1 and 3, i.e. (min.x,max.y) and (max.x,min.y); a point inside the box
        /// returns null.
        /// </summary>
        public int[] AiposSilhouette(Vector2 posRef)
        {
            int iSil = (posRef.x < mm.min.x + FIND_SILHOUETTE_TOLERANCE) ?
                    0 : ((posRef.x > mm.max.x - FIND_SILHOUETTE_TOLERANCE) ?
                    3 : 6);
            iSil += (posRef.y < mm.min.y + FIND_SILHOUETTE_TOLERANCE) ?
                    0 : ((posRef.y > mm.max.y - FIND_SILHOUETTE_TOLERANCE) ?
                    1 : 2);

            return s_aaiPosSilhouette[iSil];
        }
    } // struct Obstacle

    /// <summary>
    /// Closed polygon built by MakeChains; the last point connects back to the first. Because it is
    /// a struct holding a List, copies share one point list, so Clear on a copy also empties the
    /// stored entry.
    /// </summary>
    private struct Region
    {
        public List<Vector2> points;
        public Mm mm;
        public bool isCcw;

        /// <summary>
        /// Builds a Region with its own empty list; the default struct has a null list.
        /// </summary>
        public static Region New
        {
            get {
                Region pvs = new Region();
                pvs.points = new List<Vector2>();
                pvs.Clear();
                return pvs;
            }
        }

        public void Clear()
        {
            points.Clear();
            mm.min = Vector2.zero;
            mm.max = Vector2.zero;
            isCcw = true;
        }

        /// <summary>
        /// Walks from the last point round to each point in turn and snaps x or y to the previous
        /// point's value when they differ by under 0.01, so nearly axis-aligned edges become exact.
        /// A snapped value carries on to the next comparison, e.g. (2,0) after (0,0.004) becomes
        /// (2,0.004).
        /// </summary>
        public void Rectangularize()
        {
            if (points.Count == 0)
                return;

            const float SNAP = 0.01f;
            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos = points[i];
                if (Mathf.Abs(pos.x - posPrev.x) < SNAP)
                    pos.x = posPrev.x;
                if (Mathf.Abs(pos.y - posPrev.y) < SNAP)
                    pos.y = posPrev.y;
                points[i] = pos;
                posPrev = pos;
            }
        }

        /// <summary>
        /// Recomputes the bounding box and the winding from the shoelace sum of consecutive cross
        /// products, which is twice the signed area. For example, (0,0),(1,0),(1,1),(0,1) sums to
        /// 2, so isCcw is true; the obstacle outlines MakeChains emits run the other way and come
        /// out false.
        /// </summary>
        public void UpdateMinMax()
        {
            if (points.Count == 0)
                return;

            Vector2 posPrev = points[points.Count - 1];
            mm.min = posPrev;
            mm.max = posPrev;
            float crsTotal = 0;
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos = points[i];
                mm.min = Vector2.Min(mm.min, pos);
                mm.max = Vector2.Max(mm.max, pos);
                crsTotal += posPrev.x * pos.y - posPrev.y * pos.x;
                posPrev = pos;
            }
            isCcw = crsTotal > 0f;
        }

        public bool FContains(Vector2 pos)
        {
            float _;
            return FContains(pos, out _);
        }

        /// <summary>
        /// Even-odd ray test toward -x. It counts edges whose y span holds pos.y, using a half-open
        /// span so a vertex shared by two edges is counted once and horizontal edges, which would
        /// divide by zero, are skipped. sNearestLeft gets the distance to the nearest crossing on
        /// the left, which RegionForPoint uses to choose among containing regions; it stays
        /// float.MaxValue when pos is outside the bounding box.
        /// </summary>
        public bool FContains(Vector2 pos, out float sNearestLeft)
        {
            sNearestLeft = float.MaxValue;
            if (pos.x < mm.min.x || pos.x > mm.max.x ||
                    pos.y < mm.min.y || pos.y > mm.max.y)
                return false;

            int nCrossings = 0;

            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos2 = points[i];
                if (!(pos.y < Mathf.Min(pos2.y, posPrev.y)) &&
                        !(pos.y >= Mathf.Max(pos2.y, posPrev.y)))
                {
                    float t = (pos.y - posPrev.y) / (pos2.y - posPrev.y);
                    float x = posPrev.x + (pos2.x - posPrev.x) * t;
                    if (pos.x >= x)
                    {
                        nCrossings++;
                        sNearestLeft = Mathf.Min(sNearestLeft, pos.x - x);
                    }
                }
                posPrev = pos2;
            }

            return (nCrossings % 2 == 1);
        }

        public Vector2 PosNearestWalkable(Vector2 pos)
        {
            bool _;
            return PosNearestWalkable(pos, out _);
        }

        /// <summary>
        /// Returns pos unchanged when it is already on the walkable side, meaning inside a
        /// counter-clockwise region or outside a clockwise one. Otherwise it projects pos onto
        /// every edge and returns the nearest projection; Vector2.Lerp clamps the parameter, so the
        /// result stays on the segment. fMoved is set when a projection is returned.
        /// </summary>
        public Vector2 PosNearestWalkable(Vector2 pos, out bool fMoved)
        {
            fMoved = false;

            if (points.Count == 0)
                return pos;

            if (FContains(pos) == isCcw)
                return pos;

            Vector2 posDesire = pos;
            float distMin = float.MaxValue;

            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos2 = points[i];
                Vector2 dPos2 = pos2 - posPrev;
                // Squared edge length, not a cross product; a near-zero length uses the edge start
                // to avoid dividing by zero.
                float crs = Vector3.Dot(dPos2, dPos2);

                Vector2 posT;
                if (crs <= SEGMENT_INTERSECT_TOLERANCE)
                {
                    posT = posPrev;
                }
                else
                {
                    float t = Vector2.Dot(pos - posPrev, dPos2) / crs;
                    posT = Vector2.Lerp(posPrev, pos2, t);
                }
                float distSq = (posT - pos).sqrMagnitude;

                if (distSq < distMin)
                {
                    distMin = distSq;
                    posDesire = posT;
                    fMoved = true;
                }

                posPrev = pos2;
            }

            return posDesire;
        }

        /**
         *  Find the first segment of this region hit when moving by dPos.
         *
         *  pos0, pos1: the ends of the segment that was hit
         *  fPos0Reflex, fPos1Reflex: whether those ends are reflex corners
         */
        public float SGetHitSegment(Vector2 pos, Vector2 dPos,
                out Vector2 pos0, out Vector2 pos1,
                out bool fPos0Reflex, out bool fPos1Reflex)
        {
            // With no hit, both segment ends default to the move's end point and the result is
            // float.MaxValue.
            pos0 = pos + dPos;
            pos1 = pos0;
            fPos0Reflex = fPos1Reflex = false;
            

            if (points.Count == 0)
                return float.MaxValue;

            // Fraction of dPos at which the nearest hit so far lies; a start of 2 exceeds any
            // fraction FIntersectSegments accepts, which it caps just above 1.
            float sMin = 2f;
            int iPos0 = -1;
            int iPos1 = -1;


            int iHit = points.Count - 1;
            Vector2 posHit = points[iHit];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos2 = points[i];

                float sHit, sT;
                // Only edges that pass the Cross sign test against the move are considered, so
                // each edge is hit from one side only; sHit receives the hit's fraction along the
                // move.
                if (ExtensionMethods.Cross(pos2 - posHit, dPos) < 0f &&
                        PathMesh.FIntersectSegments(pos, pos + dPos,
                        posHit, pos2, out sHit, out sT))
                {
                    if (sHit < sMin)
                    {
                        sMin = sHit;
                        iPos0 = iHit;
                        iPos1 = i;
                    }
                }

                iHit = i;
                posHit = pos2;
            }

            if (iPos0 < 0 || iPos1 < 0)
                return float.MaxValue;

            pos0 = points[iPos0];
            pos1 = points[iPos1];

            // Neighbours outside the hit edge: the point before pos0 and the point after pos1. An
            // end is flagged when its neighbour lies back against the move (negative dot product),
            // which PosLimit uses to stop at or steer past that corner.
            Vector2 posCorner0 = points[(iPos0 + points.Count - 1) % points.Count];
            Vector2 posCorner1 = points[(iPos1 + 1) % points.Count];
            fPos0Reflex = Vector2.Dot(dPos, posCorner0 - pos0) < 0f;
            fPos1Reflex = Vector2.Dot(dPos, posCorner1 - pos1) < 0f;

            // Converts the fraction to a distance, e.g. a hit at fraction 0.5 of a move of length
            // 4 returns 2.
            return dPos.magnitude * sMin;
        }
    } // struct Region


    /// <summary>
    /// Directed edge piece; direction matters because welding joins one piece's pos1 to another's
    /// pos0, and every clip keeps the pos0-to-pos1 order.
    /// </summary>
    private struct ChainSeg
    {
        public Vector2 pos0;
        public Vector2 pos1;

        /// <summary>
        /// Clips this axis-aligned segment against mm, writes the surviving pieces to aCs and
        /// returns their count, 0 to 3. With fInverse it keeps the part inside mm; otherwise it
        /// keeps the parts outside, plus any part lying along mm's border, so edges shared by
        /// touching boxes survive. E.g. (0,0)-&gt;(10,0) against a box spanning x 3..5 and y -1..1
        /// gives t0 0.3, t1 0.5 and pieces (0,0)-(3,0) and (5,0)-(10,0).
        /// </summary>
        public int CcsClip(Mm mm, ChainSeg[] aCs, bool fInverse)
        {
            Mm mmSeg;
            mmSeg.min = Vector2.Min(pos0, pos1);
            mmSeg.max = Vector2.Max(pos0, pos1);

            bool fLink;
            if (mm.FContains(mmSeg))
            {
                if (fInverse)
                {
                    aCs[0] = this;
                    return 1;
                }

                fLink = false;
                // A segment with equal x counts as vertical and any other as horizontal; this
                // border test uses the tolerance, while the partial-overlap case below compares
                // exactly.
                if (pos0.x == pos1.x)
                {
                    if (pos0.x < mm.min.x + SEGMENT_INTERSECT_TOLERANCE ||
                            pos0.x > mm.max.x - SEGMENT_INTERSECT_TOLERANCE)
                        fLink = true;
                }
                else
                {
                    if (pos0.y < mm.min.y + SEGMENT_INTERSECT_TOLERANCE ||
                            pos0.y > mm.max.y - SEGMENT_INTERSECT_TOLERANCE)
                        fLink = true;
                }

                if (fLink)
                {
                    aCs[0] = this;
                    return 1;
                }

                return 0;
            }

            // The segment's box is clear of mm, so the whole segment is outside.
            if (!mm.FTouches(mmSeg))
            {
                if (fInverse)
                    return 0;

                aCs[0] = this;
                return 1;
            }

            // Parameters along the segment where it crosses mm's two bounds on its running axis;
            // they are swapped into order because the segment may run in either direction.
            float t0, t1;
            if (pos0.x == pos1.x)
            {
                t0 = (mm.min.y - pos0.y) / (pos1.y - pos0.y);
                t1 = (mm.max.y - pos0.y) / (pos1.y - pos0.y);

                fLink = pos0.x == mm.min.x || pos0.x == mm.max.x;
            }
            else
            {
                t0 = (mm.min.x - pos0.x) / (pos1.x - pos0.x);
                t1 = (mm.max.x - pos0.x) / (pos1.x - pos0.x);

                fLink = pos0.y == mm.min.y || pos0.y == mm.max.y;
            }
            if (t0 > t1)
            {
                // Swap.
                float tT = t0;
                t0 = t1;
                t1 = tT;
            }

            if (fInverse)
            {
                // After the swap, t1 equals t0 only when mm has no extent along the segment, and
                // then nothing is kept.
                if (t1 <= t0)
                    return 0;

                // Clamped to the segment's own 0..1 range.
                t0 = Mathf.Max(t0, 0f);
                t1 = Mathf.Min(t1, 1f);

                aCs[0].pos0 = Vector2.Lerp(pos0, pos1, t0);
                aCs[0].pos1 = Vector2.Lerp(pos0, pos1, t1);
                return 1;
            }

            // Entry at or before the start: keep the tail from the exit point, and with fLink also
            // the covered head as a second piece, split at the exit point.
            if (t0 <= 0f)
            {
                if (t1 >= 1f)
                    return 0;

                aCs[0].pos0 = Vector2.Lerp(pos0, pos1, t1);
                aCs[0].pos1 = pos1;
                if (fLink)
                {
                    aCs[1].pos0 = pos0;
                    aCs[1].pos1 = aCs[0].pos0;
                    return 2;
                }
                return 1;
            }

            // Exit at or past the end: keep the head up to the entry point, and with fLink also
            // the covered tail.
            if (t1 >= 1f)
            {
                aCs[0].pos0 = pos0;
                aCs[0].pos1 = Vector2.Lerp(pos0, pos1, t0);
                if (fLink)
                {
                    aCs[1].pos0 = aCs[0].pos1;
                    aCs[1].pos1 = pos1;
                    return 2;
                }
                return 1;
            }

            // mm lies strictly within the segment's span: keep both ends, and with fLink also the
            // covered middle, giving three pieces.
            aCs[0].pos0 = pos0;
            aCs[0].pos1 = Vector2.Lerp(pos0, pos1, t0);
            aCs[1].pos0 = Vector2.Lerp(pos0, pos1, t1);
            aCs[1].pos1 = pos1;
            if (fLink)
            {
                aCs[2].pos0 = aCs[0].pos1;
                aCs[2].pos1 = aCs[1].pos0;
                return 3;
            }
            return 2;
        }
    } // struct ChainSeg


    /// <summary>
    /// Result of FGetHitObstacle: a copy of the obstacle box and its index in m_aryObs.
    /// </summary>
    public struct HitReport
    {
        public Obstacle obs;
        public int iObs;
    } // struct HitReport
    #endregion // Types

    #region Static Methods

    /// <summary>
    /// 3D wrapper that works on x and z and returns the nearest point at the input's y.
    /// </summary>
    public static int RegionForPoint(Vector3 pos, out Vector3 posNearest)
    {
        Vector2 posNearest2;
        int iReg = RegionForPoint(PosXz(pos), out posNearest2);
        posNearest = PosXzAndY(posNearest2, pos.y);

        return iReg;
    }

    /// <summary>
    /// First pass: among counter-clockwise regions that contain pos, picks the one with the closest
    /// boundary crossing to its left and returns pos as is. If none contains it, a second pass
    /// returns the counter-clockwise region whose nearest boundary point is closest, together with
    /// that point. The result is -1 only when there are no counter-clockwise regions; with no
    /// instance it is 0 and pos.
    /// </summary>
    public static int RegionForPoint(Vector2 pos, out Vector2 posNearest)
    {
        if (s_pm == null)
        {
            posNearest = pos;
            return 0;
        }

        float distMin = float.MaxValue;
        int iRegion = -1;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region pvs = s_pm.m_aryReg[i];
            if (!pvs.isCcw)
                continue;

            float dist;
            if (!pvs.FContains(pos, out dist))
                continue;
            if (dist < distMin)
            {
                distMin = dist;
                iRegion = i;
            }
        }

        if (iRegion >= 0)
        {
            posNearest = pos;
            return iRegion;
        }


        Vector2 posDesire = pos;
        float distDesire = float.MaxValue;
        int iRegionDesire = -1;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region pvs = s_pm.m_aryReg[i];
            if (!pvs.isCcw)
                continue;

            Vector2 posT = pvs.PosNearestWalkable(pos);
            float distT = (posT - pos).sqrMagnitude;
            if (distT < distDesire)
            {
                distDesire = distT;
                iRegionDesire = i;
                posDesire = posT;
            }
        }

        posNearest = posDesire;
        return iRegionDesire;
    }

    public static Vector3 PosNearest(Vector3 pos, int nRegion)
    {
        if (s_pm == null)
            return pos;
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count)
            return pos;

        return PosXzAndY(PosNearest(PosXz(pos), nRegion), pos.y);
    }

    /// <summary>
    /// Snaps pos onto the boundary of region nRegion when it lies on the wrong side of it. If it
    /// was already walkable there, each clockwise region is tried in list order and the first one
    /// that moves pos, i.e. one containing it, gives the result. pos comes back unchanged when
    /// nothing moves it or nRegion is out of range.
    /// </summary>
    public static Vector2 PosNearest(Vector2 pos, int nRegion)
    {
        if (s_pm == null)
            return pos;
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count)
            return pos;

        bool fMoved;
        Vector2 posNearest = s_pm.m_aryReg[nRegion].PosNearestWalkable(pos, out fMoved);
        if (fMoved)
            return posNearest;

        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region pvs = s_pm.m_aryReg[i];
            if (pvs.isCcw)
                continue;

            posNearest = pvs.PosNearestWalkable(pos, out fMoved);
            if (fMoved)
                return posNearest;
        }

        return pos;
    }

    public static Vector3 PosLimit(Vector3 pos, Vector3 dPos, out string idHit)
    {
        // Passing -1 makes the region be looked up from pos.
        return PosLimit(pos, dPos, -1, out idHit);
    }

    public static Vector3 PosLimit(Vector3 pos, Vector3 dPos, int nRegion,
            out string idHit)
    {
        Vector2 posXz = PosXz(pos);
        Vector2 dPosXz = PosXz(dPos);
        Vector2 posLimited = PosLimit(posXz, dPosXz, nRegion, true);
        // idHit always reports MYSTERY_ELEMENT_ID; the element that was hit is not identified.
        idHit = MYSTERY_ELEMENT_ID;
        return PosXzAndY(posLimited, pos.y);
    }

    /// <summary>
    /// Finds the nearest boundary hit for a move, checking region nRegion and every clockwise
    /// region while skipping the other counter-clockwise regions; returns false when nothing is
    /// hit. It reads s_pm directly and relies on the caller having checked it.
    /// </summary>
    private static bool FGetFirstHit(Vector2 pos, Vector2 dPos, int nRegion,
            out float sBest, out Vector2 pos0Best, out Vector2 pos1Best,
            out bool fPos0ReflexBest, out bool fPos1ReflexBest)
    {
        sBest = float.MaxValue;
        pos0Best = Vector2.zero;
        pos1Best = Vector2.zero;
        fPos0ReflexBest = fPos1ReflexBest = false;

        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region pvs = s_pm.m_aryReg[i];
            if (pvs.isCcw && i != nRegion)
                continue;

            Vector2 pos0, pos1;
            bool fPos0Reflex, fPos1Reflex;
            float sT = pvs.SGetHitSegment(pos, dPos, out pos0, out pos1,
                    out fPos0Reflex, out fPos1Reflex);
            if (sT < sBest)
            {
                sBest = sT;
                pos0Best = pos0;
                pos1Best = pos1;
                fPos0ReflexBest = fPos0Reflex;
                fPos1ReflexBest = fPos1Reflex;
            }
        }

        if (sBest == float.MaxValue)
            return false;

        return true;
    }

    /// <summary>
    /// Moves pos by dPos without passing through a region boundary. Negligible moves pass straight
    /// through; otherwise pos is resolved to a region when nRegion is negative and snapped onto the
    /// walkable side, and the first hit decides between the full move, steering around an edge end,
    /// or stopping at the edge and sliding along it. fRelimit allows one recursive call for a
    /// steered move.
    /// </summary>
    private static Vector2 PosLimit(Vector2 pos, Vector2 dPos, int nRegion,
            bool fRelimit)
    {
        if (dPos.sqrMagnitude < SEGMENT_INTERSECT_TOLERANCE)
            return pos + dPos;

        if (s_pm == null)
            return pos;
        if (nRegion < 0)
            nRegion = RegionForPoint(pos, out pos);

        // Starting from a walkable point keeps the hit search from beginning behind a boundary.
        Vector2 posFrom = PosNearest(pos, nRegion);

        // Reached when no region exists or the given index is invalid.
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count)
            return posFrom;

        Vector2 pos0, pos1;
        bool fPos0Reflex, fPos1Reflex;
        float sMin;
        if (!FGetFirstHit(posFrom, dPos, nRegion,
                out sMin, out pos0, out pos1, out fPos0Reflex, out fPos1Reflex))
        {
            return posFrom + dPos;
        }
        float mag = dPos.magnitude;

        // Moving horizontally into a vertical edge: steer around its nearer end.
        if (Mathf.Abs(dPos.y) < SHORT_SEGMENT_TOLERANCE &&
                Mathf.Abs(pos0.x - pos1.x) < SHORT_SEGMENT_TOLERANCE)
        {
            // Targets just beyond each end of the edge, 0.25 out. An end flagged by SGetHitSegment
            // is pushed 1000 out instead, which places it farther than the steering limit below,
            // so steering goes to the other end or does not happen.
            float yExtra0 = fPos0Reflex ? -1000f : -.25f;
            float yExtra1 = fPos1Reflex ? 1000f : .25f;

            // Flips the offsets when pos0 is the upper end, so both targets lie outside the edge.
            if (pos0.y > pos1.y)
            {
                yExtra0 = -yExtra0;
                yExtra1 = -yExtra1;
            }

            Vector2 posExtra0 = pos0;
            posExtra0.y += yExtra0;
            Vector2 posExtra1 = pos1;
            posExtra1.y += yExtra1;

            float dy0 = Mathf.Abs(posExtra0.y - posFrom.y);
            float dy1 = Mathf.Abs(posExtra1.y - posFrom.y);

            Vector2 posT;
            float dyT;

            // Steering happens only when the chosen target is within 20 vertically, or within 40
            // when either end is flagged.
            float sy = 20f;
            if (fPos0Reflex || fPos1Reflex)
                sy *= 2f;
            if (dy0 < dy1)
            {
                posT = posExtra0;
                dyT = dy0;
            }
            else
            {
                posT = posExtra1;
                dyT = dy1;
            }

            if (dyT <= sy)
            {
                Vector2 dPosT = posT - posFrom;
                if (dPosT.sqrMagnitude > SHORT_SEGMENT_TOLERANCE)
                {
                    float magT = dPosT.magnitude;
                    // A target farther away than the move is approached by the move's length only,
                    // e.g. a move of length 1 toward a target 4 away covers a quarter of the way.
                    if (mag < magT)
                        return posFrom + dPosT * mag / magT;

                    // In the recursive call the steered move is taken as is, which ends the
                    // recursion.
                    if (!fRelimit)
                        return posFrom + dPosT;

                    // Limit the redirected move once more.
                    Vector3 dPosXT = dPosT * mag / magT;
                    return PosLimit(posFrom, dPosXT, nRegion, false);
                }
            }
        }

        // Part of the move up to the hit edge: dPos times the hit fraction, sMin / mag.
        Vector2 posLimited = dPos * sMin / mag;
        Vector2 dPosRemaining = dPos - posLimited;
        Vector2 dirSegment = (pos1 - pos0).normalized;
        // Signed length of the leftover move along the edge (a dot product despite the name); the
        // part across the edge is dropped. E.g. for a hit on the edge between (1,-5) and (1,5)
        // with neither end flagged, posFrom (0,0) and dPos (2,2) hit halfway and leave (1,1),
        // which projects to 1 along the edge, giving (1,2).
        float crs = Vector3.Dot(dPosRemaining, dirSegment);

        // Sliding toward a flagged end: the move stops on that corner when the slide is longer
        // than the distance to it.
        if (crs < 0f)
        {
            if (fPos0Reflex)
            {
                float dist = (pos0 - (pos + posLimited)).magnitude;
                if (-crs > dist)
                    return pos0;
            }
        }
        else
        {
            if (fPos1Reflex)
            {
                float dist = (pos1 - (pos + posLimited)).magnitude;
                if (crs > dist)
                    return pos1;
            }
        }

        dPosRemaining = dirSegment * crs;

        return posFrom + posLimited + dPosRemaining;
    }

    /// <summary>
    /// Returns the index of the first obstacle in m_aryObs order whose box, grown by sInflate,
    /// contains posRef, or -1.
    /// </summary>
    public static int IobsLookup(Vector2 posRef, float sInflate = 0)
    {
        if (s_pm == null)
            return -1;

        for (int i = 0; i < s_pm.m_aryObs.Count; i++)
        {
            Obstacle obs = s_pm.m_aryObs[i];
            if (obs.mm.FContains(posRef, sInflate))
                return i;
        }
        
        return -1;
    }

    /// <summary>
    /// Index of the first obstacle whose box touches mmRef, edges included, or -1.
    /// </summary>
    public static int IobsLookup(Mm mmRef)
    {
        if (s_pm == null)
            return -1;

        for (int i = 0; i < s_pm.m_aryObs.Count; i++)
        {
            Obstacle obs = s_pm.m_aryObs[i];
            if (obs.mm.FTouches(mmRef))
                return i;
        }
        
        return -1;
    }

    /// <summary>
    /// Clips the segment posFrom-posTo against each obstacle box in turn, skipping iObsIgnore and
    /// boxes clear of the segment's bounding box, and reports the obstacle entered earliest along
    /// the segment. For each box, sMax collects the latest entry parameter over the four edges and
    /// sMin1 the earliest exit.
    /// </summary>
    public static bool FGetHitObstacle(Vector2 posFrom, Vector2 posTo,
            int iObsIgnore, out HitReport hitrep)
    {
        hitrep = new HitReport { iObs = -1 };

        if (s_pm == null)
            return false;

        Mm mmFromTo;
        mmFromTo.min = Vector2.Min(posFrom, posTo);
        mmFromTo.max = Vector2.Max(posFrom, posTo);

        float sMin = float.MaxValue;
        int iBest = -1;

        for (int i = 0; i < s_pm.m_aryObs.Count; i++)
        {
            if (i == iObsIgnore)
                continue;

            Obstacle obs = s_pm.m_aryObs[i];
            if (!obs.mm.FTouches(mmFromTo))
                continue;

            float sMax, sMin1;
            sMax = 0;
            sMin1 = 1;
            for (int j = 0; j < 4; j++)
            {
                Vector2 pos = obs.Pos(j);
                Vector2 dPos = obs.Pos(j + 1) - pos;

                // The signs of these values tell which side of edge j each end lies on; the code
                // treats the positive side as outside, because both ends there means a miss. For j
                // = 3, Pos(j + 1) wraps to corner 0.
                float crs0 = dPos.Cross(posFrom - pos);
                float crs1 = dPos.Cross(posTo - pos);

                if (crs0 > -SEGMENT_INTERSECT_TOLERANCE &&
                        crs1 > -SEGMENT_INTERSECT_TOLERANCE)
                {
                    sMax = 1f;
                    sMin1 = 0f;
                    break;
                }

                if (crs0 >= SEGMENT_INTERSECT_TOLERANCE ||
                        crs1 >= SEGMENT_INTERSECT_TOLERANCE)
                {
                    // Parameter along posFrom-posTo where it crosses the edge's line; an outside
                    // start makes it an entry and an inside start an exit. E.g. crs0 2 and crs1 -6
                    // give t 0.25.
                    float t = crs0 / (crs0 - crs1);
                    if (crs0 > 0f)
                    {
                        if (t > sMax)
                            sMax = t;
                    }
                    else
                    {
                        if (t < sMin1)
                            sMin1 = t;
                    }
                }
            }

            // An empty span is a miss, an exit at the very start means the box lies behind, and an
            // entry at the very end means the segment stops short. A start inside the box leaves
            // sMax at 0, a hit at the start.
            if (sMax >= sMin1)
                continue;
            if (sMin1 < SEGMENT_INTERSECT_TOLERANCE)
                continue;
            if (sMax > 1f - SEGMENT_INTERSECT_TOLERANCE)
                continue;

            if (sMax < 0f)
                return true;
            // Keeps the earliest entry among all boxes.
            if (sMax >= sMin)
                continue;

            sMin = sMax;
            iBest = i;
        }

        // sMin is still float.MaxValue when no box was hit.
        if (sMin > 1f - SEGMENT_INTERSECT_TOLERANCE)
            return false;

        hitrep.iObs = iBest;
        hitrep.obs = s_pm.m_aryObs[iBest];
        return true;
    }

    /// <summary>
    /// Only records the width and marks the mesh dirty; the rebuild happens in the next Update.
    /// </summary>
    public static void Rebuild(float w)
    {
        if (s_pm == null)
            return;
        s_pm.Refresh(w);
    }

    /// <summary>
    /// Requests a throttled rebuild; see m_fObstacleMoved.
    /// </summary>
    public static void OnObstacleMoved()
    {
        if (s_pm == null)
            return;
        s_pm.OnObstacleMovedInternal();
    }

    /// <summary>
    /// Strict form: the intersection must lie within both segments, ends included.
    /// </summary>
    public static bool FIntersectSegmentsExact(Vector2 pos0, Vector2 pos1,
            Vector2 pos2, Vector2 pos3, out float uHit, out float vHit)
    {
        if (!FIntersectLines(pos0, pos1, pos2, pos3, out uHit, out vHit))
            return false;

        if (uHit < 0f || vHit < 0f || uHit > 1f || vHit > 1f)
            return false;

        return true;
    }

    /// <summary>
    /// Tolerant form: parameters may stray 0.000001 outside 0..1, so hits at shared segment ends
    /// are not lost to rounding.
    /// </summary>
    public static bool FIntersectSegments(Vector2 pos0, Vector2 pos1,
            Vector2 pos2, Vector2 pos3, out float uHit, out float vHit)
    {
        if (!FIntersectLines(pos0, pos1, pos2, pos3, out uHit, out vHit))
            return false;

        if (uHit < -SEGMENT_INTERSECT_TOLERANCE ||
                vHit < -SEGMENT_INTERSECT_TOLERANCE ||
                uHit > 1.0f + SEGMENT_INTERSECT_TOLERANCE ||
                vHit > 1.0f + SEGMENT_INTERSECT_TOLERANCE)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Solves pos0 + u(pos1 - pos0) = pos2 + v(pos3 - pos2) with 2D cross products; u is the
    /// position along the first segment and v along the second. Lines closer to parallel than the
    /// tolerance return false with both set to zero. E.g. (0,0)-(2,0) against (1,-1)-(1,1) gives
    /// denom 4 and u = v = 0.5.
    /// </summary>
    public static bool FIntersectLines(Vector2 pos0, Vector2 pos1,
            Vector2 pos2, Vector2 pos3, out float uHit, out float vHit)
    {
        // Calculate differentials
        Vector2 dpos10 = pos1 - pos0;
        Vector2 dpos32 = pos3 - pos2;
        float denom = dpos10.x * dpos32.y - dpos10.y * dpos32.x;
        if (Mathf.Abs(denom) < SEGMENT_INTERSECT_TOLERANCE)
        {
            uHit = 0;
            vHit = 0;
            return false;
        }

        Vector2 dpos02 = pos0 - pos2;
        float udenom = dpos32.x * dpos02.y - dpos32.y * dpos02.x;
        float vdenom = dpos10.x * dpos02.y - dpos10.y * dpos02.x;

        uHit = udenom / denom;
        vHit = vdenom / denom;

        return true;
    }

    /// <summary>
    /// Box the regions were built inside, already shrunk by inflateDistance; a unit box when there
    /// is no instance.
    /// </summary>
    public static Mm worldBounds {
        get {
            if (s_pm == null)
            {
                return new Mm
                {
                    min = Vector2.zero,
                    max = Vector2.one,
                };
            }
            return s_pm.m_mmWorld;
        }
    }
    #endregion // Static Methods

    #region Instance Methods

    /// <summary>
    /// Registers this component as the instance all static methods use; a later Awake replaces it.
    /// </summary>
    void Awake()
    {
        s_pm = this;
    }

    /// <summary>
    /// Clears the instance only if it is still this one, so destroying a replaced component leaves
    /// the newer one in place.
    /// </summary>
    void OnDestroy()
    {
        if (s_pm == this)
            s_pm = null;
    }

    private void Refresh(float width)
    {
        // Widths under 1 are raised to 1.
        m_w = Mathf.Max(width, 1f);
        m_fDirty = true;
    }

    private void OnObstacleMovedInternal()
    {
        m_fObstacleMoved = true;
    }

    /// <summary>
    /// Half the player's size when a PlayerController exists, otherwise obstacleInflateDistance on
    /// both axes, and zero with no instance. Obstacles grow and the world shrinks by this amount,
    /// so regions bound where a point with that much clearance can stand.
    /// </summary>
    public static Vector2 inflateDistance {
        get { return PlayerController.instance != null ?
            PlayerController.instance.playerSize * .5f :
            s_pm == null ? Vector2.zero : new Vector2(
                            s_pm.obstacleInflateDistance,
                            s_pm.obstacleInflateDistance); }
    }

    /// <summary>
    /// Rebuilds at most once per frame, only when dirty, by gathering obstacle boxes and calling
    /// MakeChains. The debug flag triggers a one-off rebuild that uses Waa.instance.rightEdge as
    /// the width.
    /// </summary>
    void Update()
    {
        // Debug
        if (DEBUG_AUTO_POPULATE)
        {
            DEBUG_AUTO_POPULATE = false;
            if (Waa.instance != null)
                Refresh(Waa.instance.rightEdge);
        }

        double tWorld = Clock.World.T();
        // A pending obstacle move becomes a rebuild only once minAutoRebuildInterval has passed
        // since the last one, e.g. with 0.2 and a rebuild at 3.0, a move at 3.1 waits until the
        // clock reaches 3.2.
        if (m_fObstacleMoved && tWorld >= m_tRebuilt + minAutoRebuildInterval)
            m_fDirty = true;
        if (!m_fDirty)
            return;

        m_fDirty = false;
        m_fObstacleMoved = false;
        m_tRebuilt = tWorld;

        m_aryObs.Clear();
        Vector2 dsInflate = inflateDistance;
        // The world box spans x from the inflate margin to m_w minus it, and y from the margin to
        // WorldConstants.WALK_Z minus it.
        m_mmWorld.min = dsInflate;
        m_mmWorld.max = new Vector2(m_w, WorldConstants.WALK_Z) - dsInflate;

        Obstacle obs;
        foreach (var keyval in Waa.instance.elements)
        {
            Element elt = keyval.Value;
            // The player is not an obstacle to itself, and elements without a collider box are
            // skipped.
            if (elt.isPlayer)
                continue;

            Mm mm;
            if (!elt.FGetCollider(out mm))
                continue;

            // obs is reused across items; only mm is written before each Add, which copies the
            // struct into the list.
            obs.mm.min = mm.min - dsInflate;
            obs.mm.max = mm.max + dsInflate;

            m_aryObs.Add(obs);
        }

        ClutterSystem cs = Waa.instance.clutter;
        if (cs != null)
        {
            for (int i = 0; i < cs.count; i++)
            {
                if (!cs.FGetMm(i, out obs.mm))
                    continue;

                obs.mm.min -= dsInflate;
                obs.mm.max += dsInflate;
                m_aryObs.Add(obs);
            }
        }

        // MakeChains also removes nested boxes from m_aryObs in place.
        MakeChains(m_mmWorld, m_aryObs);
    }

    /// <summary>
    /// Segments stay directed throughout, so each welded loop follows the winding its outline was
    /// given: clockwise for obstacles and counter-clockwise for the world.
    /// </summary>
    private void MakeChains(Mm mmWorld, List<Obstacle> aryObsIn)
    {
        // Outline every obstacle with chain segments, cut away the parts that
        // lie inside other obstacles or outside the world, add the outline of
        // the world itself minus the obstacles, then weld the segments into
        // closed Regions.
        ChainSeg cs;

        // Drop obstacles that are fully contained in another obstacle.
        for (int i = aryObsIn.Count - 1; i >= 0; i--)
        {
            // Removal swaps in the last entry, which was already checked because i runs downward.
            // Of two identical boxes, the later one is removed and the other survives, since its
            // twin is gone by the time it is checked.
            var now = aryObsIn[i];

            for (var j = aryObsIn.Count - 1; j >= 0; j--)
            {
                // Ignore the current obstacle
                if (j!=i )
                {
                    var next = aryObsIn[j];
                    if (next.mm.FContains(now.mm))
                    {
                        aryObsIn[i] = aryObsIn[aryObsIn.Count - 1];
                        aryObsIn.RemoveAt(aryObsIn.Count - 1);
                        break;
                    }
                 }
            }
        }

        // Outline each obstacle with its four edges.
        m_aryCs.Clear();
        for (int i = 0; i < aryObsIn.Count; i++)
        {
            Obstacle obs = aryObsIn[i];
            // Index of this obstacle's first edge, so the clipping below touches only its own
            // edges.
            int cs0 = m_aryCs.Count;
            // Starting from (max.x,min.y), the four edges run to (min.x,min.y), (min.x,max.y),
            // (max.x,max.y) and back, a clockwise loop.
            cs.pos1 = new Vector2(obs.mm.max.x, obs.mm.min.y);
            for (int j = 0; j < 4; j++)
            {
                cs.pos0 = cs.pos1;
                cs.pos1.x = ((j >> 1) == 0) ?  obs.mm.min.x : obs.mm.max.x;
                cs.pos1.y = (((j + 1) >> 1) == 1) ?  obs.mm.max.y : obs.mm.min.y;
                m_aryCs.Add(cs);
            }

            // Compare this obstacle with every other obstacle...
            for (int j = 0; j < aryObsIn.Count; j++)
            {
                if (j == i)
                    continue;
                Obstacle obs2 = aryObsIn[j];
                if (!obs.mm.FTouches(obs2.mm))
                    continue;

                // Clip the outline just added by the overlapping obstacle.
                for (int k = m_aryCs.Count - 1; k >= cs0; k--)
                {
                    // Pieces beyond the first are appended at the end, above k, so this pass skips
                    // them, but later obstacles in the j loop clip them too.
                    int cCs = m_aryCs[k].CcsClip(obs2.mm, s_aCsTemp, false);
                    if (cCs == 0)
                    {
                        m_aryCs.RemoveAt(k);
                        continue;
                    }
                    m_aryCs[k] = s_aCsTemp[0];
                    for (int l = 1; l < cCs; l++)
                        m_aryCs.Add(s_aCsTemp[l]);
                }
            }
        }

        // Keep only the parts of the obstacle outlines inside the world.
        for (int i = m_aryCs.Count - 1; i >= 0; i--)
        {
            // Inverse clip, so only the parts of obstacle edges inside the world box remain.
            int cCs = m_aryCs[i].CcsClip(mmWorld, s_aCsTemp, true);
            if (cCs == 0)
            {
                m_aryCs.RemoveAt(i);
                continue;
            }
            m_aryCs[i] = s_aCsTemp[0];
            for (int j = 1; j < cCs; j++)
                m_aryCs.Add(s_aCsTemp[j]);
        }

        // Add the four edges of the world outline.
        cs.pos1 = new Vector2(mmWorld.min.x, mmWorld.max.y);
        // World edges start here; the cut below leaves the obstacle edges before this index alone,
        // and new pieces are appended after it.
        int idHoldFrame = m_aryCs.Count;

        for (int i = 0; i < 4; i++)
        {
            cs.pos0 = cs.pos1;
            cs.pos1.x = (((i + 1) & 0x2) == 0x2) ? mmWorld.max.x : mmWorld.min.x;
            cs.pos1.y = ((i & 0x2) == 0) ? mmWorld.min.y : mmWorld.max.y;
            m_aryCs.Add(cs);
        }

        // Cut the obstacles out of the world outline.
        for (int i = 0; i < aryObsIn.Count; i++)
        {
            Obstacle obs = aryObsIn[i];
            for (int j = m_aryCs.Count - 1; j >= idHoldFrame; j--)
            {
                int cCs = m_aryCs[j].CcsClip(obs.mm, s_aCsTemp, false);
                if (cCs == 0)
                {
                    m_aryCs.RemoveAt(j);
                    continue;
                }
                m_aryCs[j] = s_aCsTemp[0];
                for (int k = 1; k < cCs; k++)
                    m_aryCs.Add(s_aCsTemp[k]);
            }
        }

        // Weld the chain segments into closed regions.
        int cReg = 0;
        // Each pass pops one segment and follows matching start points within 0.01 until the chain
        // returns to its first point or breaks off. The closing segment's end is not added, so the
        // first point is not repeated. Every segment is consumed, including those of loops that
        // are later discarded.
        while (m_aryCs.Count > 0)
        {
            // Start a region from the last segment in the list.
            ChainSeg csLast = m_aryCs[m_aryCs.Count - 1];
            m_aryCs.RemoveAt(m_aryCs.Count - 1);

            Region pvs;
            // Reuses a stored Region's point list when one exists; because Region is a struct, the
            // copy must be written back below.
            if (cReg < m_aryReg.Count)
            {
                pvs = m_aryReg[cReg];
                pvs.Clear();
            }
            else
            {
                pvs = Region.New;
            }

            pvs.points.Add(csLast.pos0);
            for(;;)
            {
                pvs.points.Add(csLast.pos1);

                int iCs = -1;
                for (int j = m_aryCs.Count - 1; j >= 0; j--)
                {
                    // The Vector3 conversion leaves z at 0, so this is the 2D squared gap.
                    Vector3 dPos = m_aryCs[j].pos0 - csLast.pos1;
                    if (dPos.sqrMagnitude < SHORT_SEGMENT_TOLERANCE)
                    {
                        iCs = j;
                        break;
                    }
                }

                if (iCs < 0)
                    break;
                
                csLast = m_aryCs[iCs];
                m_aryCs.RemoveAt(iCs);
                Vector3 posEnd = csLast.pos1 - pvs.points[0];
                if (posEnd.sqrMagnitude < SHORT_SEGMENT_TOLERANCE)
                    break;
            }

            // Throw out degenerate regions.
            if (pvs.points.Count < 4)
                continue;

            // Snapping comes first, so the bounding box and winding reflect the final points.
            pvs.Rectangularize();
            pvs.UpdateMinMax();

            if (cReg < m_aryReg.Count)
                m_aryReg[cReg] = pvs;
            else
                m_aryReg.Add(pvs);

            cReg++;
        }

        // Drop the regions left over from the previous build.
        if (cReg < m_aryReg.Count)
            m_aryReg.RemoveRange(cReg, m_aryReg.Count - cReg);
    }

    /// <summary>
    /// Maps world x and z onto the 2D x and y used by all region math; PosXzAndY reverses it with a
    /// given height.
    /// </summary>
    private static Vector2 PosXz(Vector3 pos)
    {
        Vector2 ret;
        ret.x = pos.x;
        ret.y = pos.z;
        return ret;
    }

    private static Vector3 PosXzAndY(Vector2 posXz, float y)
    {
        Vector3 ret;
        ret.x = posXz.x;
        ret.y = y;
        ret.z = posXz.y;
        return ret;
    }
    #endregion  // Instance Methods
} // class PathMesh
