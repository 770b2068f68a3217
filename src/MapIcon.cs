/*
 * Map marker that shows a sprite and optional caption, forwards clicks to a callback, and drives a
 * badge that blinks while new and stays lit while unvisited, refreshed every frame and on each
 * flag change.
 */
using UnityEngine;
using UnityEngine.UI;

public class MapIcon : MonoBehaviour
{
	public Text label;
	public Image icon;
	public GameObject newLabel;
	public string id { get; set; }
	public string waaid { get; set; }
	public string region { get; set; }

	public Sprite sprite {
		get { return icon.sprite; }
		set { icon.sprite = value; }
	}
	public string text {
		get { return label.text; }
		set
		{
			// A null or empty value hides the label and leaves its previous text in place.
			if (string.IsNullOrEmpty(value))
			{
				label.gameObject.SetActive(false);
				return;
			}

			label.text = value;
			label.gameObject.SetActive(true);
		}
	}
	public Vector2	posWorld { get; set; }
	public bool		isMovable { get; set; }
	public int		obstacleIndex { get; set; }

	public bool isNew
	{
		get { return m_fIsNew; }
		set
		{
			m_fIsNew = value;
			UpdateLabel();
		}
	}
	public bool isUnvisited
	{
		get { return m_fIsUnvisited; }
		set
		{
			m_fIsUnvisited = value;
			UpdateLabel();
		}
	}

	public float newOnTime	= 0.5f;
	public float newOffTime = 0.25f;
	public float focusedScale = 1.2f;

	public delegate void del_onClick(MapIcon micon);
	public del_onClick onClick;

	private double m_tStart;
	private bool m_fIsNew;
	private bool m_fIsUnvisited;


	public void OnButton()
	{
		if (onClick != null) { onClick(this); }
	}

	private void Awake()
	{
		m_tStart = Clock.Dialog.T();
		obstacleIndex = -1;
	}

	private void Update()
	{
		UpdateLabel();
	}

	private void UpdateLabel()
	{
		// New takes priority, so an icon that is both new and unvisited blinks instead of staying
		// lit.
		if (isNew)
		{
			float tOn = newOnTime + newOffTime;
			// With defaults the cycle is 0.75 s; at 1.0 s elapsed t is about 1.333, the fraction
			// 0.333 is below 0.667, so the badge shows.
			float t = (float)(Clock.Dialog.T() - m_tStart) / tOn;
			t -= Mathf.Floor(t);

			newLabel.SetActive(t < (newOnTime / tOn));
			return;
		}

		if (isUnvisited)
		{
			newLabel.SetActive(true);
			return;
		}

		newLabel.SetActive(false);
	}
}
