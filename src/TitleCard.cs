using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;

/*
    A floating title card that ties itself into the world.
	
	In this file:
		TitleCard
		TitleCard.State
*/

/***************************************************************************\
*
*	CLASS:		TitleCard
*
*	DESC:		A floating title card that ties itself into the world.
*
\***************************************************************************/
public class TitleCard : MonoBehaviour
{
/***************************************************************************\
*
*
*								PUBLIC FIELDS
*
*
\***************************************************************************/
	// The speed title cards move at, in pixels per second.
	public float slideSpeed = 100;

	// The time the title card remains mostly on screen, in seconds.
	public float showTime = 2;

	// The title card's text.
	public Text text;

	// Rect transform for title card content. Used to resize the vertical
	// background for different text.
	public RectTransform content;



/***************************************************************************\
*
*
*								PRIVATE FIELDS
*
*
\***************************************************************************/
	// Enumeration of states.
	enum State
	{
		Nil,
		Off,
		PrepareToShow,
		SlideOn,
		On,
		SlideOff,
		HideImmediate,
	};

	// My RectTransform.
	RectTransform m_rt;

	// The position the title card is off its side.
	Vector3 m_posOff;

	// The position the title card is on the screen, before sliding off.
	// This member is set internally.
	Vector3 m_posOn;

	// My current state.
	State m_state;

	// The time at which we entered our current state.
	double m_tState;

	// Cached text
	string m_strText;



/***************************************************************************\
*
*
*								Auxiliary methods
*
*
\***************************************************************************/
    // Set display text from script commands. Not re-entrant!!!
    bool HandleText(MEvalContext ectx, MCommand cmd)
    {
        if (cmd.op == MCommand.Op.SAY)
        {
            // Each SAY becomes one line of the card, with its arguments joined by single spaces.
            string str = cmd.StrArgSay(" ");
            if (string.IsNullOrEmpty(m_strText))
                m_strText = str;
            else
                m_strText += "\n" + str;
        }
        else
        {
            // Returning false tells the caller this command was not handled here; only SAY is
            // taken.
            return false;
        }

        return true;
    }



/***************************************************************************\
*
*								MonoBehaviour interface
*
\***************************************************************************/
	/***************************************************************************\
		OnWaaWillLoad

		Sent before new waa loads so we can hide immediately.
	\***************************************************************************/
    void OnWaaWillLoad(Waa waa)
	{
		// Jumping straight to HideImmediate deactivates the card at once, so no slide carries over
		// into the next waa.
		SetState(State.HideImmediate);
	}

	/***************************************************************************\
		OnWaaLoaded
	\***************************************************************************/
	void OnWaaLoaded(Waa waa)
	{
		if (!waa.suppressTitleCard)
		{
			// Clear the cached text first, because HandleText appends every SAY line to whatever
			// m_strText already holds.
			m_strText = null;
			ScriptContext.RunScriptDesc("ui_titlecard", null, HandleText);
			// A script that says nothing leaves the text empty, and the card stays off for this
			// waa.
			if (!string.IsNullOrEmpty(m_strText))
			{
				text.text = m_strText;
				SetState(State.PrepareToShow);
			}
		}
	}

	/***************************************************************************\
		Awake
	\***************************************************************************/
	void Awake()
	{
		// Subscribed in Awake and removed in OnDestroy, so the card keeps hearing waa loads even
		// while deactivated.
		Waa.onWaaLoaded += OnWaaLoaded;
		Waa.onWaaWillLoad += OnWaaWillLoad;
		m_rt = transform as RectTransform;
    }


    /***************************************************************************\
		OnDestroy
	\***************************************************************************/
    void OnDestroy()
    {
		Waa.onWaaLoaded -= OnWaaLoaded;
		Waa.onWaaWillLoad -= OnWaaWillLoad;
	}


	/***************************************************************************\
		Update
	\***************************************************************************/
	void Update()
	{
		switch ( m_state )
		{
		// The first Update goes through SetState from Nil, which is where the starting anchored
		// position is captured as the off position.
		case State.Nil:
			SetState(State.Off);
			break;
		case State.PrepareToShow:
			// Wait until the screen is up.
			if ( FadeState.isWorldVisible &&
				 Clock.World.Dt() > 0 )
				SetState(State.SlideOn);
			break;
		case State.SlideOn:
			// Slide into view.
			if ( FSlideToward(m_posOn) )
				SetState(State.On);
			break;
		case State.On:
			// Wait until our time's up.
			if ( Clock.Dialog.T() - m_tState >= showTime )
				SetState(State.SlideOff);
			break;
		case State.SlideOff:
			// Slide out of view.
			if ( FSlideToward(m_posOff) )
				SetState(State.Off);
			break;
		case State.HideImmediate:
			SetState(State.Off);
            break;
		}
	}

	/***************************************************************************\
		FSlideToward
	\***************************************************************************/
	bool FSlideToward(Vector3 posGoal)
	{
		// Returns true if we reached our goal.
		float dt = Clock.Dialog.Dt();
		// A paused or frozen dialog clock gives dt of zero; return early so the slide holds still
		// and never divides by a zero step.
		if ( dt <= 0 )
			return false;

		Vector3 posFrom = m_rt.anchoredPosition;
		Vector3 posDelta = posGoal - posFrom;
		float distRemain = posDelta.magnitude;
		// Step length for this frame; if it would reach or pass the goal, snap to it so the card
		// never overshoots.
		float distWant = dt * slideSpeed;

		if ( distRemain < distWant )
		{
			m_rt.anchoredPosition = posGoal;
			return true;
		}

		// Scale the remaining offset so the card moves exactly distWant along the line, e.g. 100
		// px/s at dt 0.02 moves 2 px.
		m_rt.anchoredPosition = posFrom + posDelta * (distWant / distRemain);
		return false;
	}


	/***************************************************************************\
		SetState
	\***************************************************************************/
	void SetState(State state)
	{
        // Capture the off-screen position the first time through.
		if ( m_state == State.Nil )
			m_posOff = m_rt.anchoredPosition;

        // Set state.
		m_state = state;
		// State entry time on the dialog clock; the On state measures showTime from this value.
		m_tState = Clock.Dialog.T();

		switch ( m_state )
		{
		case State.Off:
			// Off the screen.
			gameObject.SetActive(false);
			break;
		case State.PrepareToShow:
			// On the way on. The text is all up.
			gameObject.SetActive(true);

			// Rebuild the layout so the content's height fits the new text.
			LayoutRebuilder.ForceRebuildLayoutImmediate(content);

			// Now that our dimensions are correct, calculate the new on-screen position.
			m_posOn = m_posOff;
			// The on-screen position sits above the captured off position by the freshly rebuilt
			// content height, so taller text slides up farther.
			m_posOn.y += content.rect.height;

			// Hide us.
			m_rt.anchoredPosition = m_posOff;
			// Start from the off position, so every show slides in from the same place.
			break;
		case State.HideImmediate:
			gameObject.SetActive(false);
			break;
		}
	}
}
