/*
 * Places and times a script-driven popup next to a triggering element or over the player's head. A
 * static PrimePopup call works out a reference position and element and stores them in a slot
 * shared by every Popup; the next OnTrigger copies that slot in, so priming must come before the
 * trigger. OnTrigger then picks a background style by the running script's root label and
 * positions the popup. UpdatePosition runs again after each script step and in every LateUpdate.
 * Update ends the dialog once the player has stopped triggering the reference element for longer
 * than timeout and the popup has been up longer than minShowTime.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

using ScriptFlags = ScriptRunFlags;

public class Popup : Dialog {

    /// <summary>
    /// One popup style: the art and padding for each side, and whether it follows the player's head
    /// instead of a world reference point.
    /// </summary>
    [Serializable]
    public struct Background {
        public string entryPoint;
        public GameObject artLeftSide;
        public RectOffset paddingLeftSide;
        public GameObject artRightSide;
        public RectOffset paddingRightSide;
        public bool headPositioning;
        public int xOffset;
        public float yOffset;
        public Vector2 minSize;
    }

    // configured inside the Hierarchy and Inspector

    public LayoutElement layoutElementFinal;

    public HorizontalOrVerticalLayoutGroup layoutGroupFinal;

    [SerializeField]
    Background[] backgrounds;

    [SerializeField]
    float timeout = 1;

    [SerializeField]
    float minShowTime = 1;

    public float sideSwitchSlack = 10;

    /// <summary>
    /// Where the popup anchors, and which element's triggering keeps it open.
    /// </summary>
    struct TriggerStuff
    {
        public Vector3 posRef;
        public Element eleRef; // for parent Element that could be covering multiple children, this is the path->trigger
        public static TriggerStuff None { get { return default(TriggerStuff); } }
    }

    /// <summary>
    /// True when there is no script context or the script returned Exit or FailInternal, so a
    /// re-trigger on the same element may restart it.
    /// </summary>
    bool m_fScriptExited;
    double m_tTrigger = -1;
    /// <summary>
    /// World time when the player stopped triggering the reference element; -1 means the countdown
    /// is halted.
    /// </summary>
    double m_tLastEvent = -1;
    TriggerStuff m_ts = TriggerStuff.None;
    Background m_bgCur;
    bool m_fUsingLeftBackground;

    /// <summary>
    /// Shared by all instances; it is written by PrimePopup and read by the next OnTrigger.
    /// </summary>
    static TriggerStuff s_tsPrimed = TriggerStuff.None;

    // "primes" the next trigger to read this data out
    // NOTE for hover events, the final trigger passed in isn't necessarily used for
    // providing reference position; instead provide the covering object
    static public void PrimePopup(Element ele, Element eleParent, float zDefault)
    {
        Vector3 pos;
        var fLeft = FGetReferencePosition(ele, eleParent, out pos);
        // Elements that extend forward use zDefault for z, since their box reaches the front;
        // the others keep the computed depth.
        if (!fLeft)
            pos.z = zDefault;
        // Using the parent when given means hovers over different children of one parent share a
        // single reference element.
        s_tsPrimed = new TriggerStuff { posRef = pos, eleRef = eleParent != null ? eleParent : ele };
    }

    // "primes" the next trigger to read this data out
    // NOTE for hover events, the final trigger passed in isn't necessarily used for
    // providing reference position; instead provide the covering object
    static public void PrimePopup(Element ele, Element eleParent)
    {
        Vector3 pos;
        // The flag is ignored here, so z stays at the front edge of the box.
        FGetReferencePosition(ele, eleParent, out pos);
        s_tsPrimed = new TriggerStuff { posRef = pos, eleRef = eleParent != null ? eleParent : ele };
    }

    // this is the actual logic that gets the best reference position for a Popup on this element
    static bool FGetReferencePosition(Element ele, Element eleParent, out Vector3 pos)
    {
        PathMesh.Mm mm;
        var fLeft = false;
        // Uses the parent's trigger or collider first, then the element's, else a zero-size box at
        // the element's xz position. Example: min (2,4), max (6,8) gives pos (4,150,4).
        if (eleParent != null && (eleParent.FGetTrigger(out mm) || eleParent.FGetCollider(out mm)))
            fLeft = eleParent.extendForward;
        else if (ele.FGetTrigger(out mm) || ele.FGetCollider(out mm))
            fLeft = ele.extendForward;
        else
            mm.min = mm.max = ele.positionTransform.position.Xz();
        pos = new Vector3((mm.min.x + mm.max.x) * 0.5f, 150, mm.min.y); // 150 for top of head
        return !fLeft;
    }

    static public void CloseAnyPopup()
    {
        ScriptContext.CloseScriptHandler(ScriptType.Popup);
    }

    protected override void OnTrigger()
    {
        // Re-triggering the same element while its script still runs is ignored, so the script
        // isn't restarted.
        if (isTriggered && m_ts.eleRef == s_tsPrimed.eleRef && !m_fScriptExited)
            return;

        Depopulate();
        m_ts = s_tsPrimed;
        m_fScriptExited = m_ectx == null;
        m_tTrigger = ClockState.T(Clock.World);
        // Clears any countdown, so Update starts timing again from the player's current triggering
        // state.
        HaltTimeout();

        // Entry 0 is the fallback; only later entries are matched against the script's root label.
        int ibgCur = 0;
        var scid = m_ectx != null ? m_ectx.sciRoot.label : null;
        for (int ibg=1; ibg<backgrounds.Length; ibg++) {
            if (string.Equals(backgrounds[ibg].entryPoint, scid)) {
                ibgCur = ibg;
                break;
            }
        }

        // All art is hidden first; UpdatePosition then turns on only the chosen side.
        for (int ibg=0; ibg<backgrounds.Length; ibg++) {
            var bg = backgrounds[ibg];
            if (bg.artLeftSide != null)
                bg.artLeftSide.SetActive(false);
            if (bg.artRightSide != null)
                bg.artRightSide.SetActive(false);
        }
        // Needs at least one background, since index 0 is read even when nothing matched.
        m_bgCur = backgrounds[ibgCur];

        UpdatePosition(true);
    }

    void UpdatePosition(bool fFirstTime) {
        if (m_bgCur.headPositioning) {
            // With no player the method returns early and leaves padding and minimum size
            // unchanged.
            if (PlayerController.instance == null)
                return;
            var pos = PlayerController.instance.transform.position;
            pos.y += m_bgCur.yOffset;
            var posUI = PosUIFromWorld(pos);

            var trans = transform as RectTransform;
            if (fFirstTime)
                trans.pivot = trans.pivot.WithY(UpRender.invertYAxis ? 1.0f : 0);
            var posLocal = (trans.parent as RectTransform).InverseTransformPoint(posUI);
            // Hysteresis keeps the side from flickering. With slack 10, a left-side popup stays
            // left while x > -10, and a right-side one switches left only once x > 10.
            var slack = fFirstTime ? 0 : (m_fUsingLeftBackground ? -sideSwitchSlack : sideSwitchSlack);
            m_fUsingLeftBackground = posLocal.x > slack;
            m_bgCur.artLeftSide.SetActive(m_fUsingLeftBackground);
            m_bgCur.artRightSide.SetActive(!m_fUsingLeftBackground);

            // The popup is shifted half its width plus xOffset away from the head, to the left
            // when the left art is in use.
            var dx = trans.sizeDelta.x*0.5f + m_bgCur.xOffset;
            if (m_fUsingLeftBackground) dx = - dx;
            var posTrans = posLocal + new Vector3(dx, 0, 0);
            trans.localPosition = posTrans.Snap();

            var layoutGroup = GetComponent<VerticalLayoutGroup>();
            layoutGroup.childAlignment = m_fUsingLeftBackground ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
        } else {
            // Non-head popups are placed only once; later calls just reapply padding and minimum
            // size.
            if (fFirstTime) {
                m_fUsingLeftBackground = true;
                var layoutGroup = GetComponent<VerticalLayoutGroup>();
                layoutGroup.childAlignment = TextAnchor.MiddleCenter;
                layoutGroup.padding.left = layoutGroup.padding.right = 0;
                m_bgCur.artLeftSide.SetActive(true);
                var trans = transform.parent as RectTransform;
                var posUI = PosUIFromWorld(m_ts.posRef);
                posUI = trans.InverseTransformPoint(posUI);
                var size = (transform.GetChild(0) as RectTransform).rect.size;
                var bnds = trans.rect;
                var bnds1 = bnds.min;
                bnds1.x += size.x*0.5f;
                var bnds2 = bnds.max;
                bnds2.x -= size.x*0.5f;
                bnds2.y -= size.y; // They should be able to fit above the viewport.
                // Clamps the point so the first child fits inside the parent rect. Example: parent
                // x from -500 to 500 and a child 200 wide clamps x to -400..400, and the child's
                // height is kept under the top edge.
                posUI = Vector2.Max(bnds1, Vector2.Min(posUI, bnds2));
                transform.localPosition = posUI.Snap();

                var trans2 = transform as RectTransform;
                trans2.pivot = trans2.pivot.WithY(UpRender.invertYAxis ? 1.0f : 0);
            }
        }

        layoutGroupFinal.padding = m_fUsingLeftBackground ? m_bgCur.paddingLeftSide : m_bgCur.paddingRightSide;
        layoutElementFinal.minWidth = m_bgCur.minSize.x;
        layoutElementFinal.minHeight = m_bgCur.minSize.y;
    }

    /// <summary>
    /// Maps a world point through viewport coordinates to the canvas, centred on its origin.
    /// Example: viewport x 0.75 on a canvas 1920 wide gives local x 480, which is then turned back
    /// into a world point.
    /// </summary>
    Vector3 PosUIFromWorld(Vector3 posWorld) {
        var cam = UpRender.worldCamera;
        if (cam == null) cam = UpRender.mainCamera;
        Vector3 posViewport = cam.WorldToViewportPoint(posWorld);
        if (UpRender.invertYAxis) posViewport.y = 1.0f - posViewport.y;
        var trans = (transform as RectTransform).GetComponentInParent<Canvas>().transform as RectTransform;
        var size = trans.sizeDelta;
        Vector3 posTrans;
        posTrans.x = (posViewport.x - 0.5f) * size.x;
        posTrans.y = (posViewport.y - 0.5f) * size.y;
        posTrans.z = 0;
        return trans.TransformPoint(posTrans);
    }

    protected override void OnUntrigger()
    {
        // Clearing the reference makes FIsRunning stop matching this popup.
        if (isTriggered)
            m_ts = TriggerStuff.None;
    }

    protected override void OnPostRunScript(Result res)
    {
        if (isTriggered) {
            // The layout is rebuilt first so that the sizes UpdatePosition reads reflect the new
            // content.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            UpdatePosition(true);
        }
        if (m_ectx == null || res == Result.Exit || res == Result.FailInternal)
            m_fScriptExited = true;
    }

    protected override ScriptType StypeGet() { return ScriptType.Popup; }

    // Override this to make sure the right context got it.
    protected override bool FIsRunning(string strScript, UnityEngine.Object objRef)
    {
        // Only the context whose reference element matches counts as running, since all popups
        // share one script type.
        if (objRef != m_ts.eleRef)
            return false;
        return base.FIsRunning(strScript, objRef);
    }

    void StartTimeout()
    {
        m_tLastEvent = ClockState.T(Clock.World);
    }

    void HaltTimeout()
    {
        m_tLastEvent = -1;
    }

    protected override void Update()
    {
        base.Update();
        if (isTriggered) {
            // The countdown starts when the player first stops triggering and halts if triggering
            // resumes.
            if (m_tLastEvent < 0) {
                if (!Waa.FIsPlayerTriggering(m_ts.eleRef))
                    StartTimeout();
            } else {
                if (Waa.FIsPlayerTriggering(m_ts.eleRef)) {
                    HaltTimeout();
                } else {
                    double t = ClockState.T(Clock.World);
                    // Example: with timeout 1 and minShowTime 1, a popup triggered at t=10 and
                    // left at 10.2 ends once t passes 11.2.
                    if (t-m_tLastEvent > timeout && t-m_tTrigger > minShowTime)
                        EndDialog();
                }
            }
        }
    }

    /// <summary>
    /// Calls to this method are removed at compile time unless DEBUG_TRIGGER_UNTRIGGER is defined.
    /// </summary>
    [Conditional("DEBUG_TRIGGER_UNTRIGGER")]
    void Log(string str)
    {
        UnityEngine.Debug.Log(str);
    }

    void LateUpdate() {
        UpdatePosition(false);
    }

    Rect RectWorld(RectTransform rt)
    {
        var rect = rt.rect;
        // The corner is transformed as a point and the size as a vector, so scale applies but the
        // parent's offset isn't added to the size.
        rect.position = rt.TransformPoint(rect.position);
        rect.size = rt.TransformVector(rect.size);
        return rect;
    }
}
