/*
 * Shows tips on the loading screen as text that drifts across the screen and fades in and out. The
 * instance registers itself in s_lst at Awake. The static Show and Hide calls only set a request
 * or shorten the current tip, and Update's state machine (Nil, then Hidden and Shown) acts on
 * these requests using the Dialog clock. How long a tip shows depends on its length, and its drift
 * is capped by maxSpeed. When the player's skip value is set, Interact shortens the tip.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LoadingScreenTips : MonoBehaviour
{
	public const string TIPS_MADLIB = "%misc_tips/unique%";
	public const string LOADING_SCREEN_SKIP = "loading_screen_skip";

	public static LoadingScreenTips s_lst;

	public float baseShowTime = 4.0f;
	public float perCharacterShowTime = 0.04f;
	public float fadeTime = 0.5f;
	public float extraTime = 0.5f;
	public float maxSpeed = 25.0f;
	public Text text;
	public Text skipText;
	public string skipTextText;

	bool m_fShowRequested;
	string m_strTip;

	enum State
	{
		/// <summary>
		/// Starting state; the first Update moves to Hidden, or destroys the object if text is
		/// unset.
		/// </summary>
		Nil,

		Hidden,
		Shown,
	}
	State m_state;
	double m_tState;
	double m_tEnd;

	Vector3 m_posStart;
	Vector3 m_posEnd;

	bool m_fCanSkip;

	public static void Show(string strTip = null)
	{
		if (s_lst == null)
			return;
		s_lst.RequestShow(strTip);
	}

	public static void Hide()
	{
		if (s_lst == null)
			return;
		s_lst.RequestHide();
	}

	public static bool isActive
	{
		get
		{
			if (s_lst == null)
				return false;
			if (s_lst.m_state == State.Shown)
				return true;
			// A pending request counts as active even before the first Shown frame.
			if (s_lst.m_fShowRequested)
				return true;
			return false;
		}
	}

	void Awake()
	{
		s_lst = this;
	}

	void RequestShow(string strTip)
	{
		// With no tip given, one comes from the Madlib expansion of TIPS_MADLIB.
		if (strTip == null)
			strTip = Madlib.Str(TIPS_MADLIB);
		m_strTip = strTip;
		m_fShowRequested = true;
	}

	void RequestHide()
	{
		if (m_state == State.Shown)
		{
			// let it end sooner rather than later (but still play the fade out anim)
			double t = T();
			// Moves both times back, e.g. with 3s left and fadeTime 0.5 both shift by 2.5s,
			// leaving just the fade out. The total span is unchanged, so the text jumps ahead on
			// its path. With fadeTime or less left, nothing changes.
			float dT = (float)(m_tEnd - t) - fadeTime;
			if (dT > 0.0f)
			{
				m_tEnd -= dT;
				m_tState -= dT;
			}
		}
		// Also cancels a show that Update has not started yet.
		m_fShowRequested = false;
	}

	void Update()
	{
		switch (m_state)
		{
		case State.Nil:
			if (text == null)
				Destroy(gameObject);
			else
				SetState(State.Hidden);
			break;

		case State.Hidden:
			if (m_fShowRequested)
			{
				m_fShowRequested = false;
				SetState(State.Shown);
			}
			break;

		case State.Shown:
			var t = T();
			if (t >= m_tEnd)
			{
				SetState(State.Hidden);
				break;
			}

			if (m_fCanSkip && Controls.ui.GetKeyDown(Key.Interact))
			{
				// let it end sooner rather than later (but still play the fade out anim)
				RequestHide();
			}

			float pct = (float) ((t - m_tState) / (m_tEnd - m_tState));
			text.transform.localPosition = Vector3.Lerp(m_posStart, m_posEnd, pct);

			float a;
			if (this.fadeTime < 0.01f)
			{
				a = 1.0f;
			}
			else
			{
				float dTEnd = (float)(t - m_tState);
				float dTStart = (float)(m_tEnd - t);
				// The first value is the time since start and the second the time until end. Alpha
				// rises after extraTime and reaches 0 again extraTime before the end; e.g.
				// fadeTime 0.5 and extraTime 0.5 give 0.5 at 0.75s in, and negative values before
				// that.
				a = Mathf.Min(Mathf.Min(dTEnd - extraTime, dTStart - extraTime) / fadeTime, 1.0f);
			}
			text.color = text.color.WithAlpha(a);

			if (m_fCanSkip)
				skipText.color = text.color;
			break;
		}
	}

	void SetState(State state)
	{
		if (m_state == state)
			return;
		m_state = state;
		m_tState = T();

		switch (m_state)
		{
		case State.Hidden:
			text.gameObject.SetActive(false);
			skipText.gameObject.SetActive(false);
			break;

		case State.Shown:
			// An empty tip sets m_tEnd to 0, so the next Update returns to Hidden without showing
			// text.
			if (string.IsNullOrEmpty(m_strTip))
			{
				m_tEnd = 0;
				break;
			}

			text.gameObject.SetActive(true);
			text.color = text.color.WithAlpha(0.0f);
			text.text = m_strTip;

			// how long should the tip stay on the screen
			var cSec = Mathf.Max(m_strTip.Length * perCharacterShowTime, baseShowTime);
			m_tEnd = m_tState + cSec;
			m_strTip = null;

			// where does the tip go
			var rt = (RectTransform)transform;
			var rect = rt.rect;
			m_posStart = new Vector3(
				UnityEngine.Random.Range(rect.xMin, rect.xMax),
				UnityEngine.Random.Range(rect.yMin, rect.yMax));

			// Picks a random direction in the first quadrant and flips each axis toward the
			// center. It scales the direction by half the rect size, then caps the length at cSec
			// times maxSpeed, e.g. 6s at 25 gives 150 units.
			var dir = ExtensionMethods.Rotate(Vector2.right, 
				UnityEngine.Random.Range(0.0f, Mathf.PI / 2.0f));
			if (m_posStart.x > rect.center.x)
				dir.x = -dir.x;
			if (m_posStart.y > rect.center.y)
				dir.y = -dir.y;

			dir = Vector2.Scale(dir, rect.size * 0.5f);
			float cUnits = cSec * maxSpeed;
			float cUnitsMove = dir.magnitude;
			if (cUnitsMove > cUnits)
				dir *= cUnits / cUnitsMove;
			m_posEnd = m_posStart + (Vector3)dir;

			// skip button
			m_fCanSkip = MPlayer.instance.GetBool(LOADING_SCREEN_SKIP, false, false);
			skipText.text = skipTextText;
			skipText.gameObject.SetActive(m_fCanSkip);
			skipText.color = text.color;
			break;
		}
	}

	double T()
	{
		// this shouldn't check paused because it isn't controlled by sim time
		return ClockExtensions.T(Clock.Dialog);
	}
}
