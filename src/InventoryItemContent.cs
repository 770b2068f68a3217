/*
 * Draws one inventory entry from an MItem: its name, icon, quantity, an equipped marker and a
 * selection highlight. UpdateItem refreshes all of these at once. The owning row can also update
 * the quantity, sprite and highlight on their own.
 */
using UnityEngine;
using UnityEngine.UI;

// we instantiate many of these InventoryItemContent objects. They represent an "item" in the inventory.
public class InventoryItemContent : MonoBehaviour
{
	public Image                icon;
	public Text                 title;
	public Image                highlightImage;
	public Color                highlightColor      = Color.gray;
	public Color                unhighlightColor    = Color.clear;
	public Text                 quantityText;
	public Link                 tooltipLink;
	public GameObject           equippedIndicator;
	public GameObject           selectedObject;

	public int                  invid;

	int m_c;
	bool m_fIsNew;
	bool m_fEquipped;

	public void UpdateItem(MItem item)
	{
		if (item != null)
			invid = item.invid;
		else
			invid = 0;

		string name;
		if (item != null)
		{
			name = Madlib.Str(item.name);
			title.text = name;
			if (tooltipLink != null)
				tooltipLink.href = "literal:" + name;
		}
		else
		{
			title.text = null;
			if (tooltipLink != null)
				tooltipLink.href = null;
		}

		if (equippedIndicator != null)
		{
			bool isEquipped = false;
			// An item counts as equipped when its invid appears among the values of the player's
			// gear. The gear is not searched when invid is 0, which stands for no item.
			if (invid != 0)
			{
				foreach (int invidOther in MPlayer.instance.gear.Values)
				{
					if (invid == invidOther)
					{
						isEquipped = true;
						break;
					}
				}
			}
			equipped = isEquipped;
		}

		UpdateSprite(item);
		UpdateQuantity(item);

		// In the NoNames style the title is hidden and the name can be reached only through the
		// tooltip link, whose href was set above.
		var fNoNames = Inventory.style == Inventory.Style.NoNames;
		title.gameObject.SetActive(!fNoNames);
		if (tooltipLink != null)
			tooltipLink.gameObject.SetActive(fNoNames);
	}

	public void UpdateQuantity(MItem item)
	{
		if (item != null)
			quantity = item.quantity;
		else
			quantity = 1;
	}

	public void UpdateSprite(MItem item)
	{
		if (item != null)
			sprite = SpriteLoader.SpriteDontCareForName(item.GetString("icon", null));
		else
			sprite = null;
	}

	public void SetSelected(bool fSelected)
	{
		if (highlightImage != null)
			highlightImage.color = fSelected ? highlightColor : unhighlightColor;
		if (selectedObject != null)
			selectedObject.SetActive(fSelected);
	}

	public Sprite sprite
	{
		get { return icon.sprite; }
		set { icon.sprite = value; }
	}

	public int quantity
	{
		get { return m_c; }
		set {
			m_c = value;
			if (quantityText != null)
			{
				// A count of 1 hides the number and any other value is shown, so 3 displays "3"
				// and 0 displays "0".
				if (m_c == 1)
				{
					quantityText.gameObject.SetActive(false);
				}
				else
				{
					quantityText.gameObject.SetActive(true);
					quantityText.text = m_c.ToString();
				}
			}
		}
	}

	public bool isNew
	{
		get { return m_fIsNew; }
		set { m_fIsNew = value; }
	}

	public string text
	{
		get { return title.text; }
	}

	public bool equipped
	{
		get { return m_fEquipped; }
		set
		{
			m_fEquipped = value;
			if (equippedIndicator != null)
				equippedIndicator.SetActive(m_fEquipped);
		}
	}
}
