/*
 * Adapts the dialog for silent-movie scripts by reporting the SilentMovie script type, turning off
 * gutters when triggered, and restyling child UI after each script run while triggered. Pure-black
 * text becomes white, pure-white non-text graphics inside option widgets are darkened to gray, and
 * option button images get the shared fade-to-white material.
 */
using UnityEngine;
using UnityEngine.UI;


public class SilentMovieDialog : Dialog
	{
    #region ======================== Functions

	protected override void OnTrigger()
		{
		base.OnTrigger();

		// Set after base.OnTrigger() returns, so this assignment wins over any value the base call
		// leaves.
		m_fNoGutters = true;
		}

	protected override ScriptType StypeGet()
		{
		return ScriptType.SilentMovie;
		}

	protected override void OnPostRunScript(Result res)
		{
		base.OnPostRunScript(res);

		// Restyling happens only while triggered; otherwise only the base post-run step runs.
		if (isTriggered)
			{//Force black text to be white...
			// Passing true includes inactive children, so hidden text is restyled too.
			foreach (WolText wtTxt in GetComponentsInChildren<WolText>(true))
				{
				// Only colours equal to Color.black, alpha included, are swapped; other dark or
				// semi-transparent colours stay as they are.
				if (wtTxt.color == Color.black)
					wtTxt.color = Color.white;
				}

			//Gray out all buttons...
			foreach (OptionSay os in GetComponentsInChildren<OptionSay>(true))
				{
				foreach (MaskableGraphic mg in os.GetComponentsInChildren<MaskableGraphic>(true))
					{
					// Text graphics are skipped here so the white text set above keeps its colour.
					if (mg as WolText == null)
						{
						Color clrMask = mg.color;
						if (clrMask == Color.white)
							{
							// Only RGB changes, so a white graphic becomes (0.25, 0.25, 0.25) with
							// its alpha kept.
							clrMask.r = clrMask.g = clrMask.b = 0.25f;
							mg.color = clrMask;
							}
						}
					}
				}

			// Same graying pass, applied to the icon-and-say option widgets.
			foreach (OptionsIconAndSay os in GetComponentsInChildren<OptionsIconAndSay>(true))
				{
				foreach (MaskableGraphic mg in os.GetComponentsInChildren<MaskableGraphic>(true))
					{
					if (mg as WolText == null)
						{
						Color clrMask = mg.color;
						if (clrMask == Color.white)
							{
							clrMask.r = clrMask.g = clrMask.b = 0.25f;
							mg.color = clrMask;
							}
						}
					}
				}

			//remove the boxes from around buttons
			foreach (OptionButton ob in GetComponentsInChildren<OptionButton>(true))
				{
				Image _i = ob.image;
				// Buttons without an image are skipped; the rest all share the single
				// fadeToWhiteMaterial from SWOLE.instance.
				if (_i != null)
					_i.material = SWOLE.instance.fadeToWhiteMaterial;
				}
			}
		}

    #endregion ======================== Functions
	}
