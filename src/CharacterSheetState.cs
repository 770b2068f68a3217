/*
 * Opens the character sheet as a menu overlay. On push it closes any running script handlers,
 * instantiates the sheet under the UI root and plays an open sound. The sheet's close event pops
 * the state, and popping plays the close sound and destroys the sheet.
 */
using UnityEngine;

public class CharacterSheetState : MenuOverlayState {

	public const string NAME = "character_sheet";

	private CharacterSheet m_charsheet;

	public CharacterSheetState()
		: base(NAME) {
		AddFlags(GameStateFlags.AllowMenuKeys);
	}

	public override void OnPush() {
		ScriptContext.CloseAllScriptHandlers();

		string strPrefab = "prefabs/ui/character_sheet";
		m_charsheet = GameObject.Instantiate<CharacterSheet>(PrefabLoader.Load<CharacterSheet>(strPrefab));
		m_charsheet.transform.SetParent(UI.instance.transform, false);
		m_charsheet.onClose += OnClose;

		UISoundExtensions.Play(UISound.CHARACTERSHEET_OPEN);
	}

	public override void OnEnter() {
		// Each entry asks an existing sheet to refresh its stat display.
		if (m_charsheet != null) {
			m_charsheet.OnStatChange();
		}
	}

	public override void OnPop() {
		UISoundExtensions.Play(UISound.CHARACTERSHEET_CLOSE);

		if (m_charsheet != null) {
			GameObject.Destroy(m_charsheet.gameObject);
		}
	}

	public override void OnClose() {
		PopSelf();
	}
}
