// Stand-in for UnityEngine.EventSystems.EventSystem: holds the selected object and sends
// OnSelect/OnDeselect as the selection moves; no input module or raycaster runs, so nothing is
// ever under the pointer.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> s_aryEventSystem = new List<EventSystem>();

		GameObject m_CurrentSelected;
		bool m_SelectionGuard;

		// the enabled one, without making one
		internal static EventSystem existing
		{
			get { return s_aryEventSystem.Count > 0 ? s_aryEventSystem[0] : null; }
		}

		// A scene always has one; when none is enabled, one is made as the scene's would be.
		public static EventSystem current
		{
			get
			{
				if (s_aryEventSystem.Count > 0)
					return s_aryEventSystem[0];
				var go = new GameObject("EventSystem");
				EventSystem es = go.AddComponent<EventSystem>();
				if (!s_aryEventSystem.Contains(es))
					s_aryEventSystem.Insert(0, es);
				return es;
			}
		}

		public int pixelDragThreshold { get; set; } = 10;
		public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }
		public bool alreadySelecting { get { return m_SelectionGuard; } }

		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			if (m_SelectionGuard)
			{
				Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
				return;
			}

			m_SelectionGuard = true;
			if (selected == m_CurrentSelected)
			{
				m_SelectionGuard = false;
				return;
			}

			ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
			m_CurrentSelected = selected;
			ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
			m_SelectionGuard = false;
		}

		public void SetSelectedGameObject(GameObject selected)
		{
			SetSelectedGameObject(selected, new BaseEventData());
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (!s_aryEventSystem.Contains(this))
				s_aryEventSystem.Add(this);
		}

		protected override void OnDisable()
		{
			s_aryEventSystem.Remove(this);
			base.OnDisable();
		}
	}
}
