/*
 * Shows one equipment slot in the quick equip UI, either an item's icon and short name or an empty
 * placeholder. Button clicks are turned into single or double clicks and reported to Inventory.
 * Selection lives in one static field, so selecting any slot clears the highlight on the slot that
 * was selected before. Double clicks are timed with Clock.Dialog.
 */
using UnityEngine;
using UnityEngine.UI;

// Represents a piece of equipment for the quick equip UI. InventoryGear can be
// a slot in MPlayer.gear or any other MItem slot that is equippable.
public class InventoryGear : MonoBehaviour
{
	[SerializeField] Text                slotName;
	[SerializeField] Image               icon;
	[SerializeField] Text                itemName;
	[SerializeField] Image               emptyIcon;
	[SerializeField] GameObject          emptyName;
	[SerializeField] Color               highlightColor     = Color.gray;
	[SerializeField] Color               unhighlightColor   = Color.clear;
	[SerializeField] Image               highlightImage;
	[SerializeField] float               doubleClickInterval = 0.5f;

	/// <summary>
	/// The one selected slot across all instances, or null when no slot is selected.
	/// </summary>
	static InventoryGear s_igSelected;

	MItem  m_item;

	bool m_fIsNew = false;

	Animator m_ator;

	public string        slot
	{
		get { return slotName.text; }
		set {
			// The empty-slot label reuses the slot name, so setting "head" shows "no head".
			slotName.text = value;
			var txtEmpty = emptyName.GetComponentInChildren<Text>();
			if (txtEmpty != null) {
				txtEmpty.text = "no " + value;
			}
		}
	}

	double               m_tLastClick;

	public Sprite        defaultIcon
	{
		get { return emptyIcon.sprite; }
		set {
			emptyIcon.sprite = value;
			// A slot holding an item keeps that item's icon; only an empty slot takes the new
			// default.
			if (m_item == null)
				icon.sprite = value;
		}
	}

	public MItem         item
	{
		get { return m_item; }
		set {
			m_item = value;
			if (m_item == null)
			{
				icon.gameObject.SetActive(false);
				itemName.gameObject.SetActive(false);
				emptyIcon.gameObject.SetActive(true);
				icon.sprite = emptyIcon.sprite;
				emptyName.SetActive(true);
				return;
			}
			emptyIcon.gameObject.SetActive(false);
			emptyName.SetActive(false);
			icon.gameObject.SetActive(true);
			itemName.gameObject.SetActive(true);
			icon.sprite = SpriteForItem(m_item);
			icon.color = Color.white;
			// Use the item's "shortname" string, or its name when that is missing or empty; either
			// one is passed through Madlib.Str before it is shown.
			string pstr = m_item.GetString("shortname", null);
			if (string.IsNullOrEmpty(pstr))
				pstr = m_item.name;
			itemName.text = Madlib.Str(pstr);
		}
	}

	public int           invid
	{
		get;
		set;
	}

	public bool isNew
	{
		get { return m_fIsNew; }
		set {
			m_fIsNew = value;
			if (m_ator != null)
				m_ator.SetBool("new", m_fIsNew);
		}
	}
	
	Sprite SpriteForItem(MItem item)
	{
		if (item == null)
			return emptyIcon.sprite;
		string sprite = item.GetString("icon", null);
		if (sprite == null)
			return emptyIcon.sprite;
		return SpriteLoader.SpriteDontCareForName(sprite);
	}

	void Awake()
	{
		Deselect();
		// Put the last-click time more than one interval in the past so the very first click can
		// never count as a double click.
		m_tLastClick = Clock.Dialog.T() - doubleClickInterval - 1.0;

		m_ator = GetComponent<Animator>();
		if (m_ator != null)
			m_ator.SetBool("new", m_fIsNew);

		Button btn = GetComponent<Button>();
		btn.onClick.AddListener(OnClick);

	}

	public static void DeselectAll()
	{
		if (s_igSelected != null)
			s_igSelected.Deselect();
	}

	public void Deselect()
	{
		if (s_igSelected == this)
			s_igSelected = null;
		if (highlightImage != null)
			highlightImage.color = unhighlightColor;
		m_tLastClick = -doubleClickInterval;
	}

	public void Select()
	{
		if (s_igSelected == this)
			return;
		DeselectAll();
		s_igSelected = this;
		if (highlightImage != null)
			highlightImage.color = highlightColor;
	}

	void OnClick()
	{
		// forward to our master Inventory class
		double tNow = Clock.Dialog.T();
		if (s_igSelected != this)
		{
			Select();
			m_tLastClick = tNow;
			Inventory.OnClickGear(this);
			return;
		}

		// This is reached only when the slot was already selected. With a 0.5 interval, clicks at
		// 10.0 and 10.3 are 0.3 apart and make a double click. The last-click time then moves to
		// 8.8, so a third click at 10.5 counts as a single click.
		if (tNow - m_tLastClick <= doubleClickInterval)
		{
			// make sure we don't do double-clickety replaceties!
			m_tLastClick = tNow - doubleClickInterval - 1.0;
			Inventory.OnDoubleClickGear(this);
		}
		else
		{
			m_tLastClick = tNow;
			Inventory.OnClickGear(this);
		}
	}
}
