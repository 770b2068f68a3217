/*
 * Drives a UI Image through a four-state fade (Off, OffToOn, On, OnToOff) and writes a progress
 * value from 0 to 1 into its own material copy each frame, timed by real time. Callers request the
 * overlay in three ways: a push count, a hold for a number of frames, or a timed script fade. In
 * each Update any active request drives the fader toward On; otherwise, unless the loading screen
 * tips are active, it drives toward Off. Patterns set sprite, duration, sharpness and direction,
 * and can only be swapped while the fader is settled or at the very start or end of a transition.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Fader : MonoBehaviour {

	/// <summary>
	/// fadeTime is in seconds; a fadeTime of zero or less finishes a transition on its first
	/// Update, since the elapsed time is never negative.
	/// </summary>
	[Serializable]
	public struct Pattern {
		public string name;
		public Sprite sprite;
		public float fadeTime;
		[Range(0, 256)]
		public int sharpness;
		public bool reverseDirectionForFade;
		public bool reverseDirectionForUnfade;
		public bool preserveAspectRatio;
	};

	const string PROP_TIME = "_TimeVal";
	const string PROP_REVERSE = "_Reverse";
	const string PROP_TIME_SCALE = "_TimeScale";
	const string PROP_COLOR_SCALE = "_ColorScale";
	const string PROP_OFFSET = "_Offset";

	public bool startOn = false;

	public Pattern defaultPattern;

	public Pattern[] patterns;

	Image m_image;
	/// <summary>
	/// A copy of the image's material, so that setting shader properties here leaves the shared
	/// material asset untouched.
	/// </summary>
	Material m_matGraphic;

	State m_state = State.Nil;
	/// <summary>
	/// Real time at which the current state began; reversing a fade moves it back so that the
	/// elapsed time matches the progress already shown.
	/// </summary>
	double m_tState;
	/// <summary>
	/// Last progress written: 0 is fully off, 1 is fully on.
	/// </summary>
	float m_uPrev;
	/// <summary>
	/// Set only in Update once a steady state is reached and cleared by every state change, so isOn
	/// and isOff turn true one frame after arrival.
	/// </summary>
	bool m_fSettled;
	int m_cFade;
	int m_cTickFade;

	Pattern m_pattern;

	// script stuff
	ScriptFadeState m_scrfs = ScriptFadeState.Nil;
	ScriptQueue.EventID m_eid;
	float m_dTFadeFromScript;
	bool m_fWorldClockScript;

	/// <summary>
	/// A deadline in either world or real time, depending on m_fWorldClockScript.
	/// </summary>
	double m_tEndFadeFromScript;

	string m_strPatternFadeDown;
	int m_nMillisFadeDown;
	string m_strPatternFadeUp;
	int m_nMillisFadeUp;

	void Awake() {
		InitState();
	}

	void InitState() {
		// The Nil guard keeps later calls from FadeOn or FadeOff from copying the material a
		// second time.
		if (m_state == State.Nil) {
			m_image = GetComponent<Image>();
			m_matGraphic = new Material(m_image.material);
			m_image.material = m_matGraphic;
			SetState(startOn ? State.On : State.Off);
		}
	}

	void SetState(State state) {
		// Re-entering the current state is ignored so that m_tState is not restarted. Leaving Off
		// re-enables the image before anything else is done.
		if (m_state == state) return;
		if (m_state == State.Off) {
			m_image.enabled = true;
		}
		m_state = state;
		m_tState = Clock.Realtime.T();
		m_fSettled = false;
		switch (m_state) {
			default:
				break;
			case State.Off: {
					m_uPrev = 0;
					m_matGraphic.SetFloat(PROP_TIME, 0);
					m_image.enabled = false;
					// Entering Off always restores the default pattern, so a named pattern lasts
					// only until the next full fade out.
					SetPattern(defaultPattern);
					break;
				}
			case State.OffToOn: {
					m_matGraphic.SetFloat(PROP_REVERSE, m_pattern.reverseDirectionForFade ? 1 : 0);
					break;
				}
			case State.OnToOff: {
					m_matGraphic.SetFloat(PROP_REVERSE, m_pattern.reverseDirectionForUnfade ? 1 : 0);
					break;
				}
			case State.On: {
					m_uPrev = 1;
					m_matGraphic.SetFloat(PROP_TIME, 1);
					break;
				}
		}
	}

	void Update() {
		UpdateScrfs();
		// UpdateScrfs runs first so that a script fade finishing this frame already counts as Off
		// here.
		if (m_cFade > 0 || m_cTickFade > 0 || m_scrfs != ScriptFadeState.Off) {
			FadeOn();
		} else if (!LoadingScreenTips.isActive) {
			FadeOff();
		}

		// The count drops after the decision, so FadeForTicks(1) holds the overlay for exactly one
		// Update.
		if (m_cTickFade > 0)
			m_cTickFade--;

		switch (m_state) {
			default:
				break;
			case State.OffToOn: {
					float dt = (float) (Clock.Realtime.T() - m_tState);
					if (dt >= m_pattern.fadeTime) {
						m_uPrev = 1.0f;
						SetState(State.On);
					} else {
						// For example, with fadeTime 0.5 and 0.2 seconds elapsed, the progress is
						// 0.4.
						m_uPrev = dt / m_pattern.fadeTime;
						m_matGraphic.SetFloat(PROP_TIME, m_uPrev);
					}
					break;
				}
			case State.OnToOff: {
					float dt = (float) (Clock.Realtime.T() - m_tState);
					if (dt >= m_pattern.fadeTime) {
						m_uPrev = 0.0f;
						SetState(State.Off);
					} else {
						m_uPrev = 1.0f - dt / m_pattern.fadeTime;
						m_matGraphic.SetFloat(PROP_TIME, m_uPrev);
					}
					break;
				}
			case State.Off:
			case State.On: {
					m_fSettled = true;
					break;
				}
		}
	}

	/// <summary>
	/// Jumps straight to On, with progress 1, and no transition.
	/// </summary>
	public void HideImmediately() {
		SetState(State.On);
	}

	public void ShowImmediately() {
		SetState(State.Off);
	}

	void FadeOn() {
		switch (m_state) {
			default:
				break;
			case State.Nil: {
					InitState();
					FadeOn();
					break;
				}
			case State.Off: {
					SetState(State.OffToOn);
					break;
				}
			case State.OffToOn:
			case State.On: {
					break;
				}
			case State.OnToOff: {
					SetState(State.OffToOn);
					// This backdates the start so the fade resumes from the current value. With
					// fadeTime 2 and m_uPrev 0.25, dt starts at 0.5, giving 0.5 / 2 = 0.25.
					m_tState -= m_uPrev * m_pattern.fadeTime;
					break;
				}
		}
	}
	
	void FadeOff() {
		switch (m_state) {
			default:
				break;
			case State.Nil: {
					InitState();
					FadeOff();
					break;
				}
			case State.Off: {
					break;
				}
			case State.OffToOn: {
					SetState(State.OnToOff);
					// This mirrors the FadeOn reversal. With fadeTime 2 and m_uPrev 0.75, dt
					// starts at 0.5, giving 1 − 0.25 = 0.75.
					m_tState -= (1.0f - m_uPrev) * m_pattern.fadeTime;
					break;
				}
			case State.On: {
					SetState(State.OnToOff);
					break;
				}
			case State.OnToOff: {
					break;
				}
		}
	}

	public void Push() {
		m_cFade++;
	}

	public void Pop() {
		// Unmatched pops leave the count at zero instead of going negative.
		if (m_cFade <= 0) {
			m_cFade = 0;
		} else {
			m_cFade--;
		}
	}

	public void FadeForTicks(int n) {
		// Keeps the larger value, so a shorter request never cuts short a longer one.
		m_cTickFade = Mathf.Max(m_cTickFade, n);
	}

	public void PushWithPattern(string strPattern) {
		TrySetFadePattern(strPattern);
		Push();
	}

	public void PopWithPattern(string strPattern) {
		TrySetFadePattern(strPattern);
		Pop();
	}

	public void TrySetFadePattern(string strPattern, int nMillis = -1) {
		double dtState = Clock.Realtime.T() - m_tState;
		// The pattern is swapped only when settled, or within 0.0001 seconds of a transition's
		// start or end, so a fade never changes pattern midway.
		if (m_state == State.Off || m_state == State.On || dtState < 9.999999747378752E-05 || m_pattern.fadeTime - dtState < 9.999999747378752E-05) {
			Pattern p = defaultPattern;
			// The first name that matches wins; an unknown name falls back to defaultPattern.
			for (int i = 0; i < patterns.Length; i++) {
				if (patterns[i].name == strPattern) {
					p = patterns[i];
					break;
				}
			}
			if (nMillis >= 0) {
				// p is a struct copy, so this override leaves the stored pattern's fadeTime
				// unchanged.
				p.fadeTime = nMillis * 0.001f;
			}
			SetPattern(p);
		}
	}

	void SetPattern(Pattern pattern) {
		m_pattern = pattern;
		m_image.sprite = m_pattern.sprite;
		if (m_pattern.preserveAspectRatio && m_pattern.sprite != null) {
			Vector2 v = m_pattern.sprite.rect.size;
			Vector2 v2 = (transform as RectTransform).rect.size;
			// This crops the texture to keep the sprite's aspect. For example, a 100×100 sprite
			// (n=1) in a 200×100 rect (n2=2) gives x=1 and y=0.5, so offset (0, 0.25) and scale
			// (1, 0.5).
			float n = v.x / v.y;
			float n2 = v2.x / v2.y;
			float x;
			float y;
			if (n2 > n) {
				x = 1;
				y = n / n2;
			} else {
				x = n2 / n;
				y = 1;
			}
			m_matGraphic.mainTextureOffset = new Vector2((1 - x) * 0.5f, (1 - y) * 0.5f);
			m_matGraphic.mainTextureScale = new Vector2(x, y);
		} else {
			m_matGraphic.mainTextureOffset = Vector2.zero;
			m_matGraphic.mainTextureScale = Vector2.one;
		}
		// With sharpness 0 the shader receives 1, 0 and 0.
		m_matGraphic.SetFloat(PROP_TIME_SCALE, m_pattern.sharpness + 1);
		m_matGraphic.SetFloat(PROP_COLOR_SCALE, m_pattern.sharpness);
		m_matGraphic.SetFloat(PROP_OFFSET, -m_pattern.sharpness);
	}

	public bool FHasFadePattern(string strIn) {
		for (int i = 0; i < patterns.Length; i++) {
			if (patterns[i].name == strIn) {
				return true;
			}
		}
		return false;
	}

	public bool isOn {
		// This also reports true during the first 0.01 seconds of OnToOff, so a fade out that has
		// only just begun still counts as on.
		get {
			if (m_fSettled && m_state == State.On) {
				return true;
			} else if (m_state == State.OnToOff && Clock.Realtime.T() - m_tState < 9.999999776482582E-03) {
				return true;
			}
			return false;
		}
	}

	public bool isOff {
		get {
			if (m_fSettled && m_state == State.Off) {
				return true;
			} else if (m_state == State.OffToOn && Clock.Realtime.T() - m_tState < 9.999999776482582E-03) {
				return true;
			}
			return false;
		}
	}

	public void StartFadeFromScript(int nMillis, bool fWorldClock, ScriptQueue.EventID eid, 
			int nMillisDown, string strPatternFadeDown, int nMillisUp, string strPatternFadeUp) {
		// Forcing Off first ends any running script fade. The fields must be stored before
		// entering Fading, because leaving Off reads m_eid and the fade-down pattern.
		SetScrfs(ScriptFadeState.Off);
		m_dTFadeFromScript = nMillis * 0.001f;
		m_fWorldClockScript = fWorldClock;
		m_eid = eid;
		m_strPatternFadeDown = strPatternFadeDown;
		m_nMillisFadeDown = nMillisDown;
		m_strPatternFadeUp = strPatternFadeUp;
		m_nMillisFadeUp = nMillisUp;
		SetScrfs(ScriptFadeState.Fading);
	}

	void UpdateScrfs() {
		// The sequence runs Fading until isOn, then Waiting for the hold time, then AboutToEnd for
		// one Update, then Off.
		switch (m_scrfs) {
			default:
				break;
			case ScriptFadeState.Nil: {
					SetScrfs(ScriptFadeState.Off);
					break;
				}
			case ScriptFadeState.Fading: {
					if (isOn) {
						SetScrfs(ScriptFadeState.Waiting);
					}
					break;
				}
			case ScriptFadeState.Waiting: {
					if (m_fWorldClockScript) {
						if (Clock.World.T() >= m_tEndFadeFromScript) {
							SetScrfs(ScriptFadeState.AboutToEnd);
						}
					} else {
						if (Clock.Realtime.T() >= m_tEndFadeFromScript) {
							SetScrfs(ScriptFadeState.AboutToEnd);
						}
					}
					break;
				}
			case ScriptFadeState.AboutToEnd: {
					SetScrfs(ScriptFadeState.Off);
					break;
				}
		}
	}

	void SetScrfs(ScriptFadeState scrfs) {
		if (scrfs == m_scrfs) return;
		// Leaving Off signals the start event and applies the fade-down pattern.
		if (m_scrfs == ScriptFadeState.Off) {
			if (m_eid.IsValid()) {
				ScriptQueue.HandleStartEvent(m_eid);
			}
			TrySetFadePattern(m_strPatternFadeDown, m_nMillisFadeDown);
		}
		m_scrfs = scrfs;
		switch (m_scrfs) {
			default:
				break;
			case ScriptFadeState.Off:
			// AboutToEnd fires the end event but is not Off, so Update holds the overlay one more
			// frame. The fade-up pattern is applied only on reaching Off.
			case ScriptFadeState.AboutToEnd: {
					if (m_eid.IsValid()) {
						ScriptQueue.HandleEndEvent(m_eid);
						m_eid = ScriptQueue.EventID.None;
					}
					if (m_scrfs == ScriptFadeState.Off) {
						TrySetFadePattern(m_strPatternFadeUp, m_nMillisFadeUp);
					}
					break;
				}
			case ScriptFadeState.Waiting: {
					if (m_fWorldClockScript) {
						// The hold time is counted from when the overlay became fully on, not from
						// the request.
						m_tEndFadeFromScript = Clock.World.T() + m_dTFadeFromScript;
					} else {
						m_tEndFadeFromScript = Clock.Realtime.T() + m_dTFadeFromScript;
					}
					break;
				}
		}
	}

	enum ScriptFadeState {
		Nil,
		Off,
		Fading,
		Waiting,
		AboutToEnd,
	}

	enum State {
		Nil,
		Off,
		OffToOn,
		On,
		OnToOff,
	}
}
