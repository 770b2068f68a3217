// Stand-in for UnityEngine's Renderer and its kin (SpriteRenderer, MeshRenderer, SkinnedMeshRenderer,
// TrailRenderer, MeshFilter, TextMesh): materials, sorting and bounds kept; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Renderer : Component
	{
		static readonly List<string> s_rgStrSortingLayer = new List<string> { "Default" };

		Material m_matShared = new Material { name = "Default-Material" };
		Material m_matInstance;
		readonly ShaderValues m_valsBlock = new ShaderValues();
		int m_idSortingLayer;

		public bool enabled { get; set; } = true;
		public int sortingOrder { get; set; }

		// Sorting layers are numbered in order of first use; "Default" is 0.
		public int sortingLayerID
		{
			get { return m_idSortingLayer; }
			set { m_idSortingLayer = value; }
		}

		public string sortingLayerName
		{
			get { return m_idSortingLayer < s_rgStrSortingLayer.Count ? s_rgStrSortingLayer[m_idSortingLayer] : ""; }
			set
			{
				int id = s_rgStrSortingLayer.IndexOf(value);
				if (id < 0)
				{
					id = s_rgStrSortingLayer.Count;
					s_rgStrSortingLayer.Add(value);
				}
				m_idSortingLayer = id;
			}
		}

		public Material sharedMaterial
		{
			get { return m_matShared; }
			set { m_matShared = value; }
		}

		// As in the engine, the first read makes this renderer its own copy of the shared material.
		public Material material
		{
			get
			{
				if (m_matShared != null && m_matShared != m_matInstance)
				{
					m_matInstance = new Material(m_matShared);
					m_matInstance.name = m_matShared.name + " (Instance)";
					m_matShared = m_matInstance;
				}
				return m_matShared;
			}
			set
			{
				m_matShared = value;
				m_matInstance = value;
			}
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			if (properties == null)
				m_valsBlock.Clear();
			else
				m_valsBlock.CopyFrom(properties.m_vals);
		}

		public void GetPropertyBlock(MaterialPropertyBlock dest)
		{
			dest.m_vals.CopyFrom(m_valsBlock);
		}

		internal virtual Bounds GetLocalBounds()
		{
			return new Bounds();
		}

		public Bounds localBounds { get { return GetLocalBounds(); } }

		// The local bounds carried to world space, as an axis-aligned box around the moved corners.
		public Bounds bounds
		{
			get
			{
				Bounds boundsLocal = GetLocalBounds();
				Transform xfm = transform;
				if (xfm == null)
					return boundsLocal;
				Matrix4x4 mat = xfm.localToWorldMatrix;
				Vector3 posMin = boundsLocal.min, posMax = boundsLocal.max;
				Bounds boundsWorld = new Bounds(mat.MultiplyPoint3x4(posMin), Vector3.zero);
				for (int i = 1; i < 8; i++)
				{
					Vector3 pos = new Vector3((i & 1) != 0 ? posMax.x : posMin.x, (i & 2) != 0 ? posMax.y : posMin.y, (i & 4) != 0 ? posMax.z : posMin.z);
					boundsWorld.Encapsulate(mat.MultiplyPoint3x4(pos));
				}
				return boundsWorld;
			}
		}
	}

	public sealed class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }
		public Color color { get; set; } = Color.white;

		internal override Bounds GetLocalBounds()
		{
			return sprite != null ? sprite.bounds : new Bounds();
		}
	}

	public class MeshRenderer : Renderer
	{
		internal override Bounds GetLocalBounds()
		{
			MeshFilter mf = GetComponent<MeshFilter>();
			return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds();
		}
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];
		public bool updateWhenOffscreen { get; set; }

		// Bones do not move the vertices here, so the baked mesh is the shared mesh as it stands.
		public void BakeMesh(Mesh mesh)
		{
			if (sharedMesh != null)
				mesh.CopyFrom(sharedMesh);
			else
				mesh.Clear();
		}

		internal override Bounds GetLocalBounds()
		{
			return sharedMesh != null ? sharedMesh.bounds : new Bounds();
		}
	}

	public class TrailRenderer : Renderer
	{
		public void Clear()
		{
		}
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }

		// The engine would copy the shared mesh on first read; here both are the same mesh.
		public Mesh mesh
		{
			get { return sharedMesh; }
			set { sharedMesh = value; }
		}
	}

	public sealed class TextMesh : Component
	{
		public string text { get; set; }
		public Font font { get; set; }
		public int fontSize { get; set; }
		public float characterSize { get; set; } = 1f;
		public TextAlignment alignment { get; set; }
		public TextAnchor anchor { get; set; }
		public Color color { get; set; } = Color.white;
	}
}
