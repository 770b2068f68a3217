/*
 * Base for modal prompts that blur and pause the world; the DialogPrompt flag is removed unless
 * fRequireDialog is true, and SelectDefault does nothing unless overridden.
 */
using UnityEngine;

public class PromptState : GameState
{
   protected PromptState(string strName, bool fRequireDialog) : base(strName,
      GameStateFlags.AllowDebugOverlay |
      GameStateFlags.BlurWorld |
      GameStateFlags.PauseWorld |
      GameStateFlags.NewControlLegendGroup |
      GameStateFlags.DialogPrompt
   ) {
      if (!fRequireDialog) {
         RemoveFlags(GameStateFlags.DialogPrompt);
      }
   }

   public virtual void SelectDefault() {}
}
