using UnityEngine;
using UnityEngine.UI;

// This script makes the square knots in the corner of the dialog
// window. We generate them at load time since some knots are red,
// blue, grey, etc. and we pick a random knot and assign it to this
// image.
[ExecuteInEditMode]
[RequireComponent(typeof(Image))]
public class Knotty : MonoBehaviour
{
	public Sprite[] sprites;

	void Start()
	{
		var sprites = this.sprites;
		if (sprites == null || sprites.Length == 0)
		{
			if (UI.instance != null)
				sprites = UI.instance.dialogCorners;
			if (sprites == null || sprites.Length == 0)
				return;
		}
		Image img = GetComponent<Image>();
		// Random picks from the list and one of four 90 degree turns, 0 to 270.
		Sprite sprite = sprites[Random.Range(0, sprites.Length)];
		float rot = Random.Range(0, 4) * 90;

		// Scale UI sprite by same factor as PixelPerfectCameraScaler
		RectTransform rect = transform as RectTransform;
		CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
		// Example: a 16 pixel sprite at 100 pixels per unit under a scaler with reference 100
		// gives a 16 unit rect.
		rect.sizeDelta = sprite.rect.size * (scaler == null ? 1 : scaler.referencePixelsPerUnit) / sprite.pixelsPerUnit;
		
		rect.localEulerAngles = new Vector3(0, 0, rot);
		img.sprite = sprite;
	}
}
