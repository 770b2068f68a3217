/*
 * Builds an interactive travel map from MMap data and animates the player's marker along a found
 * path to the chosen place. Load turns each map node into a clickable icon keyed by its waaid. It
 * also collects icon, map and border rectangles as obstacles for PathFindMap. Input comes through
 * HandleKeys and icon clicks and feeds a State machine: SetState runs exit work for the old state
 * and entry work for the new one, and UpdateState keeps stepping it. The machine moves the home
 * indicator, stops partway for an encounter script, then finishes the trip, returns from a wander,
 * or closes through onClose.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using System;
using Newtonsoft.Json;
using System.Linq;
using Random = UnityEngine.Random;
using Action = System.Action;

public class MapScroll : MonoBehaviour
{
	const string RANDOM_ENCOUNTER_SCRIPT = "world_randomencounter";
	const string BUS_STOP_SCRIPT = "world_busstop";
	const string KEY_TRAVEL_TO = "travelto";
	const string KEY_TRAVEL_FROM = "travelfrom";
	const string KEY_REGION_TO = "regionto";
	const string KEY_WANDERING = "wandering";
	const string KEY_PARENT_WAA = "parentwaa";
	const double PATHING_TIMEOUT = 20;

	/// <summary>
	/// Set in Awake and cleared in OnDestroy, so positionText returns null while no map exists.
	/// </summary>
	static MapScroll instance;
	public static string positionText
	{
		get
		{
			if (instance == null)
				return null;
			return instance.StrPosition();
		}
	}

	public Image map;
	public RectTransform iconParent;
	public MapIcon iconPrefab;
	public RectTransform homeIndicator;
	public float homeIndicatorOffset = 60;
	public float homeIndicatorOnTime = 0.5f;
	public float homeIndicatorOffTime = 0.25f;
	public float keyboardMoveSpeed = 256;
	public float wanderRange = 100;
	public float pathingSpeed = 100;
	public Vector2 encounterPathFraction = new Vector2(0.3f, 0.7f);
	public float pauseAfterEncounterTime = 1f;
	public float reticleRadius = 30;
	public float focusedIconScale = 1.2f;
	public PortraitBuilder playerPortrait;
	public PortraitBuilder companionPortrait;

	public GameObject closeButton;
	public GameObject closeButtonAlt;
	public GameObject wanderButton;
	public GameObject busStopButton;
	public Rotator reticle;

	public string mapId { get; set; }
	public bool isTravelling { get; private set; }
	public string waaidTravel { get; private set; }
	public string musicTravel { get; private set; }
	public float musicVolume { get; private set; }
	public bool isWandering { get; private set; }

	/// <summary>
	/// Player location captured once in Awake; travel and wander start from here, and a reload does
	/// not refresh it.
	/// </summary>
	string m_waaidBase;
	/// <summary>
	/// One icon per node waaid; a later node with the same waaid replaces the earlier entry.
	/// </summary>
	Dictionary<string, MapIcon> m_mpWaaidMicon = new Dictionary<string, MapIcon>();
	bool m_fAllowWander;
	bool m_fAllowBusStop;
	float m_rScale;
	State m_state;
	double m_tState;
	RectTransform m_rtMap;
	/// <summary>
	/// Update calls Load again whenever ModelManager.loadCount rises above this value.
	/// </summary>
	int m_nLoadCount;
	List<PathFindMap.Obstacle> m_aryObs = new List<PathFindMap.Obstacle>();
	/// <summary>
	/// Obstacle index of the starting icon, passed to the pathfinder; -1 when the start has no icon
	/// obstacle.
	/// </summary>
	int m_iObsStart = -1;
	Vector2 m_posPathStart;
	Vector2 m_posPathEnd;
	List<Vector2> m_aryPosPath;
	/// <summary>
	/// Cumulative distance from m_posPathStart to each point of m_aryPosPath, filled when
	/// FollowPath is entered.
	/// </summary>
	List<float> m_arySPath = new List<float>();
	int m_iPosPath;
	/// <summary>
	/// Progress along the path as a fraction of total length; m_uPathGoal is the fraction at which
	/// the leg stops.
	/// </summary>
	float m_uPath;
	float m_uPathGoal;
	/// <summary>
	/// Speed multiplier for the marker, kept at 0.1 or more by Awake.
	/// </summary>
	float m_rsvHorse = 1;
	State m_statePostPath;
	public Action onClose;
	public Action onClickIcon;
	MapIcon m_miconNearReticle;
	/// <summary>
	/// Handle returned by ControlLegend.NGroupPush; 0 means no group is pushed.
	/// </summary>
	int m_ctrlgrpPushed;

	void Awake()
	{
		m_rtMap = map.transform as RectTransform;

		iconPrefab.gameObject.SetActive(false);

		m_waaidBase = MPlayer.instance.location;

		m_fAllowWander = UICondition.MAP_WANDER_STOP_BUTTON_ENABLED.F();
		m_fAllowBusStop = UICondition.MAP_BUS_STOP_BUTTON_ENABLED.F();

		RefreshPortraits();

		m_rsvHorse = Mathf.Max(MPermaflags.horseSpeed, 0.1f);

		instance = this;
	}

	void OnDestroy()
	{
		instance = null;
		ControlLegend.NGroupPop(m_ctrlgrpPushed);
		m_ctrlgrpPushed = 0;
	}

	void Start()
	{
		SetState(State.Interactable);
	}

	/// <summary>
	/// Reduces a location id to its map-level root: the waa's "parentwaa" value if set, otherwise
	/// the text before the first underscore, so "town_inn" gives "town". Null or empty input is
	/// returned as is.
	/// </summary>
	public static string StrRootWaa(string strIn)
	{
		if (string.IsNullOrEmpty(strIn))
			return strIn;

		MWaa waa = ModelManager.GetWaa(strIn);
		if (waa != null)
		{
			string strActingParent = waa.GetString(KEY_PARENT_WAA, null, false);
			if (!string.IsNullOrEmpty(strActingParent))
				return strActingParent;
		}

		int iUnderscore = strIn.IndexOf('_');
		if (iUnderscore >= 0)
			return strIn.Substring(0, iUnderscore);
		return strIn;
	}

	/// <summary>
	/// Rebuilds everything from mapId. It runs on the first state change out of Nil and after each
	/// model reload.
	/// </summary>
	void Load()
	{
		foreach (MapIcon ch in m_mpWaaidMicon.Values)
			GameObject.Destroy(ch.gameObject);
		m_mpWaaidMicon.Clear();
		m_aryObs.Clear();

		m_nLoadCount = ModelManager.loadCount;
		var map = MMap.MapFind(mapId);
		if (map == null)
			return;

		waaidTravel = map.waaidTravel;
		musicTravel = map.musicTravel;
		musicVolume = map.musicVolume;

		m_rScale = 1;
		// Node coordinates are in sprite pixels; the scale turns them into canvas units. For
		// example, 100 reference pixels per unit over a 200 pixels-per-unit sprite gives 0.5.
		Sprite spr = SpriteLoader.SpriteLoadRectQuick(map.background, 200);
		if (spr != null)
		{
			this.map.sprite = spr;
			this.map.SetNativeSize();
			Canvas canvas = GetComponentInParent<Canvas>();
			if (canvas != null)
			{
				canvas = canvas.rootCanvas;
				m_rScale = canvas.referencePixelsPerUnit / spr.pixelsPerUnit;
			}
		}
		m_rtMap.localEulerAngles = m_rtMap.localEulerAngles.WithZ(map.backgroundAngle);
		iconParent.parent.localEulerAngles = iconParent.parent.localEulerAngles.WithZ(map.rotateIconsWithBackground ? 0 : -map.backgroundAngle);

		// waaid picks the icon that marks where the player stands: the waa's "map_waa" override,
		// otherwise its root id.
		string waaid = "";
		if (Waa.instance != null)
		{
			MWaa waa = Waa.instance.waa;
			if (waa != null)
			{
				waaid = waa.GetString("map_waa", null, false);
				if (string.IsNullOrEmpty(waaid))
					waaid = StrRootWaa(waa.id);
			}
		}

		Rect rectMin = m_rtMap.rect;
		// Bounds start at the map rect (y runs downward into negatives) and grow to include every
		// icon; the border obstacles are built from them.
		Vector2 posMin = new Vector2(0, -rectMin.size.y);
		Vector2 posMax = new Vector2(rectMin.size.x, 0);
		Vector2 posHome = Vector2.zero;


		// Seeding gives the same icon tilts for a given map each time; the saved state is restored
		// afterwards so other random draws are not disturbed.
		Random.State state = Random.state;
		Random.InitState(map.iconAngleSeed);
		for (int inode = 0; inode < map.nodes.Count; ++inode)
		{
			MMap.Node node = map.nodes[inode];
			float nodeX = node.x;
			float nodeY = node.y;

			// Check movable map icon position
			if (node.isMovable)
			{
				string strMovableIconPositionLocationString = MPlayer.instance.StrMovableMapIconCoords(node.id);
				if (!String.IsNullOrEmpty(strMovableIconPositionLocationString))
				{
					// Stored coords are "x,y" integers in map pixels; int.Parse throws on anything
					// else.
					string[] movableIconCoords = strMovableIconPositionLocationString.Split(',');
					if (movableIconCoords.Length == 2) {
						nodeX = int.Parse(movableIconCoords[0]);
						nodeY = int.Parse(movableIconCoords[1]);
					}
				}
			}

			nodeX *= m_rScale;
			// Map y grows downward while UI y grows upward, hence the negation.
			nodeY *= -m_rScale;
			MapIcon micon = GameObject.Instantiate<MapIcon>(iconPrefab);
			m_mpWaaidMicon[node.waaid] = micon;
			micon.sprite = SpriteLoader.SpriteDontCareForName(node.icon, 200);
			micon.gameObject.name = node.id;
			micon.id = node.id;
			micon.waaid = node.waaid;
			micon.region = node.region;
			micon.text = node.text;
			micon.isMovable = node.isMovable;
			micon.transform.SetParent(iconParent, false);
			micon.transform.localEulerAngles = micon.transform.localEulerAngles.WithZ(ExtensionMethods.Rand(map.iconAngleRange));
			SetIconPosition(micon, nodeX, nodeY);
			micon.gameObject.SetActive(true);
			micon.onClick += OnClickIcon;
			if (node.waaid == waaid)
				posHome = micon.transform.localPosition;
			posMin = Vector2.Min(posMin, micon.transform.localPosition);
			posMax = Vector2.Max(posMax, micon.transform.localPosition);
			if (map.makeIconObstacles)
			{
				RectTransform rt = micon.transform as RectTransform;
				LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
				Rect rect = rt.rect;
				PathFindMap.Obstacle ob;
				ob.min = (Vector2)rt.localPosition + rect.min;
				ob.max = (Vector2)rt.localPosition + rect.max;
				// The index is taken before Add, so it addresses this icon's rectangle; the
				// pathfinder receives it as the start obstacle.
				micon.obstacleIndex = m_aryObs.Count;
				m_aryObs.Add(ob);
			}
		}
		Random.state = state;

		RefreshIconPositions();
		SetHome(PosHomeIndicator(posHome));
		reticle.transform.localPosition = posHome;

		foreach (MMap.Obstacle oMap in map.obstacles)
		{
			PathFindMap.Obstacle o;
			o.min.x = oMap.xMin * m_rScale;
			// Negating y swaps the roles of yMin and yMax, so yMax gives the new minimum.
			o.min.y = -oMap.yMax * m_rScale;
			o.max.x = oMap.xMax * m_rScale;
			o.max.y = -oMap.yMin * m_rScale;
			m_aryObs.Add(o);
		}
		//add a border around the whole map, to stop the travel lines from going off image
		if (posMin.x < posMax.x && posMin.y < posMax.y) //sanity check
		{
			PathFindMap.Obstacle o;

			// Four strips, each 1 unit thick, just outside the bounds box. With posMin (-10,-500)
			// and posMax (800,0), the bottom strip spans (-11,-501) to (801,-500).
			o.min.x = posMin.x - 1;
			o.min.y = posMin.y - 1;
			o.max.x = posMax.x + 1;
			o.max.y = posMin.y;
			m_aryObs.Add(o);

			o.min.x = posMin.x - 1;
			o.min.y = posMax.y;
			o.max.x = posMax.x + 1;
			o.max.y = posMax.y + 1;
			m_aryObs.Add(o);

			o.min.x = posMin.x - 1;
			o.min.y = posMin.y - 1;
			o.max.x = posMin.x;
			o.max.y = posMax.y + 1;
			m_aryObs.Add(o);

			o.min.x = posMax.x;
			o.min.y = posMin.y - 1;
			o.max.x = posMax.x + 1;
			o.max.y = posMax.y + 1;
			m_aryObs.Add(o);
		}

		PathFindMap.SetObstacles(m_aryObs);

		RefreshIconVisibility();
	}

	/// <summary>
	/// posWorld is the stored position that RefreshIconPositions and path lookups read back.
	/// </summary>
	void SetIconPosition(MapIcon micon, float x, float y)
	{
		micon.transform.localPosition = new Vector3(x, y);
		micon.posWorld = new Vector2(x, y);
	}

	void RefreshIconPositions()
	{
		foreach (MapIcon micon in m_mpWaaidMicon.Values)
		{
			Vector2 pos = micon.posWorld;
			micon.transform.localPosition = pos;
		}
	}

	void SetMovableIconPosition(MapIcon micon, Vector2 pos)
	{
		// Saves truncated integers with y negated back to map convention, in the "x,y" form Load
		// parses.
		string strPos = $"{(int)pos.x},{(int)-pos.y}";
		MPlayer.instance.SetMovableMapIconCoords(micon.id, strPos);
		micon.transform.localPosition = pos;
		micon.posWorld = pos;
	}

	/// <summary>
	/// An icon shows when its "map_" + id flag is set, or when it is movable and sits at the
	/// player's root location. Only a shown, unvisited icon can be marked new.
	/// </summary>
	void RefreshIconVisibility()
	{
		List<speedstr> aryNewLocations = MPlayer.instance.GetArray("new_map_locations");
		List<speedstr> aryUnvisitedLocation = MPlayer.instance.GetArray("unvisited_map_locations");

		foreach (MapIcon micon in m_mpWaaidMicon.Values)
		{
			bool fActive = MPlayer.instance.GetBool("map_" + micon.id, false, false);
			if (micon.isMovable && StrRootWaa(m_waaidBase) == micon.waaid)
				fActive = true;
			micon.gameObject.SetActive(fActive);
			if (fActive)
			{
				micon.isUnvisited = aryUnvisitedLocation.Contains(micon.id);
				if (micon.isUnvisited)
					micon.isNew = aryNewLocations.Contains(micon.id);
				else
					micon.isNew = false;
			}
		}
	}

	void RefreshPortraits()
	{
		// A portrait is hidden when its configure call returns null.
		if (playerPortrait != null && playerPortrait.ConfigureForPlayer() == null)
			playerPortrait.gameObject.SetActive(false);
		if (companionPortrait != null && companionPortrait.ConfigureForElement("companion") == null)
			companionPortrait.gameObject.SetActive(false);
	}

	/// <summary>
	/// The reticle spins only while an icon is within reach of it.
	/// </summary>
	void SetIconNearReticle(MapIcon micon)
	{
		if (micon == m_miconNearReticle)
			return;
		m_miconNearReticle = micon;
		reticle.rotating = m_miconNearReticle != null;
	}

	void OnClickIcon(MapIcon micon)
	{
		GoTo(micon);
	}

	/// <summary>
	/// Records from, to, region and a cleared wander flag in player data; later states read them
	/// back.
	/// </summary>
	void GoTo(MapIcon micon)
	{
		MPlayer.instance.SetString(KEY_TRAVEL_FROM, m_waaidBase);
		MPlayer.instance.SetString(KEY_TRAVEL_TO, micon.waaid);
		MPlayer.instance.SetString("regionto", micon.region);
		MPlayer.instance.SetBool(KEY_WANDERING, false);
		SetState(State.IconClicked);
	}

	/// <summary>
	/// Unknown locations map to the origin rather than failing.
	/// </summary>
	Vector2 PosFromWaaid(string waaid)
	{
		waaid = StrRootWaa(waaid);
		MapIcon micon;
		if (!m_mpWaaidMicon.TryGetValue(waaid, out micon))
			return Vector2.zero;
		return micon.posWorld;
	}
 
	int IobsFromWaaid(string waaid)
	{
		waaid = StrRootWaa(waaid);
		MapIcon micon;
		if (!m_mpWaaidMicon.TryGetValue(waaid, out micon))
			return -1;
		return micon.obstacleIndex;
	}
 
	/// <summary>
	/// True only when the indicator rect, moved to pos, lies fully inside this object's rect.
	/// </summary>
	bool FIsSafeHomePosition(Vector2 pos)
	{
		Rect rect = homeIndicator.rect;
		Rect rectBounds = (base.transform as RectTransform).rect;
		if (rect.xMin + pos.x < rectBounds.xMin
			|| rect.yMin + pos.y < rectBounds.yMin
			|| rect.xMax + pos.x > rectBounds.xMax
			|| rect.yMax + pos.y > rectBounds.yMax
			)
			return false;
		return true;
	}

	/// <summary>
	/// Tries offsets above, below, left and right in that order, checking only the edge facing that
	/// offset. If none fits, it falls back to pos.
	/// </summary>
	Vector2 PosHomeIndicator(Vector2 pos)
	{
		Vector2 pos2 = pos.WithY(pos.y + homeIndicatorOffset);
		Rect rect = homeIndicator.rect;
		Rect rectBounds = (base.transform as RectTransform).rect;
		if (pos2.y + rect.yMax < rectBounds.yMax)
			return pos2;
		Vector2 pos3 = pos.WithY(pos.y - homeIndicatorOffset);
		if (pos3.y + rect.yMin > rectBounds.yMin)
			return pos3;
		Vector2 pos4 = pos.WithX(pos.x - homeIndicatorOffset);
		if (pos4.x + rect.xMin > rectBounds.xMin)
			return pos4;
		Vector2 pos5 = pos.WithX(pos.x + homeIndicatorOffset);
		if (pos5.x + rect.xMax < rectBounds.xMax)
			return pos5;
		return pos;
	}

	/// <summary>
	/// Requests for the current state are ignored. m_tState timestamps entry for the pause timer
	/// and the indicator blink.
	/// </summary>
	void SetState(State state)
	{
		if (state == m_state)
			return;

		switch (m_state)
		{
		case State.Nil:
			// The first leave from Nil is where the map gets built.
			Load();
			break;

		case State.Interactable:
			SetInteractable(false);
			break;

		case State.PauseAfterEncounterScript:
			// The encounter script may have changed flags or the companion, so portraits and icons
			// are refreshed afterwards.
			RefreshPortraits();
			RefreshIconVisibility();
			break;
		}

		m_state = state;
		m_tState = Clock.Dialog.T();
		switch (m_state)
		{
		case State.Interactable:
			isTravelling = false;
			SetInteractable(true);
			break;

		case State.BusStop:
			ScriptContext.RunScript("map_bus_stop_button", ScriptRunFlags.None, BUS_STOP_SCRIPT);
			break;

		case State.IconClicked:
			if (onClickIcon != null)
				onClickIcon();
			break;

		case State.StartPath:
			isTravelling = true;
			isWandering = MPlayer.instance.GetBool(KEY_WANDERING, false, false);
			m_posPathStart = (Vector2)homeIndicator.localPosition;
			m_iObsStart = IobsFromWaaid(m_waaidBase);
			// Wandering samples ten points on a circle of wanderRange around the start.
			// GAdjustPath may move aryPosTemp[1] and returns a distance; the shortest result that
			// keeps the indicator on screen wins. If none qualifies, the end stays at the start.
			if (isWandering)
			{
				Vector3 pos3 = m_posPathStart;
				float gDistMin = float.MaxValue;
				var aryPosTemp = new List<Vector2>();
				aryPosTemp.Add(m_posPathStart);
				aryPosTemp.Add(pos3);
				for (int i = 0; i < 10; ++i) //10 tries before settling for the best result we have
				{
					Vector2 pos = m_posPathStart;
					float rAngle = Random.Range(-Mathf.PI, Mathf.PI);
					pos.x += Mathf.Cos(rAngle) * wanderRange;
					pos.y += Mathf.Sin(rAngle) * wanderRange;
					aryPosTemp[1] = pos;
					float gDist = PathFindMap.GAdjustPath(aryPosTemp);
					if (gDist < gDistMin && FIsSafeHomePosition(aryPosTemp[1]))
					{
						gDistMin = gDist;
						pos3 = aryPosTemp[1];
					}
				}
				m_posPathEnd = pos3;
				m_uPathGoal = 1;
			}
			else
			{
				string waaidTo = MPlayer.instance.GetString(KEY_TRAVEL_TO, null, true);
				m_posPathEnd = PosFromWaaid(waaidTo);
				// Travel stops at a random fraction of the way, e.g. 0.3 to 0.7, where the
				// encounter script runs.
				m_uPathGoal = encounterPathFraction.Rand();
			}
			m_statePostPath = State.RunEncounterScript;
			break;

		case State.FollowPath:
			m_aryPosPath = PathFindMap.AryposFindPath(m_posPathStart, m_posPathEnd, m_iObsStart);
			m_arySPath.Clear();
			if (m_aryPosPath != null)
			{
				//pre-compute the distance travelled along the path
				float uPath = 0;
				// Example: start (0,0) and points (3,4), (3,10) give distances 5 and 11.
				Vector2 posT = m_posPathStart;
				for (int iPos = 0; iPos < m_aryPosPath.Count; ++iPos)
				{
					Vector2 posT2 = m_aryPosPath[iPos];
					uPath += (posT2 - posT).magnitude;
					m_arySPath.Add(uPath);
					posT = posT2;
				}
			}
			m_iPosPath = 0;
			m_uPath = 0;
			break;

		case State.RunEncounterScript:
			ScriptContext.RunScript("random_encounter", ScriptRunFlags.None, RANDOM_ENCOUNTER_SCRIPT);
			break;

		case State.CompletePath:
			{
				// The teleport request holds where the trip should end, possibly changed by the
				// encounter script.
				string waaid = Waa.waareqTeleport.waaid;

				if (isWandering)
				{
					string waaidTo = MPlayer.instance.GetString(KEY_TRAVEL_FROM, null, false);
					// A wander is cancelled when the teleport target is neither the starting
					// location nor the map's travel waa.
					if (waaid != waaidTo && waaid != waaidTravel)
					{
						MPlayer.instance.SetBool(KEY_WANDERING, false);
						isWandering = false;
					}
				}

				if (isWandering)
				{
					// Still wandering: swap the endpoints so the marker walks back the full way,
					// then return to Interactable.
					Vector2 pos = m_posPathStart;
					m_posPathStart = m_posPathEnd;
					m_posPathEnd = pos;
					m_uPathGoal = 1;
					m_statePostPath = State.Interactable;
				}
				else
				{
					// Otherwise the second leg runs from where the marker stopped to the teleport
					// target, then the map closes.
					m_posPathStart = (Vector2)homeIndicator.localPosition;
					m_posPathEnd = PosFromWaaid(waaid);
					m_uPathGoal = 1;
					m_statePostPath = State.ExitNow;
				}
			}
			break;

		case State.ExitNow:
			Close();
			break;
		}

		if (reticle != null)
			reticle.gameObject.SetActive(m_state == State.Interactable);
	}

	/// <summary>
	/// Loops while a step changes the state, so instant chains such as IconClicked to StartPath to
	/// FollowPath finish in one call. It stops on states that wait for time or a script.
	/// </summary>
	public void UpdateState()
	{
		double t = Clock.Dialog.T();
		State stateT;

		do
		{
			stateT = m_state;
			switch (m_state)
			{
			case State.Nil:
				SetState(State.Interactable);
				break;

			case State.BusStop:
				if (!ScriptContext.FIsHandlerRunning(ScriptType.Dialog))
				{
					// A bus-stop script that set a different teleport target ends the map;
					// otherwise control returns.
					if (Waa.waareqTeleport.waaid != m_waaidBase)
						SetState(State.ExitNow);
					else
						SetState(State.Interactable);
				}
				break;

			case State.IconClicked:
				string waaid = m_waaidBase;
				string waaidTo = MPlayer.instance.GetString(KEY_TRAVEL_TO, null, false);
				// Choosing the current location closes the map without travelling.
				if (StrRootWaa(waaid) == StrRootWaa(waaidTo))
				{
					m_posPathEnd = PosHomeIndicator(PosFromWaaid(waaid));
					SetState(State.ExitNow);
				}
				else
					SetState(State.StartPath);
				break;

			case State.StartPath:
				SetState(State.FollowPath);
				break;

			case State.FollowPath:
				AdvancePath(Clock.Dialog.Dt());
				// The small tolerance stops float error from leaving the marker short of the goal;
				// progress is then snapped to it.
				if (m_uPath > m_uPathGoal - 0.0001f)
				{
					m_uPath = m_uPathGoal;
					SetState(m_statePostPath);
				}
				break;

			case State.RunEncounterScript:
				SetState(State.WaitForEncounterScript);
				break;

			case State.WaitForEncounterScript:
				// With no dialog running, the path completes at once; otherwise it waits
				// pauseAfterEncounterTime from entering the pause state.
				if (!ScriptContext.FIsHandlerRunning(ScriptType.Dialog))
					SetState(State.CompletePath);
				else
					SetState(State.PauseAfterEncounterScript);
				break;

			case State.PauseAfterEncounterScript:
				if (t - m_tState >= pauseAfterEncounterTime)
					SetState(State.CompletePath);
				break;

			case State.CompletePath:
				SetState(State.FollowPath);
				break;
			}
		}
		while (m_state != stateT);
	}

	/// <summary>
	/// Moves the marker along the path toward the goal distance at pathingSpeed times m_rsvHorse
	/// per second.
	/// </summary>
	void AdvancePath(float dT)
	{
		// With under two points there is nothing to walk, so progress is pushed past the goal and
		// FollowPath ends at once.
		if (m_aryPosPath == null || m_aryPosPath.Count < 2)
		{
			m_uPath = m_uPathGoal + 1;
			return;
		}

		// At least 1, so the division at the end never divides by zero.
		float uT = Mathf.Max(m_arySPath[m_arySPath.Count-1], 1);
		float uShow = uT * m_uPathGoal;

		Vector2 posShow = (Vector2)homeIndicator.localPosition;
		// Current distance is the cumulative distance at the next point minus what remains to
		// reach it.
		float uPath = m_arySPath[m_iPosPath] - (m_aryPosPath[m_iPosPath] - posShow).magnitude;
		// The step is capped by the distance left to the goal. At speed 100, multiplier 1 and dt
		// 0.02, the step is 2 units.
		float dU = Mathf.Min(dT * pathingSpeed * m_rsvHorse, uShow - uPath);
		uPath = uShow;
		while (m_iPosPath < m_aryPosPath.Count)
		{
			Vector2 posPath = m_aryPosPath[m_iPosPath];
			float uStep = (posPath - posShow).magnitude;
			// Whole segments shorter than the remaining step are consumed and the next point
			// becomes the target.
			if (uStep < dU)
			{
				dU -= uStep;
				posShow = posPath;
				m_iPosPath++;
			}
			else
			{
				// Partial segment: interpolate by the fraction of it the step covers.
				posShow = Vector2.Lerp(posShow, posPath, dU/uStep);
				uPath = m_arySPath[m_iPosPath] - (uStep-dU);
				break;
			}
		}

		homeIndicator.localPosition = posShow;
		m_uPath = uPath/uT;
	}

	public void SetHome(Vector2 posHome)
	{
		homeIndicator.localPosition = posHome;
		homeIndicator.SetAsLastSibling();
	}

	/// <summary>
	/// Flow: Interactable to IconClicked or BusStop, then StartPath, FollowPath and the encounter
	/// states, CompletePath, a second FollowPath, and ExitNow or back to Interactable.
	/// </summary>
	enum State
	{
		Nil,
		Interactable,
		BusStop,
		IconClicked,
		StartPath,
		FollowPath,
		RunEncounterScript,
		WaitForEncounterScript,
		PauseAfterEncounterScript,
		CompletePath,
		ExitNow,
	}

	public string StrPosition()
	{
		return "";
	}

	void Update()
	{
		if (Clock.Dialog.IsPaused())
			return;

		// Reload the map when model data has been reloaded since the last Load.
		if (ModelManager.loadCount > m_nLoadCount)
			Load();

		float dT = Clock.Dialog.Dt();
		if (m_state == State.Interactable)
		{
			// Blinks the indicator in Interactable. p is the fractional phase since entering the
			// state; the indicator shows while p is below on/(on+off). With 0.5 and 0.25 that
			// gives 0.667 of each cycle.
			float p = (float)(Clock.Dialog.T() - m_tState) / (homeIndicatorOnTime + homeIndicatorOnTime);
			p -= Mathf.Floor(p);
			homeIndicator.gameObject.SetActive(p < homeIndicatorOnTime / (homeIndicatorOnTime + homeIndicatorOffTime)); 
		}
		else
			homeIndicator.gameObject.SetActive(true);
	}

	/// <summary>
	/// Only one action per call, in priority order: wander, bus stop, confirm, then reticle
	/// movement. Outside Interactable the nearest icon is cleared.
	/// </summary>
	public void HandleKeys()
	{
		MapIcon miconNearReticle = null;
		if (m_state == State.Interactable)
		{
			if (m_fAllowWander && Controls.ui.GetKeyDown(Key.Map_Wander))
				Wander();
			else if (m_fAllowBusStop && Controls.ui.GetKeyDown(Key.Map_BusStop))
				BusStop();
			else if (m_miconNearReticle != null && Controls.ui.GetKeyDown(Key.UI_Confirm))
				GoTo(m_miconNearReticle);
			else if (reticle != null)
			{
				Vector2 pos = Vector2.zero;
				if (Controls.ui.GetKey(Key.UI_Up))
					pos.y += 1;
				if (Controls.ui.GetKey(Key.UI_Left))
					pos.x -= 1;
				if (Controls.ui.GetKey(Key.UI_Down))
					pos.y -= 1;
				if (Controls.ui.GetKey(Key.UI_Right))
					pos.x += 1;

				RectTransform rtReticle = reticle.transform as RectTransform;
				if (pos.sqrMagnitude > 0)
				{
					float dt = Clock.Dialog.Dt();
					// Normalizing keeps diagonal movement at the same speed as straight movement.
					pos = pos.normalized * keyboardMoveSpeed * dt;
					Vector3 posNew = rtReticle.localPosition + (Vector3)pos;
					Rect rect = (rtReticle.parent as RectTransform).rect;
					posNew.x = Mathf.Clamp(posNew.x, rect.xMin, rect.xMax);
					posNew.y = Mathf.Clamp(posNew.y, rect.yMin, rect.yMax);
					rtReticle.localPosition = posNew;
				}

				Vector2 posReticle = rtReticle.localPosition;
				// The nearest active icon within reticleRadius wins; the +1 lets icons at exactly
				// the radius count.
				float r2Near = reticleRadius * reticleRadius + 1;
				MapIcon miconT = null;
				foreach (MapIcon micon in m_mpWaaidMicon.Values)
				{
					if (!micon.gameObject.activeSelf)
						continue;
					RectTransform rt = micon.transform as RectTransform;
					float r2Icon = ((Vector2)rt.localPosition - posReticle).sqrMagnitude;
					if (r2Icon >= r2Near)
						continue;
					r2Near = r2Icon;
					miconT = micon;
				}
				miconNearReticle = miconT;
			}
		}
		SetIconNearReticle(miconNearReticle);
	}

	/// <summary>
	/// Turning interaction off pushes a control legend group once; turning it on pops it.
	/// </summary>
	void SetInteractable(bool fInteract)
	{
		if (closeButton != null)
			closeButton.SetActive(fInteract);
		if (closeButtonAlt != null)
			closeButtonAlt.SetActive(fInteract);
		if (wanderButton != null)
			wanderButton.SetActive(fInteract && m_fAllowWander);
		if (busStopButton != null)
			busStopButton.SetActive(fInteract && m_fAllowBusStop);
		CanvasGroup cg = GetComponent<CanvasGroup>();
		if (cg != null)
		{
			cg.interactable = fInteract;
			// Blocking raycasts off also stops icon clicks during travel.
			cg.blocksRaycasts = fInteract;
		}
		if (fInteract)
		{
			ControlLegend.NGroupPop(m_ctrlgrpPushed);
			m_ctrlgrpPushed = 0;
		}
		else if (m_ctrlgrpPushed == 0)
		{
			m_ctrlgrpPushed = ControlLegend.NGroupPush();
		}
	}

	public void Close()
	{
		if (onClose != null)
			onClose();
	}

	/// <summary>
	/// Pops any pushed legend group so it is not left behind after the map closes.
	/// </summary>
	public void OnClose()
	{
		ControlLegend.NGroupPop(m_ctrlgrpPushed);
		m_ctrlgrpPushed = 0;
	}

	/// <summary>
	/// A wander sets from and to to the same place and skips IconClicked, which would otherwise
	/// close the map at once.
	/// </summary>
	public void Wander()
	{
		if (m_state != State.Interactable)
			return;

		string waaid = m_waaidBase;
		MPlayer.instance.SetString(KEY_TRAVEL_FROM, waaid);
		MPlayer.instance.SetString(KEY_TRAVEL_TO, waaid);
		MapIcon micon;
		if (m_mpWaaidMicon.TryGetValue(waaid, out micon) && micon != null)
			MPlayer.instance.SetString(KEY_REGION_TO, micon.region);
		MPlayer.instance.SetBool(KEY_WANDERING, true);

		SetState(State.StartPath);
	}

	public void BusStop()
	{
		if (m_state != State.Interactable)
			return;
		SetState(State.BusStop);
	}

	/// <summary>
	/// Draws the obstacle rectangles in iconParent space to match how they were built.
	/// </summary>
	void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		foreach (PathFindMap.Obstacle ob in m_aryObs)
		{
			Gizmos.DrawWireCube(iconParent.TransformPoint((ob.min + ob.max) * 0.5f)
				, iconParent.TransformVector(ob.max - ob.min));
		}
		PathFindMap.DrawGizmos(iconParent);
	}
}
