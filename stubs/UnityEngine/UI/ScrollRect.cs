// Stand-in for UnityEngine.UI's ScrollRect: the scroll position is kept as a normalized pair
// (0,1 is the top left); setting it raises onValueChanged. Content is not moved.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{
		[System.Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2> {}

		[SerializeField] RectTransform m_Content;
		[SerializeField] RectTransform m_Viewport;
		[SerializeField] bool m_Horizontal = true;
		[SerializeField] bool m_Vertical = true;
		[SerializeField] float m_ScrollSensitivity = 1f;
		[SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

		Vector2 m_NormalizedPosition = new Vector2(0f, 1f);

		public RectTransform content { get { return m_Content; } set { m_Content = value; } }
		public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
		public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
		public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }
		public float scrollSensitivity { get { return m_ScrollSensitivity; } set { m_ScrollSensitivity = value; } }
		public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

		public Vector2 normalizedPosition
		{
			get { return m_NormalizedPosition; }
			set
			{
				// as in Unity, a NaN (content that fits, divided by no scrollable length) moves nothing
				var pos = new Vector2(float.IsNaN(value.x) ? m_NormalizedPosition.x : Mathf.Clamp01(value.x),
					float.IsNaN(value.y) ? m_NormalizedPosition.y : Mathf.Clamp01(value.y));
				if (pos == m_NormalizedPosition)
					return;
				m_NormalizedPosition = pos;
				m_OnValueChanged.Invoke(pos);
			}
		}

		public float verticalNormalizedPosition
		{
			get { return m_NormalizedPosition.y; }
			set { normalizedPosition = new Vector2(m_NormalizedPosition.x, value); }
		}
	}
}
