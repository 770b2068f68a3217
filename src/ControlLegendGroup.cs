using UnityEngine;

// ControlLegendGroup - Allows for a bunch of children ControlLegends to switch off together, and otherwise only be active while the group is active

public class ControlLegendGroup : MonoBehaviour {

	public int group { get; private set; }

	/// <summary>
	/// Takes the group active when this object wakes; SetGroup passes a later change on to every
	/// child legend, inactive ones too.
	/// </summary>
	void Awake() {
		group = ControlLegend.activeGroup;
	}

	public void SetGroup(int ctrlgrp) {
		group = ctrlgrp;
		foreach (var legend in GetComponentsInChildren<ControlLegend>(true)) {
			legend.group = group;
		}
	}
}
