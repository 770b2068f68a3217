/*
 * Debug tool where the user picks a waa and one of its elements from dropdowns and presses load.
 * Update then clones that element's definition, gives it a fixed id, places it at the camera's x,
 * and puts it into the currently loaded waa. The names from the element's animation state machine
 * fill the third dropdown. The selected animation is retriggered on the live element every
 * SMART_COMBO_HIDE_DELAY seconds of real time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AnimStudio : MonoBehaviour {
	public const string ANIM_STUDIO_ELEMENT_ID = "anim_studio_element";

	public SmartDropDown waaSmartdd;
	public SmartDropDown elementSmartdd;
	public Button loadElementButton;
	public SmartDropDown animationSmartdd;

	/// <summary>
	/// Also the interval at which the selected animation is replayed.
	/// </summary>
	public const int SMART_COMBO_HIDE_DELAY = 5;	// seconds
	/// <summary>
	/// Starting at -1 makes the first Update pass the timeout check at once; StartAnimation then
	/// moves it forward.
	/// </summary>
	float m_tAnimNext = -1.0f;

	string m_strWaaCur;
	string m_strElementCur;
	bool m_fLoadElement;
	MWaa.MElement m_mele;
	string m_strAnimCur;

	void Start() {
		waaSmartdd.onValueChanged += SetWaa;
		waaSmartdd.SetOptions(ModelManager.waas.Keys);
		elementSmartdd.onValueChanged += SetElement;
		elementSmartdd.SetOptions((string[])null);
		loadElementButton.onClick.AddListener(OnLoadElementButton);
		animationSmartdd.onValueChanged += SetAnimation;
		animationSmartdd.SetOptions((string[])null);
	}

	// waa/element combo actions

	void SetWaa(string str) {
		if (str != m_strWaaCur) {
			m_strWaaCur = str;
			// With the element cleared, Update keeps the load button disabled until SetElement
			// receives a new value.
			m_strElementCur = null;

			var waa = ModelManager.GetWaa(m_strWaaCur);
			if (waa != null) {
				elementSmartdd.SetOptions(waa.elements.Keys);
			}
		}
	}

	void SetElement(string str) {
		if (str != m_strElementCur) {
			m_strElementCur = str;
		}
	}

	void OnLoadElementButton() {
		m_fLoadElement = true;
	}

	void Update() {
		using (Lc.Obj("updating anim studio")) {
			// enable and disable load button based on available choices
			if (string.IsNullOrEmpty(m_strWaaCur) || string.IsNullOrEmpty(m_strElementCur)) {
				loadElementButton.interactable = false;
			}
			else {
				loadElementButton.interactable = true;
			}

			// The button only sets a flag, so the load itself runs here inside the Lc.Obj scope.
			if (m_fLoadElement) {
				m_fLoadElement = false;
				UpdatePrefab();
			}

			// if the timeout has elapsed, repeat the current animation (if one is selected)
			float t = T();
			// With no animation selected, StartAnimation only resets the timer, so this check
			// still fires once per interval.
			if (m_tAnimNext < t) {
				m_tAnimNext = t + SMART_COMBO_HIDE_DELAY;
				StartAnimation(m_strAnimCur);
			}
		}
	}

	float T() {
		return Time.realtimeSinceStartup;
	}

	void UpdatePrefab() {
		if (string.IsNullOrEmpty(m_strWaaCur) || string.IsNullOrEmpty(m_strElementCur)) {
			return;
		}

		// Cleared before the lookups, so if the waa or the element isn't found, StartAnimation has
		// no element to animate.
		m_mele = null;
		var waa = ModelManager.GetWaa(m_strWaaCur);
		if (waa == null) {
			return;
		}

		m_mele = waa.ElementForId(m_strElementCur);
		if (m_mele == null) {
			return;
		}

		var waaCurrent = Waa.instance.waa;
		if (waaCurrent == null) {
			return;
		}

		// determine prefab / animations from element
		var strAnims = m_mele.GetString("anims");
		if (string.IsNullOrEmpty(strAnims)) {
			strAnims = m_mele.GetString("prefab");	// could be a state machine instead of an anim now
		}
		// Stays null when neither key names a known state machine.
		IEnumerable<string> namesAnim = null;
		if (!string.IsNullOrEmpty(strAnims)) {
			var ssmd = ModelManager.GetAnimStateMachine(strAnims);
			if (ssmd != null) {
				namesAnim = ssmd.mpNameData.Keys;
			}
		}
		animationSmartdd.SetOptions(namesAnim);

		// shelve existing keys
		m_mele = m_mele.Clone();

		// dress up the element
		m_mele.id = ANIM_STUDIO_ELEMENT_ID;
		m_mele.SetString("id", ANIM_STUDIO_ELEMENT_ID);
		var camera = Waa.instance.worldCamera;
		if (camera != null) {
			// The x position is truncated to an int; z is always set to 32.
			m_mele.SetInt("x", (int)camera.transform.position.x);
		}
		m_mele.SetInt("z", 32);

		// let it rip
		waaCurrent.elements[ANIM_STUDIO_ELEMENT_ID] = m_mele;
		Waa.instance.UpdateElementsAfterScript();
	}

	void SetAnimation(string strName) {
		// Picking the same name again does nothing; repeats come only from the timer in Update.
		if (strName == m_strAnimCur) {
			return;
		}

		m_strAnimCur = strName;
		StartAnimation(m_strAnimCur);
	}

	void StartAnimation(string strAnim) {
		// The timer is reset before the early returns, so even a failed start waits a full
		// interval before Update retries it.
		m_tAnimNext = Time.realtimeSinceStartup + SMART_COMBO_HIDE_DELAY;

		if (string.IsNullOrEmpty(strAnim)) {
			return;
		}

		if (m_mele == null) {
			return;
		}

		Element element = Waa.instance.ElementForId(m_mele.id);
		if (element == null) {
			return;
		}

		var bb = element.bodybuilder;
		if (bb == null) {
			return;
		}

		bb.FTryTriggerAnimation(strAnim, ScriptQueue.EventID.None, false, true, false, -1f, -1);
	}
}
