/*
 * Steps the Slider on this GameObject by one, clamped to its range; e.g. 9.5 with max 10 becomes
 * 10. Calls before Start do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class SliderShim : MonoBehaviour
    {
    private Slider m_slider;

    void Start()
        {
        m_slider = GetComponent<Slider>();
        }

    public void Decrement()
        {
        if (m_slider != null)
            m_slider.value = Mathf.Max(m_slider.value - 1, m_slider.minValue);
        }

    public void Increment()
        {
        if (m_slider != null)
            m_slider.value = Mathf.Min(m_slider.value + 1, m_slider.maxValue);
        }
    }
