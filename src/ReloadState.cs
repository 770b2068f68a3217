/*
 * Pauses the console clock and closes all script handlers when pushed, pops itself on its first
 * update and releases the pause in OnPop; its flags let it run while the application is in the
 * background.
 */
using UnityEngine;
using System;

public class ReloadState : GameState
{
   public ReloadState(
      TFN tfnReloadJson,
      bool fPartialJson,
      TFN tfnReloadSprites,
      TFN tfnReloadSounds,
      TFN tfnReloadAnims
   ) : base(NAME, GameStateFlags.RunApplicationInBackground | GameStateFlags.DialogExempt) {
   }

   public override void OnPush() {
      Clock.Console.PushPause();
      ScriptContext.CloseAllScriptHandlers();
   }

   public override void OnUpdate() {
      PopSelf();
   }

   public override void OnPop() {
      Clock.Console.PopPause();
   }

   public const string NAME = "reload";
}
