using UnityEngine;

/// <summary>
/// Marks a renderer whose sprite is left out of its element's shootable bounds.
/// </summary>
public class NotShootable : MonoBehaviour
{
}
