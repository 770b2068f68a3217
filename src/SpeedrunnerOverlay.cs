#if !MADEDDLL
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/*
    SpeedrunnerOverlay displays a Speedrunner reminder notice.

	In this file:
		SpeedrunnerOverlay
*/
/***************************************************************************\
*
*	CLASS:		SpeedrunnerOverlay
*
*	DESC:		A badge that displays a Speedrunner notice on the screen.
*
\***************************************************************************/
[ExecuteInEditMode]
public class SpeedrunnerOverlay : UIBehaviour
{
/***************************************************************************\
*
*								PUBLIC FIELDS
*
\***************************************************************************/
	// How far below the screen the badge is when it's hidden. Usually negative.
	// Can't just use the rect's height, because the rect is sometimes zero.
	public float hideOffset;

	// The time in seconds it takes to show or hide the badge.
	public float showHideTime = 0.5f;

	// The text item to display.
	public Text text;



/***************************************************************************\
*
*								PRIVATE FIELDS
*
\***************************************************************************/
	// The object's rect.
	RectTransform m_rt;

	// The object's position when the badge is completely shown.
	Vector3 m_posBase;

	// Whether we should be showing the badge. Set based on the option.
	bool m_fShow;

	// Script count so we know when to re-check whether we should show.
	int m_cScript;

	// The ratio of how shown we are, where 0 is hidden and 1 is fully shown.
	float m_uShow;



/***************************************************************************\
*
*								MonoBehaviour interface
*
\***************************************************************************/
/***************************************************************************\
	Start
\***************************************************************************/
	protected override void Start()
	{
		base.Start();
		EnsureRt();
		UpdatePosition();
	}

	/***************************************************************************\
		EnsureRt

		Sets up the object's RectTransform and base position if it hasn't been
		done already.
	\***************************************************************************/
	void EnsureRt()
	{
		if (m_rt == null)
		{
			m_rt = transform as RectTransform;
			m_posBase = m_rt.localPosition;
		}
	}

	/***************************************************************************\
		Handles changes to the Rect Transform. Handles the case where the Rect
		height changes, regardless of whether the show added something.
	\***************************************************************************/
	protected override void OnRectTransformDimensionsChange()
	{
		EnsureRt();
		UpdatePosition();
	}

	/***************************************************************************\
		Update
	\***************************************************************************/
	void Update()
	{
		// Check the option.
		using (Madlib.SuppressHistory())
		{
			if (m_cScript != ScriptContext.HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER)
			{
				m_cScript = ScriptContext.HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER;
				m_fShow = OptionsMenuOption.FIsOptionOn("speedrunner");
			}

			if (m_fShow && text != null)
			{
				string strText = MPlayer.StrParagraph("ui_speedrunner");
				if (text.text != strText)
					text.text = strText;
			}
		}

		// Advance the animation.
		float dtMax;
		if (showHideTime < 0.01f)
			dtMax = 1;
		else
			dtMax = Clock.Dialog.Dt() / showHideTime;

		float uShowNext;

		if (m_fShow)
			uShowNext = Mathf.Min(m_uShow + dtMax, 1);
		else
			uShowNext = Mathf.Max(m_uShow - dtMax, 0);

		if (uShowNext != m_uShow)
			m_uShow = uShowNext;

		UpdatePosition();
	}



/***************************************************************************\
*
*								Implementation
*
\***************************************************************************/
/***************************************************************************\
	UpdatePosition
\***************************************************************************/
	void UpdatePosition()
	{
		// Positions are up on the screen. m_uShow of 1 means the base position.
		// Negative heights move out of the screen.
		float dy = m_rt.rect.height * Mathf.Sign(hideOffset);
		m_rt.localPosition = m_posBase.WithY(m_posBase.y + (1 - m_uShow) * (dy + hideOffset));
	}
}
#endif
