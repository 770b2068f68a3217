/*
 * Draws a health bar with status icons for the element found above it in the hierarchy.
 * UpdateActor picks up that element's data on Start and on reparenting, and it hides the bar when
 * there is none. Each LateUpdate reads hp, maxhp and flashhp, then scales the fill and blinks the
 * hp a pending flash would remove. It also resizes a pool of status sprites to the total status
 * count and lays them out. Finally it restores cached renderer depths and passes any pending
 * resort request to a DepthSortingElement above it.
 */
using System.Collections.Generic;
using UnityEngine;

public class HPBar : MonoBehaviour
{
	const string HP = "hp";
	const string MAXHP = "maxhp";
	const string FLASHHP = "flashhp";

	public Transform fillTransform;
	public Transform flashTransform;
	public Vector3 statusIconBase;
	public Vector3 statusIconOffset;
	public Vector3 statusIconTypeOffset;
	public float flashOffTime = 0.5f;
	public float flashOnTime = 0.5f;
	public float maxOffset = 100.0f;

	MData m_data;
	Vector3 m_vecScaleFull;

	List<SpriteRenderer> m_arySprStatus = new List<SpriteRenderer>();
	float m_uActualPrev;

	Renderer[] m_aRend;
	float[] m_aZRend;

	float m_dTFlash;
	bool m_fWantResort;

	public MActor actor
	{
		get { return m_data as MActor; }
		set { m_data = value; }
	}

	void Awake()
	{
		m_vecScaleFull = fillTransform.localScale;

		// Get renderers
		m_aRend = GetComponentsInChildren<Renderer>();
		if (m_aRend != null && m_aRend.Length > 0)
		{
			// Cache their z values
			m_aZRend = new float[m_aRend.Length];
			for (int i = 0; i < m_aRend.Length; i++)
				m_aZRend[i] = m_aRend[i].transform.localPosition.z;
		}
	}

	void Start()
	{
		UpdateActor();
	}

	void OnTransformParentChanged()
	{
		UpdateActor();
		Resort();
	}

	void OnTransformChildrenChanged()
	{
		Resort();
	}

	void UpdateActor()
	{
		var elem = GetComponentInParent<Element>();
		if (elem == null)
			m_data = null;
		else
			m_data = elem.element;

		gameObject.SetActive(m_data != null);
	}

	void Resort()
	{
		m_fWantResort = true;
	}

	void LateUpdate()
	{
		if (m_data == null)
			return;

		// maxhp is clamped to at least 1 so the ratio below never divides by zero.
		int hpMax = Mathf.Max(1, m_data.GetInt(MAXHP, 0, false));
		int hp = Mathf.Max(0, m_data.GetInt(HP, 0, false));
		int hpFlash = Mathf.Max(0, m_data.GetInt(FLASHHP, 0, false));

		float uHpNew = hp / (float)hpMax;
		// On the frame hp drops, the previous larger ratio is shown; the next frame shows the new
		// one.
		float uHp = (uHpNew < m_uActualPrev) ? m_uActualPrev : uHpNew;

		// fill update
		m_uActualPrev = uHpNew;

		Vector3 scale = m_vecScaleFull;
		scale.x *= Mathf.Max(0.0f, uHp);

		// When there's a pending flash, blink the hp it would take off
		if (hpFlash > 0)
		{
			// Set scale
			flashTransform.localScale = scale;
			flashTransform.gameObject.SetActive(true);

			// Flash down hp
			m_dTFlash += ClockExtensions.Dt(Clock.World);
			// The timer wraps into one on-plus-off cycle; with 0.5 and 0.5, a value of 1.2 becomes
			// 0.2, which falls in the on phase.
			if (m_dTFlash > flashOnTime + flashOffTime)
				m_dTFlash -= Mathf.Floor(m_dTFlash / (flashOnTime + flashOffTime)) * (flashOnTime + flashOffTime);

			// During the on phase the fill shrinks to hp minus flashhp while the flash object
			// stays at current hp, so the difference blinks.
			if (m_dTFlash < flashOnTime)
			{
				float uFlash = Mathf.Max(hp - hpFlash) / (float)hpMax;

				scale = m_vecScaleFull;
				scale.x *= Mathf.Max(0.0f, uFlash);
			}

			// Set scale to the real hp
			fillTransform.localScale = scale;
		}
		else
		{
			// No flash, so just show actual hp
			fillTransform.localScale = scale;
			flashTransform.gameObject.SetActive(false);

			// Keep flash timer reset state for the next flash
			m_dTFlash = 0.0f;
		}

		// status icons

		var types = MStatusIcons.GetTypes();
		int typeMax = 0;
		int typeCount = 0;
		for (int i = 0; i < types.Length; i++)
		{
			var type = types[i];
			int count = m_data.GetInt(type.property, 0, false);
			if (count > 0)
			{
				typeCount++;
				typeMax += count;
			}
		}
	
		// The pool holds one sprite per status count, not per type; extra sprites are destroyed
		// from the end.
		while (m_arySprStatus.Count > typeMax)
		{
			Object.Destroy(m_arySprStatus[m_arySprStatus.Count - 1].gameObject);
			m_arySprStatus.RemoveAt(m_arySprStatus.Count - 1);
		}

		while (m_arySprStatus.Count < typeMax)
		{
			var go = new GameObject("status", typeof(SpriteRenderer));
			go.transform.SetParent(transform, false);

			var rend = go.GetComponent<SpriteRenderer>();
			rend.material = Shaderer.MatSpriteDefault;

			m_arySprStatus.Add(rend);
		}

		// This is the length of the icon row from first to last icon. If it exceeds maxOffset the
		// spacing is scaled to fit, but never below one unit per statusIconOffset step.
		float gLen = ((typeCount - 1) * statusIconTypeOffset + (typeMax - typeCount) * statusIconOffset).magnitude;
		float uOffsetMaybe;
		if (gLen > maxOffset)
		{
			uOffsetMaybe = maxOffset / gLen;
			float gBasis = statusIconOffset.magnitude;
			if (uOffsetMaybe * gBasis < 1.0f)
				uOffsetMaybe = 1.0f / gBasis;
		}
		else
			uOffsetMaybe = 1.0f;
	
		int iStatus = 0;
		int iType = 0;
		for (int i = 0; i < types.Length; i++)
		{
			var type = types[i];
			int count = m_data.GetInt(type.property, 0, false);

			if (count >= 1)
			{
				var sprStatus = SpriteLoader.SpriteCenteredForName(type.icon);
				for (int iIcon = 0; iIcon < count; iIcon++)
				{
					m_arySprStatus[iStatus].sprite = sprStatus;
					m_arySprStatus[iStatus].transform.localPosition = PosIcon(iType, iStatus, uOffsetMaybe);

					iStatus++;
				}
				iType++;
			}
		}

		// Update renderers
		if (m_aRend != null && m_aRend.Length > 0)
			for (int i = 0; i < m_aRend.Length; i++)
			{
				// Only renderers found in Awake are reset to their cached z; status sprites
				// created later are not in this array.
				var vecPos = m_aRend[i].transform.localPosition;
				vecPos.z = m_aZRend[i];
				m_aRend[i].transform.localPosition = vecPos;
			}

		if (m_fWantResort)
		{
			m_fWantResort = false;

			var dse = GetComponentInParent<DepthSortingElement>();
			if (dse != null)
				dse.RequestUpdate();
		}
	}

	Vector3 PosIcon(int iStatus, int iIcon, float gScaleOffset)
	{
		// The type index steps by statusIconTypeOffset and the remaining icons step by
		// statusIconOffset; with counts 2 and 1, icons sit at base, base+icon and base+type+icon.
		return statusIconBase + (statusIconTypeOffset * iStatus + statusIconOffset * (iIcon - iStatus)) * gScaleOffset;
	}
}
