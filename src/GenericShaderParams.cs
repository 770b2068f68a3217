/*
 * Holds shader level, cutoff and alpha values and writes them into a MaterialPropertyBlock. The
 * block is either one the caller supplies or, for the Renderer overloads, one shared static block.
 * The Renderer overloads fill that block from the renderer, change it, and write it back.
 */
using UnityEngine;

public struct GenericShaderParams
{
	public const string BLACK_LEVEL = "_BlackLevel";
	public const string WHITE_LEVEL = "_WhiteLevel";
	public const string Y_CUTOFF = "_YCutoff";
	public const string COLOR = "_Color";

	public float alpha;
	public float blackLevel;
	public float whiteLevel;
	public float yCutoff;

	static MaterialPropertyBlock s_mpb;
	/// <summary>
	/// Created on first use and shared by every Renderer overload, so each of those overloads
	/// reloads it with GetPropertyBlock before writing, replacing whatever an earlier renderer left
	/// in it.
	/// </summary>
	static MaterialPropertyBlock mpbGlobal
	{
		get {
			if (s_mpb == null)
				s_mpb = new MaterialPropertyBlock();
			return s_mpb;
		}
	}

	/// <summary>
	/// None is a static field, so the static constructor gives it its defaults: alpha 1, levels
	/// spanning 0 to 1, and the Shaderer default cutoff.
	/// </summary>
	static GenericShaderParams()
	{
		None.alpha = 1.0f;
		None.blackLevel = 0.0f;
		None.whiteLevel = 1.0f;
		None.yCutoff = Shaderer.DEFAULT_Y_CUTOFF;
	}
	public static GenericShaderParams None;

	public void ApplyLevels(MaterialPropertyBlock mpb)
	{
		mpb.SetFloat(BLACK_LEVEL, blackLevel);
		mpb.SetFloat(WHITE_LEVEL, whiteLevel);
	}
	public void ApplyYCutoff(MaterialPropertyBlock mpb)
	{
		mpb.SetFloat(Y_CUTOFF, yCutoff);
	}

	public void ApplyWithAlpha(MaterialPropertyBlock mpb, Color col, float uAlpha)
	{
		mpb.SetColor(COLOR, col.WithAlpha(uAlpha));
		ApplyLevels(mpb);
		ApplyYCutoff(mpb);
	}
	public void ApplyWithoutAlpha(MaterialPropertyBlock mpb)
	{
		ApplyLevels(mpb);
		ApplyYCutoff(mpb);
	}

	public void ApplyWithAlpha(Renderer rend, float uAlpha)
	{
		var mpb = mpbGlobal;
		rend.GetPropertyBlock(mpb);
		var col = mpb.GetColor(COLOR);
		// A clear colour in the block counts as unset: the colour comes from the shared material
		// if it has _Color, else white, before the alpha is applied.
		if (col == Color.clear)
		{
			var mat = rend.sharedMaterial;
			if (mat != null && mat.HasProperty(COLOR))
				col = mat.GetColor(COLOR);
			else
				col = Color.white;
		}
		ApplyWithAlpha(mpb, col, uAlpha);
		rend.SetPropertyBlock(mpb);
	}

	public void ApplyWithoutAlpha(Renderer rend)
	{
		var mpb = mpbGlobal;
		rend.GetPropertyBlock(mpb);
		ApplyWithoutAlpha(mpb);
		rend.SetPropertyBlock(mpb);
	}
}
