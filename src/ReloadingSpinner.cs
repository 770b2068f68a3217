/*
 * In Awake it destroys the GameObject that holds fadeGroup; nothing else runs in this component.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class ReloadingSpinner : MonoBehaviour
{
    public float spinSpeed = 1.0f;
    public float fadeRate = 4.0f;
    public CanvasGroup fadeGroup;
    public UnityEngine.UI.Text statusText;

    void Awake()
    {
        Destroy(fadeGroup.gameObject);
    }
}
