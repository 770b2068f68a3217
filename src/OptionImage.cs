using UnityEngine;
using UnityEngine.UI;
using Rewired;

public class OptionImage : MonoBehaviour
{
  public Image image;  // required
  public RectTransform contentParent; // the rectangle in which icons appear
  public bool rightSide;      // presentations should be on right side of button (if they have one)

  LayoutElement m_layout;

  public Sprite sprite {
    get
    {
      return image.sprite;
    }
    set
    {
      // Preferred size follows the sprite's pixel rect, so the layout sizes the option to its
      // image; a null sprite gets a 10 by 10 placeholder.
      image.sprite = value;
      if (value == null) {
        m_layout.preferredWidth = 10;
        m_layout.preferredHeight = 10;
      } else {
        m_layout.preferredWidth = value.rect.width;
        m_layout.preferredHeight = value.rect.height;
      }
    }
  }

	void Awake()
	{
    // The image must carry a LayoutElement, because the sprite setter writes to it.
    m_layout = image.GetComponent<LayoutElement>();
	}

}
