// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic and VertexHelper: colour, material and
// raycast settings kept; marking dirty runs the dirty callbacks, but no mesh is built or drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class VertexHelper : System.IDisposable
	{
		readonly List<UIVertex> m_aryVert = new List<UIVertex>();
		readonly List<int> m_aryIndex = new List<int>();

		public int currentVertCount { get { return m_aryVert.Count; } }
		public int currentIndexCount { get { return m_aryIndex.Count; } }

		public void Clear()
		{
			m_aryVert.Clear();
			m_aryIndex.Clear();
		}

		public void AddVert(UIVertex v)
		{
			m_aryVert.Add(v);
		}

		public void AddTriangle(int idx0, int idx1, int idx2)
		{
			m_aryIndex.Add(idx0);
			m_aryIndex.Add(idx1);
			m_aryIndex.Add(idx2);
		}

		public void AddUIVertexQuad(UIVertex[] verts)
		{
			int iStart = currentVertCount;
			for (int i = 0; i < 4; i++)
				AddVert(verts[i]);
			AddTriangle(iStart, iStart + 1, iStart + 2);
			AddTriangle(iStart + 2, iStart + 3, iStart);
		}

		public void PopulateUIVertex(ref UIVertex vertex, int i)
		{
			vertex = m_aryVert[i];
		}

		public void SetUIVertex(UIVertex vertex, int i)
		{
			m_aryVert[i] = vertex;
		}

		public void Dispose() {}
	}

	[RequireComponent(typeof(RectTransform))]
	[RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour
	{
		[SerializeField] protected Material m_Material;
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] bool m_RaycastTarget = true;

		RectTransform m_RectTransform;
		// events rather than delegates, so a copy made by Instantiate does not call back the
		// original's listeners
		UnityEvent m_OnDirtyLayoutCallback = new UnityEvent();
		UnityEvent m_OnDirtyVertsCallback = new UnityEvent();
		UnityEvent m_OnDirtyMaterialCallback = new UnityEvent();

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
			SetLayoutDirty();
			SetVerticesDirty();
			SetMaterialDirty();
		}

		public virtual void SetLayoutDirty()
		{
			m_OnDirtyLayoutCallback.Invoke();
		}

		public virtual void SetVerticesDirty()
		{
			m_OnDirtyVertsCallback.Invoke();
		}

		public virtual void SetMaterialDirty()
		{
			m_OnDirtyMaterialCallback.Invoke();
		}

		public void RegisterDirtyLayoutCallback(UnityAction action) { m_OnDirtyLayoutCallback.AddListener(action); }
		public void UnregisterDirtyLayoutCallback(UnityAction action) { m_OnDirtyLayoutCallback.RemoveListener(action); }
		public void RegisterDirtyVerticesCallback(UnityAction action) { m_OnDirtyVertsCallback.AddListener(action); }
		public void UnregisterDirtyVerticesCallback(UnityAction action) { m_OnDirtyVertsCallback.RemoveListener(action); }
		public void RegisterDirtyMaterialCallback(UnityAction action) { m_OnDirtyMaterialCallback.AddListener(action); }
		public void UnregisterDirtyMaterialCallback(UnityAction action) { m_OnDirtyMaterialCallback.RemoveListener(action); }

		protected override void OnEnable()
		{
			base.OnEnable();
			SetAllDirty();
		}

		protected override void OnDisable()
		{
			SetLayoutDirty();
			base.OnDisable();
		}

		protected override void OnRectTransformDimensionsChange()
		{
			if (gameObject.activeInHierarchy)
			{
				SetLayoutDirty();
				SetVerticesDirty();
			}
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

		// fades run on the canvas renderer, which draws nothing: the colour property is untouched
		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) {}
		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) {}
	}

	public abstract class MaskableGraphic : Graphic
	{
	}
}
