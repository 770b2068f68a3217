/*
 * Hosts the small options menu as an overlay and wires its close, quit, main-menu and surrender
 * events to this state. m_fDone makes the first close, quit or main-menu action win and turns
 * later actions into no-ops. Quit and return to title swap the closing sound for UISound.NIL, so
 * OnPop plays nothing. The menu's canvas group is made interactable in OnEnter and
 * non-interactable in OnExit.
 */
using UnityEngine;
using System;

public class OptionsState : MenuOverlayState
{
   public OptionsState() : base(NAME) {
      AddFlags(GameStateFlags.AllowMenuKeys);
   }

   public override void OnPush() {
      var strPrefab = "prefabs/ui/options_small";
      m_options = UnityEngine.Object.Instantiate(PrefabLoader.Load<Options>(strPrefab));
      m_options.transform.SetParent(UI.instance.transform, false);
      m_options.onClose += OnClose;
      m_options.onQuit += OnQuit;
      m_options.onMainMenu += OnMainMenu;
      m_options.onSurrender += OnSurrender;

      UISound.OPTIONS_OPEN.Play();
      // Reset on each push so a freshly opened menu accepts one exit action.
      m_fDone = false;
   }

   public override void OnPop() {
      m_uisndPop.Play();
      UnityEngine.Object.Destroy(m_options.gameObject);
   }

   public override void OnEnter() {
      base.OnEnter();
      if (m_options != null) {
         var canvasgrp = m_options.GetComponentInChildren<UnityEngine.CanvasGroup>();
         if (canvasgrp != null) {
            canvasgrp.interactable = true;
         }
      }
   }

   public override void OnExit() {
      base.OnExit();
      if (m_options != null) {
         var canvasgrp = m_options.GetComponentInChildren<UnityEngine.CanvasGroup>();
         if (canvasgrp != null) {
            canvasgrp.interactable = false;
         }
      }
   }

   public override void OnClose() {
      if (m_fDone) {
         return;
      }
      m_fDone = true;
      PopSelf();
   }

   void OnQuit() {
      if (m_fDone) {
         return;
      }
      m_uisndPop = UISound.NIL;
      m_fDone = true;
      SWOLE.QuitGame();
   }

   void OnMainMenu() {
      if (m_fDone) {
         return;
      }
      m_uisndPop = UISound.NIL;
      UISound.RETURN_TO_TITLE.Play();
      m_fDone = true;
      SWOLE.instance.ReturnToTitle(true);
   }

   /// <summary>
   /// The overlay is popped before the surrender is forced.
   /// </summary>
   void OnSurrender() {
      if (m_fDone) {
         return;
      }
      PopSelf();
      CombatState.ForceSurrender();
   }

   Options m_options;
   bool m_fDone;
   public const string NAME = "options";
   /// <summary>
   /// Played by OnPop; set to UISound.NIL by quit and return to title.
   /// </summary>
   UISound m_uisndPop = UISound.OPTIONS_CLOSE;
}
