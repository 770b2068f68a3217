using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's small helpers on engine and system types, called in extension form and, for a few,
/// as ExtensionMethods.X. Global, since no caller imports a namespace for them.
/// </summary>
public static class ExtensionMethods
{
	// UI conditions are entries of this bucket.
	const string BUCKET_UI_CONDITIONS = "ui_generic";

	#region Colors and vectors

	public static Color WithAlpha(this Color clr, float a)
	{
		clr.a = a;
		return clr;
	}

	public static Vector2 WithX(this Vector2 v, float x)
	{
		v.x = x;
		return v;
	}

	public static Vector2 WithY(this Vector2 v, float y)
	{
		v.y = y;
		return v;
	}

	public static Vector3 WithY(this Vector3 v, float y)
	{
		v.y = y;
		return v;
	}

	public static Vector3 WithZ(this Vector3 v, float z)
	{
		v.z = z;
		return v;
	}

	public static Vector3 WithZ(this Vector2 v, float z)
	{
		return new Vector3(v.x, v.y, z);
	}

	// The floor point (x, z) of a world position.
	public static Vector2 Xz(this Vector3 v)
	{
		return new Vector2(v.x, v.z);
	}

	// A floor point (x, z) lifted back into the world at height y.
	public static Vector3 WithY3(this Vector2 xz, float y)
	{
		return new Vector3(xz.x, y, xz.y);
	}

	// Rounds x and y to whole pixels; z is kept.
	public static Vector3 Snap(this Vector3 v)
	{
		v.x = Mathf.Round(v.x);
		v.y = Mathf.Round(v.y);
		return v;
	}

	public static Vector3 Abs(this Vector3 v)
	{
		return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
	}

	// Each component's sign as Mathf.Sign gives it, so zero counts as positive.
	public static Vector3 Sign(this Vector3 v)
	{
		return new Vector3(Mathf.Sign(v.x), Mathf.Sign(v.y), Mathf.Sign(v.z));
	}

	public static bool Approximately(this Vector3 a, Vector3 b)
	{
		return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.y, b.y) && Mathf.Approximately(a.z, b.z);
	}

	// A random value in the range [x, y].
	public static float Rand(this Vector2 range)
	{
		return UnityEngine.Random.Range(range.x, range.y);
	}

	// Rotates counterclockwise by gRadians.
	public static Vector2 Rotate(this Vector2 v, float gRadians)
	{
		float gCos = Mathf.Cos(gRadians);
		float gSin = Mathf.Sin(gRadians);
		return new Vector2(v.x * gCos - v.y * gSin, v.x * gSin + v.y * gCos);
	}

	// The 2-D cross product: positive when b turns counterclockwise from a.
	public static float Cross(this Vector2 a, Vector2 b)
	{
		return a.x * b.y - a.y * b.x;
	}

	// Rects that only touch along an edge do not intersect.
	public static bool FIsIntersecting(this Rect a, Rect b)
	{
		return a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;
	}

	// Moves from toward to by at most gMaxDelta, without overshooting.
	public static float FadeTo(this float from, float to, float gMaxDelta)
	{
		if (Mathf.Abs(to - from) <= gMaxDelta)
			return to;
		return from + Mathf.Sign(to - from) * gMaxDelta;
	}

	#endregion

	#region Transforms and game objects

	// True when xfmChild is below xfm at any depth; a transform is not its own child.
	public static bool HasChild(this Transform xfm, Transform xfmChild)
	{
		for (Transform xfmT = xfmChild.parent; xfmT != null; xfmT = xfmT.parent)
		{
			if (xfmT == xfm)
				return true;
		}
		return false;
	}

	// Depth-first search below xfm for the first transform named strName.
	public static Transform FindDescendant(this Transform xfm, string strName)
	{
		for (int i = 0; i < xfm.childCount; i++)
		{
			Transform xfmChild = xfm.GetChild(i);
			if (xfmChild.name == strName)
				return xfmChild;
			Transform xfmFound = xfmChild.FindDescendant(strName);
			if (xfmFound != null)
				return xfmFound;
		}
		return null;
	}

	/// <summary>
	/// Calls pfn on xfm and every transform below it, and says whether all of them passed. A
	/// failure does not stop the others, but a transform that fails is not descended into, since
	/// pfn may have moved it away with its children.
	/// </summary>
	public static bool CheckChildren(this Transform xfm, Func<Transform, bool> pfn)
	{
		if (!pfn(xfm))
			return false;
		// Copied first, since pfn may reparent a child.
		Transform[] aXfmChild = new Transform[xfm.childCount];
		for (int i = 0; i < aXfmChild.Length; i++)
			aXfmChild[i] = xfm.GetChild(i);
		bool fAll = true;
		foreach (Transform xfmChild in aXfmChild)
		{
			if (!xfmChild.CheckChildren(pfn))
				fAll = false;
		}
		return fAll;
	}

	// The component of type T, added if the object lacks one.
	public static T EnsureComponent<T>(this GameObject gobj) where T : Component
	{
		T comp = gobj.GetComponent<T>();
		if (comp == null)
			comp = gobj.AddComponent<T>();
		return comp;
	}

	// Adds to the component's object, as GameObject.AddComponent does.
	public static T AddComponent<T>(this Component comp) where T : Component
	{
		return comp.gameObject.AddComponent<T>();
	}

	// The first T on the object or below it (inactive ones too) whose object is named strName.
	public static T GetComponentInChildrenNamed<T>(this GameObject gobj, string strName) where T : Component
	{
		foreach (T comp in gobj.GetComponentsInChildren<T>(true))
		{
			if (comp.name == strName)
				return comp;
		}
		return null;
	}

	public static T GetComponentInChildrenNamed<T>(this Component comp, string strName) where T : Component
	{
		return comp.gameObject.GetComponentInChildrenNamed<T>(strName);
	}

	#endregion

	#region Scroll views

	// Where a scroll view shows its content: the viewport, or the scroll rect itself without one.
	static RectTransform RtView(ScrollRect scroll)
	{
		return scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
	}

	// rt's rect in the local space of rtSpace.
	static Rect RectIn(RectTransform rt, RectTransform rtSpace)
	{
		Rect rect = rt.rect;
		Vector2 posMin = rtSpace.InverseTransformPoint(rt.TransformPoint(rect.min));
		Vector2 posMax = rtSpace.InverseTransformPoint(rt.TransformPoint(rect.max));
		return Rect.MinMaxRect(Mathf.Min(posMin.x, posMax.x), Mathf.Min(posMin.y, posMax.y), Mathf.Max(posMin.x, posMax.x), Mathf.Max(posMin.y, posMax.y));
	}

	/// <summary>
	/// Scrolls the least distance that brings rt into view, along the axes the view scrolls and
	/// only where the content overflows the view.
	/// </summary>
	public static void JumpTo(this ScrollRect scroll, RectTransform rt)
	{
		RectTransform rtContent = scroll.content;
		if (rt == null || rtContent == null)
			return;
		Rect rectContent = rtContent.rect;
		Vector2 sizeView = RtView(scroll).rect.size;
		Vector2 dSize = rectContent.size - sizeView;
		Rect rectItem = RectIn(rt, rtContent);
		Vector2 posNorm = scroll.normalizedPosition;

		// Horizontal 0 shows the left edge of the content.
		if (scroll.horizontal && dSize.x > 0f)
		{
			float xLeft = rectContent.xMin + posNorm.x * dSize.x;
			if (rectItem.xMin < xLeft)
				xLeft = rectItem.xMin;
			else if (rectItem.xMax > xLeft + sizeView.x)
				xLeft = rectItem.xMax - sizeView.x;
			posNorm.x = Mathf.Clamp01((xLeft - rectContent.xMin) / dSize.x);
		}

		// Vertical 1 shows the top edge of the content.
		if (scroll.vertical && dSize.y > 0f)
		{
			float yTop = rectContent.yMax - (1f - posNorm.y) * dSize.y;
			if (rectItem.yMax > yTop)
				yTop = rectItem.yMax;
			else if (rectItem.yMin < yTop - sizeView.y)
				yTop = rectItem.yMin + sizeView.y;
			posNorm.y = Mathf.Clamp01(1f - (rectContent.yMax - yTop) / dSize.y);
		}

		scroll.normalizedPosition = posNorm;
	}

	public static bool FIsFullyVisible(this ScrollRect scroll, RectTransform rt)
	{
		RectTransform rtView = RtView(scroll);
		Rect rectView = rtView.rect;
		Rect rectItem = RectIn(rt, rtView);
		return rectItem.xMin >= rectView.xMin && rectItem.xMax <= rectView.xMax && rectItem.yMin >= rectView.yMin && rectItem.yMax <= rectView.yMax;
	}

	// Touching the view's edge counts as visible.
	public static bool FIsPartlyVisible(this ScrollRect scroll, RectTransform rt)
	{
		RectTransform rtView = RtView(scroll);
		Rect rectView = rtView.rect;
		Rect rectItem = RectIn(rt, rtView);
		return rectItem.xMin <= rectView.xMax && rectView.xMin <= rectItem.xMax && rectItem.yMin <= rectView.yMax && rectView.yMin <= rectItem.yMax;
	}

	#endregion

	#region Strings

	// Ordinal, so no culture rules are consulted.
	public static bool StartsWithQuick(this string str, string strPrefix)
	{
		return str.StartsWith(strPrefix, StringComparison.Ordinal);
	}

	public static bool FEqualsIgnoreCase(this string str, string strOther)
	{
		return string.Equals(str, strOther, StringComparison.OrdinalIgnoreCase);
	}

	public static bool ContainsIgnoreCase(this string str, string strPart)
	{
		return str.IndexOf(strPart, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	// Read as game data numbers are, the same as speedstr.TryParseInt.
	public static bool TryParseInt(this string str, out int n)
	{
		return MData.FTryParseInt(str, out n);
	}

	public static bool TryParseFloat(this string str, out float g)
	{
		return MData.FTryParseFloat(str, out g);
	}

	public static string Add<T>(this string str, T obj)
	{
		return str + obj;
	}

	#endregion

	#region Collections and time

	// Removes item i by moving the last item into its place, so the order is not kept.
	public static void RemoveQuick<T>(this List<T> ary, int i)
	{
		int iLast = ary.Count - 1;
		ary[i] = ary[iLast];
		ary.RemoveAt(iLast);
	}

	// A shallow copy with the same key comparer.
	public static Dictionary<TKey, TValue> Clone<TKey, TValue>(this Dictionary<TKey, TValue> mp)
	{
		return new Dictionary<TKey, TValue>(mp, mp.Comparer);
	}

	// Rounds down to a whole number of cTicks, e.g. 10000000 ticks for whole seconds.
	public static DateTime Truncate(this DateTime dt, long cTicks)
	{
		return new DateTime(dt.Ticks - dt.Ticks % cTicks, dt.Kind);
	}

	#endregion

	/// <summary>
	/// Whether a UI feature is on: the ui_generic entry named after the condition, read as an
	/// expression (nonzero is on). A condition the data does not name is on.
	/// </summary>
	public static bool F(this UICondition uic)
	{
		MBucket bucket = ModelManager.GetBucket(BUCKET_UI_CONDITIONS);
		if (bucket == null)
			return true;
		string str = bucket.GetString((speedstr)uic.ToString(), null, false);
		if (string.IsNullOrEmpty(str))
			return true;
		return MExpression.EvaluateNoContext((speedstr)str) != 0;
	}
}
