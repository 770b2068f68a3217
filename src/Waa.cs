using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The runtime of the waa (area) on screen. Each frame it asks the state stack which waa to show;
/// a new waaid or uid starts a load behind a loading screen. A load copies the waa's data, makes a
/// live Element for each of its elements (the player's avatar too, in gameplay), runs their
/// oncreate scripts and raises onWaaLoaded. Between loads it runs element scripts, trigger
/// volumes and the player's action, and holds the area's camera and bounds.
/// </summary>
public class Waa : MonoBehaviour
{
	public const string ID_PLAYER = "player";
	const string ACTION_DEFAULT = "Interact";
	const float WALK_TO_TIMEOUT = 5f;

	public static Waa instance { get; private set; }

	public static event Action<Waa> onWaaWillLoad;
	public static event Action<Waa> onWaaReloading;
	public static event Action<Waa> onWaaLoaded;

	// The teleport the game wants; GameplayState and TitleStateWaa report it to the stack.
	static WaaRequest s_waareqTeleport = WaaRequest.None;
	static bool s_fHasPoint;
	static Vector3 s_posPoint;
	static bool s_fGoingToTeleport;
	static int s_uidNext = 1;

	// Settings that the next load uses up.
	static TFN s_tfnFacing = TFN.Nil;
	static string s_strFadePattern;
	static string s_strFadePatternNext;
	static bool s_fFadeUINext;
	static bool s_fNoHdrNext;

	static string s_strScriptAfter;
	static string s_strNodeAfter;
	static bool s_fModalAfter;

	public FollowCamera followCamera;
	public ClutterSystem clutter;
	public Transform elementParent;

	public MWaa waa { get; private set; }
	public string waaid { get; private set; }
	public float leftEdge { get; private set; }
	public float rightEdge { get; private set; } = 1024f;
	public float cameraTilt { get; private set; } = WorldConstants.DEFAULT_CAMERA_TILT;
	public bool isInterior { get; private set; }

	enum State
	{
		Idle,
		Fading,
	}
	State m_state;
	WaaRequest m_waareqLoaded = WaaRequest.None;
	WaaRequest m_waareqLoading;
	LoadingScreenState m_lss;
	bool m_fHasPlayer;
	bool m_fSuppressTitleCard;
	bool m_fUpdating;

	Dictionary<speedstr, Element> m_mpIdEle = new Dictionary<speedstr, Element>();
	List<Element> m_aryEleScratch = new List<Element>();
	Element m_eleAction;
	string m_strActionPrompt;
	Element m_eleWalkTarget;
	Vector3 m_posShot;
	Vector3 m_posWalkGoal;
	double m_tWalkGiveUp;

	public Dictionary<speedstr, Element> elements { get { return m_mpIdEle; } }

	public Camera worldCamera
	{
		get { return followCamera != null ? followCamera.GetComponent<Camera>() : null; }
	}

	public static WaaRequest waareqTeleport { get { return s_waareqTeleport; } }
	public static bool isGoingToTeleport { get { return s_fGoingToTeleport; } }
	public static string playerActionPrompt { get { return instance != null ? instance.m_strActionPrompt : null; } }

	public static bool nosave
	{
		get { return instance != null && instance.waa != null && instance.waa.GetBool("nosave", false, false); }
	}

	// The avatar exists only in gameplay, and a waa can still hide it.
	public bool hidePlayer
	{
		get { return waa == null || !m_fHasPlayer || waa.GetBool("hideplayer", false, false) || !GameStateMachine.HasState(GameplayState.NAME); }
	}

	public bool hideOverlays { get { return waa != null && waa.GetBool("hideoverlays", false, false); } }
	public bool isDark { get { return waa != null && waa.GetBool("dark", false, false); } }
	public bool suppressTitleCard { get { return m_fSuppressTitleCard || (waa != null && waa.GetBool("notitlecard", false, false)); } }

	public bool isLoadingOrGoingToLoad
	{
		get
		{
			if (m_state != State.Idle)
				return true;
			WaaRequest waareq = WaaRequest.None;
			GameStateMachine.FTryGetWaareq(ref waareq);
			return FWantsLoad(waareq);
		}
	}

	// --- teleport requests

	public static void TeleportToWaa(string waaid, bool fAllowReplay)
	{
		s_fHasPoint = false;
		SetTeleport(waaid, fAllowReplay);
	}

	/// <summary>
	/// x and z in data units (world z is 1.5 times z).
	/// </summary>
	public static void TeleportWithPoint(string waaid, int x, int z, bool fAllowReplay)
	{
		TeleportWithPoint(waaid, new Vector3(x, 0, z * WorldConstants.YZ_TO_WORLD_Z), fAllowReplay);
	}

	public static void TeleportWithPoint(string waaid, Vector3 pos, bool fAllowReplay)
	{
		s_fHasPoint = true;
		s_posPoint = pos;
		SetTeleport(waaid, fAllowReplay);

		// Within the waa on screen nothing loads; the player just moves there.
		if (!s_fGoingToTeleport && instance != null)
			instance.MovePlayer(pos);
	}

	// A teleport that may not be replayed always loads afresh, even into the waa on screen.
	static void SetTeleport(string waaid, bool fAllowReplay)
	{
		s_waareqTeleport.waaid = waaid;
		s_waareqTeleport.flags = WaaRequestFlags.None;
		if (!fAllowReplay)
			s_waareqTeleport.uid = s_uidNext++;
		s_fGoingToTeleport = instance == null || !fAllowReplay || waaid != instance.m_waareqLoaded.waaid;
	}

	public static void ForceNextTeleport()
	{
		s_waareqTeleport.uid = s_uidNext++;
		s_fGoingToTeleport = true;
	}

	public static void SetFacingNextTeleport(string strFacing)
	{
		SetFacingNextTeleport(strFacing == "left" ? TFN.True : (strFacing == "right" ? TFN.False : TFN.Nil));
	}

	/// <summary>
	/// True faces left, False right, Nil keeps the data's facing.
	/// </summary>
	public static void SetFacingNextTeleport(TFN tfnFaceLeft)
	{
		s_tfnFacing = tfnFaceLeft;
	}

	public static void SetFadePatternsNextTeleport(string strFadePattern, string strFadePatternNext)
	{
		s_strFadePattern = strFadePattern;
		s_strFadePatternNext = strFadePatternNext;
	}

	public static void FadeUINextTeleport()
	{
		s_fFadeUINext = true;
	}

	public static void NoHdrNextTeleport()
	{
		s_fNoHdrNext = true;
	}

	/// <summary>
	/// Runs the script once the next load is done (or at RunPostTransitionScript).
	/// </summary>
	public static void RunAfterNextTransition(string strScript, string strNode, bool fModal)
	{
		s_strScriptAfter = strScript;
		s_strNodeAfter = strNode;
		s_fModalAfter = fModal;
	}

	public static void RunPostTransitionScript()
	{
		if (string.IsNullOrEmpty(s_strScriptAfter))
			return;

		string strScript = s_strScriptAfter;
		s_strScriptAfter = null;
		var ectx = new MEvalContext("post transition", ScriptRunFlags.Default);
		if (s_fModalAfter)
			ScriptContext.RunScriptModal(ectx, strScript, s_strNodeAfter);
		else
			ScriptContext.RunScript(ectx, strScript, s_strNodeAfter);
	}

	public static void RecreateWorldCamera()
	{
		if (instance == null || instance.followCamera == null)
			return;

		// A clone keeps the camera's settings.
		Transform xfmOld = instance.followCamera.transform;
		GameObject gobjNew = Instantiate(xfmOld.gameObject);
		gobjNew.name = xfmOld.gameObject.name;
		Transform xfmNew = gobjNew.transform;
		xfmNew.SetParent(xfmOld.parent, false);
		xfmNew.localPosition = xfmOld.localPosition;
		xfmNew.localRotation = xfmOld.localRotation;
		Destroy(xfmOld.gameObject);
		instance.followCamera = gobjNew.GetComponent<FollowCamera>();
		instance.followCamera.Cut();
	}

	// --- cold storage

	/// <summary>
	/// An element naming a "coldstorage" template gets the template's keys under its own.
	/// </summary>
	public static MWaa.MElement MeleResolveColdStorage(MWaa.MElement mele)
	{
		if (mele == null)
			return null;
		string strCold = mele.GetString("coldstorage", null, false);
		if (string.IsNullOrEmpty(strCold))
			return mele;
		MWaa.MElement meleCold = MWaa.ElementFromColdStorage(strCold, true);
		if (meleCold == null)
			return mele;

		MWaa.MElement meleOut = mele.Clone();
		meleOut.CopyNoOverwrite(meleCold);
		return meleOut;
	}

	// --- element scripts

	public static bool FIsPlayerTriggering(Element ele)
	{
		PlayerController pc = PlayerController.instance;
		if (pc == null || ele == null)
			return false;
		// The player's box touching the trigger counts, as the approach spot beside it expects.
		PathMesh.Mm mm;
		Vector2 pos = pc.transform.position.Xz();
		return ele.FGetTrigger(out mm) && mm.FTouches(new PathMesh.Mm { min = pos - pc.playerSize * 0.5f, max = pos + pc.playerSize * 0.5f });
	}

	public static void RunElementScript(Element ele)
	{
		RunScriptForElement(ele, Vector3.zero, false);
	}

	// A child element without a script of its own runs its parent's.
	static void RunScriptForElement(Element ele, Vector3 posShot, bool fShot)
	{
		if (ele == null || ele.element == null)
			return;

		Element eleParent = null;
		string strParent = ele.element.parentElement;
		if (!string.IsNullOrEmpty(strParent) && instance != null)
			eleParent = instance.ElementForId(strParent);

		Element eleScript = ele;
		ScriptCallInfo sci = ele.scriptinfo;
		if (sci.isNone && eleParent != null)
		{
			eleScript = eleParent;
			sci = eleParent.scriptinfo;
		}
		if (sci.isNone)
			return;

		Popup.PrimePopup(ele, eleParent);
		if (!fShot)
		{
			RunElementHook(eleScript, sci, "element", ScriptRunFlags.Default);
			return;
		}
		MWaa.MElement mele = eleScript.element;
		ScriptContext.RunScript("element " + mele.id, ScriptRunFlags.Default, sci.script, sci.label,
			"element", mele, "me", mele, ScriptContext.KEY_SCRIPT_CONTEXT_DATA, mele,
			ScriptContext.KEY_SCRIPT_CONTEXT_SHOOT_X, ((int)posShot.x).ToString(),
			ScriptContext.KEY_SCRIPT_CONTEXT_SHOOT_Y, ((int)posShot.y).ToString());
	}

	static void RunElementHook(Element ele, ScriptCallInfo sci, string strPurpose, ScriptRunFlags srf)
	{
		if (sci.isNone)
			return;
		MWaa.MElement mele = ele.element;
		ScriptContext.RunScript(strPurpose + " " + mele.id, srf, sci.script, sci.label,
			"element", mele, "me", mele, ScriptContext.KEY_SCRIPT_CONTEXT_DATA, mele);
	}

	/// <summary>
	/// A click on an element: the player walks over first, then its script runs.
	/// </summary>
	public void OnShootElement(Element ele, Vector3 pos)
	{
		if (ele == null || ele.isPlayer || isLoadingOrGoingToLoad)
			return;

		PlayerController pc = PlayerController.instance;
		if (pc == null || hidePlayer || FIsPlayerTriggering(ele))
		{
			m_eleWalkTarget = null;
			RunScriptForElement(ele, pos, true);
			return;
		}

		m_eleWalkTarget = ele;
		m_posShot = pos;
		m_tWalkGiveUp = ClockState.T(Clock.World) + WALK_TO_TIMEOUT;
		// The approach spot is beside the trigger, so standing there counts as arriving.
		m_posWalkGoal = ele.PosApproach(pc.transform.position, pc.playerSize * 0.5f, pos);
		BodyBuilder bb = pc.bodybuilder;
		if (bb != null)
			bb.PathTo(m_posWalkGoal, 0f, null, ScriptQueue.EventID.None, true, false);
	}

	public void RunPlayerAction()
	{
		if (m_eleAction != null && !isLoadingOrGoingToLoad)
			RunScriptForElement(m_eleAction, m_eleAction.positionTransform.position, false);
	}

	// --- elements

	public Element ElementForId(speedstr strId)
	{
		Element ele;
		if (speedstr.IsNullOrEmpty(strId) || !m_mpIdEle.TryGetValue(strId, out ele))
			return null;
		return ele;
	}

	/// <summary>
	/// Brings the live element in line with its data: made, rebuilt or removed.
	/// </summary>
	public void UpdateElement(speedstr strId)
	{
		if (waa == null || speedstr.IsNullOrEmpty(strId))
			return;

		MWaa.MElement mele = waa.ElementForId(strId);
		Element ele = ElementForId(strId);
		if (mele == null)
		{
			if (ele != null)
				DestroyElement(strId, ele);
			return;
		}

		if (ele == null)
			CreateElement(strId, mele);
		else
			InitElement(ele, mele);
	}

	public void UpdateElementsAfterScript()
	{
		if (waa == null || m_fUpdating)
			return;

		m_fUpdating = true;
		try
		{
			foreach (speedstr strId in new List<speedstr>(m_mpIdEle.Keys))
			{
				if (!waa.elements.ContainsKey(strId))
					DestroyElement(strId, m_mpIdEle[strId]);
			}
			foreach (speedstr strId in new List<speedstr>(waa.elements.Keys))
				UpdateElement(strId);
		}
		finally
		{
			m_fUpdating = false;
		}
	}

	/// <summary>
	/// Takes the element out of the data; the live one goes at the next update.
	/// </summary>
	public bool FTryRemoveElement(string strId)
	{
		if (waa == null || string.IsNullOrEmpty(strId))
			return false;
		return waa.elements.Remove(strId);
	}

	void CreateElement(speedstr strId, MWaa.MElement mele)
	{
		var gobj = new GameObject(mele.id, typeof(Element));
		gobj.transform.SetParent(elementParent, false);
		Element ele = gobj.GetComponent<Element>();
		ele.isPlayer = m_fHasPlayer && strId == ID_PLAYER;
		m_mpIdEle[strId] = ele;
		InitElement(ele, mele);

		// oncreate runs once, for an element that shows; its edits then rebuild it.
		if (ele.condition && ele.hasOnCreateScript)
		{
			RunElementHook(ele, ele.onCreateScript, "oncreate", ScriptRunFlags.None);
			if (ele != null && ele.element != null)
				InitElement(ele, ele.element);
		}
	}

	// A rebuilt element gets its shootables wired to its clicks.
	void InitElement(Element ele, MWaa.MElement mele)
	{
		if (!ele.FInit(mele) || ele.isPlayer)
			return;
		foreach (var sh in ele.GetComponentsInChildren<Shootable>(true))
		{
			sh.onShoot -= ele.OnShoot;
			sh.onShoot += ele.OnShoot;
		}
	}

	void DestroyElement(speedstr strId, Element ele)
	{
		m_mpIdEle.Remove(strId);
		if (ele == m_eleAction)
		{
			m_eleAction = null;
			m_strActionPrompt = null;
		}
		if (ele == m_eleWalkTarget)
			m_eleWalkTarget = null;
		if (ele != null)
		{
			ele.PrepareForDestruction();
			Destroy(ele.gameObject);
		}
	}

	void ClearElements()
	{
		foreach (var kvp in new List<KeyValuePair<speedstr, Element>>(m_mpIdEle))
			DestroyElement(kvp.Key, kvp.Value);
		m_eleAction = null;
		m_strActionPrompt = null;
		m_eleWalkTarget = null;
	}

	void MovePlayer(Vector3 pos)
	{
		Element ele = ElementForId(ID_PLAYER);
		if (ele == null || !ele.isPlayer)
			return;
		ele.transform.position = pos;
		ele.UpdateDataPosition();
	}

	// --- bounds and camera

	/// <summary>
	/// The waa's edges widened by what the world camera sees at pos's depth.
	/// </summary>
	public void GetLeftAndRight(Vector3 pos, out float xLeft, out float xRight)
	{
		float dX = 0f;
		Camera cam = worldCamera;
		if (cam != null)
		{
			float dDepth = Mathf.Abs(pos.z - cam.transform.position.z);
			dX = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * cam.aspect * dDepth;
		}
		xLeft = leftEdge - dX;
		xRight = rightEdge + dX;
	}

	public bool FIsIntersecting(Vector3 pos, float dX, float dZ)
	{
		foreach (Element ele in m_mpIdEle.Values)
		{
			if (ele != null && !ele.isPlayer && ele.condition && ele.FIsIntersecting(pos, dX, dZ))
				return true;
		}
		return false;
	}

	/// <summary>
	/// The "interesting" element (not the player) nearest to x.
	/// </summary>
	public bool FGetNearestInterestPosition(float x, Element elePlayer, out Vector3 pos)
	{
		pos = Vector3.zero;
		float dXBest = float.MaxValue;
		foreach (Element ele in m_mpIdEle.Values)
		{
			if (ele == null || ele == elePlayer || ele.isPlayer || !ele.condition || ele.element == null || !ele.element.interesting)
				continue;
			Vector3 posEle = ele.positionTransform.position;
			float dX = Mathf.Abs(posEle.x - x);
			if (dX < dXBest)
			{
				dXBest = dX;
				pos = posEle;
			}
		}
		return dXBest < float.MaxValue;
	}

	// --- lifecycle

	void Awake()
	{
		instance = this;

		if (elementParent == null)
		{
			elementParent = new GameObject("elements").transform;
			elementParent.SetParent(transform, false);
		}
		if (followCamera == null)
		{
			var gobjCam = new GameObject("world_camera", typeof(Camera), typeof(FollowCamera));
			gobjCam.transform.SetParent(transform, false);
			followCamera = gobjCam.GetComponent<FollowCamera>();
		}
		if (GetComponentInChildren<PathMesh>() == null)
			gameObject.AddComponent<PathMesh>();
		if (GetComponentInChildren<GroundTouchDetector>() == null)
		{
			// the ground, the plane y = 0, where a press held walks the player
			var gobjGround = new GameObject("ground", typeof(GroundTouchDetector));
			gobjGround.transform.SetParent(transform, false);
			gobjGround.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			float d = 100000f;
			gobjGround.GetComponent<GroundTouchDetector>().SetPoly(new[] { new Vector2(-d, -d), new Vector2(d, -d), new Vector2(d, d), new Vector2(-d, d) });
		}
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	void Update()
	{
		WaaRequest waareq = WaaRequest.None;
		GameStateMachine.FTryGetWaareq(ref waareq);

		switch (m_state)
		{
		case State.Idle:
			if (FWantsLoad(waareq))
				BeginLoad(waareq);
			else
				UpdatePlayer();
			break;

		case State.Fading:
			// The swap waits until the loading screen covers it.
			if (m_lss == null || m_lss.isFaded)
				Load();
			break;
		}
	}

	bool FWantsLoad(WaaRequest waareq)
	{
		if (waareq.isNone)
			return false;
		return waareq.waaid != m_waareqLoaded.waaid || waareq.uid != m_waareqLoaded.uid;
	}

	void BeginLoad(WaaRequest waareq)
	{
		m_waareqLoading = waareq;
		m_state = State.Fading;
		s_fGoingToTeleport = false;

		bool fFadeUI = s_fFadeUINext || (waareq.flags & WaaRequestFlags.FadeUI) != 0;
		// A tip shows on a move to another area within a game (it pauses the world); not on the
		// title, nor on a save's first load, which fades the UI too.
		bool fShowTip = !fFadeUI && GameStateMachine.HasState(GameplayState.NAME) && waareq.waaid != m_waareqLoaded.waaid;
		m_lss = new LoadingScreenState(fFadeUI, fShowTip, s_strFadePattern, s_strFadePatternNext);
		GameStateMachine.Push(m_lss);
	}

	void Load()
	{
		WaaRequest waareq = m_waareqLoading;
		if (waa != null && waareq.waaid == m_waareqLoaded.waaid && onWaaReloading != null)
			onWaaReloading(this);
		if (onWaaWillLoad != null)
			onWaaWillLoad(this);

		ClearElements();
		m_state = State.Idle;
		m_lss = null;
		m_waareqLoaded = waareq;
		waaid = waareq.waaid;
		m_fSuppressTitleCard = (waareq.flags & WaaRequestFlags.SuppressTitleCard) != 0;
		s_fFadeUINext = false;
		s_fNoHdrNext = false;
		s_strFadePattern = null;
		s_strFadePatternNext = null;

		MWaa waaData = ModelManager.GetWaa(waareq.waaid);
		if (waaData == null)
		{
			Debug.LogError("No waa named " + waareq.waaid);
			waa = null;
			return;
		}

		// A copy, so what scripts change lasts only while the waa is on screen.
		waa = waaData.Clone();
		leftEdge = waa.GetFloat("leftedge", 0f, false);
		rightEdge = waa.GetFloat("width", 1024f, false);
		MBucket bucketCam = MCamera.BucketLookup(waa.GetString("camera", null, false));
		cameraTilt = bucketCam.GetFloat("tilt", WorldConstants.DEFAULT_CAMERA_TILT, false);
		isInterior = bucketCam.GetBool("interior", false, false);

		foreach (speedstr strId in new List<speedstr>(waa.elements.Keys))
			waa.elements[strId] = MeleResolveColdStorage(waa.elements[strId]);

		// In a game the player is where the waa on screen is; the map starts from it.
		if (GameStateMachine.HasState(GameplayState.NAME))
			MPlayer.instance.SetLocation(waa.id);
		m_fHasPlayer = GameStateMachine.HasState(GameplayState.NAME) && !waa.GetBool("hideplayer", false, false);
		if (m_fHasPlayer)
			AddPlayerData();

		m_fUpdating = true;
		try
		{
			foreach (speedstr strId in new List<speedstr>(waa.elements.Keys))
			{
				if (waa.elements.ContainsKey(strId) && ElementForId(strId) == null)
					CreateElement(strId, waa.elements[strId]);
			}
		}
		finally
		{
			m_fUpdating = false;
		}

		Element elePlayer = ElementForId(ID_PLAYER);
		if (elePlayer != null && elePlayer.isPlayer && elePlayer.bodybuilder != null && s_tfnFacing != TFN.Nil)
			elePlayer.bodybuilder.faceLeft = s_tfnFacing == TFN.True;
		s_tfnFacing = TFN.Nil;

		if (clutter != null)
			clutter.Repopulate();
		PathMesh.Rebuild(rightEdge);
		if (followCamera != null)
			followCamera.Cut();

		if (onWaaLoaded != null)
			onWaaLoaded(this);
		RunPostTransitionScript();
	}

	// The avatar's data: the waa's own "player", else cold storage, else the actor; placed at the
	// teleport point when there is one.
	void AddPlayerData()
	{
		MWaa.MElement mele = waa.ElementForId(ID_PLAYER);
		if (mele == null)
		{
			MWaa.MElement meleCold = MWaa.ElementFromColdStorage(ID_PLAYER, true);
			MActor actor = meleCold == null ? ModelManager.GetActor(ID_PLAYER) : null;
			var data = meleCold != null ? meleCold.data.Clone() : (actor != null ? actor.data.Clone() : new Dictionary<speedstr, string>());
			mele = MeleResolveColdStorage(new MWaa.MElement(ID_PLAYER, data, waa.id));
			mele.SetId(ID_PLAYER);
			waa.elements[ID_PLAYER] = mele;
		}

		if (s_fHasPoint && s_waareqTeleport.waaid == waa.id)
		{
			mele.SetInt("x", (int)s_posPoint.x);
			mele.SetInt("z", (int)(s_posPoint.z / WorldConstants.YZ_TO_WORLD_Z));
		}
		else if (!mele.HasKey("x"))
		{
			mele.SetInt("x", (int)((leftEdge + rightEdge) * 0.5f));
			mele.SetInt("z", (int)(WorldConstants.WALK_Z * 0.25f / WorldConstants.YZ_TO_WORLD_Z));
		}
	}

	// Trigger volumes, the action on offer and a pending walk to a clicked element.
	void UpdatePlayer()
	{
		PlayerController pc = PlayerController.instance;
		if (waa == null || pc == null || hidePlayer)
		{
			m_eleAction = null;
			m_strActionPrompt = null;
			return;
		}
		if (ClockState.IsPaused(Clock.World))
			return;

		Vector2 posPlayer = pc.transform.position.Xz();
		m_aryEleScratch.Clear();
		m_aryEleScratch.AddRange(m_mpIdEle.Values);

		Element eleAction = null;
		float dsBest = float.MaxValue;
		foreach (Element ele in m_aryEleScratch)
		{
			if (ele == null || ele.isPlayer || ele.element == null)
				continue;

			PathMesh.Mm mm;
			bool fInTrigger = ele.condition && FIsPlayerTriggering(ele);
			// The volume is the footprint its volume flags give it, else the trigger.
			bool fIn = ele.condition && ele.FGetVolume(out mm) ? mm.FContains(posPlayer) : fInTrigger;
			if (fIn != ele.isTriggered)
			{
				ele.isTriggered = fIn;
				RunElementHook(ele, fIn ? ele.onEnterVolumeScript : ele.onExitVolumeScript, fIn ? "onentervolume" : "onexitvolume", ScriptRunFlags.Default);
				if (ele.volumeFlags != null && MPlayer.instance != null)
				{
					foreach (string strFlag in ele.volumeFlags)
						MPlayer.instance.SetBool(strFlag.Trim(), fIn);
				}
			}

			if (fInTrigger && !ele.scriptinfo.isNone)
			{
				float ds = Mathf.Abs(ele.positionTransform.position.x - posPlayer.x);
				if (ds < dsBest)
				{
					dsBest = ds;
					eleAction = ele;
				}
			}
		}

		m_eleAction = eleAction;
		m_strActionPrompt = eleAction != null ? eleAction.element.GetString("action", ACTION_DEFAULT, false) : null;

		if (m_eleWalkTarget != null)
		{
			if (FIsPlayerTriggering(m_eleWalkTarget) || (posPlayer - m_posWalkGoal.Xz()).sqrMagnitude < 1f)
			{
				Element ele = m_eleWalkTarget;
				m_eleWalkTarget = null;
				RunScriptForElement(ele, m_posShot, true);
			}
			else if (ClockState.T(Clock.World) > m_tWalkGiveUp)
			{
				m_eleWalkTarget = null;
			}
		}
	}
}
