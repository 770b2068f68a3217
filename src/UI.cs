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
