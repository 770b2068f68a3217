/*
 * Flies a sprite from a start point to a target along an arc, then plays hit effects and removes
 * itself once they finish. Create builds the GameObject, Init copies settings from an MProjectile
 * and records fly and hit addon descriptions (prefabs and particle emitters), and a static list
 * with a unique id lets ProjFind locate live projectiles. Fire sets the endpoints and enters
 * Fired; Update then walks the state machine Fired, Landed, WaitForParticles, Destroyed, or goes
 * back to ReadyToFire when dontDestroy is set, and LateUpdate keeps a landed projectile stuck to
 * what it hit. A script event id passed to Fire is started on firing and ended on landing or
 * destruction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
	public	float speed;
	public	float arcHeight;
	public	Transform tumbleTransform;
	public float tumbleRate = 1;
	public	bool aimAtTarget;
	public	bool aimAtVelocity;
	public	float angleOffset;
	public	GameObject hitPrefab;
	/// <summary>
	/// Used as the z offset of the hit prefab and as the default z of emitters; hit addons are
	/// pushed this far from the target toward the camera.
	/// </summary>
	public	float hitPrefabOffset = 5;
	public	GameObject flyPrefab;
	public	Vector2 flyPrefabOffset;
	public bool dontDestroy;

	public string id;	// Set by Create()

	/// <summary>
	/// Only projectiles made through Create(MProjectile) are added here; OnDestroy removes them.
	/// </summary>
	private static List<Projectile> s_aryProj = new List<Projectile>();

	/// <summary>
	/// Init casts its loop index to this enum, so Fly must stay 0 and Hit 1.
	/// </summary>
	enum Addon
	{
		Fly,
		Hit
	};

	/// <summary>
	/// A pending addon: an emitter name, which is used when present, or a prefab to instantiate.
	/// Nothing is built until CreateAddons runs for its kind.
	/// </summary>
	struct AddonDesc
	{
		public Addon addon;
		public string strEmitter;
		public GameObject gobj;
		public Vector3 offset;
	}

	/// <summary>
	/// A built addon plus the offsets UpdateTumbler uses to put it back each frame while the
	/// projectile flies.
	/// </summary>
	struct AddonRecord
	{
		public GameObject gobj;
		public Vector3 dPosWorld;
		public Vector3 dPosLocal;
		public Vector3 euler;
		public MeshParticle meshpart;
		public BeamEmitter beam;
		public bool isLocal;	// We popped this particles out of camera space
	}

	List<AddonDesc> m_aryDesc;
	ScriptQueue.EventID m_eid = ScriptQueue.EventID.None;

	Transform m_xfm;

	enum State
	{
		Nil,
		ReadyToFire,
		Fired,
		Landed,
		Destroyed,
		WaitForParticles
	};

	State m_state;
	/// <summary>
	/// World clock time of the last state change; flight progress and the Landed delay are measured
	/// from it.
	/// </summary>
	double m_tState;

	Vector3 m_posFrom;
	Vector3 m_posTo;
	/// <summary>
	/// Height of the arc's peak, scaled by flight distance when entering Fired.
	/// </summary>
	float m_dYArc;

	Transform m_xfmFrom;
	Transform m_xfmTo;

	Renderer[] m_aRendSelf;

	List<AddonRecord> m_aryRec;
	BeamEmitter	m_beamFirst;
	/// <summary>
	/// True only for the first tumbler update after firing, so aiming snaps to the target angle
	/// instead of easing toward it.
	/// </summary>
	bool m_fSnapAngle;
	Vector3 m_v;	// velocity
	Element m_eleAttach;
	Transform m_xfmAttached;
	Vector3 m_posLocalAttach;
	Quaternion m_quatLocalAttach;

	static uint s_uintNextId = 1; // We never reuse IDs
	/// <summary>
	/// Returns null for a null model. The id is assigned after Init, e.g. model id "arrow" with
	/// counter 7 gives "arrow-7", and the counter then moves to 8.
	/// </summary>
	public static Projectile Create(MProjectile mproj, string strSprite = null)
	{
		if (mproj == null)
			return null;

		Projectile proj = Create(mproj.id);
		Init(proj, mproj, strSprite);

		proj.id = mproj.id + "-" + s_uintNextId++;

		s_aryProj.Add(proj);
		return proj;
	}

	/// <summary>
	/// Linear search returning the first live projectile with that id, or null.
	/// </summary>
	public static Projectile ProjFind(string strId)
	{
		for (int i = 0; i < s_aryProj.Count; i++)
		{
			Projectile proj = s_aryProj[i];
			if (proj.id != strId)
				continue;

			return proj;
		}
		return null;
	}

	static void Init(Projectile proj, MProjectile mproj, string strSprite)
	{
		if (mproj != null)
		{
			proj.speed = mproj.speed;
			proj.arcHeight = mproj.arcHeight;
			// Note: Can't Load MTumble in loading thread
			proj.tumbleTransform = proj.transform;
			// Stored in turns per second; UpdateTumbler multiplies by 360 again, so a model rate
			// of 720 becomes 2 and spins 720 degrees per second.
			proj.tumbleRate = mproj.tumbleRate / 360;
			proj.aimAtTarget = mproj.aimAtTarget;
			proj.aimAtVelocity = mproj.aimAtVelocity;
			proj.angleOffset = mproj.angleOffset;

			// Pass 0 reads the fly prefab and fly emitters, pass 1 the hit ones.
			for (int i = 0; i < 2; i++)
			{
				string strPrefab = i == 0 ? mproj.flyPrefab : mproj.hitPrefab;
				Addon addon = (Addon)i;
				if (!string.IsNullOrEmpty(strPrefab))
				{
					// The prefab text is "name,x,y,z" with each coordinate an expression; absent
					// coordinates are 0, so "spark,0,8" loads "prefabs/spark" with offset (0,8,0).
					string[] aryPrefab = strPrefab.Split(new char [] { ',' });
					GameObject gobj = PrefabLoader.Load<GameObject>("prefabs/" + aryPrefab[0], true);
					if (gobj != null)
					{
						int x = aryPrefab.Length > 1 ? MExpression.Evaluate(aryPrefab[1]) : 0;
						int y = aryPrefab.Length > 2 ? MExpression.Evaluate(aryPrefab[2]) : 0;
						int z = aryPrefab.Length > 3 ? MExpression.Evaluate(aryPrefab[3]) : 0;

						proj.AddAddon(addon, null, gobj, x, y, z);
					}
				}

				// The prefabs added will appear before the particles above
				string strEmitterKey = i == 0 ? "flyemitter" : "hitemitter";

				// Checks eleven keys, e.g. "flyemitter", "flyemitter1" up to "flyemitter10";
				// missing or empty ones are skipped.
				for (int j = 0; j <= 10; j++)
				{
					string strEmitter = strEmitterKey;
					if (j > 0)
						strEmitter += j.ToString();

					string value = mproj.GetString(strEmitter, null, false);
					if (string.IsNullOrEmpty(value))
						continue;
					
					string[] aryEmitter = value.Split(new char [] { ',' });
					float x = aryEmitter.Length > 1 ? MExpression.Evaluate(aryEmitter[1]) : 0;
					float y = aryEmitter.Length > 2 ? MExpression.Evaluate(aryEmitter[2]) : 0;
					// A missing z falls back to hitPrefabOffset for both fly and hit emitters.
					float z = aryEmitter.Length > 3 ? MExpression.Evaluate(aryEmitter[3]) : proj.hitPrefabOffset;
					proj.AddAddon(addon, aryEmitter[0], null, x, y, z);
				}
			}
		}

		SpriteRenderer sr = proj.GetComponent<SpriteRenderer>();
		// An explicit sprite name wins over the model's sprite; with no model, the alpha is set to
		// 1.
		string strUseSprite = !string.IsNullOrEmpty(strSprite) ? strSprite : mproj != null ? mproj.sprite : null;
		Shaderer.SetSpriteShader(sr, mproj!=null ? mproj.shader : null);	// NOTE: on mproj.shader==null, was not resetting shader to default
		sr.sprite = SpriteLoader.SpriteCenteredForName(strUseSprite);
		sr.color = sr.color.WithAlpha(mproj != null ? mproj.alpha : 1);
	}

	/// <summary>
	/// Builds a bare projectile tilted to match the camera and parented under the world's element
	/// parent when one exists. It is not registered for ProjFind and gets no id.
	/// </summary>
	public static Projectile Create(string strName)
	{
		GameObject gobj = new GameObject(
			strName, 
			typeof(Projectile),
			typeof(DepthSortingElement),
			typeof(SpriteRenderer)
		);

		Transform xfm = gobj.transform;
		if (Waa.instance != null)
			xfm.SetParent(Waa.instance.elementParent);
		xfm.eulerAngles = new Vector3(WorldConstants.CAMERA_TILT, 0, 0);
		return gobj.GetComponent<Projectile>();
	}

	/// <summary>
	/// Ends any event still running from an earlier shot before taking the new one.
	/// </summary>
	public void Fire(Vector3 posFrom, Vector3 posTo, ScriptQueue.EventID eid)
	{
		EndEvent();
		m_posFrom = posFrom;
		m_posTo = posTo;
		m_eid = eid;
		SetState(State.Fired);
	}

	public void Fire(Vector3 posTo, ScriptQueue.EventID eid)
	{
		EndEvent();
		m_posFrom = m_xfm.position;
		m_posTo = posTo;
		m_eid = eid;
		SetState(State.Fired);
	}

	/// <summary>
	/// The start transform's position is read when Fired is entered; the current event id is kept.
	/// </summary>
	public void Fire(Transform xfmFrom, Vector3 posTo)
	{
		m_xfmFrom = xfmFrom;
		m_posTo = posTo;
		SetState(State.Fired);
	}

	public void AttachAtTarget(Element eleTarget)
	{
		m_eleAttach = eleTarget;
	}

	public void ClearAttach()
	{
		m_eleAttach = null;
	}

	void Awake()
	{
		m_xfm = transform;
	}

	void OnDestroy()
	{
		EndEvent();
		s_aryProj.Remove(this);
	}

	/// <summary>
	/// Resets the id after ending it, so later calls from landing and OnDestroy don't end the same
	/// event twice.
	/// </summary>
	void EndEvent()
	{
		if (m_eid.IsValid())
		{
			ScriptQueue.HandleEndEvent(m_eid);
			m_eid = ScriptQueue.EventID.None;
		}
	}

	/// <summary>
	/// Only records a description; addons are instantiated later by CreateAddons when their phase
	/// starts.
	/// </summary>
	void AddAddon(Addon addon, string strEmitter, GameObject gobj, float x, float y, float z)
	{
		AddonDesc desc;
		desc.addon = addon;
		desc.strEmitter = strEmitter;
		desc.gobj = gobj;
		desc.offset.x = x;
		desc.offset.y = y;
		desc.offset.z = z;
		if (m_aryDesc == null)
			m_aryDesc = new List<AddonDesc>();
		m_aryDesc.Add(desc);
	}

	/// <summary>
	/// Builds every pending addon of one kind. Emitter names are looked up with
	/// ModelManager.GetPsys and become a BeamEmitter or MeshParticle object; unknown names produce
	/// nothing. Each result is recorded for later repositioning, stopping and destruction.
	/// </summary>
	void CreateAddons(Addon addon)
	{
		if (m_aryDesc == null)
			return;
		for (int i = 0; i < m_aryDesc.Count; i++)
		{
			AddonDesc desc = m_aryDesc[i];
			if (desc.addon != addon)
				continue;

			GameObject gobj = null;
			if (!string.IsNullOrEmpty(desc.strEmitter))
			{
				MParticleSystem pkth = ModelManager.GetPsys(desc.strEmitter);
				if (pkth != null)
				{
					if (pkth.isBeam)
					{
						gobj = new GameObject(desc.strEmitter, typeof(BeamEmitter), typeof(DepthSortingElement));
						gobj.GetComponent<BeamEmitter>().Init(pkth);
					}
					else
					{
						gobj = new GameObject(desc.strEmitter, typeof(MeshParticle), typeof(DepthSortingElement));
						gobj.GetComponent<MeshParticle>().Init(pkth);
					}

					gobj.GetComponent<DepthSortingElement>().depthGroup = DepthSortingElement.DepthGroup.Elements;

					gobj.transform.SetParent(transform, false/*world*/);
					gobj.transform.localPosition = desc.offset;
				}
			}
			else if (desc.gobj != null)
			{
				gobj = Instantiate(desc.gobj);
			}

			if (gobj != null)
			{
				AddonRecord rec = new AddonRecord();

				rec.gobj = gobj;
				rec.meshpart = rec.gobj.GetComponent<MeshParticle>();
				rec.beam = rec.gobj.GetComponent<BeamEmitter>();
				rec.isLocal = rec.meshpart != null && rec.meshpart.simulateLocal;

				// Connect to the orign object
				if (addon == Addon.Fly)
				{
					rec.gobj.transform.SetParent(transform, false/*world*/);
					rec.euler = rec.gobj.transform.eulerAngles;
					rec.dPosWorld = m_xfm.TransformVector(rec.gobj.transform.localPosition);
					rec.dPosLocal = desc.offset;
				}
				// Connect to the ground
				else
				{
					// Hit addons are placed at the target, moved toward the camera by offset z,
					// e.g. z 5 puts them 5 units in front of the target along the camera's
					// backward direction.
					rec.gobj.transform.SetParent(transform, true/*not world*/);
					Vector3 v = -Vector3.forward;
					Camera cam = UpRender.worldCamera;
					if (cam != null)
					{
						v = -cam.transform.forward;
					}
					rec.gobj.transform.position = m_posTo + v*desc.offset.z;
					rec.dPosWorld = Vector3.zero;
					rec.dPosLocal = rec.gobj.transform.localPosition;
					rec.euler = rec.gobj.transform.eulerAngles;
				}

				// Beams are moved out from under the projectile so they stay put, and span from
				// the start point to the target.
				if (rec.beam != null)
				{
					Transform xfmBeam = rec.beam.transform;
					if (Waa.instance != null)
						xfmBeam.SetParent(Waa.instance.elementParent, false/*local*/ );
					else
						xfmBeam.SetParent(null);
					rec.beam.transform.position = m_posFrom;
					rec.beam.startPosition = m_posFrom;
					rec.beam.endPosition = m_posTo;
					rec.beam.Trigger(ScriptQueue.EventID.None);

					// The first beam gates landing: Update waits for its hitEnd before entering
					// Landed.
					if (m_beamFirst == null)
						m_beamFirst = rec.beam;
				}
				AddRecord(rec);
			}
		}
	}

	void ClearAddons()
	{
		// Don't touch already created ones
		m_aryDesc = null;
	}

	void AddRecord(AddonRecord rec)
	{
		if (m_aryRec == null)
			m_aryRec = new List<AddonRecord>();
		m_aryRec.Add(rec);
	}

	/// <summary>
	/// Plain prefab addons, having neither particles nor a beam, never count as active.
	/// </summary>
	bool FAnyRecordsActive()
	{
		if (m_aryRec == null)
			return false;
		for (int i = 0; i < m_aryRec.Count; i++)
		{
			AddonRecord rec = m_aryRec[i];

			MeshParticle psys = rec.meshpart;
			if (psys != null && psys.isRunning)
				return true;

			BeamEmitter beam = rec.beam;
			if (beam != null && beam.isRunning)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Mesh particles are untriggered so they can finish on their own, plain prefab addons are
	/// destroyed at once, and beams are left running.
	/// </summary>
	void StopRecords()
	{
		if (m_aryRec == null)
			return;
		for (int i = 0; i < m_aryRec.Count; i++)
		{
			AddonRecord rec = m_aryRec[i];

			MeshParticle psys = rec.meshpart;
			if (psys != null)
			{
				psys.Untrigger();
			}

			if (rec.gobj != null && rec.meshpart == null && rec.beam == null)
				GameObject.Destroy(rec.gobj);
		}
	}

	void DestroyRecords()
	{
		if (m_aryRec == null)
			return;
		for (int i = 0; i < m_aryRec.Count; i++)
		{
			AddonRecord rec = m_aryRec[i];
			
			if (rec.gobj != null)
			{
				rec.gobj.transform.SetParent(null);
				GameObject.Destroy(rec.gobj);
			}
		}
		m_aryRec = null;
	}

	/// <summary>
	/// Exit actions depend on the old state and run before the new state is stored; entry actions
	/// run afterwards. Setting the current state again does nothing, except Fired, which restarts
	/// the flight.
	/// </summary>
	void SetState(State state)
	{
		if (state == m_state && state != State.Fired)
			return;
		switch (m_state)
		{
		// Runs once on the first transition: applies angleOffset, turns inspector prefabs into
		// addon descriptions and caches renderers. No addon exists yet at this point, so landing
		// later hides only the projectile's own renderers.
		case State.Nil:
		{
			if (Mathf.Abs(angleOffset) > .0001f)
			{
				Vector3 euler = m_xfm.eulerAngles;
				euler.z += angleOffset;
				m_xfm.eulerAngles = euler;
			}
			if (flyPrefab != null)
				AddAddon(Addon.Fly, null, flyPrefab, flyPrefabOffset.x, flyPrefabOffset.y, 0);
			if (hitPrefab != null)
				AddAddon(Addon.Hit, null, hitPrefab, 0, 0, hitPrefabOffset);

			m_aRendSelf = GetComponentsInChildren<Renderer>();
			break;
		}
		// Leaving an idle state for Fired or Destroyed drops any attachment, so a refired
		// projectile stops following its previous target.
		case State.ReadyToFire:
		case State.Landed:
		case State.WaitForParticles:
		{
			switch (state)
			{
			case State.ReadyToFire:
				break;
			case State.Fired:
				m_xfmAttached = null;
				break;
			case State.Landed:
				break;
			case State.Destroyed:
				m_xfmAttached = null;
				break;
			case State.WaitForParticles:
				break;
			default:
				m_xfmAttached = null;
				break;
			}
			break;
		}
		default:
			break;
		}

		m_state = state;

		m_tState = ClockState.T(Clock.World);

		switch (m_state)
		{
		case State.Fired:
		{
			if (m_xfmFrom != null)
				m_posFrom = m_xfmFrom.position;
			if (m_xfmTo != null)
				m_posTo = m_xfmTo.position;

			// E.g. arcHeight 32 over a flight of 512 units gives a peak offset of 64.
			m_dYArc = arcHeight * (m_posTo - m_posFrom).magnitude / 256f;

			m_beamFirst = null;
			CreateAddons(Addon.Fly);

			// With u 0 this only seeds the velocity toward the u .01 point; the position is set a
			// few lines below.
			UpdateFiredPosition(0);

			TrailRenderer trail = GetComponent<TrailRenderer>();
			if (trail != null)
			{
				trail.Clear();
			}

			m_fSnapAngle = true;
			if (m_eid.IsValid())
				ScriptQueue.HandleStartEvent(m_eid);
			m_xfm.position = PosFromU(0);

			break;
		}
		case State.Landed:
		{
			m_beamFirst = null;
			EndEvent();
			// Stops the fly addons, then hides the projectile itself unless it is kept for reuse.
			StopRecords();
			if (!dontDestroy)
			{
				if (m_aRendSelf != null)
				{
					for (int i = 0; i < m_aRendSelf.Length; i++)
					{
						m_aRendSelf[i].enabled = false;
					}
				}
			}

			CreateAddons(Addon.Hit);

			
			// Attaches to the body part sprite nearest the landing point by squared distance, ties
			// going to the later part, or to the element itself when there are none. The local
			// offset and rotation stored here are replayed by LateUpdate.
			if (m_eleAttach)
			{
				// Attach to the nearest body part
				{
					m_xfmAttached = m_eleAttach.transform;

					BodyBuilder bodybuilder = m_eleAttach.bodybuilder;
					if (bodybuilder != null && bodybuilder.bodyParts != null)
					{
						Vector3 posMe = m_xfm.position;
						float distSqrtMin = float.MaxValue;
						for (int i = 0; i < bodybuilder.bodyParts.Length; i++)
						{
							SpriteRenderer sp = bodybuilder.bodyParts[i].spriteRenderer;
							if (sp == null)
								continue;
							Transform xfm = sp.transform;
							float dstSqr = (xfm.position - posMe).sqrMagnitude;
							if (dstSqr <= distSqrtMin)
							{
								distSqrtMin = dstSqr;
								m_xfmAttached = xfm;
							}
						}
					}
				}
			
				m_posLocalAttach = m_xfmAttached.InverseTransformPoint(m_xfm.position);
				m_quatLocalAttach = Quaternion.Inverse(m_xfmAttached.rotation) * m_xfm.rotation;
			}    

			break;
		}
    	case State.Destroyed:
		{
			m_beamFirst = null;
			// Destroying the object runs OnDestroy, which ends the event and removes the
			// projectile from the list.
			GameObject.Destroy(this.gameObject);
			break;
		}
		}
	}

	/// <summary>
	/// Repeats while the state keeps changing, so several transitions can happen in one frame.
	/// Landed waits at least one tick, because its timer starts at the current clock time.
	/// </summary>
	void Update()
	{
		State statePrev;
		do
		{
			statePrev = m_state;
			switch (m_state)
			{
			case State.Fired:
			{
				// A zero speed lands at once at the target.
				if (speed < .000001f)	// Ignore speed=0 cause sometimes animation timing is bogus
				{
					UpdateFiredPosition(1);

					if (m_beamFirst == null || m_beamFirst.hitEnd)
						SetState(State.Landed);
					break;
				}
				// E.g. 300 units at speed 600 takes 0.5 s; at dt 0.25 the position is u 0.5.
				float dt = (float)(ClockState.T(Clock.World) - m_tState);
				Vector3 v = m_posTo - m_posFrom;
				float duration = v.magnitude / speed;
				if (dt >= duration)
				{
					UpdateFiredPosition(1);

					if (m_beamFirst == null || m_beamFirst.hitEnd)
						SetState(State.Landed);
				}
				else
				{
					UpdateFiredPosition(dt / duration);
					UpdateTumbler();
				}
				break;
			}
			case State.Landed:
			{
				if (dontDestroy)
				{
					SetState(State.ReadyToFire);
				}
				else if (ClockState.T(Clock.World) > m_tState)
				{
					SetState(State.WaitForParticles);
				}
				break;
			}
			case State.WaitForParticles:
			{
				if (!FAnyRecordsActive())
					SetState(State.Destroyed);
				break;
			}
			}
		}
		while (m_state != statePrev);
	}

	/// <summary>
	/// Runs after Update so the attached projectile follows the target's final position and
	/// rotation in each frame.
	/// </summary>
	void LateUpdate()
	{
		if (m_xfmAttached == null)
			return;
		m_xfm.position = m_xfmAttached.TransformPoint(m_posLocalAttach);
		m_xfm.rotation = m_xfmAttached.rotation * m_quatLocalAttach;
	}

	/// <summary>
	/// m_v holds this frame's displacement, which the aimAtVelocity mode turns into a facing angle.
	/// </summary>
	void UpdateFiredPosition(float uFly)
	{
		if (uFly > .000001f)
		{
			Vector3 p = PosFromU(uFly);
			m_v = p - m_xfm.position;
			m_xfm.position = p;
		}
		else
		{
			// Special case cause we can't take cross products with beam rendering (the beam gets shot) thus no ending direction
			Vector3 p = PosFromU(.01f);
			m_v = p - m_xfm.position;
		}
	}

	/// <summary>
	/// Adds an arc to the straight lerp: arcEase is (2u-1) squared, so the offset is 0 at both ends
	/// and full at u 0.5, e.g. u 0.25 gives 0.75 of m_dYArc. The direction is perpendicular to
	/// world right and the projectile's forward, (0,1,0) when forward is (0,0,1).
	/// </summary>
	Vector3 PosFromU(float uFly)
	{
		Vector3 pos = Vector3.Lerp(m_posFrom, m_posTo, uFly);
		float arcEase = Mathf.Abs(uFly*2 - 1);
		arcEase *= arcEase;
		Vector3 arcOffset = Vector3.Cross(m_xfm.forward, Vector3.right).normalized * (1-arcEase) * m_dYArc;
		return pos + arcOffset;
	}

	/// <summary>
	/// Sets the sprite's z rotation in one of three ways: toward the target on screen, along the
	/// current velocity, or spinning at tumbleRate.
	/// </summary>
	void UpdateTumbler()
	{
		if (tumbleTransform == null)
			return;

		Vector3 t = tumbleTransform.localEulerAngles;
		if (aimAtTarget)
		{
			Camera cameraWorld = UpRender.worldCamera;
			if (cameraWorld != null)
			{
				Vector2 v2FromSS = cameraWorld.WorldToScreenPoint(tumbleTransform.position);
				Vector2 v2ToSS = cameraWorld.WorldToScreenPoint(m_posTo);
				Vector2 v2Vector = v2FromSS - v2ToSS;

				// Flipping to x of 0 or more keeps the angle between -90 and 90 degrees, so the
				// sprite never turns upside down.
				if (v2Vector.x < 0)
					v2Vector = -v2Vector;

				float z = Mathf.Rad2Deg * Mathf.Atan2(v2Vector.y, v2Vector.x) + angleOffset;
				// Snaps on the first frame, then eases 10 percent of the way per frame.
				t.z = Mathf.LerpAngle(t.z, z, m_fSnapAngle ? 1 : .1f);
			}
		}
		else if (aimAtVelocity)
		{
			Camera cameraWorld = UpRender.worldCamera;
			if (cameraWorld != null)
			{
				Vector3 posMe = tumbleTransform.position;
				Vector2 v2FromSS = cameraWorld.WorldToScreenPoint(posMe);
				Vector2 v2ToSS = cameraWorld.WorldToScreenPoint(posMe + m_v);
				Vector2 v2Vector = v2FromSS - v2ToSS;

				if (v2Vector.x < 0)
					v2Vector = -v2Vector;

				float z = Mathf.Rad2Deg * Mathf.Atan2(v2Vector.y, v2Vector.x) + angleOffset;
				t.z = z;  
			}
		}
		else
		{
			t.z += tumbleRate * 360 * ClockState.Dt(Clock.World);
		}
		tumbleTransform.localEulerAngles = t;

		// Puts non-beam addons back in place: world-space ones get their fixed rotation and the
		// projectile's transformed offset, local-simulating ones only their local position.
		if (m_aryRec != null)
		{
			for (int i = 0; i < m_aryRec.Count; i++)
			{
				AddonRecord rec = m_aryRec[i];
				if (rec.beam != null)
					continue;
				if (rec.gobj == null)
					continue;

				if (!rec.isLocal)
				{
					rec.gobj.transform.eulerAngles = rec.euler;
					rec.gobj.transform.position = m_xfm.TransformPoint(rec.dPosLocal) + rec.dPosWorld;
				}
				else
				{
					rec.gobj.transform.localPosition = rec.dPosLocal;
				}
			}
		}

		m_fSnapAngle = false;
	}
}
