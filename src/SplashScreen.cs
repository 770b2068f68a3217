#if !MADEDDLL
using UnityEngine;
using UnityEngine.UI;

/*
    SplashScreen: displays a splash screen.

    In this file:
        SplashScreen
*/
/***************************************************************************\
*
*   CLASS:      SplashScreen
*
*   DESC:       Displays the title logo.
*
\***************************************************************************/
public class SplashScreen : MonoBehaviour
{
/***************************************************************************\
*
*   PROPERTIES
*
\***************************************************************************/
    // Whether the splash screen should be displayed.
    public bool show { get; set; }

    // Whether the splash screen is fully on and meant to stay on.
    public bool isFullyOn { get { return show && m_u > 0.999999f; } }

    // Whether the splash screen is fully off and meant to stay off.
    public bool isFullyOff { get { return !show && m_u < 0.000001f; } }



/***************************************************************************\
*
*                               PUBLIC FIELDS
*
\***************************************************************************/
    // A fullscreen image displaying the splash screen. Fades in and out.
    public Image fadeImage;

    // The rate at which to show or hide the splash screen, in on-fully
    // display durations per second.
    public float fadeRate;

    // Where we are in our animation. 0 is hidden, 1 is fully on.
    float m_u;

/***************************************************************************\
*
*                               MonoBehaviour interface
*
\***************************************************************************/
/***************************************************************************\
    Update
\***************************************************************************/
    void Update()
    {
        // Update the fraction we're on-screen.
        if (fadeRate <= 0)
        {
            m_u = show ? 1 : 0;
        }
        else
        {
            float dtMax = UnityEngine.Time.deltaTime * fadeRate;

            if (show)
                m_u = Mathf.Min(m_u + dtMax, 1);
            else
                m_u = Mathf.Max(m_u - dtMax, 0);
        }

        // Apply it.
        if (fadeImage != null)
            fadeImage.color = fadeImage.color.WithAlpha(m_u);
    }
}
#endif
