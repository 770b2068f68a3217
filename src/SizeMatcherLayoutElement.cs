using UnityEngine;

#if UNITY_5_3_OR_NEWER
using UnityEngine.UI;
#endif

[ExecuteInEditMode]
[RequireComponent(typeof(RectTransform))]
public class SizeMatcherLayoutElement : MonoBehaviour
	{
	#region ======================== Enums
	
	public enum FitMode { Inside, Outside }

	#endregion ======================== 
	#region ======================== Components
	
	public RectTransform referenceTransform;
	public FitMode horizontalFit;
	public float baseWidth;
	public float widthIncrement;
	public FitMode verticalFit;
	public float baseHeight;
	public float heightIncrement;
	public RectOffset padding;

	#endregion ======================== 
	#region ======================== Variables

	private Vector2 m_dPos;
	
	#endregion ======================== 
	#region ======================== MonoBehaviours

	private void LateUpdate()
		{
		if (referenceTransform == null)
			return;

		// Calculate the size of the reference transform
		Vector3[] fourCornersArray = new Vector3[4];
		referenceTransform.GetWorldCorners(fourCornersArray);

		Vector3 minCorner = Vector3.zero;
		Vector3 maxCorner = Vector3.zero;

		RectTransform rt = GetComponent<RectTransform>();

		for (int c = 0; c < 4; c ++)
			{
			Vector3 p = rt.InverseTransformPoint(fourCornersArray[c]);
			minCorner = (c == 0 ? p : Vector3.Min(p, minCorner));
			maxCorner = (c == 0 ? p : Vector3.Max(p, maxCorner));
			}

		m_dPos = (Vector2)(maxCorner - minCorner) + new Vector2(padding.horizontal, padding.vertical);

		// Enforce minimum size
		if (m_dPos.x < baseWidth)
			m_dPos.x = baseWidth;
		else if (widthIncrement > 0)
			{
			float diff = m_dPos.x - baseWidth;
			switch (horizontalFit)
				{
				case FitMode.Inside:
					diff = Mathf.Floor(diff / widthIncrement) * widthIncrement;
					break;

				case FitMode.Outside:
					diff = Mathf.Ceil(diff/ widthIncrement) * widthIncrement;
					break;

				default:
					break;
				}

			m_dPos.x = baseWidth + diff;
			}

		if (m_dPos.y < baseHeight)
			m_dPos.y = baseHeight;
		else if (heightIncrement > 0)
			{
			float diff = m_dPos.y - baseHeight;
			switch (verticalFit)
				{
				case FitMode.Inside:
					diff = Mathf.Floor(diff / heightIncrement) * heightIncrement;
					break;

				case FitMode.Outside:
					diff = Mathf.Ceil(diff/ heightIncrement) * heightIncrement;
					break;

				default:
					break;
				}

			m_dPos.y = baseHeight + diff;
			}

		// Set the size of this layout to the size of the referenceTransform plus the padding
		rt.anchorMin = Vector2.one * 0.5f;
		rt.anchorMax = rt.anchorMin;
		rt.offsetMin = new Vector2(0, -m_dPos.y);
		rt.offsetMax = new Vector2(m_dPos.x, 0);
		rt.localPosition = new Vector3((padding.right - padding.left) * 0.5f, (padding.top - padding.bottom) * 0.5f);

		}

	#endregion ======================== 
	#region ======================== Functions

	#endregion ======================== 
	}
