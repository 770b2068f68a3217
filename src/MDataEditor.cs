using UnityEngine;

/// <summary>
/// The debug overlay's editor panel for game data. DebugOverlay only holds a reference to it.
/// </summary>
public class MDataEditor : MonoBehaviour
{
}
