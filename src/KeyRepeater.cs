using UnityEngine;

public struct KeyRepeater
{
    public const float DEFAULT_REPEAT_TIME = 0.08f;
    public const float DEFAULT_REPEAT_DELAY = 0.15f;

    public UnityEngine.KeyCode key; // input key code to watch
    public MetaKey meta;            // meta keys 
    public float dTDelay;           // the time between when the button is first pressed and when it starts repeating
    public float dTRepeat;          // the time between repeats
    public Clock clock;             // which clock to use

    double m_tRepeat;
    bool m_fUseActualKeys;

    public static KeyRepeater Get(
        UnityEngine.KeyCode key, float dTDelay = DEFAULT_REPEAT_DELAY, float dTRepeat = DEFAULT_REPEAT_TIME, 
        MetaKey meta = MetaKey.Any, Clock clock = Clock.Realtime)
    {
        // Delay and interval are clamped to at least about one 60 Hz frame, which keeps the
        // division in Update finite.
        return new KeyRepeater()
        {
            key = key,
            meta = meta,
            dTDelay = Mathf.Max(dTDelay, 0.01667f),
            dTRepeat = Mathf.Max(dTRepeat, 0.01667f),
            clock = clock,
        };
    }

    /// <summary>
    /// Gets a repeater that uses the Actual control map instead of the Dev map
    /// </summary>
    /// <remarks>Generally this isn't a good idea, but the WSNES places needs it (because WSNES should be disconnected from the rest of the UI)</remarks>
    public static KeyRepeater GetActual(
        UnityEngine.KeyCode key, float dTDelay = DEFAULT_REPEAT_DELAY, float dTRepeat = DEFAULT_REPEAT_TIME,
        MetaKey meta = MetaKey.Any, Clock clock = Clock.Realtime)
    {
        var kr = Get(key, dTDelay, dTRepeat, meta, clock);
        kr.m_fUseActualKeys = true;
        return kr;
    }

    bool isDown
    {
        get
        {
            if (m_fUseActualKeys)
                return Controls.actual.GetKeycode(key, meta);
            return Controls.dev.GetKeycode(key, meta);
        }
    }

    /// <summary>
    /// Call this every frame to get info about key repeats
    /// </summary>
    public int Update()
    {
        int cRepeats;
        if (!isDown)
        {
            cRepeats = 0;
            m_tRepeat = -1;
        }
        else if (m_tRepeat < 0)
        {
            cRepeats = 1;
            m_tRepeat = ClockExtensions.T(clock) + dTDelay;
        }
        else
        {
            // dT is negative during the delay. A result of -0.05 with dTRepeat 0.08 floors to -1,
            // giving 0 repeats.
            var dT = (float)(ClockExtensions.T(clock) - m_tRepeat);
            cRepeats = 1 + Mathf.FloorToInt(dT / dTRepeat);
            if (cRepeats > 0)
            {
                m_tRepeat += cRepeats * dTRepeat;
                // clamp to reasonable numbers
                cRepeats = Mathf.Min(cRepeats, 3);
            }
        }
        return cRepeats;
    }
}
