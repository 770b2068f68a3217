/*
 * Keeps a single stack of GameState objects. The top state is the active one: it gets OnUpdate
 * each frame and decides the flags, music and interaction blocking. Pushing a state exits the
 * current top, unless either state is a transition, then adds the new state and runs its Push and
 * Enter. Popping runs Exit and Pop on the top state and re-enters the state below it. Each
 * GameState turns its GameStateFlags into paired push and pop calls on blur, fades, clocks,
 * controls and the control legend, so Enter must match Exit and Push must match Pop. States are
 * found by name, and the static methods all go through one lazily created instance.
 */
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base for one entry on the stack. Subclasses override the On* hooks and the FTryGet and Xfm
/// queries, while GameStateMachine drives Push, Enter, Exit and Pop.
/// </summary>
public class GameState
{
	public readonly string name;

	public GameStateFlags flags // WARNING VERY NEW
	{ get; private set; }
	public int controlGroup // WARNING VERY NEW
	{ get; private set; }

	public bool isPopping
	{ get; set; }

	protected GameStateState state
	{ get; private set; }

	public System.Action onPostPop;

	/// <summary>
	/// True only when every bit of gsflag is set. For example, with flags holding just BlurWorld,
	/// F(BlurWorld | FadeUI) is false while FAny of the same value is true.
	/// </summary>
	public bool F(GameStateFlags gsflag)
	{
		return (flags & gsflag) == gsflag;
	}
	public bool FAny(GameStateFlags gsflag)
	{
		return (flags & gsflag) != 0;
	}
	public void AddFlags(GameStateFlags gsflagAdd)
	{
		flags |= gsflagAdd;
	}
	public void RemoveFlags(GameStateFlags gsflagRemove)
	{
		flags &= ~gsflagRemove;
	}

	/// <summary>
	/// Returning false means this state makes no request, and the machine then asks the state below
	/// it.
	/// </summary>
	public virtual bool FTryGetWaareq(ref WaaRequest waareq) // WARNING VERY NEW
	{
		return false;
	}

	public virtual bool FTryGetMusic(ref string strMusic, ref float gVolMusic)
	{
		return false;
	}

	public virtual Transform XfmGetFirstInteractable() // WARNING NEW
	{
		return null;
	}

	/// <summary>
	/// A new state starts off the stack (None) and has no control legend group.
	/// </summary>
	protected GameState(string name, GameStateFlags flags = GameStateFlags.Default)
	{
		this.name = name;
		this.flags = flags;
		this.state = GameStateState.None;
		this.controlGroup = 0;
	}

	/// <summary>
	/// Does nothing before the state is pushed. Otherwise it asks the machine to pop by name, which
	/// only succeeds when this state's name is on top.
	/// </summary>
	public void PopSelf()
	{
		if (state == GameStateState.None)
		{
			return;
		}

		GameStateMachine.Pop(name);
	}

	/// <summary>
	/// Ignored for null, or when this state is not on the stack, so a popped state cannot push
	/// children.
	/// </summary>
	public void PushState(GameState stateNew)
	{
		if (stateNew == null)
		{
			return;
		}
		if (state == GameStateState.None)
		{
			return;
		}
		GameStateMachine.Push(stateNew);
	}

	/// <summary>
	/// Pushs the game state. Shouldn't be called from outside GameStateMachine.
	/// </summary>
	public void Push(GameStateMachine statemachine)
	{
		// This guard makes a second push of an instance already on the stack do nothing.
		if (state != GameStateState.None)
		{
			return;
		}
		state = GameStateState.Pushed;

		if (F(GameStateFlags.HideUIAtPush))
		{
			FadeState.HideUIImmediately();
		}

		if (F(GameStateFlags.NewControlLegendGroup))
		{
			// The group id is kept so that Pop can release this exact group.
			controlGroup = ControlLegend.NGroupPush();
		}

		OnPush();
	}

	public virtual void OnPush()
	{
	}

	/// <summary>
	/// Enter the game state. Shouldn't be called from outside GameStateMachine.
	/// </summary>
	public void Enter()
	{
		// Each effect below is a counter that Exit pops in reverse order, so overlapping states
		// stack their blur, pauses and input locks. HideWorldAtPush is not undone in Exit.
		state = GameStateState.Entered;

		if (F(GameStateFlags.BlurWorld))
		{
			Blur.Push();
		}

		if (F(GameStateFlags.FadeUI))
		{
			FadeState.PushFadeUI();
		}

		if (F(GameStateFlags.HideWorldAtPush))
		{
			FadeState.HideWorldImmediately();
		}
		if (F(GameStateFlags.FadeWorld))
		{
			FadeState.PushFadeWorld();
		}

		if (F(GameStateFlags.HideWorldTrays))
		{
			SWOLE.instance.PushHideUI();
		}

		if (F(GameStateFlags.PauseWorld))
		{
			Clock.World.PushPause();
		}

		if (F(GameStateFlags.PauseDialog))
		{
			Clock.Dialog.PushPause();
		}

		if (F(GameStateFlags.DisablePlayerInput))
		{
			Controls.PushDisablePlayerKeys();
		}

		if (F(GameStateFlags.DisableUIInput))
		{
			Controls.PushDisableUIKeys();
		}

		// This is set on every Enter, not just the first, so returning to a lower state restores
		// that state's own background setting.
		if (F(GameStateFlags.RunApplicationInBackground))
		{
			Application.runInBackground = true;
		}
		else
		{
			Application.runInBackground = false;
		}

		OnEnter();
	}

	public virtual void OnEnter()
	{
	}

	/// <summary>
	/// Updates the main loop. Shouldn't be called from outside GameStateMachine.
	/// </summary>
	public virtual void OnUpdate()
	{
	}

	/// <summary>
	/// Exit the game state. Shouldn't be called from outside GameStateMachine.
	/// </summary>
	public void Exit()
	{
		// The state goes back to Pushed, not None: it stays on the stack and can be entered again
		// when the states above it pop.
		state = GameStateState.Pushed;

		if (F(GameStateFlags.DisableUIInput))
		{
			Controls.PopDisableUIKeys();
		}

		if (F(GameStateFlags.DisablePlayerInput))
		{
			Controls.PopDisablePlayerKeys();
		}

		if (F(GameStateFlags.PauseDialog))
		{
			Clock.Dialog.PopPause();
		}

		if (F(GameStateFlags.PauseWorld))
		{
			Clock.World.PopPause();
		}

		if (F(GameStateFlags.HideWorldTrays))
		{
			SWOLE.instance.PopHideUI();
		}


		if (F(GameStateFlags.FadeWorld))
		{
			FadeState.PopFadeWorld();
		}

		if (F(GameStateFlags.FadeUI))
		{
			FadeState.PopFadeUI();
		}

		if (F(GameStateFlags.BlurWorld))
		{
			Blur.Pop();
		}

		OnExit();
	}

	public virtual void OnExit()
	{
	}

	public void Pop()
	{
		// Runs after Exit. It releases what Push took, so the state can be pushed again.
		state = GameStateState.None;

		if (F(GameStateFlags.NewControlLegendGroup))
		{
			ControlLegend.NGroupPop(controlGroup);
			controlGroup = 0;
		}

		OnPop();
	}

	public virtual void OnPop()
	{
	}

	public virtual void OnClose()
	{
	}

	/// <summary>
	/// A state moves from None to Pushed to Entered. Exit steps back to Pushed and Pop back to
	/// None.
	/// </summary>
	protected enum GameStateState
	{
		None,
		Pushed,
		Entered,
	}
}

/// <summary>
/// Owns the state list. Every public member is static and forwards to the single lazily built
/// instance.
/// </summary>
public class GameStateMachine
{
	private static GameStateMachine s_gsm;
	/// <summary>
	/// Caps how many times one OnUpdate call may move on to a new top state.
	/// </summary>
	private const int MAX_UPDATE_LOOPS = 100;

	private static GameStateMachine instance
	{
		get
		{
			if (s_gsm == null)
			{
				s_gsm = new GameStateMachine();
			}
			return s_gsm;
		}
	}

	/// <summary>
	/// Holds the incoming state only while PushInternal runs the outgoing Exit and the new Push and
	/// Enter, so those hooks can read the new state's flags. It is null at all other times.
	/// </summary>
	public static GameState statePushing
	{ get; private set; }

	public static void Push(GameState stateNew)
	{
		instance.PushInternal(stateNew);
	}

	void PushInternal(GameState stateNew)
	{
		GameState stateTop = state;

		// if you're not a dialog (actually, if you're not a secondary dialog), pop all dialogs away
		if (!stateNew.F(GameStateFlags.DialogExempt))
		{
			// prompts leave the stack as it is; everything else pops all dialogs
			if (!stateNew.F(GameStateFlags.DialogPrompt))
			{
				// Pops each state on top that has any DialogRelated bit and stops at the first one
				// that has none. A new state flagged DialogExempt or DialogPrompt leaves those
				// dialogs in place.
				while (stateTop != null && stateTop.FAny(GameStateFlags.DialogRelated))
				{
					PopUnsafe();
					stateTop = state;
				}
			}
		}

		// This weird workaround lets us know what the statemachine flags are without having to transmit
		// them through the method call...
		statePushing = stateNew;

		// now, after all this, push
		if (stateTop != null && !stateTop.F(GameStateFlags.IsTransition) && !stateNew.F(GameStateFlags.IsTransition))
		{
			// The old top is exited only when neither it nor the new state is a transition, so a
			// state next to a transition keeps its pauses and fades. PopUnsafe skips the matching
			// Enter in the same case.
			stateTop.Exit();
		}

		// The state is added before its hooks run, so during OnPush and OnEnter it already is
		// GameStateMachine.state.
		m_aryState.Add(stateNew);

		stateNew.Push(this);
		stateNew.Enter();

		statePushing = null;

		UpdateInteractionBlocking();
	}

	public static void Pop(string strName)
	{
		instance.PopInternal(strName);
	}

	void PopInternal(string strName)
	{
		if (m_aryState.Count == 0)
		{
			return;
		}

		// Only the top state can be popped by name. A name that does not match leaves the stack
		// unchanged.
		if (m_aryState[m_aryState.Count - 1].name != strName)
		{
			return;
		}

		PopUnsafe();
		UpdateInteractionBlocking();
	}

	public static void PopTo(string strName)
	{
		instance.PopToInternal(strName);
	}

	void PopToInternal(string strName)
	{
		// Stops with the named state on top. If the name is not on the stack, every state is
		// popped.
		while (m_aryState.Count > 0 && state.name != strName)
		{
			PopUnsafe();
		}
		UpdateInteractionBlocking();
	}

	public static void TryPopWithChildren(string strName)
	{
		if (instance.HasStateInternal(strName) == false)
		{
			return;
		}

		// ideally this is everything up to and including the named state.
		// we lightly protected this by juce checking the state first, but
		// that still had some issues with the elevators in particular.

		instance.PopToInternal(strName);
		// Removes the named state itself. HasState was checked first, so the stack is not empty
		// here.
		instance.PopUnsafe();
		instance.UpdateInteractionBlocking();
	}

	/// <summary>
	/// The caller must make sure the stack is not empty. This does not refresh interaction
	/// blocking, so public callers do that once after all their pops.
	/// </summary>
	void PopUnsafe()
	{
		GameState s = m_aryState[m_aryState.Count - 1];
		// isPopping stops a nested pop of the same state, for example when its Exit or OnPop calls
		// PopSelf.
		if (s.isPopping)
		{
			return;
		}
		s.isPopping = true;

		bool fIsTransition = s.F(GameStateFlags.IsTransition);

		s.Exit();
		s.Pop();

		m_aryState.RemoveAt(m_aryState.Count - 1);

		// The state below is re-entered only when neither it nor the popped state is a transition.
		// This matches the Exit that PushInternal skipped.
		if (!fIsTransition && m_aryState.Count > 0)
		{
			GameState stateNext = m_aryState[m_aryState.Count - 1];
			if (!stateNext.F(GameStateFlags.IsTransition))
			{
				stateNext.Enter();
			}
		}

		// onPostPop runs last, after removal and with isPopping cleared, so it can push or pop
		// freely.
		s.isPopping = false;

		if (s.onPostPop != null)
		{
			s.onPostPop();
		}
	}

	public static void PopAll()
	{
		instance.PopAllInternal();
	}

	void PopAllInternal()
	{
		while (m_aryState.Count > 0)
		{
			PopUnsafe();
		}
		UpdateInteractionBlocking();
	}

	public static GameState state
	{
		get
		{
			return instance.stateInternal;
		}
	}

	private GameState stateInternal
	{
		get
		{
			if (m_aryState.Count == 0)
			{
				return null;
			}
			return m_aryState[m_aryState.Count - 1];
		}
	}

	/// <summary>
	/// IsState checks only the top state, while HasState searches the whole stack.
	/// </summary>
	public static bool IsState(string strName)
	{
		return instance.IsStateInternal(strName);
	}

	bool IsStateInternal(string strName)
	{
		GameState state = stateInternal;
		if (state == null)
		{
			return false;
		}
		if (state.name != strName)
		{
			return false;
		}
		return true;
	}

	public static bool HasState(string strName)
	{
		return instance.HasStateInternal(strName);
	}

	bool HasStateInternal(string strName)
	{
		foreach (GameState state in m_aryState)
		{
			if (state.name == strName)
			{
				return true;
			}
		}
		return false;
	}

	public static GameState GetState(string strName)
	{
		return instance.GetStateInternal(strName);
	}

	GameState GetStateInternal(string strName)
	{
		foreach (GameState state in m_aryState)
		{
			if (state.name == strName)
			{
				return state;
			}
		}
		return null;
	}

	/// <summary>
	/// False on an empty stack; otherwise it is the top state's flag test.
	/// </summary>
	public static bool F(GameStateFlags gsflag)
	{
		GameState state = GameStateMachine.state;
		if (state == null)
		{
			return false;
		}
		return state.F(gsflag);
	}

	public static bool FAny(GameStateFlags gsflag)
	{
		GameState state = GameStateMachine.state;
		if (state == null)
		{
			return false;
		}
		return state.FAny(gsflag);
	}

	public static void OnUpdate()
	{
		instance.OnUpdateInternal();
	}

	private void OnUpdateInternal()
	{
		// If a state's OnUpdate replaces the top, the new top is updated in the same call. The
		// loop ends once the top's name stays the same after its update, or after MAX_UPDATE_LOOPS
		// tries.
		for (int i = 0; i < MAX_UPDATE_LOOPS; i++)
		{
			GameState state = GameStateMachine.state;
			if (state == null)
			{
				return;
			}

			state.OnUpdate();

			if (IsState(state.name))
			{
				break;
			}
		}
	}

	public static bool allowDebugOverlay
	{
		get
		{
			return instance.allowDebugOverlayInternal;
		}
	}

	bool allowDebugOverlayInternal
	{
		get
		{
			GameState gs = state;
			if (gs == null)
			{
				// An empty stack allows the overlay.
				return true;
			}
			return gs.F(GameStateFlags.AllowDebugOverlay);
		}
	}

	public static bool FTryGetWaareq(ref WaaRequest waareq)
	{
		return instance.FTryGetWaareqInternal(ref waareq);
	}

	bool FTryGetWaareqInternal(ref WaaRequest waareq)
	{
		// Searches from the top down, and the highest state that answers wins, so upper states
		// override the states below them.
		for (int i = m_aryState.Count - 1; i >= 0; i--)
		{
			if (m_aryState[i].FTryGetWaareq(ref waareq))
			{
				return true;
			}
		}

		return false;
	}

	public static bool FTryGetMusic(ref string strMusic, ref float gVolMusic)
	{
		return instance.FTryGetMusicInternal(ref strMusic, ref gVolMusic);
	}

	public bool FTryGetMusicInternal(ref string strMusic, ref float gVolMusic)
	{
		// Uses the same top-down search, so the highest state that names music sets it.
		for (int i = m_aryState.Count - 1; i >= 0; i--)
		{
			if (m_aryState[i].FTryGetMusic(ref strMusic, ref gVolMusic))
			{
				return true;
			}
		}

		return false;
	}

	void UpdateInteractionBlocking()
	{
		// The topmost state that reports an interactable transform gets the interaction blocker.
		// If no state does, the blocker is turned off.
		for (int i = m_aryState.Count - 1; i >= 0; --i)
		{
			Transform xfm = m_aryState[i].XfmGetFirstInteractable();
			if (xfm != null)
			{
				UI.ActivateInteractionBlocker(xfm);
				return;
			}
		}

		UI.DeactivateInteractionBlocker();
	}

	public static void LogStates()
	{
		instance.LogStatesInternal();
	}

	void LogStatesInternal()
	{
		if (m_aryState.Count == 0)
		{
			MDebug.Log("Stack empty");
			return;
		}

		for (int i = m_aryState.Count - 2; i >= 0; i--)
		{
			MDebug.LogFormat("{0}", m_aryState[i].name);
		}
	}

	public static string StrStack()
	{
		if (instance.m_aryState == null || instance.m_aryState.Count == 0)
		{
			return null;
		}

		// Joins names from bottom to top with commas, so the stack [Main, Pause] gives
		// "Main,Pause". Returns null when the stack is empty.
		string str = instance.m_aryState[0].name;
		for (int i = 1; i < instance.m_aryState.Count; i++)
		{
			str += "," + instance.m_aryState[i].name;
		}

		return str;
	}

	public static IEnumerator<speedstr> GetEnumerator()
	{
		for (int iState = 0; iState < instance.m_aryState.Count; iState++)
		{
			yield return instance.m_aryState[iState].name;
		}
	}

	List<GameState> m_aryState = new List<GameState>();
}
