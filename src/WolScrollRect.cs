using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

// This class is meant as a drop-in replacement for UnityEngine.UI.ScrollRect, with one key behavioral difference:
// * It increases the scroll sensitivity (amount scrolled per event) from 1.0 to 50.0.  What Unity calls "pixels" to scroll
//   is directly proportional to the size of the canvas, so making that kind of magnitude change produces more sensitive
//   scrolling at the actual resolutions we expect our game to run at.
[AddComponentMenu("UI/WolScrollRect", 11)]
public class WolScrollRect : ScrollRect {
    /// <summary>
    /// Overrides any sensitivity set in the Inspector, because Awake runs after serialized values
    /// load, so every instance scrolls at 50.
    /// </summary>
    private const float SCROLL_SENSITIVITY = 50f;

    protected override void Awake() {
        scrollSensitivity = SCROLL_SENSITIVITY;
        base.Awake();
    }
}
