using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Floating combat text; texts sharing a group get stacked slots, tracked in the static map.
/// </summary>
public class PopText : MonoBehaviour
{
	static Dictionary<string, List<PopText>> s_mpStrgroupArypoptext = new Dictionary<string, List<PopText>>();

	static Transform poptextParent { get { return UI.poptextParent; } }

	static void RememberPoptext(string strGroup, PopText poptext)
	{
		if (string.IsNullOrEmpty(strGroup))
			return; // Do not record!
		
		List<PopText> ary;
		if (!s_mpStrgroupArypoptext.TryGetValue(strGroup, out ary))
		{
			ary = new List<PopText>();
			s_mpStrgroupArypoptext[strGroup] = ary;
		}

		// Inserting at its slot index keeps each group list ordered by slot.
		ary.Insert(poptext.m_iPoptextHeight, poptext);
	}

	static void ForgetPoptext(string strGroup, PopText poptext)
	{
		if (string.IsNullOrEmpty(strGroup))
			return;

		List<PopText> ary;
		if (!s_mpStrgroupArypoptext.TryGetValue(strGroup, out ary))
			return;

		ary.Remove(poptext);
		if (ary.Count == 0)
			s_mpStrgroupArypoptext.Remove(strGroup);
	}

	static int CPoptextCur(string strGroup)
	{
		List<PopText> ary;
		if (!s_mpStrgroupArypoptext.TryGetValue(strGroup, out ary))
			return 0;

		// Remove dead members first
		for (int i = ary.Count - 1; i >= 0; i--)
			if (ary[i] == null || !ary[i].isActiveAndEnabled)
				ary.RemoveAt(i);

		return ary.Count;
	}

	// Look for the first gap in this array and claim that spot
	static int IpoptextFreeInGroup(string strGroup)
	{
		if (string.IsNullOrEmpty(strGroup))
			return 0;

		List<PopText> ary;
		if (!s_mpStrgroupArypoptext.TryGetValue(strGroup, out ary))
			return 0;

		for (int i = 0; i < ary.Count; i++)
		{
			var poptext = ary[i];
			if (poptext == null || !poptext.isActiveAndEnabled)
			{
				ary.RemoveAt(i);
				return i;
			}

			// A mismatch means an earlier slot was freed, so that index is the gap.
			if (poptext.m_iPoptextHeight != i)
				return i;
		}

		return ary.Count;
	}

	public Text foreground;

	public float invertOutlineThreshold = 0.8f;
	public float bounceTime = 0.25f;
	public float bounceHeight = 30.0f;
	public float moveHeight = 160.0f;
	public float bounceDecay = 0.5f;
	public int bounceCount = 2;
	public float lifeTime = 1.0f;

	RectTransform m_rt;
	Vector3 m_posTrigger;
	float m_dYIndex;
	double m_tTrigger;
	float m_dVy;
	float m_vX;
	float m_vY;
	int m_iPoptextHeight;

	float m_dX;
	float m_dY;
	int m_cBounce;
	Motion m_motion;
	Outline[] m_aOutline;
	string m_strGroup;

	public enum Motion
	{
		bounce,
		rise,
		fall,
		rainbow,
		stick,
		Max,
		Default = bounce,
	}

	public string text
	{
		get { return foreground.text; }
		set
		{
			foreground.text = value;
			UpdateShadow();
		}
	}

	public static void Pop(Vector3 pos, string strText, string strGroup, Motion motion = Motion.bounce)
	{
		var poptext = Instantiate<PopText>(PrefabLoader.Load<PopText>("prefabs/ui/poptext", true));

		poptext.Trigger(pos, (string)Madlib.Str(strText), strGroup, motion);
	}

	public static void DestroyAll()
	{
		for (int i = poptextParent.childCount - 1; i >= 0; i--)
		{
			var cur = poptextParent.GetChild(i);
			if (cur != null)
				Destroy(cur.gameObject);
		}

		s_mpStrgroupArypoptext.Clear();
	}

	void Awake()
	{
		m_aOutline = GetComponentsInChildren<Outline>();
		m_rt = this.transform as RectTransform;
	}

	public void Trigger(Vector3 posWorld, string str, string strGroup, Motion motion)
	{
		m_rt.SetParent(poptextParent, false);

		// HACK This moves the animation to be aligned with anything that happens in the LateUpdate() method of a script to make combat animations behave more consistently
		var dtSubframe = ScriptQueue.DtSubframe();
		m_tTrigger = ClockState.T(Clock.World) - dtSubframe;

		m_posTrigger = posWorld;
		m_iPoptextHeight = IpoptextFreeInGroup(strGroup);
		text = str;
		m_dYIndex = m_iPoptextHeight * foreground.preferredHeight;

		m_motion = motion;
		switch (m_motion)
		{
		case Motion.bounce:
			// Acceleration chosen so a launch at half bounceTime of speed peaks at bounceHeight
			// after bounceTime/2: 30 high over 0.25 s gives 1920.
			m_dVy = bounceHeight / (bounceTime * bounceTime * 0.25f);
			m_vY = bounceTime * 0.5f * m_dVy;
			m_dY = 0.0f;
			m_cBounce = 0;
			break;
		case Motion.fall:
			m_vY = -bounceHeight;
			break;
		case Motion.rise:
			m_vY = bounceHeight;
			break;
		case Motion.rainbow:
			// Same peak rule over the whole life: the arc tops out at moveHeight halfway through
			// lifeTime.
			m_dVy = 8f * moveHeight / (lifeTime * lifeTime);
			m_vY = m_dVy * lifeTime * 0.5f;

			// Random sign sends the arc left or right.
			m_vX = (UnityEngine.Random.Range(0, 2) * 2 - 1) * moveHeight * 0.5f;

			break;
		case Motion.stick:
			// No movement
			break;
		}

		m_strGroup = strGroup;
		// Must come after m_iPoptextHeight is set, since the slot decides the insert index.
		RememberPoptext(strGroup, this);

		// This is set to happen multiple times, because there's a map present that will change how this looks (it renders to a transformed screen)
		Tick(dtSubframe);
	}

	void LateUpdate()
	{
		float dT = (float)(ClockState.T(Clock.World) - m_tTrigger);
		if (dT >= lifeTime)
		{
			ForgetPoptext(m_strGroup, this);
			Destroy(gameObject);
			return;
		}
		
		// Fade near end
		float uT = dT / lifeTime;
		// Fully opaque until 80% of life, then linear to zero, e.g. at 90% opacity is 0.5.
		float uOpacity = Mathf.Min(1.0f, 1.0f - (uT - 0.8f) * 5.0f);

		// Fade out
		var color = foreground.color;
		color.a = uOpacity;
		foreground.color = color;

		// Fade out outline
		if (m_aOutline != null)
			foreach (var outline in m_aOutline)
			{
				color = outline.effectColor;
				color.a = uOpacity;
				outline.effectColor = color;
			}

		// World space: tick physics
		Tick(ClockState.Dt(Clock.World));

		// Screen space: position wherever you think you'll find the position as rendered
		var posScreen = (Vector3) RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, m_posTrigger);
		posScreen.x += m_dX;
		posScreen.y += m_dY + m_dYIndex;
		Vector2 uPos;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(m_rt.parent as RectTransform, posScreen, UpRender.worldCamera, out uPos);
		m_rt.localPosition = (Vector3)uPos;
	}

	void Tick(float dT)
	{
		switch (m_motion)
		{
		case Motion.bounce:
		default:
			// After the last bounce the text rests at zero offset.
			if (m_cBounce >= bounceCount)
				break;

			// Update vertical position.
			m_vY -= m_dVy * dT;
			float dY = m_vY * dT;
			m_dY += dY;
			if (m_dY < 0.0f)
			{
				// bounced
				m_cBounce++;
				if (m_cBounce == bounceCount)
				{
					// out of bounces, will stop next frame
					m_dY = 0.0f;
					m_vY = 0.0f;
					m_dVy = 0.0f;
				}
				else
				{
					// Boost (invert speed and decay both) for next time
					m_dY = -m_dY * bounceDecay;
					m_vY = -m_vY * bounceDecay;
				}
			}
			break;
		case Motion.fall:
		case Motion.rise:
			m_dY += m_vY * dT;
			m_dX += m_vX * dT;
			break;
		case Motion.rainbow:
			// Up and around like a rainbow
			m_vY -= m_dVy * dT;
			m_dY += m_vY * dT;
			m_dX += m_vX * dT;

			break;
		}
	}

	void UpdateShadow()
	{
		if (m_aOutline == null || m_aOutline.Length == 0)
			return;

		// Target color
		var color = foreground.color;

		// Color info in text
		var text = foreground.text;
		// For a whole-string color tag, the outline contrasts with the tag's color instead of the
		// text component's color.
		if (!string.IsNullOrEmpty(text) && text.StartsWith("<color") && text.EndsWith("</color>"))
		{
			// start after <color=
			int ichMin = 6;
			while (ichMin < text.Length && text[ichMin] != '=')
				ichMin++;

			ichMin++;

			const char delim = '>';

			// seek to the next delim
			int ichLim = ichMin;
			while (ichLim < text.Length && text[ichLim] != delim)
				ichLim++;

			string strTrimmed = text.Substring(ichMin, ichLim - ichMin).Trim();
			if (!string.IsNullOrEmpty(strTrimmed))
			{
				// Hex
				if (strTrimmed[0] == '#')
				{
					Color col;
					if (ColorUtility.TryParseHtmlString(strTrimmed, out col))
						color = col;
				}
				else
				{
					// Attempt property parse from Unity somehow
					try
					{
						// Named colors resolve through Color's static properties, such as red; any
						// failure keeps the existing color.
						var propColor = typeof(Color).GetProperty(strTrimmed);
						color = (Color)propColor.GetValue(null);
					}
					catch (System.Exception)
					{
					}
				}
			}
		}

		// Bright text gets a black outline, dark text a white one.
		Color colorOutline = color.maxColorComponent >= invertOutlineThreshold
			? Color.black
			: Color.white;

		foreach (var outline in m_aOutline)
			outline.effectColor = colorOutline;
	}
}
