/*
 * Runs a shop screen that shows the player's sellable items and the store's stock as two scrolling
 * lists, and lets the user select, sort, buy and sell. PopulateLists only records a request.
 * LateUpdate then rebuilds sorted ItemRec lists from the player and store inventories and creates
 * row views over several frames, reusing pooled rows from Nsi and FreeItem. Row content is created
 * only once a row scrolls into view. Selection events reach HandleSelectItem, which fills the
 * detail panel and the transact button. HandleBuySell changes both inventories and then queues a
 * rebuild that reselects the same item or the same list position.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public partial class NpcStore : MonoBehaviour {
	/// <summary>
	/// Start parses each sort toggle's name against these names, ignoring case. Max, or any other
	/// value, falls to the Meat ordering through the default case in SortItems.
	/// </summary>
	public enum SortOrder {
		Name,
		Meat,
		New,

		Max,
	};

	/// <summary>
	/// The chosen sort order for each list is saved under these keys through MPermaflags and read
	/// back in Start.
	/// </summary>
	private const string KEY_STORE_PLAYER_SORT_ORDER = "__store_player_sort_order__";
	private const string KEY_STORE_STOCK_SORT_ORDER = "__store_stock_sort_order__";

	public NpcStoreItem itemPrefab;
	public NpcStoreItemContent itemContentPrefab;

	public Transform playerItemParent;
	public Transform storeItemParent;

	public Button transactButton;
	public Text transactButtonText;
	public Text transactButtonMeatText;
	public Text transactTitleText;
	public Text yourMeatText;
	public Transform focusedItemParent;
	public Text focusedItemTextTemplate;

	public ToggleGroup playerSortGroup;
	public ToggleGroup storeSortGroup;

	public GameObject playerSortControlLegend;
	public GameObject storeSortControlLegend;
	public Transform selectedItemControlLegend;

	public delegate void OnClose();
	public event OnClose onClose;

	public string
		sellText = "SELL FOR",
		buyText = "BUY FOR",
		sellTitle = "SELL",
		buyTitle = "BUY";

	public GameObject[] loadingObjects;
	public GameObject[] loadedObjects;

	/// <summary>
	/// Upper bound for the number of rows created per loading frame. The actual per-frame count
	/// grows by one each loading frame until it reaches this value.
	/// </summary>
	public int maxItemLoadEachFrame = 1;

	public int rebuildAtLoadCount;

	/// <summary>
	/// Pool of inactive rows. FreeItem fills it and Nsi takes from it.
	/// </summary>
	private List<NpcStoreItem> m_aryNsiCache = new List<NpcStoreItem>();
	/// <summary>
	/// Maps each inventory id to its record, so a row survives a rebuild as long as its item still
	/// exists. The two lists below hold the same records in sorted order and are rebuilt on every
	/// recheck.
	/// </summary>
	private Dictionary<int, ItemRec> m_mpInvidIrPlayer = new Dictionary<int, ItemRec>();
	private Dictionary<int, ItemRec> m_mpInvidIrStore = new Dictionary<int, ItemRec>();

	private List<ItemRec> m_aryIrPlayer = new List<ItemRec>();
	private List<ItemRec> m_aryIrStore = new List<ItemRec>();

	private ScrollRect m_scrollPlayer;
	private ScrollRect m_scrollStore;

	private SortOrder m_sortPlayerCur = SortOrder.Name;
	private SortOrder m_sortStoreCur = SortOrder.Name;

	/// <summary>
	/// Set whenever rows were added, removed or reordered. The next Update then scrolls to the
	/// selection and creates content for visible rows.
	/// </summary>
	private bool m_fPopulateItemsAndJumpToSelected;

	/// <summary>
	/// Pending reselect request: an inventory id to match first, then a list index as fallback.
	/// PopulateLists sets it and LateUpdate consumes it.
	/// </summary>
	private bool m_fRecheckItems;
	private int m_invidSelect;
	private int m_iNsiSelect;
	private bool m_fSelectInStore;

	/// <summary>
	/// Because this is a struct, a copy whose nsi has been set must be written back to both the
	/// list and the dictionary, as LateUpdate does.
	/// </summary>
	private struct ItemRec {
		public MItem item;
		public int timestamp;
		public string title;
		public int meat;

		public NpcStoreItem nsi;
	}

	/// <summary>
	/// Kept static so the static MeatDiscount can read it. Start sets it as a whole-number
	/// percentage.
	/// </summary>
	private static int s_storeDiscount = 0;

	private bool m_fLoadingItems;
	private int m_cItemLoadEachFrame;
	/// <summary>
	/// Control legend group captured in Start. Update ignores input while a different group is
	/// active.
	/// </summary>
	private int m_ctrlgrp;
	/// <summary>
	/// True only while LateUpdate makes its own selection, so HandleSelectItem does not play the
	/// select sound.
	/// </summary>
	private bool m_fAutoSelect;

	private void Awake() {
		// The event is static, so OnDestroy must remove this handler or the event would keep
		// calling into a destroyed screen.
		NpcStoreItem.onItemSelected += HandleSelectItem;

		focusedItemTextTemplate.gameObject.SetActive(false);
		// The hidden template is moved out of focusedItemParent, because HandleSelectItem destroys
		// every child of that parent.
		focusedItemTextTemplate.transform.SetParent(transform, false);
	}

	private void OnDestroy() {
		NpcStoreItem.onItemSelected -= HandleSelectItem;
	}

	private void Start() {
		m_ctrlgrp = ControlLegend.activeGroup;

		// Cache instantaneously used settings that would be awkward/error-prone to fetch during PopulateLists().
		s_storeDiscount = MPlayer.instance.GetInt("storepricereduction", 0);

		// Stored ints are cast back without a range check. An out-of-range value sorts like Meat.
		m_sortPlayerCur = (SortOrder)MPermaflags.GetInt(KEY_STORE_PLAYER_SORT_ORDER);
		m_sortStoreCur = (SortOrder)MPermaflags.GetInt(KEY_STORE_STOCK_SORT_ORDER);

		foreach (Toggle tgl in playerSortGroup.GetComponentsInChildren<Toggle>()) {
			// Enum.Parse throws if a toggle's name is not a SortOrder name. Each iteration gets
			// its own order variable, so each listener keeps its own value.
			SortOrder order = (SortOrder)Enum.Parse(typeof(SortOrder), tgl.name, true);
			tgl.isOn = (order == m_sortPlayerCur);
			tgl.onValueChanged.AddListener(delegate(bool f) {
				// A toggle group also reports false for the toggle being switched off, so only the
				// newly enabled toggle re-sorts.
				if (f) {
					HandleSortPlayer(order);
				}
			});
		}

		foreach (Toggle tgl in storeSortGroup.GetComponentsInChildren<Toggle>()) {
			SortOrder order = (SortOrder)Enum.Parse(typeof(SortOrder), tgl.name, true);
			tgl.isOn = (order == m_sortStoreCur);
			tgl.onValueChanged.AddListener(delegate(bool f) {
				if (f) {
					HandleSortStore(order);
				}
			});
		}

		m_scrollPlayer = playerItemParent.GetComponentInParent<ScrollRect>();
		if (m_scrollPlayer != null) {
			m_scrollPlayer.onValueChanged.AddListener(OnScrollPlayerItemList);
		}
		m_scrollStore = storeItemParent.GetComponentInParent<ScrollRect>();
		if (m_scrollStore != null) {
			m_scrollStore.onValueChanged.AddListener(OnScrollStoreItemList);
		}

		// Selection is static, so any leftover selection is cleared. PopulateLists then only
		// queues the first build, and HandleSelectItem(null) puts the detail panel into its empty
		// state.
		NpcStoreItem.DeselectAll();
		PopulateLists();

		HandleSelectItem(null);

		UpdateMeat();
	}

	private void UpdateMeat() {
		if (yourMeatText != null) {
			yourMeatText.text = MPlayer.instance.meat.ToString();
		}
		TopBar.RequestUpdate();
	}

	/// <summary>
	/// Rounds the discount up and never returns less than zero. At 10%, a base of 150 gives
	/// (1500+99)/100 = 15 off, so 135; a base of 5 gives 1 off, so 4. A percentage above 100
	/// returns 0.
	/// </summary>
	public static int MeatDiscount(int meatBase) {
		int nDiscount = (meatBase * s_storeDiscount + 99) / 100;
		if (nDiscount > meatBase) {
			return 0;
		}
		return meatBase - nDiscount;
	}

	/// <summary>
	/// Takes the most recently pooled row, or instantiates a new one. Passing false to SetParent
	/// lets the list layout place the row.
	/// </summary>
	private NpcStoreItem Nsi(MItem item, bool fIsStore) {
		NpcStoreItem nsi;
		if (m_aryNsiCache.Count > 0) {
			nsi = m_aryNsiCache[m_aryNsiCache.Count - 1];
			m_aryNsiCache.RemoveAt(m_aryNsiCache.Count - 1);
			nsi.gameObject.SetActive(true);
		} else {
			nsi = Instantiate(itemPrefab);
		}
		nsi.isStoreItem = fIsStore;

		nsi.item = item;

		if (fIsStore) {
			nsi.transform.SetParent(storeItemParent, false);
		} else {
			nsi.transform.SetParent(playerItemParent, false);
		}

		return nsi;
	}

	private void FreeItem(NpcStoreItem nsi) {
		// Without this, the static selection would keep pointing at a row that has gone back to
		// the pool.
		if (nsi.isSelected) {
			NpcStoreItem.DeselectAll();
		}

		nsi.gameObject.SetActive(false);
		nsi.item = null;
		nsi.isEquipped = false;

		// Reparenting to this object takes the row out of the list layout and out of the sibling
		// indexes that LateUpdate assigns.
		nsi.transform.SetParent(this.transform, false);

		m_aryNsiCache.Add(nsi);
	}

	/// <summary>
	/// Defers all work to LateUpdate. An inventory id of 0 means no id target, and an index of -1
	/// means no index fallback.
	/// </summary>
	void PopulateLists(int invidSelect = 0, int iNsiSelect = -1, bool fSelectInStore = false) {
		m_fRecheckItems = true;
		m_invidSelect = invidSelect;
		m_iNsiSelect = iNsiSelect;
		m_fSelectInStore = fSelectInStore;
	}

	private void Update() {
		// While rows are still loading, or another control group owns input, the row legend is
		// hidden and all input is skipped.
		if (m_fLoadingItems || m_ctrlgrp != ControlLegend.activeGroup) {
			if (selectedItemControlLegend != null) {
				selectedItemControlLegend.gameObject.SetActive(false);
			}
			return;
		}
		if (ClockExtensions.IsPaused(Clock.Dialog)) {
			return;
		}
		if (Controls.ui.GetKeyDown(Key.Menus_CloseMenu)) {
			Close();
			return;
		}
		// Falls back to the first store row, then to the first player row.
		if (NpcStoreItem.selected == null) {
			FTrySelectDefaultItem();
		}
		if (m_fPopulateItemsAndJumpToSelected) {
			m_fPopulateItemsAndJumpToSelected = false;
			EnsureVisibleInScrollArea(NpcStoreItem.selected);
			PopulateVisibleItemsPlayer();
			PopulateVisibleItemsStore();
		}

		if (Controls.ui.GetKeyDown(Key.UI_Up)) {
			NpcStoreItem.Navigate(NavDirection.Up);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Down)) {
			NpcStoreItem.Navigate(NavDirection.Down);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Right)) {
			NpcStoreItem.Navigate(NavDirection.Right);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Left)) {
			NpcStoreItem.Navigate(NavDirection.Left);
		}

		if (Controls.ui.GetKeyDown(Key.UI_Confirm)) {
			HandleBuySell();
		}

		// Secondary action moves the selected row's list to the next sort toggle, wrapping around.
		// With toggles Name, Meat, New and Meat on, New becomes on; with New on, the loop ends
		// with no next toggle, so Name becomes on. Setting isOn runs the listener, which re-sorts
		// synchronously, so the default selection that follows picks the new first record.
		if (Controls.ui.GetKeyDown(Key.UI_SecondaryAction)) {
			NpcStoreItem nsi = NpcStoreItem.selected;
			if (nsi != null) {
				bool fStore = nsi.isStoreItem;
				ToggleGroup sortGroup = fStore ? storeSortGroup : playerSortGroup;
				if (sortGroup != null) {
					Toggle tglFirst = null;
					Toggle tglNext = null;
					bool fOnFirst = false;
					foreach (Toggle tgl in sortGroup.GetComponentsInChildren<Toggle>()) {
						if (fOnFirst) {
							tglNext = tgl;
							break;
						}
						if (tglFirst == null) {
							tglFirst = tgl;
						}
						if (tgl.isOn) {
							fOnFirst = true;
						}
					}
					if (tglNext == null) {
						tglNext = tglFirst;
					}
					if (tglNext != null && !tglNext.isOn) {
						tglNext.isOn = true;
						FTrySelectDefaultItem(fStore);
					}
				}
			}
		}

		// Places the legend at the left edge and vertical centre of the selected row. It is hidden
		// while that row is not fully visible in its scroll view.
		if (selectedItemControlLegend != null) {
			NpcStoreItem nsi = NpcStoreItem.selected;
			if (nsi != null) {
				RectTransform xfm = nsi.transform as RectTransform;
				if (nsi.isStoreItem && (m_scrollStore != null) && !m_scrollStore.FIsFullyVisible(xfm)) {
					selectedItemControlLegend.gameObject.SetActive(false);
					return;
				}
				if (!nsi.isStoreItem && (m_scrollPlayer != null) && !m_scrollPlayer.FIsFullyVisible(xfm)) {
					selectedItemControlLegend.gameObject.SetActive(false);
					return;
				}

				Rect rc = xfm.rect;
				selectedItemControlLegend.position = xfm.TransformPoint(new Vector3(rc.min.x, rc.center.y, 0f));
				selectedItemControlLegend.gameObject.SetActive(true);
			} else {
				selectedItemControlLegend.gameObject.SetActive(false);
			}
		}
	}

	private bool FTrySelectDefaultItem() {
		if (FTrySelectDefaultItem(true)) {
			return true;
		}

		return FTrySelectDefaultItem(false);
	}

	/// <summary>
	/// Returns false when the list is empty or its first row has not been created yet.
	/// </summary>
	private bool FTrySelectDefaultItem(bool fStore) {
		List<ItemRec> aryIr = fStore ? m_aryIrStore : m_aryIrPlayer;
		if (aryIr == null || aryIr.Count == 0) {
			return false;
		}

		NpcStoreItem nsi = aryIr[0].nsi;
		if (nsi == null) {
			return false;
		}

		NpcStoreItem.SetSelected(nsi);
		return true;
	}

	/// <summary>
	/// Works in two phases. On a recheck, records whose item is gone are freed, and the lists are
	/// rebuilt and sorted. While loading, missing rows are created a few per frame, and every
	/// existing row gets its quantity refreshed and its sibling index set to its list position.
	/// </summary>
	private void LateUpdate() {
		MPlayer player = MPlayer.instance;
		Store store = Store.current;

		if (m_fRecheckItems) {
			// Ids are collected first, because removing from the dictionary while enumerating its
			// Keys throws.
			List<int> aryInvidToRemove = null;
			foreach (int invid in m_mpInvidIrPlayer.Keys) {
				if (!player.items.ContainsKey(invid)) {
					if (aryInvidToRemove == null) {
						aryInvidToRemove = new List<int>();
					}
					aryInvidToRemove.Add(invid);
				}
			}
			if (aryInvidToRemove != null && aryInvidToRemove.Count > 0) {
				foreach (int invid in aryInvidToRemove) {
					ItemRec ir = m_mpInvidIrPlayer[invid];
					if (ir.nsi != null) {
						FreeItem(ir.nsi);
					}
					m_mpInvidIrPlayer.Remove(invid);
				}
				aryInvidToRemove.Clear();

				m_fPopulateItemsAndJumpToSelected = true;
			}
			m_aryIrPlayer.Clear();
			foreach (KeyValuePair<int, MItem> kvp in player.items) {
				int nMeat = kvp.Value.sellValue;
				// Only player items with a positive sell value are listed. A record already in the
				// dictionary keeps the meat and title it was created with.
				if (nMeat > 0) {
					ItemRec ir;
					if (!m_mpInvidIrPlayer.TryGetValue(kvp.Key, out ir)) {
						ir.item = kvp.Value;
						ir.meat = nMeat;
						ir.title = Madlib.Str(ir.item.name);
						ir.timestamp = ir.item.timestamp;

						ir.nsi = null;

						m_mpInvidIrPlayer[kvp.Key] = ir;

						m_fPopulateItemsAndJumpToSelected = true;
					}
					m_aryIrPlayer.Add(ir);
				}
			}

			SortPlayerItems();

			foreach (int invid in m_mpInvidIrStore.Keys) {
				if (!store.items.ContainsKey(invid)) {
					if (aryInvidToRemove == null) {
						aryInvidToRemove = new List<int>();
					}
					aryInvidToRemove.Add(invid);
				}
			}
			if (aryInvidToRemove != null && aryInvidToRemove.Count > 0) {
				foreach (int invid in aryInvidToRemove) {
					ItemRec ir = m_mpInvidIrStore[invid];
					if (ir.nsi != null) {
						FreeItem(ir.nsi);
					}
					m_mpInvidIrStore.Remove(invid);
				}
				aryInvidToRemove.Clear();

				m_fPopulateItemsAndJumpToSelected = true;
			}

			m_aryIrStore.Clear();
			// Store items are listed whatever their buy value is.
			foreach (KeyValuePair<int, MItem> kvp in store.items) {
				ItemRec ir;
				if (!m_mpInvidIrStore.TryGetValue(kvp.Key, out ir)) {
					ir.item = kvp.Value;
					ir.meat = kvp.Value.buyValue;
					ir.title = Madlib.Str(ir.item.name);
					ir.timestamp = ir.item.timestamp;

					ir.nsi = null;

					m_mpInvidIrStore[kvp.Key] = ir;

					m_fPopulateItemsAndJumpToSelected = true;
				}
				m_aryIrStore.Add(ir);
			}

			SortStoreItems();

			m_fLoadingItems = true;
		}

		NpcStoreItem nsiTarget = null;
		if (m_fLoadingItems) {
			int nItemLoad = 0;
			bool fContinue = false;
			if (m_cItemLoadEachFrame < maxItemLoadEachFrame) {
				++m_cItemLoadEachFrame;
			}
			// The row budget is limited both by the ramping count and by one more than the rows
			// already present in both lists. On the first frame this is min(1, 1+0) = 1. If the
			// maximum allows, the next frame gives min(2, 1+1) = 2.
			int nItemMax = Mathf.Min(m_cItemLoadEachFrame, 1 + storeItemParent.childCount + playerItemParent.childCount);
			// The store list is filled before the player list, and a break leaves later records
			// for the following frames.
			for (int i = 0; i < m_aryIrStore.Count; ++i) {
				ItemRec ir = m_aryIrStore[i];
				if (ir.nsi == null) {
					if (nItemLoad >= nItemMax) {
						fContinue = true;
						break;
					}
					++nItemLoad;
					ir.nsi = Nsi(ir.item, true);
					m_aryIrStore[i] = ir;
					// The record is a struct copy, so the new row is written back to both
					// collections.
					m_mpInvidIrStore[ir.item.invid] = ir;
				}
				ir.nsi.RefreshQuantity();

				ir.nsi.transform.SetSiblingIndex(i);

				if (m_fRecheckItems && m_fSelectInStore && (ir.item.invid == m_invidSelect)) {
					nsiTarget = ir.nsi;
				}
			}
			for (int i = 0; i < m_aryIrPlayer.Count; ++i) {
				ItemRec ir = m_aryIrPlayer[i];
				if (ir.nsi == null) {
					if (nItemLoad >= nItemMax) {
						fContinue = true;
						break;
					}
					++nItemLoad;
					ir.nsi = Nsi(ir.item, false);
					ir.nsi.isEquipped = player.gear.ContainsValue(ir.item.invid);
					m_aryIrPlayer[i] = ir;
					m_mpInvidIrPlayer[ir.item.invid] = ir;
				}
				ir.nsi.RefreshQuantity();

				ir.nsi.transform.SetSiblingIndex(i);

				if (m_fRecheckItems && !m_fSelectInStore && (ir.item.invid == m_invidSelect)) {
					nsiTarget = ir.nsi;
				}
			}

			// Loading ends only after a pass that found no missing rows. If rows were created on
			// that pass, visible content is populated next Update.
			if (!fContinue) {
				m_fLoadingItems = false;
				if (nItemLoad > 0) {
					m_fPopulateItemsAndJumpToSelected = true;
				}
			}
		}

		foreach (GameObject go in loadingObjects) {
			go.SetActive(m_fLoadingItems);
		}
		foreach (GameObject go in loadedObjects) {
			go.SetActive(!m_fLoadingItems);
		}

		if (m_fRecheckItems) {
			// If no row matched the id, the fallback index is clamped to the shortened list. For
			// example, selling the last of 5 rows at index 4 leaves 4 rows, so index 3 is
			// selected. A row that is not created yet gives null, which clears the selection.
			if (nsiTarget == null && m_iNsiSelect >= 0) {
				if (m_fSelectInStore) {
					m_iNsiSelect = Mathf.Min(m_aryIrStore.Count - 1, m_iNsiSelect);
				} else {
					m_iNsiSelect = Mathf.Min(m_aryIrPlayer.Count - 1, m_iNsiSelect);
				}
				if (m_iNsiSelect >= 0) {
					if (m_fSelectInStore) {
						nsiTarget = m_aryIrStore[m_iNsiSelect].nsi;
					} else {
						nsiTarget = m_aryIrPlayer[m_iNsiSelect].nsi;
					}
				}
			}

			m_iNsiSelect = -1;
			m_invidSelect = 0;
			m_fAutoSelect = true;
			if (nsiTarget != null) {
				nsiTarget.Select();
			} else {
				HandleSelectItem(null);
			}
			m_fAutoSelect = false;
		}
		m_fRecheckItems = false;
	}

	private void OnScrollPlayerItemList(Vector2 vec) {
		PopulateVisibleItemsPlayer();
	}

	private void OnScrollStoreItemList(Vector2 vec) {
		PopulateVisibleItemsStore();
	}

	private void PopulateVisibleItemsPlayer() {
		PopulateVisibleItems(m_scrollPlayer, playerItemParent, m_mpInvidIrPlayer);
	}

	private void PopulateVisibleItemsStore() {
		PopulateVisibleItems(m_scrollStore, storeItemParent, m_mpInvidIrStore);
	}

	/// <summary>
	/// Creates content for each row that is at least partly visible and has none yet. Rows that
	/// already have a child or content are skipped, and content is never removed here.
	/// </summary>
	private void PopulateVisibleItems(ScrollRect scroll, Transform xfmParent, Dictionary<int, ItemRec> mpInvidIr) {
		for (int i = 0, c = xfmParent.childCount; i < c; ++i) {
			RectTransform xfm = xfmParent.GetChild(i) as RectTransform;
			if (xfm == null) {
				continue;
			}
			if (xfm.childCount > 0) {
				continue;
			}
			if ((scroll != null) && !scroll.FIsPartlyVisible(xfm)) {
				continue;
			}

			NpcStoreItem nsi = xfm.GetComponent<NpcStoreItem>();
			if (nsi.content != null) {
				continue;
			}

			NpcStoreItemContent content = Instantiate(itemContentPrefab);
			content.transform.SetParent(xfm, false);
			nsi.content = content;
		}
	}

	/// <summary>
	/// Sorts only the records. The loading pass applies the new order to the rows, which is why the
	/// sort handlers also set m_fLoadingItems.
	/// </summary>
	private void SortPlayerItems() {
		SortItems(m_aryIrPlayer, playerItemParent, m_sortPlayerCur);
		m_fPopulateItemsAndJumpToSelected = true;
	}

	private void SortStoreItems() {
		SortItems(m_aryIrStore, storeItemParent, m_sortStoreCur);
		m_fPopulateItemsAndJumpToSelected = true;
	}

	/// <summary>
	/// Comparisons use subtraction. Name sorts alphabetically, with newer (larger timestamp) first
	/// on ties. Meat puts the highest value first, then sorts by name, then older first. New puts
	/// the newest first.
	/// </summary>
	private void SortItems(List<ItemRec> aryIr, Transform xfmParent, SortOrder sort) {
		switch (sort) {
		case SortOrder.Name:
			aryIr.Sort(delegate (ItemRec ir0, ItemRec ir1) {
				int n = MItem.NCmpAlphaSort(ir0.title, ir1.title);
				if (n != 0) {
					return n;
				}
				return (ir1.timestamp - ir0.timestamp);
			});
			break;
		default:
		case SortOrder.Meat:
			aryIr.Sort(delegate (ItemRec ir0, ItemRec ir1) {
				int n = ir1.meat - ir0.meat;
				if (n != 0) {
					return n;
				}
				n = MItem.NCmpAlphaSort(ir0.title, ir1.title);
				if (n != 0) {
					return n;
				}
				return ir0.timestamp - ir1.timestamp;
			});
			break;
		case SortOrder.New:
			aryIr.Sort((ItemRec ir0, ItemRec ir1) => (ir1.timestamp - ir0.timestamp));
			break;
		}
	}

	/// <summary>
	/// Clears the previous description lines. With no item, it shows the buy title, hides the
	/// transact button and disables both sort legends. Otherwise it builds the description, sets
	/// the button's text and price, and enables only the sort legend of the selected row's list.
	/// </summary>
	void HandleSelectItem(NpcStoreItem nsi) {
		for (int i = focusedItemParent.childCount - 1; i >= 0; --i) {
			Destroy(focusedItemParent.GetChild(i).gameObject);
		}
		if ((nsi == null) || (nsi.item == null)) {
			transactTitleText.text = buyTitle;
			transactButton.gameObject.SetActive(false);
			if (playerSortControlLegend != null) {
				ControlLegend clg = playerSortControlLegend.GetComponent<ControlLegend>();
				if (clg != null) {
					clg.enableSelf = false;
				} else {
					playerSortControlLegend.SetActive(false);
				}
			}
			if (storeSortControlLegend != null) {
				ControlLegend clg = storeSortControlLegend.GetComponent<ControlLegend>();
				if (clg != null) {
					clg.enableSelf = false;
				} else {
					storeSortControlLegend.SetActive(false);
				}
			}
		} else {
			if (!m_fAutoSelect) {
				UISound.BUTTON_SELECT.Play();
			}

			// The description script is told whether this is a buy or a sell. Its say commands
			// come back through DescItemScriptCallback.
			ScriptContext.RunScriptDesc("ui_descitem", nsi.isStoreItem ? "buy" : "sell", DescItemScriptCallback, "item", nsi.item);

			ScrollRect scroll = focusedItemParent.GetComponentInParent<ScrollRect>();
			if (scroll != null) {
				scroll.normalizedPosition = Vector2.up;
			}

			string strBuyText = (nsi.isStoreItem ? buyText : sellText);

			transactButtonText.text = strBuyText;
			transactButtonMeatText.text = nsi.meat.ToString();

			string strTransactTitleText = (nsi.isStoreItem ? buyTitle : sellTitle);
			transactTitleText.text = strTransactTitleText;

			transactButton.gameObject.SetActive(true);
			// Buying is disabled when the price exceeds the player's current meat. Selling is
			// always allowed.
			if (nsi.isStoreItem && (nsi.meat > MPlayer.instance.meat)) {
				transactButton.interactable = false;
			} else {
				transactButton.interactable = true;
			}
			if (playerSortControlLegend != null) {
				ControlLegend clg = playerSortControlLegend.GetComponent<ControlLegend>();
				if (clg != null) {
					clg.enableSelf = !nsi.isStoreItem;
				} else {
					playerSortControlLegend.SetActive(!nsi.isStoreItem);
				}
			}
			if (storeSortControlLegend != null) {
				ControlLegend clg = storeSortControlLegend.GetComponent<ControlLegend>();
				if (clg != null) {
					clg.enableSelf = nsi.isStoreItem;
				} else {
					storeSortControlLegend.SetActive(nsi.isStoreItem);
				}
			}

			EnsureVisibleInScrollArea(nsi);
		}
	}

	/// <summary>
	/// Turns each say-type command into a text line cloned from the template, aligned left, right
	/// or centre. It returns true for commands it handled and false for all others.
	/// </summary>
	private bool DescItemScriptCallback(MEvalContext ectx, MCommand cmd) {
		switch (cmd.op) {
		case MCommand.Op.SAY:
		case MCommand.Op.LEFTSAY:
		case MCommand.Op.SAYLEFT: {
				Text text = Instantiate(focusedItemTextTemplate);
				text.alignment = TextAnchor.LowerLeft;
				text.text = cmd.StrArgSay();
				text.transform.SetParent(focusedItemParent, false);
				text.gameObject.SetActive(true);
				break;
			}
		case MCommand.Op.RIGHTSAY:
		case MCommand.Op.SAYRIGHT: {
				Text text = Instantiate(focusedItemTextTemplate);
				text.alignment = TextAnchor.LowerRight;
				text.text = cmd.StrArgSay();
				text.transform.SetParent(focusedItemParent, false);
				text.gameObject.SetActive(true);
				break;
			}
		case MCommand.Op.SAYCENTER:
		case MCommand.Op.SAYCENTERED: {
				Text text = Instantiate(focusedItemTextTemplate);
				text.alignment = TextAnchor.LowerCenter;
				text.text = cmd.StrArgSay();
				text.transform.SetParent(focusedItemParent, false);
				text.gameObject.SetActive(true);
				break;
			}
		default:
			return false;
		}
		return true;
	}

	private void EnsureVisibleInScrollArea(NpcStoreItem nsi) {
		if (nsi == null) {
			return;
		}
		ScrollRect scroll = nsi.GetComponentInParent<ScrollRect>();
		if (scroll == null) {
			return;
		}

		scroll.JumpTo(nsi.transform as RectTransform);
	}

	/// <summary>
	/// A store item is reselected only when its quantity is negative or above 1, so a quantity of 3
	/// keeps the selection after buying and a quantity of 1 does not. A sale always reselects,
	/// first by id and then by the row's sibling index, which the loading pass keeps equal to its
	/// list index.
	/// </summary>
	public void HandleBuySell() {
		NpcStoreItem nsi = NpcStoreItem.selected;
		if (nsi == null) {
			return;
		}

		int invid = nsi.item.invid;
		int iNsi = -1;
		bool fStore = nsi.isStoreItem;
		bool fReselect = (nsi.item.quantity < 0 || nsi.item.quantity > 1);

		if (fStore) {
			// If subtracting the meat fails, a dialog opens and nothing is bought.
			if (!MPlayer.instance.FTrySubtractMeat(nsi.meat)) {
				GameStateMachine.Push(new ConfirmState("Not enough Meat", "You don't have enough Meat to buy that.", "Dang", null, null));
				return;
			}
			UISound.STORE_BUY_ITEM.Play();
			Store.current.RemoveItem(nsi.item.invid, 1);
			MPlayer.instance.AddItem(nsi.item.Clone(), 1, TFN.Nil);
		} else {
			Transform xfm = nsi.transform;
			iNsi = xfm.GetSiblingIndex();
			fReselect = true;

			if (nsi.isEquipped) {
				// For an equipped item, the sale and the rebuild happen only inside the confirm
				// callback. The early return keeps PostBuySell from running before the user
				// answers.
				GameStateMachine.Push(new ConfirmState("Really sell this?", "This item is currently equipped. Are you sure you want to sell it?", "Yes", "No", delegate (bool fConfirm) {
					if (fConfirm) {
						SellItem(nsi);
						PostBuySell(invid, iNsi, fStore, fReselect);
					}
				}));
				return;
			}
			SellItem(nsi);
		}
		PostBuySell(invid, iNsi, fStore, fReselect);
	}

	/// <summary>
	/// Queues a rebuild, with or without a reselect target, and refreshes the meat display.
	/// </summary>
	private void PostBuySell(int invid, int iNsi, bool fStore, bool fReselect) {
		if (fReselect) {
			PopulateLists(invid, iNsi, fStore);
		} else {
			PopulateLists();
		}
		UpdateMeat();
	}

	/// <summary>
	/// Removes the item from the player, pays its listed meat, and puts a clone into the store's
	/// stock.
	/// </summary>
	private void SellItem(NpcStoreItem nsi) {
		UISound.STORE_SELL_ITEM.Play();
		MPlayer.instance.RemoveItem(nsi.item.invid);
		MPlayer.instance.AddMeat(nsi.meat);
		Store.current.AddItem(nsi.item.Clone());
	}

	public void Close() {
		if (onClose != null) {
			onClose();
		}
	}

	/// <summary>
	/// Saves the choice, re-sorts the records, and sets loading so the next LateUpdate reorders the
	/// rows.
	/// </summary>
	private void HandleSortPlayer(SortOrder order) {
		UISound.BUTTON_SELECT.Play();
		m_sortPlayerCur = order;
		MPermaflags.SetInt(KEY_STORE_PLAYER_SORT_ORDER, (int)order);

		m_fLoadingItems = true;
		SortPlayerItems();
	}

	private void HandleSortStore(SortOrder order) {
		UISound.BUTTON_SELECT.Play();
		m_sortStoreCur = order;
		MPermaflags.SetInt(KEY_STORE_STOCK_SORT_ORDER, (int)order);

		m_fLoadingItems = true;
		SortStoreItems();
	}
}
