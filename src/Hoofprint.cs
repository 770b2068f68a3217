/*
 * Fades hoofprint images on the Dialog clock. Hoofprint fades its image's alpha to zero after
 * FadeAway and then destroys the GameObject. HoofprintDark starts that fade on its first Update,
 * and HoofprintPale pulses the alpha until a fade-away begins.
 */
using UnityEngine;
using UnityEngine.UI;

public class Hoofprint : MonoBehaviour
{
	public float fadeAwayTime = 2f;
    private double m_tStartFadeAway = -1.0;
    private Image m_image;
	private float m_dTFade;
	private Color m_colBaseFadeAway;

    protected Image image
    {
        get
        {
            if (m_image == null)
            {
                // The Image is looked up in children on first use and cached once found.
                m_image = this.GetComponentInChildren<Image>();
            }
            return m_image;
        }
    }

    protected bool fadingAway { get; private set; }

    public virtual void FadeAway(float dT = -1f)
    {
        // Later calls are ignored, so the start time and base colour are captured only once.
        if (fadingAway)
            return;

        fadingAway = true;
		if (image != null)
		{
			m_colBaseFadeAway = image.color;
		}

		m_tStartFadeAway = ClockExtensions.T(Clock.Dialog);
		// A negative dT selects fadeAwayTime.
		m_dTFade = (dT < 0) ? fadeAwayTime : dT;
    }

	private Color ColFade()
	{
        double time = ClockExtensions.T(Clock.Dialog);
		float dTFade = (float)(time - m_tStartFadeAway);
		// Alpha falls linearly: with a 2 second fade, 0.5 seconds in gives ratio 0.75. The Max
		// avoids dividing by zero.
		float ratio = Mathf.Clamp01(1f - dTFade / Mathf.Max(m_dTFade, 0.000001f));

		Color color = m_colBaseFadeAway;
		color.a *= ratio;
		return color;
	}

    protected virtual void Update()
    {
        if (m_tStartFadeAway >= 0 && image != null)
        {
			Color color = ColFade();
			image.color = color;

			// The clamp makes alpha exactly zero at the end of the fade, so this test is reached.
			if (color.a == 0f)
			{
				Destroy(gameObject);
			}
        }
    }
}

public class HoofprintDark : Hoofprint
{
    public float fadeDelayMin = 1f;
    public float fadeDelayMax = 1.5f;
    private double m_tTriggerFade;

    void Awake()
    {
        m_tTriggerFade = ClockExtensions.T(Clock.Dialog) + Random.Range(fadeDelayMin, fadeDelayMax);
    }


    protected override void Update()
    {
        // The first Update starts the fade and sets the trigger to -1, so this runs once.
        if (m_tTriggerFade >= 0)
        {
            m_tTriggerFade = -1;
            FadeAway();
        }
        base.Update();
    }
}

public class HoofprintPale : Hoofprint
{
    public float fadeDelayMin = 1f;
    public float fadeDelayMax = 1.5f;
    public float fadeTime = 0.5f;
    public float fadeDelta = 0.1f;

    private double m_tStartFade;
    private bool m_fFadeOut;
    private Color m_colBase;

    void Awake()
    {
		if (image != null)
		{
			m_colBase = image.color;
		}

        m_tStartFade = ClockExtensions.T(Clock.Dialog) + Random.Range(fadeDelayMin, fadeDelayMax);
        m_fFadeOut = true;
    }

    private Color ColFade()
    {
        double time = ClockExtensions.T(Clock.Dialog);
        // Skips every window that has already passed. Each step moves the start by fadeTime plus a
        // random gap and flips the direction, so one call catches up after a long frame.
        while (time > m_tStartFade + fadeTime)
        {
            m_tStartFade += fadeTime;
            m_tStartFade += Random.Range(fadeDelayMin, fadeDelayMax);
            m_fFadeOut = !m_fFadeOut;
        }

		float ratio = Mathf.Clamp01((float)(time - m_tStartFade) / Mathf.Max(fadeTime, 0.000001f));
        if (m_fFadeOut)
            ratio = 1f - ratio;

        Color color = m_colBase;
		// Alpha is scaled by a lerp of itself. With base alpha 0.8 and fadeDelta 0.1, ratio 0
		// gives 0.8 × 0.7 = 0.56 and ratio 1 gives 0.8 × 0.8 = 0.64.
		color.a *= Mathf.Lerp(color.a - fadeDelta, color.a, ratio);

		return color;
    }


    protected override void Update()
    {
        base.Update();
        // Once fading away, the base fade owns the colour, so pulsing stops.
        if (fadingAway)
            return;

        if (image != null)
		{
			image.color = ColFade();
		}
    }
}
