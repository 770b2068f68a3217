/*
 * Keeps a reticle over the current target each frame. Assigning targetElement picks a transform to
 * follow, an offset and a scale once: the "reticlepart" entry if set, else the "head" part, else
 * the body root with the projectile target point. LateUpdate then faces the reticle to the world
 * camera, scales it, and moves it to that transform plus the offset.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class CombatReticle : MonoBehaviour
{
    Transform   m_xfm;
    Element     m_elemTarget;

    Transform   m_xfmTarget;
    Vector3     m_dPosTarget;
    float       m_gScl;

    void Awake()
    {
        m_xfm = transform;
    }

    public Element targetElement
    {
        set
        {
            // Assigning the same element again returns early, so the cached transform and offset
            // are kept.
            if (value == m_elemTarget)
                return;
            m_elemTarget = value;
            // Cleared first so that a null element or missing data leaves nothing to follow;
            // LateUpdate then only rotates and scales.
            m_xfmTarget = null;

            if (m_elemTarget == null || m_elemTarget.element == null)
                return;

            string strReticlePart = m_elemTarget.element.GetString("reticlepart", null, false);

            // Can define how much larger than target to make reticle.
            int pctReticle = m_elemTarget.element.GetInt("reticlescale", 0, false);

            if (string.IsNullOrEmpty(strReticlePart))
            {
                m_xfmTarget = m_elemTarget.bodybuilder.XfmFromPart("head", false);
                if (m_xfmTarget != null)
                {
                    // Chasing the head
                    m_dPosTarget = Vector3.zero;
                }
                else
                {
                    // No head? Chase the center of mass... kind of equivalent to
                    // a character with their eyes closed, lol.
                    m_xfmTarget = m_elemTarget.bodybuilder.rootTransform;
                    m_dPosTarget = m_xfmTarget.InverseTransformPoint(m_elemTarget.bodybuilder.PosProjectileTarget());
                }
            }
            else
            {
                // The format is "part,x,y,z". Each offset is evaluated as an expression and a
                // missing one becomes 0, so "head,0,1" gives the offset (0,1,0).
                string[] aryReticle = strReticlePart.Split(',');
                m_xfmTarget = m_elemTarget.bodybuilder.XfmFromPart((aryReticle.Length > 0) ? aryReticle[0] : null, true);
                m_dPosTarget.x = (aryReticle.Length > 1) ? MExpression.Evaluate(aryReticle[1]) : 0;
                m_dPosTarget.y = (aryReticle.Length > 2) ? MExpression.Evaluate(aryReticle[2]) : 0;
                m_dPosTarget.z = (aryReticle.Length > 3) ? MExpression.Evaluate(aryReticle[3]) : 0;
            }


            // A reticlescale of 20 gives 1.2; the default 0 gives 1.0.
            m_gScl = (100 + pctReticle) * 0.01f;
        }
        get
        {
            return m_elemTarget;
        }
    }
    
    void LateUpdate()
    {
        Camera camera = UpRender.worldCamera;
        if (camera == null)
            return;

        Transform xfmCamera = camera.transform;

        // The reticle is always a billboard
        m_xfm.rotation = xfmCamera.rotation;
        m_xfm.localScale = Vector3.one * m_gScl;

        if (m_xfmTarget != null)
        {
            Vector3 dp = m_dPosTarget;

            // A negative x scale means the element is mirrored, so the sideways offset is flipped
            // to keep it on the same side of the body.
            if (m_elemTarget.transform.lossyScale.x < 0)
                dp.x = -dp.x;

            m_xfm.position = m_xfmTarget.position + dp;
        }
    }
}
