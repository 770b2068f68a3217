/*
 * Feeds the shadow system with triangles from the skinned mesh's current pose. CShadow bakes the
 * pose into one reused Mesh, copies its vertices, UVs and submesh-0 indices into lists, and
 * returns the triangle count. GetShadowInfo reads single triangles from those lists, so it depends
 * on CShadow having run first. The GPU path bakes the same way and hands over the mesh and world
 * matrix. Both paths give nothing when the renderer is missing or disabled, or when submesh 0 is
 * not triangles.
 */
using UnityEngine;
using System.Collections.Generic;

public class SkinnedShadowCaster : ShadowCaster {

    public SkinnedMeshRenderer  sourceMesh;
    Mesh                        m_meshCached;
    List<Vector3>               m_aryPos;
    List<Vector2>               m_aryUv;
    List<int>                   m_aryiPos;

    protected override int CShadow() {
        if (sourceMesh == null || !sourceMesh.enabled)
            return 0;

        if (m_meshCached == null)
            m_meshCached = new Mesh();
        else
            m_meshCached.Clear();
        sourceMesh.BakeMesh(m_meshCached);
        if (m_meshCached.GetTopology(0) != MeshTopology.Triangles)
            return 0;

        if (m_aryPos == null)
        {
            m_aryPos = new List<Vector3>();
            m_aryUv = new List<Vector2>();
            m_aryiPos = new List<int>();
        }
        m_meshCached.GetVertices(m_aryPos);
        m_meshCached.GetUVs(0, m_aryUv);
        m_meshCached.GetTriangles(m_aryiPos, 0);

        return m_aryiPos.Count/3;
    }

    protected override void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi) {
        CreateShadowInfo(3, ref soi);
        if (sourceMesh == null || !sourceMesh.enabled || m_meshCached == null)
            return;
        soi.tex = sourceMesh.material.mainTexture as Texture2D;
        Transform t = sourceMesh.transform;
        Vector2 texSize = new Vector2(soi.tex.width, soi.tex.height);
        // Triangle 2 reads indices 6, 7 and 8.
        int iTri = iShadow*3;
        for (int i=0; i<3; ++i)
        {
            soi.aPos[i] = t.TransformPoint(m_aryPos[m_aryiPos[iTri+i]]);
            // Converts UVs to texel units: (0.5,0.25) on a 256×128 texture gives (128,32).
            soi.aSt[i] = Vector2.Scale(m_aryUv[m_aryiPos[iTri+i]], texSize);
        }

        // The normal's direction follows the triangle's winding order.
        soi.nrm = Vector3.Cross(soi.aPos[1] - soi.aPos[0], soi.aPos[2] - soi.aPos[0]).normalized;
    }

    protected override bool FTryGetGPUShadowInfo(ref GPUShadowableObjectInfo gsoi) {
        if (sourceMesh == null || !sourceMesh.enabled)
            return false;

        if (m_meshCached == null)
            m_meshCached = new Mesh();
        else
            m_meshCached.Clear();
        sourceMesh.BakeMesh(m_meshCached);
        if (m_meshCached.GetTopology(0) != MeshTopology.Triangles)
            return false;

        gsoi.matrix = sourceMesh.transform.localToWorldMatrix;
        gsoi.mat = sourceMesh.material;
        gsoi.mesh = m_meshCached;
        return true;
    }

}
