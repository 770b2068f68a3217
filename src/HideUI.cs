/*
 * Empty component that requires, and so adds, a CanvasGroup.
 */
using UnityEngine;
[RequireComponent(typeof(CanvasGroup))]
public class HideUI : MonoBehaviour {
}
