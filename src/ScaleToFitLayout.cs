/*
 * Sets the RectTransform's uniform localScale by comparing the screen aspect with a target
 * aspectRatio. It registers the scale with a DrivenRectTransformTracker so the property shows as
 * driven. Enabling, reparenting, dimension changes and both property setters recompute at once
 * through SetDirty into UpdateRect. Disabling releases the drive and asks for a layout rebuild. On
 * a root Canvas that is not world space the component does nothing, and Start disables it there.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

[AddComponentMenu("Layout/Scale To Fit Layout", 143)]
[ExecuteAlways]
[RequireComponent(typeof(RectTransform))]
[DisallowMultipleComponent]
public class ScaleToFitLayout : UIBehaviour, ILayoutSelfController
{
    protected ScaleToFitLayout()
    {
    }

    public enum ScaleMode
    {
        None,
        ScaleWithWidth,
        ScaleWithHeight
    }

    /// <summary>
    /// None leaves the scale alone; UpdateRect still clears the tracker, so the scale becomes
    /// editable again.
    /// </summary>
    [SerializeField] private ScaleMode m_AspectMode = ScaleMode.None;
    [SerializeField] private float m_AspectRatio = 1;
    /// <summary>
    /// Only the ScaleWithWidth branch reads this, capping the scale at 1.
    /// </summary>
    public bool onlyScaleDown = true;

    [System.NonSerialized] private RectTransform m_Rect;
    private RectTransform rectTransform
    {
        get
        {
            if (m_Rect == null)
                m_Rect = GetComponent<RectTransform>();
            return m_Rect;
        }
    }

    private bool m_DelayedSetDirty;
    private DrivenRectTransformTracker m_Tracker;

    public ScaleMode aspectMode
    {
        get { return m_AspectMode; }
        set
        {
            // Both setters skip SetDirty when the value is unchanged, so assigning the same value
            // again costs nothing.
            if (m_AspectMode != value)
            {
                m_AspectMode = value;
                SetDirty();
            }
        }
    }

    public float aspectRatio
    {
        get { return m_AspectRatio; }
        set
        {
            if (m_AspectRatio != value)
            {
                m_AspectRatio = value;
                SetDirty();
            }
        }
    }
    #region Unity Lifetime calls

    protected override void OnEnable()
    {
        base.OnEnable();
        SetDirty();
    }

    protected override void Start()
    {
        base.Start();
        if (!IsComponentValidOnObject())
        {
            enabled = false;
            return;
        }
    }

    #endregion

    protected override void OnDisable()
    {
        // Dropping the drive before requesting a rebuild releases the scale property while this
        // component is off.
        m_Tracker.Clear();
        LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        base.OnDisable();
    }

    protected override void OnTransformParentChanged()
    {
        base.OnTransformParentChanged();
        SetDirty();
    }

    /// <summary>
    /// Handles a deferred SetDirty once per frame, clearing the flag first so it runs only once.
    /// </summary>
    protected virtual void Update()
    {
        if (m_DelayedSetDirty)
        {
            m_DelayedSetDirty = false;
            SetDirty();
        }
    }

    protected override void OnRectTransformDimensionsChange()
    {
        UpdateRect();
    }

    private void UpdateRect()
    {
        if (!IsActive())
            return;

        if (!IsComponentValidOnObject())
            return;

        // Clearing on every pass means a switch to None releases the drive that an earlier pass
        // registered.
        m_Tracker.Clear();

        // Zero screen height gives an infinite or NaN aspect, and an aspectRatio of 0 divides by
        // zero in the width branch.
        float screenAspect = (float)Screen.width / (float)Screen.height;

        switch (m_AspectMode)
        {
            case ScaleMode.ScaleWithWidth:
                {
                    m_Tracker.Add(this, rectTransform,
                        DrivenTransformProperties.Scale);
                    // Example: a 1920x1080 screen (aspect 1.778) with aspectRatio 2 gives scale
                    // 0.889; with aspectRatio 1.5 it gives 1.185, which onlyScaleDown caps to 1.
                    float scale = screenAspect / m_AspectRatio;
                    if (onlyScaleDown)
                        scale = Mathf.Min(scale, 1);
                    rectTransform.localScale = Vector3.one * scale;
                    break;
                }

            case ScaleMode.ScaleWithHeight:
                {
                    m_Tracker.Add(this, rectTransform,
                        DrivenTransformProperties.Scale);
                    // Example: aspectRatio 1.5 on a 1.778 screen gives 0.844; on a 1.333 screen it
                    // gives 1.125, with no cap.
                    float scale = m_AspectRatio / screenAspect;
                    rectTransform.localScale = Vector3.one * scale;
                    break;
                }
        }
    }

    /// <summary>
    /// Both layout callbacks are empty, because the scale is applied directly from UpdateRect and
    /// not during layout passes.
    /// </summary>
    public virtual void SetLayoutHorizontal()
    {
    }

    public virtual void SetLayoutVertical()
    {
    }

    protected void SetDirty()
    {
        UpdateRect();
    }

    public bool IsComponentValidOnObject()
    {
        var c = gameObject.GetComponent<Canvas>();
        // A root Canvas outside world space has its RectTransform set by the Canvas itself, so
        // scaling it here is reported as invalid.
        if (c  &&  c.isRootCanvas  &&  c.renderMode != RenderMode.WorldSpace)
        {
            return false;
        }
        return true;
    }
}
