/*
 * Turns a hoofprint to a random start angle and, with chance spinProbability, spins it steadily on
 * the Dialog clock, on top of the base fade.
 */
using UnityEngine;
using UnityEngine.UI;

public class HoofprintCrazy : Hoofprint
{
    public Transform hoofprintTransform;
    public Vector2 startAngleRange;

    [Range(0f, 1f)]
    public float spinProbability;

    public Vector2 spinRateRange;

    private bool m_fSpin;
    private float m_wSpin;

    private void Start()
    {
        m_fSpin = Random.Range(0f, 1f) < spinProbability;
        // Mathf.Sign returns ±1, so the rate and the start angle each get a random direction.
        m_wSpin = Random.Range(spinRateRange.x, spinRateRange.y) * Mathf.Sign(Random.Range(-1f, 1f));
        SetAngle(Random.Range(startAngleRange.x, startAngleRange.y) * Mathf.Sign(Random.Range(-1f, 1f)));
    }

    void SetAngle(float deg)
    {
        Vector3 euler = hoofprintTransform.localEulerAngles;
        euler.z = deg;
        hoofprintTransform.localEulerAngles = euler;
    }

    protected override void Update()
    {
        base.Update();
        if (m_fSpin)
        {
			float z = hoofprintTransform.localEulerAngles.z;
			// Adds rate times the Dialog delta time to the current z angle, so m_wSpin is in
			// degrees per second of that clock.
			SetAngle(z + ClockExtensions.Dt(Clock.Dialog) * m_wSpin);
        }
    }
}
