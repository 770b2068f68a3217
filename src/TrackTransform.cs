/*
 * Keeps this object at the offset from targetTransform that Start captured. Each frame, after
 * other updates, it copies only the axes whose x, y and z flags are set.
 */
using UnityEngine;

public class TrackTransform : MonoBehaviour
{
	public Transform targetTransform;
	public bool x, y, z;

	Vector3 m_dPos;

	void Start()
	{
		if (targetTransform == null)
		{
			return;
		}

		// The offset is fixed here. Without a target at Start it stays zero.
		m_dPos = transform.position - targetTransform.position;
	}

	void LateUpdate()
	{
		if (targetTransform == null)
		{
			return;
		}
		if (!x && !y && !z)
		{
			return;
		}

		Vector3 posT = targetTransform.position + m_dPos;
		Vector3 posNew;
		if (!x || !y || !z)
		{
			posNew = transform.position;
			if (x)
			{
				posNew.x = posT.x;
			}
			if (y)
			{
				posNew.y = posT.y;
			}
			if (z)
			{
				posNew.z = posT.z;
			}
		}
		else
		{
			posNew = posT;
		}

		transform.position = posNew;
	}
}
