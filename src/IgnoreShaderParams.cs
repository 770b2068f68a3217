using UnityEngine;

/// <summary>
/// Marks renderers, with everything under them, that keep their own look: BodyBuilder gives them
/// none of the body's GenericShaderParams (alpha, black and white levels).
/// </summary>
public class IgnoreShaderParams : MonoBehaviour
{
}
