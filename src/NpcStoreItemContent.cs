using UnityEngine;
using UnityEngine.UI;

// The widgets of one NpcStore row. NpcStore makes one only when its row scrolls into view.
public class NpcStoreItemContent : MonoBehaviour
{
	public Image                icon;
	public Text                 title;
	public Text                 meatText;
	public Text                 quantityText;
	public GameObject           equippedIndicator;
	public GameObject           selectedObject;

	public void UpdateItem(MItem item, int meat, bool fEquipped)
	{
		title.text = item != null ? (string)Madlib.Str(item.name) : null;
		if (icon != null)
			icon.sprite = item != null ? SpriteLoader.SpriteDontCareForName(item.GetString("icon", null)) : null;
		if (meatText != null)
			meatText.text = meat.ToString();
		if (equippedIndicator != null)
			equippedIndicator.SetActive(fEquipped);
		UpdateQuantity(item);
	}

	public void UpdateQuantity(MItem item)
	{
		if (quantityText == null)
			return;
		// A count of 1 shows no number, as in the inventory.
		int c = item != null ? item.quantity : 1;
		quantityText.gameObject.SetActive(c != 1);
		quantityText.text = c.ToString();
	}

	public void SetSelected(bool fSelected)
	{
		if (selectedObject != null)
			selectedObject.SetActive(fSelected);
	}
}
