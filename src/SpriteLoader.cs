using System;
using System.IO;
using UnityEngine;

public class SpriteLoader
{
	// *** public values and methods

	// NOTE: UI's PPU is very naive. We need to make sure every sprite we need is
	// cached in advance.

	// NOTE: Warn if we need to send up large texture segments (Unity can't render
	// segments larger than 8k x 8k).
	public const int MAX_TEXTURE_SIZE_WITHOUT_COMPLAINING = 8 * 1024;

	public const int PPU_UI = 200;
	public const int PPU_WAA = 3;

	public static readonly Vector2 PIVOT_CENTER = new Vector2(0.5f, 0.5f);
	public static readonly Vector2 PIVOT_BOTTOM_CENTER = new Vector2(0.5f, 0.0f);
	public static readonly Vector2 PIVOT_BOTTOM_LEFT = new Vector2(0.0f, 0.0f);
	public static readonly Vector2 PIVOT_DONT_CARE = new Vector2(-1.0f, -1.0f);

	// obsolete

	public static void Flush() { instance.m_cacheSpr.Clear(); }
	public static void LogCache() { instance.m_cacheSpr.LogToFile("sprite_cache.txt"); }

	// *** impl

	private static bool s_fLogMissing = true;
	public static bool logSpriteCaches = false;

	private struct SpriteMetadata
	{
		public string fullName;
		public string baseName;
		public float pixelsPerUnit;
		public Vector2 origin;
		public bool normalizeOriginX;
		public bool normalizeOriginY;
		public bool tightMesh;
	}

	const string SERVER_PATH_PREFIX = "sprites/";

	// some of these don't map well to the old AssetLoader despite containing the same string
	private static SpriteLoader s_instance = null;
	static SpriteLoader instance
	{
		get
		{
			if (s_instance == null)
			{
				s_instance = new SpriteLoader();
			}
			return s_instance;
		}
	}

	ObjectCache<Sprite> m_cacheSpr = new ObjectCache<Sprite>();

	SpriteLoader()
	{
	}

	public static Sprite SpriteDontCareForName(string str, float pixelsPerUnit = -1f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_DONT_CARE, false, true);
	}

	public static Sprite SpriteLeftBottomForName(string str, float pixelsPerUnit = -1f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_BOTTOM_LEFT, false, true);
	}

	public static Sprite SpriteCenterBottomForcedForName(string str, float pixelsPerUnit = -1f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_BOTTOM_CENTER, true, true);
	}

	public static Sprite SpriteCenteredForName(string str, float pixelsPerUnit = -1f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_CENTER, false, true);
	}

	public static Sprite SpriteLoadRectQuick(string str, float pixelsPerUnit = -1f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_BOTTOM_LEFT, false, false);
	}

	public static string StrStripSpriteName(string str)
	{
		str = str.Trim();
		if (str.StartsWith("http"))
		{
			int i = str.LastIndexOf('/');
			if (i> 0)
			{
				return str.Substring(i + 1);
			}
		}
		return str;
	}

	/// <summary>
	/// Crops from the bottom, keeping the top nPct percent of the rect's height; out-of-range
	/// percentages are clamped to 0..100 first.
	/// </summary>
	public static Sprite SprCrop(Sprite spr, int nPct)
	{
		if (nPct < 0 || nPct > 100)
		{
			nPct = Mathf.Clamp(nPct, 0, 100);
		}

		// Crops are cached under "<name>-crop-<pct>", so the same sprite and percentage return one
		// shared sprite.
		string strSprCrop = spr.name + "-crop-" + nPct.ToString();
		Sprite sprCrop;
		if (instance.m_cacheSpr.FTryGetFromCache(strSprCrop, out sprCrop))
		{
			return sprCrop;
		}

		if (spr.texture == null)
		{
			return spr;
		}

		Rect rectNew = spr.textureRect;
		// Example: a 200 px tall rect at 25% gives dyNew 50, so yMin moves up to yMax - 50.
		float dyNew = rectNew.height * nPct / 100;
		rectNew.yMin = rectNew.yMax - dyNew;

		// Sprite.pivot is in pixels but Sprite.Create wants a 0..1 fraction, so it is divided by
		// the cropped rect's size.
		Vector2 pivotNew = spr.pivot;
		pivotNew.x /= rectNew.width;
		pivotNew.y /= rectNew.height;

		sprCrop = Sprite.Create(spr.texture, rectNew, pivotNew, spr.pixelsPerUnit, 0, SpriteMeshType.FullRect);
		sprCrop.name = strSprCrop;
		instance.m_cacheSpr.AddToCache(strSprCrop, sprCrop, true);
		return sprCrop;
	}

	// old AssetLoader code below

	public static void Checkpoint() { instance.m_cacheSpr.Checkpoint(); }

	/// <summary>
	/// Keys floats to thousandths so near-equal values share a cache entry; 0.5 becomes 500.
	/// </summary>
	private static int NSnap(float g)
	{
		return (int)(g * 1000);
	}

	/// <summary>
	/// Names may carry ",xPivot,yPivot,scale" after the file name; a pivot parsed there counts as
	/// pixels rather than a fraction.
	/// </summary>
	SpriteMetadata SmdFromData(string strName, float pixelsPerUnit, Vector2 vecOrigin, bool fForcePivot, bool fTightMesh)
	{
		// check for metadata and strip it if present
		string[] aStr = StrStripSpriteName(strName).Split(new char[] { ',' });

		// A negative pixelsPerUnit means use the PPU_WAA default.
		if (pixelsPerUnit < 0f)
		{
			pixelsPerUnit = SpriteLoader.PPU_WAA;
		}

		SpriteMetadata smd;
		if (aStr[0].EndsWith(".png"))
		{
			smd.baseName = aStr[0].Substring(0, aStr[0].Length - ".png".Length);
			smd.fullName = aStr[0];
		}
		else
		{
			smd.baseName = aStr[0];
			smd.fullName = aStr[0] + ".png";
		}

		smd.pixelsPerUnit = pixelsPerUnit;
		smd.origin = vecOrigin;
		smd.normalizeOriginX = false;
		smd.normalizeOriginY = false;
		smd.tightMesh = fTightMesh;

		// apply sprite info
		MSprites.SpriteInfo spinfo = MSprites.SpinfoGet(smd.baseName);
		// The sprite info may rename the base sprite, so the name used for loading can differ from
		// the requested one.
		smd.baseName = spinfo.strSprite; 

		if (fForcePivot == false)
		{
			if ((spinfo.flags & MSprites.SpriteInfoFlags.PivotX) != 0)
			{
				smd.origin.x = spinfo.xPivot;
				smd.normalizeOriginX = true;
			}

			if ((spinfo.flags & MSprites.SpriteInfoFlags.PivotY) != 0)
			{
				smd.origin.y = spinfo.yPivot;
				smd.normalizeOriginY = true;
			}
		}

		if ((spinfo.flags & MSprites.SpriteInfoFlags.Scale) != 0)
		{
			// Scale is applied by dividing PPU, so a scale of 2 doubles the sprite's size in world
			// units.
			smd.pixelsPerUnit /= spinfo.scale;
		}


		// apply metadata
		if (fForcePivot == false && aStr.Length >= 3)
		{
			float gXpivot;
			if (!string.IsNullOrEmpty(aStr[1].Trim()) && MData.FTryParseFloat(aStr[1], out gXpivot))
			{
				smd.origin.x = gXpivot;
				smd.normalizeOriginX = true;
			}

			float gYpivot;
			if (!string.IsNullOrEmpty(aStr[2].Trim()) && MData.FTryParseFloat(aStr[2], out gYpivot))
			{
				smd.origin.y = gYpivot;
				smd.normalizeOriginY = true;
			}
		}

		float gScale;
		// Scales at or below 0.0001 are ignored so that PPU is never divided by zero.
		if (aStr.Length > 3 && MData.FTryParseFloat(aStr[3], out gScale) && gScale > 0.0001f)
		{
			smd.pixelsPerUnit /= gScale;
		}

		smd.tightMesh = fTightMesh;

		return smd;
	}

	Sprite SpriteForNameInternal(string str, float pixelsPerUnit, Vector2 origin, bool fForcePivot, bool fTightMesh)
	{
		if (str == null)
		{
			return null;
		}
		SpriteMetadata smd = SmdFromData(str, pixelsPerUnit, origin, fForcePivot, fTightMesh);

		// NOTE: I have (obsoletely, I think based on the below performance) added rect scaling and snapping
		// for segments. Don't recall why but they can probably go away.
		string strHandle = string.Format("{0}::{1}@{2}x{3}{4}", smd.baseName,
				 NSnap(smd.pixelsPerUnit),
				 smd.normalizeOriginX == true ? ((int)smd.origin.x) : (NSnap(smd.origin.x)),
				 smd.normalizeOriginY == true ? ((int)smd.origin.y) : NSnap(smd.origin.y),
				 fTightMesh ? "" : "_rect");

		Sprite spr;

		if (m_cacheSpr.FTryGetFromCache(strHandle, out spr))
		{
			return spr;
		}

		bool fIsNewSprite;
		if (TryLoadResourceOrDevCache(smd, out spr, out fIsNewSprite))
		{
			if (logSpriteCaches)
			{
				MDebug.LogFormat("didn't find {0} mesh, so loading rect {1} @ pct ({2}, {3})", smd.baseName, spr.textureRect, spr.pivot.x / spr.textureRect.width, spr.pivot.y / spr.textureRect.height);
			}
			m_cacheSpr.AddToCache(strHandle, spr, fIsNewSprite);
			return spr;
		}

		return null;
	}

	/// <summary>
	/// Returns true with fIsNewSprite false when an existing asset sprite is reused as it is; only
	/// sprites made here are flagged as new.
	/// </summary>
	bool TryLoadResourceOrDevCache(SpriteMetadata smd, out Sprite spr, out bool fIsNewSprite)
	{
		spr = null;

		// legacy bad behavior, just skip this register
		if (String.IsNullOrEmpty(smd.baseName))
		{
			fIsNewSprite = false;
			return false;
		}

		// cache typical performance
		// 78k sprites... unsubdivided, 20,000 segment objs in 20 seconds, uncached
		// 35k with cache warm: 2500 objs/second
		// 15k with cache warm: 5500/s

		// do servers or stress tests bypass this registration system to load their own assets?
		// haven't got slow and fat till the disparity can be explained

		// no meshing necessary:
		// 78k sprites... unsubdivided, 20,000 segments objs in 7 seconds, uncached
		// ditto; 15k @ 11k/s with cache warm
		Texture2D tex = null;
		Rect rectSegment = Rect.zero;
		Rect rectSprite = Rect.zero;
		Vector2 offset = Vector2.zero;

		// step one: attempt to reuse sprite
		Sprite spriteBase = SprLoad(SERVER_PATH_PREFIX, smd.baseName);
		if (spriteBase != null)
		{
			// An asset sprite is reused only when both PPU and pivot match; otherwise its texture
			// and rects are used to build a new sprite.
			if (Mathf.Abs(spriteBase.pixelsPerUnit - smd.pixelsPerUnit) < 0.0001f)
			{
				bool fPivotsMatch = false;
				// sprite pre-divides the texture size into the offset, which we've done
				// before this function is called; reverse those numbers for comparison
				if (smd.origin == PIVOT_DONT_CARE)
				{
					fPivotsMatch = true;
				}
				else
				{
					Vector2 originTest = smd.origin;
					Rect ri = spriteBase.rect;
					if (!smd.normalizeOriginX)
					{
						originTest.x *= ri.width;
					}
					if (smd.normalizeOriginY)
					{
						// Pixel pivots count Y down from the top, so they are flipped before
						// comparing with Unity's bottom-up pivot.
						originTest.y = ri.height - originTest.y;
					}
					else
					{
						originTest.y = originTest.y * ri.height;
					}
					fPivotsMatch = (spriteBase.pivot - originTest).sqrMagnitude < 0.01f;
				}

				if (fPivotsMatch)
				{
					// fully reuse!!!
					if (logSpriteCaches)
					{
						MDebug.LogFormat("reusing {0} for rect request", smd.baseName);
					}

					spr = spriteBase;
					fIsNewSprite = false;
					return true;
				}
			}
			// Reusing textureRect and textureRectOffset keeps packed or trimmed atlas sprites
			// aligned.
			tex = spriteBase.texture;
			rectSegment = spriteBase.textureRect;
			rectSprite = spriteBase.rect;
			offset = spriteBase.textureRectOffset;
		}

		// step two: load resource texture if needed
		if (tex == null)
		{
			tex = TexLoadResource(smd.baseName);
		}
		if (tex == null)
		{
			fIsNewSprite = false;
			return false;
		}

		// A bare texture has no rect, so the whole texture is used.
		if (rectSegment.size == Vector2.zero)
		{
			rectSegment = new Rect(0, 0, tex.width, tex.height);
			rectSprite = rectSegment;
		}

		// The pivot is turned into a fraction of the trimmed segment, removing the trim offset; Y
		// pixel pivots count down from the top.
		Vector2 originFinal = smd.origin;
		if (smd.normalizeOriginX)
		{
			originFinal.x = (originFinal.x - offset.x) / rectSegment.width;
		}
		else
		{
			originFinal.x = (originFinal.x * rectSprite.width - offset.x) / rectSegment.width;
		}
		if (smd.normalizeOriginY)
		{
			originFinal.y = (rectSprite.height - originFinal.y - offset.y) / rectSegment.height;
		}
		else
		{
			originFinal.y = (originFinal.y * rectSprite.height - offset.y) / rectSegment.height;
		}

		tex.wrapMode = TextureWrapMode.Clamp;

		spr = Sprite.Create(tex, rectSegment,
			originFinal,
			smd.pixelsPerUnit,
			0,
			smd.tightMesh ? SpriteMeshType.Tight : SpriteMeshType.FullRect);

		if (spr == null)
		{
			fIsNewSprite = false;
			return false;
		}

		spr.name = smd.baseName;

		fIsNewSprite = true;
		return true;
	}

	Texture2D TexLoadResource(string strBaseName)
	{
		string str = Path.Combine("sprites", strBaseName);

		// Asset bundles come before Resources, so a bundled texture hides a Resources copy with
		// the same name.
		var tex = AssetBundleManager.Load<Texture2D>(str + ".png");
		if (tex != null)
			return tex;

		tex = Resources.Load<Texture2D>(str);

		return tex;
	}

	Sprite SprLoad(string strPathPrefix, string strBaseName)
	{
		string str = Path.Combine(strPathPrefix, strBaseName);

		var spr = AssetBundleManager.Load<Sprite>(str + ".png");
		if (spr != null)
			return spr;

		spr = Resources.Load<Sprite>(str);

		return spr;
	}
}
