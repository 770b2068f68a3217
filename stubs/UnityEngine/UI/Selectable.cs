// Stand-in for UnityEngine.UI's Selectable, Navigation and ColorBlock: interactable state,
// selection through the EventSystem, navigation (explicit links, or the nearest selectable in the
// direction), and the selection state passed to DoStateTransition. Colour tints draw nothing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[System.Serializable]
	public struct Navigation
	{
		[System.Flags]
		public enum Mode
		{
			None = 0,
			Horizontal = 1,
			Vertical = 2,
			Automatic = 3,
			Explicit = 4
		}

		public Mode mode { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }

		public static Navigation defaultNavigation
		{
			get { return new Navigation { mode = Mode.Automatic }; }
		}
	}

	[System.Serializable]
	public struct ColorBlock
	{
		public Color normalColor { get; set; }
		public Color highlightedColor { get; set; }
		public Color pressedColor { get; set; }
		public Color selectedColor { get; set; }
		public Color disabledColor { get; set; }

		/// <summary>
		/// Unity's default block also sets colorMultiplier to 1 and fadeDuration to 0.1; this stub
		/// has neither field.
		/// </summary>
		public static ColorBlock defaultColorBlock
		{
			get
			{
				return new ColorBlock
				{
					normalColor = new Color(1f, 1f, 1f, 1f),
					highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
					pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
					selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
					disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f)
				};
			}
		}
	}

	/// <summary>
	/// This stub implements no pointer-exit or move handler, so isPointerInside is cleared only by
	/// InstantClearState and arrow-key navigation does not happen by itself; Unity's Selectable
	/// clears it in OnPointerExit and navigates in OnMove.
	/// </summary>
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition
		{
			None,
			ColorTint,
			SpriteSwap,
			Animation
		}

		protected enum SelectionState
		{
			Normal,
			Highlighted,
			Pressed,
			Selected,
			Disabled
		}

		static readonly List<Selectable> s_arySelectable = new List<Selectable>();

		[SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
		[SerializeField] Transition m_Transition = Transition.ColorTint;
		[SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
		[SerializeField] Graphic m_TargetGraphic;
		[SerializeField] bool m_Interactable = true;

		bool isPointerInside { get; set; }
		bool isPointerDown { get; set; }
		bool hasSelection { get; set; }

		public Navigation navigation
		{
			get { return m_Navigation; }
			set { m_Navigation = value; }
		}

		public Transition transition
		{
			get { return m_Transition; }
			set { m_Transition = value; }
		}

		public ColorBlock colors
		{
			get { return m_Colors; }
			set { m_Colors = value; }
		}

		public Graphic targetGraphic
		{
			get { return m_TargetGraphic; }
			set { m_TargetGraphic = value; }
		}

		public Image image
		{
			get { return m_TargetGraphic as Image; }
			set { m_TargetGraphic = value; }
		}

		public bool interactable
		{
			get { return m_Interactable; }
			set
			{
				if (m_Interactable == value)
					return;
				m_Interactable = value;
				EventSystem es = EventSystem.existing;
				if (!m_Interactable && es != null && es.currentSelectedGameObject == gameObject)
					es.SetSelectedGameObject(null);
				OnSetProperty();
			}
		}

		// false as well when an enabled CanvasGroup above says so
		public virtual bool IsInteractable()
		{
			if (!m_Interactable)
				return false;
			// The walk runs on every call and goes up to the root; Unity caches the result when a
			// canvas group changes and stops climbing at a group with ignoreParentGroups set.
			for (Transform t = transform; t != null; t = t.parent)
			{
				foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
				{
					if (!group.enabled)
						continue;
					if (!group.interactable)
						return false;
				}
			}
			return true;
		}

		protected SelectionState currentSelectionState
		{
			get
			{
				if (!IsInteractable())
					return SelectionState.Disabled;
				if (isPointerDown)
					return SelectionState.Pressed;
				if (hasSelection)
					return SelectionState.Selected;
				if (isPointerInside)
					return SelectionState.Highlighted;
				return SelectionState.Normal;
			}
		}

		protected override void Awake()
		{
			if (m_TargetGraphic == null)
				m_TargetGraphic = GetComponent<Graphic>();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (!s_arySelectable.Contains(this))
				s_arySelectable.Add(this);
			isPointerDown = false;
			EventSystem es = EventSystem.existing;
			hasSelection = es != null && es.currentSelectedGameObject == gameObject;
			DoStateTransition(currentSelectionState, true);
		}

		protected override void OnDisable()
		{
			s_arySelectable.Remove(this);
			InstantClearState();
			base.OnDisable();
		}

		protected virtual void InstantClearState()
		{
			isPointerInside = false;
			isPointerDown = false;
			hasSelection = false;
			DoStateTransition(SelectionState.Normal, true);
		}

		void OnSetProperty()
		{
			DoStateTransition(currentSelectionState, false);
		}

		protected void EvaluateAndTransitionToSelectionState()
		{
			if (!IsActive() || !IsInteractable())
				return;
			DoStateTransition(currentSelectionState, false);
		}

		// the engine tints or swaps the target graphic here; nothing is drawn, so the base does
		// nothing
		protected virtual void DoStateTransition(SelectionState state, bool instant) {}

		public virtual void Select()
		{
			EventSystem es = EventSystem.current;
			if (es == null || es.alreadySelecting)
				return;
			es.SetSelectedGameObject(gameObject);
		}

		Selectable FindExplicitOrNearest(Selectable selExplicit, Vector3 dir, Navigation.Mode modeAxis)
		{
			if (m_Navigation.mode == Navigation.Mode.Explicit)
				return selExplicit;
			if ((m_Navigation.mode & modeAxis) != 0)
				return FindSelectable(transform.rotation * dir);
			return null;
		}

		// the nearest interactable selectable whose position lies in dir, by the engine's score
		// (alignment over squared distance)
		public Selectable FindSelectable(Vector3 dir)
		{
			dir = dir.normalized;
			// Distances here run between transform positions. Unity measures from the point on
			// this rect's edge in dir to the centre of each other rect.
			Vector3 pos = transform.position;
			float maxScore = float.NegativeInfinity;
			Selectable selBest = null;
			foreach (Selectable sel in s_arySelectable)
			{
				if (sel == this || sel == null || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None)
					continue;
				Vector3 vec = sel.transform.position - pos;
				float dot = Vector3.Dot(dir, vec);
				if (dot <= 0f)
					continue;
				float score = dot / vec.sqrMagnitude;
				if (score > maxScore)
				{
					maxScore = score;
					selBest = sel;
				}
			}
			return selBest;
		}

		public virtual Selectable FindSelectableOnLeft() { return FindExplicitOrNearest(m_Navigation.selectOnLeft, new Vector3(-1f, 0f, 0f), Navigation.Mode.Horizontal); }
		public virtual Selectable FindSelectableOnRight() { return FindExplicitOrNearest(m_Navigation.selectOnRight, new Vector3(1f, 0f, 0f), Navigation.Mode.Horizontal); }
		public virtual Selectable FindSelectableOnUp() { return FindExplicitOrNearest(m_Navigation.selectOnUp, new Vector3(0f, 1f, 0f), Navigation.Mode.Vertical); }
		public virtual Selectable FindSelectableOnDown() { return FindExplicitOrNearest(m_Navigation.selectOnDown, new Vector3(0f, -1f, 0f), Navigation.Mode.Vertical); }

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject, eventData);
			isPointerDown = true;
			EvaluateAndTransitionToSelectionState();
		}

		public virtual void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			isPointerDown = false;
			EvaluateAndTransitionToSelectionState();
		}

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			isPointerInside = true;
			EvaluateAndTransitionToSelectionState();
		}

		public virtual void OnSelect(BaseEventData eventData)
		{
			hasSelection = true;
			EvaluateAndTransitionToSelectionState();
		}

		public virtual void OnDeselect(BaseEventData eventData)
		{
			hasSelection = false;
			EvaluateAndTransitionToSelectionState();
		}
	}
}
