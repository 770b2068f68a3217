/*
 * Masks everything outside the horizontal play range from xLeftWaa to xRightWaa, with SetEdges
 * creating its sprite children on first need and repositioning them on each call. The two side
 * masks show or hide with fMaskSides. The bottom strip is never hidden and is stretched across the
 * range plus 1024 on each side.
 */
using UnityEngine;

public class Letterbox : MonoBehaviour {
	public Sprite sprite;

	private SpriteRenderer m_sprendLeft;
	private SpriteRenderer m_sprendRight;
	private SpriteRenderer m_sprendBottom;
	private Vector3 m_vecScaleBottomBase;

	public void SetEdges(float xLeftWaa, float xRightWaa, bool fMaskSides) {
		if (fMaskSides) {
			if (m_sprendLeft == null) {
				var goLeft = new GameObject("letterbox_left", typeof(SpriteRenderer));
				var xfmLeft = goLeft.transform;
				xfmLeft.SetParent(transform, true);
				// Scales the sprite to 1024 by 512 units in this object's space, whatever its
				// pixel size.
				xfmLeft.localScale = new Vector3(
					1024f*sprite.pixelsPerUnit/sprite.rect.width,
					512f*sprite.pixelsPerUnit/sprite.rect.height,
					1f);
				// The left mask is mirrored about y so it faces the opposite way from the right
				// one.
				xfmLeft.localEulerAngles = new Vector3(0f, 180f, 0f);
				m_sprendLeft = goLeft.GetComponent<SpriteRenderer>();
				m_sprendLeft.sprite = sprite;
				m_sprendLeft.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)DepthSortingElement.DepthGroup.Letterbox];
				m_sprendLeft.sortingOrder = 32767; /// Max order in layer.
			}
			if (m_sprendRight == null) {
				var goRight = new GameObject("letterbox_right", typeof(SpriteRenderer));
				var xfmRight = goRight.transform;
				xfmRight.SetParent(transform, true);
				xfmRight.localScale = new Vector3(
					1024f*sprite.pixelsPerUnit/sprite.rect.width,
					512f*sprite.pixelsPerUnit/sprite.rect.height,
					1f);
				m_sprendRight = goRight.GetComponent<SpriteRenderer>();
				m_sprendRight.sprite = sprite;
				m_sprendRight.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)DepthSortingElement.DepthGroup.Letterbox];
				m_sprendRight.sortingOrder = 32767;
			}
			m_sprendLeft.gameObject.SetActive(true);
			// Each side mask is offset outward from its edge by half of its 1024 width.
			m_sprendLeft.transform.position = new Vector3(xLeftWaa - 512f, 255f, 0f);
			m_sprendRight.gameObject.SetActive(true);
			m_sprendRight.transform.position = new Vector3(xRightWaa + 512f, 255f, 0f);
		} else {
			if (m_sprendLeft != null) {
				m_sprendLeft.gameObject.SetActive(false);
			}
			if (m_sprendRight != null) {
				m_sprendRight.gameObject.SetActive(false);
			}
		}

		if (m_sprendBottom == null) {
			var goBottom = new GameObject("letterbox_bottom", typeof(SpriteRenderer));
			goBottom.transform.SetParent(transform, true);
			// This base x scale makes the sprite one unit wide, so the width below can be set
			// directly.
			m_vecScaleBottomBase = new Vector3(
				1f *sprite.pixelsPerUnit/sprite.rect.width,
				512f*sprite.pixelsPerUnit/sprite.rect.height,
				1f);
			m_sprendBottom = goBottom.GetComponent<SpriteRenderer>();
			m_sprendBottom.sprite = sprite;
			m_sprendBottom.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)DepthSortingElement.DepthGroup.Letterbox];
			m_sprendBottom.sortingOrder = 32767;
		}
		m_sprendBottom.transform.position = new Vector3((xLeftWaa + xRightWaa)*0.5f, -256f, 0f);
		// The width is the range plus 2048, so edges 0 and 1024 give 3072 centred at 512, reaching
		// out to the side masks' outer ends.
		m_sprendBottom.transform.localScale = new Vector3(m_vecScaleBottomBase.x*(2048f + xRightWaa - xLeftWaa), m_vecScaleBottomBase.y, m_vecScaleBottomBase.z);
	}
}
