/*
 * Stays on the stack while the platform social overlay is open, pausing dialog, and pops itself
 * once the overlay closes.
 */
using UnityEngine;

public class SocialOverlayState : GameState
{
   public SocialOverlayState() : base(NAME, GameStateFlags.PauseDialog | GameStateFlags.DialogExempt) {

   }

   public override void OnUpdate() {
      if (!SocialOverlay.isOverlayActive) {
         PopSelf();
      }
   }

   public const string NAME = "steam_overlay";
}
