/*
 * Each frame, rebuilds a table of condition-to-asset flags whenever the model load count changes,
 * then, outside menus, evaluates every flag's condition in table order. Post-process flags add one
 * effect each, while world and UI flags fill at most one overlay image apiece, the first true flag
 * of that kind winning. SetOverlay swaps sprites only when the chosen asset id changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WorldOverlay : MonoBehaviour
{
	const string OVERLAYS_BUCKET = "ui_overlays";

	public Image worldOverlayImage;
	public Image UIOverlayImage;

	/// <summary>
	/// Starts at -1 so the first Update calls Init, unless the load count itself is -1.
	/// </summary>
	int m_loadCount = -1;
	struct Flag
	{
		public string        name;
		public string        asset;
		public OverlayKind   kind;
	}
	List<Flag> m_aryFlag = new List<Flag>();
	struct Overlay
	{
		public string id;
		public Image img;
		public AspectRatioFitter arf;
	}
	Overlay overlayWorld;
	Overlay overlayUI;
	enum OverlayKind
	{
		World,
		UI,
		PostProcess,
	}

	void Update()
	{
		if (ModelManager.loadCount != m_loadCount)
		{
			Init();
		}

		// Effects are cleared every frame and re-added below, so a post-process stays on only
		// while its condition holds.
		PostProcessHandler.ClearEffects();

		bool inMenu = SWOLE.instance != null && !GameStateMachine.HasState("gameplay");

		// apply every post process whose condition holds, and at most one world and one UI overlay
		bool fWorld = false, fUI = false;
		if (!inMenu)
		{
			for (int i = 0; i < m_aryFlag.Count; i++)
			{
				switch (m_aryFlag[i].kind)
				{
					case OverlayKind.PostProcess:
						if (!MEvalContext.GetBool(Madlib.Str((speedstr)m_aryFlag[i].name), false, false))
						{
							continue;
						}
						PostProcessHandler.AddEffect(m_aryFlag[i].asset);
						break;

					case OverlayKind.World:
						if (fWorld || !MEvalContext.GetBool(Madlib.Str((speedstr)m_aryFlag[i].name), false, false))
						{
							continue;
						}
						fWorld = true;
						SetOverlay(ref overlayWorld, m_aryFlag[i].asset);
						break;

					case OverlayKind.UI:
						if (fUI || !MEvalContext.GetBool(Madlib.Str((speedstr)m_aryFlag[i].name), false, false))
						{
							continue;
						}
						fUI = true;
						SetOverlay(ref overlayUI, m_aryFlag[i].asset);
						break;
				}
			}
		}

		// if no overlay, disable it
		if (!fWorld)
		{
			SetOverlay(ref overlayWorld, null);
		}
		if (!fUI)
		{
			SetOverlay(ref overlayUI, null);
		}
	}

	void Init()
	{
		m_loadCount = ModelManager.loadCount;
		m_aryFlag.Clear();

		// This placeholder differs from null, so the first SetOverlay call after Init applies,
		// even when it passes null.
		overlayWorld.id = "NOTHING_IS_HERE";
		overlayWorld.img = worldOverlayImage;
		overlayWorld.arf = worldOverlayImage.GetComponent<AspectRatioFitter>();

		overlayUI.id = "NOTHING_IS_HERE";
		overlayUI.img = UIOverlayImage;
		overlayUI.arf = UIOverlayImage.GetComponent<AspectRatioFitter>();

		MBucket bucketOverlays = ModelManager.GetBucket(OVERLAYS_BUCKET);
		if (bucketOverlays == null)
		{
			return;
		}
		foreach (string str in bucketOverlays.lines)
		{
			string[] aryStr = str.Split(',');
			// Only lines with exactly two comma-separated fields are kept, and the asset's prefix
			// picks the kind: "night, ui_dark" becomes a UI flag.
			if (aryStr.Length == 2)
			{
				Flag flag;
				flag.name = aryStr[0].Trim();
				flag.asset = aryStr[1].Trim();
				if (flag.asset.StartsWith("postprocess"))
				{
					flag.kind = OverlayKind.PostProcess;
				}
				else if (flag.asset.StartsWith("ui"))
				{
					flag.kind = OverlayKind.UI;
				}
				else
				{
					flag.kind = OverlayKind.World;
				}
				m_aryFlag.Add(flag);
			}
		}
	}

	void SetOverlay(ref Overlay overlay, string id)
	{
		// An unchanged id returns here, so the same sprite is not reloaded every frame.
		if (id == overlay.id)
		{
			return;
		}

		overlay.id = id;

		Sprite spr = SpriteLoader.SpriteDontCareForName(id, -1f);
		if (spr == null)
		{
			overlay.img.gameObject.SetActive(false);
		}
		else
		{
			overlay.img.sprite = spr;
			overlay.img.gameObject.SetActive(true);

			if (overlay.arf != null)
			{
				Vector2 vecSize = spr.rect.size;
				// A 200 by 100 sprite gives an aspect ratio of 2.0.
				overlay.arf.aspectRatio = vecSize.x / vecSize.y;
			}
		}
	}
}
