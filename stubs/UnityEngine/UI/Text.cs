// Stand-in for UnityEngine.UI's Text: the string and its font settings; sizes come from the
// stand-in TextGenerator's fixed advance. Nothing is drawn.
namespace UnityEngine.UI
{
	public class Text : MaskableGraphic, ILayoutElement
	{
		[SerializeField] protected string m_Text = string.Empty;
		[SerializeField] Font m_Font;
		[SerializeField] int m_FontSize = 14;
		[SerializeField] FontStyle m_FontStyle = FontStyle.Normal;
		[SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;

		TextGenerator m_TextCache;
		TextGenerator m_TextCacheForLayout;

		// set while the subclass builds its mesh, as the engine's font-rebuild callback reads it
		protected bool m_DisableFontTextureRebuiltCallback = false;

		public virtual string text
		{
			get { return m_Text; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					if (string.IsNullOrEmpty(m_Text))
						return;
					m_Text = "";
					SetVerticesDirty();
				}
				else if (m_Text != value)
				{
					// Only the vertices are marked dirty here. Unity's Text also marks layout
					// dirty when the string, font size or font style changes.
					m_Text = value;
					SetVerticesDirty();
				}
			}
		}

		public Font font
		{
			get { return m_Font; }
			set
			{
				if (m_Font == value)
					return;
				m_Font = value;
				SetAllDirty();
			}
		}

		public int fontSize
		{
			get { return m_FontSize; }
			set
			{
				if (m_FontSize == value)
					return;
				m_FontSize = value;
				SetVerticesDirty();
			}
		}

		public FontStyle fontStyle
		{
			get { return m_FontStyle; }
			set
			{
				if (m_FontStyle == value)
					return;
				m_FontStyle = value;
				SetVerticesDirty();
			}
		}

		public TextAnchor alignment
		{
			get { return m_Alignment; }
			set
			{
				if (m_Alignment == value)
					return;
				m_Alignment = value;
				SetVerticesDirty();
			}
		}

		public float pixelsPerUnit
		{
			get
			{
				// This is always the canvas scale here. For a non-dynamic font, Unity's Text gives
				// the font's own size over the Text's font size instead.
				Canvas localCanvas = canvas;
				return localCanvas != null ? localCanvas.scaleFactor : 1f;
			}
		}

		public TextGenerator cachedTextGenerator
		{
			get { return m_TextCache ?? (m_TextCache = new TextGenerator()); }
		}

		public TextGenerator cachedTextGeneratorForLayout
		{
			get { return m_TextCacheForLayout ?? (m_TextCacheForLayout = new TextGenerator()); }
		}

		public TextGenerationSettings GetGenerationSettings(Vector2 extents)
		{
			var settings = new TextGenerationSettings();
			settings.generationExtents = extents;
			settings.font = font;
			settings.fontSize = m_FontSize;
			settings.fontStyle = m_FontStyle;
			// Line spacing and wrap are fixed here. Unity's Text takes them from its font data,
			// and also fills in anchor, colour, rich text and best-fit settings.
			settings.lineSpacing = 1f;
			settings.scaleFactor = pixelsPerUnit;
			settings.horizontalOverflow = HorizontalWrapMode.Wrap;
			return settings;
		}

		public static Vector2 GetTextAnchorPivot(TextAnchor anchor)
		{
			int n = (int)anchor;
			return new Vector2((n % 3) * 0.5f, 1f - (n / 3) * 0.5f);
		}

		protected override void OnPopulateMesh(VertexHelper toFill)
		{
			toFill.Clear();
		}

		public virtual void CalculateLayoutInputHorizontal() {}
		public virtual void CalculateLayoutInputVertical() {}

		public virtual float minWidth { get { return 0f; } }

		public virtual float preferredWidth
		{
			get { return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; }
		}

		public virtual float flexibleWidth { get { return -1f; } }
		public virtual float minHeight { get { return 0f; } }

		public virtual float preferredHeight
		{
			get
			{
				float width = rectTransform != null ? rectTransform.rect.size.x : 0f;
				return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(width, 0f))) / pixelsPerUnit;
			}
		}

		public virtual float flexibleHeight { get { return -1f; } }
		public virtual int layoutPriority { get { return 0; } }
	}
}
