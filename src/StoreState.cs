/*
 * Store overlay that shows the NPC store UI and pops when that UI raises onClose. On pop it lets
 * Store.current clean up its stock if a current store exists, then plays the close sound and
 * destroys the UI.
 */
using UnityEngine;
using System;

public class StoreState : MenuOverlayState
{
   public StoreState() : base(NAME) {
      AddFlags(GameStateFlags.AllowMenuKeys);
   }

   public override void OnPush() {
      m_npcstore = UnityEngine.Object.Instantiate(PrefabLoader.Load<NpcStore>(PREFAB_NAME));
      m_npcstore.transform.SetParent(UI.instance.transform, false);
      m_npcstore.onClose += OnCloseUI;

      UISound.STORE_OPEN.Play();
   }

   public override void OnPop() {
      var store = Store.current;
      if (store != null) {
         store.CleanUpStock();
      }
      UISound.STORE_CLOSE.Play();
      UnityEngine.Object.Destroy(m_npcstore.gameObject);
   }

   void OnCloseUI() {
      PopSelf();
   }

   NpcStore m_npcstore;
   const string PREFAB_NAME = "prefabs/ui/npc_store";
   public const string NAME = "store";
}
