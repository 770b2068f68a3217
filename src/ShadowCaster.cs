/*
 * Builds and drives a shadow mesh drawn by this object's MeshRenderer, with a material whose
 * shader receives the light position, a ground plane and a wall plane. Subclasses either hand over
 * a ready mesh, material and matrix through FTryGetGPUShadowInfo, or describe textured polygons
 * through CShadow and GetShadowInfo. ProjectInternal takes the first path when it is available and
 * otherwise pools the polygons into one triangle-fan mesh. Both paths record yMax, the highest
 * world y of the shadowed geometry, and the polygon path keeps the light no lower than it. The
 * pooled vertex, UV and index buffers are static and shared by every caster, so one projection
 * must finish before another starts.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public abstract class ShadowCaster : MonoBehaviour
{
    /// <summary>
    /// One polygon to shadow: vertices in aPos, texel coordinates in aSt (in pixels, later divided
    /// by the texture size), the polygon normal in nrm, and the count of used entries in cPos. The
    /// arrays may be longer than cPos.
    /// </summary>
    protected struct ShadowableObjectInfo
    {
        public Texture2D tex;
        public Vector3[] aPos;
        public Vector2[] aSt;
        public Vector3 nrm;
        public int cPos;

        public static ShadowableObjectInfo None;

        static ShadowableObjectInfo()
        {
            None.tex = null;
            None.aPos = null;
            None.aSt = null;
            None.cPos = 0;
        }
    }

    /// <summary>
    /// Every enabled caster. OnEnable adds it, OnDisable and OnDestroy remove it, and removing an
    /// entry that is absent does nothing.
    /// </summary>
    public static List<ShadowCaster> casters = new List<ShadowCaster>();

    Mesh m_mesh;

    /// <summary>
    /// Scratch buffers for the clip-and-project path: Main holds the input polygon, Sub the working
    /// copy, Clip the output of one clip pass, and Out the pool of all emitted vertices. Rq runs
    /// alongside St and is scaled with it.
    /// </summary>
    static Vector3[] s_aPosMain;
    static Vector2[] s_aStMain;
    static Vector2[] s_aRqMain;
    static Vector3[] s_aPosSub;
    static Vector2[] s_aStSub;
    static Vector2[] s_aRqSub;
    static Vector3[] s_aPosClip;
    static Vector2[] s_aStClip;
    static Vector2[] s_aRqClip;
    static Vector3[] s_aPosOut;
    static Vector2[] s_aStOut;
    static Vector2[] s_aRqOut;
    /// <summary>
    /// Number of used entries in the Out arrays, which may be longer.
    /// </summary>
    static int s_cPosOut;
    /// <summary>
    /// Triangle indices into the Out arrays, three per triangle.
    /// </summary>
    static List<int> s_aryiPosOut;

    /// <summary>
    /// A ready-made shadow source: a mesh drawn with mat's main texture and its texture scale and
    /// offset, placed by matrix.
    /// </summary>
    protected struct GPUShadowableObjectInfo
    {
        public Matrix4x4 matrix;
        public Material mat;
        public Mesh mesh;
    }

    /// <summary>
    /// Number of polygons GetShadowInfo can be asked for; 0 hides the shadow object.
    /// </summary>
    protected abstract int CShadow();
    protected abstract void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi);
    
    /// <summary>
    /// Return true to take the mesh path; true with a null mesh hides the shadow object.
    /// </summary>
    protected virtual bool FTryGetGPUShadowInfo(ref GPUShadowableObjectInfo gsoi)
    {
        return false;
    }

    /// <summary>
    /// Highest world y found during the last projection, reset to 0 at its start.
    /// </summary>
    public float yMax { get; set; }

    void Awake()
    {
        groupid = -1;
    }

    void Start()
    {
        Renderer rend = GetComponent<Renderer>();
        rend.sortingOrder = 900;
        rend.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[1];
    }

    void OnEnable()
    {
        casters.Add(this);
    }

    void OnDisable()
    {
        casters.Remove(this);
    }

    void OnDestroy()
    {
        casters.Remove(this);
    }

    public void Clear()
    {
        if (m_mesh != null)
            m_mesh.Clear();
    }

    public int groupid
    {
        get;
        set;
    }

    /// <summary>
    /// Sets the count. When the arrays are missing or shorter than twice the count, both are
    /// replaced with arrays of twice the count: cPos 4 allocates 8 slots, and a later cPos 3 reuses
    /// them. A count of 0 or less leaves the arrays as they are.
    /// </summary>
    protected void CreateShadowInfo(int cPos, ref ShadowableObjectInfo soi)
    {
        soi.cPos = cPos;
        if (cPos <= 0)
            return;

        if (soi.aPos == null || soi.aPos.Length < (cPos * 2))
        {
            soi.aPos = new Vector3[cPos * 2];
            soi.aSt = new Vector2[cPos * 2];
        }
    }

    /// <summary>
    /// Index arrays handed to Mesh.SetIndices, kept for reuse. Each length was a count of
    /// s_aryiPosOut, so each is a multiple of three.
    /// </summary>
    static List<int[]> s_aryaiCache = new List<int[]>();

    /// <summary>
    /// Returns the shortest cached array whose length lies in [ciPosMin, ciPosMax], or else
    /// allocates and caches one of exactly ciPosMin. With 36 and 42 cached, a request for 30..45
    /// gets 36; a request for 30..40 with only 42 cached allocates 30.
    /// </summary>
    static int[] AiposClosestCached(int ciPosMin, int ciPosMax)
    {
        int[] aiCache = null;

        for (int i = 0; i < s_aryaiCache.Count; i++)
        {
            var ai = s_aryaiCache[i];
            if (ai.Length >= ciPosMin && ai.Length <= ciPosMax)
            {
                if (aiCache == null || aiCache.Length >= ai.Length)
                    aiCache = ai;
            }
        }

        if (aiCache == null)
        {
            aiCache = new int[ciPosMin];
            s_aryaiCache.Add(aiCache);
        }

        return aiCache;
    }

    public void Project(Vector3 posLight)
    {
        ProjectInternal(posLight, false, Vector4.zero);
    }

    public void Project(Vector3 posLight, Vector4 vecPlane)
    {
        ProjectInternal(posLight, true, vecPlane);
    }

    /// <summary>
    /// Returns the wall plane as a normal in xyz with HORIZON_Z in w. The normal is either straight
    /// back, (0,0,-1), or that normal tilted about x by CAMERA_TILT, so a tilt of 0 gives the same
    /// plane.
    /// </summary>
    static Vector4 VecWallPlane()
    {
        if (SWOLE.VERTICAL_BACK_SHADOW_WALL)
        {
            return new Vector4(
                0f, 
                0f, 
                -1f, 
                WorldConstants.HORIZON_Z);
        }
        else
        {
            float rad = WorldConstants.CAMERA_TILT * Mathf.Deg2Rad;
            return new Vector4(
                0f,
                Mathf.Sin(rad),
                -Mathf.Cos(rad), 
                WorldConstants.HORIZON_Z);
        }
    }

    void ProjectInternal(Vector3 posLight, bool fSnapToPlane, Vector4 vecPlane)
    {
        yMax = 0;

        {
            GPUShadowableObjectInfo gsoi;
            gsoi.matrix = Matrix4x4.identity;
            gsoi.mat = null;
            gsoi.mesh = null;

            if (FTryGetGPUShadowInfo(ref gsoi))
            {
                if (gsoi.mesh == null)
                {
                    gameObject.SetActive(false);

                    return;
                }

                // Renderer.material gives this renderer its own material instance, so the values
                // set below do not reach other renderers sharing the asset.
                Material mat = GetComponent<MeshRenderer>().material;
                Texture2D image = gsoi.mat.mainTexture as Texture2D;

                // yMax is still 0 here, so this only keeps the light at or above y 0.
                posLight.y = Mathf.Max(posLight.y, yMax);
                // The source material's texture scale and offset are copied so the shadow samples
                // the same region of the texture.
                Vector2 scale = gsoi.mat.GetTextureScale("_MainTex");
                Vector2 offset = gsoi.mat.GetTextureOffset("_MainTex");

                mat.SetTextureScale("_MainTex", scale);
                mat.SetTextureOffset("_MainTex", offset);
                mat.SetVector("_LightPos", new Vector4(posLight.x,posLight.y,posLight.z));
                mat.SetVector("_GroundPlane", new Vector4(0, 1, 0, 0));
                mat.SetVector("_WallPlane", VecWallPlane());
                mat.SetVector("_TexSize", new Vector4(image.width, image.height, 0f, 0f));
                mat.SetMatrix("_LocalToWorld", gsoi.matrix);

                // Bounds, filter and texture are updated only when the mesh changes.
                if (m_mesh != gsoi.mesh)
                {
                    m_mesh = gsoi.mesh;
                    m_mesh.RecalculateBounds();
                    GetComponent<MeshFilter>().mesh = m_mesh;
                    mat.mainTexture = gsoi.mat.mainTexture;
                }

                // calculate y max

                Bounds b = m_mesh.bounds;

                // A point far along world up, expressed in local space and offset from the bounds
                // center. Clamping it into the box picks a box point on the side facing world up,
                // and that point's world y becomes yMax.
                Vector3 max = transform.InverseTransformVector(Vector3.up * 10000f);
                max += b.center;

                Vector3 closest = b.ClosestPoint(max);
                Vector3 worldClosest = transform.TransformPoint(closest);

                yMax = Mathf.Max(worldClosest.y, yMax);

                return;
            }
        }

        int cShadow = CShadow();
        if (cShadow == 0)
        {
            gameObject.SetActive(false);

            return;
        }

        // soi starts on the shared Main buffers and is passed by ref through every GetShadowInfo
        // call, so a subclass can keep reusing the arrays CreateShadowInfo left in it.
        ShadowableObjectInfo soi;
        soi.aPos = s_aPosMain;
        soi.aSt = s_aStMain;
        soi.nrm = Vector3.zero;
        soi.cPos = 0;
        soi.tex = null;

        // Resets the shared pool: the arrays keep their size, while the count and the index list
        // start over.
        s_cPosOut = 0;
        if (s_aryiPosOut == null)
            s_aryiPosOut = new List<int>();
        s_aryiPosOut.Clear();

        for (int iShadow = 0; iShadow < cShadow; iShadow++)
        {
            GetShadowInfo(iShadow, ref soi);

            // Entries with no vertices or missing arrays are skipped.
            if (soi.cPos > 0 && soi.aPos != null && soi.aSt != null)
            {
                if (fSnapToPlane)
                {
                    for (int iPos = 0; iPos < soi.cPos; iPos++)
                    {
                        Vector3 posSnapped = soi.aPos[iPos];
                        // Moves the point along the plane normal onto the plane n·p = w, assuming
                        // a unit normal: with n (0,1,0) and w 0, (3,2,5) becomes (3,0,5).
                        posSnapped += (Vector3)vecPlane * (vecPlane.w - Vector3.Dot(vecPlane, posSnapped));
                        yMax = Mathf.Max(yMax, posSnapped.y);
                        soi.aPos[iPos] = posSnapped;
                    }
                }
                else
                {
                    for (int iPos = 0; iPos < soi.cPos; iPos++)
                    {
                        yMax = Mathf.Max(yMax, soi.aPos[iPos].y);
                    }
                }

                // Appends this polygon to the shared pool as a triangle fan.
                ProjectGPU(posLight, soi);
            }
        }

        // The texture is assigned only when the mesh is first created, taken from soi.tex as the
        // last GetShadowInfo call left it.
        Material matShadow = GetComponent<MeshRenderer>().material;
        if (m_mesh == null)
        {
            m_mesh = new Mesh();
            GetComponent<MeshFilter>().mesh = m_mesh;
            matShadow.mainTexture = soi.tex;
        }
        else
        {
            m_mesh.Clear();
        }

        posLight.y = Mathf.Max(posLight.y, yMax);
        // The pooled UVs are already divided by the texture size, so scale and offset are neutral,
        // and the pooled vertices are used untransformed.
        matShadow.SetTextureScale("_MainTex", Vector2.one);
        matShadow.SetTextureOffset("_MainTex", Vector2.zero);
        matShadow.SetVector("_LightPos", new Vector4(posLight.x, posLight.y, posLight.z));
        matShadow.SetVector("_GroundPlane", new Vector4(0,1,0,0));
        matShadow.SetVector("_WallPlane", VecWallPlane());
        matShadow.SetVector("_TexSize", new Vector4(soi.tex.width, soi.tex.height, 0f, 0f));
        matShadow.SetMatrix("_LocalToWorld", Matrix4x4.identity);

        if (s_aPosOut == null)
        {
            s_aPosOut = new Vector3[0];
            s_aStOut = new Vector2[0];
            s_aRqOut = new Vector2[0];
        }

        // All Out array entries are assigned; only those the indices reference form triangles.
        m_mesh.vertices = s_aPosOut;
        m_mesh.uv = s_aStOut;

        int cPosList = s_aryiPosOut.Count;
        // Reuses a cached index array up to half again longer than needed; the surplus is zeroed
        // into degenerate (0,0,0) triangles. For example, 30 indices can use a cached 42, leaving
        // 4 empty triangles.
        int[] ai = AiposClosestCached(cPosList, (cPosList * 3) / 2);

        for (int iPosList = 0; iPosList < cPosList; iPosList++)
            ai[iPosList] = s_aryiPosOut[iPosList];
        
        for (int i = cPosList; i < ai.Length; i++)
            ai[i] = 0;

        m_mesh.SetIndices(ai, MeshTopology.Triangles, 0);
        m_mesh.RecalculateBounds();

        // Bounds are recentred on the origin and tripled in size: (2,1,0) becomes (6,3,0).
        Bounds bounds = m_mesh.bounds;
        bounds.center = Vector3.zero;
        bounds.size *= 3;
        m_mesh.bounds = bounds;
    }

    /// <summary>
    /// Appends one polygon to the pool. It grows the Out arrays to exactly the needed length,
    /// copies positions, and divides texel coordinates by the texture size, so (64,32) on a 128×64
    /// texture becomes (0.5,0.5). It then adds a fan of cPos − 2 triangles around the first vertex.
    /// </summary>
    static void ProjectGPU(Vector3 posLight, ShadowableObjectInfo soi)
    {
        if (s_aPosOut == null)
        {
            s_aPosOut = new Vector3[soi.cPos];
            s_aStOut = new Vector2[soi.cPos];
        }
        else if (s_aPosOut.Length < s_cPosOut + soi.cPos)
        {
            Vector3[] aPosT = new Vector3[s_cPosOut + soi.cPos];
            s_aPosOut.CopyTo(aPosT, 0);
            s_aPosOut = aPosT;

            Vector2[] aStT = new Vector2[s_cPosOut + soi.cPos];
            s_aStOut.CopyTo(aStT, 0);
            s_aStOut = aStT;
        }

        Vector2 invTex = new Vector2(1f / soi.tex.width, 1f / soi.tex.height);
        int cPosOldCeil = s_cPosOut;

        for (int iPos = 0; iPos < soi.cPos; iPos++)
        {
            s_aPosOut[s_cPosOut] = soi.aPos[iPos];
            s_aStOut[s_cPosOut] = Vector2.Scale(soi.aSt[iPos], invTex);
            s_cPosOut++;
        }

        if (s_aryiPosOut == null)
            s_aryiPosOut = new List<int>();

        // For a 5-vertex polygon starting at b, the fan is (b,b+1,b+2), (b,b+2,b+3) and
        // (b,b+3,b+4).
        for (int i = 2; i < soi.cPos; i++)
        {
            s_aryiPosOut.Add(cPosOldCeil);
            s_aryiPosOut.Add(cPosOldCeil + i - 1);
            s_aryiPosOut.Add(cPosOldCeil + i);
        }
    }

    /// <summary>
    /// Projects one polygon on the CPU, once onto the ground and once onto the wall, appending both
    /// results to the pool. The ground pass is also cut to z ≤ HORIZON_Z by the backward extra
    /// plane, and the wall pass to the upper side of the ground plane. Rq starts as the texture
    /// size at each vertex.
    /// </summary>
    static void Project(Vector3 posLight, ShadowableObjectInfo soi)
    {
        s_aPosMain = soi.aPos;
        s_aStMain = soi.aSt;

        // Scratch buffers are sized to the input arrays and only grow.
        if (s_aRqMain == null || s_aRqMain.Length < s_aPosMain.Length)
        {
            int cPos = s_aPosMain.Length;
            s_aRqMain = new Vector2[cPos];

            s_aPosSub = new Vector3[cPos];
            s_aStSub = new Vector2[cPos];
            s_aRqSub = new Vector2[cPos];

            s_aPosClip = new Vector3[cPos];
            s_aStClip = new Vector2[cPos];
            s_aRqClip = new Vector2[cPos];
        }

        Vector3[] aPos = s_aPosMain;
        Vector2[] aSt = s_aStMain;
        Vector2[] aRq = s_aRqMain;
        Vector2 vTex = new Vector2(soi.tex.width, soi.tex.height);

        for (int iPos = 0; iPos < soi.cPos; iPos++)
        {
            aRq[iPos] = vTex;
        }

        Vector3 posPlane = Vector3.zero;

        // Finds the highest y and the lowest vertex when either option needs them.
        if (SWOLE.DONT_SHADOW_UPWARD || SWOLE.SHADOW_CAST_FROM_BOTTOM)
        {
            // calculate min and max 

            float yMax = aPos[0].y;
            int iPosMin = 0;

            for (int iPos = 1; iPos < soi.cPos; iPos++)
            {
                Vector3 pos = aPos[iPos];

                yMax = Mathf.Max(pos.y, yMax);

                if (pos.y < aPos[iPosMin].y)
                    iPosMin = iPos;
            }

            // place le in max

            if (SWOLE.DONT_SHADOW_UPWARD && posLight.y < yMax + SWOLE.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER)
                posLight.y = yMax + SWOLE.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER;

            // place pl in min

            if (SWOLE.SHADOW_CAST_FROM_BOTTOM)
            {
                // The ground plane then passes through the lowest vertex instead of the origin.
                posPlane = aPos[iPosMin];
            }
        }

        // push le away from pn

        float dlDot = Vector3.Dot(posLight - aPos[0], soi.nrm);

        // A light nearer than the minimum to the polygon's plane is moved along nrm to exactly
        // that distance, on its own side: with a minimum of 1 and a dot of 0.25, it moves 0.75
        // further. Mathf.Sign(0) is 1, so a light lying in the plane goes to the +nrm side.
        if (Mathf.Abs(dlDot) < SWOLE.MIN_LIGHT_XZ_FROM_SHADOW_CASTER)
            posLight += soi.nrm * (SWOLE.MIN_LIGHT_XZ_FROM_SHADOW_CASTER - Mathf.Abs(dlDot)) * Mathf.Sign(dlDot);

        // determine wall position and normal

        Vector3 posWall = Vector3.forward * WorldConstants.HORIZON_Z;
        Vector3 nrmWall;

        if (SWOLE.VERTICAL_BACK_SHADOW_WALL)
        {
            nrmWall = Vector3.back;
        }
        else
        {
            // Only the xyz of the plane vector is kept as the normal.
            nrmWall = VecWallPlane(); // cam tilt
        }

        // determine ground normal

        Vector3 nrmGround;

        if (SWOLE.SHADOW_CAST_FROM_BOTTOM)
        {
            // Zeroing x keeps the ground normal in the yz plane, and crossing with the x axis
            // gives a normal perpendicular to both: dp (0,0,10) yields (0,1,0), a flat ground.
            Vector3 dp = posWall - posPlane;
            dp.x = 0f;

            nrmGround = Vector3.Cross(dp, Vector3.right).normalized;
        }
        else
        {
            nrmGround = Vector3.up;
        }

        // clip to floor

        Project(soi.cPos, aPos, aSt, aRq, posLight, posPlane, nrmGround, posWall, Vector3.back);

        // clip to wall

        Project(soi.cPos, aPos, aSt, aRq, posLight, posWall, nrmWall, posPlane, nrmGround);
    }

    /// <summary>
    /// Keeps the part of the polygon between the plane and the light, and projects each vertex from
    /// the light onto the plane. It then clips against the extra plane and appends a fan to the
    /// pool if at least three vertices remain.
    /// </summary>
    static void Project(
        int cPosIn, 
        Vector3[] aPosIn,
        Vector2[] aStIn,
        Vector2[] aRqIn,
        Vector3 posLight,
        Vector3 posPlane,
        Vector3 nrmPlane,
        Vector3 posClipExtra,
        Vector3 nrmClipExtra)
    {
        // Works on copies, so the input polygon stays intact for the second pass.
        System.Array.Copy(aPosIn, s_aPosSub, cPosIn);
        System.Array.Copy(aStIn, s_aStSub, cPosIn);
        System.Array.Copy(aRqIn, s_aRqSub, cPosIn);

        // Keeps vertices at least 0.001 nearer the plane than the light along nrmPlane; points
        // level with or beyond the light would project to infinity or behind it.
        int cPos = CposTryClip(posLight, -nrmPlane, 0.001f, cPosIn, ref s_aPosSub, ref s_aStSub, ref s_aRqSub);
        if (cPos < 3)
            return;

        // Keeps the part on the positive side of the plane.
        cPos = CposTryClip(posPlane, nrmPlane, 0f, cPos, ref s_aPosSub, ref s_aStSub, ref s_aRqSub);
        if (cPos < 3)
            return;

        float gDot = Vector3.Dot(posLight - posPlane, nrmPlane);

        for (int iPos = 0; iPos < cPos; iPos++)
        {
            Vector3 posT = s_aPosSub[iPos];

            float gDotPos = Vector3.Dot(posT - posPlane, nrmPlane);
            // With light height h = gDot and vertex height d, gU = d / (h − d) slides the vertex
            // away from the light until it reaches height 0. With h 10 and d 2, gU is 0.25, so the
            // point moves a further quarter of its distance from the light.
            float gU = gDotPos / (gDot - gDotPos);

            Vector3 posLT = posT - posLight;
            Vector3 intersection = posT + posLT * gU;
            s_aPosSub[iPos] = intersection;

            // Ratio of projected to original distance from the light, 1.25 in that example. St and
            // Rq scale together, keeping their ratio at each vertex.
            float gScale = (intersection - posLight).magnitude / (posT - posLight).magnitude;

            s_aStSub[iPos] *= gScale;
            s_aRqSub[iPos] *= gScale;
        }

        cPos = CposTryClip(posClipExtra, nrmClipExtra, 0f, cPos, ref s_aPosSub, ref s_aStSub, ref s_aRqSub);
        if (cPos < 3)
            return;

        // join shape into pool

        if (s_aPosOut == null)
        {
            s_aPosOut = new Vector3[cPos];
            s_aStOut = new Vector2[cPos];
            s_aRqOut = new Vector2[cPos];
        }
        else if (s_aPosOut.Length < s_cPosOut + cPos)
        {
            // Grows each Out array to exactly the new length, keeping earlier entries.
            Vector3[] aPosT = new Vector3[s_cPosOut + cPos];
            s_aPosOut.CopyTo(aPosT, 0);
            s_aPosOut = aPosT;

            Vector2[] aStT = new Vector2[s_cPosOut + cPos];
            s_aStOut.CopyTo(aStT, 0);
            s_aStOut = aStT;

            Vector2[] aRqT = new Vector2[s_cPosOut + cPos];
            s_aRqOut.CopyTo(aRqT, 0);
            s_aRqOut = aRqT;
        }

        int cPosOldCeil = s_cPosOut;

        for (int iPos = 0; iPos < cPos; iPos++)
        {
            s_aPosOut[s_cPosOut] = s_aPosSub[iPos];
            s_aStOut[s_cPosOut] = s_aStSub[iPos];
            s_aRqOut[s_cPosOut] = s_aRqSub[iPos];
            s_cPosOut++;
        }

        if (s_aryiPosOut == null)
            s_aryiPosOut = new List<int>();

        for (int i = 2; i < cPos; i++)
        {
            s_aryiPosOut.Add(cPosOldCeil);
            s_aryiPosOut.Add(cPosOldCeil + i - 1);
            s_aryiPosOut.Add(cPosOldCeil + i);
        }
    }

    /// <summary>
    /// Clips a polygon against one plane, keeping the side where the dot with nrm minus gBias is
    /// non-negative, and writes the result back into the arrays. It returns the new count, or 0 for
    /// empty input. Each edge from prev to cur emits cur when cur is inside, plus the crossing
    /// point whenever the edge crosses the plane.
    /// </summary>
    static int CposTryClip(Vector3 posRef, Vector3 nrm, float gBias, int cPosIn, ref Vector3[] aPos, ref Vector2[] aSt, ref Vector2[] aRq)
    {
        if (cPosIn <= 0)
            return 0;

        // Starting with the last vertex as prev closes the polygon through its final edge.
        Vector3 posPrev = aPos[cPosIn - 1];
        Vector2 stPrev = aSt[cPosIn - 1];
        Vector2 rqPrev = aRq[cPosIn - 1];

        float gDotPrev = Vector3.Dot(posPrev - posRef, nrm) - gBias;

        int cPosOut = 0;

        for (int iPos = 0; iPos < cPosIn; iPos++)
        {
            Vector3 posCur = aPos[iPos];
            Vector2 stCur = aSt[iPos];
            Vector2 rqCur = aRq[iPos];

            float gDotCur = Vector3.Dot(posCur - posRef, nrm) - gBias;

            if (gDotCur >= 0f)
            {
                if (gDotPrev < 0f)
                {
                    // Crossing fraction along prev→cur: dot values of −1 and 3 give t = 0.25.
                    float t = gDotPrev / (gDotPrev - gDotCur);

                    s_aPosClip[cPosOut] = posPrev + (posCur - posPrev) * t;
                    s_aStClip[cPosOut] = stPrev + (stCur - stPrev) * t;
                    s_aRqClip[cPosOut] = rqPrev + (rqCur - rqPrev) * t;
                    cPosOut++;
                }

                s_aPosClip[cPosOut] = posCur;
                s_aStClip[cPosOut] = stCur;
                s_aRqClip[cPosOut] = rqCur;
                cPosOut++;
            }
            else if (gDotPrev >= 0f)
            {
                float t = gDotPrev / (gDotPrev - gDotCur);

                s_aPosClip[cPosOut] = posPrev + (posCur - posPrev) * t;
                s_aStClip[cPosOut] = stPrev + (stCur - stPrev) * t;
                s_aRqClip[cPosOut] = rqPrev + (rqCur - rqPrev) * t;
                cPosOut++;
            }

            posPrev = posCur;
            stPrev = stCur;
            rqPrev = rqCur;
            gDotPrev = gDotCur;
        }

        // Results pass through the Clip scratch arrays so reading and writing never overlap.
        for (int iPos = 0; iPos < cPosOut; iPos++)
        {
            aPos[iPos] = s_aPosClip[iPos];
            aSt[iPos] = s_aStClip[iPos];
            aRq[iPos] = s_aRqClip[iPos];
        }

        return cPosOut;
    }
}
