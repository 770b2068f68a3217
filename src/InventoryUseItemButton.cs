using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Button whose click passes its script string, which may be null, to onClick.
/// </summary>
public class InventoryUseItemButton : MonoBehaviour
{
	[SerializeField]
	Text captionText;

	public System.Action<string> onClick;

	public string caption
	{
		get { return captionText.text; }
		set { captionText.text = value; }
	}

	/// <summary>
	/// Script passed to onClick when this button is clicked (optional)
	/// </summary>
	public string script
	{
		get;
		set;
	}

	void Awake()
	{
		Button btn = GetComponent<Button>();
		btn.onClick.AddListener(OnClick);
	}

	public void OnClick()
	{
		if (onClick != null)
			onClick(script);
	}
}
