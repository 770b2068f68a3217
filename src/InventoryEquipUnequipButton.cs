using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows one of four state objects chosen by equipped and cursed, and forwards clicks as the
/// requested new equipped state.
/// </summary>
public class InventoryEquipUnequipButton : MonoBehaviour {
	public GameObject equippedObject;
	public GameObject unequippedObject;
	public GameObject cursedEquippedObject;
	public GameObject cursedUnequippedObject;
	public GameObject contextControls;

	public System.Action<bool> onClick;

	Button m_btn;
	// state flags that determine what the button is used for
	bool m_fEquipped = false;
	bool m_fCursed = false;

	public bool isEquipped
	{
		get { return m_fEquipped; }
		set
		{
			m_fEquipped = value;
			UpdateObjects();
		}
	}

	public bool isCursed
	{
		get { return m_fCursed; }
		set
		{
			m_fCursed = value;
			UpdateObjects();
		}
	}

	/// <summary>
	/// Exactly one of the four state objects is active for any pair of flags; cursed also blocks
	/// clicking and hides the context legend.
	/// </summary>
	void UpdateObjects()
	{
		// disable button functionality if cursed
		if (m_btn != null)
			m_btn.interactable = !m_fCursed;
		// disable button context controls if cursed
		if (contextControls != null)
		{
			ControlLegend controlLegend = contextControls.GetComponent<ControlLegend>();
			if (controlLegend != null)
				controlLegend.enableSelf = !m_fCursed;
			else
				contextControls.SetActive(!m_fCursed);
		}
		// show this user interface object to represent equipped item
		if (equippedObject != null)
			equippedObject.SetActive(m_fEquipped && !m_fCursed);
		// show the unequipped item
		if (unequippedObject != null)
			unequippedObject.SetActive(!m_fEquipped && !m_fCursed);
		// show the cursed user interface object to represent equipped item
		if (cursedEquippedObject != null)
			cursedEquippedObject.SetActive(m_fCursed && m_fEquipped);
		// show the cursed item
		if (cursedUnequippedObject != null)
			cursedUnequippedObject.SetActive(m_fCursed && !m_fEquipped);
	}

	void Awake()
	{
		m_btn = GetComponent<Button>();
		// Requires a Button on the same object; without one this throws.
		m_btn.onClick.AddListener(OnClick);
	}

	public void OnClick()
	{
		if (onClick != null)
			onClick(!isEquipped);
	}

}
