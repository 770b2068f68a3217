/*
 * Draws queued spots as quads onto a render texture whenever the post-process runs. Callers queue
 * a spot through SpidMakeSpot with a world position, radius and material, keyed by a given id or
 * by the next value of a static counter. RunInPlace maps each spot's extent to fractions of the
 * render size and draws one quad per spot with its material. It then empties the queue, so a spot
 * has to be queued again for every frame in which it should appear.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpotPostProcess : PostProcessEffect
{
	public static SpotPostProcess instance
	{
		get
		{
			if (s_spp == null)
				s_spp = PrefabLoader.Create<SpotPostProcess>("prefabs/postprocess_spot");
			return s_spp;
		}
	}
	static SpotPostProcess s_spp;

	struct SpotRecord
	{
		public Vector3 posWorld;
		public float radius;
		public Material mat;
	}
	Dictionary<int, SpotRecord> m_mpSpidSprec = new Dictionary<int,SpotRecord>();
	static int s_spidLast;

	public static int SpidMakeSpot(Vector3 posWorld, float radius, Material mat, int id = -1)
	{
		var spp = instance;
		if (spp == null)
			return -1;
		return spp.SpidMakeSpotInternal(posWorld, radius, mat, id);
	}

	int SpidMakeSpotInternal(Vector3 posWorld, float radius, Material mat, int id = -1)
	{
		var sprec = new SpotRecord ();
		sprec.posWorld = posWorld;
		sprec.radius = radius;
		sprec.mat = mat;

		if (id < 0)
		{
			// Generated ids start at 1. An explicit id that is already in the map replaces that
			// spot.
			id = s_spidLast = s_spidLast + 1;
		}

		m_mpSpidSprec[id] = sprec;
		return id;
	}

	protected override void Awake ()
	{
		base.Awake ();

		inPlace = true;
	}

	public override void RunInPlace (RenderTexture rtexDst)
	{
		RenderTexture.active = rtexDst;
		GL.PushMatrix ();
		// Sets up coordinates from 0 to 1 on both axes, matching the fractions computed below.
		GL.LoadPixelMatrix (0, 1, 0, 1);

		foreach (SpotRecord sprec in m_mpSpidSprec.Values)
		{
			sprec.mat.SetPass (0);
			// The radius is given in camera space and turned into a world offset, so the quad's
			// corners follow the camera's orientation.
			Vector3 dpos = new Vector3(sprec.radius, sprec.radius, 0);
			dpos = UpRender.worldCamera.transform.TransformVector(dpos);
			Vector2 posMin = RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, sprec.posWorld - dpos);
			Vector2 posMax = RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, sprec.posWorld + dpos);

			// With a render width of 1920, a screen x of 960 becomes 0.5.
			Vector2 xyz = new Vector2(1.0f / UpRender.renderWidth, 1.0f / UpRender.renderHeight);
			posMin = Vector2.Scale(posMin, xyz);
			posMax = Vector2.Scale(posMax, xyz);

			GL.Begin (GL.QUADS);
			// Texture coordinates run from -1 to 1 across the quad, with (0,0) at its centre.
			GL.TexCoord2 (-1, -1); GL.Vertex3 (posMin.x, posMin.y, 0);
			GL.TexCoord2 (-1, 1); GL.Vertex3 (posMax.x, posMin.y, 0);
			GL.TexCoord2 (1, 1); GL.Vertex3 (posMax.x, posMax.y, 0);
			GL.TexCoord2 (1, -1); GL.Vertex3 (posMin.x, posMax.y, 0);
			GL.End ();
		}
		GL.PopMatrix ();

		GL.Flush ();
		RenderTexture.active = null;

		// Emptied after drawing, so each spot lasts a single pass.
		m_mpSpidSprec.Clear ();
	} // RunInPlace()
};
