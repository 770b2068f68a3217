// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic and VertexHelper: colour, material and
// raycast settings kept; marking the vertices dirty runs their callbacks, but no mesh is built or
// drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	// holds the quads it is given; nothing reads them
	public class VertexHelper
	{
		readonly List<UIVertex> m_aryVert = new List<UIVertex>();

		public void Clear()
		{
			m_aryVert.Clear();
		}

		public void AddUIVertexQuad(UIVertex[] verts)
		{
			for (int i = 0; i < 4; i++)
				m_aryVert.Add(verts[i]);
		}
	}

	[RequireComponent(typeof(RectTransform))]
	[RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour
	{
		[SerializeField] protected Material m_Material;
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] bool m_RaycastTarget = true;

		RectTransform m_RectTransform;
		// an event rather than a delegate, so a copy made by Instantiate does not call back the
		// original's listeners
		UnityEvent m_OnDirtyVertsCallback = new UnityEvent();

		public virtual Color color
		{
			get { return m_Color; }
			set
			{
				if (m_Color == value)
					return;
				m_Color = value;
				SetVerticesDirty();
			}
		}

		public virtual bool raycastTarget
		{
			get { return m_RaycastTarget; }
			set { m_RaycastTarget = value; }
		}

		static Material s_matDefault;

		// as the engine does, a graphic with no material of its own uses the shared default one
		public virtual Material material
		{
			get
			{
				if (m_Material != null)
					return m_Material;
				if (s_matDefault == null)
					s_matDefault = new Material((Shader)null) { name = "Default UI Material" };
				return s_matDefault;
			}
			set
			{
				if (m_Material == value)
					return;
				m_Material = value;
				SetMaterialDirty();
			}
		}

		public RectTransform rectTransform
		{
			get
			{
				if (m_RectTransform == null)
					m_RectTransform = transform as RectTransform;
				return m_RectTransform;
			}
		}

		public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

		public virtual void SetAllDirty()
		{
			SetVerticesDirty();
			SetMaterialDirty();
		}

		public virtual void SetVerticesDirty()
		{
			m_OnDirtyVertsCallback.Invoke();
		}

		// nothing listens for a material change here
		public virtual void SetMaterialDirty() {}

		public void RegisterDirtyVerticesCallback(UnityAction action) { m_OnDirtyVertsCallback.AddListener(action); }

		protected override void OnEnable()
		{
			base.OnEnable();
			SetAllDirty();
		}

		// the engine calls this when it rebuilds the canvas, which never happens here
		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
		}

		public virtual void SetNativeSize() {}

		public Vector2 PixelAdjustPoint(Vector2 point)
		{
			return point;
		}
	}

	public abstract class MaskableGraphic : Graphic
	{
	}
}
