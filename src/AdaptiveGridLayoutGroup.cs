using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grid whose cell size is worked out from the parent rect, between minCellSize and maxCellSize per
/// axis.
/// </summary>
public class AdaptiveGridLayoutGroup : GridLayoutGroup {
	public Vector2 minCellSize = new Vector2(10, 10);
	public Vector2 maxCellSize = new Vector2(20, 20);
	public bool useFixedAspectRatio;
	public float fixedAspectRatio = 1;

	public override void CalculateLayoutInputHorizontal() {
		// KLUDGE since Unity currently calls this multiple times per layout operation, the actual cell size by this point
		// has already been calculated against its final parent width.  When that happens, the grid miscalculates due to the
		// new cell size having constant size.  This makes it so GridLayoutGroup's cell size equation works against a known
		// foundation per cell - namely, one cell filling the entire parent width.  The actual cell size is calculated within our
		// overridden SetLayoutHorizontal and derive from the parent width now pushed to its extremes.

		if (constraint == Constraint.FixedColumnCount || constraint == Constraint.FixedRowCount) {
			// The real cell size is restored straight after, so only the base input sees the 1x1
			// size.
			var cellSize = this.cellSize;
			this.cellSize = Vector2.one;
			base.CalculateLayoutInputHorizontal();
			this.cellSize = cellSize;
		}
		else {
			base.CalculateLayoutInputHorizontal();
		}
	}

	public override void SetLayoutHorizontal() {
		UpdateLayoutPropertiesOnAxis(0);
		base.SetLayoutHorizontal();
	}

	public override void SetLayoutVertical() {
		if (useFixedAspectRatio) {
			// The height is at least 1, and the max is never below the min.
			float minCellSizeY = Mathf.Max(1, minCellSize.y);
			float maxCellSizeY = Mathf.Max(minCellSizeY, maxCellSize.y);
			var cellSize = this.cellSize;
			// For example, a width of 40 with an aspect ratio of 0.5 gives a height of 20 before
			// the clamp.
			cellSize.y = Mathf.Clamp(cellSize.x * fixedAspectRatio, minCellSizeY, maxCellSizeY);
			this.cellSize = cellSize;
		}
		else {
			UpdateLayoutPropertiesOnAxis(1);
		}

		base.SetLayoutVertical();
	}

	void UpdateLayoutPropertiesOnAxis(int iAxis) {
		// convert parent size into available pixels in the axis
		float rectSize = (transform as RectTransform).rect.size[iAxis] - (iAxis == 0 ? this.padding.horizontal : this.padding.vertical);

		// determine the min/max pixel sizes along the axis
		float minSize = Mathf.Max(1, minCellSize[iAxis]);
		// A max below the min is raised to the min, so the clamp range is always valid.
		float maxSize = Mathf.Max(minSize, maxCellSize[iAxis]);

		// determine the spacing between cells along the axis
		float spacing = this.spacing[iAxis];

		// determine the estimate cell size
		float cellSize;
		if (iAxis == 0 && constraint == Constraint.FixedColumnCount || iAxis == 1 && constraint == Constraint.FixedRowCount) {
			// if the axis has a fixed count, just divvy up the axis evenly against that count
			cellSize = (rectSize + spacing) / constraintCount - spacing;
		}
		else {
			// otherwise resolve the cell size against valid values within the min/max bounds
			int cp1 = Mathf.Clamp(Mathf.FloorToInt((rectSize + spacing) / (minSize + spacing)), 1, rectChildren.Count);
			int cp2 = Mathf.Clamp(Mathf.CeilToInt((rectSize + spacing) / (maxSize + spacing)), 1, rectChildren.Count);
			float cp2_sizeQuote = (rectSize + spacing) / cp2 - spacing;
			cellSize = (((rectSize + spacing) / cp1 - spacing + cp2_sizeQuote) * 0.5f);
		}

		// snap to pixel boundaries, or else UI will paint misalignment on edges
		cellSize = Mathf.Clamp(Mathf.RoundToInt(cellSize), minSize, maxSize);

		// change the estimated pixel outcome becomes our actual value
		var vecCellSize = this.cellSize;
		// Only the given axis is changed, and the other keeps its current value.
		vecCellSize[iAxis] = cellSize;
		this.cellSize = vecCellSize;
	}
}
