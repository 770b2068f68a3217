// Stand-in for the event data of UnityEngine.EventSystems: plain bags of what an event carries.
namespace UnityEngine.EventSystems
{
	public class BaseEventData
	{
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton
		{
			Left = 0,
			Right = 1,
			Middle = 2
		}

		public Vector2 position { get; set; }
		public Vector2 scrollDelta { get; set; }
		public bool dragging { get; set; }
		public InputButton button { get; set; }
		public GameObject pointerPress { get; set; }
		public Camera pressEventCamera { get; set; }
	}
}
