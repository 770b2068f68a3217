// Stand-in for UnityEngine's TextGenerator: lays text out with a fixed advance (half the font
// size per character, one font size per line), so measures are plain and repeatable.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Unity's settings also carry anchor, colour, pivot, rich text, best fit and vertical
	/// overflow; layout here reads only these fields.
	/// </summary>
	public struct TextGenerationSettings
	{
		public Font font;
		public int fontSize;
		public float lineSpacing;
		public float scaleFactor;
		public FontStyle fontStyle;
		public HorizontalWrapMode horizontalOverflow;
		public Vector2 generationExtents;
	}

	/// <summary>
	/// Unity's UIVertex also has colour, normal, tangent and UV channels; only the position is kept
	/// here.
	/// </summary>
	public struct UIVertex
	{
		public Vector3 position;
	}

	/// <summary>
	/// Unity's UILineInfo also gives the line's height, top Y and leading; only the start index is
	/// kept here.
	/// </summary>
	public struct UILineInfo
	{
		public int startCharIdx;
	}

	public sealed class TextGenerator
	{
		readonly List<UIVertex> m_aryVert = new List<UIVertex>();
		readonly List<UILineInfo> m_aryLine = new List<UILineInfo>();

		public IList<UIVertex> verts { get { return m_aryVert; } }
		public IList<UILineInfo> lines { get { return m_aryLine; } }
		public int lineCount { get { return m_aryLine.Count; } }

		static int FontSize(TextGenerationSettings settings)
		{
			if (settings.fontSize > 0)
				return settings.fontSize;
			return settings.font != null ? settings.font.fontSize : 14;
		}

		static float Scale(TextGenerationSettings settings)
		{
			return settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
		}

		// start index of each line: at each newline, and where a word would pass the width when
		// wrapping
		static List<int> LineStarts(string str, TextGenerationSettings settings, out float advance)
		{
			advance = FontSize(settings) * 0.5f * Scale(settings);
			var aryStart = new List<int> { 0 };
			bool fWrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f;
			int nMax = fWrap ? Mathf.Max(1, (int)(settings.generationExtents.x / advance)) : int.MaxValue;
			int iStart = 0, iLastSpace = -1;
			for (int i = 0; i < str.Length; i++)
			{
				char ch = str[i];
				if (ch == '\n')
				{
					iStart = i + 1;
					iLastSpace = -1;
					aryStart.Add(iStart);
					continue;
				}
				if (ch == ' ')
				{
					iLastSpace = i;
					continue;
				}
				if (i - iStart >= nMax)
				{
					iStart = iLastSpace > iStart ? iLastSpace + 1 : i;
					iLastSpace = -1;
					aryStart.Add(iStart);
				}
			}
			return aryStart;
		}

		public float GetPreferredWidth(string str, TextGenerationSettings settings)
		{
			if (string.IsNullOrEmpty(str))
				return 0f;
			float advance;
			settings.horizontalOverflow = HorizontalWrapMode.Overflow;
			List<int> aryStart = LineStarts(str, settings, out advance);
			int nMax = 0;
			for (int iLine = 0; iLine < aryStart.Count; iLine++)
			{
				int iEnd = iLine + 1 < aryStart.Count ? aryStart[iLine + 1] - 1 : str.Length;
				nMax = Mathf.Max(nMax, iEnd - aryStart[iLine]);
			}
			return nMax * advance;
		}

		public float GetPreferredHeight(string str, TextGenerationSettings settings)
		{
			if (string.IsNullOrEmpty(str))
				return 0f;
			float advance;
			List<int> aryStart = LineStarts(str, settings, out advance);
			float lineSpacing = settings.lineSpacing > 0f ? settings.lineSpacing : 1f;
			return aryStart.Count * FontSize(settings) * Scale(settings) * lineSpacing;
		}

		public bool Populate(string str, TextGenerationSettings settings)
		{
			m_aryVert.Clear();
			m_aryLine.Clear();
			if (str == null)
				str = "";
			float advance;
			List<int> aryStart = LineStarts(str, settings, out advance);
			float height = FontSize(settings) * Scale(settings) * (settings.lineSpacing > 0f ? settings.lineSpacing : 1f);
			for (int iLine = 0; iLine < aryStart.Count; iLine++)
				m_aryLine.Add(new UILineInfo { startCharIdx = aryStart[iLine] });

			// one quad per character, from the top left; whitespace gets an empty quad
			int iLineCur = 0;
			for (int i = 0; i < str.Length; i++)
			{
				while (iLineCur + 1 < aryStart.Count && aryStart[iLineCur + 1] <= i)
					iLineCur++;
				float x = (i - aryStart[iLineCur]) * advance;
				float y = -iLineCur * height;
				float w = char.IsWhiteSpace(str[i]) ? 0f : advance;
				AddVert(x, y);
				AddVert(x + w, y);
				AddVert(x + w, y - (w > 0f ? height : 0f));
				AddVert(x, y - (w > 0f ? height : 0f));
			}
			return true;
		}

		void AddVert(float x, float y)
		{
			m_aryVert.Add(new UIVertex { position = new Vector3(x, y, 0f) });
		}

		public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context)
		{
			// The context is ignored and nothing is logged. Unity logs font errors against the
			// context object and returns false when generation fails.
			return Populate(str, settings);
		}
	}
}
