using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Text subclass that resolves prefixed lookups and outer size tags, draws faux bold by repeating
/// glyph quads, and builds clickable Link children over link spans.
/// </summary>
[AddComponentMenu("UI/WolText", 10)]
public class WolText : Text
{
	// leave a little extra room for clicking on links, e.g. hitting the space or hyphen between lines
	const float LINK_INFLATE_RATIO = 0.15f;

	public const string DEFAULT_TEXT = "WoL Text";

	public const string MADLIB_PREFIX = "madlib:";
	public const string LOOKUP_PREFIX = "lookup:";
	public const string KEYMAP_PREFIX = "keymap:";

	/// <summary>
	/// Set by SetVerticesDirty and cleared by EnsureStringAdjusted, so the adjusted strings are
	/// rebuilt at most once per change.
	/// </summary>
	bool                      m_fNeedToAdjustString;							// true iff we have not validated our text string and attributes
	int                       m_sizeBase;										// cache initial font size for authored font scaling
	string                    m_strPostLookup;									// all lookups and keystroke subs are done
	string                    m_strForFormat;									// all tags removed
	int                       m_nFontSize;										// <size>-specified size or default if none
	readonly UIVertex[]       m_TempVerts = new UIVertex[4];					// so we can operate on vertices in place
	[SerializeField, Range(0.0f, 1.0f), Tooltip("Boldness = offset pixels / font size")]
	float                     m_Boldness = 1f / 24f;							// how many offset copies to draw for faux bold
	List<LinkRecord>          m_aryLinkrec;										// list of href's discovered while generating mesh
	List<Link>                m_aryLink;										// list of links in use (and not yet reallocated)
	/// <summary>
	/// One record per link tag in the rendered string: its merged rects and the Link objects
	/// covering them, kept index for index.
	/// </summary>
	struct LinkRecord
	{
		public List<Rect>	rects;
		public List<Link>	links;
		public string		href;
	}

	protected override void Awake()
	{
		base.Awake();
		// Captured once so SetFont offsets are always relative to the authored size, not stacked
		// on earlier offsets.
		m_sizeBase = fontSize;
		FontSwitcher.AddText(this);
	}

	public void SetFont(Font font, int sizeOffset)
	{
		this.font = font;
		fontSize = m_sizeBase + sizeOffset;
	}

	#region String Adjustment
	/// <summary>
	/// Returns the looked-up text, tags included, when a prefix was resolved; otherwise the
	/// tag-stripped text.
	/// </summary>
	public string textAfterResolve
	{
		get
		{
			EnsureStringAdjusted();

			if (!string.IsNullOrEmpty(m_strPostLookup))
			{
				return m_strPostLookup;
			}

			return m_strForFormat;
		}
	}

	void StartLink(string strRef)
	{
		LinkRecord lrec = new LinkRecord();
		lrec.rects = new List<Rect>();
		lrec.href = strRef;
		lrec.links = new List<Link>();

		if (m_aryLinkrec == null)
		{
			m_aryLinkrec = new List<LinkRecord>();
		}
		m_aryLinkrec.Add(lrec);
	}

	/// <summary>
	/// Requires StartLink to have run first, since it appends to the last record.
	/// </summary>
	void AppendLinkRect(UIVertex[] verts)
	{
		Vector2 min = Vector2.Min(verts[0].position, verts[2].position);
		Vector2 max = Vector2.Max(verts[0].position, verts[2].position);
		// Zero-width or zero-height quads give no clickable area.
		if (min.y == max.y || min.x == max.x)
		{
			return;
		}

		// Grows each side by 15% of the quad size; a 20x10 glyph gains 3 px on each horizontal
		// side and 1.5 px vertically.
		Vector2 offset = (max - min) * LINK_INFLATE_RATIO;
		min -= offset;
		max += offset;

		Rect rect = new Rect(min, max - min);
		List<Rect> aryRect = m_aryLinkrec[m_aryLinkrec.Count - 1].rects;
		List<Link> aryLink = m_aryLinkrec[m_aryLinkrec.Count - 1].links;

		if (aryRect.Count > 0)
		{
			Rect prev = aryRect[aryRect.Count - 1];
			// A glyph further right on the same line widens the previous rect, so one Link covers
			// a run of glyphs instead of one per letter.
			if (rect.xMin > prev.xMin && rect.xMax > prev.xMax && rect.yMin < prev.yMax && rect.yMax > prev.yMin)
			{
				prev.min = Vector2.Min(prev.min, rect.min);
				prev.max = Vector2.Max(prev.max, rect.max);
				aryRect[aryRect.Count - 1] = prev;
				aryLink[aryLink.Count - 1].UpdateRect(prev);
				return;
			}
		}

		aryRect.Add(rect);

		Link link;
		// Reuses pooled Link objects before creating new ones, so rebuilding the mesh does not
		// pile up child objects.
		if (m_aryLink != null && m_aryLink.Count > 0)
		{
			link = m_aryLink[m_aryLink.Count - 1];
			m_aryLink.RemoveAt(m_aryLink.Count - 1);
			link.gameObject.SetActive(true);
		}
		else
		{
			link = new GameObject("link_" + m_aryLinkrec.Count.ToString(), typeof(Link)).GetComponent<Link>();
			link.transform.SetParent(transform, false);
		}
		link.href = m_aryLinkrec[m_aryLinkrec.Count - 1].href;
		link.UpdateRect(rect);
		aryLink.Add(link);
	}

	/// <summary>
	/// Moves every Link into the pool and drops the records; links are recreated while the next
	/// mesh is populated.
	/// </summary>
	private void ClearLinks()
	{
		if (m_aryLinkrec != null)
		{
			if (m_aryLink == null)
			{
				m_aryLink = new List<Link>();
			}
			for (int iLinkrec = 0; iLinkrec < m_aryLinkrec.Count; iLinkrec++)
			{
				List<Link> aryLink = m_aryLinkrec[iLinkrec].links;
				for (int iLink = 0; iLink < aryLink.Count; iLink++)
				{
					Link link = aryLink[iLink];
					m_aryLink.Add(link);
				}
			}
			m_aryLinkrec.Clear();
			// Activation changes are put off to end of frame while layout is rebuilding, keeping
			// them out of the rebuild pass.
			if (CanvasUpdateRegistry.IsRebuildingLayout())
			{
				StartCoroutine(IenDeactivateExtraLinkRects());
			}
			else
			{
				DeactivateExtraLinkRects();
			}
		}
	}

	IEnumerator IenDeactivateExtraLinkRects()
	{
		yield return new WaitForEndOfFrame();
		DeactivateExtraLinkRects();
	}

	private void DeactivateExtraLinkRects()
	{
		for (int iLink = 0; iLink < m_aryLink.Count; iLink++)
		{
			m_aryLink[iLink].gameObject.SetActive(false);
		}
	}

	public override void SetVerticesDirty()
	{
		// Links must be released before the rebuild, since OnPopulateMesh starts new records from
		// scratch.
		ClearLinks();

		m_fNeedToAdjustString = true;
		base.SetVerticesDirty();
	}

	protected override void OnPopulateMesh(VertexHelper toFill)
	{
		// Nothing can be laid out without a font; links already cleared stay inactive.
		if (font == null)
		{
			return;
		}

		EnsureStringAdjusted();

		// mark there was no regeneration of mesh
		m_DisableFontTextureRebuiltCallback = true;

		// calculate our drawn font size as the target size adjusted for rounding to even X on both width and height
		int sizeRender = (int)(m_nFontSize * FontSwitcher.renderScale);
		// Fraction lost by truncating; e.g. size 15 at render scale 1.5 gives 22, a scale of
		// 22/15.
		float scaleFontSize = (float)sizeRender / (float)m_nFontSize;

		Rect rectRect = rectTransform.rect;
		Vector2 vecRectSize = rectRect.size;
		// The layout box is grown by the same ratio so wrapping matches the unscaled rect.
		vecRectSize.x = Mathf.Ceil(Mathf.Ceil(vecRectSize.x) * scaleFontSize);
		vecRectSize.y = Mathf.Ceil(Mathf.Ceil(vecRectSize.y) * scaleFontSize);

		// get the current text generation settings
		TextGenerationSettings settings = TgsGet(vecRectSize, sizeRender);

		bool applyBoldToVertices = false;

		// unity uses the Bold and Italic options in the inspector to select the font style
		// (unless the text has rich text enabled, in which case it uses the <b> and <i> tags)
		// the font itself never claims to be bold or italic
		// therefore we need to remember whether we need to explicitly apply bold and italic ourselves
		// if explicitly applying italic, make that the font style so it can be applied
		FontStyle fontStyle = settings.fontStyle;
		// Bold is removed from the generator style and drawn by offset copies instead; italic
		// stays with the generator.
		switch (fontStyle)
		{
			case FontStyle.Bold:
				applyBoldToVertices = true;
				settings.fontStyle = FontStyle.Normal;
				break;
			case FontStyle.BoldAndItalic:
				applyBoldToVertices = true;
				settings.fontStyle = FontStyle.Italic;
				break;
		}

		// fetch the current text (and, maybe, the text after madlib substitutions and keycode substitutions)
		string text = m_strForFormat;
		string textPostLookup = m_strPostLookup;

		// ensure we don't break up a word and its hyphen under line wrapping
		bool needOneMoreMesh;
		// Regenerates after each inserted space, since the insert can change every later line
		// break.
		do
		{
			needOneMoreMesh = false;

			// ask unity to configure our canned mesh
			cachedTextGenerator.PopulateWithErrors(text, settings, gameObject);

			// look for opportunities to add more hyphens
			int iTextLowerBound = 0;
			for (int iLine = 1; iLine < cachedTextGenerator.lineCount; iLine++)
			{
				// lines is the starting position offsets array
				int iTextStartOfLine = cachedTextGenerator.lines[iLine].startCharIdx;

				// A line starting mid-word; searching back for a hyphen in the same word lets a
				// space after it give the wrapper a legal break.
				if (iTextStartOfLine < text.Length && iTextStartOfLine > iTextLowerBound && !char.IsWhiteSpace(text[iTextStartOfLine]) && text[iTextStartOfLine - 1] != '-' && !char.IsWhiteSpace(text[iTextStartOfLine - 1]))
				{
					// Starts two back because the character just before the break is known not to
					// be a hyphen.
					for (int iTextSearch = iTextStartOfLine - 2; iTextSearch >= iTextLowerBound; iTextSearch--)
					{
						if (text[iTextSearch] == '-')
						{
							text = text.Insert(iTextSearch + 1, " ");
							needOneMoreMesh = true;
							break;
						}
						else if (char.IsWhiteSpace(text[iTextSearch]))
						{
							break; // can't summarily fix it
						}
					}
				}

				if (needOneMoreMesh)
				{
					break;
				}

				iTextLowerBound = iTextStartOfLine;
			}
		}
		while (needOneMoreMesh);

		// some alignments need the meshes to be aligned
		// we did this in TextGenerator so it is usually aligned at the center, right or bottom
		// calculate the alignment pivot and if aligning to left or top
		// we must move our vertices
		Vector2 alignPivot = GetTextAnchorPivot(alignment);
		Vector2 alignOffsetPosition = Vector2.zero;
		alignOffsetPosition.x = (alignPivot.x == 1f ? rectRect.xMax : rectRect.xMin);
		alignOffsetPosition.y = (alignPivot.y == 0f ? rectRect.yMin : rectRect.yMax);
		Vector3 adjustPosition = PixelAdjustPoint(alignOffsetPosition) - alignOffsetPosition;

		IList<UIVertex> verts = cachedTextGenerator.verts;
		float unitsPerPixel = 1f / (settings.scaleFactor * scaleFontSize);
		// scale the font down

		char[] aryText = textPostLookup != null ? textPostLookup.ToCharArray() : this.text.ToCharArray();

		// we will have to duplicate the vertices at least once for a drop shadow and
		// some number of times for bolding
		float boldPixels = m_Boldness * base.fontSize;
		// Whole-pixel copies, plus one partial nudge for the remainder; 2.5 pixels gives 2 copies
		// plus a 0.5 shift.
		int nBoldCopy = (int)boldPixels;
		float boldExtra = boldPixels - nBoldCopy;
		toFill.Clear();

		// count gigantic nests of tags - assume it is zero > or < gets processed
		int nTagDepthB = 0;     // bold
		int nTagDepthLink = 0;  // link

		int iUiv = 0;
		for (int iTextIn = 0; iTextIn < aryText.Length; iTextIn++)
		{
			char chIn = aryText[iTextIn];
			if (chIn == '\t' || chIn == '\n' || chIn == '\r' || chIn == ' ')
			{
				// whitespace has no quad of its own
				continue;
			}

			if (chIn == '<')
			{
				if (FIsNext(aryText, iTextIn, "<b>"))
				{
					nTagDepthB++;
					iTextIn += 2;
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "</b>"))
				{
					nTagDepthB--;
					iTextIn += 3;
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "<i>"))
				{
					iTextIn += 2;
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "</i>"))
				{
					iTextIn += 3;
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "<link="))
				{
					iTextIn += 6;

					// find the nested tag reference string
					int iChRefBegin = iTextIn;
					int iBracketDepth = 1;
					bool fInQuotes = false;
					// The href may contain nested tags or quoted angle brackets; this stops at the
					// matching close bracket.
					for (; iTextIn < aryText.Length && iBracketDepth > 0; iTextIn++)
					{
						char @char = aryText[iTextIn];
						if (fInQuotes)
						{
							if (@char == '"')
							{
								fInQuotes = false;
							}
							continue;
						}
						switch (@char)
						{
							case '"':
								fInQuotes = true;
								break;
							case '<':
								iBracketDepth++;
								break;
							case '>':
								iBracketDepth--;
								break;
						}
					}
					iTextIn--;    // fix off-by-one from the for loop end
					// A tag with nothing between "<link=" and ">" opens no record, so no link
					// depth is counted for it either.
					if (iTextIn <= iChRefBegin)
					{
						// empty link tag - no href
						continue;
					}

					nTagDepthLink++;
					StartLink(new string(aryText, iChRefBegin, iTextIn - iChRefBegin));

					continue;
				}
				else if (FIsNext(aryText, iTextIn, "</link>"))
				{
					nTagDepthLink--;
					iTextIn += 6;
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "<size="))
				{
					// skip this tag
					iTextIn += 6;
					for (; iTextIn < aryText.Length; iTextIn++)
					{
						if (aryText[iTextIn] == '>')
						{
							break;
						}
					}
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "</size>"))
				{
					iTextIn += 6;
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "<color="))
				{
					iTextIn += 7;
					for (; iTextIn < aryText.Length; iTextIn++)
					{
						if (aryText[iTextIn] == '>')
						{
							break;
						}
					}
					continue;
				}
				else if (FIsNext(aryText, iTextIn, "</color>"))
				{
					iTextIn += 7;
					continue;
				}
			}

			// find the next visible quad, skipping degenerate ones
			for (; iUiv < verts.Count - 4; iUiv += 4)
			{
				Vector2 vxy = verts[iUiv + 2].position - verts[iUiv].position;
				if (Mathf.Abs(vxy.x) > 0.0001f && Mathf.Abs(vxy.y) > 0.0001f)
				{
					break;
				}
			}

			// The generator truncates overflowing text, so fewer quads than characters can remain.
			if (iUiv > verts.Count - 4)
			{
				// we went beyond what unity calculated would be within the vertical bounds
				// (no more text draws all the way to the end)
				break;
			}

			// we are in business? (actually... unity's internal text engine usually will truncate this sort of thing)
			// build the quad on the array
			for (int i = 0; i < 4; ++i)
			{
				// Generator output is in render-scaled pixels; multiplying by unitsPerPixel
				// returns it to rect units before pixel alignment.
				m_TempVerts[i] = verts[iUiv];
				m_TempVerts[i].position *= unitsPerPixel;
				m_TempVerts[i].position.x += adjustPosition.x;
				m_TempVerts[i].position.y += adjustPosition.y;

				iUiv++;
			}
			toFill.AddUIVertexQuad(m_TempVerts);

			// if we're in a link, record the rect
			if (nTagDepthLink > 0)
			{
				AppendLinkRect(m_TempVerts);
			}

			// if bolding, more quads
			if (applyBoldToVertices || nTagDepthB > 0)
			{
				for (int i = 0; i < nBoldCopy; ++i)
				{
					// nudge right
					for (int j = 0; j < 4; ++j)
					{
						m_TempVerts[j].position.x += 1.0f;
					}
					toFill.AddUIVertexQuad(m_TempVerts);
				}
				if (boldExtra > 0.0001f)
				{
					// nudge the last one by only the right percentage
					for (int j = 0; j < 4; ++j)
					{
						m_TempVerts[j].position.x += boldExtra;
					}
					toFill.AddUIVertexQuad(m_TempVerts);
				}
			}
		}

		m_DisableFontTextureRebuiltCallback = false;
	}

	/// <summary>
	/// Bounds check first, so a tag near the end of the array never reads past it.
	/// </summary>
	static bool FIsNext(char[] aCh, int iCh, string str)
	{
		char[] aCmp = str.ToCharArray();
		int cCmp = aCmp.Length;
		if (iCh + cCmp > aCh.Length)
		{
			return false;
		}
		for (int iCmp = 0; iCmp < cCmp; iCmp++)
		{
			if (aCmp[iCmp] != aCh[iCh + iCmp])
			{
				return false;
			}
		}

		return true;
	}

	public static string StrNoBoldOrLinks(string strIn)
	{
		return StripTags(StripTags(strIn, "b"), "link");
	}

	public static string StrStripLinks(string strIn)
	{
		return StripTags(strIn, "link");
	}

	/// <summary>
	/// Removes only the open and close tags of strTag, keeping their contents; quoted text is
	/// skipped so brackets inside attribute values do not count.
	/// </summary>
	static string StripTags(string strIn, string strTag)
	{
		if (string.IsNullOrEmpty(strIn) || string.IsNullOrEmpty(strTag))
		{
			return strIn;
		}
		string strOut = null;
		int iStartTag = -1, iOutBegin = 0, nDepth = 0, nDepthIn = 0;
		bool fInQuotes = false;
		for (int iIn = 0, cIn = strIn.Length; iIn < cIn; iIn++)
		{
			char @char = strIn[iIn];
			if (fInQuotes)
			{
				if (@char == '"')
				{
					fInQuotes = false;
				}
				continue;
			}
			switch (@char)
			{
				case '"':
					fInQuotes = true;
					break;

				case '<':
					if (iStartTag < 0)
					{
						// Prefix match only, so a tag name sharing the start of strTag is removed
						// as well.
						if (cIn - iIn > strTag.Length && string.Compare(strTag, 0, strIn, iIn + 1, strTag.Length) == 0)
						{
							iStartTag = iIn;
							nDepth = nDepthIn;
							iIn += strTag.Length;
						}
						else if (cIn - iIn > strTag.Length + 1 && strIn[iIn + 1] == '/' && string.Compare(strTag, 0, strIn, iIn + 2, strTag.Length) == 0)
						{
							iStartTag = iIn;
							nDepth = nDepthIn;
							iIn += strTag.Length + 1;
						}
					}
					nDepthIn++;
					break;

				case '>':
					nDepthIn--;
					// Cuts only when the '>' returns to the depth where the tag began, so nested
					// tags inside an href are removed with it.
					if (iStartTag >= 0 && nDepthIn == nDepth)
					{
						if (iOutBegin < iStartTag)
						{
							string strAppend = strIn.Substring(iOutBegin, iStartTag - iOutBegin);
							if (strOut == null)
							{
								strOut = strAppend;
							}
							else
							{
								strOut += strAppend;
							}
						}
						iStartTag = -1;
						iOutBegin = iIn + 1;
					}
					break;
			}
		}

		// No tag was found, so the input is returned unchanged.
		if (iOutBegin == 0)
		{
			strOut = strIn;
		}
		else if (iOutBegin < strIn.Length)
		{
			string strAppend = strIn.Substring(iOutBegin);
			if (strOut == null)
			{
				strOut = strAppend;
			}
			else
			{
				strOut += strAppend;
			}
		}

		return strOut;
	}

	void EnsureStringAdjusted()
	{
		if (m_fNeedToAdjustString)
		{
			m_fNeedToAdjustString = false;
			AdjustString(text, out m_strPostLookup, out m_strForFormat, out m_nFontSize);
		}
	}

	/// <summary>
	/// Resolves one leading prefix, then peels size tags that wrap the whole string, folding each
	/// into nFontSize; e.g. "&lt;size=+4&gt;&lt;size=20&gt;x&lt;/size&gt;&lt;/size&gt;" from 16
	/// yields "x" at 20.
	/// </summary>
	public void AdjustString(string strText, out string strPostLookup, out string strForFormat, out int nFontSize)
	{
		strPostLookup = null;
		if (string.IsNullOrEmpty(strText))
		{
			strText = "";
		}
		else if (strText.StartsWithQuick(MADLIB_PREFIX))
		{
			using (Madlib.SuppressHistory())
			{
				strText = Madlib.Str(strText.Substring(MADLIB_PREFIX.Length));
			}
			strPostLookup = strText;
		}
		else if (strText.StartsWithQuick(LOOKUP_PREFIX))
		{
			strText = MBucket.Lookup(strText.Substring(LOOKUP_PREFIX.Length), ModelManager.hasLoaded);
			strPostLookup = strText;
		}
		else if (strText.StartsWithQuick(KEYMAP_PREFIX))
		{
			strText = KeyMapping.Kc(strText.Substring(KEYMAP_PREFIX.Length), 0).ToString();
			strPostLookup = strText;
		}

		int iText = 0, cText = strText.Length;
		nFontSize = fontSize;
		// Only size tags that open at the start and close at the very end are peeled; others stay
		// in the text.
		while (string.Compare(strText, iText, "<size=", 0, 6) == 0 && string.Compare(strText, cText - 7, "</size>", 0, 7) == 0)
		{
			bool fOuter = true;
			int depth = 0;
			// verify that the starting tag ends its outer scope at the end of this string
			for (int iTag = iText; iTag < cText - 7; iTag++)
			{
				if (strText[iTag] == '<')
				{
					iTag++;
					if (strText[iTag] == '/')
					{
						depth--;
						if (depth > 0)
						{
							continue;
						}
						fOuter = false;
						break;
					}
					depth++;
				}
			}
			if (!fOuter)
			{
				break;
			}

			// read the integer, possibly negative or incremental font size
			int sizeInt = 0;
			bool fRelative = false, fNegative = false;
			int iNext;
			for (iNext = iText + 6; iNext < cText; iNext++)
			{
				char ch = strText[iNext];
				if (ch == '>')
				{
					iNext++;
					break;
				}
				else if (ch == '+')
				{
					fRelative = true;
				}
				else if (ch == '-')
				{
					fRelative = true;
					fNegative = true;
				}
				else if (char.IsDigit(ch))
				{
					sizeInt = sizeInt * 10 + ((int)ch) - ((int)'0');
				}
			}
			// A missing or zero value stops peeling, leaving the tag in the text.
			if (sizeInt <= 0)
			{
				break;
			}
			iText = iNext;
			cText -= 7;

			if (fNegative)
			{
				sizeInt = -sizeInt;
			}
			if (fRelative)
			{
				nFontSize = nFontSize + sizeInt;
			}
			else
			{
				nFontSize = sizeInt;
			}
		}
		if (iText > 0 || cText < strText.Length)
		{
			strText = strText.Substring(iText, cText - iText);
		}

		strForFormat = StrNoBoldOrLinks(strText);
	}

	/// <summary>
	/// Dynamic fonts are rendered at the resolved size; fixed fonts keep their native size and are
	/// scaled instead.
	/// </summary>
	public TextGenerationSettings TgsGet(Vector2 extents, int nFontSize)
	{
		TextGenerationSettings tgs = GetGenerationSettings(extents);

		// insert the font size that we resolved AND/OR the scaling factor which is
		// relative to the size of this font, affected by the render scale which
		// is relative to the current definition of small/normal/large
		if (font != null)
		{
			if (font.dynamic)
			{
				tgs.fontSize = nFontSize;
			}
			else
			{
				float factorScale = (float)font.fontSize / (float)nFontSize;
				factorScale *= FontSwitcher.fixedFontScale;
				tgs.scaleFactor = factorScale;
			}
		}

		return tgs;
	}

	public override float preferredWidth
	{
		get
		{
			EnsureStringAdjusted();

			int sizeRender = (int)(m_nFontSize * FontSwitcher.renderScale);
			float scaleFontSize = (float)sizeRender / (float)m_nFontSize;
			TextGenerationSettings tgs = TgsGet(Vector2.zero, sizeRender);
			int iPixels = Mathf.CeilToInt(cachedTextGeneratorForLayout.GetPreferredWidth(m_strForFormat, tgs) / (tgs.scaleFactor * scaleFontSize));

			// evenize
			if (iPixels % 2 != 0)
			{
				iPixels++;
			}

			return iPixels;
		}
	}

	public override float preferredHeight
	{
		get
		{
			EnsureStringAdjusted();

			int sizeRender = (int)(m_nFontSize * FontSwitcher.renderScale);
			float scaleFontSize = (float)sizeRender / (float)m_nFontSize;
			float width = Mathf.Ceil(Mathf.Ceil(rectTransform.rect.size.x) * scaleFontSize);
			TextGenerationSettings tgs = TgsGet(new Vector2(width, 0f), sizeRender);
			int iPixels = Mathf.CeilToInt(cachedTextGeneratorForLayout.GetPreferredHeight(m_strForFormat, tgs) / (tgs.scaleFactor * scaleFontSize));

			// evenize
			if (iPixels % 2 != 0)
			{
				iPixels++;
			}

			return iPixels;
		}
	}

	void OnDrawGizmos()
	{
		if (m_aryLinkrec == null)
		{
			return;
		}
		Gizmos.color = Color.blue;
		for (int iLinkrec = 0; iLinkrec < m_aryLinkrec.Count; iLinkrec++)
		{
			LinkRecord lrec = m_aryLinkrec[iLinkrec];
			for (int iRect = 0; iRect < lrec.rects.Count; iRect++)
			{
				Rect rect = lrec.rects[iRect];
				Vector3 center = transform.TransformPoint(rect.center);
				Vector3 size = transform.TransformVector(rect.size);
				Gizmos.DrawWireCube(center, size);
			}
		}
	}
	#endregion
}
