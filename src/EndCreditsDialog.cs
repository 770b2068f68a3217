using UnityEngine;

// The Dialog that runs the end credits. SETCREDITSPOSITION pins it to a point in the world, which it
// follows on screen.
public class EndCreditsDialog : Dialog
{
	bool m_fPinned;
	Vector3 m_posWorld;

	protected override ScriptType StypeGet()
	{
		return ScriptType.EndCredits;
	}

	public void SetPositioning(Vector3 posWorld)
	{
		m_posWorld = posWorld;
		m_fPinned = true;
	}

	void LateUpdate()
	{
		Camera cam = Camera.main;
		if (m_fPinned && cam != null)
			transform.position = cam.WorldToScreenPoint(m_posWorld);
	}
}
