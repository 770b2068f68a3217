/*
 * Arranges child UI elements left to right, and wraps onto a new row when the next child would
 * pass the panel's inner width. The layout-input pass (CalcAlongAxis, which uses GetChildSizes)
 * reports min, preferred and flexible sizes. Width is measured with no wrap limit, and height is
 * measured wrapped at the current width. The placement pass first runs VecRequired, which fills
 * m_aryVecRowSize with each row's width and height. SetCellsAlongAxis then walks the children
 * again, breaking rows by the same rule so its row index matches that list, and offsets each child
 * by childAlignment.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

[AddComponentMenu("Layout/Flow Layout Group", 153)]
public class FlowLayoutGroup : LayoutGroup
{
    // size of each row, filled in by VecRequired() when the cells are placed
    List<Vector2> m_aryVecRowSize;

    // Allow to set spacing from the inspector
    public Vector2 spacing
    {
        get { return m_Spacing; }
        set { SetProperty(ref m_Spacing, value); }
    }

    /// <summary>
    /// Gap between cells: x is the gap between neighbours in a row and y is the gap between rows.
    /// The property above sets it through SetProperty, which marks the layout dirty when the value
    /// changes.
    /// </summary>
    [SerializeField] protected Vector2 m_Spacing = Vector2.zero;

    protected FlowLayoutGroup()
    {}

    public override void CalculateLayoutInputHorizontal()
    {
        // The base call rebuilds rectChildren, the list of active children that take part in
        // layout. CalculateLayoutInputVertical relies on that list already being filled, because
        // Unity runs the horizontal input pass first.
        base.CalculateLayoutInputHorizontal();

        // With float.MaxValue as the limit no child ever wraps. The reported preferred width is
        // therefore one row holding every child: their widths, plus spacing, plus horizontal
        // padding.
        CalcAlongAxis(0, float.MaxValue);   // Set horz size to desired width
    }

    public override void CalculateLayoutInputVertical()
    {
        // Height is measured with wrapping at the panel's current width, so it grows as the panel
        // narrows.
        CalcAlongAxis(1, base.rectTransform.rect.width);
    }

    // calculate size along a desired axis
    void CalcAlongAxis(int iAxis, float wMax)
    {
        Vector2 vecSizePanel = new Vector2 (padding.horizontal, padding.vertical);

        
        // With no children, every size is just the padding.
        if (rectChildren == null || rectChildren.Count == 0)
        {
            float cSum = vecSizePanel[iAxis];
            if (iAxis == 0)     // Width is special because of wrapping
                cSum = Mathf.Min(cSum, wMax);

            SetLayoutInputForAxis(cSum, cSum, cSum, iAxis);
            return;
        }

        Vector2 vecSumMax = Vector2.zero, vecSumMaxLine = Vector2.zero, vecSumFlexible = Vector2.zero;

        // write this out manually cause it's such a hassle to get this right without checking the boundaries 5 times
        RectTransform child = rectChildren[0];
        // The first child seeds every running row, so the loop below only adds spacing between
        // children. xCrntLine starts with the horizontal padding, so the wrap test compares a
        // padded width against wMax.
        GetChildSizes(child, out var vecSizeChildMin, out var vecSizeChildPref, out var vecSizeChildFlex, iAxis);

        float xCrntLine = vecSizeChildMin.x + vecSizePanel.x;
        float yCrntLine = vecSizeChildMin.y;
        vecSumMax.x = vecSizeChildMin.x;

        float xCrntLinePref = vecSizeChildPref.x + vecSizePanel.x;
        float yCrntLinePref = vecSizeChildPref.y;

        float xCrntLineFlex = vecSizeChildFlex.x;
        float yCrntLineFlex = vecSizeChildFlex.y;

        // Each child is tested three times, for the min, preferred and flexible sums, and each
        // test may wrap on its own. Example: wMax 300, horizontal padding 20, spacing.x 10 and
        // children 100 wide. The first row starts at 120. Then 120+100+10 = 230 fits, then 230+110
        // = 340 > 300 wraps, which gives two children per row.
        for (int iChild = 1; iChild < rectChildren.Count; iChild++)
        {
            RectTransform rt = rectChildren[iChild];

            GetChildSizes(rt, out var vecSizeMinChild, out var vecSizePrefChild, out var vecSizeFlexChild, iAxis);

            // update max widths
            vecSumMax.x = Mathf.Max(vecSizeMinChild.x, vecSumMax.x);
            
            // min sizes

            // can it continue in the same row?
            if (xCrntLine + vecSizeMinChild.x + spacing.x > wMax)
            {
                // new line... new cells!
                if (vecSumMax.y > 0)
                    vecSumMax.y += spacing.y;
                // Closing a row adds its height to the total. spacing.y is added only once the
                // total is above zero, so it goes between rows and not before the first.
                vecSumMax.y += yCrntLine;

                xCrntLine = vecSizeMinChild.x + vecSizePanel.x;
                yCrntLine = vecSizeMinChild.y;
            }
            else
            {
                // continue in the same line
                xCrntLine += vecSizeMinChild.x + spacing.x;
                // A row's height is that of its tallest child.
                yCrntLine = Mathf.Max(yCrntLine, vecSizeMinChild.y);
            }

            // preferred sizes
            if (xCrntLinePref + vecSizePrefChild.x + spacing.x > wMax)
            {
                // The preferred width keeps the widest finished row.
                vecSumMaxLine.x = Mathf.Max(vecSumMaxLine.x, xCrntLinePref);
                if (vecSumMaxLine.y > 0)
                    vecSumMaxLine.y += spacing.y;
                vecSumMaxLine.y += yCrntLinePref;

                xCrntLinePref = vecSizePrefChild.x + vecSizePanel.x;
                yCrntLinePref = vecSizePrefChild.y;
            }
            else
            {
                // continue in the same line
                xCrntLinePref += vecSizePrefChild.x + spacing.x;
                yCrntLinePref = Mathf.Max(yCrntLinePref, vecSizePrefChild.y);
            }

            // no flex business on width!
            if (xCrntLineFlex + vecSizeFlexChild.x > wMax)
            {
                // Flexible sums add no spacing. GetChildSizes gives zero flexible width, so only
                // flexible height builds up, as the sum of each row's largest value.
                vecSumFlexible.x = Mathf.Max(vecSumFlexible.x, xCrntLineFlex);
                vecSumFlexible.y += yCrntLineFlex;

                xCrntLineFlex = vecSizeFlexChild.x;
                yCrntLineFlex = vecSizeFlexChild.y;
            }
            else
            {
                // continue in the same line
                xCrntLineFlex += vecSizeFlexChild.x;
                yCrntLineFlex = Mathf.Max(yCrntLineFlex, vecSizeFlexChild.y);
            }
        }

        // Min size
        vecSumMax.x += vecSizePanel.x;
        if (vecSumMax.y > 0)
            vecSumMax.y += spacing.y;
        // The last row is still open after the loop, so its height and the vertical padding are
        // added here.
        vecSumMax.y += vecSizePanel.y + yCrntLine;

        // Pref size
        vecSumMaxLine.x = Mathf.Max(vecSumMax.x, xCrntLinePref);
        if (vecSumMaxLine.y > 0)
            vecSumMaxLine.y += spacing.y;
        vecSumMaxLine.y += vecSizePanel.y + yCrntLinePref;

        vecSumFlexible.x = Mathf.Max(vecSumFlexible.x, xCrntLineFlex);
        vecSumFlexible.y += yCrntLineFlex;

        // SetLayoutInputForAxis receives the component of each sum for the requested axis.
        SetLayoutInputForAxis(vecSumMax[iAxis], vecSumMaxLine[iAxis], vecSumFlexible[iAxis], iAxis);
    }


    // iAxis == 0 => only the size delta is used for the width; min, preferred and flexible heights come from the layout
    void GetChildSizes(RectTransform child, out Vector2 min, out Vector2 preferred, out Vector2 flexible, int iAxis)
    {
        min = child.sizeDelta;
        preferred = min;
        flexible = Vector2.zero;

        if (iAxis == 1)
        {
            min.y = LayoutUtility.GetMinSize(child, iAxis);
            preferred.y = LayoutUtility.GetPreferredSize(child, iAxis);
            flexible.y = LayoutUtility.GetFlexibleSize(child, iAxis);
        }
        
        Vector2 scale = child.localScale;   // account for scale

        // Sizes are multiplied by localScale: a child with sizeDelta (100, 40) at scale (0.5, 0.5)
        // counts as (50, 20).
        min = Vector2.Scale(min, scale);
        preferred = Vector2.Scale(preferred, scale);
        flexible = Vector2.Scale(flexible, scale);
    }

    public override void SetLayoutHorizontal()
    {
        SetCellsAlongAxis(0);
    }

    public override void SetLayoutVertical()
    {
        SetCellsAlongAxis(1);
    }

    void SetCellsAlongAxis(int iAxis)
    {
        // Placement needs at least one child, because VecRequired reads rectChildren[0].
        if (rectChildren.Count == 0)
            return;


        Rect rectPanel = rectTransform.rect;

        Vector2 vecSizePanel = rectPanel.size;
        // The 0.001 keeps a row that exactly fills the inner width from wrapping because of
        // rounding.
        float wPanel = vecSizePanel.x - padding.horizontal + 0.001f;     // tiny fudge for precision error

        // determine placement along secondary axis (vertical) cause we flow horizontally baby!
        Vector2 vecRowRequired = VecRequired(wPanel);
        // The column of childAlignment gives 0 for left, 0.5 for centre and 1 for right. The
        // switch below maps the row of childAlignment the same way: 0 for upper, 0.5 for middle
        // and 1 for lower.
        float fAlignX = 0f;
        switch (childAlignment) {
        case TextAnchor.UpperCenter:
        case TextAnchor.MiddleCenter:
        case TextAnchor.LowerCenter:
            fAlignX = 0.5f; break;
        case TextAnchor.UpperRight:
        case TextAnchor.MiddleRight:
        case TextAnchor.LowerRight:
            fAlignX = 1f; break;
        }
        
        float fAlignY = 0f;
        switch (childAlignment) {
        case TextAnchor.MiddleLeft:
        case TextAnchor.MiddleCenter:
        case TextAnchor.MiddleRight:
            fAlignY = 0.5f; break;
        case TextAnchor.LowerLeft:
        case TextAnchor.LowerCenter:
        case TextAnchor.LowerRight:
            fAlignY = 1f; break;
        }

        // place starting in upper left of panel
        float y = padding.top + fAlignY * (vecSizePanel.y - (vecRowRequired.y + padding.vertical));
        {
            // y above already includes this alignment's share of the spare vertical space.
            // Example: panel height 200, content height 100 and padding 10 at top and bottom.
            // Lower alignment then starts at 10 + 1 × (200 − 120) = 90. x, yRow and iLine track
            // the position inside the current row and which entry of m_aryVecRowSize applies to
            // it.
            float x = 0f;
            float yRow = 0f;
            int iLine = 0;

            for (int iChild = 0; iChild < rectChildren.Count; iChild++)
            {
                RectTransform rt = rectChildren[iChild];

                Rect rect = rt.rect;
                // Width is the child's current rect width in both passes, the same value
                // VecRequired measured.
                Vector2 vecChild = rect.size;

                // place horizontally as it fits across a row
                if (iAxis == 0)
                {
                    // Each row is shifted by its share of the unused width. Centred, a 230-wide
                    // row in a 300-wide inner area starts about 35 past padding.left.
                    float xChild = x + padding.left + fAlignX * (wPanel - m_aryVecRowSize[iLine].x);
                    SetChildAlongAxis(rectChildren[iChild], 0, xChild, vecChild.x);
                }
                else
                {
                    // The height pass sizes each child to its preferred height. It then splits the
                    // spare height of a taller row by fAlignY.
                    vecChild.y = LayoutUtility.GetPreferredSize(rt, iAxis);

                    // vertically aligned within the row
                    float yChild = y + (m_aryVecRowSize[iLine].y - vecChild.y) * fAlignY;
                    SetChildAlongAxis(rectChildren[iChild], 1, yChild, vecChild.y);
                }

                // prepare for next iteration
                x += vecChild.x + spacing.x;
                // yRow tracks the tallest child of the current row, so y can step down by that
                // amount when the row ends.
                if (vecChild.y > yRow)
                    yRow = vecChild.y;
                
                // see if it'll go on next row
                if (iChild < rectChildren.Count - 1)
                {
                    // x already holds this child's trailing spacing, so x + next width equals
                    // VecRequired's test x + width + spacing. Rows therefore break at the same
                    // children, and iLine stays in step with m_aryVecRowSize.
                    float x2 = x;
                    rect = rectChildren[iChild + 1].rect;
                    if (x2 + rect.width > wPanel)
                    {
                        x = 0;
                        y += yRow + spacing.y;
                        yRow = 0;
                        iLine ++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Measures rows from the children's current rect sizes under the given width, storing each
    /// row's width and tallest height in m_aryVecRowSize. Returns the widest row and the summed row
    /// heights, with spacing.y between rows and no padding.
    /// </summary>
    Vector2 VecRequired(float wMax)
    {
        m_aryVecRowSize = new List<Vector2>();
        Vector2 vecMin = rectChildren[0].rect.size;

        float x = vecMin.x;
        float yRow = vecMin.y;
        Vector2 vecSumMax = Vector2.zero;

        for (int iChild = 1; iChild < rectChildren.Count; iChild++)
        {
            RectTransform rt = rectChildren[iChild];
            Vector2 childRectSize = rt.rect.size;

            // update current row
            if (x + childRectSize.x + spacing.x > wMax)
            {
                m_aryVecRowSize.Add(new Vector2(x, yRow));
                vecSumMax.x = Mathf.Max(vecSumMax.x, x);
                if (vecSumMax.y > 0)
                    vecSumMax.y += spacing.y;
                vecSumMax.y += yRow;

                x = childRectSize.x;
                yRow = childRectSize.y;
            }
            else
            {
                x += childRectSize.x + spacing.x;
                yRow = Mathf.Max(yRow, childRectSize.y);
            }
        }   // foreach child
        // The last row is recorded after the loop, so the list holds one entry per row and is
        // never empty.
        m_aryVecRowSize.Add(new Vector2(x, yRow));
        vecSumMax.x = Mathf.Max(vecSumMax.x, x);
        if (vecSumMax.y > 0)
            vecSumMax.y += spacing.y;
        vecSumMax.y += yRow;

        return vecSumMax;
    }
}
