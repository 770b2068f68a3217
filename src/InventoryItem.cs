/*
 * Wraps one inventory row. It stores the item, pushes it into an optional InventoryItemContent for
 * display, and reports clicks to Inventory as single or double clicks. The static selected
 * property holds at most one selected row across all instances.
 */
using UnityEngine;
using UnityEngine.UI;

// represents an inventory item. This is meant to be a resident of an "inventory" child. Specifically
// set to work in a vertical layoutgroup with a min height set.
public class InventoryItem : MonoBehaviour
{
	public static InventoryItem selected
	{
		get;
		private set;
	}

	[SerializeField] float  doubleClickInterval = 0.5f;

	MItem m_item;

	int                 m_invid;

	InventoryItemContent m_icontent;

	double              m_tLastClick;

	public MItem        item
	{
		get { return m_item; }
		set
		{
			m_item = value;
			Refresh();
		}
	}

	public int          invid
	{
		get { return m_invid; }
	}

	public InventoryItemContent content
	{
		get { return m_icontent; }
		set {
			m_icontent = value;
			Refresh();
		}
	}

	public void Refresh()
	{
		// With content attached, the content supplies the invid, which is 0 for a null item.
		// Without content the item's own invid is used, or 0 when there is no item.
		if (m_icontent != null)
		{
			m_icontent.UpdateItem(m_item);
			m_invid = m_icontent.invid;
			m_icontent.SetSelected(selected == this);
		}
		else
		{
			if (m_item != null)
				m_invid = m_item.invid;
			else
				m_invid = 0;
		}
	}

	void Awake()
	{
		Deselect();
		m_tLastClick = Clock.Dialog.T() - doubleClickInterval - 1.0;

		Button btn = GetComponent<Button>();
		btn.onClick.AddListener(OnClick);
	}

	public void UpdateQuantity()
	{
		if (m_icontent != null)
			m_icontent.UpdateQuantity(m_item);
	}

	public static void DeselectAll()
	{
		if (selected != null)
			selected.Deselect();
	}

	public void Deselect()
	{
		if (selected == this)
			selected = null;
		if (m_icontent != null)
			m_icontent.SetSelected(false);
		m_tLastClick = -doubleClickInterval;
	}

	public void Select()
	{
		if (selected == this)
			return;
		DeselectAll();
		selected = this;
		if (m_icontent != null)
			m_icontent.SetSelected(true);
	}


	void OnClick()
	{
		double tNow = Clock.Dialog.T();
		// The row is selected before the timing check, so a quick second click on it counts as a
		// double click. The last-click time is then moved more than one interval back, so a third
		// quick click counts as a single click.
		Select();

		if (tNow - m_tLastClick <= doubleClickInterval)
		{
			// make sure we don't do double-clickety replaceties!
			m_tLastClick = tNow - doubleClickInterval - 1.0;
			HandleDoubleClick();
		}
		else
		{
			m_tLastClick = tNow;
			HandleClick();
		}
	}

	void HandleDoubleClick()
	{
		Inventory.OnDoubleClickItem(this);
	}

	void HandleClick()
	{
		Inventory.OnClickItem(this);
	}
}
