/*
 * Keeps a static stack of numbered control groups and a registry of live legends, switching each
 * legend's GameObject on or off from its own flag, whether its group is on top, and whether
 * gamepad or keyboard is in use. A push, or a pop that changes the top group, reevaluates all
 * registered legends. A legend registers in Awake with the group on top at that moment and
 * unregisters in OnDestroy; registry changes made during a reevaluation are queued and applied
 * afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

// ControlLegend - a game object which either shows or hides based on whether keyboard / mouse or gamepad is active

public class ControlLegend : MonoBehaviour {

	public const int CTRLGRP_INVALID = 0;

	static List<ControlLegend> s_aryCl = new List<ControlLegend>();
	static List<ControlLegend> s_aryClAdd = new List<ControlLegend>();
	static List<ControlLegend> s_aryClRemove = new List<ControlLegend>();
	
	static bool s_fLockList;
	
	/// <summary>
	/// Group numbers bottom first; they come from an increasing counter, so each push gets a new
	/// value above 0 (CTRLGRP_INVALID).
	/// </summary>
	static List<int> s_aryNPushed = new List<int>();
	static int s_nGroupLast = 0;


	public static int activeGroup {
		get {
			if (s_aryNPushed.Count == 0) {
				return CTRLGRP_INVALID;
			}
			else {
				return s_aryNPushed[s_aryNPushed.Count-1];
			}
		}
	}

	public static int baseGroup {
		get {
			if (s_aryNPushed.Count == 0) {
				return CTRLGRP_INVALID;
			}
			else {
				return s_aryNPushed[0];
			}
		}
	}

	/// <summary>
	/// Counts from the top: 0 is the active group, 1 the one below; out of range gives
	/// CTRLGRP_INVALID.
	/// </summary>
	public static int NGetGroup(int iGroup) {
		if (iGroup >= s_aryNPushed.Count || iGroup < 0) {
			return CTRLGRP_INVALID;
		}
		else {
			return s_aryNPushed[s_aryNPushed.Count-1 - iGroup];
		}
	}
	
	public static int NGroupPush() {
		s_nGroupLast++;
		s_aryNPushed.Add(s_nGroupLast);
		UpdateAll();
		return ControlLegend.activeGroup;
	}
	
	public static int NGroupPop(int nGroup) {
		int iOld = ControlLegend.activeGroup;
		// Removes the first matching entry wherever it sits, so a group below the top can be
		// popped; legends are reevaluated only when the top changes.
		s_aryNPushed.Remove(nGroup);
		if (iOld != ControlLegend.activeGroup) {
			UpdateAll();
		}
		return ControlLegend.activeGroup;
	}
	
	public static void ForceUpdateAll() {
		UpdateAll();
	}
	
	static void UpdateAll() {
		// Activating objects can run code that registers or unregisters legends; while locked
		// those go to the queues instead of altering s_aryCl during the foreach.
		s_fLockList = true;
		foreach (var cl in s_aryCl) if (cl != null) {
			cl.UpdateEnabled();
		}
		s_fLockList = false;
		
		// Compacts in place, keeping order and dropping entries whose objects were destroyed.
		int i = 0;
		for (int j = 0; j < s_aryCl.Count; j++) {
			var cl = s_aryCl[j];
			if (cl != null) {
				s_aryCl[i] = cl;
				i++;
			}
		}
		if (i < s_aryCl.Count) {
			s_aryCl.RemoveRange(i, s_aryCl.Count - i);
		}

		// Queued legends are added after compaction and were not reevaluated in this pass.
		foreach (var cl in s_aryClAdd) {
			if (cl != null) {
				s_aryCl.Add(cl);
			}
		}
		s_aryClAdd.Clear();
		
		foreach (var cl in s_aryClRemove) {
			if (cl != null) {
				s_aryCl.Remove(cl);
			}
		}
		s_aryClRemove.Clear();
	}
	
	static void AddCl(ControlLegend cl) {
		if (s_fLockList) {
			s_aryClAdd.Add(cl);
		}
		else {
			s_aryCl.Add(cl);
		}
	}

	static void RemoveCl(ControlLegend cl) {
		if (s_fLockList) {
			s_aryClRemove.Add(cl);
		}
		else {
			s_aryCl.Remove(cl);
		}
	}


	[System.Flags]
	public enum EnableFlags : int {
		None = 0,
		Gamepad = 0x1,
		Keyboard = 0x2,
		NeedGroup = 0x4,
		KeyboardAlways = Keyboard,
		GamepadAlways = Gamepad,
		
		KeyboardGroupIsActive = Keyboard | NeedGroup,
		GamepadGroupIsActive = Gamepad | NeedGroup,
		GroupIsActive = Gamepad | Keyboard | NeedGroup,
	}

	public EnableFlags enableFlags = EnableFlags.GroupIsActive;

	bool m_fEnableSelf = true;
	public bool enableSelf {
		get {
			return m_fEnableSelf;
		}

		set {
			m_fEnableSelf = value;
			UpdateEnabled();
		}
	}

	int m_nGroup = -1;
	public int group {
		get {
			return m_nGroup;
		}

		set {
			m_nGroup = value;
			UpdateEnabled();
		}
	}
	
	void Awake() {
		AddCl(this);
		// The group on top at creation; a ControlLegendGroup parent or the group setter can
		// replace it.
		m_nGroup = ControlLegend.activeGroup;
		UpdateEnabled();
	}
	
	void OnDestroy() {
		RemoveCl(this);
	}
	
	void OnTransformParentChanged () {
		var ctrlgrp = GetComponentInParent<ControlLegendGroup>();
		if (ctrlgrp == null) {
			return;
		}
		
		group = ctrlgrp.group;
	}

	void UpdateEnabled() {
		bool fActive = true;
		if (!enableSelf) {
			fActive = false;
		}
		else if (enableFlags.HasFlag(EnableFlags.NeedGroup) && m_nGroup > 0 && ControlLegend.activeGroup != m_nGroup) {
			fActive = false;
		}
		else if (Controls.usingGamepad) {
			if (!enableFlags.HasFlag(EnableFlags.GamepadAlways)) {
				fActive = false;
			}
		}
		else {
			if (!enableFlags.HasFlag(EnableFlags.KeyboardAlways)) {
				fActive = false;
			}
		}
		
		// Only the GameObject is toggled; the legend stays registered while hidden.
		gameObject.SetActive(fActive);
	}
}
