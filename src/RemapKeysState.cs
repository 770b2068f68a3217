/*
 * Key-remapping overlay. OnPush creates the remap UI under UI.uiParent, and the state pops when
 * that UI raises onClose. The UI's canvas group is interactable from OnEnter until OnExit. FCanPop
 * refuses a pop while the UI is waiting for a key binding.
 */
using UnityEngine;
using System;

public class RemapKeysState : MenuOverlayState
{
   public RemapKeysState() : base(NAME) {
      AddFlags(
         GameStateFlags.NewControlLegendGroup |
         GameStateFlags.EscapeToClose
      );
   }

   public override void OnPush() {
      m_remapkeys = UnityEngine.Object.Instantiate(PrefabLoader.Load<RemapKeys>("prefabs/ui/remap_keys"));
      m_remapkeys.transform.SetParent(UI.uiParent, false);
      m_remapkeys.onClose += OnCloseUI;
   }

   public override void OnEnter() {
      base.OnEnter();
      if (m_remapkeys != null) {
         var canvasgrp = m_remapkeys.GetComponentInChildren<UnityEngine.CanvasGroup>();
         if (canvasgrp != null) {
            canvasgrp.interactable = true;
         }
      }
   }

   public override void OnExit() {
      base.OnExit();
      if (m_remapkeys != null) {
         var canvasgrp = m_remapkeys.GetComponentInChildren<UnityEngine.CanvasGroup>();
         if (canvasgrp != null) {
            canvasgrp.interactable = false;
         }
      }
   }

   /// <summary>
   /// Any pop request is refused while a binding is being captured; otherwise the base rule
   /// applies.
   /// </summary>
   public override bool FCanPop() {
      if (m_remapkeys != null && m_remapkeys.isWaitingForBinding) {
         return false;
      }
      return base.FCanPop();
   }

   public override void OnUpdate() {
      if (m_remapkeys.isWaitingForBinding) {

      }
   }

   public override void OnPop() {
      UnityEngine.Object.Destroy(m_remapkeys.gameObject);
      // Cleared so FCanPop and the OnEnter and OnExit null checks see no UI after it is destroyed.
      m_remapkeys = null;
   }

   void OnCloseUI() {
      PopSelf();
   }

   RemapKeys m_remapkeys;

   public const string NAME = "remap_keys";
}
