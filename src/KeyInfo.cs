using UnityEngine;
using UnityEngine.UI;
using Rewired;

// Represents one Rewired action in the key remapping UI. This is really
// designed to be a UIResident, so it's meant to the child of some scrollable
// list of KeyInfos.
public class KeyInfo : MonoBehaviour
{
	public Key                  key;
	public Text                 keyText;
	public Text                 keycodeText1;
	public Text                 keycodeText2;
	public Text                 keycodeText3;
	public Button               keycodeButton1;
	public Button               keycodeButton2;
	public Button               keycodeButton3;
	public Button               addMappingButton;
	public GameObject           addMappingButtonParent;

	public System.Action<KeyInfo, KeyCombo>     onUnmapKey;
	public System.Action<KeyInfo>               onMapKey;

	private KeyCombo m_kc1;
	private KeyCombo m_kc2;
	private KeyCombo m_kc3;

	void Awake()
	{
		// Set all navigation relationships for this component
		var nav1 = new Navigation();
		nav1.mode = Navigation.Mode.Explicit;
		nav1.selectOnUp = null;     // We don't set this. We let our parent (InputOptions) handle this
		nav1.selectOnLeft = null;
		nav1.selectOnDown = null;   // We don't set this. We let our parent (InputOptions) handle this
		nav1.selectOnRight = keycodeButton2;
		keycodeButton1.navigation = nav1;

		nav1.selectOnLeft = keycodeButton1;
		nav1.selectOnRight = keycodeButton3;
		keycodeButton2.navigation = nav1;

		nav1.selectOnLeft = keycodeButton2;
		nav1.selectOnRight = addMappingButton;
		keycodeButton3.navigation = nav1;

		nav1.selectOnLeft = keycodeButton3;
		nav1.selectOnRight = null;
		addMappingButton.navigation = nav1;
	}

	void Start()
	{
		UpdateKey();
	}

	void UpdateKey()
	{
		if (keyText != null)
			keyText.text = key.Str();
	}

	// IF we redo the mappings, we call this function a few times, but
	// we always call it starting at the first (a) one. Once we delete an
	// unwanted mapping, we shift all of the mappings down to cover up the unwanted one
	public void RemoveKeyCombo(KeyCombo kc)
	{
		if (kc == m_kc1)
		{
			kc1 = m_kc2;
			kc2 = m_kc3;
			kc3 = global::KeyCombo.None;
		}
		else if (kc == m_kc2)
		{
			kc2 = m_kc3;
			kc3 = global::KeyCombo.None;
		}
		else
		{
			kc3 = global::KeyCombo.None;
		}
	}

	/// <summary>
	/// Indices are zero-based: 1 is the second binding, 2 the third, anything else the first.
	/// </summary>
	public KeyCombo KeyCombo(int iKc)
	{
		switch (iKc)
		{
			case 1: return m_kc2;
			case 2: return m_kc3;
			default: return m_kc1;
		}
	}

	/// <summary>
	/// Same indexing as KeyCombo; the red mark lasts until that slot is set again, which resets it
	/// to black.
	/// </summary>
	public void FlagConflict(int iKc)
	{
		Text txt;
		switch (iKc)
		{
			case 1: txt = keycodeText2; break;
			case 2: txt = keycodeText3; break;
			default: txt = keycodeText1; break;
		}
		txt.color = Color.red;
	}

	public KeyCategory keycat
	{
		get;
		set;
	}

	public KeyCombo kc1
	{
		get { return m_kc1; }
		set
		{
			m_kc1 = value;
			keycodeText1.text = value.ToString();
			keycodeText1.color = Color.black;
			// A binding button is visible only when its combo is set.
			keycodeButton1.gameObject.SetActive(value.isSet);
		}
	}

	public KeyCombo kc2
	{
		get { return m_kc2; }
		set
		{
			m_kc2 = value;
			keycodeText2.text = value.ToString();
			keycodeText2.color = Color.black;
			keycodeButton2.gameObject.SetActive(value.isSet);
		}
	}

	public KeyCombo kc3
	{
		get { return m_kc3; }
		set
		{
			m_kc3 = value;
			keycodeText3.text = value.ToString();
			keycodeText3.color = Color.black;
			keycodeButton3.gameObject.SetActive(value.isSet);
			// The add button shows only while the third slot is free, so at most three bindings
			// exist.
			addMappingButtonParent.SetActive(!value.isSet);
		}
	}

	/// <summary>
	/// Returns the leftmost visible control, or null when none is visible.
	/// </summary>
	public Selectable SelFirstActive()
	{
		if (keycodeButton1.gameObject.activeSelf)
			return keycodeButton1;
		else if (keycodeButton2.gameObject.activeSelf)
			return keycodeButton2;
		else if (keycodeButton3.gameObject.activeSelf)
			return keycodeButton3;
		else if (addMappingButton.gameObject.activeSelf)
			return addMappingButton;
		return null;
	}

	public Selectable SelFirstInactive()
	{
		if (!keycodeButton1.gameObject.activeSelf)
			return keycodeButton1;
		else if (!keycodeButton2.gameObject.activeSelf)
			return keycodeButton2;
		else if (!keycodeButton3.gameObject.activeSelf)
			return keycodeButton3;
		return null;
	}

	// iKc is the first (0), second (1), or third (2) mapping
	public void Unmap(int iKc)
	{
		var kcUnmap = iKc == 2 ? m_kc3 : iKc == 1 ? m_kc2 : m_kc1;
		if (onUnmapKey != null)
			onUnmapKey(this, kcUnmap);
	}

	public void Map()
	{
        if (onMapKey != null)
            onMapKey(this);
	}

	/// <summary>
	/// Write-only; reads each Navigation copy, changes it and assigns it back because editing the
	/// property in place would not stick.
	/// </summary>
	public Selectable prevLine
	{
		set {
            var nav = keycodeButton1.navigation;
            nav.selectOnUp = value;
            keycodeButton1.navigation = nav;
            nav = keycodeButton2.navigation;
            nav.selectOnUp = value;
            keycodeButton2.navigation = nav;
            nav = keycodeButton3.navigation;
            nav.selectOnUp = value;
            keycodeButton3.navigation = nav;
            nav = addMappingButton.navigation;
            nav.selectOnUp = value;
            addMappingButton.navigation = nav;
        }
	}

	public Selectable nextLine
	{
		set {
			var nav = keycodeButton1.navigation;
			nav.selectOnDown = value;
			keycodeButton1.navigation = nav;
			nav = keycodeButton2.navigation;
			nav.selectOnDown = value;
			keycodeButton2.navigation = nav;
			nav = keycodeButton3.navigation;
			nav.selectOnDown = value;
			keycodeButton3.navigation = nav;
			nav = addMappingButton.navigation;
			nav.selectOnDown = value;
			addMappingButton.navigation = nav;
		}
	}
}
