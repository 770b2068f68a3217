/*
 * Animates a bar's width toward target, moving currentValue by Clock.Dialog.Dt() / fillTime each
 * frame, so a full sweep from 0 to 1 takes fillTime on that clock.
 */
using System.Linq;
using UnityEngine;

public class ProgressBar : MonoBehaviour {
    public RectTransform bar;
    public int inset = 0;
    [SerializeField]
    float cur = 0.5f;
    public float currentValue {
        get { return cur; }
        set {
            cur = value;
            SetValue(cur);
        }
    }
    public float target = 0.5f;
    public float fillTime = 1;

    // Update is called once per frame
    void Update () {
        if (currentValue > target) {
            currentValue = Mathf.Max(currentValue - Clock.Dialog.Dt() / fillTime, target);
        } else if (currentValue < target) {
            currentValue = Mathf.Min(currentValue + Clock.Dialog.Dt() / fillTime, target);

        }
    }

    /// <summary>
    /// The width is (parent width − 2·inset) × the clamped u; e.g. a parent of 200, an inset of 5
    /// and u of 0.5 give 95. cur itself stays unclamped.
    /// </summary>
    void SetValue (float u) {
        if(bar == null)
            return;
        RectTransform rectXfmParent = bar.parent as RectTransform;
        if(rectXfmParent == null)
            return;
        u = Mathf.Clamp01(u);
        float dxScale = rectXfmParent.rect.size.x;
        if(inset > 0)
            dxScale -= inset * 2;
        dxScale *= u;
        
        bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dxScale);
    }
}
