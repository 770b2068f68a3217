/*
 * Keeps a static registry of enabled effect components and runs them as one chain over a camera
 * image. Components join in OnEnable and leave in OnDisable; PostProcess sorts them by sortKey,
 * chains the out-of-place Run calls through at most two temporary textures, and lets in-place
 * effects edit the current texture between them.
 */
using UnityEngine;
using System.Collections.Generic;

public class PostProcessEffect : MonoBehaviour
{
	public static bool DEBUG_LOGGING = false;
	static private List<PostProcessEffect> s_aryPpe = new List<PostProcessEffect>();
	static private System.Comparison<PostProcessEffect> s_fnNComparePostProcessEffects = NComparePostProcessEffects;

	static private int s_nIdLast = 0;

	public int priority;

	int m_nId;
	/// <summary>
	/// Priority dominates and the id breaks ties within a priority: priority 2 with id 7 gives 207,
	/// which sorts before priority 3 with id 1 (301).
	/// </summary>
	public int sortKey { get { return priority*100 + m_nId; } }

	public bool inPlace { get; protected set; }

	public static bool hasEffects { get { return s_aryPpe.Count > 0; } }

	static public bool HasEffect<T>() where T:PostProcessEffect
	{
		if (s_aryPpe == null)
			return false;
		for (int i=0; i<s_aryPpe.Count; i++)
		{
			var ppe = s_aryPpe[i];
			if (typeof(T).IsAssignableFrom(ppe.GetType()))
				return true;
		}

		return false;
	}

	static public void PostProcess(RenderTexture rtexSrc, RenderTexture rtexDst)
	{
		if (s_aryPpe.Count == 0)
		{
			Graphics.Blit(rtexSrc, rtexDst);
			return;
		}

		s_aryPpe.Sort(s_fnNComparePostProcessEffects);

		// Index just past the last effect that is not in place; the in-place effects after it run
		// later on rtexDst. For [A out, B in, C out, D in] it is 3.
		int iOutOfPlace = s_aryPpe.Count;
		while (iOutOfPlace > 0 && s_aryPpe[iOutOfPlace-1].inPlace)
			iOutOfPlace--;

		RenderTexture rtexTmp0 = null, rtexTmp1 = null;
		RenderTexture rtexCur = rtexSrc;
		if (iOutOfPlace > 0)
		{
			RenderTexture rtexNext = null;
			for (int i=0; i<iOutOfPlace-1; i++)
			{
				var ppe = s_aryPpe[i];
				if (ppe.inPlace)
				{
					ppe.RunInPlace(rtexCur);
					continue;
				}

				// The first out-of-place pass writes to a fresh temporary; later passes swap
				// between two of them, so no more than two are ever allocated.
				if (rtexNext == null)
				{
					rtexNext = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, rtexSrc.format);
					if (rtexTmp0 == null)
						rtexTmp0 = rtexNext;
					else if (rtexTmp1 == null)
						rtexTmp1 = rtexNext;
				}

				ppe.Run(rtexCur, rtexNext);
				if (rtexCur == rtexSrc)
				{
					rtexCur = rtexNext;
					rtexNext = null;
				}
				else
				{
					var tmp = rtexCur;
					rtexCur = rtexNext;
					rtexNext = tmp;
					continue;
				}
			}
			// The last out-of-place effect writes straight into rtexDst, so in the example A goes
			// from source to a temporary, B edits that temporary, C writes rtexDst and D edits
			// rtexDst.
			s_aryPpe[iOutOfPlace-1].Run(rtexCur, rtexDst);
		}
		else
		{
			Graphics.Blit(rtexSrc, rtexDst);
		}

		for (int i=iOutOfPlace; i < s_aryPpe.Count; i++)
		{
			s_aryPpe[i].RunInPlace(rtexDst);
		}


		if (rtexTmp0 != null)
			RenderTexture.ReleaseTemporary(rtexTmp0);
		if (rtexTmp1 != null)
			RenderTexture.ReleaseTemporary(rtexTmp1);
	}

	static int NComparePostProcessEffects(PostProcessEffect ppeA, PostProcessEffect ppeB)
	{
		return ppeA.sortKey - ppeB.sortKey;
	}

	protected virtual void Awake()
	{
		inPlace = false;
		// Ids count from 1 to 100 and then wrap, which keeps them within one priority step of
		// sortKey.
		m_nId = ++s_nIdLast;
		if (s_nIdLast >= 100)
			s_nIdLast = 0;
	}

	public virtual void OnEnable()
	{
		isRunning = true;
	}

	public virtual void OnDisable()
	{
		isRunning = false;
	}

	protected bool isRunning
	{
		get { return s_aryPpe.Contains(this); }
		set
		{
			if (value)
			{
				if (!s_aryPpe.Contains(this))
				{
					s_aryPpe.Add(this);
				}
			}
			else
			{
				if (s_aryPpe.Contains(this))
				{
					s_aryPpe.Remove(this);
				}
			}
		}
	}

	public virtual void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
	{
		Graphics.Blit(rtexSrc, rtexDst);
	}

	public virtual void RunInPlace(RenderTexture rtexDst)
	{
	}
}
