// Stand-in for UnityEngine.UI's Image and RawImage: the sprite or texture and its settings are
// kept; nothing is drawn.
namespace UnityEngine.UI
{
	public class Image : MaskableGraphic, ILayoutElement
	{
		[SerializeField] Sprite m_Sprite;

		public Sprite sprite
		{
			get { return m_Sprite; }
			set
			{
				if (m_Sprite == value)
					return;
				m_Sprite = value;
				SetAllDirty();
			}
		}

		// the rect takes the sprite's size in pixels (the canvas keeps 100 pixels per unit, as
		// sprites do by default)
		public override void SetNativeSize()
		{
			Sprite spr = m_Sprite;
			if (spr == null)
				return;
			rectTransform.anchorMax = rectTransform.anchorMin;
			rectTransform.sizeDelta = spr.rect.size;
			SetAllDirty();
		}

		public virtual void CalculateLayoutInputHorizontal() {}
		public virtual void CalculateLayoutInputVertical() {}
		public virtual float minWidth { get { return 0f; } }
		public virtual float preferredWidth { get { return m_Sprite != null ? m_Sprite.rect.size.x : 0f; } }
		public virtual float flexibleWidth { get { return -1f; } }
		public virtual float minHeight { get { return 0f; } }
		public virtual float preferredHeight { get { return m_Sprite != null ? m_Sprite.rect.size.y : 0f; } }
		public virtual float flexibleHeight { get { return -1f; } }
		public virtual int layoutPriority { get { return 0; } }
	}

	public class RawImage : MaskableGraphic
	{
		[SerializeField] Texture m_Texture;

		public Texture texture
		{
			get { return m_Texture; }
			set
			{
				if (m_Texture == value)
					return;
				m_Texture = value;
				SetVerticesDirty();
				SetMaterialDirty();
			}
		}
	}
}
