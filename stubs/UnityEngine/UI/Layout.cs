// Stand-in for UnityEngine.UI's layout: layout elements, groups and fitters keep their settings,
// and the protected helpers the subclasses use work. A group whose children change is laid out at
// the end of the frame, as the engine does before it draws the canvases; the grid places its cells,
// the horizontal and vertical groups their children (padding, spacing, alignment, child size
// control and force expand; child scale is not counted).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public interface ILayoutElement
	{
		void CalculateLayoutInputHorizontal();
		void CalculateLayoutInputVertical();
		float minWidth { get; }
		float preferredWidth { get; }
		float flexibleWidth { get; }
		float minHeight { get; }
		float preferredHeight { get; }
		float flexibleHeight { get; }
		int layoutPriority { get; }
	}

	public interface ILayoutController
	{
		void SetLayoutHorizontal();
		void SetLayoutVertical();
	}

	public interface ILayoutSelfController : ILayoutController {}

	public static class LayoutRebuilder
	{
		static List<RectTransform> s_rgrtDirty = new List<RectTransform>();

		// the inputs from the leaves up, then the groups from the root down, an axis at a time
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
			if (layoutRoot == null)
				return;
			// Only LayoutGroup components take part here; the engine's rebuild also calls the
			// other layout elements and controllers under the root, such as LayoutElement,
			// ContentSizeFitter and AspectRatioFitter.
			LayoutGroup[] rglg = layoutRoot.GetComponentsInChildren<LayoutGroup>();
			for (int i = rglg.Length - 1; i >= 0; i--)
				rglg[i].CalculateLayoutInputHorizontal();
			foreach (LayoutGroup lg in rglg)
				lg.SetLayoutHorizontal();
			for (int i = rglg.Length - 1; i >= 0; i--)
				rglg[i].CalculateLayoutInputVertical();
			foreach (LayoutGroup lg in rglg)
				lg.SetLayoutVertical();
		}

		/// <summary>
		/// The engine climbs from this rect to the topmost parent that has a layout group and marks
		/// that one; this stub marks only the rect given, so a change in a nested group does not
		/// lay out the groups above it.
		/// </summary>
		public static void MarkLayoutForRebuild(RectTransform rect)
		{
			if (rect != null && !s_rgrtDirty.Contains(rect))
				s_rgrtDirty.Add(rect);
		}

		// at the end of the frame: the marked layouts that are still live
		internal static void RebuildMarked()
		{
			RectTransform[] rgrt = s_rgrtDirty.ToArray();
			s_rgrtDirty.Clear();
			foreach (RectTransform rt in rgrt)
			{
				if (rt != null && rt.gameObject.activeInHierarchy)
					ForceRebuildLayoutImmediate(rt);
			}
		}
	}

	public static class CanvasUpdateRegistry
	{
		public static bool IsRebuildingLayout()
		{
			// This is always false here, even while RebuildMarked runs; the engine returns true
			// during its layout pass.
			return false;
		}
	}

	// what the layout elements on a rect ask for: the highest priority answer that is set
	public static class LayoutUtility
	{
		static float GetLayoutProperty(RectTransform rect, System.Func<ILayoutElement, float> property, float defaultValue)
		{
			if (rect == null)
				return 0f;
			float value = defaultValue;
			int maxPriority = int.MinValue;
			foreach (Component comp in rect.GetComponents<Component>())
			{
				var layoutComp = comp as ILayoutElement;
				if (layoutComp == null)
					continue;
				var beh = comp as Behaviour;
				if (beh != null && !beh.isActiveAndEnabled)
					continue;
				int priority = layoutComp.layoutPriority;
				if (priority < maxPriority)
					continue;
				float prop = property(layoutComp);
				if (prop < 0f)
					continue;
				if (priority > maxPriority)
				{
					value = prop;
					maxPriority = priority;
				}
				else if (prop > value)
				{
					value = prop;
				}
			}
			return value;
		}

		public static float GetMinSize(RectTransform rect, int axis)
		{
			return axis == 0 ? GetLayoutProperty(rect, e => e.minWidth, 0f) : GetLayoutProperty(rect, e => e.minHeight, 0f);
		}

		public static float GetPreferredSize(RectTransform rect, int axis)
		{
			if (axis == 0)
				return Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
			return Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
		}

		public static float GetFlexibleSize(RectTransform rect, int axis)
		{
			return axis == 0 ? GetLayoutProperty(rect, e => e.flexibleWidth, 0f) : GetLayoutProperty(rect, e => e.flexibleHeight, 0f);
		}
	}

	[RequireComponent(typeof(RectTransform))]
	public class LayoutElement : UIBehaviour, ILayoutElement
	{
		[SerializeField] float m_MinWidth = -1f;
		[SerializeField] float m_MinHeight = -1f;
		[SerializeField] float m_PreferredWidth = -1f;
		[SerializeField] float m_PreferredHeight = -1f;
		[SerializeField] float m_FlexibleWidth = -1f;
		[SerializeField] float m_FlexibleHeight = -1f;
		[SerializeField] int m_LayoutPriority = 1;

		/// <summary>
		/// Unlike the engine's LayoutElement, these setters mark no layout for rebuild, so a change
		/// shows only after some other rebuild.
		/// </summary>
		public virtual float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; } }
		public virtual float minHeight { get { return m_MinHeight; } set { m_MinHeight = value; } }
		public virtual float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; } }
		public virtual float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; } }
		public virtual float flexibleWidth { get { return m_FlexibleWidth; } set { m_FlexibleWidth = value; } }
		public virtual float flexibleHeight { get { return m_FlexibleHeight; } set { m_FlexibleHeight = value; } }
		public virtual int layoutPriority { get { return m_LayoutPriority; } set { m_LayoutPriority = value; } }

		public virtual void CalculateLayoutInputHorizontal() {}
		public virtual void CalculateLayoutInputVertical() {}
	}

	[RequireComponent(typeof(RectTransform))]
	public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
	{
		[SerializeField] protected RectOffset m_Padding = new RectOffset();
		[SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

		readonly List<RectTransform> m_RectChildren = new List<RectTransform>();
		Vector2 m_TotalMinSize = Vector2.zero;
		Vector2 m_TotalPreferredSize = Vector2.zero;
		Vector2 m_TotalFlexibleSize = Vector2.zero;

		public RectOffset padding { get { return m_Padding; } set { SetProperty(ref m_Padding, value); } }
		public TextAnchor childAlignment { get { return m_ChildAlignment; } set { SetProperty(ref m_ChildAlignment, value); } }

		protected RectTransform rectTransform { get { return transform as RectTransform; } }
		protected List<RectTransform> rectChildren { get { return m_RectChildren; } }

		// the active children that take part in layout (nothing here ignores layout)
		public virtual void CalculateLayoutInputHorizontal()
		{
			m_RectChildren.Clear();
			foreach (Transform child in rectTransform)
			{
				var rect = child as RectTransform;
				if (rect != null && rect.gameObject.activeInHierarchy)
					m_RectChildren.Add(rect);
			}
		}

		public abstract void CalculateLayoutInputVertical();
		public abstract void SetLayoutHorizontal();
		public abstract void SetLayoutVertical();

		public virtual float minWidth { get { return m_TotalMinSize.x; } }
		public virtual float preferredWidth { get { return m_TotalPreferredSize.x; } }
		public virtual float flexibleWidth { get { return m_TotalFlexibleSize.x; } }
		public virtual float minHeight { get { return m_TotalMinSize.y; } }
		public virtual float preferredHeight { get { return m_TotalPreferredSize.y; } }
		public virtual float flexibleHeight { get { return m_TotalFlexibleSize.y; } }
		public virtual int layoutPriority { get { return 0; } }

		protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
		{
			if (axis == 0)
			{
				m_TotalMinSize.x = totalMin;
				m_TotalPreferredSize.x = totalPreferred;
				m_TotalFlexibleSize.x = totalFlexible;
			}
			else
			{
				m_TotalMinSize.y = totalMin;
				m_TotalPreferredSize.y = totalPreferred;
				m_TotalFlexibleSize.y = totalFlexible;
			}
		}

		// places the child from the top left of this rect: pos from the edge, size along the axis
		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
		{
			if (rect == null)
				return;
			rect.anchorMin = new Vector2(0f, 1f);
			rect.anchorMax = new Vector2(0f, 1f);
			Vector2 sizeDelta = rect.sizeDelta;
			Vector2 anchoredPosition = rect.anchoredPosition;
			if (axis == 0)
			{
				sizeDelta.x = size;
				anchoredPosition.x = pos + size * rect.pivot.x;
			}
			else
			{
				sizeDelta.y = size;
				anchoredPosition.y = -pos - size * (1f - rect.pivot.y);
			}
			rect.sizeDelta = sizeDelta;
			rect.anchoredPosition = anchoredPosition;
		}

		protected void SetProperty<T>(ref T currentValue, T newValue)
		{
			if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue)))
				return;
			currentValue = newValue;
			SetDirty();
		}

		protected void SetDirty()
		{
			// The engine skips this while the group is not active and defers it while a layout
			// rebuild runs; this stub marks the rect every time.
			LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetDirty();
		}

		protected virtual void OnTransformChildrenChanged()
		{
			SetDirty();
		}
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		[SerializeField] protected float m_Spacing;
		[SerializeField] protected bool m_ChildForceExpandWidth = true;
		[SerializeField] protected bool m_ChildForceExpandHeight = true;
		[SerializeField] protected bool m_ChildControlWidth = true;
		[SerializeField] protected bool m_ChildControlHeight = true;
		[SerializeField] protected bool m_ChildScaleWidth;
		[SerializeField] protected bool m_ChildScaleHeight;

		public float spacing { get { return m_Spacing; } set { SetProperty(ref m_Spacing, value); } }
		public bool childForceExpandWidth { get { return m_ChildForceExpandWidth; } set { SetProperty(ref m_ChildForceExpandWidth, value); } }
		public bool childForceExpandHeight { get { return m_ChildForceExpandHeight; } set { SetProperty(ref m_ChildForceExpandHeight, value); } }
		public bool childControlWidth { get { return m_ChildControlWidth; } set { SetProperty(ref m_ChildControlWidth, value); } }
		public bool childControlHeight { get { return m_ChildControlHeight; } set { SetProperty(ref m_ChildControlHeight, value); } }
		public bool childScaleWidth { get { return m_ChildScaleWidth; } set { SetProperty(ref m_ChildScaleWidth, value); } }
		public bool childScaleHeight { get { return m_ChildScaleHeight; } set { SetProperty(ref m_ChildScaleHeight, value); } }

		bool fVertical { get { return this is VerticalLayoutGroup; } }

		public override void CalculateLayoutInputHorizontal()
		{
			base.CalculateLayoutInputHorizontal();
			CalcAlongAxis(0);
		}

		public override void CalculateLayoutInputVertical() { CalcAlongAxis(1); }
		public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0); }
		public override void SetLayoutVertical() { SetChildrenAlongAxis(1); }

		// A child's sizes on the axis: its own size when the group does not control it, else what
		// its layout elements ask for; force expand makes it at least 1 flexible.
		void GetChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
		{
			if (!(axis == 0 ? m_ChildControlWidth : m_ChildControlHeight))
			{
				min = preferred = child.sizeDelta[axis];
				flexible = 0f;
			}
			else
			{
				min = LayoutUtility.GetMinSize(child, axis);
				preferred = LayoutUtility.GetPreferredSize(child, axis);
				flexible = LayoutUtility.GetFlexibleSize(child, axis);
			}
			if (axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight)
				flexible = Mathf.Max(flexible, 1f);
		}

		// The group's sizes: along its direction the children's sizes and the spacing between them
		// add up, across it the largest child counts; the padding is added.
		void CalcAlongAxis(int axis)
		{
			float pad = axis == 0 ? padding.horizontal : padding.vertical;
			bool fAcross = fVertical != (axis == 1);
			float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
			foreach (RectTransform child in rectChildren)
			{
				float min, preferred, flexible;
				GetChildSizes(child, axis, out min, out preferred, out flexible);
				if (fAcross)
				{
					totalMin = Mathf.Max(totalMin, min + pad);
					totalPreferred = Mathf.Max(totalPreferred, preferred + pad);
					totalFlexible = Mathf.Max(totalFlexible, flexible);
				}
				else
				{
					totalMin += min + m_Spacing;
					totalPreferred += preferred + m_Spacing;
					totalFlexible += flexible;
				}
			}
			if (!fAcross && rectChildren.Count > 0)
			{
				totalMin -= m_Spacing;
				totalPreferred -= m_Spacing;
			}
			SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible, axis);
		}

		// Along its direction the children follow each other from the padding, each between its
		// minimum and preferred size as the group is between its own, and the room past the
		// preferred size goes to them by their flexible sizes (or, with none, the row is aligned
		// in it); across it each child fills the inner size, up to its preferred size unless it is
		// flexible. A child whose size is not controlled keeps it and is aligned in its space.
		void SetChildrenAlongAxis(int axis)
		{
			float size = rectTransform.rect.size[axis];
			float padStart = axis == 0 ? padding.left : padding.top;
			float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
			float alignment = (axis == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * 0.5f;
			bool fControl = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
			float totalMin = axis == 0 ? minWidth : minHeight;
			float totalPreferred = axis == 0 ? preferredWidth : preferredHeight;
			float totalFlexible = axis == 0 ? flexibleWidth : flexibleHeight;
			bool fAcross = fVertical != (axis == 1);
			float pos = padStart;
			float flexibleScale = 0f;
			if (!fAcross && size > totalPreferred)
			{
				if (totalFlexible == 0f)
					pos += (size - totalPreferred) * alignment;
				else
					flexibleScale = (size - totalPreferred) / totalFlexible;
			}
			float lerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0f;
			foreach (RectTransform child in rectChildren)
			{
				float min, preferred, flexible;
				GetChildSizes(child, axis, out min, out preferred, out flexible);
				float space;
				if (fAcross)
				{
					space = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
					pos = padStart + (inner - space) * alignment;
				}
				else
					space = Mathf.Lerp(min, preferred, lerp) + flexible * flexibleScale;
				float sizeChild = fControl ? space : child.sizeDelta[axis];
				SetChildAlongAxis(child, axis, pos + (space - sizeChild) * alignment, sizeChild);
				pos += space + m_Spacing;
			}
		}
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup {}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup {}

	public class GridLayoutGroup : LayoutGroup
	{
		public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

		[SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
		[SerializeField] protected Vector2 m_Spacing = Vector2.zero;
		[SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
		[SerializeField] protected int m_ConstraintCount = 2;

		public Vector2 cellSize { get { return m_CellSize; } set { SetProperty(ref m_CellSize, value); } }
		public Vector2 spacing { get { return m_Spacing; } set { SetProperty(ref m_Spacing, value); } }
		public Constraint constraint { get { return m_Constraint; } set { SetProperty(ref m_Constraint, value); } }
		public int constraintCount { get { return m_ConstraintCount; } set { SetProperty(ref m_ConstraintCount, Mathf.Max(1, value)); } }

		/// <summary>
		/// Unlike the engine's grid, this one reports no sizes: its min, preferred and flexible
		/// sizes stay 0 on both axes, where the engine computes them from the cells, spacing and
		/// padding, with a flexible size of -1.
		/// </summary>
		public override void CalculateLayoutInputVertical() {}
		public override void SetLayoutHorizontal() { SetCellsAlongAxis(0); }
		public override void SetLayoutVertical() { SetCellsAlongAxis(1); }

		// the cells from the upper left corner, a row at a time, as the engine's default grid
		void SetCellsAlongAxis(int axis)
		{
			int cCell = rectChildren.Count;
			if (cCell == 0)
				return;
			Vector2 size = rectTransform.rect.size;
			int cX;
			// With no constraint, the engine puts every cell in one row when cellSize.x +
			// spacing.x is zero or less; this stub has no such check and divides by that sum as it
			// is.
			if (m_Constraint == Constraint.FixedColumnCount)
				cX = m_ConstraintCount;
			else if (m_Constraint == Constraint.FixedRowCount)
				cX = Mathf.CeilToInt(cCell / (float)m_ConstraintCount - 0.001f);
			else
				cX = Mathf.FloorToInt((size.x - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x));
			cX = Mathf.Clamp(cX, 1, cCell);
			int cY = Mathf.CeilToInt(cCell / (float)cX);
			int cAxis = axis == 0 ? cX : cY;
			float required = cAxis * m_CellSize[axis] + (cAxis - 1) * m_Spacing[axis];
			float alignment = (axis == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * 0.5f;
			float start = axis == 0 ? padding.left + (size.x - padding.horizontal - required) * alignment : padding.top + (size.y - padding.vertical - required) * alignment;
			for (int i = 0; i < cCell; i++)
			{
				int iCell = axis == 0 ? i % cX : i / cX;
				SetChildAlongAxis(rectChildren[i], axis, start + (m_CellSize[axis] + m_Spacing[axis]) * iCell, m_CellSize[axis]);
			}
		}
	}

	public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
	{
		[SerializeField] float m_AspectRatio = 1f;

		public float aspectRatio { get { return m_AspectRatio; } set { m_AspectRatio = value; } }

		/// <summary>
		/// Unlike the engine's fitter, nothing here ever resizes the rect; the ratio is only
		/// stored.
		/// </summary>
		public virtual void SetLayoutHorizontal() {}
		public virtual void SetLayoutVertical() {}
	}

	public class CanvasScaler : UIBehaviour
	{
		public float referencePixelsPerUnit { get; set; } = 100f;
	}
}
