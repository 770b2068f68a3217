/*
 * Marks a combat grid cell whose transform is the stand position and whose attack position lies
 * half the cell width away, toward negative x for right-side cells. Gizmos draw both, and the
 * sprite follows the player's grid setting when refreshed.
 */
using UnityEngine;

public class GridTile : MonoBehaviour
{
	public Vector2 size;
	public bool rightSide;
	public SpriteRenderer sprite;

	void Awake()
	{
		RefreshGridVisibility();
	}

	public void RefreshGridVisibility()
	{
		// This will remain a bit awkward to get around passive changes not refreshing it
		if (sprite != null)
			sprite.enabled = MPlayer.instance.showCombatGrid;
	}

	void OnDrawGizmos()
	{
		DrawGizmo(Color.grey);
	}

	void OnDrawGizmosSelected()
	{
		DrawGizmo(Color.green);
	}

	public Vector3 standPosition
	{
		get { return this.transform.position; }
	}

	public Vector3 attackPosition
	{
		get { return standPosition + new Vector3(size.x * (rightSide ? -0.5f : 0.5f), 0, 0); }
	}

	void DrawGizmo(Color col)
	{
		Gizmos.color = col;

		var vecStand = standPosition;
		Gizmos.DrawWireSphere(vecStand, 5f);

		var vecAtk = attackPosition;
		Gizmos.DrawLine(vecStand, vecAtk);
		Gizmos.DrawWireSphere(vecAtk, 2f);
	}
}
