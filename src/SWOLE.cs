/*
 * Holds the game's global tuning values and drives the per-frame chores that run outside the game
 * state machine. Awake registers the single static instance; static properties read its inspector
 * fields and return fixed defaults when there is none. Each Update tracks input focus, applies a
 * quit requested by script, updates the platform, routes menu and Escape keys to overlay menus,
 * advances the state machine, writes the date and time to permaflags, and during gameplay credits
 * playtime and triggers autosave. Named states are pushed through PushStateByName, and title and
 * gameplay transitions clear the state stack. MaybeSave is called on autosave, pause and quit, and
 * decides between a full save, a permaflags-only save, or none.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Steamworks;
using Debug=UnityEngine.Debug;

/*
  SOCIALLY 
  WELL 
  OBJECTIVE 
  LIGHTING
  ENGINE

SOCIALLY OBJECTIVE 
WELL LIGHTING
ENGINE
 */

// This MonoBehavior initializes the game and sets up global values.

public class SWOLE : MonoBehaviour {

  /// <summary>
  /// Read through RESOURCE_CACHE_CHECKPOINT_COUNT, which falls back to 10 when no instance exists.
  /// </summary>
  public int objectCacheCheckpointCount = 10;
  public int maxSavedGames = 23;
  /// <summary>
  /// Values below 1 turn autosave off, because Update only saves when the interval is at least 1
  /// second.
  /// </summary>
  public float autoSaveInterval = 30; // in seconds
  /// <summary>
  /// When set, Update and MaybeSave log why each save was made or skipped.
  /// </summary>
  public bool DEBUG_SAVE_VERBOSE = false;

  public Material fadeToWhiteMaterial;

  [Header("Shadows and Lighting")]
  public bool dontShadowUpward = true;
  public float shadowMinLightDistance = 10f;
  public float minLightHeightAboveShadowCaster = 0f;
  public float shadowGroupYMaxSinkRate = 1;
  public bool verticalBackShadowWall;
  public bool shadowCastFromBottom;

  /// <summary>
  /// Only used when indiecadeDemo is set. Zero or less disables the idle timeout.
  /// </summary>
  public float demoTimeout = 60; // seconds
  public bool allowContinueOnTitleScreen = true;

  [Header("Build flags")]
  public bool indiecadeDemo;

  /// <summary>
  /// Destroyed in Awake whenever it is assigned.
  /// </summary>
  public GameObject buildVersionText;

  /// <summary>
  /// These build constants are also copied into player script flags by
  /// SetPlatformConstantsOnPlayer.
  /// </summary>
  public const bool DEV = false; // Is this a development build?
  public const bool PLATFORMSWITCH = false;   // Is this a Nintendo Switch build?
  public const bool PLATFORMPS5 = false;      // Is this a PlayStation 5 build?
  public const bool PLATFORMPS4 = false;      // Is this a PlayStation 4 build?
  public const bool PLATFORMSTEAM = true;     // Is this a Steam build?

  public static bool HAS_KEYBOARD
  {
    get
    {
      return Controls.hasKeyboard;
    }
  }

  /// <summary>
  /// Asks Steamworks each time it is read. It is not cached.
  /// </summary>
  public static bool PLATFORMSTEAMDECK => Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();

  /// <summary>
  /// Copied from the inspector flag in Awake, so it reads false until an instance has woken.
  /// </summary>
  public static bool INDIECADEDEMO { get ; private set; }

  /// <summary>
  /// The shadow and cache properties below read the live instance and use fixed defaults when there
  /// is none. For example, SHADOW_GROUP_Y_MAX_SINK_RATE gives 50, while the field itself defaults
  /// to 1.
  /// </summary>
  public static bool DONT_SHADOW_UPWARD => instance != null && instance.dontShadowUpward;

  public static float MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER => instance != null ? instance.minLightHeightAboveShadowCaster : 0;
  public static float MIN_LIGHT_XZ_FROM_SHADOW_CASTER => instance != null ? instance.shadowMinLightDistance : 0;
  public static float SHADOW_GROUP_Y_MAX_SINK_RATE => instance != null ? instance.shadowGroupYMaxSinkRate : 50;

  public static bool VERTICAL_BACK_SHADOW_WALL => instance != null && instance.verticalBackShadowWall;
  public static bool SHADOW_CAST_FROM_BOTTOM => instance != null && instance.shadowCastFromBottom;

  public static int MAX_SAVES => 0;


  public static int RESOURCE_CACHE_CHECKPOINT_COUNT => instance != null ? instance.objectCacheCheckpointCount : 10;


  /// <summary>
  /// Set in Awake. A later SWOLE that wakes replaces any earlier one.
  /// </summary>
  public static SWOLE instance { get; private set; }

  void Awake()
  {
    instance = this;
    INDIECADEDEMO = indiecadeDemo;
    if(buildVersionText != null)
    {
      Destroy(buildVersionText);
    }
    
  }

  // Hook for cleaning up objects from scripts and such.
  public static void FreeMemory()
  {
    Resources.UnloadUnusedAssets();
    GC.Collect();
  }

  // The game has input focus once the application has held
  // focus for a short delay.

  public static bool hasFocus { get { return s_focus == Focus.Got; } }

  /// <summary>
  /// Lost moves to Getting as soon as the application is focused. Getting becomes Got only after
  /// FOCUS_DELAY seconds of real time.
  /// </summary>
  enum Focus
  {
    Lost = 0,
    Getting,
    Got,
  }

  /// <summary>
  /// With 0.1, focus regained at real time 5.00 is reported at the first update after 5.10.
  /// </summary>
  const double FOCUS_DELAY = 0.1f;

  static Focus s_focus = Focus.Lost;
  static double s_tFocus = 0;

  /// <summary>
  /// Called with false on entering Lost and with true on entering Got. Entering Getting raises no
  /// callback.
  /// </summary>
  public static Action< bool > onFocus = null;

  static double TFocus()
  {
    return Clock.Realtime.T();
  }

  void SetFocus(Focus focus)
  {
    // Returning on an unchanged state stops the callbacks and the Getting timestamp from firing
    // again every frame.
    if (focus == s_focus) return;

    s_focus = focus;
    switch (s_focus)
    {
    case Focus.Lost:
      if (onFocus != null) onFocus(false);
      break;
    case Focus.Getting:
      s_focus = Focus.Getting;
      // Marks when refocus began. UpdateFocus measures the delay from this time.
      s_tFocus = TFocus();
      break;
    case Focus.Got:
      if (onFocus != null) onFocus(true);
      break;
    }
  }

  /// <summary>
  /// Calls are compiled away unless LOG_FOCUS is defined.
  /// </summary>
  [Conditional("LOG_FOCUS")]
  void Log(string str)
  {
    Debug.Log(str);
  }

  void UpdateFocus()
  {
    // Losing focus overrides a pending Getting, so the delay restarts the next time focus returns.
    if (!Application.isFocused) 
    {
      SetFocus(Focus.Lost); 
      return;
    }

    switch (s_focus)
    {
    case Focus.Lost:
      SetFocus(Focus.Getting); 
      break;
    case Focus.Getting:
      if (TFocus() - s_tFocus > FOCUS_DELAY)
        SetFocus(Focus.Got);
      break;
    }
  }

  /// <summary>
  /// Makes HandleMenuKeys act at most once per frame even if it is called again. Update clears it
  /// each frame.
  /// </summary>
  bool m_fHandledMenuKeysThisFrame = false;

  /// <summary>
  /// Fractional seconds of dialog-clock time not yet credited to the player. Only whole seconds are
  /// passed on.
  /// </summary>
  float  m_dTAccum;
  /// <summary>
  /// Real seconds since the last autosave. MaybeSave also zeroes it when it writes a full save.
  /// </summary>
  float  m_dTLastSave;

  /// <summary>
  /// Starts at MinValue so the first Update always pushes the date and time.
  /// </summary>
  DateTime m_datetimePrev = DateTime.MinValue;

  // Hook for checking for keys and other chores.
  void Update()
  {    
    // Handle input focus changes.
    UpdateFocus();

    m_fHandledMenuKeysThisFrame = false;
    
    // A quit requested by script is deferred to the next Update instead of happening inside the
    // script call.
    if (s_fQuitGameFromScript)
    {
      s_fQuitGameFromScript = false;
      QuitGame();
    }

    Platform.OnUpdate();

    // The name check stops a new overlay state from being pushed every frame while one named
    // steam_overlay is on the stack.
    if (SocialOverlay.isOverlayActive && !GameStateMachine.HasState("steam_overlay"))
    {
      GameStateMachine.Push(new SocialOverlayState());
    }

    // Handle menu and navigation keys.
    if (GameStateMachine.FAny(GameStateFlags.AllowMenuKeys | GameStateFlags.EscapeToClose))
    {
      HandleMenuKeys();
    }

    // Let the game state machine update itself.
    GameStateMachine.OnUpdate();

    // Update the current date and time in Waa permaflags
    DateTime datetimeNow = ExtensionMethods.Truncate(DateTime.Now, TimeSpan.TicksPerSecond);
    // Because the time is truncated to whole seconds, permaflags are written at most once per
    // second rather than every frame.
    if (datetimeNow != m_datetimePrev)
    {
      m_datetimePrev = datetimeNow;
      MPermaflags.SetDateAndTime(datetimeNow);
    }

    // Handle any game logic that's not part of the game
    // state machine.
    if (GameStateMachine.HasState("gameplay"))
    {
      if(indiecadeDemo)
      {
        // The demo_timeout state check keeps the timeout from being pushed more than once.
        if (demoTimeout > 0 && Controls.timeSinceLastInput > demoTimeout && !GameStateMachine.HasState("demo_timeout"))
        {
          GameStateMachine.Push(new DemoTimeoutState());
        }
      }

      // Update dialog properties.
      MPlayer.instance.hasGamepad   = Controls.usingGamepad;

      // Track time played.
      Resolution resolution = Screen.currentResolution;
      MPlayer.instance.screenSizeHoriz = resolution.width;
      MPlayer.instance.screenSizeVert = resolution.height;

      m_dTAccum += Clock.Dialog.Dt();
      // For example, adding 0.4 three times gives 1.2 on the third frame, so 1 second is credited
      // and 0.2 is carried over.
      int nInt = Mathf.FloorToInt(m_dTAccum);
      if(nInt > 0)
      {
        m_dTAccum -= nInt;
        MPlayer.instance.AccumulateTimePlayed(nInt);
      }

      m_dTLastSave += Clock.Realtime.Dt();
      // With the default of 30, the save fires on the first gameplay frame where 30 real seconds
      // have built up. The counter is zeroed before MaybeSave, so a refused save, such as one
      // during combat, waits another full interval.
      if (autoSaveInterval >= 1f && m_dTLastSave >= autoSaveInterval)
      {
        if (DEBUG_SAVE_VERBOSE) LogSave("[save] autosave at " + (Mathf.Round(instance.m_dTLastSave * 100f) / 100f) + " seconds");
        m_dTLastSave = 0f;
        MaybeSave();
      }

      if(indiecadeDemo && MPlayer.instance.HasKey("demo_complete"))
      {
        // In the demo, the player holding demo_complete sends the game back to the title.
        ReturnToTitle(true);
      }

    }
    else
    {
      // Reset clock.
      m_dTAccum = 0;
      // Time spent outside gameplay counts toward neither playtime nor autosave.
      m_dTLastSave = 0;
    }
  }

  // A hook for getting values from the platform and stashing them in the player
  // object for query in scripting.
  public static void SetPlatformConstantsOnPlayer()
  {
    // Stores each platform value as a player bool so scripts can query it by these keys.
    MPlayer.instance.SetBool("haskeyboard", HAS_KEYBOARD);
    MPlayer.instance.SetBool("DEV", DEV);
    MPlayer.instance.SetBool("indiecadedemo", INDIECADEDEMO);
    MPlayer.instance.SetBool("platformswitch", PLATFORMSWITCH);
    MPlayer.instance.SetBool("platformps5", PLATFORMPS5);
    MPlayer.instance.SetBool("platformps4", PLATFORMPS4);
    MPlayer.instance.SetBool("platformsteam", PLATFORMSTEAM);
    MPlayer.instance.SetBool("platformsteamdeck", PLATFORMSTEAMDECK);
  }

  // =========================================================================
  // MENU AND NAVIGATION KEYS
  // =========================================================================

  void HandleMenuKeys()
  {
    if (m_fHandledMenuKeysThisFrame) return;
    m_fHandledMenuKeysThisFrame = true;

    // PRIORITY ORDER:

    // DOTTIE MENU
    // Game menu key
    if (Controls.ui.PeekKeyDown(Key.Menus_CloseMenu))
    {
      // The key is taken with GetKeyDown only after HandleKey reports it handled. Otherwise it has
      // only been peeked.
      if (HandleKey(Key.Menus_CloseMenu))
      {
        Controls.ui.GetKeyDown(Key.Menus_CloseMenu);
        return;
      }
    }
    // OPEN MENU
    // Back button works as game menu key in combat, out of session.
    else if (GameStateMachine.HasState("combat") || !GameStateMachine.HasState("gameplay"))
    {
      // Options key
      if (Controls.ui.PeekKeyDown(Key.Menus_Options))
      {
        if (HandleKey(Key.Menus_Options))
        {
          Controls.ui.GetKeyDown(Key.Menus_Options);
          return;
        }
      }
      else if (Controls.ui.PeekKeycodeDown(KeyCode.Escape))
      {
        // Escape first tries to close an overlay menu, then falls back to the options behaviour.
        // The options branch of HandleKey always returns true, so Escape is always taken on this
        // path.
        if (HandleKey(Key.Menus_CloseMenu) ||
            HandleKey(Key.Menus_Options))
        {
          Controls.ui.GetKeycodeDown(KeyCode.Escape);
          return;
        }
      }
    }
    // Escape key handles menu nav in general.
    else if (Controls.ui.PeekKeycodeDown(KeyCode.Escape))
    {
      // In gameplay outside combat, Escape only closes an open overlay menu.
      if (HandleKey(Key.Menus_CloseMenu))
      {
        Controls.ui.GetKeycodeDown(KeyCode.Escape);
      }
    }
  }

  /// <summary>
  /// CloseMenu reports whether an overlay was closed or refused to pop. Options runs
  /// ui_button_options unless the top overlay is options or refuses to pop, and it always reports
  /// handled.
  /// </summary>
  public bool HandleKey(Key key)
  {
    switch (key)
    {
    case Key.Menus_CloseMenu:
      return FTryExitMenuOverlay(null);
    case Key.Menus_Options:
      if(!FTryExitMenuOverlay("options")) RunScriptNoSideEffects("ui_button_options");
      break;
    }

    return true;
  }

  /// <summary>
  /// Only the top state is considered. Returns false when it is not a MenuOverlayState, and true
  /// when it refuses to pop, so the key is still swallowed. Otherwise it pops the state and returns
  /// true for a null name or a matching name. For example, with strName options and a map overlay
  /// on top, the map is popped and false is returned, so the options script runs next.
  /// </summary>
  bool FTryExitMenuOverlay(string strName)
  {
    GameState state = GameStateMachine.state;
    if (state == null)
      return false;

    // IMPORTANT: We avoid a CurrentMenuState() because it
    // does not handle deferred states.
    MenuOverlayState menuOverlayState = state as MenuOverlayState;
    if (menuOverlayState == null)
      return false;

    if (!menuOverlayState.FCanPop())
      return true;

    // Check if this is the named state. It's important to check before
    // the pop, because these names really do imply a controller.
    bool fIsNamed = (state.name == strName);

    state.PopSelf();

    return strName == null || fIsNamed;
  }

  void RunScriptNoSideEffects(string strScript)
  {
    ScriptContext.RunScript("hotkey", ScriptRunFlags.None, strScript);
  }

  // =========================================================================
  // GAME STATE FUNCTIONS
  // =========================================================================

  public void OnStartupComplete()
  {
    ReturnToTitle(true);
  }

  // -------------------------------------------------------------------------
  // hiding

  int m_cHideUI = 0;

  public void PushHideUI()
  {
    m_cHideUI++;
  }

  public void PopHideUI()
  {
    m_cHideUI--;
  }

  /// <summary>
  /// Pushes and pops nest: two pushes need two pops before the UI shows again.
  /// </summary>
  public bool hideUI { get { return m_cHideUI > 0; } }

  // -------------------------------------------------------------------------
  // named states

  public void PushStateByName(string strState)
  {
    // Names not listed in the switch leave this null, so nothing is pushed.
    Type tyState = null;

    bool fPopOthers = true;
    bool fDelay = false;
    bool fFadeUIFirst = true;

    // A name such as close:map calls OnClose on the state named map if it is present, and pushes
    // nothing.
    if (strState.StartsWith("close:"))
    {
      GameState stateClose = GameStateMachine.GetState(strState.Substring(6));
      if (stateClose != null)
      {
        stateClose.OnClose();
      }
      return;
    }

    switch (strState)
    {
    default:
      break;

    case "character_sheet":
    case "charsheet":
      // Both spellings are normalised so the IsState check below uses a single name.
      strState = "character_sheet";
      tyState = typeof(CharacterSheetState);
      break;

    case "inventory":
      tyState = typeof(InventoryState);
      break;

    case "options":
      tyState = typeof(OptionsState);
      // Options opened during combat is stacked above it instead of popping back.
      if (GameStateMachine.HasState("combat")) fPopOthers = false;
      break;

    case "map":
      tyState = typeof(MapState);
      break;

    case "store":
      tyState = typeof(StoreState);
      break;

    case "combat":
      tyState = typeof(CombatState);
      fPopOthers = false;
      // Combat keeps the states beneath it and is entered through a DelayState.
      fDelay = true;
      break;

    case "choose_class":
      tyState = typeof(ChooseClassState);
      fFadeUIFirst = false;
      break;

    case "load":
      tyState = typeof(LoadState);
      fFadeUIFirst = false;
      fPopOthers = false;
      break;

    case "buydlc":
      tyState = typeof(BuyDlcState);
      fFadeUIFirst = false;
      fPopOthers = true;
      break;

    }

    if (tyState != null)
    {
      // Asking for the state that is already current closes it, but only for states that fade UI
      // first. choose_class, load and buydlc stay open.
      if (GameStateMachine.IsState(strState))
      {
        // Close the menu
        if (fFadeUIFirst)
        {
          GameStateMachine.Pop(strState);
        }
      }
      else
      {
        if (fPopOthers)
        {
          // Other menus are popped back to gameplay when a session is running, and to the title
          // screen otherwise.
          if (GameStateMachine.HasState("gameplay"))
          {
            GameStateMachine.PopTo("gameplay");
          }
          else
          {
            GameStateMachine.PopTo("title_screen");
          }
        }

        GameState state = (GameState)Activator.CreateInstance(tyState);
        {
          // To work around superclassing for inheritance.
          if (!fDelay)
          {
            // Only the map case yields a MapState here, and its fadeUIFirst decides whether it is
            // wrapped in a delay.
            MapState stateMap = state as MapState;
            if (stateMap != null)
            {
              fDelay = stateMap.fadeUIFirst;
            }
          }
        }

        if (fDelay)
        {
          // The wrapped state is pushed through a zero-length DelayState instead of directly.
          state = new DelayState(state, 0f, true);
        }

        GameStateMachine.Push(state);
      }
    }
  }

  // This is called to exit the TitleScreenState and enter the GameplayState.
  public void StartGameplay(string strLoad)
  {
    // Pop all states before we start gameplay.
    GameStateMachine.PopAll();

    GameStateMachine.Push(new GameplayState(strLoad));
  }

  // -------------------------------------------------------------------------
  // state transitions

  public void ReturnToTitle(bool fFade)
  {
    // The actual teardown runs later in ReturnToTitleImmediate, through a zero-delay DelayState
    // that can fade.
    GameStateMachine.Push(new DelayState(ReturnToTitleImmediate, 0, fFade));
  }

  void ReturnToTitleImmediate()
  {
    // Script handlers are closed before the states are popped, and the title state is then pushed
    // onto an empty stack.
    ScriptContext.CloseAllScriptHandlers();

    // Pop all states before we start ReturnToTitle.
    GameStateMachine.PopAll();

    GameStateMachine.Push(new TitleStateWaa());
  }

  public void ShowClassChooser()
  {
    PushStateByName("choose_class");
  }

  // -------------------------------------------------------------------------
  // main menu functions

  static bool s_fQuitGameFromScript = false;

  public static void QuitGameFromScript()
  {
    // We do this so that DelayState has time to settle things down.
    // Otherwise, the MenuOverlayWindow for the title menu will eat
    // the loaded object.
    s_fQuitGameFromScript = true;
  }

  public static void BuyDlc()
  {
    // Needs the instance that Awake sets.
    instance.PushStateByName("buydlc");
  }

  public static void QuitGame()
  {
    Application.Quit();
  }

  static bool s_fQuitting = false;
  public static bool isQuitting => s_fQuitting;

  void OnApplicationQuit()
  {
    OnQuit();
  }

  static bool s_fInOnQuit = false;

  public static void OnQuit()
  {
    // Blocks re-entry while OnQuit is running and skips it once a quit has completed. s_fQuitting
    // is set only if every step succeeds, because an exception skips it, while the finally block
    // still clears the re-entry flag.
    if (s_fInOnQuit || s_fQuitting)
      return;

    s_fInOnQuit = true;

    try
    {
      // WARNING: beware side-effects in OnQuit!
      SWOLE.MaybeSave();
      Platform.OnShutdown();
      AssetBundleManager.CancelInit();
      s_fQuitting = true;
    }
    finally
    {
      s_fInOnQuit = false;
    }
  }

  void OnApplicationPause(bool fPaused)
  {
    // Only going into pause saves. Resuming does nothing.
    if (fPaused)
      MaybeSave();
  }

  static void LogSave(string str)
  {
    Debug.Log("[save] "+str);
  }

  public static bool MaybeSave()
  {
    // After a completed quit, saves are refused because OnQuit has already called MaybeSave.
    if (s_fQuitting)
    {
      if (instance != null && instance.DEBUG_SAVE_VERBOSE)
        LogSave("[save] no save, we're quitting and have already saved if it's necessary.");
       return false;
    }
    // Combat and running modal scripts block both character saves and permaflag saves.
    if (GameStateMachine.HasState("combat"))
    {
      if (instance != null && instance.DEBUG_SAVE_VERBOSE)
        LogSave("[save] no save, in combat");
      return false;
    }
    if (ScriptContext.FIsAnyModalRunning())
    {
      if (instance != null && instance.DEBUG_SAVE_VERBOSE)
        LogSave("[save] no save, in a modal dialog");
      return false;
    }

    bool fPermaflagsOnly = false;

    if(!GameStateMachine.HasState("gameplay"))
    {
      if (instance != null && instance.DEBUG_SAVE_VERBOSE)
        LogSave("[save] no character save, not in gameplay; permaflags will be saved");
      fPermaflagsOnly = true;
    }
    else if(Waa.nosave)
    {
      if (instance != null && instance.DEBUG_SAVE_VERBOSE)
        LogSave("[save] no character save, WAA has nosave; permaflags will be saved");
      fPermaflagsOnly = true;
    }

    // Outside gameplay, or when Waa.nosave is set, only permaflags are written. False is returned
    // and the autosave counter is left as it is.
    if(fPermaflagsOnly)
    {
      SavedGame.SavePermaflags();
      return false;
    }


    // A full save resets the autosave timer, so a save on pause or quit postpones the next
    // autosave.
    if (instance != null) instance.m_dTLastSave = 0;
    
    SavedGame.Save();
    // Returns true only when the full saved game was written.
    return true;
  }
}
