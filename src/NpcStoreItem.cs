using System;
using UnityEngine;
using UnityEngine.UI;

// One row of NpcStore: an item of the store's stock or of the player's, with its price. One row is
// selected at a time across both lists; its widgets (content) are added once it scrolls into view.
public class NpcStoreItem : MonoBehaviour
{
	public static event Action<NpcStoreItem> onItemSelected;

	public static NpcStoreItem selected
	{
		get;
		private set;
	}

	MItem               m_item;
	bool                m_fEquipped;
	NpcStoreItemContent m_content;

	public MItem item
	{
		get { return m_item; }
		set
		{
			m_item = value;
			Refresh();
		}
	}

	public bool isStoreItem { get; set; }

	public bool isEquipped
	{
		get { return m_fEquipped; }
		set
		{
			m_fEquipped = value;
			Refresh();
		}
	}

	public bool isSelected
	{
		get { return selected == this; }
	}

	/// <summary>
	/// The price to buy (the store's price less the player's discount) or what selling brings.
	/// </summary>
	public int meat
	{
		get
		{
			if (m_item == null)
				return 0;
			return isStoreItem ? NpcStore.MeatDiscount(m_item.buyValue) : m_item.sellValue;
		}
	}

	public NpcStoreItemContent content
	{
		get { return m_content; }
		set
		{
			m_content = value;
			Refresh();
		}
	}

	void Awake()
	{
		Button btn = GetComponent<Button>();
		if (btn != null)
			btn.onClick.AddListener(Select);
	}

	void Refresh()
	{
		if (m_content == null)
			return;
		m_content.UpdateItem(m_item, meat, m_fEquipped);
		m_content.SetSelected(isSelected);
	}

	public void RefreshQuantity()
	{
		if (m_content != null)
			m_content.UpdateQuantity(m_item);
	}

	public void Select()
	{
		SetSelected(this);
	}

	/// <summary>
	/// Selecting the selected row again still reports it, so the store redraws its price and
	/// description after a purchase.
	/// </summary>
	public static void SetSelected(NpcStoreItem nsi)
	{
		DeselectAll();
		selected = nsi;
		if (nsi != null)
			nsi.Refresh();
		if (onItemSelected != null)
			onItemSelected(nsi);
	}

	public static void DeselectAll()
	{
		NpcStoreItem nsi = selected;
		selected = null;
		if (nsi != null)
			nsi.Refresh();
	}

	/// <summary>
	/// Up and Down move within the selected row's list; Left and Right go to the same place in the
	/// other list (there are two: the store's and the player's). Nothing moves past an end.
	/// </summary>
	public static void Navigate(NavDirection nav)
	{
		NpcStoreItem nsiCur = selected;
		if (nsiCur == null)
			return;
		Transform xfmList = nsiCur.transform.parent;
		int iRow = nsiCur.transform.GetSiblingIndex();
		switch (nav)
		{
		case NavDirection.Up:
			SelectRow(xfmList, iRow - 1);
			break;
		case NavDirection.Down:
			SelectRow(xfmList, iRow + 1);
			break;
		case NavDirection.Left:
		case NavDirection.Right:
			NpcStore store = nsiCur.GetComponentInParent<NpcStore>();
			if (store == null)
				break;
			Transform xfmOther = nsiCur.isStoreItem ? store.playerItemParent : store.storeItemParent;
			SelectRow(xfmOther, Mathf.Min(iRow, xfmOther.childCount - 1));
			break;
		}
	}

	static void SelectRow(Transform xfmList, int iRow)
	{
		if (iRow < 0 || iRow >= xfmList.childCount)
			return;
		NpcStoreItem nsi = xfmList.GetChild(iRow).GetComponent<NpcStoreItem>();
		if (nsi != null && nsi.gameObject.activeSelf && nsi.item != null)
			SetSelected(nsi);
	}
}
