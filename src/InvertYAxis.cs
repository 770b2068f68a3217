using UnityEngine;

/// <summary>
/// Full-screen effect that shows the picture upside down. While one is running, UpRender sets
/// invertYAxis so pointer positions and popup pivots are mirrored to match.
/// </summary>
public class InvertYAxis : PostProcessEffect
{
}
