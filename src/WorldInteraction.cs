using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Invisible full-area graphic that catches pointer input on the world and shares a single static
/// drag state with all readers.
/// </summary>
public class WorldInteraction : Graphic, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IInitializePotentialDragHandler, IDragHandler
{
	static bool s_fPointerDown;
	static Vector2 s_posPointer;

	protected override void Awake()
	{
		base.Awake();

		// safe intervention
		SWOLE.onFocus -= OnFocusChanged;
		SWOLE.onFocus += OnFocusChanged;
	}

	void OnFocusChanged(bool fFocused)
	{
		// safeguard against focus lost but no up event
		if (!fFocused)
		{
			s_fPointerDown = false;
		}
	}

	public static bool isDragging { get { return Controls.allowPlayerKeys && s_fPointerDown; } }
	public static Vector2 dragPosition { get { return s_posPointer; } }
	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();
	}

	void UpdatePointer(PointerEventData ptr)
	{
		// Ignored without focus so a click that refocuses the window does not start a drag.
		if (!SWOLE.hasFocus)
		{
			return;
		}
		if (ptr.button != PointerEventData.InputButton.Left)
		{
			return;
		}

		// NOTE : we are using left button BECAUSE the gamepad acts like the left button

		// mark ourselves as pressed and store the current pointer position in world space
		s_fPointerDown = true;
		s_posPointer = UpRender.PosConvertPointerWorld(ptr.position);
	}

	public void OnPointerDown(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}

	public void OnPointerUp(PointerEventData ptr)
	{
		// we never update mouse position on releases
		s_fPointerDown = false;
	}

	public void OnBeginDrag(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}

	public void OnInitializePotentialDrag(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}

	public void OnDrag(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}
}
