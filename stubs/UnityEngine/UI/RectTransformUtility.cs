// Stand-in for UnityEngine's RectTransformUtility: the screen/world/rect conversions, with the
// real formulas over the stand-in's Camera and RectTransform.
namespace UnityEngine
{
	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
		{
			if (cam == null)
				return new Vector2(worldPoint.x, worldPoint.y);
			Vector3 pos = cam.WorldToScreenPoint(worldPoint);
			return new Vector2(pos.x, pos.y);
		}

		// the screen point is cast onto the rect's plane, then taken into the rect's local space
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector3.zero;
			Vector3 origin, direction;
			if (cam == null)
			{
				origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
				direction = new Vector3(0f, 0f, 1f);
			}
			else
			{
				Ray ray = cam.ScreenPointToRay(screenPoint);
				origin = ray.origin;
				direction = ray.direction;
			}
			Vector3 normal = rect.rotation * new Vector3(0f, 0f, -1f);
			float denom = Vector3.Dot(direction, normal);
			if (Mathf.Abs(denom) < 1e-6f)
				return false;
			float dist = Vector3.Dot(rect.position - origin, normal) / denom;
			if (dist < 0f)
				return false;
			worldPoint = origin + direction * dist;
			return true;
		}

		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			Vector3 worldPoint;
			if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out worldPoint))
				return false;
			localPoint = rect.InverseTransformPoint(worldPoint);
			return true;
		}
	}
}
