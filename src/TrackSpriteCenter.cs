/*
 * Each frame, including in edit mode, moves this object to the world center of the sprite
 * renderer's current sprite bounds. If the renderer has no sprite, it uses the renderer's
 * position. The object keeps its own local z.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TrackSpriteCenter : MonoBehaviour
{
	public SpriteRenderer spriteRenderer;

/// <summary>
/// With nothing assigned, it takes the nearest SpriteRenderer on its parents.
/// </summary>
void Awake()
{
	if (spriteRenderer == null)
	{
		// The search starts at the parent, so it skips this object.
		spriteRenderer = transform.parent != null ? transform.parent.GetComponentInParent<SpriteRenderer>() : null;
	}
}

void Update()
{
	if (spriteRenderer == null)
	{
		return;
	}

	Vector3 posWorld;
	if (spriteRenderer.sprite != null)
	{
		Bounds bound = spriteRenderer.sprite.bounds;
		Vector3 posSprite = bound.center;
		posWorld = spriteRenderer.transform.TransformPoint(posSprite);
	}
	else
	{
		posWorld = spriteRenderer.transform.position;
	}

	Vector3 posLocal;

	if (transform.parent != null)
	{
		posLocal = transform.parent.InverseTransformPoint(posWorld);
	}
	else
	{
		posLocal = posWorld;
	}

	// this script doesn't do z's
	posLocal.z = transform.localPosition.z;

	transform.localPosition = posLocal;
}
}
