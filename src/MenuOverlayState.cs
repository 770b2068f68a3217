/*
 * Base for menu overlays that blur and pause the world and start a new control-legend group;
 * FCanPop defaults to true.
 */
using UnityEngine;
using Newtonsoft.Json;

public class MenuOverlayState : GameState
{
   protected MenuOverlayState(string strName) : base(strName,
      GameStateFlags.AllowDebugOverlay |
      GameStateFlags.BlurWorld |
      GameStateFlags.PauseWorld |
      GameStateFlags.NewControlLegendGroup
   ) {
   }

   public virtual bool FCanPop() {
      return true;
   }
}
