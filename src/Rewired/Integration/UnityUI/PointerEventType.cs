/*
 * Two pointer event kinds: Mouse is 0 and Touch is 1.
 */
namespace Rewired.Integration.UnityUI {
    public enum PointerEventType {
		Mouse,
		Touch
	}
}
