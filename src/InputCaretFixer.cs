/*
 * On first selection, moves the child named after this object plus " Input Caret" by offset, once.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class InputCaretFixer : MonoBehaviour, ISelectHandler
{
    public Vector2 offset;
    bool m_fAlreadyFixed;

    public void OnSelect(BaseEventData eventData)
    {
        if (m_fAlreadyFixed)
            return;

        // hack hack
        var rt = this.transform.Find(gameObject.name + " Input Caret") as RectTransform;
        if (rt == null)
            return;

        // The flag is set only after the caret is found, so a later selection retries.
        m_fAlreadyFixed = true;
        rt.Translate(offset);
    }
}
