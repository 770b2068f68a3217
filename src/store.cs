/*
 * Keeps item inventories for stores in MPlayer.instance.stores, keyed by store id, plus a static
 * record of the current store and its x, y and z. Static helpers find stores by id; additions
 * create missing stores, while removals and counts do not. Each store keys its items by invid.
 * Stackable items merge into the first entry with the same id, and other items are cloned into
 * their own slot. Entries with a negative quantity are left untouched by adds and removals.
 */
using System.Collections.Generic;

using UnityEngine;

public class Store
{
	public string id { get; private set; }

	public static int xCurrent { get; private set; }
	public static int yCurrent { get; private set; }
	public static int zCurrent { get; private set; }

	private static string	s_strIdCurrent = null;

	/// <summary>
	/// The store is ensured here so that the current property can find it afterwards.
	/// </summary>
	public static void SetCurrent(string strId, int x, int y, int z)
	{
		s_strIdCurrent = strId;
		xCurrent = x;
		yCurrent = y;
		zCurrent = z;

		StoreEnsure(strId);
	}

	/// <summary>
	/// Without MPlayer.instance, no store is created and null is returned.
	/// </summary>
	private static Store StoreEnsure(string strId)
		{
		if (MPlayer.instance != null)
			{
			Store store;
			if (!MPlayer.instance.stores.TryGetValue(strId, out store))
				{
				store = new Store(strId);
				MPlayer.instance.stores[strId] = store;
				}
			return store;
			}

		return null;
		}

	private static Store StoreFind(string strId)
		{
		Store store;
		if (MPlayer.instance != null &&
			MPlayer.instance.stores.TryGetValue(strId, out store))
			{
			return store;
			}

		return null;
		}

	public static void AddStockItem(string strStore, MItem item, int nQty, int meat)
		{
		var store = StoreEnsure(strStore);
		if (store == null)
			{
			return;
			}

		store.AddStockItem(item, nQty, meat);
		}

	public static void RemoveItem(string strStore, string strItem, int nQty)
		{
		var store = StoreFind(strStore);
		if (store == null)
			{
			return;
			}

		store.RemoveItem(strItem, nQty);
		}

	/// <summary>
	/// Returns the quantity of the first entry whose id matches, or 0 when the store or the item is
	/// missing.
	/// </summary>
	public static int CItem(string strStore, string strItem)
		{
		var store = StoreFind(strStore);
		if (store == null)
			{
			return 0;
			}

		foreach (var itemCur in store.items.Values)
			{
			if (itemCur.id == strItem)
				{
				return itemCur.quantity;
				}
			}

		return 0;
		}

	public Dictionary<int, MItem> items = new Dictionary<int, MItem>();

	public static Store current
	{
		get
		{
			Store storeCur;
			if (!string.IsNullOrEmpty(s_strIdCurrent) &&
				MPlayer.instance.stores.TryGetValue(s_strIdCurrent, out storeCur))
				{
				return storeCur;
				}

			return null;
		}
	}

	public Store(string strId)
	{
		id = strId;
	}

	/// <summary>
	/// Stores the item as given under its existing invid, without cloning or merging.
	/// </summary>
	public void AddItemLoading(MItem item)
	{
		items[item.invid] = item;
	}

	public void AddItem(MItem item, int nQty = 1, int meat = -1)
	{
		AddItemInternal(item, nQty, meat, false);
	}

	public void AddStockItem(MItem item, int nQty = 1, int meat = -1)
	{
		AddItemInternal(item, nQty, meat, true);
	}

	private void AddItemInternal(MItem item, int nQty, int meat, bool fIsStock)
	{
		// A stackable item adds nQty to the first entry with the same id, so 3 potions plus 2
		// gives 5. No clone is made in that case.
		if (item.isStackable)
		{
			string	strId = item.id;

			// Find the first matching item ID and add to it its quantity.
			foreach (var itemCurrent in items.Values)
			{
				if (itemCurrent.id == strId)
				{
					int	cQtyCur = itemCurrent.quantity;

					if (cQtyCur >= 0)
					{
						itemCurrent.quantity = cQtyCur + nQty;
					}
					return;
				}
			}
		}

		// Place the item with its own inv ID slot.
		var itemNew = item.Clone();
		itemNew.isStoreStock = fIsStock;

		int invidNew = itemNew.invid;
		// An invid of 0 counts as unassigned, so a fresh one is taken from MItem.invidNew.
		if (invidNew == 0)
		{
			invidNew = MItem.invidNew;
			itemNew.invid = invidNew;
		}

		itemNew.quantity = nQty;
		itemNew.isNew = false;
		// A negative meat, such as the default -1, keeps the clone's existing buyValue.
		if( meat >= 0 )
			{
			itemNew.buyValue = meat;
			}
		items[invidNew] = itemNew;

		itemNew.OnAcquireStore();
	}

	public void RemoveItem(int invid, int nQty)
	{
		MItem itemRemove;
		if (!items.TryGetValue(invid, out itemRemove) || itemRemove == null)
		{
			return;
		}

		int cQty = itemRemove.quantity;
		if (cQty < 0)
			{
			return;
			}

		// A negative nQty means remove everything. For example, quantity 5 minus 3 leaves 2, while
		// removing 5 or 7 deletes the entry.
		if (nQty < 0 || cQty <= nQty)
			{
			// All of or more than the existing.
			items.Remove(invid);
			return;
			}

		itemRemove.quantity = cQty - nQty;
	}

	public void RemoveAllOfItem(int invid)
	{
		RemoveItem(invid, -1);
	}

	/// <summary>
	/// Acts only on the first entry with the matching id.
	/// </summary>
	public void RemoveItem(string strId, int nQty)
	{
		int	invidRemove = 0;

		foreach (var item in items.Values)
		{
			if (item.id == strId)
			{
				int	cQty = item.quantity;
				if (cQty < 0)
				{
					return;
				}

				if (nQty >= 0 && cQty > nQty)
				{
					item.quantity = cQty - nQty;
					return;
				}

				invidRemove = item.invid;
				break;
			}
		}

		if (invidRemove != 0)
		{
			items.Remove(invidRemove);
		}
	}

	public void RemoveAllOfItem(string strId)
	{
		RemoveItem(strId, -1);
	}

	/// <summary>
	/// Removes every entry that is neither store stock nor important. Keys are collected first
	/// because removing from a Dictionary while enumerating it throws.
	/// </summary>
	public void CleanUpStock()
	{
		List<int>	listRemove = null;

		foreach (var kv in items)
		{
			if (kv.Value.isStoreStock)	//	not player inventory
			{
				continue;
			}

			if (kv.Value.isImportant)
			{
				continue;
			}

			if (listRemove == null)
			{
				listRemove = new List<int>();
			}
			listRemove.Add(kv.Key);
		}

		if (listRemove != null)
		{
			foreach (var itemToRemove in listRemove)
				{
				RemoveAllOfItem(itemToRemove);
				}
		}
	}
}
