using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

/// <summary>
/// A component that creates a GameObject with an associated camera,
/// and creates a render texture of the camera,
/// and displays the viewed image on a UI element.
///
/// This script is added to a UI Image e.g "RawImage"
/// that will display the rendered viewable area of cameraPrefab.
///
/// cameraPrefab is the Prefab to instantiate and show a render texture of
/// objectPrefab is a prefab to instantiate in front of the camera
/// </summary>
public class PrefabView : MonoBehaviour {
    private const float BASE_X = 10000;
    private const float DX_PER_PVIEW = 1000;
    private const float BASE_Z = 1000;
    private const float DZ_PER_PVIEW = 1000;
    private const float CAMERA_Z = -100;

    public Camera cameraPrefab;
    public GameObject objectPrefab;
    public RawImage imageTarget;
    public Vector3 cameraOffset = new Vector3(0, 0, CAMERA_Z);

    public GameObject prefabInstance {
        get { return m_gobj; }
    }

    static List<PrefabView> s_aryPview = new List<PrefabView>();

    Camera m_cam = null;
    GameObject m_gobj = null;
    RenderTexture m_texrend;

    void Start() {
        s_aryPview.Add(this);
    }
    void OnDestroy() {
        s_aryPview.Remove(this);

        if(m_cam != null)
            Destroy(m_cam.gameObject);
        if(m_gobj != null)
            Destroy(m_gobj);
        if(m_texrend != null)
            Destroy(m_texrend);
    }
    /// <summary>
    /// The off-screen camera stops rendering while this view is disabled.
    /// </summary>
    void OnDisable() {
        if(m_cam != null)
            m_cam.gameObject.SetActive(false);
    }
    void OnEnable() {
        if(m_cam != null)
            m_cam.gameObject.SetActive(true);
    }

    /// <summary>
    /// The camera and object are created lazily. Without a cameraPrefab, nothing happens.
    /// </summary>
    void Update() {
        if(m_cam == null) {
            if(cameraPrefab != null) {
                m_cam = Instantiate(cameraPrefab);
            } else {
                return;
            }
        }

        if(m_gobj == null && objectPrefab != null) {
            m_gobj = Instantiate(objectPrefab);
        }

        int iPview = s_aryPview.IndexOf(this);
        // Each view sits at its own spot, far from the others. Index 0 is at (10000,0,1000) and
        // index 2 at (12000,0,3000). Indices come from the static list, so later views shift when
        // an earlier one is destroyed.
        Vector3 posOrigin = new Vector3(BASE_X + iPview * DX_PER_PVIEW, 0, BASE_Z + iPview * DZ_PER_PVIEW);

        if(m_gobj != null) {
            m_gobj.transform.position = posOrigin;
        }
        m_cam.transform.position = posOrigin + cameraOffset;

        RectTransform rectXfm = this.transform as RectTransform;
        if(rectXfm != null) {
            Rect rectClip = rectXfm.rect;
            // The render size scales with screen height relative to 768. A 200x100 rect on a
            // 1536-high screen renders at 400x200.
            float gScale = Screen.height / 768f;
            // At least one pixel is used, so a collapsed rect still gets a valid texture.
            int dxRender = Mathf.Max(1, (int)(rectClip.width * gScale));
            int dyRender = Mathf.Max(1, (int)(rectClip.height * gScale));

            // The texture is rebuilt only when its size changes. Otherwise it is only re-created
            // if its contents were lost.
            if(m_texrend == null || m_texrend.width != dxRender || m_texrend.height != dyRender) {
                Destroy(m_texrend);
                m_texrend = new RenderTexture(dxRender, dyRender, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                m_texrend.name = string.Format("{0} {1}x{2}", gameObject.name, dxRender, dyRender);
                m_texrend.Create();
                m_cam.targetTexture = m_texrend;
                imageTarget.texture = m_texrend;
            } else if(!m_texrend.IsCreated()) {
                m_texrend.Create();
            }
        }
    }
}
