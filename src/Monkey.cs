/*
 * Drives the game automatically while wantsActive is set, acting as a random tester through a
 * state machine stepped in Update. ChooseAction inspects the current game state and either acts at
 * once (map, combat, prompt, closing a menu) or hands off to the Teleport, Interact, Dialog or Key
 * states by weighted odds. Every action ends in Wait, which returns to ChooseAction once the
 * dialog clock passes m_tNext. Candidates are repeatedly picked with one-pass reservoir sampling.
 */
using System;
using System.Diagnostics;
using UnityEngine;

public class Monkey : MonoBehaviour {
	public float startWaitTime;
	public string defaultMap;
	public Teleports teleports;
	[Serializable] public struct Teleports { public enum Type { None, Random, CurrentMap, AnyMap }
		public Type type;
		public float waitTime;
		public int odds;
	}
	public Interacts interacts;
	[Serializable] public struct Interacts {
		public float waitTime;
		public int odds;
	}
	public Dialogs dialog;
	[Serializable] public struct Dialogs {
		public float waitTime;
		public int odds;
	}
	public Keys keys;
	[Serializable] public struct Keys {
		[Serializable] public struct Entry {
			public Key key;
			public int odds;
		}
		public Entry[] keys;
		public float waitTime;
		public int odds;
	}
	public Combat combat;
	[Serializable] public struct Combat {
		public bool allow;
		public float waitTime;
	}
	public Map map;
	[Serializable] public struct Map {
		public bool allow;
		public int iconOdds;
		public int wanderOdds;
		public int busOdds;
		public float waitTime;
	}
	public int exitMenuChance;
	public bool logging;

	#region MonoBehaviour CallBacks
	void Update() {
		// Re-runs the switch until a pass leaves the state unchanged, so several transitions can
		// happen in one frame.
		for(;;) { var prevState = m_state;
			switch(m_state) {
				case State.Nil:
					SetState(State.Idle);
					break;
				case State.Idle:
					if(wantsActive) SetState(State.Wait);
					break;
				case State.ChooseAction: {
					if(!wantsActive) SetState(State.Idle);
					else {
					GameState state = GameStateMachine.state;
					if(state==null) { wantsActive = false; SetState(State.Idle); break; }
					bool doClose = false;
					// map
					if(state is MapState) {
						if(map.allow) {
							var map = ((MapState)state).map;
							if(!map.isTravelling) {
								int nOdds = 0;
								MapIcon match = null;
								foreach (Transform t in map.iconParent) {
									var icon = t.GetComponent<MapIcon>();
									if(icon!=null && icon.gameObject.activeSelf) { ++nOdds;
										// Reservoir sampling: the nth active icon replaces the
										// match with chance 1/n, so each icon ends up equally
										// likely without building a list.
										if(UnityEngine.Random.Range(0, nOdds)==0) match = icon;
									}
								}
								// The roll is split into bands: icon, then wander, then bus. An
								// icon-band roll with no match still satisfies the wander test, so
								// it falls through to Wander.
								int roll = UnityEngine.Random.Range(0, this.map.iconOdds + this.map.wanderOdds + this.map.busOdds);
								if(match!=null && roll < this.map.iconOdds) match.onClick.Invoke(match);
								else if(map.wanderButton.activeInHierarchy && roll < this.map.iconOdds + this.map.wanderOdds) map.Wander();
								else if(map.busStopButton.activeInHierarchy) map.BusStop();
							}
							// SetState does not set a delay when leaving ChooseAction, so this
							// path sets m_tNext itself.
							m_tNext = T() + this.map.waitTime;
							SetState(State.Wait);
							break;
						} else doClose = true;
					}
					// store
					if(keys.odds>0 && exitMenuChance>0) {
						var isStore = state as StoreState;
						var isMenu = state as MenuOverlayState;
						if(isStore!=null || isMenu!=null) {
							// Options and map overlays are always closed. Otherwise the state
							// closes with chance 1 in exitMenuChance, and a key is pressed in the
							// remaining cases.
							if(state is OptionsState || state is MapState || UnityEngine.Random.Range(0, exitMenuChance)==0) doClose = true;
							else { SetState(State.Key); break; }
						}
					}
					// Any store or menu state that reaches this point is closed.
					if(typeof(StoreState).IsAssignableFrom(state.GetType()) || typeof(MenuOverlayState).IsAssignableFrom(state.GetType())) doClose = true;
					// combat
					if(typeof(CombatState).IsAssignableFrom(state.GetType())) {
						if(combat.allow) {
							var cm = CombatManager.instance;
							if(cm!=null && cm.playerActionGroup!=null && cm.playerActionGroup.interactable) {
								CombatActionButton match = null;
								int odds = 0;
								foreach (Transform t in cm.itemActionGrid.actionParent) {
									var btn = t.GetComponent<CombatActionButton>();
									if(btn.isAllowed) { ++odds;
										if(UnityEngine.Random.Range(0, odds)==0) match = btn;
									}
								}
								foreach (Transform t in cm.skillActionGrid.actionParent) {
									var btn = t.GetComponent<CombatActionButton>();
									// Debug skills are never chosen.
									if(btn.isAllowed && btn.skill!=null && !btn.skill.id.StartsWithQuick("debug")) { ++odds;
										if(UnityEngine.Random.Range(0, odds)==0) match = btn;
									}
								}
								if(match!=null) {
									CombatActionButton.SetSelected(match);
									cm.doItButton.onClick.Invoke();
								}
							}
							m_tNext = T() + this.combat.waitTime;
							SetState(State.Wait);
							break;
						} else doClose = true;
					}
					// main
					if(doClose) { state.OnClose(); m_tNext = T() + 0.5; SetState(State.Wait); break; }
					if(typeof(PromptState).IsAssignableFrom(state.GetType())) { ((PromptState)state).SelectDefault(); m_tNext = T() + dialog.waitTime; SetState(State.Wait); break; }
					var player = PlayerController.instance;
					bool isAutoIdling = (player!=null && player.isAutoIdling);
					// Weighted pick. With dialog 2, teleports 1, interacts 1 and keys 1, the total
					// is 5: rolls 0-1 choose dialog, 2 teleport, 3 interact and 4 key. Auto-idling
					// leaves only the dialog weight. If nothing is chosen, the state stays
					// ChooseAction and retries next frame.
					int odds1 = isAutoIdling ? 0 : Mathf.Abs(teleports.odds) + Mathf.Abs(interacts.odds) + Mathf.Abs(keys.odds);
					var shandler = ScriptContext.ShandlerCur();
					if(shandler!=null) odds1 += Mathf.Abs(dialog.odds);
					if(odds1 > 0) {
						int roll = UnityEngine.Random.Range(0, odds1);
						if(shandler!=null) {
							roll -= Mathf.Abs(dialog.odds);
							// Any script handler that is not a popup is answered regardless of the
							// roll.
							if(roll < 0 || shandler.stype!=ScriptType.Popup) { SetState(State.Dialog); break; }
						}
						if(!isAutoIdling) {
							roll -= Mathf.Abs(teleports.odds);
							if(roll < 0) SetState(State.Teleport);
							else {
								roll -= Mathf.Abs(interacts.odds);
								if(roll < 0) SetState(State.Interact);
								else {
									roll -= Mathf.Abs(keys.odds);
									if(roll < 0) SetState(State.Key);
								}
							}
						}
					}
					}
				} break; // case State.ChooseAction
				case State.Teleport: {
					string waaId = null;
					MMap map = null;
					switch(teleports.type) {
						case Teleports.Type.Random:
							// Picks an index uniformly, then walks the dictionary to that
							// position.
							int tRoll = UnityEngine.Random.Range(0, ModelManager.waas.Count);
							int idx = 0;
							foreach (var kvp in ModelManager.waas) {
								if(idx++ >= tRoll) {
									waaId = kvp.Key;
									break;
								}
							}
							break;
						case Teleports.Type.CurrentMap:
							string mapId = MPlayer.instance.GetString("map", "");
							if(mapId==null) mapId = defaultMap;
							map = MMap.MapFind(mapId);
							break;
						case Teleports.Type.AnyMap:
							int nMaps = 0;
							foreach (var kvp in ModelManager.buckets) {
								if(kvp.Key.StartsWithQuick("map_")) {
									++nMaps;
									if(UnityEngine.Random.Range(0, nMaps)==0) map = MMap.MapFind(kvp.Key);
								}
							}
							break;
					}
					// Chooses uniformly among nodes whose "map_"+id flag is set on the player.
					if(waaId==null && map!=null) {
						int nOdds = 0;
						foreach (var node in map.nodes) {
							if(MPlayer.instance.GetBool("map_" + node.id)) {
								++nOdds;
								if(UnityEngine.Random.Range(0, nOdds)==0) waaId = node.waaid;
							}
						}
					}
					if(waaId!=null) Waa.TeleportToWaa(waaId, true);
					SetState(State.Wait);
				} break;
				case State.Interact: {
					Element match = null;
					int nOdds = 0;
					// Only elements that have a body and a script are candidates.
					foreach (var kvp in Waa.instance.waa.elements) {
						var element = Waa.instance.ElementForId(kvp.Key);
						if(element==null || element.bodybuilder==null) continue;
						if(!element.scriptinfo.isNone) {
							++nOdds;
							if(UnityEngine.Random.Range(0, nOdds)==0) match = element;
						}
					}
					if(match!=null) Waa.RunElementScript(match);
					SetState(State.Wait);
				} break;
				case State.Dialog: {
					var handler = ScriptContext.ShandlerCur();
					if(handler!=null) handler.RandomButton();
					SetState(State.Wait);
				} break;
				case State.Key: {
					if(keys.keys.Length > 0) {
						int sum = 0;
						int idx;
						for(idx = 0; idx < keys.keys.Length; ++idx) sum += keys.keys[idx].odds;
						// If all odds are zero, the pick is uniform. Otherwise each entry is
						// weighted by its odds.
						if(sum==0) idx = UnityEngine.Random.Range(0, keys.keys.Length);
						else {
							int sRoll = UnityEngine.Random.Range(0, sum);
							// Stopping at Length-1 makes the last entry absorb any remainder. For
							// odds {2,0,3}, rolls 0-1 give index 0 and rolls 2-4 fall through to
							// index 2.
							for(idx = 0; idx < keys.keys.Length-1; ++idx) {
								if(sRoll < keys.keys[idx].odds) break;
								sRoll -= keys.keys[idx].odds;
							}
						}
						Controls.FakeKeyDown(keys.keys[idx].key);
					}
					SetState(State.Wait);
				} break;
				case State.Wait:
					// The comparison is strict, so the wait ends only after m_tNext has passed.
					if(T()>m_tNext) SetState(State.ChooseAction);
					break;
			}
			if(prevState==m_state) break; }
	}
	#endregion
	/// <summary>
	/// The delay comes from the state being left, not the one entered. Leaving Teleport, for
	/// example, starts teleports.waitTime before ChooseAction runs again.
	/// </summary>
	void SetState(State state) {
		// Re-entering the current state is ignored, so the timer is not reset.
		if(state==m_state) return;
		switch(m_state) {
			case State.Idle: m_tNext = T() + startWaitTime; break;
			case State.Teleport: m_tNext = T() + teleports.waitTime; break;
			case State.Interact: m_tNext = T() + interacts.waitTime; break;
			case State.Dialog: m_tNext = T() + dialog.waitTime; break;
			case State.Key: m_tNext = T() + keys.waitTime; break;
		}
		m_state = state;
	}
	double T() { return Clock.Dialog.T(); }
	/// <summary>
	/// Calls are stripped from non-editor builds, and the logging flag further gates them.
	/// </summary>
	[Conditional("UNITY_EDITOR")] void Log(string str) { if(logging) UnityEngine.Debug.Log("[monkey] " + str); }
	enum State { Nil, Idle, ChooseAction, Teleport, Interact, Dialog, Key, Wait }
	State m_state;
	double m_tNext;
	/// <summary>
	/// Cleared automatically when no game state exists.
	/// </summary>
	public bool wantsActive;
}
