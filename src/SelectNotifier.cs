/*
 * Provides a C# onSelect event that fires when the EventSystem selects this object. AddTo reuses
 * or adds one notifier on a Selectable and subscribes a handler to it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SelectNotifier : MonoBehaviour, ISelectHandler
{
	public delegate void SelectFunc(BaseEventData bed);

	public event SelectFunc onSelect;

	public void OnSelect(BaseEventData bed)
	{
		if (onSelect != null) {
			onSelect(bed);
		}
	}

	public static void AddTo(Selectable sel, SelectFunc selfunc)
	{
		if (sel == null) {
			return;
		}
		var notifier = sel.GetComponent<SelectNotifier>();
		if (notifier == null) {
			notifier = sel.gameObject.AddComponent<SelectNotifier>();
		}
		notifier.onSelect += selfunc;
	}
}
