/*
 * Each frame turns the RectTransform's local rect into a four-corner polygon, min, (max.x, min.y),
 * max, (min.x, max.y), and passes it to SetPoly.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RectShootable : Shootable {
    Vector2[] aPos = new Vector2[4];
    protected override void Update() {
        base.Update();
        RectTransform rectXfm = this.transform as RectTransform;
        if(rectXfm == null)
            return;
        Rect rect = rectXfm.rect;
        aPos[0] = rect.min;
        aPos[2] = rect.max;
        aPos[1].x = aPos[2].x;
        aPos[1].y = aPos[0].y;
        aPos[3].x = aPos[0].x;
        aPos[3].y = aPos[2].y;
        SetPoly(aPos);
    }
}
