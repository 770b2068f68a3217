// Stand-in for UnityEngine's Canvas, CanvasGroup and CanvasRenderer: the settings are kept, nothing
// is drawn or sorted.
namespace UnityEngine
{
	public enum RenderMode
	{
		ScreenSpaceOverlay = 0,
		ScreenSpaceCamera = 1,
		WorldSpace = 2
	}

	public class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public float planeDistance { get; set; } = 100f;
		public float scaleFactor { get; set; } = 1f;
		public float referencePixelsPerUnit { get; set; } = 100f;
		public bool overrideSorting { get; set; }
		public int sortingOrder { get; set; }
		public int sortingLayerID { get; set; }
		public string sortingLayerName { get; set; } = "Default";

		// the nearest enabled Canvas above this one, if any
		Canvas parentCanvas
		{
			get
			{
				for (Transform t = transform.parent; t != null; t = t.parent)
				{
					Canvas canvas = t.GetComponent<Canvas>();
					if (canvas != null && canvas.enabled)
						return canvas;
				}
				return null;
			}
		}

		public bool isRootCanvas { get { return parentCanvas == null; } }

		public Canvas rootCanvas
		{
			get
			{
				Canvas canvas = this;
				for (Canvas canvasUp = parentCanvas; canvasUp != null; canvasUp = canvasUp.parentCanvas)
					canvas = canvasUp;
				return canvas;
			}
		}

		// the engine lays out and batches canvases here; nothing to do
		public static void ForceUpdateCanvases() {}
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
	}

	public class CanvasRenderer : Component
	{
	}
}
