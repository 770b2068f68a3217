using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class VideoOptions : MonoBehaviour
{
	private const string PREFS_VSYNC_COUNT = "vsync_count";

	// Stuff that's visible in the inspector
	public GameObject mainWindow, confirmWindow;
	public GameObject[] desktopOnlyParents;
	public WolDropdown resolutionDropdown;
	public Toggle fullscreenToggle;
	public GameObject linuxFpsToggleLine;
	public Toggle linuxFpsLockToggle;
	public WolDropdown qualityDropdown;
	public Toggle nightmodeToggle;
	public Slider nightmodeSlider;
	public Text nightmodeValue;
	public GameObject nightmodeOff;
	public Toggle lightFlashingToggle;
	public Text confirmCountdownText;
	public string confirmCountdownFormat;
	public int confirmCountdownTimeout = 5;
	public Transform contextControl;
	public GameObject buttonContextControl, sliderContextControl;
	public Selectable closeButton;

	// Stuff backing properties
	List<Resolution> m_aryRes = new List<Resolution>();
	int m_iOption = -1;
	Resolution m_resOriginal;
	bool m_fFullscreenOriginal;
	int m_wDisplay, m_hDisplay;
	List<string> m_aryStrQuality;
	double m_tEndTest;
	SelectionManager m_selman;


	/*
	 * Properties
	 */
	public bool isTesting
	{
		get { return confirmWindow.activeSelf; }
		private set
		{
			confirmWindow.SetActive(value);
			mainWindow.SetActive(!value);
		}
	}


	/*
	 * Single Methods
	 */
	void Awake()
	{
		// Record and display the current resolution and fullscreenness
		m_resOriginal = new Resolution();
		m_resOriginal.width = Screen.width;
		m_resOriginal.height = Screen.height;
		m_resOriginal.refreshRate = 0; // Description in the OnTest() method
		m_fFullscreenOriginal = Screen.fullScreen;
		fullscreenToggle.isOn = m_fFullscreenOriginal;

		if (desktopOnlyParents != null)
		{
			bool fActive = true;

			foreach (GameObject goParent in desktopOnlyParents)
				goParent.SetActive(fActive);
		}

		if (linuxFpsToggleLine)
		{
			linuxFpsToggleLine.SetActive(false);
		}
		else
		{
			// If not Linux, hide linux fps lock toggle
			linuxFpsLockToggle.gameObject.SetActive(false);
		}

		// Fix up any explicit navigation using linuxFpsLockToggle
		// that were in relation to hidden objects.
		Selectable selOldAbove = linuxFpsLockToggle.navigation.selectOnUp, selOldBelow = linuxFpsLockToggle.navigation.selectOnDown;
		Selectable selOldLeft = linuxFpsLockToggle.navigation.selectOnLeft, selOldRight = linuxFpsLockToggle.navigation.selectOnRight;

		if (selOldAbove != null)
		{
			var nav = selOldAbove.navigation;

			if (nav.mode == Navigation.Mode.Explicit)
			{
				nav.selectOnDown = selOldBelow;
				selOldAbove.navigation = nav;
			}
		}

		if (selOldBelow != null)
		{
			var nav = selOldBelow.navigation;

			if (nav.mode == Navigation.Mode.Explicit)
			{
				nav.selectOnUp = selOldAbove;
				selOldBelow.navigation = nav;
			}
		}

		if (selOldLeft != null)
		{
			var nav = selOldLeft.navigation;

			if (nav.mode == Navigation.Mode.Explicit)
			{
				nav.selectOnRight = selOldRight;
				selOldLeft.navigation = nav;
			}
		}

		if (selOldRight != null)
		{
			var nav = selOldRight.navigation;

			if (nav.mode == Navigation.Mode.Explicit)
			{
				nav.selectOnLeft = selOldLeft;
				selOldRight.navigation = nav;
			}
		}


		// Calculate allowed resolution
		UpdateResolutionDropdown();

		m_aryStrQuality = new List<string>(QualitySettings.names);
		
		if (m_aryStrQuality.Count > 0)
		{
			qualityDropdown.AddOptions(m_aryStrQuality);
			int nQuality = QualitySettings.GetQualityLevel();
			qualityDropdown.value = nQuality;
		}
		else
		{
			qualityDropdown.gameObject.SetActive(false);
		}

		nightmodeToggle.isOn = MPermaflags.nightmodeEnabled;
		nightmodeOff.SetActive(!nightmodeToggle.isOn);
		nightmodeSlider.value = MPermaflags.nightmodeLevel;
		nightmodeSlider.interactable = nightmodeToggle.isOn;
		UpdateSliderText(nightmodeSlider.value, nightmodeValue);

		lightFlashingToggle.isOn = MPermaflags.disablelightflashing;
        m_selman = new SelectionManager(null);
        m_selman.onSelect = OnSelect;
        m_selman.onAction = OnAction;
        isTesting = false;
	}

	void UpdateSliderText(float g, Text text)
	{
		string strText = string.Format("{0}%", Mathf.RoundToInt(g*100));
		text.text = strText;
	}

	void UpdateTestingCountdown(double tCur)
	{
		// Truncation plus one keeps the shown count from reaching 0 while time remains; e.g. 4.3 s
		// left shows 5, 0.2 s left shows 1.
		int sT = (int)(m_tEndTest - tCur) + 1;
		confirmCountdownText.text = string.Format(confirmCountdownFormat, sT);
	}

	void Update()
	{
		if (isTesting)
		{
			double tCur = Clock.Realtime.T();
			// Timeout and the close key both revert to the resolution and fullscreen state
			// recorded in Awake; only UI_Confirm keeps the new mode.
			if (tCur >= m_tEndTest || Controls.ui.GetKeyDown(Key.Menus_CloseMenu))
			{
				isTesting = false;
				SetResolution(m_resOriginal, m_fFullscreenOriginal);
			}
			else if (Controls.ui.GetKeyDown(Key.UI_Confirm))
				OnConfirm();
			else
				UpdateTestingCountdown(tCur);
			// While the confirm window is up, display polling and selection handling are skipped,
			// so the countdown owns all input.
			return;
		}

		// Watch for turning on Desktop mode externally
		Resolution resCur = Screen.currentResolution;
		// A change in the reported display size (for example switching to desktop fullscreen from
		// outside) rebuilds the option list, because windowed entries are capped by the display
		// size.
		if (resCur.width != m_wDisplay || resCur.height != m_hDisplay)
		{
			m_wDisplay = resCur.width;
			m_hDisplay = resCur.height;
			UpdateResolutionDropdown();
		}

		if (contextControl == null)
			return;

		// Update the selection manager's context if necessary
        GameObject goContext = mainWindow;
		bool fDropdown = false;
        GameObject goDropdown = resolutionDropdown.dropdown;
		if (goDropdown != null)
        {
            var cg = goDropdown.GetComponent<CanvasGroup>();
			// A popup counts as open only when fully faded in; a popup that is still fading keeps
			// navigation on the main window.
			if (cg == null || cg.alpha > 0.999f)
            {
				fDropdown = true;
                goContext = goDropdown;
            }
        }

		if (!fDropdown)
        {
            // The resolution popup is checked first, so if both report open, the quality popup is
            // ignored.
            goDropdown = qualityDropdown.dropdown;
    		if (goDropdown != null)
            {
                var cg = goDropdown.GetComponent<CanvasGroup>();
    			if (cg == null || cg.alpha > 0.999f)
                {
                    fDropdown = true;
                    goContext = goDropdown;
                }
            }
        }

        if (goContext != m_selman.context)
		{
			int nOption = -1;
			Selectable selSource = null;

			// Entering a popup preselects the dropdown's current value; leaving one moves the
			// selection back to the dropdown that owned it.
			WolDropdown wdd = goContext.GetComponentInParent<WolDropdown>();
			if (wdd != null)
			{
				nOption = wdd.value;
			}
			else if (m_selman.context != null)
			{
				selSource = m_selman.context.GetComponentInParent<WolDropdown>();
			}

			m_selman.Setup(goContext);

			if (nOption >= 0)
			{
				m_selman.SetSelected(nOption);
			}
			else if (selSource != null)
			{
				m_selman.SetSelected(selSource);
			}
		}

        m_selman.OnUpdate();
	}

	void OnSelect(Selectable sel)
	{
		if (sel != null)
		{
			var rect = sel.transform as RectTransform;

			WolScrollRect scroll = sel.GetComponentInParent<WolScrollRect>();
			
			if (scroll != null)
			{
				scroll.JumpTo(rect);
			}

			var size = rect.rect;
			// Anchors the context hint at the left edge, vertical middle of the selected control.
			contextControl.position = rect.TransformPoint(new Vector2(size.min.x, size.center.y));
			contextControl.gameObject.SetActive(true);

			bool isSlider = sel.GetComponent<Slider>() != null;

			if (buttonContextControl != null)
				buttonContextControl.SetActive(!isSlider);

			if (sliderContextControl != null)
				sliderContextControl.SetActive(isSlider);
		}

		// With a ControlLegend present, visibility goes through enableSelf instead of toggling the
		// GameObject directly.
		var cl = contextControl.GetComponent<ControlLegend>();
		if (cl != null)
		{
			cl.enableSelf = sel != null;
		}
		else
		{
			contextControl.gameObject.SetActive(sel != null);
		}
	}

	void OnAction(Selectable sel)
	{
		WolDropdown wdd = sel.GetComponent<WolDropdown>();
		if (wdd != null)
		{
			wdd.Show();
		}
	}

	static void SetResolution(Resolution res, bool fFullscreen)
	{
		Screen.SetResolution(res.width, res.height, fFullscreen, res.refreshRate);
	}

	static string StrFromWidthHeight(int w, int h) { return string.Format("{0}x{1}", w, h); }
	static string StrFromRes(Resolution res) { return StrFromWidthHeight(res.width, res.height); }

	// Heights: We don't want too many entries, but we also want sufficiently precise control such that
	// scaling the rendered game width/height by renderScale[] should result in common resolutions.
	// 1080, 810, 720, 540, and 405
	// Additionally include 1440 (960, 720, 540, 405, 360), and nice values for 900p monitor use.
	static readonly int[] WINDOWED_SCREEN_HEIGHTS = new int[] {600, 640, 720, 768, 800, 900, 980, 1024, 1080};

	// Widths are calculated with: width = height * aspect. This means you may need to do your math backwards.
	static readonly float[] WINDOWED_SCREEN_ASPECTS = new float[] {1.6f, 16.0f/9.0f, 2.0f};

	// The aspect is calculated so as to adapt to existing heights, so we want the overall minimum width that
	// we will support... If this is at least `999` then we will also round up to nearest `8` (div by 8)
	// to more closely match our unmaking of `1080/1.5`. 1.5 is the border scale, so that gives us a limit of
	// 1440x810 before snap-to-8, ideal maximum "scaled" width.
	// At the same time, the edges of the original window (rendered at `renderScale[0]`) needs to be contained
	// entirely within the apparent area of our window... or the image will be scaled down against the NPOT edges.
	// So here we specify 768 for a nice lower limit to allow 1366x768 (well, 1364, but 8-div, 768@1.5x=1152 and
	// 1364.8/1152=1.185185 = origpoint to 640x512) apparent window size.
	static readonly int WINDOWED_SCREEN_WIDTH_MIN = 768;


	public static void ForceReasonableResolution()
	{
		// Fullscreen is left unchanged; only the window size is snapped to a supported aspect.
		Resolution res = new Resolution { width = Screen.width, height = Screen.height, refreshRate = Screen.currentResolution.refreshRate };
		if (FTryResolveResolution(ref res))
			Screen.SetResolution(res.width, res.height, Screen.fullScreen);
		RestoreVsync();
	}

	/// <summary>
	/// Snaps res to the nearest listed aspect and clamps width to at least 768. Returns false,
	/// leaving res untouched, when the snapped height is within 1 pixel. Example: 1366x768 gives
	/// aspect 16/9, height round(1366/1.7778)=768, so it returns false.
	/// </summary>
	static bool FTryResolveResolution(ref Resolution res)
	{
		// Figure out nearest match aspect, preferring width
		float aspMatch = WINDOWED_SCREEN_ASPECTS[0];
		float offsetAspectBest = float.MaxValue;
		foreach (float asp in WINDOWED_SCREEN_ASPECTS)
		{
			// Have to convert asp -> height, because that is the best approximation of what we're using the ratio for
			float offsetAspect = Mathf.Abs(res.width/asp - (float)res.height);
			if (offsetAspect < offsetAspectBest)
			{
				offsetAspectBest = offsetAspect;
				aspMatch = asp;
			}
		}

		// Figure out a closed-fit width
		int xScreen = Mathf.Max(res.width, WINDOWED_SCREEN_WIDTH_MIN);

		// Calculate accordingly
		int yScreen = Mathf.RoundToInt((float)xScreen / aspMatch);

		// If we're close enough, don't bother with setting a resolution
		if (Mathf.Abs(res.height - yScreen) < 2)
			return false; // skip

		// Set values into the main resolution
		res.width = xScreen;
		res.height = yScreen;
		return true;
	}

	static void RestoreVsync()
	{
		// The stored vsync count is reapplied. Quality changes can override it, so every caller
		// that changes quality or resolution calls this afterwards. The default is 1.
		QualitySettings.vSyncCount = PlayerPrefs.GetInt(PREFS_VSYNC_COUNT, 1);
		Application.targetFrameRate = 60;
	}

	void UpdateResolutionDropdown()
	{
		// The popup is closed first because its option list is about to be replaced.
		resolutionDropdown.Hide();

		// Original resolution
		int wCur = Screen.width, hCur = Screen.height;

		// Construct display resolutions
		m_aryRes.Clear();

		// Current resolution (include desktop, etc.)
		Resolution resCur = Screen.currentResolution;

		// Fullscreen lists the display's modes snapped to supported aspects. Windowed lists every
		// height times aspect times multiple that fits inside the current display.
		if (fullscreenToggle.isOn)
		{
			// Include supported resolutions
			foreach (Resolution res in Screen.resolutions)
			{
				Resolution resWant = res;
				FTryResolveResolution(ref resWant);
				m_aryRes.Add(resWant);
			}
		}
		else
		{
			// Compute supported resolutions with matching aspects
			foreach (int hOutput in WINDOWED_SCREEN_HEIGHTS)
			{
				foreach (float aspOutput in WINDOWED_SCREEN_ASPECTS)
				{
					// Scale up... no need for a binary search, just add an arbitrary limit... up to 9,
					// so we can handle 4k ("2160 = 405*4*1.5")
					for (int mult = 1; mult < 10; mult++)
					{
						// Multiples run from 1 to 9. Example: 720 at 16/9 gives 1280x720 and then
						// 2560x1440, and stops when the next multiple exceeds the display.
						int yOutput = hOutput*mult;
						// Stop if out of bounds
						if (yOutput > resCur.height)
							break;
						// xOutput is rounded to nearest pixel for adds, but subsequent mults will round from precise values
						int xOutput = Mathf.RoundToInt(yOutput*aspOutput);
						if (xOutput > resCur.width)
							break;
						// Valid, add it
						m_aryRes.Add(new Resolution { width = xOutput, height = yOutput, refreshRate = 0 }); // NOTE: See explanation about refresh rate in OnTest()
					}
				}
			}
		}

		// Sort from smallest to largest
		m_aryRes.Sort((Resolution resA, Resolution resB) => {
			float diffW = resA.width - resB.width;
			if (diffW < 0)
				return -1;
			if (diffW > 0)
				return 1;
			float diffH = resA.height - resB.height;
			if (diffH < 0)
				return -1;
			if (diffH > 0)
				return 1;
			return 0;
		});

		// Remove duplicates
		int aryResTest = 0;
		for (int i = 0; i < m_aryRes.Count; i++)
		{
			Resolution resCheck = m_aryRes[i];

			if (i > 0)
			{
				// If the previous entry matches the current one, don't copy current.
				Resolution resPrev = m_aryRes[i - 1];
				if (resPrev.width == resCheck.width && resPrev.height == resCheck.height)
					continue;
			}

			// The refresh rate is cleared so 0 is always passed on and the driver picks its own
			// rate. Two modes that differ only in refresh rate are merged above.
			resCheck.refreshRate = 0; // Description in the OnTest() method
			m_aryRes[aryResTest] = resCheck;
			aryResTest++;
		}

		// If we lost some dupes, get rid of them
		if (aryResTest < m_aryRes.Count)
			m_aryRes.RemoveRange(aryResTest, m_aryRes.Count - aryResTest);

		// Calculate best match
		m_iOption = -1;
		int iBestDiff = -1;
		int valBestDiff = int.MaxValue;
		List<string> aryOpts = new List<string>();
		for (int i = 0; i < m_aryRes.Count; i++)
		{
			Resolution resTest = m_aryRes[i];
			// An exact match sets the score to -1, so no later entry can replace it. Otherwise the
			// lowest sum of width and height differences wins, and ties keep the earlier, smaller
			// entry.
			if (resTest.width == wCur && resTest.height == hCur)
			{
				valBestDiff = -1;
				iBestDiff = aryOpts.Count;
			}
			else
			{
				int diff = Mathf.Abs(resTest.width - wCur) + Mathf.Abs(resTest.height - hCur);
				if (iBestDiff < 0 || diff < valBestDiff)
				{
					valBestDiff = diff;
					iBestDiff = aryOpts.Count;
				}
			}

			string strOpt = StrFromRes(resTest);
			aryOpts.Add(strOpt);
		}

		// If we didn't find anything, create a custom option for the current resolution
		if (aryOpts.Count == 0)
		{
			// This fallback label has no matching entry in m_aryRes, and m_iOption stays -1, so
			// OnTest only closes the menu.
			aryOpts.Add(StrFromWidthHeight(wCur, hCur));
		}

		resolutionDropdown.ClearOptions();
		resolutionDropdown.AddOptions(aryOpts);

		m_iOption = iBestDiff;
		if (m_iOption >= 0)
			resolutionDropdown.value = m_iOption;
	}

	public void OnResolutionChanged(int iRes)
	{
		m_iOption = iRes;
	}

	public void OnFullscreenToggleChanged(bool f)
	{
		UpdateResolutionDropdown();
	}

	public void OnLimitFpsToggleChanged(bool f)
	{
		// A vsync count of 2 halves the frame rate relative to the refresh rate, for example 60 Hz
		// gives 30 fps. It is saved so RestoreVsync can reapply it.
		int vsync = f ? 2 : 1;

		PlayerPrefs.SetInt(PREFS_VSYNC_COUNT, vsync);
		RestoreVsync();
	}

	public void OnNightModeChanged(bool f)
	{
		MPermaflags.nightmodeEnabled = f;

		nightmodeSlider.interactable = f;
		nightmodeOff.SetActive(!f);
	}

	public void OnNightModeBrightnessChanged(float gValue)
	{
		MPermaflags.nightmodeLevel = gValue;

		UpdateSliderText(gValue, nightmodeValue);
	}

	public void OnLightFlashingChanged(bool f)
	{
		MPermaflags.disablelightflashing = f;
	}

	public void OnQualityChanged(int iQuality)
	{
		// The vsync count is reapplied only after an actual level change, because SetQualityLevel
		// can reset it.
		if (QualitySettings.GetQualityLevel() != iQuality)
		{
			QualitySettings.SetQualityLevel(iQuality);
			RestoreVsync();
		}
	}

	public void OnTest()
	{
		int iOption = m_iOption;

		// If we have an invalid target, bail
		if (iOption < 0 || iOption >= m_aryRes.Count)
		{
			OnClose();
			return;
		}

		Resolution resPending = m_aryRes[iOption];
		bool fFullscreen = fullscreenToggle.isOn;

		// If no change, it's an OK...
		if (resPending.width == m_resOriginal.width && resPending.height == m_resOriginal.height && fFullscreen == m_fFullscreenOriginal)
		{
			OnClose();
			return;
		}

		// The Screen class in Unity uses the concept of a resolution to also specify the monitor refresh rate.
		// In practical terms, on Windows and new OSX systems this is wholly ignored, but on Linux with NV drivers
		// and OSX prior to 10.11 (El Capitan), this will be enacted.
		// Just always use ideal, NVIDIA already offers an override anyway.
		//
		// N.B.: The public-side docs for 5.x claims that Screen.SetResolution provides the `refreshRate` (binary)
		// as a member of the `Resolution` struct... and while it skips even providing a reference of these values
		// as welcomed by `new Resolution()`, the Screen.resolutions always actually provides a non-zero value,
		// typically 60 (maybe the same hz as the monitor or what ever you're on?). While the internal 5.x branch
		// does document it... with `hz` instead of `refreshRate`. Use `refreshRate`.

		// Set to our value
		SetResolution(resPending, fullscreenToggle.isOn);

		// Enter Test Mode
		isTesting = true;

		double tNow = Clock.Realtime.T();
		// The deadline uses real time, so the countdown still runs out when game time is paused or
		// scaled.
		m_tEndTest = tNow + confirmCountdownTimeout;
		UpdateTestingCountdown(tNow);
	}

	public void OnConfirm()
	{
		OnClose();
	}

	public void OnClose()
	{
		if (resolutionDropdown != null)
			resolutionDropdown.Hide();

		if (qualityDropdown != null)
			qualityDropdown.Hide();

		if (onClose != null)
			onClose.Invoke();
	}

	// Events
	public System.Action onClose;
}
