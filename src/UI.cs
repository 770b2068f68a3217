using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Unity rich-text tags that are used in pairs.
/// </summary>
public static class UIConstants
{
	public const string BLUE_START = "<color=blue>";

	public const string BLUE_END = "</color>";

	public const string BOLD_START = "<b>";

	public const string BOLD_END = "</b>";

	public const string BOLD_BLUE_START = "<b><color=blue>";

	/// <summary>
	/// Closes the tags in reverse order of BOLD_BLUE_START so that the nesting stays valid.
	/// </summary>
	public const string BOLD_BLUE_END = "</color></b>";
}
public enum UICondition
{
	MAP_BUS_STOP_BUTTON_ENABLED,
	MAP_WANDER_STOP_BUTTON_ENABLED,
	OPTIONS_SPEED_ENABLED,
	OPTIONS_SPEED_DIALOG_ENABLED,
	OPTIONS_SPEED_COMBAT_ENABLED,
	OPTIONS_SPEED_HORSE_ENABLED,
	/// <summary>
	/// Max equals the number of conditions (6) and must stay last.
	/// </summary>
	Max
}

/// <summary>
/// Root of the UI: the parents that states put their screens under, the world canvas and the
/// blocker that keeps clicks off everything below the topmost interactable screen. Parents the
/// prefab does not supply are made as children, back to front.
/// </summary>
public class UI : MonoBehaviour
{
	public static UI instance { get; private set; }

	public RectTransform worldTrays;
	public RectTransform speechBubbles;
	public RectTransform poptexts;
	public RectTransform menus;
	public RectTransform dialogs;
	public RectTransform aboveAll;
	public Canvas canvasWorld;
	public Image interactionBlocker;
	public Sprite[] dialogCorners;

	public static Transform worldTrayParent { get { return instance != null ? instance.worldTrays : null; } }
	public static Transform speechBubbleParent { get { return instance != null ? instance.speechBubbles : null; } }
	public static Transform poptextParent { get { return instance != null ? instance.poptexts : null; } }
	public static Transform uiParent { get { return instance != null ? instance.menus : null; } }
	public static Transform dialogParent { get { return instance != null ? instance.dialogs : null; } }
	public static Transform aboveAllParent { get { return instance != null ? instance.aboveAll : null; } }
	public static Canvas worldCanvas { get { return instance != null ? instance.canvasWorld : null; } }

	void Awake()
	{
		instance = this;

		worldTrays = XfmEnsure(worldTrays, "world_trays");
		speechBubbles = XfmEnsure(speechBubbles, "speech_bubbles");
		poptexts = XfmEnsure(poptexts, "poptexts");
		menus = XfmEnsure(menus, "menus");
		dialogs = XfmEnsure(dialogs, "dialogs");
		aboveAll = XfmEnsure(aboveAll, "above_all");
		if (canvasWorld == null)
			canvasWorld = XfmEnsure(null, "world_canvas").gameObject.AddComponent<Canvas>();
		if (interactionBlocker == null)
		{
			interactionBlocker = XfmEnsure(null, "interaction_blocker").gameObject.AddComponent<Image>();
			interactionBlocker.color = Color.clear;
		}
		interactionBlocker.gameObject.SetActive(false);
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	// A full-screen child, made when the prefab left the slot empty.
	RectTransform XfmEnsure(RectTransform rt, string strName)
	{
		if (rt != null)
			return rt;
		rt = new GameObject(strName, typeof(RectTransform)).GetComponent<RectTransform>();
		rt.SetParent(transform, false);
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		rt.offsetMin = Vector2.zero;
		rt.offsetMax = Vector2.zero;
		return rt;
	}

	/// <summary>
	/// Puts the blocker just behind xfm, so only xfm and what is above it take clicks.
	/// </summary>
	public static void ActivateInteractionBlocker(Transform xfm)
	{
		if (instance == null || instance.interactionBlocker == null || xfm == null)
			return;

		Transform xfmBlocker = instance.interactionBlocker.transform;
		xfmBlocker.SetParent(xfm.parent != null ? xfm.parent : instance.transform, false);
		// Last first, so taking it out does not shift xfm's index.
		xfmBlocker.SetAsLastSibling();
		xfmBlocker.SetSiblingIndex(xfm.GetSiblingIndex());
		instance.interactionBlocker.gameObject.SetActive(true);
	}

	public static void DeactivateInteractionBlocker()
	{
		if (instance == null || instance.interactionBlocker == null)
			return;

		instance.interactionBlocker.gameObject.SetActive(false);
		instance.interactionBlocker.transform.SetParent(instance.transform, false);
	}
}
