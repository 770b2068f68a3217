/*
 * Assigns Unity sorting layers and sorting orders so that renderers draw back to front. Each
 * component adds itself on Start to a static list for its depth group, and UpdateAll is meant to
 * be called once per frame. UpdateAll sorts each group's elements by their sort position projected
 * on a direction chosen for that group, then gives each element's renderers ascending sortingOrder
 * values. An element whose forward axis is not parallel to the camera direction is totally Z
 * sorted: its own renderers are also sorted by depth and each gets its own order. Otherwise all of
 * its renderers share one order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class DepthSortingElement : MonoBehaviour {
    /// <summary>
    /// The values double as indexes into s_aaryDse and s_mpDgroupLayerName; None must stay last
    /// because the static constructor gives it no list.
    /// </summary>
    public enum DepthGroup {
        Background = 0,
        Terrain = 1,
        Elements = 2,
        Foreground = 3,
        Letterbox = 4,
        FloorElements = 5,
        BackWallElements = 6,
        Walls = 7,
        None = 8
    }

    public DepthGroup depthGroup = DepthGroup.Elements;
    /// <summary>
    /// When true, UpdateSelf gathers and sorts renderers on every pass instead of only after
    /// RequestUpdate, and it then leaves inactive children out.
    /// </summary>
    public bool alwaysUpdate = false;
    public bool retainZ = true;
    /// <summary>
    /// Multiplies the local Z scale when retainZ is false and is divided back out when retainZ
    /// becomes true; 0.01 turns a Z scale of 1 into 0.01.
    /// </summary>
    public float squishFactor = 0.01f;
    public Transform sortPositionTransform = null;
    public float sortZBias = 0;
    private Transform m_xfm;
    private bool m_fNeedsUpdate = false;
    private bool m_fTotalZSort = false;

    private List<Renderer> m_aryRend = new List<Renderer>();
    /// <summary>
    /// Records whether the transform currently has its unsquished Z scale, so each change of
    /// retainZ squishes or restores only once.
    /// </summary>
    private bool m_fRetainZ = true;

    /// <summary>
    /// Holds one list per group except None, indexed by the DepthGroup value.
    /// </summary>
    static List<DepthSortingElement>[] s_aaryDse;
    public static string[] s_mpDgroupLayerName = new string[] {
        "Background"
        , "Terrain"
        , "Elements"
        , "Foreground"
        , "Letterbox"
        , "FloorElements"
        , "BackWallElements"
        , "Walls"
    };

    /// <summary>
    /// Point that orders elements within a group; sortPositionTransform, when set, overrides this
    /// object's own position.
    /// </summary>
    public Vector3 posSort {
        get {
            if (sortPositionTransform == null) {
                return m_xfm.position;
            }
            return sortPositionTransform.position;
        }
    }
    private Vector3 m_nrmRef;

    /// <summary>
    /// These are set only for the length of a QsortDses call, so the recursive static sort can
    /// reach the list and direction.
    /// </summary>
    private static List<DepthSortingElement> s_aryDse;
    private static Vector3 s_nrmRef;

    static DepthSortingElement() {
        if (s_aaryDse == null) {
            // The count minus one leaves None without a list.
            int cDses = Enum.GetValues(typeof(DepthSortingElement.DepthGroup)).Length - 1;
            s_aaryDse = new List<DepthSortingElement>[cDses];
            for (int i = 0; i < cDses; i++) {
                s_aaryDse[i] = new List<DepthSortingElement>();
            }
        }
    }


    void Awake() {
        m_xfm = transform;
    }

    void Start() {
        if (depthGroup != DepthGroup.None) {
            s_aaryDse[(int)depthGroup].Add(this);
        }
        RequestUpdate();
    }


    public void RequestUpdate() {
        m_fNeedsUpdate = true;
        FUpdateSortPlan(NrmCamera());
    }


    /// <summary>
    /// Searches every group list, so removal still works if depthGroup was changed after Start.
    /// </summary>
    void OnDestroy() {
        if (s_aaryDse != null) {
            for (int i = 0; i < s_aaryDse.Length; i++) {
                if (s_aaryDse[i] != null) {
                    s_aaryDse[i].Remove(this);
                }
            }
        }
    }


    void QsortRenderers() {
        QsortRenderersBreakZFightsObjectid(0, m_aryRend.Count);
    }


    /// <summary>
    /// Quicksorts the range from iMic up to but not including iMac in descending order of each
    /// bounds centre projected onto m_nrmRef, breaking ties by descending instance ID. The middle
    /// element is the pivot and is parked at the end. Elements greater than or equal to it are
    /// gathered at the front, then the pivot goes to iLim. For example, projections 3,1,2 end as
    /// 3,2,1, so the renderer furthest along the normal gets the lowest sortingOrder.
    /// </summary>
    void QsortRenderersBreakZFightsObjectid(int iMic, int iMac) {
        if (iMic >= iMac - 1) {
            return;
        }
        int iMid = (iMic + iMac) / 2;
        Renderer rendMid = m_aryRend[iMid];
        int iMidId = rendMid.GetInstanceID();
        float zMid = Vector3.Dot(m_nrmRef, rendMid.bounds.center);

        m_aryRend[iMid] = m_aryRend[iMac - 1];
        m_aryRend[iMac - 1] = rendMid;
        int iLim = iMic;
        for (int i = iMic; i < iMac - 1; i++) {
            Renderer rend = m_aryRend[i];
            float z = Vector3.Dot(m_nrmRef, rend.bounds.center);
            int cs = z.CompareTo(zMid);
            if (cs == 0) {
                cs = rend.GetInstanceID().CompareTo(iMidId);
            }
            if (cs >= 0) {
                Renderer rendTmp = m_aryRend[iLim];
                m_aryRend[iLim] = rend;
                m_aryRend[i] = rendTmp;
                iLim++;
            }
        }

        m_aryRend[iMac - 1] = m_aryRend[iLim];
        m_aryRend[iLim] = rendMid;

        QsortRenderersBreakZFightsObjectid(iMic, iLim);
        QsortRenderersBreakZFightsObjectid(iLim + 1, iMac);
    }


    /// <summary>
    /// Decides whether the element needs per-renderer sorting, applies the retainZ squish, and
    /// returns true only when per-renderer sorting is needed. Forward is flipped to a non-negative
    /// z, so objects facing either way get the same reference.
    /// </summary>
    bool FUpdateSortPlan(Vector3 nrmCamera)
    {
        bool fNeedsUpdate = false;

        m_fTotalZSort = true;
        m_nrmRef = m_xfm.forward;
        if (m_nrmRef.z < 0) {
            m_nrmRef = -m_nrmRef;
        }
        // A dot product near 1 means the element faces along the camera direction, so its
        // renderers share one order.
        if (Mathf.Approximately(Vector3.Dot(nrmCamera, m_nrmRef), 1.0f)) {
            m_fTotalZSort = false;
        }

        // In both branches, switching retainZ to false multiplies the Z scale by squishFactor and
        // switching it to true divides it back out.
        if (m_fTotalZSort) {
            Vector3 vecScale = m_xfm.localScale;
            if (!retainZ) {
                if (!m_fRetainZ) {
                    m_xfm.localScale = vecScale.WithZ(vecScale.z / squishFactor);
                } else {
                    m_fRetainZ = false;
                    vecScale.z *= squishFactor;
                }
            } else {
                if (!m_fRetainZ) {
                    m_fRetainZ = true;

                    vecScale.z /= squishFactor;
                    m_xfm.localScale = vecScale;
                }
            }
            fNeedsUpdate = true;
            if (!m_fRetainZ) {
                m_xfm.localScale = vecScale;
            }
        } else {
            if (!retainZ) {
                if (m_fRetainZ) {
                    m_fRetainZ = false;

                    Vector3 vecScale = m_xfm.localScale;
                    vecScale.z *= squishFactor;
                    m_xfm.localScale = vecScale;
                }
            } else {
                if (!m_fRetainZ) {
                    m_fRetainZ = true;

                    Vector3 vecScale = m_xfm.localScale;
                    vecScale.z /= squishFactor;
                    m_xfm.localScale = vecScale;
                }
            }
        }

        return fNeedsUpdate;
    }


    /// <summary>
    /// UpdateAll only calls this for elements in a group other than None, which keeps the
    /// layer-name index in range.
    /// </summary>
    void UpdateSelf(Vector3 nrmCamera) {
        if (m_fNeedsUpdate) {
            m_fNeedsUpdate = false;
        } else if (!alwaysUpdate) {
            return;
        }

        // Inactive children are included unless alwaysUpdate is set.
        GetComponentsInChildren<Renderer>(!alwaysUpdate, m_aryRend);

        // hack?
        // to deal with Character base game object containing DSEs of objects of CharParams (BGC Chair)
        int cRendCur = 0;
        // Keeps only renderers whose nearest DepthSortingElement ancestor is this one, compacting
        // them in place. This leaves a nested element's renderers to that nested element.
        for (int i = 0, cRend = m_aryRend.Count; i < cRend; i++) {
            Renderer rend = m_aryRend[i];
            if (rend.GetComponentInParent<DepthSortingElement>() != this) {
                continue;
            }
            m_aryRend[cRendCur] = rend;
            cRendCur++;
        }
        if (cRendCur < m_aryRend.Count) {
            m_aryRend.RemoveRange(cRendCur, m_aryRend.Count - cRendCur);
        }

        if (FUpdateSortPlan(nrmCamera)) {
            QsortRenderers();
        }

        for (int i = 0, cRend = m_aryRend.Count; i < cRend; i++) {
            m_aryRend[i].sortingLayerName = s_mpDgroupLayerName[(int)depthGroup];
        }
    }

    void OnTransformChildrenChanged() {
        RequestUpdate();
    }

    /// <summary>
    /// s_nrmRef must already be set; the list is parked in a static field for the recursion and
    /// cleared afterwards.
    /// </summary>
    static void QsortDses(List<DepthSortingElement> aryDse) {
        s_aryDse = aryDse;
        QsortDsesBreakZFightsObjectid(0, aryDse.Count);
        s_aryDse = null;
    }

    /// <summary>
    /// Uses the same partition scheme as the renderer sort, keyed on posSort projected onto
    /// s_nrmRef plus sortZBias, with ties broken by GameObject instance ID. A bias of 0.5 puts an
    /// element at projection 2 ahead of one at 2.4.
    /// </summary>
    static void QsortDsesBreakZFightsObjectid(int iMic, int iMac) {
        if (iMic >= iMac - 1) {
            return;
        }
        int iMid = (iMic + iMac) / 2;
        DepthSortingElement dseMid = s_aryDse[iMid];
        int instanceIdMid = dseMid.m_xfm.gameObject.GetInstanceID();
        float zMid = Vector3.Dot(s_nrmRef, dseMid.posSort) + dseMid.sortZBias;

        s_aryDse[iMid] = s_aryDse[iMac - 1];
        s_aryDse[iMac - 1] = dseMid;
        int iLim = iMic;
        for (int i = iMic; i < iMac - 1; i++) {
            DepthSortingElement dse = s_aryDse[i];
            float z = Vector3.Dot(s_nrmRef, dse.posSort) + dse.sortZBias;
            int cs = z.CompareTo(zMid);
            if (cs == 0) {
                cs = dse.m_xfm.gameObject.GetInstanceID().CompareTo(instanceIdMid);
            }
            if (cs >= 0) {
                DepthSortingElement dseTmp = s_aryDse[iLim];
                s_aryDse[iLim] = dse;
                s_aryDse[i] = dseTmp;
                iLim++;
            }
        }

        s_aryDse[iMac - 1] = s_aryDse[iLim];
        s_aryDse[iLim] = dseMid;

        QsortDsesBreakZFightsObjectid(iMic, iLim);
        QsortDsesBreakZFightsObjectid(iLim + 1, iMac);
    }

    /// <summary>
    /// Prefers the world camera, then the main camera, then world forward.
    /// </summary>
    private static Vector3 NrmCamera() {
        Camera cam = UpRender.worldCamera;
        if (cam == null) {
            cam = UpRender.mainCamera;
        }
        if (cam != null) {
            return cam.transform.forward;
        }

        return Vector3.forward;
    }

    public static void UpdateAll() {
        if (s_aaryDse == null) {
            return;
        }

        Vector3 nrmCamera = NrmCamera();
        for (int i = 0; i < s_aaryDse.Length; i++) {
            List<DepthSortingElement> aryDse = s_aaryDse[i];
            if (aryDse.Count == 0) {
                continue;
            }

            DepthGroup dgroup = (DepthGroup)i;
            // Elements are ordered along the view direction, FloorElements from high to low along
            // down, and every other group along world forward.
            switch (dgroup) {
                case DepthGroup.Elements: {
                    s_nrmRef = nrmCamera;
                    break;
                }
                case DepthGroup.FloorElements: {
                    s_nrmRef = Vector3.down;
                    break;
                }
                default: {
                    s_nrmRef = Vector3.forward;
                    break;
                }
            }

            QsortDses(aryDse);

            // The counter restarts for each group because each group draws on its own sorting
            // layer.
            int iOrderSorting = 0;
            for (int iDse = 0; iDse < aryDse.Count; iDse++) {
                DepthSortingElement dse = aryDse[iDse];
                // Unity's overloaded null check also skips elements that were destroyed but are
                // still listed.
                if (dse == null) {
                    continue;
                }
                dse.UpdateSelf(nrmCamera);
                if (dse.m_aryRend == null || dse.m_aryRend.Count == 0) {
                    continue;
                }

                // Suppose element A has three renderers and is totally sorted, and B has two and
                // is not. A's renderers get 0, 1 and 2, both of B's get 3, and the next element
                // starts at 4.
                if (dse.m_fTotalZSort) {
                    for (int iRend = 0, cRend = dse.m_aryRend.Count; iRend < cRend; iRend++) {
                        Renderer rend = dse.m_aryRend[iRend];
                        if (rend == null) {
                            continue;
                        }
                        rend.sortingOrder = iOrderSorting;
                        iOrderSorting++;
                    }
                } else {
                    for (int iRend = 0, cRend = dse.m_aryRend.Count; iRend < cRend; iRend++) {
                        Renderer rend = dse.m_aryRend[iRend];
                        if (rend == null) {
                            continue;
                        }
                        rend.sortingOrder = iOrderSorting;
                    }
                    iOrderSorting++;
                }
            }
        }
    }
}
