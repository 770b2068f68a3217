/*
 * Keeps this UI object next to a target transform on each LateUpdate. UpdatePosition takes the
 * target's bounds, in its local space, from the first source found: a position override, an
 * Element, a MeshParticle, a Renderer or a Shootable. It chooses a point on those bounds by
 * alignment and projects it to the screen through UpRender.worldCamera. It then maps that point
 * into the parent's space, adds the offsets and blends from the current position. Bounds of an
 * Element without a shootable are computed once and cached.
 */
using UnityEngine;

public class TrackWorldTransform : MonoBehaviour
{
	public Transform targetTransform;
	public bool overridePosition;
	public Vector2 localPositionOverride;
	public Vector2 screenOffset;
	/// <summary>
	/// Pushes the object outward from the anchored edge; centered axes get no push.
	/// </summary>
	public float screenOffsetAwayFromTarget = 27;
	public TextAnchor alignment = TextAnchor.MiddleLeft;
	/// <summary>
	/// Blend weight toward the current position: 0 snaps to the target each frame, 1 never moves.
	/// </summary>
	public float smoothing;

	private Transform m_xfm;

	/// <summary>
	/// Never reset, so the cached Element bounds persist even if targetTransform changes.
	/// </summary>
	private bool m_fCalulatedFixedElementBounds;
	private Bounds m_boundsElementFixed;

	void Awake()
	{
		m_xfm = transform;
	}

	void LateUpdate()
	{
		UpdatePosition();
	}

	public void UpdatePosition()
	{
		if (targetTransform == null) {
			return;
		}

		// target position
		Bounds bounds;
		if (overridePosition) {
			// A unit size keeps the size non-zero, so alignment still applies to the override
			// point.
			bounds = new Bounds(localPositionOverride, Vector3.one);
		} else {
			var e = targetTransform.GetComponent<Element>();
			if (e != null) {
				if (e.shootable != null) {
					// Shootables are likely animating as entities or via script, don't cache their bounds.
					bounds = e.shootable.localBounds;
					// Moves the shootable's bounds center into the target's local space.
					bounds.center = targetTransform.InverseTransformPoint(e.shootable.transform.TransformPoint(bounds.center));
				} else {
					// non-shootable elements may have spotty bounds information.
					if (!m_fCalulatedFixedElementBounds) {
						m_fCalulatedFixedElementBounds = true;
						m_boundsElementFixed = e.BoundsCalculate(true);
					}
					bounds = m_boundsElementFixed;
				}
			} else {
				var particle = targetTransform.GetComponent<MeshParticle>();
				if (particle != null) {
					// When both radius components are negative, the box is used; otherwise radius
					// (3, -5) gives diameter 2 × 5 = 10.
					if (particle.spawnRadius.x < 0 && particle.spawnRadius.y < 0) {
						var min = (Vector3)particle.spawnBoxMin;
						var max = (Vector3)particle.spawnBoxMax;
						bounds = new Bounds((min + max) * 0.5f, max - min);
					} else {
						var diameter = 2 * Mathf.Max(Mathf.Abs(particle.spawnRadius.x), Mathf.Abs(particle.spawnRadius.y));
						var size = new Vector3(diameter, diameter, 0);
						bounds = new Bounds(Vector3.zero, size);
					}
				} else {
					var renderer = targetTransform.GetComponent<Renderer>();
					if (renderer != null) {
						bounds = renderer.bounds;
						// renderer.bounds is world-space, so its center is made relative to the
						// target's position before TransformPoint.
						bounds.center -= targetTransform.position;
					} else {
						var shootable = targetTransform.GetComponent<Shootable>();
						if (shootable != null) {
							bounds = shootable.localBounds;
						} else {
							bounds = new Bounds(Vector3.zero, Vector3.zero);
						}
					}
				}
			}
		}

		var pointWorld = Vector3.zero;
		var offsetAwayFromTarget = Vector2.zero;

		// Zero-size bounds skip alignment and anchor at the target's origin without an outward
		// push.
		if (bounds.size != Vector3.zero) {
			switch (alignment) {
				case TextAnchor.UpperLeft:
				case TextAnchor.MiddleLeft:
				case TextAnchor.LowerLeft:
					pointWorld.x = bounds.min.x;
					offsetAwayFromTarget.x = -screenOffsetAwayFromTarget;
					break;
				case TextAnchor.UpperCenter:
				case TextAnchor.MiddleCenter:
				case TextAnchor.LowerCenter:
					pointWorld.x = bounds.center.x;
					break;
				case TextAnchor.UpperRight:
				case TextAnchor.MiddleRight:
				case TextAnchor.LowerRight:
					pointWorld.x = bounds.max.x;
					offsetAwayFromTarget.x = screenOffsetAwayFromTarget;
					break;
			}

			switch (alignment) {
				case TextAnchor.LowerLeft:
				case TextAnchor.LowerCenter:
				case TextAnchor.LowerRight:
					pointWorld.y = bounds.min.y;
					offsetAwayFromTarget.y = -screenOffsetAwayFromTarget;
					break;
				case TextAnchor.MiddleLeft:
				case TextAnchor.MiddleCenter:
				case TextAnchor.MiddleRight:
					pointWorld.y = bounds.center.y;
					break;
				case TextAnchor.UpperLeft:
				case TextAnchor.UpperCenter:
				case TextAnchor.UpperRight:
					pointWorld.y = bounds.max.y;
					offsetAwayFromTarget.y = screenOffsetAwayFromTarget;
					break;
			}
		}

		pointWorld.z = 0;
		pointWorld = targetTransform.TransformPoint(pointWorld);
		Vector3 pointScreen = RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, pointWorld);

		// The screen point goes through the parent's InverseTransformPoint to get a position in
		// the parent's space.
		Vector3 screenPairentPointAdjusted = m_xfm.parent.InverseTransformPoint(pointScreen);
		Vector3 localPositionCurrent = m_xfm.localPosition;
		Vector3 localPositionTarget = screenPairentPointAdjusted + (Vector3)(screenOffset + offsetAwayFromTarget);

		m_xfm.localPosition = Vector3.Lerp(localPositionTarget, localPositionCurrent, smoothing);
	}
}
