// Test- and host-facing calls of the event system stand-in: a click as the engine's input module
// would deliver it when the pointer presses and releases over an object, and typed characters,
// which go to the selected input field as the engine's keyboard events do.
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
	public static class StandIn
	{
		// Enter (to go and each of its parents), then down, up and click through ExecuteHierarchy,
		// as the input module sends them; the press also moves the selection as a real press does.
		// The pointer stays over go afterwards: no exit is sent.
		public static void Click(GameObject go)
		{
			Click(go, Vector2.zero, null);
		}

		// the same, at a screen position seen through cam (null for an overlay canvas)
		public static void Click(GameObject go, Vector2 position, Camera cam)
		{
			Press(go, position, cam);
			Release();
		}

		static PointerEventData s_ped;
		static GameObject s_goPointer;

		// The pointer goes down over go at a screen position and stays down until Release, as a
		// press held across frames: enter and down now, up and click at Release.
		public static void Press(GameObject go, Vector2 position, Camera cam)
		{
			EventSystem es = EventSystem.current;
			var ped = new PointerEventData();
			ped.button = PointerEventData.InputButton.Left;
			ped.position = position;
			ped.pressEventCamera = cam;

			for (Transform t = go.transform; t != null; t = t.parent)
				ExecuteEvents.Execute(t.gameObject, ped, ExecuteEvents.pointerEnterHandler);

			GameObject goSelect = ExecuteEvents.GetEventHandler<ISelectHandler>(go);
			if (goSelect != es.currentSelectedGameObject)
				es.SetSelectedGameObject(null, ped);
			GameObject goPress = ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerDownHandler);
			if (goPress == null)
				goPress = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
			ped.pointerPress = goPress;
			s_ped = ped;
			s_goPointer = go;
		}

		public static void Release()
		{
			PointerEventData ped = s_ped;
			s_ped = null;
			ExecuteEvents.Execute(ped.pointerPress, ped, ExecuteEvents.pointerUpHandler);
			GameObject goClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(s_goPointer);
			if (ped.pointerPress != null && ped.pointerPress == goClick)
				ExecuteEvents.Execute(ped.pointerPress, ped, ExecuteEvents.pointerClickHandler);
			ped.pointerPress = null;
		}

		// The characters go to the input field that has the focus; false when none has.
		public static bool Type(string str)
		{
			GameObject goSelected = EventSystem.current.currentSelectedGameObject;
			InputField inf = goSelected != null ? goSelected.GetComponent<InputField>() : null;
			if (inf == null || !inf.isFocused)
				return false;
			foreach (char ch in str)
				inf.Append(ch);
			return true;
		}
	}
}
