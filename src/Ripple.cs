/*
 * Records timed ring ripples at world positions and draws them as a screen distortion. A lazily
 * created singleton stores each ring as a RippleRecord. LateUpdate drops expired records and keeps
 * the component registered with DistortPostProcess only while records remain. Run draws one quad
 * per live ring, with its screen size and shape packed into the material's _Params.
 */
using UnityEngine;
using System.Collections.Generic;

public class Ripple : MonoBehaviour, DistortPostProcess.IDistortionSource
{
	private static Ripple s_ripple = null;
	public static Ripple instance
	{
		get
		{
			if (s_ripple == null)
			{
				s_ripple = PrefabLoader.Create<Ripple>("prefabs/postprocess_ripple");
				// Subscribed alongside creating the singleton, so that pending ripples are dropped
				// whenever a Waa is about to load.
				Waa.onWaaWillLoad += ((Waa waa) => { Clear(); });
			}
			return s_ripple;
		}
	}

	public Material rippleMaterial;
	
	[System.Serializable]
	public struct RippleRecord
	{
		public double t0;
		public Vector3 pos;
		public float width;
		public float speed;
		public float lifetime;
	}

	List<RippleRecord> m_aryRiprec = new List<RippleRecord>();

	static public void Clear()
	{
		var ripple = s_ripple;
		if (ripple == null)
			return;

		ripple.ClearInternal();
	}

	public void Trigger(Vector3 posWorld, string strRipple)
	{
		var mripple = MRipple.RippleFind(strRipple);
		if (mripple == null)
			return;

		foreach (var ring in mripple.rings)
		{
			TriggerInternal(posWorld, ring.width, ring.speed, ring.lifetime, ring.delay);
		}
	}

	public void Trigger(Vector3 posWorld, float sWidth, float sv, float dT)
	{
		TriggerInternal(posWorld, sWidth, sv, dT, 0f);
	}
	public void TriggerInternal(Vector3 posWorld, float sWidth, float sv, float dT, float dTDelay)
	{
		if (dT < .0001f)
			return;

		RippleRecord riprec;
		riprec.t0 = Clock.World.T() + dTDelay;
		// The start is pushed back by width/speed so the ring can fade in before it begins to
		// spread; width 2 at speed 4 starts 0.5 after the delay.
		if (sv > .0001f)
			riprec.t0 += sWidth/sv;
		riprec.pos = posWorld;
		riprec.width = sWidth;
		riprec.speed = sv;
		riprec.lifetime = dT;

		m_aryRiprec.Add(riprec);
	}

	void ClearInternal()
	{
		m_aryRiprec.Clear();
	}

	bool isRunning
	{
		set
		{
			if (value)
				DistortPostProcess.AddDistortionSource(this);
			else
				DistortPostProcess.RemoveDistortionSource(this);
		}
	}

	void LateUpdate ()
	{
		// While the world clock is paused, records neither expire nor change the registration.
		if (Clock.World.IsPaused())
			return;

		double tNow = Clock.World.T();
		for (int i=m_aryRiprec.Count-1; i >= 0; i--)
		{
			var riprec = m_aryRiprec[i];
			if (tNow > riprec.t0 + riprec.lifetime)
				m_aryRiprec.RemoveQuick(i);
		}

		isRunning = m_aryRiprec.Count > 0;
	}

	public void Run(RenderTexture rtexDst)
	{
		if (rippleMaterial == null)
			return;

		GL.PushMatrix();
		GL.LoadPixelMatrix(0, UpRender.renderWidth, 0, UpRender.renderHeight);

		double tNow = Clock.World.T();

		for (int i=0; i < m_aryRiprec.Count; i++)
		{
			var riprec = m_aryRiprec[i];
			float tT = (float)(tNow - riprec.t0);
			if (tT > riprec.lifetime)
				continue;

			float sRadius = riprec.speed * Mathf.Clamp(tT, 0, riprec.lifetime);
			float sWidth;
			// Before t0 the width grows as the square of the fade-in fraction; after t0 it is 1
			// minus the square of the elapsed fraction of the lifetime. With width 2, speed 4,
			// lifetime 1 and tT 0.5, the radius is 2 and the width 2×0.75=1.5.
			if (tT < 0)
			{
				sWidth = Mathf.Clamp01(1f + tT/(riprec.width/riprec.speed));
				sWidth = sWidth * sWidth;
			}
			else
			{
				sWidth = Mathf.Clamp01(tT/riprec.lifetime);
				sWidth = 1f - sWidth*sWidth;
			}

			sWidth *= riprec.width;

			Vector2 posScreen = UpRender.PosRenderToScreen(RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, riprec.pos));
			Vector4 v4Params = UpRender.PosRenderToScreen(RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, riprec.pos + new Vector3(sRadius + sWidth, sRadius + sWidth))) - posScreen;
			float sHalf = sRadius + sWidth;
			// z and w give radius and width as fractions of their sum, 2/3.5≈0.57 and 1.5/3.5≈0.43
			// in that example, and both are 0 when the sum is 0.
			v4Params.z = sHalf > 0 ? sRadius / sHalf : 0;
			v4Params.w = sHalf > 0 ? sWidth / sHalf : 0;

			rippleMaterial.SetVector("_Params", v4Params);
			rippleMaterial.SetPass(0);

			GL.Begin(GL.QUADS);
			GL.TexCoord2(-1, -1);
			GL.Vertex(posScreen);
			GL.TexCoord2(-1, 1);
			GL.Vertex(posScreen);
			GL.TexCoord2(1, 1);
			GL.Vertex(posScreen);
			GL.TexCoord2(1, -1);
			GL.Vertex(posScreen);
			GL.End();
		}

		GL.PopMatrix();
	}
}
