/*
 * Moves the transform along a fixed direction in its local XY plane by a sine of an angle that
 * advances at degreesPerSecond. The first tick seeds the angle from the world clock, so the phase
 * follows world time; later ticks add dT.
 */
using UnityEngine;

public class PropSineOscillator : PropAnimating
{
    public float degPhaseOffset;
    public float degreesPerSecond;
    public float degDirection;
    public float amplitude;

    private Vector3 m_posBase;
    private float m_radPrev;
    private bool m_fInitted;

    protected override void UpdateTick(float dT)
    {
        if (!m_fInitted)
        {
            m_fInitted = true;
            m_posBase = m_xfm.localPosition;

            float degTCur = (float)(degreesPerSecond * Clock.World.T());
            m_radPrev = degTCur * Mathf.Deg2Rad;
        }
        else
        {
            float radDelta = dT * degreesPerSecond * Mathf.Deg2Rad;
            m_radPrev += radDelta;
        }

        float distFromBase = Mathf.Sin(m_radPrev + degPhaseOffset * Mathf.Deg2Rad) * amplitude;
        float radDir = degDirection * Mathf.Deg2Rad;
        // degDirection 0 moves along x and 90 along y; amplitude is the peak distance from the
        // base.
        Vector3 offset = new Vector3(distFromBase * Mathf.Cos(radDir), distFromBase * Mathf.Sin(radDir), 0f);
        m_xfm.localPosition = m_posBase + offset;
    }
}
