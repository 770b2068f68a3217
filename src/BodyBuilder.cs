/*
 * Builds a sprite body from keyed data, with props, emitters, decals, text and ambient sounds
 * attached, and drives it through a small state machine of idle, scripted animation,
 * point-to-point movement and free walking. Data arrives through ConfigureFromData, or in Update
 * when the root Element's data version changes. The deep pass swaps part sprites, rebuilds props
 * and sets up the animation state machine; the shallow pass rechecks scale, shader effects, float
 * height and the idle and move animation names every frame. Scripted commands fill a queued
 * request and then force Idle, so UpdateState promotes the request at once and reports its start
 * and end to ScriptQueue by event id. Update steps UpdateState until the state settles, then runs
 * the controllers, syncs flipping and records a movement impulse. LateUpdate copies tracked part
 * poses onto their proxies and follows another element when tracking is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;


[DisallowMultipleComponent]
public class BodyBuilder : MonoBehaviour
{
	public BodyBuilder()
	{
	}

	#region Constants
	/// <summary>
	/// Seconds of world time a blocking scripted animation may stay in Animate before UpdateState
	/// abandons it and returns to Idle.
	/// </summary>
	const float MAX_QUEUED_ANIM_TIME = 15.0f;

	/// <summary>
	/// Default z handed to ParsePropInfo for decals and text, so flat props sit one unit toward
	/// negative z unless their data gives a z.
	/// </summary>
	const float DEFAULT_FLATSTUFF_Z_OFFSET = -1f;
	/// <summary>
	/// Fallback for defaultMoveSpeed and the 'movespeed' key; it also divides the path length when
	/// the ThreeD arc height is computed.
	/// </summary>
	const int DEFAULT_MOVE_SPEED = 256;

	/// <summary>
	/// Serves both as the time budget passed to each pathfinding call and as the window, counted
	/// from entering MoveToPoint, in which a failed search is retried every frame.
	/// </summary>
	const double PATHFINDING_TIMEOUT = 1.0; // in real seconds

	/// <summary>
	/// Sentinel key for one-shot bursts; AddEmitter swaps it for null so the burst is recorded as
	/// an anonymous prop rather than under a key.
	/// </summary>
	const string PROP_KEY_PARTICLE_BURST = "<particle burst>";
	/// <summary>
	/// Sound keys are this prefix plus an optional suffix from 1 to 5; the volume key uses the same
	/// suffix, so 'ambientsound2' pairs with 'ambientvolume2'.
	/// </summary>
	const string KEY_SOUND_NAME_PREFIX = "ambientsound";
	const string KEY_SOUND_VOLUME_PREFIX = "ambientvolume";
	/// <summary>
	/// Bool written to the root element on every UpdateState, telling whether the body moved this
	/// frame.
	/// </summary>
	const string KEY_MOVING = "moving";
	#endregion

	#region Core Data
	/// <summary>
	/// Assign this in the editor.
	/// </summary>
	public BodyPart[] bodyParts;

	/// <summary>
	/// (Optional) Assign this in the editor.
	/// </summary>
	public Transform[] optionalParts;

	/// <summary>
	/// Assign this in the editor.
	/// </summary>
	public Transform projectileTarget;

	/// <summary>
	/// Assign this in the editor.
	/// This means keep the sprites associated with spots in this renderer, and don't let waa data replace them
	/// </summary>
	public bool keepDefaultSprites = false;
	#endregion

	#region Transform
	/// <summary>
	/// This is necessary if the root transform isn't the one with the BodyBuilder.
	/// </summary>
	public Transform rootTransform
	{
		// Falls back to this component's own transform, which Awake caches, when no separate root
		// has been assigned.
		get
		{
			if( m_xfmRoot != null )
				return m_xfmRoot;

			return m_xfmSelf;
		}
		set
		{
			m_xfmRoot = value;
			if( m_xfmRoot != null )
			{
				// The root's Element supplies flip, data version, tilt, collider updates and
				// impulse bounds; a root without one turns those features off.
				m_eleRoot = m_xfmRoot.GetComponent<Element>();
			}
			else
			{
				m_eleRoot = null;
			}

			// The next DeepConfigureFromData then builds a fresh context.
			m_ectx = null; // It references the root
		}
	}

	/// <summary>
	/// Cached in Awake; used for local scale, float height, and as the fallback parent for props.
	/// </summary>
	Transform m_xfmSelf;
	Transform m_xfmRoot;
	Element m_eleRoot;

	/// <summary>
	/// Built lazily by DeepConfigureFromData and reused until the root changes.
	/// </summary>
	MEvalContext m_ectx;

	/// <summary>
	/// Filled by DseEnsure; AddPropToObject and StopParticles read its depthGroup directly.
	/// </summary>
	DepthSortingElement m_dse;

	/// <summary>
	/// Percentage.
	/// </summary>
	int m_pctScale;
	/// <summary>
	/// Absolute local scale captured the first time a nonzero scale percentage arrives, so later
	/// changes are computed from it instead of compounding.
	/// </summary>
	Vector2 m_vecScaleBase;

	/// <summary>
	/// Set when the 'projectiletarget' key parses: a local offset, optionally relative to a named
	/// body part's transform.
	/// </summary>
	bool m_fProjectileTargetSetFromData = false;
	Transform m_xfmProjectileTargetData = null;
	Vector3 m_posProjectileTargetData = Vector3.zero;
	#endregion

	#region Props
	/// <summary>
	/// Resolves the aim point for projectiles in priority order: the data target, the editor
	/// transform, the mean position of body parts that show a sprite, the mean bounds centre of
	/// child renderers outside keyed props, and finally this object's position. Example: two
	/// visible parts at x=2 and x=4 give x=3.
	/// </summary>
	public Vector3 PosProjectileTarget()
	{
		if( m_fProjectileTargetSetFromData )
		{
			if( m_xfmProjectileTargetData != null )
			{
				return m_xfmProjectileTargetData.TransformPoint( m_posProjectileTargetData );
			}
			else
			{
				return m_xfmSelf.TransformPoint( m_posProjectileTargetData );
			}
		}
		else if( projectileTarget != null )
		{
			return projectileTarget.position;
		}

		//
		// Otherwise, here's a fallback in case the projectile target isn't set.
		//

		Vector3 posAverage = Vector3.zero;
		int cParts = 0;

		if( bodyParts != null )
		{
			// These are usually spot positions.
			for( int i = 0; i < bodyParts.Length; i++ )
			{
				var spr = bodyParts[i].spriteRenderer;
				if( spr == null || spr.sprite == null )
					continue;

				cParts++;
				posAverage += spr.transform.position;
			}
		}

		if( cParts > 0 )
			return posAverage / cParts;

		// Unfortunately spotless, but there might still be stuff on the floor.

		var rends = GetComponentsInChildren<Renderer>();
		// Renderers under a keyed prop's root are skipped, so a large decal or emitter does not
		// pull the aim point away from the body.
		for( int i = 0; i < rends.Length; i++ )
		{
			var rend = rends[i];

			// Skip props, we only want riders and gunners and such.
			if( m_mpStrProprec != null )
			{
				bool fChild = false;
				foreach( var propPair in m_mpStrProprec.Values )
				{
					if( propPair.root != null && rend.transform.IsChildOf(propPair.root.transform) )
					{
						fChild = true;
						break;
					}
				}

				if( fChild )
					continue;
			}

			posAverage += rend.bounds.center;
			cParts++;
		}

		if( cParts > 0 )
			return posAverage / cParts;

		return m_xfmSelf.position;
	}

	/// <summary>
	/// Looks a name up among body parts, then keyed props, then live projectiles; empty or 'root'
	/// means this object. When nothing matches, fComplainIfMissing chooses between this object and
	/// null; TrackElement relies on the null to tell "not there yet" from "found".
	/// </summary>
	public Transform XfmFromPart( string strPart, bool fComplainIfMissing )
	{
		if( string.IsNullOrEmpty(strPart) || strPart == "root" )
			return m_xfmSelf;

		PartData pd;
		Transform xfmPart = null;
		if( m_mpStrNamePd.TryGetValue(strPart, out pd) )
		{
			// A matching part name whose renderer is gone skips the prop lookup and falls through
			// to the projectile search.
			if( pd.sprend != null )
				xfmPart = pd.sprend.transform;
		}
		else
		{
			PropRecord proprec;
			if( m_mpStrProprec != null && m_mpStrProprec.TryGetValue(strPart, out proprec) )
			{
				if( proprec.prop != null )
					xfmPart = proprec.prop.transform;
			}
		}

		if( xfmPart != null )
			return xfmPart;

		var proj = Projectile.ProjFind(strPart);
		if( proj != null )
			return proj.transform;

		if( fComplainIfMissing )
			return m_xfmSelf;

		return null;
	}

	/// <summary>
	/// True for a known body part or for a key present in the root element's data, so a tracker
	/// keeps waiting for a part that has not been built yet.
	/// </summary>
	public bool FMayHavePart( string strPart )
	{
		if( m_mpStrNamePd.ContainsKey(strPart) )
			return true;

		if( m_eleRoot == null )
			return false;
		var elem = m_eleRoot.element;
		if( elem == null )
			return false;

		if( elem.HasKey(strPart) )
			return true;

		return false;
	}


	/// <summary>
	/// Prefix test for the key families AddPropsFromData creates; ParsePropInfo uses it to accept a
	/// parent prop that does not exist yet, since parenting happens only after every prop is built.
	/// </summary>
	bool FIsPropName( string str )
	{
		if( str.StartsWithQuick("decal") || str.StartsWithQuick("prop") || str.StartsWithQuick("emitter") || str.StartsWithQuick("lightdecal") || str.StartsWithQuick("text") )
			return true;

		return false;
	}
	#endregion

	#region Accessors
	/// <summary>
	/// Used as the label for logging contexts and for the evaluation context.
	/// </summary>
	public string displayId
	{
		get
		{
			return "";
		}
	}

	/// <summary>
	/// Distance to advance this frame. In MoveToPoint a teleport returns float.MaxValue and an
	/// empty path returns 0. With an Animator, root motion decides: Nil (not reported yet) gives 0,
	/// True gives the accumulated animator distance, and False falls back to speed times dT.
	/// Example: speed 256 and dT 0.05 give 12.8 units.
	/// </summary>
	public float SMove( float dT )
	{
		Assert.True( dT >= 0.0f );
		switch( m_state )
		{
		case State.MoveToPoint:
			if( m_mreqCur.isTeleport )
				return float.MaxValue;
			if( m_path.isEmpty )
				return 0;

			if ( m_ator != null )
			{
				if( m_tfnAnimatorHasRootMotion == TFN.Nil )
					return 0.0f;
				else if( m_tfnAnimatorHasRootMotion == TFN.True )
				{
					float dist = m_sMoveFromAnimator;
					Assert.True(dist >= 0.0f);
					if( m_mreqCur.moveType == BodyBuilder.MoveType.AnimMove )
					{
						// For AnimMove, MoveToInternal set speed to goal distance over the clip's
						// root offset, so scaling the clip's own motion stretches it to reach the
						// goal.
						dist *= m_mreqCur.speed;
					}
					return dist;
				}
			}

			return m_mreqCur.speed * dT;

		case State.Walking:
			if( m_ator != null )
			{
				if( m_tfnAnimatorHasRootMotion == TFN.Nil )
					return 0.0f;
				else if( m_tfnAnimatorHasRootMotion == TFN.True )
					return m_sMoveFromAnimator;
			}

			return this.defaultMoveSpeed * dT;
		}

		// Outside the movement states only root motion moves the body; UpdateState applies it
		// along x.
		if( m_tfnAnimatorHasRootMotion == TFN.True )
			return m_sMoveFromAnimator;

		return 0;
	}

	public bool facingLeftByDefault { get; private set; }
	public bool fixedDirection { get; private set; }
	/// <summary>
	/// The element's flip flag stores the deviation from the default facing, so facing left equals
	/// flip XOR facingLeftByDefault; a body that faces left by default with flip true faces right.
	/// Setting does nothing when fixedDirection is on or there is no element.
	/// </summary>
	public bool faceLeft
	{
		get
		{
			if( m_eleRoot != null && m_eleRoot.element != null )
				return m_eleRoot.element.flip != facingLeftByDefault;
			return facingLeftByDefault;
		}
		set
		{
			if( fixedDirection )
				return;
			bool flip = value != facingLeftByDefault;
			if( m_eleRoot != null && m_eleRoot.element != null )
				m_eleRoot.element.flip = flip;
		}
	}
	#endregion

	/// <summary>
	/// Caches the transform, picks a random phase used when data gives no 'animoffset', hooks root
	/// motion from a child Animator, enters ForcedIdle, and snapshots each body part's starting
	/// sprite, alpha and light-material flag for later reconfiguration.
	/// </summary>
	void Awake()
	{
		m_xfmSelf = transform;
		m_gAnimOffsetGenerated = UnityEngine.Random.Range(0.0f, 1.0f);

		m_ator = GetComponentInChildren<Animator>(); 
		if( m_ator != null )
		{
			m_asm = m_ator.GetBehaviour<AnimStateMachine>();

			// Unity sends OnAnimatorMove only to components on the Animator's own object, so a
			// shim forwards it here when the Animator sits on a child.
			if( m_ator.gameObject != this.gameObject )
			{
				var shim = m_ator.gameObject.AddComponent<AnimatorMoveShim>();
				shim.onAnimatorMove += this.OnAnimatorMove;
			}
		}

		// From Nil this steps to ForcedIdle before any data is applied.
		UpdateState( 0.0f );

		if( bodyParts != null )
		{
			for( int i = 0; i < bodyParts.Length; i++ )
			{
				var bp = bodyParts[i];
				if( bp.spriteRenderer == null ) // Necessary for some of our crazier units. If they don't have one, they probably don't use waa data.
					continue;

				m_mpRendStrName[ bp.spriteRenderer ] = bp.name;

				PartData pd;
				pd.sprend = bp.spriteRenderer;

				var spr = pd.sprend.sprite;
				pd.strSprite = spr != null ? spr.name : null;
				pd.sprDefault = spr;
				// The authored alpha is kept so data alpha multiplies it rather than replacing it.
				pd.gAlphaOrig = pd.sprend.sharedMaterial.color.a;
				pd.fIsLightMaterialOrig = Shaderer.FIsLightMaterial(pd.sprend.sharedMaterial);
				pd.hasYCutoff = false;
				pd.yCutoff = 0;

				m_mpStrNamePd[bp.name] = pd;
			}
		}

		// Seeds the last applied cutoff from the shader params, so the first SetYCutoff compares
		// against their starting value.
		m_yActualLast = m_gsp.yCutoff;
	}

	/// <summary>
	/// Returns the cached, attached or newly added depth sorter; a new one does not retain z and
	/// updates only on request.
	/// </summary>
	public DepthSortingElement DseEnsure()
	{
		if( m_dse != null )
			return m_dse;

		m_dse = GetComponent<DepthSortingElement>();

		if( m_dse != null )
			return m_dse;

		m_dse = gameObject.AddComponent<DepthSortingElement>();
		m_dse.retainZ = false; // This generally looks much healthier. Only the player gets to set his retainZ.
		m_dse.alwaysUpdate = false;

		return m_dse;
	}

	/// <summary>
	/// A call for the current state does nothing. Leaving Animate or MoveToPoint ends that script
	/// event first, so ScriptQueue sees the end before the next request starts. Entering Animate or
	/// MoveToPoint promotes the queued request, and both MoveToPoint and Walking reset root motion
	/// to unknown so SMove waits for fresh animator data.
	/// </summary>
	void SetState( State state )
	{
		if( state == m_state )
			return;

		switch( m_state )
		{
		case State.Animate:
			EndCurrentAnimEvent();
			m_areqCur = AnimRequest.None;
			break;

		case State.MoveToPoint:
			EndCurrentMoveEvent();
			break;
		}

		// False only for ForcedIdle to Idle, so the idle that ForcedIdle just started is not
		// restarted.
		bool fForceStart =
			m_state != State.ForcedIdle || state != State.Idle;// For the buildings that get high dT, so they still start on the facing frame.

		m_state = state;
		// Entry time; Animate compares against it for MAX_QUEUED_ANIM_TIME.
		m_tState = ClockState.T(Clock.World);

		switch( m_state )
		{
		case State.Animate:
			TriggerQueuedAnimation();
			break;
		case State.MoveToPoint:
			m_tfnAnimatorHasRootMotion = TFN.Nil;
			TriggerQueuedMove();
			// A failed pathfinding search is retried until this time.
			m_tPathingGiveUp = ClockExtensions.T(Clock.World) + PATHFINDING_TIMEOUT;
			// The arc starts at zero, so the first ThreeD step reads the plain float height.
			m_yArcLast = 0.0f;
			break;
		case State.Walking:
			m_tfnAnimatorHasRootMotion = TFN.Nil;
			break;
		}

		StartStateAnim( fForceStart );
	}

	/// <summary>
	/// Picks the animation for a state, the current one by default: idle data for Idle and
	/// ForcedIdle, and the request's or the default move animation for movement. Without force it
	/// skips an animation already playing; with force it restarts. Passing another state lets
	/// AnimMove start idle while the move continues.
	/// </summary>
	void StartStateAnim( bool fForceStart = true, State state = State.Nil )
	{
		if( state == State.Nil )
			state = m_state;

		string strAnim = null;
		AnimStateMachine.StartAnimFlags saf = AnimStateMachine.StartAnimFlags.None;
		float gOffset = 0.0f;
		switch( state )
		{
		case State.Idle:
		case State.ForcedIdle:
			// Because sometimes idle gets set multiple times in the same frame.
			if( state != State.Idle || fForceStart )
			{
				//
				// For weird non-5-aligned dT values, we want to always use snap.
				//
				if( m_fConfiguredSinceLastUpdate )
				{
					saf |= AnimStateMachine.StartAnimFlags.Snap;
				}
				else if( m_state == State.Idle ) // this will happen most frames.
				{
					// A plain Idle with no reconfigure since the last update keeps whatever is
					// playing.
					break;
				}

				gOffset = m_gAnimOffset;
				strAnim = m_strAnimIdleData;
			}
			break;
		case State.MoveToPoint:
			if( !m_mreqCur.isTeleport )
			{
				if( m_mreqCur.moveType != BodyBuilder.MoveType.AnimMove )
				{
					// AnimMove starts its clip at phase 0; the other movement types use the shared
					// phase offset.
					gOffset = m_gAnimOffset;
				}
				strAnim = m_mreqCur.strAnim;
				if( string.IsNullOrEmpty(strAnim) )
				{
					strAnim = m_strAnimMove;
				}
				saf |= AnimStateMachine.StartAnimFlags.Wander;
			}
			break;
		case State.Walking:
			gOffset = m_gAnimOffset;
			strAnim = m_strAnimMove;
			saf |= AnimStateMachine.StartAnimFlags.Wander;
			break;
		}

		if( string.IsNullOrEmpty(strAnim) )
			return;
		if( !fForceStart )
		{
			if( m_asm != null && m_asm.stateName == strAnim )
			{
				return;
			}
		}
		else
		{
			saf |= AnimStateMachine.StartAnimFlags.ForceStartAnimation;
		}

		using( var lc = Lc.LcStringCombo2("starting state animation on ").Add(displayId).Add(" for state ").Add(state.ToString()) )
		{
			StartAnimation( strAnim, saf, gOffset );
		}
	}

	/// <summary>
	/// One step of the state machine. Update calls it repeatedly until the state settles, so one
	/// frame can pass through several states, and only the first pass gets a nonzero dT. Idle
	/// promotes a queued animation before a queued move before walking, while Walking yields only
	/// to important requests. Afterwards it decides whether the body moved and writes that to the
	/// element.
	/// </summary>
	void UpdateState( float dT )
	{
		Assert.True( dT >= 0.0f );
		switch( m_state )
		{
		case State.Nil:
			SetState( State.ForcedIdle );
			break;

		case State.Idle:
			if( !m_areqQueued.isNull )
			{
				SetState( State.Animate );
			}
			else if( !m_mreqQueued.isNull )
			{
				SetState( State.MoveToPoint );
			}
			else if( m_fWalking )
			{
				SetState( State.Walking );
			}
			break;
		case State.ForcedIdle:
			SetState( State.Idle );
			break;

		case State.Animate:
			// An unimportant animation gives way to walking.
			if( m_areqCur.isNotImportant && m_fWalking )
			{
				SetState( State.Walking );
			}
			else if( m_areqCur.isNull || m_asm == null )
			{
				SetState( State.Idle ); // mostly happens if you switch prefabs before the queued animation happens
			}
			else if( m_asm.isReadyToTransition )
			{
				SetState( State.Idle );
			}
			else if( m_areqCur.isBlockingQueue && ClockState.T(Clock.World) - m_tState > MAX_QUEUED_ANIM_TIME )
			{
				SetState( State.Idle );
			}
			else if( m_areqCur.eid.IsValid() && m_asm.FReadyToAdvanceScriptQueue(m_areqCur.strAnim) )
			{
				EndCurrentAnimEvent();
			}
			break;
		case State.ForcedAnimate:
			SetState( State.Animate );
			break;

		case State.MoveToPoint:
			if( m_mreqCur.isNotImportant && m_fWalking )
			{
				SetState( State.Walking );
			}
			else if( m_mreqCur.isTeleport )
			{
				// Particle props get the same delta through TeleportProp.
				var dPos = m_mreqCur.posGoal - rootTransform.position;
				rootTransform.position = m_mreqCur.posGoal;
				if( m_aryProprecAnonymous != null ) // oddly, these are part of the scene prefab in the main menu.
				{
					for( int i = 0; i < m_aryProprecAnonymous.Count; i++ )
					{
						TeleportProp( m_aryProprecAnonymous[i], dPos );
					}
				}
				if( m_mpStrProprec != null && m_mpStrProprec.Count > 0 )
				{
					foreach( var prop in m_mpStrProprec.Values )
						TeleportProp( prop, dPos );
				}
				SetState( State.ForcedIdle );
			}
			else // position movement, not teleport
			{
				if( m_path.isEmpty )
				{
					if( m_mreqCur.isPath )
					{
						bool fSucceeded;
						m_path = Pathing.instance.PathFindWithToken( rootTransform.position, m_mreqCur.posGoal, out fSucceeded, (float)PATHFINDING_TIMEOUT );
						// A failed search leaves the move waiting until the give-up time; after
						// that the straight two-point path below is used.
						if( !fSucceeded && ClockExtensions.T(Clock.World) < m_tPathingGiveUp )
						{
							break; // Check again next Update
						}
					}

					if( m_path.isEmpty )
					{
						// Fallback path with two points and the straight-line distance as its
						// length.
						m_path = WolPath.New( new List<Vector3>{ m_mreqCur.posGoal, rootTransform.position }, (m_mreqCur.posGoal - rootTransform.position).magnitude );
					}
					// Entry 0 counts as the start, and the arc code measures progress from it;
					// walking begins toward entry 1.
					m_iPosPath = 1;
				}

				// path array currently always has 2+ points, so this is safe.
				Vector3 posPath = rootTransform.position;
				if( m_mreqCur.moveType == BodyBuilder.MoveType.ThreeD )
				{
					// For ThreeD moves the arc added last frame is removed, so progress is
					// measured on the underlying float height.
					posPath.y = m_yFloat - m_yArcLast;
				}
				bool fReachedDestination = false;
				TFN tfnFaceLeft = TFN.Nil;
				float ds = this.SMove( dT );

				Vector3 posN = posPath;
				Vector3 vecPath = Vector3.zero;
				float gPath = 0.0f;

				// Consumes whole segments while the frame's distance covers them, skipping
				// segments shorter than 0.01, and stops at a longer segment or at the end of the
				// path. Example: ds 10 over segments of 4 and 20 uses up the first segment and
				// leaves 6 for the second.
				for( ; ; )
				{
					if( m_iPosPath >= m_path.Count )
					{
						posN = m_mreqCur.posGoal;
						fReachedDestination = true;
						break;
					}

					Vector3 posPathNext = m_path[ m_iPosPath ];
					vecPath = posPathNext - posPath;
					gPath = vecPath.magnitude;
					if( gPath < 0.01f )
					{
						m_iPosPath += 1;
						continue;
					}

					if( gPath > ds )
						break;

					ds -= gPath;
					posPath = posPathNext;
					tfnFaceLeft = TFNMethods.Create( vecPath.x < -0.01f, vecPath.x > 0.01f );
					m_iPosPath += 1;
				}
				if( !fReachedDestination )
				{
					// Puts the body part way along the unfinished segment: 6 left over a segment
					// of 20 lands 30% along it.
					posN = posPath + vecPath * ds / gPath;
					tfnFaceLeft = TFNMethods.Create( vecPath.x < -0.01f, vecPath.x > 0.01f );
				}
				
				
				// A Nil direction keeps the current facing.
				if( tfnFaceLeft != TFN.Nil )
				{
					faceLeft = tfnFaceLeft == TFN.True;
				}

				// The root stays at ground level; for ThreeD moves the height travels through the
				// element's 'floatheight' value instead.
				rootTransform.position = posN.WithY( 0.0f );
				if( m_mreqCur.moveType == BodyBuilder.MoveType.ThreeD &&
					m_eleRoot != null && m_eleRoot.element != null )
				{
					// Progress t is the horizontal distance from the path start over the path
					// length (at least 1), mapped to [-1,1], and the height factor is 1 - t². The
					// peak is arcHeight × length / 256, so arcHeight 10 over 512 units rises to 20
					// at the halfway point.
					Vector3 vecFromStart = (posN - m_path[0]).WithY( 0.0f );
					float tLerp = vecFromStart.magnitude / Mathf.Max( 1.0f, m_path.length );
					tLerp = tLerp*2.0f - 1.0f; // [-1.0, 1.0]
					float parabolaHeight = 1.0f - tLerp*tLerp; // [0, 1], maxes in the middle
					m_yArcLast = m_mreqCur.arcHeight * (m_path.length / DEFAULT_MOVE_SPEED) * parabolaHeight;
					m_eleRoot.element.SetFloat("floatheight", posN.y + m_yArcLast);
				}

				if( m_mreqCur.moveType != MoveType.Teleport )
					m_fMovedThisFrame = true;

				// We check for arrival in the state animation transition, not after it finishes
				if( m_mreqCur.moveType == MoveType.AnimMove && m_asm != null && m_asm.isReadyToTransition )
				{
					// Idle starts while the state is still MoveToPoint; the move itself continues
					// until the path ends.
					StartStateAnim( true, State.Idle );
				}

				if( fReachedDestination )
				{
					// Leaving MoveToPoint this way ends the move event and clears the path.
					SetState( State.ForcedIdle );
					break;
				}
			}

			break;

		case State.Walking:
			if( !m_areqQueued.isNull && !m_areqQueued.isNotImportant )
				SetState( State.Animate );
			else if( !m_mreqQueued.isNull && !m_mreqQueued.isNotImportant )
				SetState( State.MoveToPoint );
			else if( !m_fWalking )
				SetState( State.ForcedIdle );
			break;
		}

		bool fMovingThisFrame = false;
		switch( m_state )
		{
		case State.MoveToPoint:
		case State.Walking:
			fMovingThisFrame = true;
			m_tLastMoving = ClockExtensions.T(Clock.World);
			break;
		default:
			// For one transition time after the last movement state, root motion is not applied.
			if( m_asm != null && ClockExtensions.T(Clock.World) - m_tLastMoving < m_asm.transitionTime )
				break;

			if( dT > 0f )
			{
				// Outside the movement states SMove returns only root motion; it is applied along
				// x and negated when the element is flipped.
				var v = SMove( 0 );
				if( v != 0 )
				{
					if( m_eleRoot != null && m_eleRoot.isFlipped )
						v = -v;
					var delta = new Vector3( v, 0.0f, 0.0f );
					rootTransform.position += delta;
					fMovingThisFrame = true;
				}
			}
			break;
		}
		if( m_eleRoot != null && m_eleRoot.element != null )
		{
			m_eleRoot.element.SetBool( KEY_MOVING, fMovingThisFrame );
		}

		if( fMovingThisFrame )
		{
			m_fMovedThisFrame = true;
		}
	}

	/// <summary>
	/// Does nothing while world time is paused. Reapplies data (the deep pass only when the
	/// element's version changed), steps UpdateState until the state is stable, runs the
	/// controllers, syncs flip and reports a movement impulse. Root-motion distance and the
	/// configured flag are cleared at the end, so OnAnimatorMove builds up the next frame's total.
	/// </summary>
	void Update()
	{
		if( ClockState.IsPaused(Clock.World) )
			return;

		// m_versionConfigured stays -1 until data has been applied and goes back to -1 for null
		// data, so an unconfigured body skips this.
		if( m_versionConfigured != -1 && m_eleRoot != null && m_eleRoot.element != null )
		{
			if( m_eleRoot.element.version != m_versionConfigured )
			{
				DeepConfigureFromData( m_eleRoot.element );
			}
			ShallowConfigureFromData( m_eleRoot.element );
		}

		float dT = ClockState.Dt(Clock.World);
		m_fMovedThisFrame = false;
		Vector3 posLastBB = rootTransform.position;

		if ( m_asm != null )
		{
			m_asm.PreUpdate( dT );
		}
		State stateLastBB;
		// A cascade such as ForcedIdle to Idle to Animate finishes within this frame, and dT is
		// spent only once.
		do 
		{ 
			stateLastBB = m_state;
			UpdateState( dT );
			dT = 0.0f;
		}
		while( stateLastBB != m_state );

		// Update the collider every time we enter a new idle animation to fix any bounds mismatch issues when swapping prefabs.
		if (m_state == State.Idle && m_eleRoot != null && m_asm != null && m_asm.state.animHash != m_animhashIdlePrev && !m_asm.isInTransition)
		{
			m_eleRoot.UpdateCollider();
			m_animhashIdlePrev = m_asm.state.animHash;
		}

		UpdateControllers();

		UpdateFlip();

		Vector3 posMoveNew = rootTransform.position;
		// The impulse box is the element's bounds offset by the minimum and maximum of the old and
		// new positions, so it covers the whole sweep.
		if( m_fMovedThisFrame && !posMoveNew.Approximately(posLastBB) && m_eleRoot != null )
		{
			Vector3 posMin, posMax;
			if( m_eleRoot.FGetImpulseBounds( out posMin, out posMax ) )
			{
				posMin += Vector3.Min( posLastBB, posMoveNew );
				posMax += Vector3.Max( posLastBB, posMoveNew );
				ImpulseTracker.AddImpulse( posMin, posMax, posMoveNew - posLastBB );
			}
		}

		if ( m_asm != null )
		{
			m_asm.PostUpdate();
		}

		m_sMoveFromAnimator = 0.0f;
		m_fConfiguredSinceLastUpdate = false;
	}

	/// <summary>
	/// Runs after Unity's animation update, so proxies and element-following use this frame's final
	/// poses.
	/// </summary>
	void LateUpdate()
	{
		UpdateTrackTransforms();
		TrackElement();
	}

	/// <summary>
	/// Copies each tracked part's position and rotation onto its proxy under this body. Each axis
	/// of the proxy's scale is set to ±1, the sign of the part's scale times this object's, so
	/// props under it mirror with the part but are not resized by it. A proxy hides while its part
	/// is missing or inactive.
	/// </summary>
	private void UpdateTrackTransforms()
	{
		if( m_mpXfmXfmTrack != null )
		{
			foreach( var xfmPair in m_mpXfmXfmTrack )
			{
				var xfmKey = xfmPair.Key;
				var xfmValue = xfmPair.Value;
				if( xfmValue == null )
					continue;

				if( xfmKey == null || !xfmKey.gameObject.activeSelf )
				{
					xfmValue.gameObject.SetActive( false );
					continue;
				}

				xfmValue.gameObject.SetActive( true );

				xfmValue.SetPositionAndRotation( xfmKey.position, xfmKey.rotation );
				Vector3 vecScale = Vector3.Scale( xfmKey.lossyScale, m_xfmSelf.lossyScale );
				vecScale.x = Mathf.Sign( vecScale.x );
				vecScale.y = Mathf.Sign( vecScale.y );
				vecScale.z = Mathf.Sign( vecScale.z );

				xfmValue.localScale = vecScale;
			}
		}
	}

	/// <summary>
	/// Pins this body to a part of the element named by 'trackelement': the position is the part's
	/// transform applied to the local offset, and the rotation is the part's rotation, plus the
	/// local degrees about z, plus an undo of the root's tilt. Tracking ends when the element or
	/// its body builder is gone, or when the part cannot appear; a part that may still appear is
	/// waited for.
	/// </summary>
	private void TrackElement() //for riders 
	{
		if ( string.IsNullOrEmpty(m_strElemTrack) )
			return;

		var elem = Waa.instance.ElementForId( m_strElemTrack );
		if( elem == null )
		{
			m_strElemTrack = null;
			return;
		}

		var bb = elem.bodybuilder;
		if( bb == null )
		{
			m_strElemTrack = null;
			return;
		}

		var xfm = bb.XfmFromPart( m_strPartTrack, false );
		if( xfm == null )
		{
			if( !bb.FMayHavePart(m_strPartTrack) )
			{
				m_strElemTrack = null;
			}
			return;
		}

		rootTransform.position = xfm.TransformPoint( m_posLocalTrack );
		Quaternion qq;
		if( fixedDirection )
		{
			// Subtle flipping logic, to hopefully alleviate the pain caused by unit.facingleft := yes
			Vector3 eulers = xfm.eulerAngles;
			// With fixedDirection, a yaw past 90° is folded back by 180°, so 180 becomes 0 and the
			// carrier's turn does not turn this body.
			if( eulers.y < -90.0f )
				eulers.y += 180.0f;
			else if( eulers.y > 90.0f )
				eulers.y -= 180.0f;
			qq = Quaternion.Euler( eulers );
		}
		else
		{
			qq = xfm.rotation;
		}
		// Undoes the root element's tilt about x after the local z rotation.
		Quaternion qqAntiT = m_eleRoot == null ? Quaternion.identity : Quaternion.AngleAxis( -m_eleRoot.tiltAngle, Vector3.right );
		rootTransform.rotation = qq * Quaternion.AngleAxis( m_degLocalTrack, Vector3.forward ) * qqAntiT;
	}

	/// <summary>
	/// Marks root motion absent until the state machine reports a distance, then present, and adds
	/// the distance to the total SMove reads. The distance is negated for bodies facing left by
	/// default, so the total stays non-negative.
	/// </summary>
	void OnAnimatorMove()
	{
		if ( ClockExtensions.IsPaused(Clock.World) )
			return;

		m_tfnAnimatorHasRootMotion = TFN.False;
		if( m_asm == null )
			return;

		float s;
		if ( !m_asm.FTryGetMoveDistance(out s) )
			return;

		m_tfnAnimatorHasRootMotion = TFN.True;
		if( facingLeftByDefault )
			s = -s;

		Assert.True(s >= 0.0f);

		m_sMoveFromAnimator += s;
	}

	/// <summary>
	/// At most one controller drives the body, the script controller ahead of the user controller,
	/// and only outside Nil and ForcedIdle while no important request is current; every other
	/// controller gets UpdateInactive. After an active controller runs, UpdateState steps once more
	/// with zero dT so its commands take effect this frame.
	/// </summary>
	void UpdateControllers()
	{
		bool fControlAutomatically = true;
		switch( m_state )
		{
		case State.Nil:
		case State.ForcedIdle:
			fControlAutomatically = false;
			break;
		default:
			if( !( m_areqCur.isNull || m_areqCur.isNotImportant ) || 
				!( m_mreqCur.isNull || m_mreqCur.isNotImportant ) )
			{
				fControlAutomatically = false;
			}
			break;
		}

		if( fControlAutomatically )
		{
			if( bodyctrlScript != null && bodyctrlScript.FWantsActive(this) )
			{
				bodyctrlScript.UpdateActive(this);
				if( bodyctrlUser != null )
					bodyctrlUser.UpdateInactive(this);

				UpdateState(0f);
				return;
			}

			if( bodyctrlUser != null && bodyctrlUser.FWantsActive(this) )
			{
				bodyctrlUser.UpdateActive(this);
				if( bodyctrlScript != null )
					bodyctrlScript.UpdateInactive(this);

				UpdateState(0f);
				return;
			}

			if( bodyctrlUser != null )
				bodyctrlUser.UpdateInactive(this);

			if( bodyctrlScript != null )
				bodyctrlScript.UpdateInactive(this);

		}
		else
		{
			if( bodyctrlUser != null )
				bodyctrlUser.UpdateInactive(this);

			if( bodyctrlScript != null )
				bodyctrlScript.UpdateInactive(this);

			return;
		}
	}

	/// <summary>
	/// Pushes the data's flip flag to the element; when that actually flips it, animated props
	/// mirror around the body's position.
	/// </summary>
	void UpdateFlip()
	{
		if ( m_eleRoot == null || m_eleRoot.element == null )
			return;

		bool fShouldBeFlipped = m_eleRoot.element.flip;
		bool fFlipChange = m_eleRoot.SetFlipped( fShouldBeFlipped );
		if( fFlipChange && m_mpStrProprec != null )
		{
			foreach( var prop in m_mpStrProprec.Values )
			{
				if( prop.root == null )
					continue;

				var pa = prop.root.GetComponent<PropAnimating>();
				if ( pa != null )
				{
					pa.HandleFlip( rootTransform.position );
				}
			}
		}
	}

	/// <summary>
	/// A new command may start only when nothing important is queued and the body is idle, walking,
	/// in an unimportant or interruptible animation, or on an unimportant move.
	/// </summary>
	bool FIsReadyForCommand()
	{
		if ( !( m_areqQueued.isNull || m_areqQueued.isNotImportant ) || 
				!( m_mreqQueued.isNull || m_mreqQueued.isNotImportant ) )
			return false;
		
		switch( m_state )
		{
		case State.Idle:
		case State.ForcedIdle:
		case State.Walking:
			return true;

		case State.Animate:
			if( m_areqCur.isNotImportant )
				return true;

			if( m_asm != null && m_asm.FIsInterruptible() )
				return true;

			return false;

		case State.MoveToPoint:
			if( m_mreqCur.isNotImportant )
				return true;
			return false;
		}

		return false;
	}


	/// <summary>
	/// Rebinds the Animator and sets its state machine up again from the last stored data, then
	/// enters ForcedIdle with the configured flag set, so idle starts with a snap. When called from
	/// the queue while busy it defers through ScriptQueue instead.
	/// </summary>
	public void ResetAnimationState(bool fIsQueued)
	{
		if( fIsQueued && !FIsReadyForCommand() )
		{
			ScriptQueue.HandleDelayExecution();
			return;
		}

		// Passing through Nil ends any current animation or move event before the rebind.
		SetState( State.Nil );
		if( m_ator != null )
		{
			m_ator.Rebind();

			m_asm = m_ator.GetBehaviour<AnimStateMachine>();
			if( m_asm != null )
				m_asm.Setup( m_ator, m_dataAsmRoot, m_strAsm );
		}
		m_fConfiguredSinceLastUpdate = true;
		SetState( State.ForcedIdle );
		UpdateState( 0.0f );
	}

	/// <summary>
	/// Queues a scripted animation and forces Idle, so UpdateState promotes it at once. Returns
	/// false only when there is no state machine or it lacks the animation; when busy it returns
	/// true and delays a valid event. rdT and msTransition carry playback speed and a transition in
	/// milliseconds, and -1 means the default.
	/// </summary>
	public bool FTryTriggerAnimation( string strAnim, ScriptQueue.EventID eid, bool fSnap, bool fForce, bool fIsNotImportant, float rdT = -1.0f, int msTransition = -1 )
	{
		// By precedence this reads as (not forced and not ready) or (unimportant while walking);
		// the second case is refused even with fForce.
		if( !fForce && !FIsReadyForCommand() || (fIsNotImportant && m_fWalking) )
		{
			if( eid.IsValid() )
				ScriptQueue.HandleDelayExecution();
			return true;
		}
		if( m_asm != null )
		{
			if( !m_asm.FHasState( strAnim ) )
				return false;
		}
		else
		{
			return false;
		}
		m_areqQueued.strAnim = strAnim;
		m_areqQueued.eid = eid;
		m_areqQueued.saf = fSnap ? AnimStateMachine.StartAnimFlags.Snap : AnimStateMachine.StartAnimFlags.None;
		m_areqQueued.isNotImportant = fIsNotImportant;
		m_areqQueued.speed = rdT;
		m_areqQueued.msTransition = msTransition;

		// Forcing Idle ends any current animation or move event, and the following step takes the
		// Idle branch, where a queued animation wins.
		SetState( State.Idle );
		UpdateState( 0.0f );

		// The state change should have consumed m_areqQueued.
		Assert.True(m_areqQueued.isNull);

		return true;
	}

	/// <summary>
	/// Makes the queued request current and starts it with a forced start. msTransition is turned
	/// into seconds (250 ms gives 0.25 s; a negative value keeps the default). The event start is
	/// reported afterwards.
	/// </summary>
	void TriggerQueuedAnimation()
	{
		if( m_areqQueued.isNull )
			return;

		EndCurrentAnimEvent();

		m_areqCur = m_areqQueued;
		m_areqQueued = AnimRequest.None;

		using( var lc = Lc.LcStringCombo2("starting a scripted animation on ").Add(displayId) )
		{
			float gTransitionTime = -1.0f;
			if( m_areqCur.msTransition >= 0 )
			{
				gTransitionTime = (float)m_areqCur.msTransition * 0.001f; // ms to seconds
			}
			StartAnimation( m_areqCur.strAnim, m_areqCur.saf | AnimStateMachine.StartAnimFlags.ForceStartAnimation, 0f, m_areqCur.speed, gTransitionTime );
		}

		if( m_areqCur.eid.IsValid() )
			ScriptQueue.HandleStartEvent( m_areqCur.eid );
	}

	/// <summary>
	/// Does nothing when there is no state machine.
	/// </summary>
	void StartAnimation( string strAnim, AnimStateMachine.StartAnimFlags saf = AnimStateMachine.StartAnimFlags.None, float gOffset = 0.0f, float rdT = -1.0f, float dTTransitionTime = -1.0f )
	{
		if( m_asm != null )
		{
			m_asm.SetState( strAnim, saf, gOffset, rdT, dTTransitionTime );
		}
	}

	/// <summary>
	/// Reports the end once and clears the id, but keeps the request, so Animate runs on until the
	/// clip allows a transition.
	/// </summary>
	void EndCurrentAnimEvent()
	{
		if( m_areqCur.isNull )
			return;
		if( m_areqCur.eid.IsValid() )
		{
			ScriptQueue.HandleEndEvent( m_areqCur.eid );
			m_areqCur.eid = ScriptQueue.EventID.None;
		}
	}

	/// <summary>
	/// Forwards marker names to listeners, except during a scripted animation whose requested state
	/// is not the one playing; markers from any other clip are dropped then.
	/// </summary>
	public void OnAnimationMarker( string name )
	{
		if( m_asm == null || onMarker == null )
			return;

		if( m_state == State.Animate && m_asm.stateName != m_areqCur.strAnim )
			return;

		onMarker( name );
	}

	public bool isWalking
	{
		get
		{
			return m_fWalking;
		}
	}

	/// <summary>
	/// Only sets the flag; UpdateState enters or leaves Walking on its next step.
	/// </summary>
	public void SetWalking( bool fWalk )
	{
		m_fWalking = fWalk;
	}

	/// <summary>
	/// The four public move wrappers differ only in MoveType; AnimMove passes a negative speed so
	/// MoveToInternal derives one from the clip.
	/// </summary>
	public void MoveTo( Vector3 posGoal, float sv, string strAnim, ScriptQueue.EventID eid, bool fForce, bool fIsNotImportant )
	{
		MoveToInternal( posGoal, sv, strAnim, eid, fForce, fIsNotImportant, MoveType.Line );
	}

	public void PathTo( Vector3 posGoal, float sv, string strAnim, ScriptQueue.EventID eid, bool fForce, bool fIsNotImportant )
	{
		MoveToInternal( posGoal, sv, strAnim, eid, fForce, fIsNotImportant, MoveType.Path );
	}

	public void MoveTo3D( Vector3 posGoal, float sv, string strAnim, ScriptQueue.EventID eid, bool fForce, bool fIsNotImportant )
	{
		MoveToInternal( posGoal, sv, strAnim, eid, fForce, fIsNotImportant, MoveType.ThreeD );
	}

	public void AnimMoveTo( Vector3 posGoal, string strAnim, ScriptQueue.EventID eid, bool fForce, bool fIsNotImportant )
	{
		MoveToInternal( posGoal, -1f, strAnim, eid, fForce, fIsNotImportant, MoveType.AnimMove );
	}

	/// <summary>
	/// Checks readiness the same way as FTryTriggerAnimation, derives the speed, fills the queued
	/// move and forces Idle so UpdateState starts it at once; a request still queued afterwards is
	/// logged as an error.
	/// </summary>
	void MoveToInternal( Vector3 posGoal, float sv, string strAnim, ScriptQueue.EventID eid, bool fForce, bool fIsNotImportant, MoveType mtype )
	{
		if( !fForce && !FIsReadyForCommand() || (fIsNotImportant && m_fWalking) )
		{
			if( eid.IsValid() )
				ScriptQueue.HandleDelayExecution();
			return;
		}
		if( mtype == MoveType.AnimMove && m_asm != null )
		{
			MAnimStateMachine.AnimData ad = m_asm.StateForName( strAnim );
			var dist = (posGoal - rootTransform.position).magnitude;
			// AnimMove speed: the goal distance over the clip's root offset is a multiplier on
			// root motion (300 over 100 gives 3); without root motion it is the distance over the
			// clip length, which gives units per second.
			if( ad.hasRootMotion && ad.rootOffset > 0 )
			{
				sv = dist / ad.rootOffset;
			}
			else
			{
				sv = dist / ad.length;
			}
		}
		// This also keeps the speed away from float.MinValue, the value that marks a request as
		// empty.
		if( sv <= 0.0f )
			sv = defaultMoveSpeed;

		m_mreqQueued.posGoal = posGoal;
		m_mreqQueued.eid = eid;
		m_mreqQueued.speed = sv;
		m_mreqQueued.moveType = mtype;
		m_mreqQueued.strAnim = strAnim;
		m_mreqQueued.isNotImportant = fIsNotImportant;

		if( mtype == MoveType.ThreeD &&
			m_eleRoot != null && m_eleRoot.element != null )
		{
			// The arc height is read as an integer from element data when the move is queued.
			m_mreqQueued.arcHeight = m_eleRoot.element.GetInt( "move3d_archeight" );
		}

		SetState( State.Idle );
		UpdateState( 0.0f );

		if( !m_mreqQueued.isNull )
		{
			Debug.LogError( "MoveTo should have started a new move to (" + posGoal.x + ", " + (posGoal.z / 1.5f) + "), but failed. Current state: " + m_state+"" );
		}
	}

	/// <summary>
	/// Queues a Teleport move and steps the state machine enough times that the jump happens inside
	/// this call: one step enters MoveToPoint, the next moves the root and props and goes to
	/// ForcedIdle.
	/// </summary>
	public void TeleportTo( Vector3 posGoal, ScriptQueue.EventID eid, bool fForce, bool fIsNotImportant )
	{
		if( !fForce && !FIsReadyForCommand() || (fIsNotImportant && m_fWalking) )
		{
			if( eid.IsValid() )
				ScriptQueue.HandleDelayExecution();
			return;
		}
		m_mreqQueued.posGoal = posGoal;
		m_mreqQueued.eid = eid;
		m_mreqQueued.moveType = BodyBuilder.MoveType.Teleport;
		m_mreqQueued.isNotImportant = fIsNotImportant;

		SetState( State.Idle );
		UpdateState( 0.0f );
		if( m_state == State.MoveToPoint ) //For teleporting, we want it to finish the animation before 1 frame.
			UpdateState( 0.0f );

		if( !m_mreqQueued.isNull )
		{
			Debug.LogError( "TeleportTo should have teleported to (" + posGoal.x + ", " + (posGoal.z / 1.5f) + "), but failed. Current state: " + m_state + "" );
		}
	}

	/// <summary>
	/// Ends any previous move event, promotes the queued move and reports its start; UpdateState
	/// builds the path lazily.
	/// </summary>
	void TriggerQueuedMove()
	{
		if( m_mreqQueued.isNull )
			return;

		EndCurrentMoveEvent();

		m_mreqCur = m_mreqQueued;
		m_mreqQueued = MoveRequest.None;

		if( m_mreqCur.eid.IsValid() )
			ScriptQueue.HandleStartEvent( m_mreqCur.eid );
	}

	/// <summary>
	/// Clears the request, the path and the path index, so the next move starts from an empty path.
	/// </summary>
	void EndCurrentMoveEvent()
	{
		if( m_mreqCur.isNull )
			return;
		if( m_mreqCur.eid.IsValid() )
			ScriptQueue.HandleEndEvent( m_mreqCur.eid );
		
		m_mreqCur = MoveRequest.None;
		m_path = WolPath.Empty;
		m_iPosPath = 0;
	}

	/// <summary>
	/// Linear search by name; the first match wins.
	/// </summary>
	SpriteRenderer SprGetPart( string strName )
	{
		if( bodyParts != null )
		{
			for( int i = 0; i < bodyParts.Length; i++ )
			{
				var bp = bodyParts[i];
				if( bp.name == strName )
					return bp.spriteRenderer;
			}
		}
		return null;
	}

	#region Special Effects

	/// <summary>
	/// Each of these setters reports whether the shared shader params changed, so
	/// ShallowConfigureFromData can skip reapplying them to every renderer.
	/// </summary>
	bool SetAlpha( float uAlpha )
	{
		if( uAlpha == m_gsp.alpha )
			return false;
		m_gsp.alpha = uAlpha;
		return true;
	}

	bool SetBWLevels( float uBlack, float uWhite )
	{
		if( m_gsp.blackLevel == uBlack && m_gsp.whiteLevel == uWhite )
			return false;
		m_gsp.blackLevel = uBlack;
		m_gsp.whiteLevel = uWhite;
		return true;
	}

	/// <summary>
	/// Adds the root element's body offset and compares the result with the last requested value
	/// before any tilt correction. In tilted mode it then divides by the vertical part of the up
	/// vector: at 60° that part is 0.5, so 10 becomes 20.
	/// </summary>
	bool SetYCutoff( float y )
	{
		float yActual = y;
		if( m_eleRoot != null )
			yActual += m_eleRoot.yBodybuilder;

		if( yActual == m_yActualLast )
			return false;
		m_yActualLast = yActual;

		if( m_fFloatHeightAndYCutoffAreTilted )
		{
			float gAdjust = Vector3.Dot( m_xfmSelf.up, Vector3.up );
			if( gAdjust > 0.000001f )
				yActual /= gAdjust;
		}

		if( m_gsp.yCutoff == yActual )
			return false;


		m_gsp.yCutoff = yActual;
		return true;
	}

	/// <summary>
	/// Applies the current shader params to every renderer under gobj, skipping subtrees marked
	/// IgnoreShaderParams and leaving mesh particles to apply them themselves. A body part
	/// multiplies alpha by its authored alpha and may use its own cutoff: data alpha 0.5 on a part
	/// authored at 0.8 gives 0.4.
	/// </summary>
	void SetGenericShaderParams( GameObject gobj )
	{
		var rends = gobj.GetComponentsInChildren<Renderer>();
		for( int i = 0; i < rends.Length; i++ )
		{
			var rend = rends[i];

			if( rend.gameObject.GetComponentInParent<IgnoreShaderParams>(true) != null )
				continue;

			// These take care of their own general bolding.
			var mp = rend.GetComponentInParent<MeshParticle>();
			if( mp != null )
			{
				mp.SetGenericShaderParams( m_gsp );
				continue;
			}

			float uAlphaParts = m_gsp.alpha;
			string str;
			PartData pd;
			if( m_mpRendStrName.TryGetValue(rend, out str) && 
				m_mpStrNamePd.TryGetValue(str, out pd) )
			{
				uAlphaParts *= pd.gAlphaOrig;

				if( pd.hasYCutoff )
				{
					// save a struct copy
					var gspLocal = m_gsp;
					// Working on a copy keeps the part's cutoff out of the shared params.
					gspLocal.yCutoff = pd.yCutoff;

					gspLocal.ApplyWithAlpha( rend, uAlphaParts );
					continue;
				}
			}

			m_gsp.ApplyWithAlpha( rend, uAlphaParts );
		}
	}
	#endregion
	#region Props

	/// <summary>
	/// Changes a part's sprite only when its data name changed: a name loads that sprite, 'none'
	/// clears it, and an empty value restores the starting sprite when keepDefaultSprites is on and
	/// clears it otherwise. Visible parts without a light material then get their shader and an
	/// optional cutoff from '&lt;part&gt;_ycutoff'.
	/// </summary>
	void TryReplaceBodyPartInternal( MData data, string strName, string strSprite )
	{
		PartData pd;
		if( !m_mpStrNamePd.TryGetValue(strName, out pd) )
			return;

		if( pd.strSprite != strSprite )
		{
			Sprite spritePart;
			if( !string.IsNullOrEmpty(strSprite) )
			{
				if( !strSprite.FEqualsIgnoreCase( "none" ) )
					spritePart = SpriteLoader.SpriteCenteredForName( strSprite );
				else
					spritePart = null;
			}
			else if( keepDefaultSprites && pd.sprDefault != null )
			{
				spritePart = pd.sprDefault;
				strSprite = spritePart.name;
			}
			else
			{
				spritePart = null;
				strSprite = null;
			}

			pd.sprend.sprite = spritePart;
			pd.strSprite = strSprite;
		}

		if( pd.sprend.sprite != null && ! pd.fIsLightMaterialOrig ) //this has a much higher height than other sprites appearently so we want to set it to none and not apply our ycutoff
		{
			var strShader = data.GetString( strName + "_shader", m_strShaderDefault );

			// Save a struct copy
			var gsp = m_gsp;

			// We need these set in the PartData for use in SetGenericShaderParams()
			var yCutoff = data.GetFloat( strName + "_ycutoff", float.MaxValue );
			// float.MaxValue is the missing-key default, so only an explicit value gives the part
			// its own cutoff.
			if( yCutoff != float.MaxValue )
			{
				pd.hasYCutoff = true;
				pd.yCutoff = yCutoff;
				gsp.yCutoff = yCutoff;
			}
			else
			{
				pd.hasYCutoff = false;
				pd.yCutoff = 0;
			}

			Shaderer.SetSpriteShader( pd.sprend, strShader );
			gsp.ApplyWithAlpha( pd.sprend, pd.gAlphaOrig * gsp.alpha );
		}

		// Write the modified copy back.
		m_mpStrNamePd[ strName ] = pd;
	}

	/// <summary>
	/// Walks fixed numbered keys for each family, the bare name and then 1..N: 20 for emitters,
	/// decals and light decals, 10 for props and text, 5 for sounds. A key whose hash matches its
	/// existing prop is kept; otherwise the old prop is removed and a new one built. Parenting
	/// waits until the end, so a prop may name as its parent a prop built later in the same pass.
	/// </summary>
	void AddPropsFromData( MData data )
	{
		if( data == null )
			return;

		// "emitter" "prop" "decal" "lightdecal" 

		for( int i = 0; i <= 20; i++ )
		{
			string strKey = i > 0 ? "emitter" + i : "emitter";
			int hash;
			if( FConfirmOrRemoveProp( strKey, data, out hash ) )
				continue;

			AddEmitter( data, strKey, hash );
		}

		for( int i = 0; i <= 10; i++ )
		{
			string strKey = i > 0 ? "prop" + i : "prop";
			int hash;
			if( FConfirmOrRemoveProp( strKey, data, out hash ) )
				continue;

			AddProp( data, strKey, hash );
		}

		for( int i = 0; i <= 20; i++ )
		{
			string strKey = i > 0 ? "decal" + i : "decal";
			int hash;
			if( FConfirmOrRemoveProp( strKey, data, out hash ) )
				continue;

			AddDecal( data, strKey, hash );
		}

		for( int i = 0; i <= 20; i++ )
		{
			string strKey = i > 0 ? "lightdecal" + i : "lightdecal";
			int hash;
			if( FConfirmOrRemoveProp( strKey, data, out hash ) )
				continue;

			AddLightDecal( data, strKey, hash );
		}

		for( int i = 0; i <= 10; i++ )
		{
			string strKey = i > 0 ? "text" + i : "text";
			int hash;
			if( FConfirmOrRemoveProp( strKey, data, out hash ) )
				continue;

			AddText( data, strKey, hash );
		}

		for ( int i = 0; i <= 5; i++ )
		{
			var strSuffix = i > 0 ? "" + i : "";
			var strSoundKey = KEY_SOUND_NAME_PREFIX + strSuffix;
			// Sounds have no prop record, so their hashes live in their own map: a changed hash
			// stops the previous sound and, if matching keys remain, starts the new one.
			int hashSound = NCalculatePropHash( strSoundKey, data );
			int hashSoundLast;
			if( m_mpStrNSoundHashes != null )
			{
				m_mpStrNSoundHashes.TryGetValue(strSoundKey, out hashSoundLast);
			}
			else
			{
				hashSoundLast = 0;
			}
			if( hashSoundLast != hashSound )
			{
				if( hashSoundLast != 0 && m_sndsrc != null )
					m_sndsrc.StopSound(strSoundKey, false);

				if( hashSound == 0 )
				{
					m_mpStrNSoundHashes.Remove(strSoundKey);
				}
				else
				{
					if( m_mpStrNSoundHashes == null )
						m_mpStrNSoundHashes = new Dictionary<string, int>();
					m_mpStrNSoundHashes[strSoundKey] = hashSound;
					AddSoundInternal( data, strSoundKey, strSuffix, Vector3.zero );
				}
			}
		}

		ProcessReparentRequests( data );
	}

	/// <summary>
	/// Deep pass, then a shallow pass that reapplies shader params to every renderer even when the
	/// values are unchanged, so new sprites and props get them.
	/// </summary>
	public void ConfigureFromData( MData data )
	{
		DeepConfigureFromData( data );
		ShallowConfigureFromData( data, fForceShaderUpdate: true );
	}

	/// <summary>
	/// Cheap settings rechecked every frame; each compares with its cached value and acts only on a
	/// change.
	/// </summary>
	void ShallowConfigureFromData( MData data, bool fForceShaderUpdate=false )
	{
		#region Scale
		const string KEY_SCALE = "scale";
		int pctScaleNew = data.GetInt( KEY_SCALE );
		if( pctScaleNew != m_pctScale )
		{
			if( m_pctScale == 0 )
			{
				// We're setting a new scale; cache the original.
				m_vecScaleBase = m_xfmSelf.localScale.Abs();
			}
			m_pctScale = pctScaleNew;

			var vecScaleOrig = m_xfmSelf.localScale;
			// 'scale' is a percent change from the captured base that keeps the current signs and
			// z: 50 gives 1.5 times the base, and -25 gives 0.75.
			float gPctScaleAdjusted = (100 + m_pctScale) * 0.01f;
			Vector3 vecScaleNew = Vector2.Scale( m_vecScaleBase * gPctScaleAdjusted, vecScaleOrig.Sign() ).WithZ( vecScaleOrig.z );
			m_xfmSelf.localScale = vecScaleNew;
		}
		#endregion
		#region Special Effects -> Shader
		float uAlpha = data.GetFloat( "alpha", 1.0f );
		bool fSpecialEffectsChanged = SetAlpha( uAlpha );

		float uBlack = data.GetFloat( "blacklevel", 0.0f );
		float uWhite = data.GetFloat( "whitelevel", 1.0f );
		fSpecialEffectsChanged |= SetBWLevels( uBlack, uWhite );
		m_fFloatHeightAndYCutoffAreTilted = data.GetBool("tiltedfloatheight", false);
		float yCutoff = data.GetFloat( "ycutoff", Shaderer.DEFAULT_Y_CUTOFF );
		fSpecialEffectsChanged |= SetYCutoff( yCutoff );

		if( fForceShaderUpdate || fSpecialEffectsChanged )
		{
			SetGenericShaderParams( gameObject );
		}
		#endregion
		#region Altitude
		float yFloat = data.GetFloat( "floatheight", 0.0f );
		SetYFloat( yFloat );
		#endregion
		#region Animation
		if( m_asm != null )
		{
			var gTransitionTime = data.GetFloat( "transitiontime", -1.0f );
			m_asm.SetTransitionTime( gTransitionTime ); 
		}

		string strAnimIdle = data.GetString( "idle" );

		string strAnimMove = data.GetString( "move" );

		// A missing 'animoffset' falls back to the random phase from Awake, so each instance keeps
		// its own phase.
		var gAnimOffset = data.GetFloat( "animoffset", float.MaxValue );
		if( gAnimOffset == float.MaxValue )
		{
			gAnimOffset = m_gAnimOffsetGenerated;
		}

		defaultMoveSpeed = data.GetInt("movespeed", DEFAULT_MOVE_SPEED);

		// A new idle name or phase restarts idle immediately when the body is idle, and becomes
		// the state machine's default; an empty idle falls back to a state literally named 'idle'
		// if one exists.
		if( strAnimIdle != m_strAnimIdleData || gAnimOffset != m_gAnimOffset )
		{
			m_strAnimIdleData = strAnimIdle;
			m_gAnimOffset = gAnimOffset;
			if( m_state == State.Idle )
				StartStateAnim(true);

			if( m_asm != null )
			{
				if( string.IsNullOrEmpty(m_strAnimIdleData) && m_asm.FHasState("idle") )
				{
					m_strAnimIdleData = "idle";
				}
				m_asm.SetDefaultState( m_strAnimIdleData, m_gAnimOffset );
			}
		}

		if( strAnimMove != m_strAnimMove )
		{
			m_strAnimMove = strAnimMove;
			if( m_state == State.MoveToPoint || m_state == State.Walking )
				StartStateAnim(true);
		}
		#endregion
	}

	/// <summary>
	/// Moves the local position by the change in float height; on the first call, while m_yFloat is
	/// still float.MinValue, it adds the root's body offset to the full height instead. Example: 0
	/// then 30 lifts the body by 30, along local up in tilted mode and along y otherwise.
	/// </summary>
	private void SetYFloat( float yFloat )
	{
		if( yFloat == m_yFloat )
			return;

		float yDelta = yFloat;
		if( m_yFloat != float.MinValue)
		{
			yDelta -= m_yFloat;
		}
		else if( m_eleRoot != null )
		{
			yDelta += m_eleRoot.yBodybuilder;
		}

		m_yFloat = yFloat;

		Vector3 pos = m_xfmSelf.localPosition;
		if (m_fFloatHeightAndYCutoffAreTilted)
		{
			pos += m_xfmSelf.up * yDelta;
		}
		else
		{
			pos.y += yDelta;
		}

		m_xfmSelf.localPosition = pos;
	}

	/// <summary>
	/// Rebuilds everything derived from data inside the evaluation context, so expressions can read
	/// it: version stamp, sprites, optional parts, props, tracking, facing, projectile target and
	/// the animation state machine, ending with an unforced state animation and one state step.
	/// </summary>
	void DeepConfigureFromData( MData data )
	{
		// Mark that we've been configured since the last update.
		m_fConfiguredSinceLastUpdate = true;

		// Client can forward an MData that's null. This may be a mistake, but we can handle it.
		if( data == null )
		{
			m_versionConfigured = -1;	// Don't continue to refresh randomly.
			m_dataAsmRoot = null;
			m_strAsm = null;
			return;
		}

		// Memoize m_ectx, if we need to.
		if( m_ectx == null )
		{
			m_ectx = new MEvalContext( this.displayId, ScriptRunFlags.None );

			if( data.category == MData.Category.WAA_ELEMENT )
				m_ectx.AddNamespace( "element", data );

			m_ectx.AddNamespace( ScriptContext.KEY_SCRIPT_CONTEXT_DATA, data ); // Accessible for all waa nodes.
		}

		// We need data to be the thread-local parameter during evaluation of everything after this point.
		using( var ecp = new MEvalContextPusher(m_ectx) )
		{
			#region Waa Refresh Protection
			MWaa.MElement elem = data as MWaa.MElement;
			if( elem != null )
			{
				m_versionConfigured = elem.version;
			}
			#endregion
			#region Situational Args
			// Data can override the editor value, which is also its default.
			keepDefaultSprites = data.GetBool( "defaultsprites", keepDefaultSprites );
			#endregion
			#region Body Part Data
			m_strShaderDefault = data.GetString( "shader", null );

			if( bodyParts != null )
			{
				for( int i = 0; i < bodyParts.Length; i++ )
				{
					var bp = bodyParts[i];
					string strSprite = data.GetString( bp.name );
					TryReplaceBodyPartInternal( data, bp.name, strSprite );
				}
			}
			#endregion
			#region Optional Part Data
			if( optionalParts!= null)
			{
				for (int i = 0; i < optionalParts.Length; i++)
				{
					var oPart = optionalParts[i];
					if ( oPart != null )
					{
						// Each optional child is shown only when the key matching its object name
						// is true.
						bool useOptinalPart = data.GetBool(oPart.name, false) ;
						oPart.gameObject.SetActive( useOptinalPart );
					}
				}
			}
			#endregion
			#region Props
			// Set of props we know we want
			m_setPropKeep.Clear();
			// m_setPropKeep was cleared before this and is filled while adding, so RemoveOldProps
			// deletes every keyed prop that was neither confirmed nor rebuilt in this pass.
			AddPropsFromData( data );
			RemoveOldProps();
			#endregion
			#region Modifiers

			// "trackelement"
			var strTrack = data.GetString( "trackelement", null );

			if ( !string.IsNullOrEmpty(strTrack) )
			{
				// Uses the prop syntax: the asset names the element to follow, followed by an
				// optional part, an offset and a rotation.
				var pi = ParsePropInfo( data, "trackelement", strTrack );
				m_strElemTrack = pi.asset;
				m_strPartTrack = pi.part;
				m_posLocalTrack = pi.pos;
				m_degLocalTrack = pi.rotation;
			}

			// "facingleft"
			facingLeftByDefault = data.GetBool( "facingleft", false );
			
			// "fixeddirection"
			this.fixedDirection = data.GetBool( "fixeddirection", false );

			// Flip is resynced because facing may have changed.
			UpdateFlip();

			// "projectiletarget"
			var strProjTarget = data.GetString( "projectiletarget", null );
			// Accepts 'x,y,z' or 'part,x,y,z'. A leading number fills x directly; a known part
			// name becomes the reference transform. An unparsable field or unknown part turns the
			// data target off. Example: 'head,0,10' gives (0,10,0) relative to the head, and
			// '5,6,7' gives (5,6,7) relative to this object.
			if( !string.IsNullOrEmpty( strProjTarget ) )
			{
				m_fProjectileTargetSetFromData = true;
				var strParts = strProjTarget.Split(',');
				int iFoundVec = 0;
				if( !float.TryParse( strParts[0], out m_posProjectileTargetData.x ) )
				{
					PartData pd;
					if( m_mpStrNamePd.TryGetValue( strParts[0], out pd ) )
					{
						if( pd.sprend != null )
							m_xfmProjectileTargetData = pd.sprend.transform;
						else
							m_fProjectileTargetSetFromData = false;
					}
					else
						m_fProjectileTargetSetFromData = false;
				}
				else
					iFoundVec += 1;
				for( int i = 1; i < strParts.Length && iFoundVec < 3; i++, iFoundVec++ )
				{
					float flp;
					if( float.TryParse( strParts[i], out flp ) )
						m_posProjectileTargetData[ iFoundVec ] = flp;
					else
						m_fProjectileTargetSetFromData = false;
				}
			}
			#endregion
			#region Animation State Machine Data
			// Kept so ResetAnimationState can set the state machine up again.
			m_dataAsmRoot = data;
			m_strAsm = data.GetString( "anims", null );

			// Fall back to a state machine named after the prefab.
			if( string.IsNullOrEmpty( m_strAsm ) )
			{
				var strPrefab = data.GetString("prefab", null);
				if( !string.IsNullOrEmpty(strPrefab) && ModelManager.GetAnimStateMachine( strPrefab ) != null )
				{
					m_strAsm = strPrefab;
				}
			}

			if( m_asm != null )
			{
				m_asm.Setup( m_ator, m_dataAsmRoot, m_strAsm );
			}
			#endregion

			// This is more robust than StartAnimation, because it respects refreshing
			StartStateAnim( false );
			// One step applies any state change caused by the new data now rather than next frame.
			UpdateState(0.0f);
		}
	}

	/// <summary>
	/// Placement of a prop: asset name, optional parent part by name and its resolved transform,
	/// local offset, and rotation in degrees.
	/// </summary>
	public struct PropInfo
	{
		public string asset;
		public string part;
		public Transform xfmPart;
		public Vector3 pos;
		public float rotation;
	}

	/// <summary>
	/// Parses 'asset [part] x y z [rotation]'. A part name, either an existing transform or a
	/// prop-family name, takes a slot without using an axis; numbers and expressions fill the axes
	/// in order, and the argument after the window is the rotation. Example: 'spark head 5 10 2 45'
	/// gives part head, offset (5,10,2) and 45°. The y of the result is lowered by the root's crop
	/// offset.
	/// </summary>
	PropInfo ParsePropInfo( MData data, string strKey, string strProp, float zDefault = 0.0f )
	{
		var pi = new PropInfo() { asset = null, part = null, xfmPart = null, pos = new Vector3(0f, 0f, zDefault), rotation = 0.0f };

		if( string.IsNullOrEmpty( strProp ) )
			return pi;

		speedstr[] args;
		if( !Arguments.FTrySplitArgs( strProp, out args, ArgumentsStyle.Deluxe ) )
		{
			return pi;
		}

		pi.asset = (string)args[0];
		if( string.IsNullOrEmpty( pi.asset) )
			return pi;

		int iPosArg = 1;
		int iVecArg = iPosArg;

		int i = iPosArg;
		for( ; 
			i < args.Length && i < iVecArg+3; 
			i++ )
		{
			string arg = (string)args[i];
			float pos;
			if( float.TryParse( arg, out pos ) )
			{
				pi.pos[ i - iVecArg ] = pos;
				continue;
			}

			Transform xfmPart = this.XfmFromPart( arg, false );
			if ( xfmPart != null )
			{
				pi.xfmPart = xfmPart;
				pi.part = arg;
				// A part widens the window by one, so the next number still lands in x.
				iVecArg += 1;
			}
			else if( FIsPropName(arg) )
			{
				pi.part = arg;
				iVecArg += 1;
			}
			else
			{
				// Expression evaluation might make sense if the position needs to be relative to something.
				pos = MExpression.Evaluate( arg );
				pi.pos[ i - iVecArg ] = pos;
				continue;
			}
		}

		if( i < args.Length )
		{
			if( !float.TryParse( (string)args[i], out pi.rotation ) )
			{
				pi.rotation = MExpression.Evaluate(args[i]);
			}
		}

		if( m_eleRoot != null )
		{
			pi.pos.y -= m_eleRoot.cropOffset;
		}

		return pi;
	}

	/// <summary>
	/// Instantiates 'prefabs/&lt;asset&gt;', sets each non-ignored renderer's shader from
	/// '&lt;key&gt;_shader' (skinned meshes also cache their texture on the root element), sets up
	/// the prop's own state machine from '&lt;key&gt;_anims' or the asset name, snaps it to
	/// '&lt;key&gt;_idle' if given, queues it for parenting and applies the current shader params.
	/// </summary>
	void AddProp( MData data, string strKey, int hash )
	{
		if( data == null )
			return;

		string strProp = data.GetString( strKey );
		if( string.IsNullOrEmpty( strProp ) )
			return;
		var pi = ParsePropInfo( data, strKey, strProp, 0f );
		if( string.IsNullOrEmpty( pi.asset ) )
			return;
		GameObject gobjx = PrefabLoader.Load<GameObject>("prefabs/"+pi.asset, true);

		if( gobjx == null )
			return;


		GameObject gobjNew = GameObject.Instantiate( gobjx );

		// Change all the shaders.
		string strShader = data.GetString( strKey + "_shader", null );
		foreach( var renderer in gobjNew.GetComponentsInChildren<Renderer>() )
		{
			if( renderer.GetComponentInParent<IgnoreShaderParams>() != null )
				continue;

			if( typeof(SkinnedMeshRenderer).IsAssignableFrom( renderer.GetType() ) )
			{
				var mat = (renderer as SkinnedMeshRenderer).sharedMaterial;
				if( mat != null )
				{
					var tex = mat.mainTexture;
					if( tex != null )
					{
						m_eleRoot.CacheTexture( tex );
					}
				}
				Shaderer.SetSkinnedMeshShader( renderer, strShader );
			}
			else
			{
				Shaderer.SetSpriteShader( renderer, strShader );
			}
		}

		string strAnimState = strKey + "_anims";
		string strAnimStart = strKey + "_idle";
		string strAnims = data.GetString( strAnimState );
		bool fForceAssetMachine = false;
		// A missing _anims key (null) falls back to a state machine named after the asset and
		// forces that lookup; an explicitly empty value skips animation setup.
		if( strAnims == null )
		{
			strAnims = pi.asset;
			fForceAssetMachine = true;
		}
		string strAnim = data.GetString( strAnimStart );
		if( !string.IsNullOrEmpty( strAnims ) )
		{
			var ator = gobjNew.GetComponentInChildren<Animator>();
			if( ator != null )
			{
				var asm = ator.GetBehaviour<AnimStateMachine>();
				if( asm != null )
				{
					asm.Setup( ator, null, strAnims, fForceAssetMachine );
					if( !string.IsNullOrEmpty( strAnim ) )
					{
						var strAnimOffset = strKey + "_animoffset";
						var gAnimOffset = data.GetFloat( strAnimOffset, 0 );
						asm.SetState( strAnim, AnimStateMachine.StartAnimFlags.Snap, gAnimOffset );
					}
				}
			}
		}
		else
		{
			Assert.True(string.IsNullOrEmpty(strAnim), "now you're just being mean and provided an animator idle, but no animator to animate idle animations");
		}

		AddPropToObject( data, strKey, hash, gobjNew, pi.xfmPart, pi.part, pi.pos, pi.rotation );
		SetGenericShaderParams( gobjNew );
	}

	/// <summary>
	/// Returns the proxy under this body that copies xfmTarget each LateUpdate, creating
	/// 'track-&lt;name&gt;' on first use. A target that is a proxy or lies under one, below this
	/// body, is returned as is, since it already follows a proxy.
	/// </summary>
	Transform XfmTrackForXfm( Transform xfmTarget )
	{
		if( xfmTarget == null )
			return null;

		if( m_mpXfmXfmTrack != null )
		{
			// Checks that the target is a child track with attached props
			for( var xfm = xfmTarget; 
				xfm != m_xfmSelf && xfm != null;
				xfm = xfm.parent )
			{
				if( m_mpXfmXfmTrack.ContainsValue(xfm) )
				{
					return xfmTarget; // Couldn't track "child" - "parent" pair
				}
			}

			// They get added to the translation object now, which we'll create if we need to.
			Transform xfmPartTrack;
			if( m_mpXfmXfmTrack.TryGetValue( xfmTarget, out xfmPartTrack ) )
			{
				if( xfmPartTrack != null )
					return xfmPartTrack;
			}
		}
		else
		{
			m_mpXfmXfmTrack = new Dictionary<Transform, Transform>();
		}

		var go = new GameObject("track-"+ xfmTarget.gameObject.name);
		var xfmPart = go.transform;
		xfmPart.SetParent( m_xfmSelf, false );

		m_mpXfmXfmTrack[xfmTarget] = xfmPart;
		return xfmPart;
	}
	
	// Deferred parenting of a prop, processed in bulk by ProcessReparentRequests.
	struct ReparentRequest
	{
		public string strKey;
		public bool fUpdateDse;
		public GameObject gobjProp;
		public GameObject gobjRoot;
		public float degRotation;
		public Transform xfmParent;
		public string strParent;
		public Vector3 dPosOffset;
	}

	/// <summary>
	/// Static, so every body shares it; AddPropToObject fills it and ProcessReparentRequests
	/// empties it within one configure or burst call.
	/// </summary>
	static List<ReparentRequest> s_aryReparent = new List<ReparentRequest>();

	/// <summary>
	/// Replaces any prop under the same key. A nonzero '&lt;key&gt;_zbias' goes into the prop's own
	/// depth sorter as -1.5 times its value, in the body's depth group, so a bias of 2 gives -3.
	/// The prop is then wrapped if its data asks, recorded, and queued for parenting with the
	/// wrapper's offset added to the parsed one.
	/// </summary>
	void AddPropToObject( MData data, string strKey, int hash, GameObject gobjProp, Transform xfmParent, string strParent, Vector3 dPosOffset, float degRotation, float dZRenderOrderBiasDefault = 0f )
	{
		RemoveProp( strKey );
		if( gobjProp == null )
			return;

		float dZRenderOrderBias = data != null ? data.GetFloat( strKey + "_zbias", dZRenderOrderBiasDefault ) : dZRenderOrderBiasDefault;

		bool fUpdateDse = true;
		if( dZRenderOrderBias != 0 )
		{
			fUpdateDse = false; // Because we're definitely adding a DepthSorter of our own
			var dseProp = gobjProp.GetComponent<DepthSortingElement>();
			if( dseProp == null )
				dseProp = gobjProp.AddComponent<DepthSortingElement>();

			dseProp.sortZBias = -dZRenderOrderBias * 1.5f;
			dseProp.depthGroup = m_dse.depthGroup;
			dseProp.alwaysUpdate = false;
			dseProp.retainZ = false;
		}

		Vector2 dPos;
		var gobjRoot = GobjAnimateProp( data, strKey, gobjProp, degRotation, out dPos );

		RememberProp( strKey, gobjRoot, gobjProp, hash );

		s_aryReparent.Add( new ReparentRequest {
			strKey = strKey,
			fUpdateDse = fUpdateDse,
			gobjProp = gobjProp,
			gobjRoot = gobjRoot,
			degRotation = degRotation,
			xfmParent = xfmParent,
			strParent = strParent,
			dPosOffset = dPosOffset + (Vector3)dPos
		} );
	}

	/// <summary>
	/// Parents every pending prop in order, syncs the proxies once so props start at their parts'
	/// current poses, lets animating wrappers refresh once, then empties the shared list.
	/// </summary>
	void ProcessReparentRequests( MData data )
	{
		foreach( var repreq in s_aryReparent )
		{
			ActuallyAddPropToObject( data, repreq );
		}

		UpdateTrackTransforms();

		foreach( var repreq in s_aryReparent )
		{
			//update any relevant properties of the prop animating. For example the floor depth sorting.
			var pa = repreq.gobjRoot.GetComponent<PropAnimating>();
			if ( pa )
			{
				pa.UpdateOnce();
			}
		}

		s_aryReparent.Clear();
	}

	/// <summary>
	/// Resolves the parent: the given transform, else the part by name, else this body. The root is
	/// parented through its proxy and offset, and the rotation is added directly only when no
	/// wrapper exists, because a wrapper already carries it. '&lt;key&gt;_floor' picks the floor or
	/// upright depth group, adding a sorter only when the body's group differs, and sets x to 90°
	/// or to the camera tilt.
	/// </summary>
	void ActuallyAddPropToObject( MData data, ReparentRequest repreq )
	{
		if( repreq.gobjRoot == null || repreq.gobjProp == null )
		{
			Assert.False ( string.IsNullOrEmpty ( repreq.strKey ) );
			return; // was an unidentified data key
		}

		Transform xfmParent = repreq.xfmParent;
		if ( xfmParent == null )
		{
			xfmParent = this.XfmFromPart( repreq.strParent, true );
			if( xfmParent == null )
				xfmParent = m_xfmSelf;
		}

		Transform xfm = repreq.gobjRoot.transform;
		// Going through a proxy rather than the part keeps the part's scale off the prop.
		xfm.SetParent( XfmTrackForXfm( xfmParent ), false );
		xfm.localPosition = repreq.dPosOffset;
		if( repreq.gobjRoot == repreq.gobjProp )
		{
			var vec = xfm.localEulerAngles;
			vec.z += repreq.degRotation;
			xfm.localEulerAngles = vec;
		}

		if( data != null )
		{
			var tfnFloor = data.GetTfn( repreq.strKey + "_floor" );
			if( tfnFloor != TFN.Nil )
			{
				DepthSortingElement.DepthGroup dg = tfnFloor == TFN.True
					? DepthSortingElement.DepthGroup.FloorElements 
					: DepthSortingElement.DepthGroup.Elements;

				// If the root gets replaced, this could become a problem.
				DepthSortingElement dse = repreq.gobjProp.GetComponent<DepthSortingElement>();
				if( dse != null )
				{
					dse.depthGroup = dg;
				}
				else if( m_dse == null || m_dse.depthGroup != dg )
				{
					dse = repreq.gobjProp.AddComponent<DepthSortingElement>();
					dse.depthGroup = dg;
				}

				var euler = xfm.eulerAngles;
				euler.x = dg == DepthSortingElement.DepthGroup.FloorElements ? 90f : Waa.instance.cameraTilt;
				xfm.eulerAngles = euler;
			}
		}

		if ( repreq.fUpdateDse && m_dse != null )
			m_dse.RequestUpdate(); // mainly emitters
	}

	/// <summary>
	/// Places the prop under its wrapper, rotated by degProp and shifted back by the rotated (x,y);
	/// the caller adds that same rotated offset to the wrapper, so the prop stays where it would be
	/// unwrapped while the wrapper's origin sits at the offset point.
	/// </summary>
	static void ParentPropToAnimatorProp( Transform xfmProp, Transform xfmApro, float degProp, float xLocal, float yLocal, out Vector2 dPosWorld )
	{
		dPosWorld = new Vector2( xLocal, yLocal ).Rotate( degProp * Mathf.Deg2Rad );
		xfmProp.SetParent( xfmApro, false );
		xfmProp.localEulerAngles = new Vector3( 0.0f, 0.0f, degProp );
		xfmProp.localPosition = -dPosWorld;
	}

	/// <summary>
	/// Wraps a prop in behaviour objects driven by '&lt;key&gt;_…' keys: a '_visible' condition
	/// wrapper first, an x mirror for '_flip', then one motion wrapper, tried in the order rotate,
	/// hang, sine, script. A field that fails to parse stops and returns what exists so far.
	/// Missing trailing fields use defaults: rotate 30°/s; hang length 20 and gravity 980; sine
	/// 30°/s with amplitude 30.
	/// </summary>
	GameObject GobjAnimateProp( MData data, string strKey, GameObject gobjProp, float degProp, out Vector2 dPos )
	{
		dPos = Vector2.zero;
		if( gobjProp == null || data == null || string.IsNullOrEmpty(strKey) )
			return gobjProp;

		#region Conditional things
		string strVisible = strKey + "_visible";
		var strCondition = data.GetString( strVisible );
		if( !string.IsNullOrEmpty( strCondition ) )
		{
			strCondition = strCondition.Trim();
			if( !string.IsNullOrWhiteSpace( strCondition ) )
			{
				var gobjRoot = new GameObject( strVisible, typeof(PropVisible) );
				var comp = gobjRoot.GetComponent<PropVisible>();

				comp.condition = strCondition;
				comp.target = gobjProp;
				ParentPropToAnimatorProp( gobjProp.transform, gobjRoot.transform, degProp, 0f, 0f, out dPos );

				gobjProp = gobjRoot;
			}
		}
		#endregion
		#region Other Modifications
		// "worldexplosion_flip" "0", "1"
		strVisible = strKey + "_flip";
		// Any nonzero expression value mirrors the prop.
		if( MExpression.Evaluate( data.GetString( strVisible ) ) != 0 )
		{
			var xfm = gobjProp.transform;
			var scale = xfm.localScale;
			scale.x = -scale.x;
			xfm.localScale = scale;
		}

		// "worldexplosion_rotate" "degreesPerSecond, x, y"
		strVisible = strKey + "_rotate";
		string strRotate = data.GetString( strVisible );
		if( !string.IsNullOrEmpty( strRotate ) )
		{
			var aryrotate = strRotate.Split(',');
			if( aryrotate != null )
			{
				float uDegreesPerSecond;
				if( aryrotate.Length < 1 )
					uDegreesPerSecond = 30f;
				else if( !float.TryParse( aryrotate[0], out uDegreesPerSecond ) )
					return gobjProp;

				float dX;
				if( aryrotate.Length < 2 )
					dX = 0;
				else if( !float.TryParse( aryrotate[1], out dX ) )
					return gobjProp;

				float dY;
				if( aryrotate.Length < 3 )
					dY = 0;
				else if( !float.TryParse( aryrotate[2], out dY ) )
					return gobjProp;

				var gobjRoot = new GameObject( strVisible, typeof(PropRotating) );
				var comp = gobjRoot.GetComponent<PropRotating>();

				comp.degreesPerSecond = uDegreesPerSecond;

				ParentPropToAnimatorProp( gobjProp.transform, gobjRoot.transform, degProp, dX, dY, out dPos );
				return gobjRoot;
			}

		}

		// "worldexplosion_hang" "degreesHanging,chainLength,gravity,x,y,impulsesresponsetimes10000"
		strVisible = strKey + "_hang";
		var strHang = data.GetString( strVisible );
		if( !string.IsNullOrEmpty( strHang ) )
		{
			var aryhang = strHang.Split(',');
			if( aryhang != null )
			{
				float uDegHanging;
				if( aryhang.Length < 1 )
					uDegHanging = 0f;
				else if( !float.TryParse( aryhang[0], out uDegHanging ) )
					return gobjProp;

				float uLength;
				if( aryhang.Length < 2 )
					uLength = 20f;
				else if( !float.TryParse( aryhang[1], out uLength ) )
					return gobjProp;

				float uGravity;
				if( aryhang.Length < 3 )
					uGravity = 980f;
				else if( !float.TryParse( aryhang[2], out uGravity ) )
					return gobjProp;

				float dX;
				if( aryhang.Length < 4 )
					dX = 0;
				else if( !float.TryParse( aryhang[3], out dX ) )
					return gobjProp;

				float dY;
				if( aryhang.Length < 5 )
					dY = 0;
				else if( !float.TryParse( aryhang[4], out dY ) )
					return gobjProp;

				int uImpulseResponse;
				if( aryhang.Length < 6 )
					uImpulseResponse = 0;
				else if( !int.TryParse( aryhang[5], out uImpulseResponse ) )
					return gobjProp;


				var gobjRoot = new GameObject( strVisible, typeof(PropHanging) );
				var comp = gobjRoot.GetComponent<PropHanging>();

				comp.degHang = uDegHanging;
				comp.length = uLength;
				comp.gravity = uGravity;
				// Example: 5000 gives 0.5.
				comp.impulseResponseScale = uImpulseResponse*0.0001f; // Ten digits for 0xffffffff, minus 4 for the trailing zeroes (divide by 10000)

				ParentPropToAnimatorProp( gobjProp.transform, gobjRoot.transform, degProp, dX, dY, out dPos );
				return gobjRoot;
			}
		}

		// "worldexplosion_sine" "degreesPerSecond,degAmplitude,degDirection,degPhaseOffset,x,y"
		strVisible = strKey + "_sine";
		var strSine = data.GetString( strVisible );
		if( !string.IsNullOrEmpty( strSine ) )
		{
			var arysine = strSine.Split(',');
			if( arysine != null )
			{
				float uDegreesPerSecond;
				if( arysine.Length < 1 )
					uDegreesPerSecond = 30f;
				else if( !float.TryParse( arysine[0], out uDegreesPerSecond ) )
					return gobjProp;

				float amp;
				if( arysine.Length < 2 )
					amp = 30f;
				else if( !float.TryParse( arysine[1], out amp ) )
					return gobjProp;

				float deg;
				if( arysine.Length < 3 )
					deg = 0;
				else if( !float.TryParse( arysine[2], out deg ) )
					return gobjProp;

				float dPhaseOffset;
				if( arysine.Length < 4 )
					dPhaseOffset = 0.0f;
				else if( !float.TryParse( arysine[3], out dPhaseOffset ) )
					return gobjProp;

				float dX;
				if( arysine.Length < 5 )
					dX = 0;
				else if( !float.TryParse( arysine[4], out dX ) )
					return gobjProp;

				float dY;
				if( arysine.Length < 6 )
					dY = 0;
				else if( !float.TryParse( arysine[5], out dY ) )
					return gobjProp;


				var gobjRoot = new GameObject( strVisible, typeof(PropSineOscillator) );
				var comp = gobjRoot.GetComponent<PropSineOscillator>();

				comp.degreesPerSecond = uDegreesPerSecond;
				comp.amplitude = amp;
				comp.degDirection = deg;
				comp.degPhaseOffset = dPhaseOffset;

				ParentPropToAnimatorProp( gobjProp.transform, gobjRoot.transform, degProp, dX, dY, out dPos );
				return gobjRoot;
			}
		}

		// "worldexplosion_script" "xExpression,yExpression,angleExpression,x,y,divideby,snap(mayBeTrue),fast(mayBeTrue)"
		strVisible = strKey + "_script";
		var strScript = data.GetString( strVisible );
		speedstr[] args;
		// Trailing 'snap' and 'fast' flags are stripped from the end first; the remaining
		// arguments fill the x, y and angle expressions, the offsets and the divisor in that
		// order.
		if( !string.IsNullOrEmpty( strScript ) && Arguments.FTrySplitArgs( strScript, out args, ArgumentsStyle.Deluxe ) && args != null && args.Length > 0 )
		{
			bool fSnap = false;
			bool fFast = false;
			int iArg = args.Length;
			for( ; iArg > 0;  iArg-- )
			{
				if( args[iArg-1] == "snap" )
				{
					fSnap = true;
				}
				else if( args[iArg-1] == "fast" )
				{
					fFast = true;
				}
				else
				{
					break;
				}
			}

			speedstr eqX = iArg > 0 ? args[0] : (speedstr)null;
			speedstr eqY = iArg > 1 ? args[1] : (speedstr)null;
			speedstr eqAngle = iArg > 2 ? args[2] : (speedstr)null;
			speedstr eqOffX = iArg > 3 ? args[3] : (speedstr)null;
			speedstr eqOffY = iArg > 4 ? args[4] : (speedstr)null;
			speedstr eqDivisor = iArg > 5 ? args[5] : (speedstr)null;

			// A wrapper is built only when at least one of the x, y or angle expressions is given.
			if( !speedstr.IsNullOrEmpty( eqX ) || !speedstr.IsNullOrEmpty( eqY ) || !speedstr.IsNullOrEmpty( eqAngle ) )
			{
				var gobjRoot = new GameObject( strVisible, typeof(PropScripted) );
				var comp = gobjRoot.GetComponent<PropScripted>();

				comp.xExpression = (string)eqX;
				comp.yExpression = (string)eqY;
				comp.angleExpression = (string)eqAngle;
				comp.divisor = speedstr.IsNullOrEmpty(eqDivisor) ? 0 : MExpression.Evaluate(eqDivisor);
				comp.snap = fSnap;
				if( fFast )
				{
					// 'fast' makes the spring ten times stiffer than its default.
					comp.spring *= 10f;
				}

				comp.Init( data );
				float uOffX = speedstr.IsNullOrEmpty(eqOffX) ? 0f : MExpression.Evaluate( eqOffX );
				float uOffY = speedstr.IsNullOrEmpty(eqOffY) ? 0f : MExpression.Evaluate( eqOffY );

				ParentPropToAnimatorProp( gobjProp.transform, gobjRoot.transform, degProp, uOffX, uOffY, out dPos );

				return gobjRoot;
			}
		}

		#endregion

		return gobjProp; // No modification
	}

	/// <summary>
	/// Plain decals get the default shader and no z bias; light decals default to the 'Light'
	/// shader and the light z bias and are marked not shootable.
	/// </summary>
	void AddDecal( MData data, string strKey, int hash )
	{
		GameObject gobj = this.GobjAddDecalInternal(data, strKey, hash , null, 0f );
	}

	void AddLightDecal( MData data, string strKey, int hash )
	{
		GameObject gobj = this.GobjAddDecalInternal(data, strKey, hash, strShaderDefault: "Light", dZRenderOrderBiasDefault: WorldConstants.DEFAULT_LIGHT_ZBIAS );
		if( gobj != null )
		{
			gobj.AddComponent<NotShootable>();
		}
	}


	/// <summary>
	/// Builds a sprite object from the asset name, letting '&lt;key&gt;_shader' override the
	/// default shader, and hands it to AddPropToObject; returns null when the key, asset or sprite
	/// is missing.
	/// </summary>
	GameObject GobjAddDecalInternal( MData data, string strKey, int hash, string strShaderDefault, float dZRenderOrderBiasDefault )
	{
		if( data == null )
			return null;

		string strDecal = data.GetString( strKey );
		if( string.IsNullOrEmpty( strDecal ) )
			return null;

		var dcinf = ParsePropInfo( data, strKey, strDecal, DEFAULT_FLATSTUFF_Z_OFFSET );
		if( string.IsNullOrEmpty( dcinf.asset ) )
			return null;

		Sprite sprite = SpriteLoader.SpriteCenteredForName( dcinf.asset );
		if( sprite == null )
			return null;

		GameObject gobjNew = new GameObject( strKey, typeof(SpriteRenderer) );
		var sprRen = gobjNew.GetComponent<SpriteRenderer>();

		// See if we have a set shader
		if( data != null )
		{
			string strShader = strKey + "_shader";
			string strShaderToSet = data.GetString(strShader, strShaderDefault);

			Shaderer.SetSpriteShader( sprRen, strShaderToSet );
		}

		sprRen.sprite = sprite;
		AddPropToObject( data, strKey, hash, gobjNew, dcinf.xfmPart, dcinf.part, dcinf.pos, dcinf.rotation, dZRenderOrderBiasDefault );

		return gobjNew;
	}

	/// <summary>
	/// root is the outermost object, a wrapper or the prop itself; prop is the object built; hash
	/// fingerprints the data keys that produced it.
	/// </summary>
	struct PropRecord
	{
		public GameObject root;
		public GameObject prop;
		public int hash;
	}

	/// <summary>
	/// Keyed props go into the map and replace any earlier entry; unkeyed ones such as bursts go
	/// into a list that is not pruned by key.
	/// </summary>
	void RememberProp( string strKey, GameObject gobjRoot, GameObject gobjProp, int hash )
	{
		var record = new PropRecord();
		record.root = gobjRoot;
		record.prop = gobjProp;
		record.hash = hash;

		if( string.IsNullOrEmpty(strKey) )
		{
			if (m_aryProprecAnonymous == null)
				m_aryProprecAnonymous = new List<PropRecord>();

			m_aryProprecAnonymous.Add(record);

		}
		else
		{			
			if( m_mpStrProprec == null )
				m_mpStrProprec = new Dictionary<string, PropRecord>();
			m_mpStrProprec[strKey] = record;
		}
		
		m_setPropKeep.Add( strKey );
	}	

	/// <summary>
	/// Destroys a keyed prop's root together with any other keyed prop whose root HasChild reports
	/// under it, and removes their entries, since those were parented through it.
	/// </summary>
	public void RemoveProp( string strKey )
	{
		if( m_mpStrProprec == null || string.IsNullOrEmpty(strKey) )
			return;
		PropRecord pr;

		if ( m_mpStrProprec.TryGetValue( strKey, out pr ) )
		{
			if ( pr.root != null)
			{
				List<string> aryDelete = null;
				foreach( var strProp in m_mpStrProprec )
				{
					if ( strProp.Value.root != null && pr.root.transform.HasChild( strProp.Value.root.transform ) )
					{
						Destroy( strProp.Value.root );
						if( aryDelete == null )
							aryDelete = new List<string>();
						aryDelete.Add( strProp.Key );
					}
				}
				Destroy( pr.root );
				if (aryDelete != null)
				{
					foreach (var strProp in aryDelete)
					{
						m_mpStrProprec.Remove(strProp);
					}
				}
			}
			m_mpStrProprec.Remove( strKey );
		}
	}

	/// <summary>
	/// Only mesh particles are shifted; other props follow their parents.
	/// </summary>
	void TeleportProp( PropRecord proprec, Vector3 dPos )
	{
		var go = proprec.prop;
		if( go == null )
			return;

		var mp = go.GetComponentInChildren<MeshParticle>();
		if( mp == null )
			return;

		mp.Teleport( dPos );
	}

	/// <summary>
	/// Callback for CheckChildren. It returns true when nothing is running; otherwise the emitter
	/// stops emitting, unspawns when it is done and is detached, and the false result keeps
	/// RemoveProps from destroying the object.
	/// </summary>
	bool StopParticles( Transform xfm )
	{
		var mp = xfm.GetComponent<MeshParticle>();
		if( mp == null || !mp.isRunning )
			return true;

		mp.unspawnOnUntrigger = true;
		mp.Untrigger();

		// Reparent so the particle outlives its destroyed parent body part.
		xfm.SetParent( rootTransform.parent, true );

		// These need to respect some kind of depth group / order stuff.
		if( xfm.GetComponent<DepthSortingElement>() == null )
			xfm.gameObject.AddComponent<DepthSortingElement>().depthGroup = m_dse.depthGroup;

		return false;
	}

	// Just check every item with strPrefix.
	int NCalculatePropHash( string strPrefix, MData data )
	{
		// null means ignore change, so zero.
		if( data == null )
			return 0;
		
		// XOR of key and value hash codes over the bare prefix key and '<prefix>_…' keys, so key
		// order does not matter; 'prop1' is not counted under 'prop' because the next character
		// must be '_'. No matching keys give 0.
		int hash = 0;
		foreach( var pair in data.data )
		{
			if( pair.Key.StartsWith( strPrefix ) )
			{
				// Only the key itself or keys continuing with '_' belong to this prefix.
				if( pair.Key.Length > strPrefix.Length ) 
				{
					if( pair.Key[strPrefix.Length] != '_' )
						continue;
				}

				hash ^= (pair.Key.GetHashCode());
				hash ^= (pair.Value.GetHashCode());
			}
		}

		return hash;
	}

	/// <summary>
	/// Always outputs the new hash. Returns true when a keyed prop exists with the same hash and
	/// marks it kept for RemoveOldProps; a different hash removes the old prop and returns false so
	/// the caller rebuilds it.
	/// </summary>
	public bool FConfirmOrRemoveProp( string strKey, MData data, out int hash )
	{
		hash = NCalculatePropHash(strKey, data);

		if( m_mpStrProprec == null )
			return false;

		PropRecord record;
		if( !m_mpStrProprec.TryGetValue(strKey, out record) )
			return false;

		if( record.hash == hash )
		{
			m_setPropKeep.Add(strKey);
			return true;
		}

		RemoveProp(strKey);
		return false;
	}

	/// <summary>
	/// Destroys each keyed prop unless running particles were detached to finish on their own, then
	/// clears the map.
	/// </summary>
	void RemoveProps()
	{
		if( m_mpStrProprec == null || m_mpStrProprec.Count == 0 )
			return;

		foreach( var pr in m_mpStrProprec )
		{
			GameObject gobj;
			if( pr.Value.root != null )
			{
				gobj = pr.Value.root;
			}
			else if( pr.Value.prop != null )
			{
				gobj = pr.Value.prop;
			}
			else
			{
				continue;
			}

			if( gobj.transform.CheckChildren( StopParticles ) )
			{
				GameObject.Destroy( gobj );
			}
		}
		m_mpStrProprec.Clear();
	}

	void RemoveOldProps()
	{
		if( m_mpStrProprec == null || m_mpStrProprec.Count == 0 )
			return;

		// Keys are collected first because RemoveProp changes the map.
		List<string> lSKillIt = null;
		foreach( var key in m_mpStrProprec.Keys )
		{
			if( !m_setPropKeep.Contains(key) )
			{
				if( lSKillIt == null )
					lSKillIt = new List<string>();
				lSKillIt.Add(key);
			}
		}

		if( lSKillIt == null )
			return;

		foreach( var key in lSKillIt )
		{
			RemoveProp( key );
		}
	}
	#endregion
	#region Particular properties
	// Invokes StopParticles on the props so running particles can finish on their own.
	public void PrepareForDestruction()
	{
		if( m_asm != null )
			m_asm.PrepareForDestruction();

		if( m_aryProprecAnonymous != null )
		{
			for( int i = 0, c = m_aryProprecAnonymous.Count; i < c; i++ )
			{
				var pr = m_aryProprecAnonymous[i];
				var go = pr.root;
				if( go == null )
				{
					go = pr.prop;
					if( go == null )
						continue;
				}

				go.transform.CheckChildren( StopParticles );
			}
		}
		if( m_mpStrProprec != null )
		{
			foreach( var pr in m_mpStrProprec )
			{
				GameObject gobj;
				if( pr.Value.root != null )
				{
					gobj = pr.Value.root;
				}
				else if( pr.Value.prop != null )
				{
					gobj = pr.Value.prop;
				}
				else
				{
					continue;
				}

				gobj.transform.CheckChildren( StopParticles );
			}
		}

		// Ends current script events so the queue does not keep waiting on this body.
		if( m_mreqCur.eid.IsValid() )
		{
			ScriptQueue.HandleEndEvent( m_mreqCur.eid );
			m_mreqCur.eid = ScriptQueue.EventID.None;
		}

		if( m_areqCur.eid.IsValid() )
		{
			ScriptQueue.HandleEndEvent( m_areqCur.eid );
			m_areqCur.eid = ScriptQueue.EventID.None;
		}
	}

	/// <summary>
	/// Needs both a '&lt;key&gt;' placement, whose asset names a font definition, and
	/// '&lt;key&gt;_text'. Loads the font's .fontsettings, falling back to .otf. Dynamic fonts use
	/// fontSize 3×size at character size 3.33333; the others use characterSize size/3, so size 12
	/// gives fontSize 36 or characterSize 4.
	/// </summary>
	void AddText( MData data, string strKey, int hash )
	{
		string strText = data.GetString( strKey );
		if( string.IsNullOrEmpty( strText ) )
			return;

		string str = data.GetString( strKey + "_text" );
		if( string.IsNullOrEmpty( str ) )
			return;

		PropInfo ti = ParsePropInfo( data, strKey, strText, DEFAULT_FLATSTUFF_Z_OFFSET );
		if( string.IsNullOrEmpty( ti.asset ) )
			return;

		MFont mf = MFont.Find( ti.asset );
		if( mf == null )
			return;

		Font font = PrefabLoader.Load<Font>("fonts/"+mf.font, ".fontsettings", false);
		if( font == null )
		{
			font = PrefabLoader.Load<Font>("fonts/" + mf.font, ".otf", true);
			if( font == null )
				return; // Let's not barf the same error twice :)
		}

		// Turn escaped newlines into real ones
		str = str.Replace( @"\n", "\n" );

		GameObject gobjNew = new GameObject( strKey, typeof(TextMesh) );
		TextMesh textmesh = gobjNew.GetComponent<TextMesh>();
		textmesh.font = font;
		if( font.dynamic )
		{
			textmesh.characterSize = 3.33333f;
			textmesh.fontSize = 3 * mf.size;
		}
		else
		{
			textmesh.characterSize = mf.size / 3f;
		}
		textmesh.alignment = mf.alignment;
		textmesh.anchor = TextAnchor.MiddleCenter;
		textmesh.color = mf.color;
		textmesh.text = str;

		var mr = gobjNew.GetComponent<MeshRenderer>();
		mr.material = font.material;

		AddPropToObject( data, strKey, hash, gobjNew, ti.xfmPart, ti.part, ti.pos, ti.rotation );
	}
	#endregion
	#region Sounds
	/// <summary>
	/// Unkeyed play; keyed ambient sounds go through AddSoundInternal so they can be stopped by
	/// key.
	/// </summary>
	public void PlaySound( string strSound, float uVolume, float gPitch, int param0, int param1, int param2 )
	{
		PlaySoundInternal( null, strSound, uVolume, gPitch, Vector3.zero, param0, param1, param2 );
	}

	void PlaySoundInternal( string strKey, string strSound, float uVolume, float gPitch, Vector3 posCenter, int param0, int param1, int param2 )
	{
		// The SoundSource is found or added on first use.
		if( m_sndsrc == null )
		{
			m_sndsrc = gameObject.GetComponent<SoundSource>();
			if( m_sndsrc == null )
				m_sndsrc = gameObject.AddComponent<SoundSource>();
		}
		m_sndsrc.PlaySound( strKey, strSound, uVolume, gPitch, posCenter, param0, param1, param2, true );
	}

	void AddSoundInternal( MData data, string strKey, string strSuffix, Vector3 posCenter )
	{
		var astrSoundInfo = data.GetString( strKey );
		if( astrSoundInfo == null )
			return;
		// The volume comes from the volume key with the same suffix and defaults to 1.
		var uVolume = data.GetFloat( KEY_SOUND_VOLUME_PREFIX+strSuffix, 1.0f);
		PlaySoundInternal( strKey, astrSoundInfo, uVolume, 1.0f, posCenter, int.MinValue, int.MinValue, int.MinValue );
	}

	public void StopSounds()
	{
		if( m_sndsrc == null )
			return;
		m_sndsrc.StopSounds();
	}
	#endregion
	#region Particles

	/// <summary>
	/// Builds a one-off emitter without data and parents it immediately; AddEmitter turns the burst
	/// key into null, so the burst is stored anonymously.
	/// </summary>
	public void BurstParticles( string strEmitter )
	{
		AddEmitter( null, PROP_KEY_PARTICLE_BURST, 0, strEmitter );
		ProcessReparentRequests( null );
	}

	void AddEmitter( MData data, string strKey, int hash )
	{
		if( data == null )
			return;
		var strEmitter = data.GetString( strKey );
		AddEmitter( data, strKey, hash, strEmitter );
	}

	/// <summary>
	/// Parses placement with z defaulting to -1 and skips beams. It builds a MeshParticle that can
	/// emit from the parent part's sprite, reads the shader, spawn condition and floor flag from
	/// data, records and triggers it, then applies shader params.
	/// </summary>
	void AddEmitter( MData data, string strKey, int hash, string strEmitter )
	{
		PropInfo pi = ParsePropInfo( data, strKey, strEmitter, -1.0f );
		if( string.IsNullOrEmpty(pi.asset) )
			return;

		MParticleSystem psys = ModelManager.GetPsys( pi.asset );
		if( psys == null )
			return;

		// Beams aren't supported here.
		if( psys.isBeam )
			return;

		GameObject gobjNew = new GameObject( strKey, typeof(MeshParticle) );
		MeshParticle mp = gobjNew.GetComponent<MeshParticle>();
		mp.Init( psys );

		if( mp.emitFromSprite && pi.xfmPart != null)
		{
			var rend = pi.xfmPart.GetComponent<SpriteRenderer>();
			if( rend != null )
			{
				mp.SetEmitFromSpriteSprite(rend.sprite);
			}
		}

		if ( data != null )
		{
			string strShader = strKey + "_shader";
			string strShaderName = data.GetString(strShader);
			if ( !string.IsNullOrEmpty( strShaderName ) )
			{
				mp.shader = strShaderName;
			}

			// These particles can be conditional
			var strCond = strKey + "_condition";
			var strEvalCond = data.GetString( strCond ); // expression can reference body part names
			mp.spawnCondition = strEvalCond; // takes care of the null case

			var strKeyFloor = strKey +"_floor";
			// A missing '_floor' key falls back to the root element's floor-decal setting.
			mp.isFloor = TFNMethods.Resolve( data.GetTfn( strKeyFloor ), m_eleRoot.isFloorDecal );
		}

		if( strKey == PROP_KEY_PARTICLE_BURST )
			strKey = null;

		AddPropToObject(data, strKey, hash, gobjNew, pi.xfmPart, pi.part, pi.pos, pi.rotation);
		mp.Trigger(); // Emitters use initialDelay, which is already factored into mpsys.tauLife.
		mp.SetGenericShaderParams( m_gsp );
	}

	#endregion
	#region Internal Data

	/// <summary>
	/// Walking speed. Units per second.
	/// </summary>
	public int defaultMoveSpeed = DEFAULT_MOVE_SPEED;


	/// <summary>
	/// Shared shader params for every renderer; per-part copies change only the cutoff and the
	/// alpha.
	/// </summary>
	GenericShaderParams m_gsp = GenericShaderParams.None;

	/// <summary>
	/// Per-part state held by value in m_mpStrNamePd, so an edited copy has to be written back.
	/// </summary>
	struct PartData
	{
		public SpriteRenderer sprend;
		public string strSprite;
		public Sprite sprDefault; // The one this starts with, that it can revert to when keepDefaultSprites
		public float gAlphaOrig;
		public bool fIsLightMaterialOrig;
		public bool hasYCutoff;
		public float yCutoff;
	}
	Dictionary<string, PartData> m_mpStrNamePd = new Dictionary<string, PartData>();
	/// <summary>
	/// Maps a part's renderer back to its name so SetGenericShaderParams can find its PartData.
	/// </summary>
	Dictionary<Renderer, string> m_mpRendStrName = new Dictionary<Renderer, string>();


	/// <summary>
	/// float.MinValue marks 'never set' for SetYFloat.
	/// </summary>
	float m_yFloat = float.MinValue;
	HashSet<string> m_setPropKeep = new HashSet<string>();

	// Use this to avoid full scripted reevaluations.
	int m_versionConfigured = -1;

	#region State Machine
	/// <summary>
	/// ForcedIdle and ForcedAnimate last one UpdateState step and then move on to Idle and Animate.
	/// </summary>
	enum State
	{
		Nil,

		Idle,
		ForcedIdle,
		Animate,
		ForcedAnimate,


		MoveToPoint,

		Walking
	}
	#endregion
	#region Animation
	AnimRequest m_areqQueued = AnimRequest.None;
	AnimRequest m_areqCur = AnimRequest.None;

	/// <summary>
	/// Empty when strAnim is null or empty; a valid event id makes the request block the script
	/// queue and subject to MAX_QUEUED_ANIM_TIME.
	/// </summary>
	struct AnimRequest
	{
		public string strAnim;
		public ScriptQueue.EventID eid;
		public AnimStateMachine.StartAnimFlags saf;
		public bool isNotImportant;
		public float speed; // multiplies duration of animation in some contexts.
		public int msTransition;
		
		public static AnimRequest None;

		/// <summary>
		/// None uses -1 for speed and transition, meaning defaults.
		/// </summary>
		static AnimRequest()
		{
			None.strAnim = null;
			None.eid = ScriptQueue.EventID.None;
			None.saf = AnimStateMachine.StartAnimFlags.None;
			None.isNotImportant = false;
			None.speed = -1.0f;
			None.msTransition = -1;
		}

		public bool isNull { get { return string.IsNullOrEmpty( strAnim ); } }
		public bool isBlockingQueue { get { return eid.IsValid(); } }
	}

	#endregion

	#region Movement
	MoveRequest m_mreqQueued = MoveRequest.None;
	MoveRequest m_mreqCur = MoveRequest.None;

	/// <summary>
	/// Nil after a movement state starts until OnAnimatorMove reports; SMove returns zero while it
	/// is Nil.
	/// </summary>
	TFN m_tfnAnimatorHasRootMotion = TFN.Nil;
	
	/// <summary>
	/// Empty when speed is float.MinValue, except teleports, which are never empty because they
	/// carry no speed.
	/// </summary>
	struct MoveRequest
	{
		public Vector3 posGoal;
		public ScriptQueue.EventID eid;
		public float speed;
		public MoveType moveType;
		public string strAnim;
		public bool isNotImportant;
		public float arcHeight;

		public static MoveRequest None;

		static MoveRequest()
		{
			None.posGoal = Vector3.zero;
			None.speed = float.MinValue;
			None.eid = ScriptQueue.EventID.None;
			None.moveType = MoveType.Line;
			None.strAnim = null;
			None.isNotImportant = false;
			None.arcHeight = 0.0f;
		}

		public bool isTeleport { get { return moveType == MoveType.Teleport; } }
		public bool isPath { get { return moveType == MoveType.Path; } }
		public bool isLine { get { return moveType == MoveType.Line; } }
		public bool isNull { get { return !isTeleport && speed == float.MinValue; } } // Speed isn't meaningful for teleports
	}


	enum MoveType
	{
		Teleport,				// Jump to the destination instantly
		Line = Teleport+1,		// Move in a straight line to the destination

		Path = Line+1,			// Follow a found path to the destination

		ThreeD = Path+1,		// Fly to the destination along an arc

		AnimMove = ThreeD+1,	// Have the animation itself dictate the speed

		Default = Line
	}

	/// <summary>
	/// Built lazily on the first MoveToPoint step; m_iPosPath is the index of the next point to
	/// reach.
	/// </summary>
	WolPath m_path;
	int m_iPosPath;
	double m_tPathingGiveUp;

	/// <summary>
	/// Arc height added last frame, removed before progress is measured.
	/// </summary>
	float m_yArcLast;

	/// <summary>
	/// Root-motion distance added up by OnAnimatorMove and cleared at the end of Update.
	/// </summary>
	float m_sMoveFromAnimator;
	bool m_fWalking = false;
	/// <summary>
	/// Time of the last movement state; root motion is held off for one transition time after it.
	/// </summary>
	double m_tLastMoving;
	/// <summary>
	/// Cleared at the start of Update; it gates the movement impulse.
	/// </summary>
	bool m_fMovedThisFrame;

	#endregion

	/// <summary>
	/// Editor entry for a part; the name is also the data key for the part's sprite.
	/// </summary>
	[Serializable]
	public struct BodyPart
	{
		public string name;
		public SpriteRenderer spriteRenderer;
	}

	Dictionary<string, PropRecord> m_mpStrProprec = null;
	List<PropRecord> m_aryProprecAnonymous = null;

	Animator m_ator;
	AnimStateMachine m_asm;
	MData m_dataAsmRoot = null;
	string m_strAsm = null;
	string m_strAnimIdleData = null;
	string m_strAnimMove = null;

	/// <summary>
	/// Random phase in [0,1] from Awake.
	/// </summary>
	float m_gAnimOffsetGenerated;
	float m_gAnimOffset;
	SoundSource m_sndsrc;

	State m_state = State.Nil;
	double m_tState;

	/// <summary>
	/// Hash of the last idle animation for which the collider was refreshed.
	/// </summary>
	int m_animhashIdlePrev = 0;

	/// <summary>
	/// Maps a part transform to its proxy under this body; see XfmTrackForXfm.
	/// </summary>
	Dictionary<Transform, Transform> m_mpXfmXfmTrack = null;
	Dictionary<string, int> m_mpStrNSoundHashes = null;

	string m_strElemTrack;
	string m_strPartTrack;
	Vector3 m_posLocalTrack;
	float m_degLocalTrack;

	// Float height and y cutoff follow the object's tilt when set.
	bool m_fFloatHeightAndYCutoffAreTilted = false;

	string m_strShaderDefault = null;

	/// <summary>
	/// Consulted by UpdateControllers, which gives the script controller priority.
	/// </summary>
	public IBodyBuilderController bodyctrlUser { get; set; }
	public IBodyBuilderController bodyctrlScript { get; set; }


	/// <summary>
	/// Last requested cutoff before tilt correction, used by SetYCutoff to detect a change.
	/// </summary>
	float m_yActualLast;
	#endregion

	#region Callbacks
	/// <summary>
	/// Set by the deep pass and by ResetAnimationState and cleared at the end of Update; while set,
	/// idle starts with a snap.
	/// </summary>
	bool m_fConfiguredSinceLastUpdate = false;

	/// <summary>
	/// Receives marker names through OnAnimationMarker.
	/// </summary>
	public Action<string> onMarker;

	#endregion


	#region Head gear

	/// <summary>
	/// Transform of the renderer for the part named 'head', or null.
	/// </summary>
	public Transform headTransform
	{
		get
		{
			var rend = SprGetPart("head");
			if( rend != null )
			{
				return rend.transform;
			}
			return null;
		}
	}
	#endregion
}
