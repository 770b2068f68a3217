using UnityEngine;

/// <summary>
/// The player's avatar control, on a child of the player Element. The movement keys walk the body
/// around the path mesh, as does a press held on the ground; Action or Interact runs the action the
/// waa offers.
/// </summary>
public class PlayerController : MonoBehaviour
{
	public static PlayerController instance { get; private set; }

	// Footprint kept clear of obstacles (x wide, z deep).
	public Vector2 playerSize = new Vector2(24f, 12f);

	Element m_ele;

	public BodyBuilder bodybuilder
	{
		get { return m_ele != null ? m_ele.bodybuilder : null; }
	}

	/// <summary>
	/// True while the player has no control and the body idles on its own.
	/// </summary>
	public bool isAutoIdling
	{
		get { return !Controls.allowPlayerKeys || Controls.isPlayerInputDisabled; }
	}

	void Awake()
	{
		instance = this;
		m_ele = GetComponentInParent<Element>();
		GroundTouchDetector gtd = FindObjectOfType<GroundTouchDetector>();
		if (gtd != null)
			gtd.onTouch += OnTouchGround;
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
		GroundTouchDetector gtd = FindObjectOfType<GroundTouchDetector>();
		if (gtd != null)
			gtd.onTouch -= OnTouchGround;
	}

	// a press held on the ground: the body walks to the nearest point of its region there, or, where
	// no path leads to it, as far as a straight walk towards it goes
	void OnTouchGround(Vector3 pos)
	{
		if (isAutoIdling || bodybuilder == null)
			return;
		Vector3 posFrom = m_ele.transform.position;
		Vector3 posNearest;
		int iRegion = PathMesh.RegionForPoint(posFrom, out posNearest);
		pos = PathMesh.PosNearest(pos, iRegion);
		if (Pathing.instance.PathFind(posFrom, pos).isEmpty)
		{
			string idHit;
			pos = PathMesh.PosLimit(posFrom, pos - posFrom, iRegion, out idHit);
		}
		bodybuilder.PathTo(pos, 0f, null, ScriptQueue.EventID.None, true, false);
	}

	void Update()
	{
		if (m_ele == null || ClockState.IsPaused(Clock.World))
			return;

		Waa waa = Waa.instance;
		Vector3 dir = Vector3.zero;
		if (!isAutoIdling && waa != null && !waa.isLoadingOrGoingToLoad && !waa.hidePlayer)
		{
			var input = Controls.player;
			if (input.GetKey(Key.Movement_Left))
				dir.x -= 1;
			if (input.GetKey(Key.Movement_Right))
				dir.x += 1;
			if (input.GetKey(Key.Movement_Up))
				dir.z += 1;
			if (input.GetKey(Key.Movement_Down))
				dir.z -= 1;

			if (input.GetKeyDown(Key.Action) || input.GetKeyDown(Key.Interact))
				waa.RunPlayerAction();
		}

		BodyBuilder bb = bodybuilder;
		bool fWalking = dir != Vector3.zero;
		if (fWalking)
		{
			float speed = bb != null ? bb.defaultMoveSpeed : 256f;
			Vector3 dPos = dir.normalized * speed * ClockState.Dt(Clock.World);
			Transform xfmRoot = m_ele.transform;
			string idHit;
			xfmRoot.position = PathMesh.PosLimit(xfmRoot.position, dPos, out idHit);
			if (bb != null && dir.x != 0)
				bb.faceLeft = dir.x < 0;
		}
		if (bb != null && bb.isWalking != fWalking)
			bb.SetWalking(fWalking);
	}
}
