/*
 * Opens the inventory as a menu overlay. Pushing closes script handlers, builds the inventory
 * under the UI root and plays an open sound. Its close event pops the state. Popping plays the
 * close sound, lets the inventory run its own close step and destroys it.
 */
using UnityEngine;

public class InventoryState : MenuOverlayState {

	public const string NAME = "inventory";

	private Inventory m_inventory;

	public InventoryState()
		: base(NAME) {
		AddFlags(GameStateFlags.AllowMenuKeys);
	}

	public override void OnPush() {
		ScriptContext.CloseAllScriptHandlers();

		string strPrefab = "prefabs/ui/inventory";
		m_inventory = GameObject.Instantiate<Inventory>(PrefabLoader.Load<Inventory>(strPrefab));
		m_inventory.transform.SetParent(UI.instance.transform, false);
		m_inventory.onClose += OnClose;

		UISoundExtensions.Play(UISound.INVENTORY_OPEN);
	}

	public override void OnEnter() {
		// On each entry an existing inventory gets OnEnterState.
		if (m_inventory != null) {
			m_inventory.OnEnterState();
		}
	}

	public override void OnPop() {
		UISoundExtensions.Play(UISound.INVENTORY_CLOSE);

		if (m_inventory != null) {
			m_inventory.OnClose();
			GameObject.Destroy(m_inventory.gameObject);
		}
	}

	public override void OnClose() {
		PopSelf();
	}
}
