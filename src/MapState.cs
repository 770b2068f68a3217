/*
 * Runs the map overlay. OnPush builds a MapScroll when the player has a non-empty "map" string;
 * otherwise the state pops on its first update. Each update drives the scroll and, once it starts
 * travelling, copies its destination and music into fields that the state machine reads through
 * FTryGetWaareq and FTryGetMusic. Closing goes through GetPopped. Because fadeUIFirst is set in
 * the constructor, GetPopped defers the pop through a zero-delay DelayState, and the map, close
 * and Escape keys are read here instead of through AllowMenuKeys.
 */
using System;
using UnityEngine;

public class MapState : MenuOverlayState
{
   public MapState() : base(NAME) {
      fadeUIFirst = true;
   }

   public override void OnPush() {
      ScriptContext.CloseAllScriptHandlers();

      var speedstrMapId = MPlayer.instance.GetString("map");
      if (!string.IsNullOrEmpty(speedstrMapId)) {
         var mapscroll = UnityEngine.Object.Instantiate(PrefabLoader.Load<MapScroll>("prefabs/ui/map"));
         mapscroll.mapId = speedstrMapId;
         mapscroll.onClose += OnClose;
         m_mapscroll = mapscroll;
         mapscroll.transform.SetParent(UI.instance.transform, false);
      }

      UISound.MAP_OPEN.Play();

      // Menu keys are enabled only when the UI is not faded first; otherwise OnUpdate checks the
      // close keys itself.
      if (!fadeUIFirst) {
         AddFlags(GameStateFlags.AllowMenuKeys);
      }
   }

   public override void OnEnter() {
      if (m_mapscroll != null) {
         m_mapscroll.gameObject.SetActive(true);
      } else {
         // Without a map id no scroll was created, so the next update pops the state.
         m_fReadyToPop = true;
      }

      Waa.RunPostTransitionScript();
   }

   public override void OnUpdate() {
      if (m_fReadyToPop) {
         GetPopped();
         return;
      }

      // Neither the scroll nor any input is updated while the dialog clock is paused.
      if (Clock.Dialog.IsPaused()) {
         return;
      }

      if (m_mapscroll) {
         m_mapscroll.UpdateState();

         // During travel the request is refreshed every frame with the scroll's destination, its
         // instance id as uid and title cards suppressed, and the travel music and volume are
         // stored for FTryGetMusic.
         if (m_mapscroll.isTravelling) {
            m_waareq.waaid = m_mapscroll.waaidTravel;
            m_waareq.uid = m_mapscroll.GetInstanceID();
            m_waareq.flags = WaaRequestFlags.SuppressTitleCard;
            m_strMusic = m_mapscroll.musicTravel;
            m_uVolMusic = m_mapscroll.musicVolume;
         }
      }

      // Once travel has begun, close keys and scroll input are ignored.
      if (m_mapscroll != null && m_mapscroll.isTravelling) {
         return;
      }

      if (fadeUIFirst) {
         if (Controls.ui.GetKeyDown(Key.Menus_Map) ||
             Controls.ui.GetKeyDown(Key.Menus_CloseMenu) ||
             Controls.ui.GetKeycodeDown(KeyCode.Escape)) {
            GetPopped();
            return;
         }
      }

      if (m_mapscroll) {
         m_mapscroll.HandleKeys();
      }
   }

   public override void OnExit() {
      GameState stateNext = GameStateMachine.statePushing;
      // When a dialog-related state is being pushed over the map, the scroll is left active
      // beneath it.
      if (stateNext != null && stateNext.FAny(GameStateFlags.DialogRelated)) {
         return;
      }

      if (m_mapscroll != null) {
         m_mapscroll.gameObject.SetActive(false);
      }
   }

   public override void OnPop() {
      UISound.MAP_CLOSE.Play();

      if (m_mapscroll != null) {
         m_mapscroll.OnClose();
         UnityEngine.Object.Destroy(m_mapscroll.gameObject);
      }

      MPlayer.instance.ClearNewMapLocations();
   }

   void GetPopped() {
      if (fadeUIFirst) {
         GameStateMachine.Push(new DelayState(PopSelf, 0.0f, true));
         return;
      }

      PopSelf();
   }

   public override void OnClose() {
      m_fReadyToPop = true;
   }

   /// <summary>
   /// Always reports a request; it stays WaaRequest.None until the scroll starts travelling.
   /// </summary>
   public override bool FTryGetWaareq(ref WaaRequest waareq) {
      waareq = m_waareq;
      return true;
   }

   public override bool FTryGetMusic(ref string strMusic, ref float gVolMusic) {
      if (string.IsNullOrEmpty(m_strMusic)) {
         return false;
      }
      strMusic = m_strMusic;
      gVolMusic = m_uVolMusic;
      return true;
   }

   public bool fadeUIFirst { get; private set; }

   public MapScroll map {
      get { return m_mapscroll; }
   }


   WaaRequest m_waareq = WaaRequest.None;
   public const string NAME = "map";
   public const string KEY_MAP = "map";
   MapScroll m_mapscroll;
   bool m_fReadyToPop;
   string m_strMusic;
   float m_uVolMusic;
}
