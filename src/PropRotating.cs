/// <summary>
/// Spins the transform about local z by degreesPerSecond times each tick's duration, and does
/// nothing when the rate is zero.
/// </summary>
public class PropRotating : PropAnimating
{
	public float degreesPerSecond;


	protected override void UpdateTick(float dT)
	{
		if (degreesPerSecond == 0)
			return;

		float deltaDegree = degreesPerSecond * dT;
		var localEulerAngles = m_xfm.localEulerAngles;
		localEulerAngles.z += deltaDegree;
		m_xfm.localEulerAngles = localEulerAngles;
	}
}
