// Stand-in for the event data of UnityEngine.EventSystems: plain bags of what an event carries.
namespace UnityEngine.EventSystems
{
	public enum MoveDirection
	{
		Left,
		Up,
		Right,
		Down,
		None
	}

	public abstract class AbstractEventData
	{
		protected bool m_Used;

		public virtual void Use() { m_Used = true; }
		public virtual bool used { get { return m_Used; } }
	}

	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem m_EventSystem;

		public BaseEventData(EventSystem eventSystem)
		{
			m_EventSystem = eventSystem;
		}

		public GameObject selectedObject
		{
			get { return m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null; }
			set { if (m_EventSystem != null) m_EventSystem.SetSelectedGameObject(value, this); }
		}
	}

	public class AxisEventData : BaseEventData
	{
		public Vector2 moveVector { get; set; }
		public MoveDirection moveDir { get; set; }

		public AxisEventData(EventSystem eventSystem) : base(eventSystem) {}
	}

	public struct RaycastResult
	{
		public GameObject gameObject;

		public bool isValid { get { return gameObject != null; } }
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton
		{
			Left = 0,
			Right = 1,
			Middle = 2
		}

		public GameObject pointerEnter { get; set; }
		public GameObject lastPress { get; set; }
		public GameObject rawPointerPress { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public bool eligibleForClick { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public int clickCount { get; set; }
		public Vector2 scrollDelta { get; set; }
		public bool dragging { get; set; }
		public InputButton button { get; set; }

		GameObject m_PointerPress;
		public GameObject pointerPress
		{
			get { return m_PointerPress; }
			set
			{
				if (m_PointerPress == value)
					return;
				lastPress = m_PointerPress;
				m_PointerPress = value;
			}
		}

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) {}
	}
}
