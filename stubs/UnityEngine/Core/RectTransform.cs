// Stand-in for UnityEngine's RectTransform: anchors, pivot, size delta and anchored position kept
// as the engine keeps them; rect and local position follow from them and the parent's rect.
// No layout runs.
namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis
		{
			Horizontal = 0,
			Vertical = 1,
		}

		Vector2 m_vecAnchorMin = new Vector2(0.5f, 0.5f);
		Vector2 m_vecAnchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_vecAnchored = Vector2.zero;
		Vector2 m_vecSizeDelta = new Vector2(100, 100);
		Vector2 m_vecPivot = new Vector2(0.5f, 0.5f);

		internal override void CopyFrom(Transform trans)
		{
			base.CopyFrom(trans);
			RectTransform rt = trans as RectTransform;
			if (rt == null)
			{
				m_vecAnchored = new Vector2(trans.m_vecLocalPos.x, trans.m_vecLocalPos.y);
				return;
			}
			m_vecAnchorMin = rt.m_vecAnchorMin;
			m_vecAnchorMax = rt.m_vecAnchorMax;
			m_vecAnchored = rt.m_vecAnchored;
			m_vecSizeDelta = rt.m_vecSizeDelta;
			m_vecPivot = rt.m_vecPivot;
		}

		Vector2 ParentSize()
		{
			RectTransform rtParent = m_transParent as RectTransform;
			if (rtParent == null)
				return Vector2.zero;
			Rect rc = rtParent.rect;
			return new Vector2(rc.width, rc.height);
		}

		// where the pivot sits, in the parent's space, when anchoredPosition is zero
		Vector2 AnchorReference()
		{
			RectTransform rtParent = m_transParent as RectTransform;
			if (rtParent == null)
				return Vector2.zero;
			Rect rc = rtParent.rect;
			float x = m_vecAnchorMin.x + (m_vecAnchorMax.x - m_vecAnchorMin.x) * m_vecPivot.x;
			float y = m_vecAnchorMin.y + (m_vecAnchorMax.y - m_vecAnchorMin.y) * m_vecPivot.y;
			return new Vector2(rc.x + rc.width * x, rc.y + rc.height * y);
		}

		public override Vector3 localPosition
		{
			get
			{
				Vector2 vecRef = AnchorReference();
				return new Vector3(vecRef.x + m_vecAnchored.x, vecRef.y + m_vecAnchored.y, m_vecLocalPos.z);
			}
			set
			{
				Vector2 vecRef = AnchorReference();
				m_vecAnchored = new Vector2(value.x - vecRef.x, value.y - vecRef.y);
				m_vecLocalPos.z = value.z;
			}
		}

		public Rect rect
		{
			get
			{
				Vector2 vecParent = ParentSize();
				float dx = vecParent.x * (m_vecAnchorMax.x - m_vecAnchorMin.x) + m_vecSizeDelta.x;
				float dy = vecParent.y * (m_vecAnchorMax.y - m_vecAnchorMin.y) + m_vecSizeDelta.y;
				return new Rect(-m_vecPivot.x * dx, -m_vecPivot.y * dy, dx, dy);
			}
		}

		public Vector2 anchorMin
		{
			get { return m_vecAnchorMin; }
			set { m_vecAnchorMin = value; }
		}

		public Vector2 anchorMax
		{
			get { return m_vecAnchorMax; }
			set { m_vecAnchorMax = value; }
		}

		public Vector2 anchoredPosition
		{
			get { return m_vecAnchored; }
			set { m_vecAnchored = value; }
		}

		public Vector2 sizeDelta
		{
			get { return m_vecSizeDelta; }
			set { m_vecSizeDelta = value; }
		}

		public Vector2 pivot
		{
			get { return m_vecPivot; }
			set { m_vecPivot = value; }
		}

		public Vector2 offsetMin
		{
			get { return new Vector2(m_vecAnchored.x - m_vecSizeDelta.x * m_vecPivot.x, m_vecAnchored.y - m_vecSizeDelta.y * m_vecPivot.y); }
			set
			{
				Vector2 vecOld = offsetMin;
				float dx = value.x - vecOld.x;
				float dy = value.y - vecOld.y;
				m_vecSizeDelta = new Vector2(m_vecSizeDelta.x - dx, m_vecSizeDelta.y - dy);
				m_vecAnchored = new Vector2(m_vecAnchored.x + dx * (1 - m_vecPivot.x), m_vecAnchored.y + dy * (1 - m_vecPivot.y));
			}
		}

		public Vector2 offsetMax
		{
			get { return new Vector2(m_vecAnchored.x + m_vecSizeDelta.x * (1 - m_vecPivot.x), m_vecAnchored.y + m_vecSizeDelta.y * (1 - m_vecPivot.y)); }
			set
			{
				Vector2 vecOld = offsetMax;
				float dx = value.x - vecOld.x;
				float dy = value.y - vecOld.y;
				m_vecSizeDelta = new Vector2(m_vecSizeDelta.x + dx, m_vecSizeDelta.y + dy);
				m_vecAnchored = new Vector2(m_vecAnchored.x + dx * m_vecPivot.x, m_vecAnchored.y + dy * m_vecPivot.y);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			Vector2 vecParent = ParentSize();
			if (axis == Axis.Horizontal)
				m_vecSizeDelta.x = size - vecParent.x * (m_vecAnchorMax.x - m_vecAnchorMin.x);
			else
				m_vecSizeDelta.y = size - vecParent.y * (m_vecAnchorMax.y - m_vecAnchorMin.y);
		}

		public void ForceUpdateRectTransforms()
		{
		}

		/// <summary>
		/// A null array or one with fewer than four entries throws here; Unity logs an error and
		/// returns without filling it.
		/// </summary>
		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			Rect rc = rect;
			fourCornersArray[0] = new Vector3(rc.xMin, rc.yMin, 0);
			fourCornersArray[1] = new Vector3(rc.xMin, rc.yMax, 0);
			fourCornersArray[2] = new Vector3(rc.xMax, rc.yMax, 0);
			fourCornersArray[3] = new Vector3(rc.xMax, rc.yMin, 0);
		}

		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			GetLocalCorners(fourCornersArray);
			for (int i = 0; i < 4; i++)
				fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
		}
	}

	[System.Flags]
	public enum DrivenTransformProperties
	{
		Scale = 224,
	}

	// The engine uses it to lock edited values in its editor; here it only remembers nothing.
	public struct DrivenRectTransformTracker
	{
		public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties)
		{
		}

		public void Clear()
		{
		}
	}
}
