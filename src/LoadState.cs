/*
 * Shows the load-game menu as a menu overlay. OnPush instantiates the menu under the UI root and
 * tries to preselect the most recently saved file. The state pops itself when the menu raises
 * onClose or its content list has no children. OnPop destroys the menu and refreshes the Waa
 * elements if a Waa instance exists.
 */
using System;
using UnityEngine;

public class LoadState : MenuOverlayState
{
   public LoadState() : base(NAME) {
      AddFlags(GameStateFlags.AllowMenuKeys);
   }

   public override void OnPush() {
      m_loadmenu = UnityEngine.Object.Instantiate(PrefabLoader.Load<LoadMenu>(PREFAB_NAME));
      m_loadmenu.transform.SetParent(UI.instance.transform, false);

      m_loadmenu.TrySelectSaveFile(SavedGame.StrLastSaved());
      m_loadmenu.onClose += OnClose;
   }

   public override void OnUpdate() {
      // An empty content list pops the state at once and skips the base update for this frame.
      if (m_loadmenu.contentParent.childCount == 0) {
         PopSelf();
         return;
      }
      base.OnUpdate();
   }

   public override void OnPop() {
      UnityEngine.Object.Destroy(m_loadmenu.gameObject);
      if (Waa.instance != null) {
         Waa.instance.UpdateElementsAfterScript();
      }
   }

   public override void OnClose() {
      PopSelf();
   }

   public const string NAME = "load";
   const string PREFAB_NAME = "prefabs/ui/load_menu";

   LoadMenu m_loadmenu;
}
