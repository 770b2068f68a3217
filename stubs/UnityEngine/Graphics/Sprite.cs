// Stand-in for UnityEngine's Sprite: a rectangle of a texture with a pivot and a scale, and the
// full-rect mesh and bounds that follow from them.
namespace UnityEngine
{
	public enum SpriteMeshType
	{
		FullRect = 0,
		Tight = 1,
	}

	public sealed class Sprite : Object
	{
		Texture2D m_tex;
		Rect m_rect;
		Vector2 m_posPivot;
		float m_dxPerUnit;

		// A blank placeholder: all of a small empty texture, pivot in the middle.
		public Sprite()
		{
			m_tex = new Texture2D();
			m_rect = new Rect(0f, 0f, m_tex.width, m_tex.height);
			m_posPivot = m_rect.size * 0.5f;
			m_dxPerUnit = 100f;
		}

		// pivot is a 0..1 fraction of the rectangle.
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
		{
			return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
		{
			Sprite spr = new Sprite();
			spr.m_tex = texture;
			spr.m_rect = rect;
			spr.m_posPivot = Vector2.Scale(pivot, rect.size);
			spr.m_dxPerUnit = pixelsPerUnit;
			return spr;
		}

		public Texture2D texture { get { return m_tex; } }
		public Rect rect { get { return m_rect; } }

		// Sprites are not packed, so the texture rectangle is the sprite's own.
		public Rect textureRect { get { return m_rect; } }
		public Vector2 textureRectOffset { get { return Vector2.zero; } }

		// In pixels from the rectangle's lower left corner.
		public Vector2 pivot { get { return m_posPivot; } }
		public float pixelsPerUnit { get { return m_dxPerUnit; } }

		public Bounds bounds
		{
			get
			{
				Vector2 vecSize = m_rect.size / m_dxPerUnit;
				Vector2 posCenter = (m_rect.size * 0.5f - m_posPivot) / m_dxPerUnit;
				return new Bounds(posCenter, new Vector3(vecSize.x, vecSize.y, 0.2f));
			}
		}

		// The full-rect mesh in local units: lower left, upper left, upper right, lower right.
		public Vector2[] vertices
		{
			get
			{
				Vector2 posMin = -m_posPivot / m_dxPerUnit;
				Vector2 posMax = (m_rect.size - m_posPivot) / m_dxPerUnit;
				return new Vector2[]
				{
					new Vector2(posMin.x, posMin.y),
					new Vector2(posMin.x, posMax.y),
					new Vector2(posMax.x, posMax.y),
					new Vector2(posMax.x, posMin.y),
				};
			}
		}

		public ushort[] triangles
		{
			get { return new ushort[] { 0, 1, 2, 2, 3, 0 }; }
		}
	}
}
