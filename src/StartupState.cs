/*
 * Drives game startup as a linear state machine over State. SetState runs each step's one-time
 * entry work and records when the step began. UpdateState, called once per frame from OnUpdate,
 * decides when to move to the next enum value. Most steps advance on the next update; the splash
 * steps wait for the fade or MAX_STATE_TIME, WaitForLoadingFinished waits for sound banks and
 * asset bundles, and LoadMainScene waits for the async prefab load or quits if it failed. Entering
 * Done pops the state and runs the completion callback.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using System.Globalization;

public class StartupState : GameState
{
   /// <summary>
   /// Read during SetBuildVersion; the file sits in the streaming assets folder.
   /// </summary>
   public static string buildVersionFile {
      get { return Path.Combine(Application.streamingAssetsPath, "build_version.txt"); }
   }
   /// <summary>
   /// Concatenates the local year, month and day; D2 pads month and day to two digits but leaves
   /// the four-digit year whole, giving an eight-digit string that int.Parse can read.
   /// </summary>
   public static string StrGenerateBuildVersion() {
      var date = DateTime.Now;
      return date.Year.ToString("D2") + date.Month.ToString("D2") + date.Day.ToString("D2");
   }
   /// <summary>
   /// SetNextState advances by adding 1 to the enum value, so steps run in declaration order, and
   /// inserting or reordering members changes the startup sequence.
   /// </summary>
   enum State {
      Begin,
      SetCulture,
      LoadPermaFlags,
      SetResolution,
      SetBuildVersion,
      ShowSplash,
      ProcessArguments,
      StartPlatformStuff,
      Beat,
      StartLoadingSoundBanks,
      StartLoadingAssetBundles,
      WaitForLoadingFinished,
      CreateInputManager,
      LoadMainScene,
      LoadData,
      ChooseKeymapping,
      AcquireFocus,
      WaitForPlatformStuff,
      CreateWaa,
      EnsureSingletons,
      HideSplash,
      SetPlatformConstants,
      BeatBeforeDone,
      Done,
   }

   /// <summary>
   /// Seconds of real time a splash step waits for the fade before advancing anyway.
   /// </summary>
   const float MAX_STATE_TIME = 1.0f;

   public StartupState(System.Action onComplete) : base(NAME, GameStateFlags.RunApplicationInBackground) {
      m_onComplete = onComplete;
   }

   public override void OnPush() {
      // Expects an object named splash_screen in the scene; it is looked up by name.
      var objSplash = UnityEngine.GameObject.Find("splash_screen");
      m_splash = objSplash.GetComponent<SplashScreen>();

      // m_state already holds Begin, its default, so this call returns early without recording a
      // start time, and the first update moves on to SetCulture.
      SetState(State.Begin);
   }

   /// <summary>
   /// The step after BeatBeforeDone is Done.
   /// </summary>
   void SetNextState() {
      SetState(m_state + 1);
   }

   static string StrEnteringState(object obj) {
      return "entering state "+((State) obj).ToString();
   }

   /// <summary>
   /// Returns at once for the current step, so a step's entry work runs only once.
   /// </summary>
   void SetState(State state) {
      if (m_state == state) {
         return;
      }
      // The async load request is kept only while LoadMainScene is the current step.
      if (m_state == State.LoadMainScene) {
         m_asyncLoadPrefab = null;
      }
      m_state = state;
      // Real time is used, so the splash timeouts ignore any pause or time scaling of the game
      // clock.
      m_tState = Time.realtimeSinceStartup;
      using (Lc.FuncOf(StrEnteringState, m_state)) {
         switch (m_state) {
         case State.SetCulture: {
            // Enough of this localization nonsense.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
            break;
         }

         case State.LoadPermaFlags: {
            // Perma-flags needed early for some options.
            SavedGame.LoadPermaflags();
            break;
         }
         case State.SetResolution: {
            VideoOptions.ForceReasonableResolution();
            break;
         }

         case State.SetBuildVersion: {
            // A missing file counts as "0", and any read or parse failure is logged inside the Lc
            // scope and falls back to 0. For example, "42\n" parses to 42 because int.Parse allows
            // surrounding white space, while "4.2" throws and yields 0.
            try {
               string strVer;
               if (File.Exists(buildVersionFile)) {
                  strVer = File.ReadAllText(buildVersionFile);
               } else {
                  strVer = "0";
               }
               MPermaflags.buildVersion = int.Parse(strVer);
            } catch (Exception e) {
               using (Lc.Obj(e)) {
               }
               MPermaflags.buildVersion = 0;
            }
            break;
         }

         case State.ShowSplash: {
            // This only starts showing the splash; UpdateState waits until it is fully on.
            m_splash.show = true;
            break;
         }
         case State.ProcessArguments: {
            ProcessArguments();
            break;
         }
         case State.StartPlatformStuff: {
            Platform.OnStart();
            break;
         }
         case State.Beat: {
            m_cBeat = 0;
            break;
         }

         case State.StartLoadingSoundBanks: {
            // Sound banks and asset bundles only start loading here; WaitForLoadingFinished polls
            // both.
            SoundLoader.LoadBanksAsync();
            break;
         }


         case State.StartLoadingAssetBundles: {
            AssetBundleManager.Init();
            break;
         }

         case State.CreateInputManager: {
            var goInputManager = PrefabLoader.Load<GameObject>("prefabs/input_manager");
            UnityEngine.Object.Instantiate(goInputManager);
            break;
         }

         case State.LoadMainScene: {
            // The main prefab loads asynchronously and is polled in UpdateState.
            m_asyncLoadPrefab = PrefabLoader.AsyncLoad("prefabs/SWOLE");
            break;
         }

         case State.LoadData: {
            // If we've gotten to this point, we can start loading our data
            ModelLoader.Instance.LoadLocal();
            break;
         }

         case State.ChooseKeymapping: {
            Controls.InitializeKeyMappings();
            break;
         }

         case State.CreateWaa: {
            if (PrefabLoader.Create<Waa>("prefabs/waa") == null) {
               break;
            }
            break;
         }

         case State.EnsureSingletons: {
            DepthSortingManager.ForceUpdateOneTime();
            break;
         }

         case State.HideSplash: {
            m_splash.show = false;
            break;
         }

         case State.SetPlatformConstants: {
            SWOLE.SetPlatformConstantsOnPlayer();
            break;
         }

         case State.BeatBeforeDone: {
            m_cBeat = 0;
            break;
         }

         case State.Done: {
            // The state is popped before the completion callback is invoked.
            PopSelf();
            if (m_onComplete != null) {
               m_onComplete();
            }
            break;
         }

         } // switch
      } // using
   }

   public override void OnUpdate() {
      // The outer Lc scope labels everything done during an update as part of startup.
      using (Lc.Obj("during game startup")) {
         UpdateState();
      }
   }

   static string StrUpdatingState(object obj) {
      return "updating state " + ((State) obj).ToString();
   }

   /// <summary>
   /// Each case only decides whether to advance, because entry work already ran in SetState.
   /// SetNextState calls SetState directly, so the next step's entry work runs within the same
   /// update.
   /// </summary>
   void UpdateState() {
      using (Lc.FuncOf(StrUpdatingState, m_state)) {
         switch (m_state) {
         case State.Begin: {
            SetNextState();
            return;
         }

         case State.SetCulture: {
            SetNextState();
            return;
         }

         case State.SetResolution: {
            SetNextState();
            return;
         }

         case State.LoadPermaFlags: {
            SetNextState();
            return;
         }
         case State.SetBuildVersion: {
            SetNextState();
            return;
         }
         case State.ShowSplash: {
            // Advances when the splash is fully shown or when more than one real second has
            // passed. For example, a step entered at 3.0 advances on the first update after 4.0 at
            // the latest.
            if (m_splash.isFullyOn ||
                Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME) {
               SetNextState();
            }
            return;
         }

         case State.ProcessArguments: {
            SetNextState();
            return;
         }

         case State.ChooseKeymapping: {
            SetNextState();
            return;
         }

         case State.StartPlatformStuff: {
            SetNextState();
            return;
         }

         case State.Beat: {
            if (m_cBeat > 0) {
               m_cBeat--;
            } else {
               SetNextState();
            }
            return;
         }

         case State.StartLoadingSoundBanks: {
            SetNextState();
            return;
         }

         case State.StartLoadingAssetBundles: {
            SetNextState();
            return;
         }

         case State.WaitForLoadingFinished: {
            // Both loads must be finished. FTryCompleteInit is called only once banks are done,
            // and again on each later update until it returns true.
            if (!SoundLoader.FIsDoneLoadingBanks()) {
               return;
            }
            if (!AssetBundleManager.FTryCompleteInit()) {
               return;
            }
            SetNextState();
            return;
         }

         case State.CreateInputManager: {
            SetNextState();
            return;
         }

         case State.LoadMainScene: {
            // see if we've finished loading
            if (m_asyncLoadPrefab != null && !m_asyncLoadPrefab.isDone) {
               return;
            }

            // if loading failed, bail
            if (m_asyncLoadPrefab == null || m_asyncLoadPrefab.gameObject == null) {
               // After the quit request the step stays at LoadMainScene, so this check runs again
               // on later updates.
               SWOLE.QuitGame();
               return;
            }

            SetNextState();
            return;
         }

         case State.LoadData: {
            SetNextState();
            return;
         }

         // AcquireFocus, WaitForPlatformStuff and WaitForLoadingFinished have no entry work in
         // SetState, so the first two cost just one update each.
         case State.AcquireFocus: {
            SetNextState();
            return;
         }

         case State.WaitForPlatformStuff: {
            SetNextState();
            return;
         }

         case State.CreateWaa: {
            SetNextState();
            return;
         }

         case State.EnsureSingletons: {
            SetNextState();
            return;
         }

         case State.HideSplash: {
            if (m_splash.isFullyOff ||
                Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME
            ) {
               SetNextState();
            }
            return;
         }

         case State.SetPlatformConstants: {
            SetNextState();
            return;
         }

         case State.BeatBeforeDone: {
            if (m_cBeat > 0) {
               m_cBeat--;
            } else {
               SetNextState();
            }
            return;
         }

         default: {
            // Only Done, the one step without its own case, reaches here. SetState returns at once
            // because Done is already current, so later updates do nothing.
            SetState(State.Done);
            break;
         }

         } // switch
      } // using
   }

   /// <summary>
   /// Every argument is scanned, including the executable path. --reset-nightmode turns night mode
   /// off and sets its level to 0.5, and repeating the flag has the same effect.
   /// </summary>
   static void ProcessArguments() {
      var rgStrArgs = Environment.GetCommandLineArgs();
      foreach (var strArg in rgStrArgs) {
         if (strArg == "--reset-nightmode") {
            MPermaflags.nightmodeEnabled = false;
            MPermaflags.nightmodeLevel = 0.5f;
         }
      }
   }

   /// <summary>
   /// Merges strFrom into strTo recursively. If strTo does not exist, the whole directory is moved
   /// in one step. Otherwise each file moves only when no file of that name is already there, and
   /// subdirectories merge the same way. Skipped files and the source folders stay where they were.
   /// </summary>
   static void MoveDirectoryNoOverwrite(string strFrom, string strTo) {
      if (!Directory.Exists(strFrom)) {
         return;
      }

      if (!Directory.Exists(strTo)) {
         Directory.Move(strFrom, strTo);
         return;
      }

      var rgStrFiles = Directory.EnumerateFiles(strFrom);
      foreach (var strFile in rgStrFiles) {
         var strDest = Path.Combine(strTo, Path.GetFileName(strFile));
         if (!File.Exists(strDest)) {
            File.Move(strFile, strDest);
         }
      }

      var rgStrDirs = Directory.EnumerateDirectories(strFrom);
      foreach (var strDir in rgStrDirs) {
         var strDest = Path.Combine(strTo, Path.GetFileName(strDir));
         MoveDirectoryNoOverwrite(strDir, strDest);
      }
   }

   /// <summary>
   /// Copies only top-level files matching strPattern (for example "*.txt"), creating strTo first
   /// and keeping any file that already exists there; subdirectories are not copied.
   /// </summary>
   static void CopyDirectoryNoOverwrite(string strFrom, string strTo, string strPattern) {
      if (!Directory.Exists(strFrom)) {
         return;
      }

      if (!Directory.Exists(strTo)) {
         Directory.CreateDirectory(strTo);
      }

      var rgStrFiles = Directory.EnumerateFiles(strFrom, strPattern);
      foreach (var strFile in rgStrFiles) {
         var strDest = Path.Combine(strTo, Path.GetFileName(strFile));
         if (!File.Exists(strDest)) {
            File.Copy(strFile, strDest);
         }
      }
   }

   public const string NAME = "startup";
   System.Action m_onComplete;
   /// <summary>
   /// Starts at Begin, the enum default, which the first SetState call relies on.
   /// </summary>
   State m_state;
   /// <summary>
   /// Real time when the current step was entered, used by the splash timeouts.
   /// </summary>
   float m_tState;
   /// <summary>
   /// Extra updates a Beat step waits; it is reset to 0, so Beat steps advance on their first
   /// update.
   /// </summary>
   int m_cBeat;

   /// <summary>
   /// Non-null only while LoadMainScene is the current step.
   /// </summary>
   PrefabLoadRequest m_asyncLoadPrefab;
   SplashScreen m_splash;
}
