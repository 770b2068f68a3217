/*
 * Picks and caches materials for sprite, skinned-mesh and particle renderers, loading each from
 * shader_cache/ by shader name plus a type suffix. Sprite material parameters become floats,
 * vectors or sprite textures in a MaterialPropertyBlock. That block is applied to the renderer and
 * cached with the sprites it uses, so later calls for the same name reuse both until one of those
 * sprites is destroyed. All calls share the static dictionaries and the single scratch block
 * s_mpb.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Shaderer
{
	/// <summary>
	/// Splits a vector string such as "(1,2,3)" into "1", "2", "3"; RemoveEmptyEntries discards the
	/// empty pieces left by the brackets.
	/// </summary>
	static readonly char[] s_aChSplitMaterialParmVector = new char[] { '(', ',', ')' };
	public const string DEFAULT_MATERIAL = "Default";
	public const string LIGHTSOURCE_MATERIAL = "Light";
	public const string NOSHADOW_MATERIAL = "NoShadow";
	private const string MATERIAL_PATH = "shader_cache/";
	private const string SPRITE_SUFFIX = "Sprite";
	private const string SKINNED_SUFFIX = "Skinned";
	private const string PARTICLE_SUFFIX = "Particle";

	public static       Material MatSpriteDefault
	{
		get
		{
			if (s_matSpriteDefault == null)
			{
				s_matSpriteDefault = PrefabLoader.Load<Material>(MATERIAL_PATH + "DefaultSprite", ".mat");
				// Runs only on the first load; later reads return the same instance with this
				// value already set.
				s_matSpriteDefault.SetFloat(Y_CUTOFF, DEFAULT_Y_CUTOFF);
			}
			return s_matSpriteDefault;
		}
	}
	public const string Y_CUTOFF = "_YCutoff";
	public const float DEFAULT_Y_CUTOFF = -1000000;
	static Material s_matSpriteDefault;

	static Dictionary<string, Material> s_mpStrShaderMatSprite = new Dictionary<string, Material>();
	static Dictionary<string, MaterialPropertyInfo> s_mpStrShaderMpi = new Dictionary<string, MaterialPropertyInfo>();
	static Dictionary<string, Material> s_mpStrShaderMatSkinned = new Dictionary<string, Material>();
	static Dictionary<string, Material> s_mpStrShaderMatParticle = new Dictionary<string, Material>();

	static MaterialPropertyBlock s_mpb = new MaterialPropertyBlock();

	/// <summary>
	/// Sets the sprite shader for a given renderer when rendering a sprite.
	/// </summary>
	public static void SetSpriteShader(Renderer rend, string strName)
	{
		if (rend == null)
			return;

		if (string.IsNullOrEmpty(strName))
		{
			rend.sharedMaterial = MatSpriteDefault;
			return;
		}

		Material mat;
		if (s_mpStrShaderMatSprite.TryGetValue(strName, out mat))
		{
			MaterialPropertyInfo mpi;
			// If no entry was stored for this name, mpi stays default, with null block and
			// sprites, and the cached material is used as is.
			s_mpStrShaderMpi.TryGetValue(strName, out mpi);
			bool goodSprites = true;

			//Sometimes the sprites may have been destroyed since the last load so we need to check to see if the material is using valid sprites
			//If not they have to be reloaded
			if (mpi.sprites != null)
			{
				for (int j = 0; j < mpi.sprites.Length; ++j)
				{
					// A destroyed Unity object compares equal to null, which is how a stale
					// texture reference is caught here.
					if (mpi.sprites[j] == null)
					{
						goodSprites = false;
						Debug.Log("cached material [" + strName + "] has to reload because sprite " + j.ToString() + " was destroyed");
						break;
					}
				}
			}

			if (goodSprites)
			{
				rend.sharedMaterial = mat;
				if (mpi.mpb != null)
					rend.SetPropertyBlock(mpi.mpb);
				return;
			}
		}

		MMaterial.MatInfo matinfo = MMaterial.MatinfoForName(strName);

		// For a shader named "Water" this loads "shader_cache/WaterSprite".
		mat = PrefabLoader.Load<Material>(MATERIAL_PATH + matinfo.shader + SPRITE_SUFFIX, ".mat");
		if (mat == null)
		{
			rend.sharedMaterial = MatSpriteDefault;
			return;
		}

		rend.sharedMaterial = mat;

		if (matinfo.parms != null)
		{
			// Reads the renderer's current block into s_mpb so the parsed parameters are layered
			// over what is already set.
			rend.GetPropertyBlock(s_mpb);

			List<Sprite> usedSprites = null;
			foreach(var kvp in matinfo.parms)
			{
				try
				{
					if (kvp.Value.StartsWith('('))
					{
						var astrFloat = kvp.Value.Split(s_aChSplitMaterialParmVector, StringSplitOptions.RemoveEmptyEntries);
						// At most four components are read: "(1,2,3,4,5)" uses 1 to 4. Missing
						// components stay 0, and unparsable ones become 0.
						int cComp = astrFloat.Length < 4 ? astrFloat.Length : 4;
						var v4 = Vector4.zero;
						for (int iComp=0; iComp < cComp; ++iComp)
						{
							if (!MData.FTryParseFloat((speedstr)astrFloat[iComp], out float f))
								f = 0f;
							v4[iComp] = f;
						}
						s_mpb.SetVector(kvp.Key, v4);
					}
					else
					{
						if (MData.FTryParseFloat((speedstr)kvp.Value, out float f))
						{
							s_mpb.SetFloat(kvp.Key, f);
						}
						else
						{
							// A value that is neither a vector nor a number is treated as a sprite
							// name.
							Sprite spr = SpriteLoader.SpriteDontCareForName(kvp.Value);
							if (spr != null)
							{
								spr.texture.wrapMode = TextureWrapMode.Repeat;
								s_mpb.SetTexture(kvp.Key, spr.texture);
								Rect rect = spr.rect;
								// Converts the sprite rect from pixels to UV fractions. On a
								// 256-pixel-wide texture, a sprite at x=64 with width 128 gives x
								// 0.25 and width 0.5, so _ST gets scale 0.5 and offset 0.25.
								float xpict = 1.0f/spr.texture.width;
								float ypict = 1.0f/spr.texture.height;
								rect.x *= xpict;
								rect.y *= ypict;
								rect.width *= xpict;
								rect.height *= ypict;

								s_mpb.SetVector(kvp.Key + "_ST", new Vector4(rect.size.x, rect.size.y, rect.min.x, rect.min.y));

								if (usedSprites == null)
									usedSprites = new List<Sprite>();
								usedSprites.Add(spr);
							}
						}
					}
				}
				catch (Exception e)
				{
					// A parameter that throws is skipped after its exception text is passed to
					// Lc.Obj; the remaining parameters are still applied.
					using (Lc.Obj(e.ToString()))
					{
					}
				}
			}

			// The cached entry keeps a reference to s_mpb, so a fresh block must replace it.
			// Otherwise the next call would overwrite the cached values.
			if (!s_mpb.isEmpty)
			{
				rend.SetPropertyBlock(s_mpb);

				MaterialPropertyInfo mpi;
				mpi.mpb = s_mpb;
				mpi.sprites = usedSprites != null ? usedSprites.ToArray() : null;
				s_mpStrShaderMpi[strName] = mpi;

				s_mpb = new MaterialPropertyBlock();
			}
		}

		// The material is cached even when it has no parameters; in that case the cache hit path
		// applies no property block.
		s_mpStrShaderMatSprite[strName] = mat;
	}

	public static void SetSkinnedMeshShader(Renderer rend, string strShader)
	{
		if (rend == null)
			return;

		// Only null falls back to the default; an empty string is used as a name and produces the
		// path "shader_cache/Skinned".
		if (strShader == null)
			strShader = DEFAULT_MATERIAL;

		Material mat;
		if (!s_mpStrShaderMatSkinned.TryGetValue(strShader, out mat))
		{
			mat = PrefabLoader.Load<Material>(MATERIAL_PATH + strShader + SKINNED_SUFFIX, ".mat");
			if (mat == null)
				return;
			s_mpStrShaderMatSkinned[strShader] = mat;
		}

		// Copies the old material's main texture, scale, offset and colour into the block before
		// the swap, so the skinned material keeps showing the same texture.
		var matBase = rend.sharedMaterial;
		if (matBase != null)
		{
			// Clear is needed because s_mpb may still hold values from an earlier call.
			s_mpb.Clear();
			s_mpb.SetTexture("_MainTex", matBase.mainTexture);
			s_mpb.SetVector(("_MainTex_ST"), new Vector4(matBase.mainTextureScale.x, matBase.mainTextureScale.y, matBase.mainTextureOffset.x, matBase.mainTextureOffset.y));
			if (matBase.HasProperty("_Color"))
				s_mpb.SetColor("_Color", matBase.color);
			rend.SetPropertyBlock(s_mpb);
		}

		rend.sharedMaterial = mat;
	}

	public static Material MatParticle(string strShader)
	{
		if (string.IsNullOrEmpty(strShader))
			strShader = DEFAULT_MATERIAL;
		Material mat;
		if (!s_mpStrShaderMatParticle.TryGetValue(strShader, out mat))
		{
			mat = PrefabLoader.Load<Material>(MATERIAL_PATH + strShader + PARTICLE_SUFFIX, ".mat");
			if (mat == null)
			{
				// Without a particle-specific default material, fall back to the default sprite material.
				if (strShader == DEFAULT_MATERIAL)
					return MatSpriteDefault;
				// This result is not cached under the missing name, so each call for that name
				// retries the load before falling back.
				return MatParticle(DEFAULT_MATERIAL);
			}
			s_mpStrShaderMatParticle[strShader] = mat;
		}
		return mat;
	}

	public static         Material MatParallax
	{
		get
		{
			if (s_matParallax == null)
				s_matParallax = PrefabLoader.Load<Material>(PARALLAX_MATERIAL_PATH, ".mat");
			return s_matParallax;
		}
	}
	static Material s_matParallax;
	public const string PARALLAX_MATERIAL_PATH = MATERIAL_PATH + "ParallaxColor";

	public static bool FIsLightMaterial(Material mat)
	{
		if (mat == null)
			return false;
		// Matches by name prefix, so any material named "Light..." counts.
		return mat.name.StartsWithQuick(LIGHTSOURCE_MATERIAL);
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	[System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
	static void CheckCache()
	{
	}

	/// <summary>
	/// Pairs a cached property block with the sprites whose textures it holds.
	/// </summary>
	struct MaterialPropertyInfo
	{
		public MaterialPropertyBlock mpb;
		public Sprite[] sprites;
	}
}
