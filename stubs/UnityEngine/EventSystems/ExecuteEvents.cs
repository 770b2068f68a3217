// Stand-in for UnityEngine.EventSystems.ExecuteEvents: delivers an event to the components of an
// object that implement the handler interface, as the engine's event system does.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		public static T ValidateEventData<T>(BaseEventData data) where T : class
		{
			if ((data as T) == null)
				throw new System.ArgumentException(string.Format("Invalid type: {0} passed to event expecting {1}", data.GetType(), typeof(T)));
			return data as T;
		}

		/// <summary>
		/// Only these six functors exist here, so IPointerExitHandler, IDragHandler and the others
		/// have none; Unity also has pointerExitHandler, dragHandler, scrollHandler and the like.
		/// </summary>
		public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
		public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
		public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
		public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
		public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
		public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);

		// the handlers on go: its components that implement T and are active and enabled
		static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
		{
			var aryHandler = new List<T>();
			if (go == null || !go.activeInHierarchy)
				return aryHandler;
			foreach (Component comp in go.GetComponents<Component>())
			{
				if (!(comp is T))
					continue;
				var beh = comp as Behaviour;
				if (beh != null && !beh.isActiveAndEnabled)
					continue;
				aryHandler.Add((T)(object)comp);
			}
			return aryHandler;
		}

		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			// Unity wraps each handler call, logs any exception and goes on to the next handler;
			// this stub does not, so one throwing handler stops the rest.
			List<T> aryHandler = Handlers<T>(target);
			// a handler's exception is not caught, so a run or a test sees it
			foreach (T handler in aryHandler)
				functor(handler, eventData);
			return aryHandler.Count > 0;
		}

		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
		{
			for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
			{
				if (Execute(t.gameObject, eventData, callbackFunction))
					return t.gameObject;
			}
			return null;
		}

		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
		{
			return Handlers<T>(go).Count > 0;
		}

		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
			{
				if (CanHandleEvent<T>(t.gameObject))
					return t.gameObject;
			}
			return null;
		}
	}
}
