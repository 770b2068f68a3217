/*
 * Defines a quadratic Bézier curve by three local-space control points and samples positions and
 * tangents along it by a parameter u from 0 to 1, converting to world space with the object's
 * transform. Tangents come from a finite difference of 0.01 in u, with a backward step near the
 * end so samples stay on the curve. The editor draws the curve and its control points as gizmos,
 * in other colours when selected.
 */
using UnityEngine;

public class RowOfStuff : MonoBehaviour
{
    const float TANGENT_DU = 0.01f;

    public Vector3 pos0;
    public Vector3 pos1;
    public Vector3 pos2;

    public float length
    {
        // Sums the two control-polygon legs, not the curve's arc length: pos0 (0,0,0), pos1
        // (3,4,0) and pos2 (3,4,5) give 5 + 5 = 10.
        get { return (pos1 - pos0).magnitude + (pos2 - pos1).magnitude; }
    }

    public Vector3 PosFromU(float u)
    {
        return transform.TransformPoint(PosLocalFromU(u));
    }

    public Vector3 PosLocalFromU(float u)
    {
        // Nested lerps evaluate the curve; at u 0.5 the result is (pos0 + 2·pos1 + pos2) / 4.
        return Vector3.Lerp(
            Vector3.Lerp(pos0, pos1, u),
            Vector3.Lerp(pos1, pos2, u), u);
    }

    public Vector3 TangentFromU(float u)
    {
        Vector3 pos0 = PosLocalFromU(u);
        float du = u + TANGENT_DU;
        Vector3 tan;
        // Past u 0.99 the forward step would leave [0,1], so at u 1 the chord from 0.99 to 1 is
        // used instead.
        if (du > 1f)
        {
            du = u - TANGENT_DU;
            tan = pos0 - PosLocalFromU(du);
        }
        else
        {
            tan = PosLocalFromU(du) - pos0;
        }
        // The difference is taken in local space and TransformDirection ignores scale, so under
        // non-uniform scale this direction can differ from the one PosAndTangentFromU returns.
        return transform.TransformDirection(tan.normalized);
    }

    public void PosAndTangentFromU(float u, out Vector3 pos, out Vector3 tan)
    {
        pos = PosFromU(u);
        float du = u + TANGENT_DU;
        if (du > 1f)
        {
            du = u - TANGENT_DU;
            tan = pos - PosFromU(du);
        }
        else
        {
            tan = PosFromU(du) - pos;
        }
        tan = tan.normalized;
    }

    void OnDrawGizmos()
    {
        DrawGizmo(Color.grey, Color.grey * 0.5f);
    }

    void OnDrawGizmosSelected()
    {
        DrawGizmo(Color.blue, Color.green);
    }

    void DrawGizmo(Color colBase, Color colAnchor)
    {
        Transform trans = transform;

        Gizmos.color = colAnchor;
        Vector3 val = trans.TransformPoint(pos0);

        Gizmos.DrawWireCube(val, Vector3.one);

        Gizmos.color = colBase;
        // Nine interior samples at u 0.1 to 0.9, then a final segment to pos2, which is the
        // curve's point at u 1.
        for (int i = 1; i < 10; i++)
        {
            Vector3 newVal = PosFromU(i * 0.1f);
            Gizmos.DrawLine(val, newVal);
            val = newVal;
        }
        Vector3 pos2_local = trans.TransformPoint(pos2);
        Gizmos.DrawLine(val, pos2_local);

        Gizmos.DrawWireCube(pos2_local, Vector3.one);

        Gizmos.DrawWireCube(trans.TransformPoint(pos1), Vector3.one);
    }
}
