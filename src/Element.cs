/*
 * Builds and maintains the scene object for one MWaa.MElement data record. FInit reads the
 * record's keys and decides whether to skip, tear down, take a fast refresh path or fully rebuild.
 * A full rebuild loads a prefab, a sprite asset or an empty placeholder under the root, then
 * attaches a BodyBuilder and sets up collider, trigger and shootable regions. UpdateCollider
 * stores collider and trigger extents relative to the root, and FGetCollider, FGetTrigger and
 * FGetVolume shift them by the position transform when queried. Update periodically refits dynamic
 * shootable shapes. The BodyBuilder callbacks write the root position back into the data and
 * notify PathMesh when a collider moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using System.Linq;
using System.Text;
using FMODUnity;

public class Element : MonoBehaviour, IBodyBuilderController
{
	public const string KEY_ART_NEEDED = "art";
	/// <summary>
	/// FInit tears the visual down and returns false whenever this key is true.
	/// </summary>
	public const string KEY_FORCE_DISABLE = "__forcedisable";
	const string KEY_SPRITE_CROP = "crop";
	public const string KEY_NO_SHADOW = "noshadow";
	public const string KEY_FORCE_SHOOTABLE = "__forceshootable";
	public const string KEY_MANUAL_SHOOTABLE = "shootable";
	public const string KEY_SPRITE_SHOOTABLES = "spriteshootables";
	public const string KEY_NOCLIP = "noclip";
	public const string PREFIX_PLACEHOLDER_ART = "ph_";
	public static readonly Color COLOR_ART_NEEDED = new Color32(0xD2, 0xB4, 0xFF, 0xFF);

	/// <summary>
	/// Says how the hit region was set up. Manual is a fixed rectangle from data. Dynamic is one
	/// rectangle refit from renderer bounds on a timer. DynamicSprites refits one shape per
	/// SpriteRenderer on that timer. SpriteOrPrefab means a Shootable already existed in the
	/// children and is left alone.
	/// </summary>
	public enum ShootableKind
	{
		None,
		SpriteOrPrefab,
		Dynamic,
		Manual,
		DynamicSprites,
	}

	public MWaa.MElement element { get; private set; }
	/// <summary>
	/// Holds the element's versionRebuild from the last full build; -1 makes the next FInit
	/// rebuild.
	/// </summary>
	int m_version = -1;

	/// <summary>
	/// Multiplied onto the visual's localScale in FInit, from the "stretchy" and "stretchz" keys.
	/// </summary>
	Vector3 m_vecStretch = Vector3.one;
	/// <summary>
	/// World-unit height removed by the "crop" key. For example, a 200 px sprite at 100 ppu cropped
	/// to 150 px gives 0.5.
	/// </summary>
	public float cropOffset { get; private set; }

	/// <summary>
	/// Before the element is used, returns "script"/"scriptnode", but returns none when the script
	/// is missing or its first state is "oncreate". After use it prefers "usedscript"/"usednode",
	/// then "script" with "usednode", then "script" at its "used" state if that state exists, and
	/// otherwise none.
	/// </summary>
	public ScriptCallInfo scriptinfo
	{
		get
		{
			if( element == null )
				return ScriptCallInfo.None;

			if( !used )
			{
				string strScript = element.GetString( "script" );
				if( string.IsNullOrEmpty( strScript ) )
					return ScriptCallInfo.None;

				MScript script = ModelManager.GetScript( strScript );
				if( script == null )
					return ScriptCallInfo.None;
				if( script.firstState != null && script.firstState.id == "oncreate" )
					return ScriptCallInfo.None;

				return ScriptCallInfo.Create( strScript, element.GetString( "scriptnode" ) );
			}
			else
			{
				string strScript = element.GetString( "usedscript" );
				string strNode = element.GetString( "usednode" );
				if( !string.IsNullOrEmpty( strScript ) )
					return ScriptCallInfo.Create( strScript, strNode );

				strScript = element.GetString( "script" );
				if( string.IsNullOrEmpty( strScript ) )
					return ScriptCallInfo.None;

				if( !string.IsNullOrEmpty( strNode ) )
					return ScriptCallInfo.Create( strScript, strNode );

				MScript script = ModelManager.GetScript( strScript );
				if( script != null && script.FHasState( "used" ) )
					return ScriptCallInfo.Create( strScript, "used" );

				return ScriptCallInfo.None;
			}
		}
	}

	public ScriptCallInfo onCreateScript
	{
		get
		{
			if( element == null )
				return ScriptCallInfo.None;
			return element.onCreateScript;
		}
	}

	public bool hasOnCreateScript
	{
		get { return !string.IsNullOrEmpty( onCreateScript.script ); }
	}

	public ScriptCallInfo onEnterVolumeScript
	{
		get
		{
			if( element == null )
				return ScriptCallInfo.None;
			return element.onEnterVolumeScript;
		}
	}

	public ScriptCallInfo onExitVolumeScript
	{
		get
		{
			if( element == null )
				return ScriptCallInfo.None;
			return element.onExitVolumeScript;
		}
	}

	/// <summary>
	/// v becomes zero only when there is no element; otherwise it is filled from the offsets even
	/// when hasNavOffset is false.
	/// </summary>
	public bool FGetNavOffset( out Vector2 v )
	{
		v = Vector3.zero;
		if( element == null )
			return false;

		v = new Vector2( element.xNavOffset, element.yNavOffset );
		return element.hasNavOffset;
	}

	
	public BodyBuilder bodybuilder { get { return m_bodybuilder; } }
	GameObject m_gobjVisual;
	/// <summary>
	/// Keeps references to the main textures of skinned mesh materials loaded by FInit; it is
	/// cleared by Destroy and OnDestroy.
	/// </summary>
	List<Texture> m_aryTexCached;
	BodyBuilder m_bodybuilder = null;
	public Shootable shootable { get; private set; }
	public ShootableKind shootableKind { get; private set; }
	public bool used { get; private set; } = false;
	public bool condition { get; private set; }
	PlayerController m_pc;
	public bool isTriggered { get; set; } = false;
	bool m_fFlipped = false;
	/// <summary>
	/// Pitch in degrees applied to the visual: CAMERA_TILT by default, 0 with "notilt", 90 for
	/// floor decals.
	/// </summary>
	float m_degTilt;
	/// <summary>
	/// Taken from "shootableheight". It is the height of the data-derived bounds and of the
	/// fallback Dynamic shootable.
	/// </summary>
	float m_dYShootable;
	/// <summary>
	/// Refreshed on every unpaused Update from "trackcamera". It decides FWantsActive and the
	/// camera-follow in UpdateActive.
	/// </summary>
	bool m_fTrackCamera;
	/// <summary>
	/// 0 for prefab visuals and ELEMENT_SPRITE_Y_OFFSET for sprite assets.
	/// </summary>
	public float yBodybuilder { get; private set; } = 0.0f;

	public bool isFloorDecal { get; private set; }
	public bool isDoor { get; private set; } = false;
	public bool isBackWall { get; private set; } = false;
	public bool isTerrain { get; private set; } = false;
	public bool isPlayer { get; set; } = false;

	Transform m_xfm;
	/// <summary>
	/// Optional child that follows a descendant named by "trackposition" on x and z. When it is
	/// set, collider, trigger and volume positions are measured from it instead of the root.
	/// </summary>
	Transform m_xfmPosition;

	/// <summary>
	/// Last tracked-transform position seen by UpdateAlways, used to detect movement of
	/// m_xfmPosition.
	/// </summary>
	Vector3 m_posCollPrev;
	/// <summary>
	/// Last root position written to the data. FInit also compares it with the data to decide
	/// whether to snap back.
	/// </summary>
	Vector3 m_posUpdateLast;

	bool m_fCollider;
	/// <summary>
	/// Collider min and max relative to the root position, written by UpdateCollider.
	/// </summary>
	PathMesh.Mm m_mmCollider;

	bool m_fTrigger;
	/// <summary>
	/// The collider grown by the proximity margin, also relative to the root.
	/// </summary>
	PathMesh.Mm m_mmTrigger;
	
	/// <summary>
	/// Visual bounds relative to positionTransform, written by UpdateCollider and
	/// UpdateShootableBounds.
	/// </summary>
	Bounds m_boundsStatic;
	/// <summary>
	/// Countdown in world-clock seconds until the next shootable refit.
	/// </summary>
	float m_dTUpdateShootableBounds;
	
	/// <summary>
	/// Read in UpdateCollider. They stretch the collider to WALK_Z or to -1, and they make
	/// FTryGetApproach skip that side.
	/// </summary>
	public bool extendBack { get; private set; }
	public bool extendForward { get; private set; }
	
	public float tiltAngle { get { return m_degTilt; } }
	
	public string prefabName
	{
		get
		{
			if( element == null )
				return null;
			return element.GetString( used ? "usedprefab" : "prefab" );
		}
	}
	
	public Transform positionTransform
	{
		get
		{
			if( m_xfmPosition != null )
				return m_xfmPosition;
			return m_xfm;
		}
	}
	
	/// <summary>
	/// Comma-separated flags from data; a non-empty array is what makes FGetVolume succeed.
	/// </summary>
	public string[] volumeFlags { get; private set; } = null;
	

	public void PrepareForDestruction()
	{
		if( m_bodybuilder != null )
		{
			m_bodybuilder.PrepareForDestruction();
		}
		// The collider is about to go away, so PathMesh is told an obstacle changed.
		if( m_fCollider )
			PathMesh.OnObstacleMoved();
	}

	/// <summary>
	/// Returns to the unbuilt state so FInit can rebuild. It keeps element, m_version, used and
	/// condition.
	/// </summary>
	void Destroy()
	{
		PrepareForDestruction();
		m_bodybuilder = null;
		m_gobjVisual = null;
		m_fCollider = false;
		m_fTrigger = false;
		volumeFlags = null;
		shootable = null;
		shootableKind = ShootableKind.None;
		m_pc = null;
		isTriggered = false;
		// Each child is detached before Object.Destroy, which runs at end of frame. Without the
		// detach, childCount would never drop and the loop would not end. The no-argument Destroy
		// here resolves to Object.Destroy.
		while( m_xfm.childCount > 0 )
		{
			Transform xfm = m_xfm.GetChild( 0 );
			xfm.SetParent( null );
			Destroy( xfm.gameObject );
		}
		// Restores the root's x scale sign so a rebuild starts unflipped.
		SetFlipped( false );
		if( m_aryTexCached != null )
			m_aryTexCached.Clear();
	}

	public void CacheTexture( Texture tex )
	{
		if( m_aryTexCached == null )
			m_aryTexCached = new List<Texture>();
		
		m_aryTexCached.Add( tex );
	}
	
	/// <summary>
	/// Returns only an x value: the midpoint of the collider, else of the trigger, else 0. It is
	/// relative to the root and shifted by the tracked offset. For example, min.x -20 and max.x 40
	/// give 10.
	/// </summary>
	public Vector3 centerSprite
	{
		get
		{
			PathMesh.Mm mm;
			
			if( m_fCollider )
				mm = m_mmCollider;
			else if( m_fTrigger)
				mm = m_mmTrigger;
			else
				mm.min = mm.max = Vector2.zero;
			
			if( m_xfmPosition != null )
				mm = mm.MmOffset( m_xfmPosition.position - m_xfm.position );
			
			return new Vector3( (mm.min.x + mm.max.x) * 0.5f, 0, 0 );
		}
	}

	/// <summary>
	/// Always returns true. The static bounds, relative to positionTransform, are thickened on both
	/// z sides by IMPULSE_BOUNDS_THICKNESS.
	/// </summary>
	public bool FGetImpulseBounds( out Vector3 posMin, out Vector3 posMax )
	{
		posMin = m_boundsStatic.min;
		posMax = m_boundsStatic.max;
		posMin.z -= WorldConstants.IMPULSE_BOUNDS_THICKNESS;
		posMax.z += WorldConstants.IMPULSE_BOUNDS_THICKNESS;
		
		return true;
	}

	/// <summary>
	/// On false, mm still holds the root-relative collider. On true, it is shifted by the x and z
	/// of positionTransform.
	/// </summary>
	public bool FGetCollider( out PathMesh.Mm mm )
	{
		mm = m_mmCollider;
		if( !m_fCollider )
			return false;
		
		Vector2 posels;
		if( m_xfmPosition != null )
			posels = m_xfmPosition.position.Xz();
		else
			posels = m_xfm.position.Xz();
		
		mm = mm.MmOffset( posels );

		return true;
	}

	public bool FGetTrigger( out PathMesh.Mm mm )
	{
		mm = m_mmTrigger;
		if( !m_fTrigger )
			return false;
		
		Vector2 posels;
		if( m_xfmPosition != null )
			posels = m_xfmPosition.position.Xz();
		else
			posels = m_xfm.position.Xz();
		
		mm = mm.MmOffset( posels );
		
		return true;
	}

	/// <summary>
	/// Uses the collider extents, but success depends on volume flags rather than on m_fCollider.
	/// </summary>
	public bool FGetVolume( out PathMesh.Mm mm )
	{
		mm = m_mmCollider;
		if( volumeFlags == null || volumeFlags.Length == 0 )
			return false;
		
		Vector2 posels;
		if( m_xfmPosition != null )
			posels = m_xfmPosition.position.Xz();
		else
			posels = m_xfm.position.Xz();
		
		mm = mm.MmOffset( posels );
		
		return true;
	}
	
	void ReadVolumeFlags()
	{
		if( element == null )
			return;
		
		// "volumeflag" wins; "volumeflags" is read only when the first key is null. Empty entries
		// are dropped, so "a,,b" gives two flags and "" gives an empty array.
		string strVolumeFlags = element.GetString( "volumeflag" );
		if( strVolumeFlags == null )
			strVolumeFlags = element.GetString( "volumeflags" );
		if( strVolumeFlags != null )
			volumeFlags = strVolumeFlags.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
		else
			volumeFlags = null;
	}

	/// <summary>
	/// Tries the collider sides with offset, then the trigger sides with offset reduced by one on
	/// each axis, and returns the first free point. If the collider exists but has no free side,
	/// posOut holds its first occupied candidate or posRef. Without a collider it falls back to the
	/// position transform.
	/// </summary>
	public Vector3 PosApproach( Vector3 posRef, Vector2 offset, Vector3 posHint )
	{
		bool fIsDoor = isDoor;
		
		PathMesh.Mm mm;
		Vector3 posOut;
		if( FGetCollider( out mm ) )
		{
			if( FTryGetApproach( mm, fIsDoor, posRef, offset, posHint, out posOut ) )
				return posOut;
		}
		else
			posOut = positionTransform.position;
		
		Vector3 posTrigger;
		if( FGetTrigger( out mm ) && FTryGetApproach( mm, fIsDoor, posRef, offset - Vector2.one, posHint, out posTrigger) )
			return posTrigger;
			
		return posOut;
	}

	enum Side
	{
		None,
		Front,
		Back,
		Left,
		Right,
	}
	/// <summary>
	/// Sides are tried in a set order: the main side first, then the x side nearer posRef, then the
	/// far x side, then the opposite side. The main side is front when posRef.z is below mm's
	/// center y (mm's y is compared against world z), or always when fApproachFront is set. A
	/// candidate is free when PathMesh.IobsLookup returns a negative index.
	/// </summary>
	bool FTryGetApproach( PathMesh.Mm mm, bool fApproachFront, Vector3 posRef, Vector2 offset, Vector3 posHint, out Vector3 posOut )
	{
		Vector3 posActual = m_xfm.position;
		float dXCenter = posRef.x - mm.center.x;
		
		Side sideMain;
		Side side2;
		Side side3;
		Side sideOpposite;
		if( posRef.z < mm.center.y || fApproachFront )
		{
			sideMain = Side.Front;
			side2 = dXCenter < 0 ? Side.Left : Side.Right;
			side3 = dXCenter < 0 ? Side.Right : Side.Left;
			sideOpposite = Side.Back;
		}
		else
		{
			sideMain = Side.Back;
			side2 = dXCenter < 0 ? Side.Left : Side.Right;
			side3 = dXCenter < 0 ? Side.Right : Side.Left;
			sideOpposite = Side.Front;
		}
		
		bool fTriedLeftRight = false;
		bool fHasOccupiedDefault = false;
		
		Vector3 posOutDefault = posRef;
		float dXMove = mm.center.x;
		// Front and back candidates use the center x. They follow the hint, clamped inward by
		// offset.x, only when the box is wider than the offset and the hint lies inside it. For
		// example, min 0, max 100, offset.x 10 and hint 95 give 90.
		if( mm.extents.x > offset.x*2 && posHint.x > mm.min.x && posHint.x < mm.max.x )
			dXMove = Mathf.Clamp( posHint.x, mm.min.x+offset.x, mm.max.x-offset.x );
		
		for( int i = 0; i < 4; i++ )
		{
			Side side;
			switch( i )
			{
			case 0: side = sideMain; break;
			case 1: side = side2; break;
			case 2: side = side3; break;
			default: side = sideOpposite; break;
			}
			
			Vector2 posOut2;
			switch( side )
			{
			case Side.Front:
				if( extendForward )
					continue;
				posOut2.x = dXMove;
				posOut2.y = mm.min.y - offset.y;
				break;

			case Side.Back: 
				if( extendBack )
					continue;
				posOut2.x = dXMove;
				posOut2.y = mm.max.y + offset.y;
				break;

			case Side.Left:
			case Side.Right:
				// With both extend flags set, front and back are skipped and only the first
				// lateral side is tried.
				if( fTriedLeftRight && extendForward && extendBack )
					continue;
				fTriedLeftRight = true;
				// Left and right candidates keep the root's current z and sit offset.x outside the
				// box.
				posOut2 = posActual.Xz();
				posOut2.x = side == Side.Left ? (mm.min.x - offset.x) : (mm.max.x + offset.x);
				break;
			default:
				continue;
			}

			// Candidates outside the walkable range are dropped: x in [0, rightEdge] and z in [0,
			// WALK_Z].
			if( posOut2.x < 0 || posOut2.x > Waa.instance.rightEdge )
				continue;
			if( posOut2.y < 0 || posOut2.y > WorldConstants.WALK_Z )
				continue;
			
			int iobs = PathMesh.IobsLookup( posOut2, 0f );
			if( iobs < 0 )
			{
				posOut = posOut2.WithY3( posRef.y );
				return true;
			}
			
			// The first in-range but occupied candidate becomes the fallback result.
			if( !fHasOccupiedDefault )
			{
				fHasOccupiedDefault = true;
				posOutDefault = posOut2.WithY3( posRef.y );
			}
		}
		
		posOut = fHasOccupiedDefault ? posOutDefault : posRef;
		return false;
	}

	/// <summary>
	/// Strict overlap test in x and z between pos ± (dX, dZ) and the collider, so touching edges do
	/// not count. Floor decals are tested against m_mmCollider even without a collider flag.
	/// </summary>
	public bool FIsIntersecting( Vector3 pos, float dX, float dZ )
	{
		if( !m_fCollider && !isFloorDecal ) 
			return false;

		if( m_xfmPosition != null )
			pos -= m_xfmPosition.position;
		else
			pos -= m_xfm.position;

		if( m_mmCollider.min.x >= pos.x+dX || m_mmCollider.min.y >= pos.z+dZ )
			return false;

		if( m_mmCollider.max.x <= pos.x-dX || m_mmCollider.max.y <= pos.z-dZ )
			return false;

		return true;
	}
	
	// monobehavior overrides

	void Awake()
	{
		// Cached before any FInit call, since nearly every method reads m_xfm.
		m_xfm = transform;
	}
	
	void OnDestroy()
	{
		isPlayer = false;
		if( m_aryTexCached != null )
			m_aryTexCached.Clear();
	}
	
	/// <summary>
	/// Each child SpriteRenderer without NotShootable gets a Shootable quad in sprite-local units.
	/// For example, pivot (50,0), zero offset, a 100x200 rect and 100 ppu give (-0.5,0) to (0.5,2).
	/// Null sprites disable their Shootable.
	/// </summary>
	void UpdateSpriteShootables()
	{
		if( shootableKind != ShootableKind.DynamicSprites )
			return;
		
		SpriteRenderer[] arysr = GetComponentsInChildren<SpriteRenderer>();
		foreach( var sr in arysr )
		{
			if( sr.GetComponent<NotShootable>() )
				continue;
			
			Shootable sh = sr.GetComponent<Shootable>();
			if (sh == null)
				sh = sr.AddComponent<Shootable>();

			if( sr.sprite == null )
				sh.enabled = false;
			else
			{
				sh.enabled = true;
				Sprite sprite = sr.sprite;
				Rect rectTexture = sprite.textureRect;
				Vector2 posMin = (-sprite.pivot + sprite.textureRectOffset) / sprite.pixelsPerUnit;
				Vector2 posMax = posMin + (rectTexture.max - rectTexture.min) / sprite.pixelsPerUnit;
				sh.SetPoly( new[]
				{
					posMin, posMin.WithX(posMax.x), posMax, posMax.WithX(posMin.x)
				} );
			}
		}
	}
	
	/// <summary>
	/// Returns bounds in the visual's local space. They start from a zero point, so the origin is
	/// always included. Renderers with NotShootable are skipped unless forced, and light-material
	/// renderers are always skipped. A missing visual gives zero bounds.
	/// </summary>
	public Bounds BoundsCalculate( bool fForceAllRenderers=false )
	{
		if( m_gobjVisual == null )
			return new Bounds( Vector3.zero, Vector3.zero );
		
		Vector3 posMin = Vector3.zero;
		Vector3 posMax = posMin;

		Matrix4x4 mat4WorldToLocal = m_gobjVisual.transform.worldToLocalMatrix;
		Renderer[] aryrenderer = GetComponentsInChildren<Renderer>();
		
		foreach( var renderer in aryrenderer )
		{
			if( !fForceAllRenderers && renderer.GetComponent<NotShootable>() )
				continue;

			if( Shaderer.FIsLightMaterial( renderer.sharedMaterial ) )
				continue;
			
			var sr = renderer as SpriteRenderer;
			
			if( sr != null )
			{
				if( sr.sprite == null )
					continue;
				
				Sprite sprite = sr.sprite;
				Rect rectTexture = sprite.textureRect;
				Vector2 posMinLocal = (-sprite.pivot + sprite.textureRectOffset) / sprite.pixelsPerUnit;
				Vector2 posMaxLocal = posMinLocal + (rectTexture.max - rectTexture.min) / sprite.pixelsPerUnit;
				Matrix4x4 mat4 = mat4WorldToLocal * sr.transform.localToWorldMatrix;
				
				for( int i = 0; i < 4; i++ )
				{
					Vector4 vec4 = new Vector4();
					// i%3==0 picks min x for corners 0 and 3, and i<2 picks min y for corners 0
					// and 1. This walks the four rectangle corners.
					vec4.x = (i % 3 == 0 ? posMinLocal.x : posMaxLocal.x);
					vec4.y = (i < 2 ? posMinLocal.y : posMaxLocal.y);
					vec4.z = 0;
					vec4.w = 1;
					
					Vector3 pos = mat4 * vec4;
					posMin = Vector3.Min( posMin, pos );
					posMax = Vector3.Max( posMax, pos );
				}
			}
			else
			{
				var skin = renderer as SkinnedMeshRenderer;
				Bounds boundsLocal;
				Matrix4x4 mat4;
				if( skin != null )
				{
					// Skinned meshes map their localBounds through their own transform. Other
					// renderers map world-space bounds directly into the visual's local space.
					// Only the center z is sampled.
					boundsLocal = skin.localBounds;
					mat4 = mat4WorldToLocal * renderer.transform.localToWorldMatrix;
				}
				else
				{
					boundsLocal = renderer.bounds;
					mat4 = mat4WorldToLocal;
				}

				for( int i = 0; i < 4; i++ )
				{
					Vector4 vec4 = new Vector4();
					vec4.x = (i % 2 == 0 ? boundsLocal.min.x : boundsLocal.max.x);
					vec4.y = (i / 2 == 0 ? boundsLocal.min.y : boundsLocal.max.y);
					vec4.z = boundsLocal.center.z;
					vec4.w = 1;
					
					Vector3 pos = mat4 * vec4;
					posMin = Vector3.Min( posMin, pos );
					posMax = Vector3.Max( posMax, pos );
				}
			}
		}

		return new Bounds((posMin + posMax) * 0.5f, posMax - posMin);
	}
	
	/// <summary>
	/// Applies to Dynamic only. It fits a quad to the x and y of the calculated bounds.
	/// </summary>
	void UpdateShootableBounds()
	{
		if( shootableKind != ShootableKind.Dynamic )
			return;
		
		if( shootable == null )
			return;

		Bounds bounds = BoundsCalculate();
		Vector2 posMin = bounds.min;
		Vector2 posMax = bounds.max;

		// Bounds under one unit across fall back to the collider's x range, with a height from 0
		// to m_dYShootable.
		if( (posMax-posMin).magnitude < 1 )
		{
			posMin = m_mmCollider.min.WithY(0);
			posMax = m_mmCollider.max.WithY(m_dYShootable);
		}
		
		shootable.SetPoly( new Vector2[] { posMin, new Vector2(posMax.x, posMin.y), posMax, new Vector2(posMin.x, posMax.y) } );

		if( m_gobjVisual != null )
		{
			Matrix4x4 mat4 = m_gobjVisual.transform.localToWorldMatrix;
			Vector3 posRoot = positionTransform.position;
			// The local bounds are taken to world space and made relative to positionTransform,
			// replacing what UpdateCollider stored.
			m_boundsStatic.SetMinMax(mat4.MultiplyPoint3x4(bounds.min) - posRoot, mat4.MultiplyPoint3x4(bounds.max) - posRoot);
		}
	}
	
	public void Update()
	{
		// While the world clock is paused, timers and the trackcamera refresh freeze.
		if( ClockState.IsPaused( Clock.World ) )
			return;
		
		if( shootableKind == ShootableKind.Dynamic || shootableKind == ShootableKind.DynamicSprites )
		{
			// Each element's timer starts at a random value in FInit, which staggers refits across
			// elements.
			m_dTUpdateShootableBounds -= ClockState.Dt( Clock.World );
			if( m_dTUpdateShootableBounds <= 0 )
			{
				m_dTUpdateShootableBounds = Constants.ELEMENT_UPDATE_SHOOTABLE_INTERVAL; // once a second

				if( shootableKind == ShootableKind.DynamicSprites )
					UpdateSpriteShootables();
				else
					UpdateShootableBounds();
			}
		}

		m_fTrackCamera = element != null && element.GetBool( "trackcamera", false );
	}


	// IBodyBuilderController
	
	public bool FWantsActive( BodyBuilder bb )
	{
		// The BodyBuilder treats this as active only with an element and trackcamera set.
		if( element == null )
			return false;
		if( !m_fTrackCamera )
			return false;

		return true;
	}
	
	/// <summary>
	/// Snaps the root x to the camera x when they differ by more than 0.0001. UpdateAlways then
	/// sees the move and writes it to data.
	/// </summary>
	public void UpdateActive( BodyBuilder bb)
	{
		if( m_fTrackCamera && Waa.instance != null )
		{
			Camera cam = Waa.instance.worldCamera;
			if( cam != null )
			{
				Vector3 pos = m_xfm.position;
				float xCamera = cam.transform.position.x;
				if( Mathf.Abs( pos.x - xCamera ) > 0.0001f )
				{
					pos.x = xCamera;
					m_xfm.position = pos;
				}
			}
			
		}
		
		UpdateAlways( bb );
	}
	
	public void UpdateInactive( BodyBuilder bb)
	{
		UpdateAlways( bb );
	}
	
	/// <summary>
	/// A root move over 0.001 units (squared 0.000001) updates the data position. For a collider,
	/// either that move or a move of the tracked transform notifies PathMesh.
	/// </summary>
	void UpdateAlways( BodyBuilder bb)
	{
		bool fPositionChanged = false;
		Vector3 posActual = m_xfm.position;
		Vector3 vecDeltaUpdate = posActual - m_posUpdateLast;
		if( vecDeltaUpdate.sqrMagnitude > 0.000001f )
		{
			fPositionChanged = true;
			m_posUpdateLast = posActual;
		}
		
		if( fPositionChanged )
			UpdateDataPosition();
		
		if( m_fCollider )
		{
			bool fWasChanged = fPositionChanged;
			
			if( !fWasChanged && m_xfmPosition != null )
			{
				Vector3 posActualTracked = m_xfmPosition.position;
				Vector3 vecDelta = posActualTracked - m_posCollPrev;
				if( vecDelta.sqrMagnitude > 0.000001f )
				{
					fWasChanged = true;
					m_posCollPrev = posActualTracked;
				}
			}

			if( fWasChanged )
				PathMesh.OnObstacleMoved();
		}
	}
	
	/// <summary>
	/// Data holds x truncated to int and z divided by 1.5 then truncated; FInit multiplies z back
	/// by 1.5. For example, z 31.4 becomes 20, which rebuilds to 30.
	/// </summary>
	public void UpdateDataPosition()
	{
		if( element != null )
		{
			Vector3 pos = m_xfm.position;
			element.SetInt( "x", (int)pos.x );
			element.SetInt( "z", (int)(pos.z / 1.5f) );
		}
	}

	/// <summary>
	/// Re-runs FInit on the current element and returns whether a full rebuild produced a visual.
	/// </summary>
	public bool FReinitIfNeeded()
	{
		if( element != null )
			return FInit( element );

		return false;
	}

	/// <summary>
	/// Returns true only after a full rebuild that builds a visual. Early exits (no element,
	/// force-disable, false condition, fast path, or used with nothing to show) return false.
	/// </summary>
	public bool FInit( MWaa.MElement e )
	{
		if( e != element )
		{
			element = e;
			m_version = -1;
		}

		if( element == null )
		{
			Destroy();
			return false;
		}

		if( e.GetBool( KEY_FORCE_DISABLE ) )
		{
			Destroy();
			return false;
		}

		bool fCondition = true;
		
		// A hidden player counts as a false condition. Otherwise a non-empty condition is true
		// when it evaluates to non-zero.
		if( isPlayer && Waa.instance.hidePlayer )
		{
			fCondition = false;
		}
		else
		{
			string strCondition = e.condition;
			if( !string.IsNullOrEmpty( strCondition ) )
			{
				fCondition = MExpression.EvaluateNoContext( strCondition ) != 0;
			}
		}

		if( !fCondition )
		{
			// Stores the false condition, so a later call with a true condition differs from it
			// and forces a rebuild.
			condition = fCondition;
			Destroy();
			return false;
		}
		
		float dX = e.GetInt("x");
		float dYBase = 0;
		float dYUsed = WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
		// Data z is in units of 1.5 world units.
		float dZ = e.GetInt("z") * 1.5f;
		Vector3 posCenter = new Vector3( dX, 0, dZ );

		bool fIsDecal = false;
		bool fIsFloor = false;
		bool fIsDoor = e.GetBool( "door" );
		bool fBackWall = e.GetBool( "backwall" );
		bool fIsTerrain = e.GetBool( "terrain" );
		if( e.isFloorDecal )
		{
			fIsDecal = true;
			fIsFloor = true;
		}
		
		bool fUsed = MPlayer.instance.FIsUsed( e.waaid, e.id );
		bool fNoClip = e.GetBool( KEY_NOCLIP );
		// A true value here suppresses the collider. When the noclip key is present its value
		// decides; otherwise only floor decals lack a collider.
		bool fHasCollision;
		if( e.HasKey( KEY_NOCLIP ) )
			fHasCollision = fNoClip;
		else
			fHasCollision = fIsDecal;
		
		bool fWasUsed = used;
		// Must be set before scriptinfo is read, because scriptinfo branches on used.
		used = fUsed;
		
		bool fHasScript = !string.IsNullOrEmpty( scriptinfo.script ) || !string.IsNullOrEmpty( e.parentElement );
		// Fast path, taken when version, used and condition are unchanged. It only resets the
		// collider and trigger flags and reads volume flags again.
		if( m_version == e.versionRebuild && fUsed == fWasUsed && fCondition == condition )
		{
			if( isPlayer || ((m_gobjVisual == null) && !fHasScript && fUsed) )
			{
				m_fCollider = false;
				m_fTrigger = false;
			}
			else
			{
				m_fCollider = !fHasCollision;
				m_fTrigger = fHasScript;
			}
			// The last written position is rounded the same way as the data. If it differs from
			// the data position by more than 0.1 units, the root is snapped back.
			Vector3 posChanged = new Vector3((int)m_posUpdateLast.x, 0, (int)(m_posUpdateLast.z / 1.5f) * 1.5f) - posCenter;
			if( posChanged.sqrMagnitude > 0.01f )
			{
				m_xfm.position = posCenter;
				m_posUpdateLast = posCenter;
				UpdateDataPosition();
			}
			ReadVolumeFlags();
			return false;
		}
		
		Destroy();
		ReadVolumeFlags();
		m_version = e.versionRebuild;
		condition = fCondition;
		isFloorDecal = fIsDecal;
		isDoor = fIsDoor;
		isBackWall = fBackWall;
		isTerrain = fIsTerrain;
		cropOffset = 0;
		
		m_xfm.position = posCenter;
		m_posUpdateLast = posCenter;
		UpdateDataPosition();

		string strPrefab = e.GetString( used ? "usedprefab" : "prefab" );
		string strAsset = e.GetString( used ? "usedasset" : "asset" );
		// A used element with no prefab, asset or script stays empty. m_version is already set, so
		// later calls take the fast path.
		if( string.IsNullOrEmpty( strPrefab ) && string.IsNullOrEmpty( strAsset ) && !fHasScript && fUsed )
			return false;
		
		string strShaderOverride = e.GetString( "shader" );

		yBodybuilder = 0.0f;
		
		m_degTilt = WorldConstants.CAMERA_TILT;
		if (e.GetBool("notilt"))
		    m_degTilt = 0;
		else if( e.isFloorDecal )
			m_degTilt = 90;

		m_dYShootable = element.GetInt( "shootableheight", 0 );
		// Decals default to no shadow. Without an explicit "shader", no-shadow elements use the
		// "NoShadow" override.
		bool fShadow = !e.GetBool( KEY_NO_SHADOW, fIsDecal );
		if( string.IsNullOrEmpty( strShaderOverride ) && !fShadow )
			strShaderOverride = "NoShadow";
		
		if( !string.IsNullOrEmpty( strPrefab ) )
		{
			// A failed prefab load leaves m_gobjVisual null, so the asset branch below is tried.
			GameObject gobjLoaded = PrefabLoader.Load<GameObject>( "prefabs/" + strPrefab );
			if( gobjLoaded != null )
			{
				GameObject gobj = GameObject.Instantiate( gobjLoaded );
				if( gobj != null )
				{
					Transform xfm = gobj.transform;
					xfm.SetParent( m_xfm, false );
					xfm.eulerAngles = Vector3.right * m_degTilt;
					yBodybuilder = dYBase;
					float dYCutoff = element.GetFloat( "ycutoff", Shaderer.DEFAULT_Y_CUTOFF );
					
					SpriteRenderer[] arysr = gobj.GetComponentsInChildren<SpriteRenderer>(true);
					foreach( var sr in arysr )
					{
						if( Shaderer.FIsLightMaterial( sr.sharedMaterial ) )
							continue;
						Shaderer.SetSpriteShader( sr, strShaderOverride );
					}
					var arysk = gobj.GetComponentsInChildren<SkinnedMeshRenderer>(true);
					foreach( var sk in arysk )
					{
						Material mtrl = sk.sharedMaterial;
						if( mtrl != null )
						{
							Texture tex = mtrl.mainTexture;
							if( tex != null )
								CacheTexture( tex );
						}
						Shaderer.SetSkinnedMeshShader( sk, strShaderOverride );
					}
					
					
					m_gobjVisual = gobj;
				}
			}
			// if prefab load failed, fallthrough and attempt an asset
		}

		SpriteRenderer srPlaceholder = null;
		if( m_gobjVisual == null && !string.IsNullOrEmpty( strAsset ) )
		{
			string strAssetSf2 = SpriteLoader.StrStripSpriteName( strAsset );
			Sprite sprLoaded = null;
			// Asset names starting with "none" that are 4 or 8 characters long are not loaded.
			if( !(strAssetSf2.StartsWith( "none", StringComparison.OrdinalIgnoreCase ) && (strAssetSf2.Length == 8 || strAssetSf2.Length == 4)) )
				sprLoaded = SpriteLoader.SpriteCenterBottomForcedForName( strAssetSf2 );

			if( sprLoaded != null )
			{
				// int.MinValue marks a missing "crop" key; other values are clamped to 0..100
				// before cropping.
				int crop = element.GetInt( KEY_SPRITE_CROP, int.MinValue );
				if( crop != int.MinValue )
				{
					if( crop < 0 || crop > 100)
						crop = Mathf.Clamp( crop, 0, 100 );
					Sprite sprCropped = SpriteLoader.SprCrop( sprLoaded, crop );
					cropOffset = (sprLoaded.rect.height - sprCropped.rect.height) / sprLoaded.pixelsPerUnit;
					sprLoaded = sprCropped;
				}
				GameObject gobj = new GameObject(sprLoaded.name);
				var sr = gobj.AddComponent<SpriteRenderer>();
				sr.sprite = sprLoaded;
				Transform xfm = gobj.transform;
				xfm.SetParent( m_xfm, false );
				xfm.eulerAngles = Vector3.right * m_degTilt;
				float dYCutoff = element.GetFloat( "ycutoff", Shaderer.DEFAULT_Y_CUTOFF );

				Shaderer.SetSpriteShader( sr, strShaderOverride );
				m_gobjVisual = gobj;
				yBodybuilder = dYUsed;
				srPlaceholder = sr;
			}
		}

		if( m_gobjVisual == null )
		{
			// An empty visual guarantees that later steps always have m_gobjVisual to parent to.
			m_gobjVisual = new GameObject( element.id );
			Transform trans = m_gobjVisual.transform;
			trans.SetParent( m_xfm, false );
			trans.eulerAngles = Vector3.right * m_degTilt;
		}
		
		float defaultStretch = fIsDecal ? 2f : 1f;
		m_vecStretch = new Vector3( 1, element.GetFloat("stretchy", defaultStretch), element.GetFloat("stretchz", 1) );
		Transform transVisual = m_gobjVisual.transform;
		// Scales multiply the current localScale. This relies on each rebuild creating a fresh
		// visual after Destroy.
		transVisual.localScale = Vector3.Scale( transVisual.localScale, m_vecStretch);
		
		Transform xfmFollow = null;
		m_xfmPosition = null;
		string strTrackPosition = e.GetString( "trackposition" );
		if (!string.IsNullOrEmpty(strTrackPosition))
		    xfmFollow = m_xfm.FindDescendant(strTrackPosition);
		
		// The follower copies only x and z of the named descendant, and m_posCollPrev is seeded so
		// the first frame reports no move.
		if( xfmFollow != null )
		{
			GameObject gobjTrack = new GameObject( "trackposition", typeof(TrackTransform) );
			m_xfmPosition = gobjTrack.transform;
			m_xfmPosition.SetParent( m_xfm, false );
			TrackTransform tt = gobjTrack.GetComponent<TrackTransform>();
			tt.targetTransform = xfmFollow;
			tt.x = true;
			tt.y = false;
			tt.z = true;
			m_posCollPrev = m_xfmPosition.position;
		}

		// A BodyBuilder already in the prefab is reused; otherwise one is added. Either way this
		// element becomes its controller.
		m_bodybuilder = m_gobjVisual.GetComponentInChildren<BodyBuilder>();
		if (m_bodybuilder == null)
		    m_bodybuilder = m_gobjVisual.AddComponent<BodyBuilder>();
		m_bodybuilder.bodyctrlScript = this;
		m_bodybuilder.rootTransform = m_xfm;
		
		var dse = m_bodybuilder.DseEnsure();
		if( dse != null )
		{
			// Priority is terrain, then floor decal, then back wall, then plain elements.
			dse.depthGroup = isTerrain ? DepthSortingElement.DepthGroup.Terrain : (isFloorDecal ? DepthSortingElement.DepthGroup.FloorElements : (isBackWall ? DepthSortingElement.DepthGroup.Walls : DepthSortingElement.DepthGroup.Elements));
			dse.sortPositionTransform = positionTransform;
		}
		
		// The player never gets a collider or trigger. The flags are only set true here, because
		// Destroy cleared them.
		bool fCollision = !isPlayer && !fHasCollision;
		bool fTrigger = !isPlayer && fHasScript;
		
		if( fCollision )
			m_fCollider = true;
		if( fTrigger )
			m_fTrigger = true;
		
		// Must run after the flags and m_xfmPosition are set, and before pitch, which reads
		// m_boundsStatic.
		UpdateCollider();
		
		if( m_gobjVisual != null )
		{
			// Rotates the visual about z, then shifts it so the bounds center keeps its world
			// position.
			float pitch = e.GetFloat( "pitch" );
			if( pitch != 0 )
			{
				Transform visTrans = m_gobjVisual.transform;
				Vector3 localCenter = m_boundsStatic.center;
				Vector3 worldCenter = visTrans.TransformPoint( localCenter );
				Vector3 euler = visTrans.localEulerAngles;
				euler.z = pitch;
				visTrans.localEulerAngles = euler;
				Vector3 worldCenter2 = visTrans.TransformPoint( localCenter );
				visTrans.position += (worldCenter - worldCenter2);
			}
			
		}
		
		
		bool fSpriteShootables = e.GetBool( KEY_SPRITE_SHOOTABLES );
		Rect rectShootable;
		bool fHasManualShootable = FGetShootableFromData( e.GetString( KEY_MANUAL_SHOOTABLE ), out rectShootable );
		bool fHasShootable = fTrigger || e.GetBool(KEY_FORCE_SHOOTABLE);
		shootableKind = ShootableKind.None;
		// For the player, manual or sprite shootables, existing Shootables are disabled first.
		// When both manual and sprite apply, the kind ends as DynamicSprites.
		if( isPlayer || fHasManualShootable || fSpriteShootables )
		{
			var ayShootables = GetComponentsInChildren<Shootable>();
			foreach( var shootable in ayShootables )
				shootable.enabled = false;
			if( fHasManualShootable )
			{
				var gobjShootable = new GameObject("shootable_" + e.id, typeof(Shootable));
				gobjShootable.transform.SetParent(m_gobjVisual.transform, false);
				shootableKind = ShootableKind.Manual;
				shootable = gobjShootable.GetComponent<Shootable>();
				shootable.SetPoly( new[]{ new Vector2( rectShootable.xMin, rectShootable.yMin ), new Vector2( rectShootable.xMax, rectShootable.yMin ), new Vector2( rectShootable.xMax, rectShootable.yMax ), new Vector2( rectShootable.xMin, rectShootable.yMax ) } );
			}
			if( fSpriteShootables )
			{
				shootableKind = ShootableKind.DynamicSprites;
				
				UpdateSpriteShootables();
				
				m_dTUpdateShootableBounds = Random.Range( 0, 1f );
			}
		}
		else if( GetComponentInChildren<Shootable>() )
		{
			shootableKind = ShootableKind.SpriteOrPrefab;
		}
		else if( fHasShootable )
		{
			// A loaded sprite with mesh triangles gets an exact triangle Shootable. Its renderer
			// is marked NotShootable so BoundsCalculate skips it. A Dynamic quad is still added on
			// the visual.
			if( srPlaceholder != null )
			{
				Sprite sprite = srPlaceholder.sprite;
				var aryTris = sprite.triangles;
				if( aryTris.Length >= 3 )
				{
					srPlaceholder.AddComponent<NotShootable>();
					var gobjShootable = new GameObject("shootable_" + e.id, typeof(Shootable));
					Shootable shootable = gobjShootable.GetComponent<Shootable>();
					gobjShootable.transform.SetParent(srPlaceholder.transform, false);
					shootable.SetTriangles( sprite.vertices, aryTris );
				}
			}
			if( m_gobjVisual != null )
			{
				var gobjShootable = new GameObject("shootable_" + e.id, typeof(Shootable));
				gobjShootable.transform.SetParent(m_gobjVisual.transform, false);
				shootable = gobjShootable.GetComponent<Shootable>();
				shootableKind = ShootableKind.Dynamic;

				m_dTUpdateShootableBounds = Random.Range( 0, 1f );
				UpdateShootableBounds();
			}
		}

		m_bodybuilder.ConfigureFromData( element );

		if( isPlayer )
		{
			// The player's Shootables are disabled, including inactive ones.
			var ayShootables = GetComponentsInChildren<Shootable>(true);
			foreach( var shootable in ayShootables )
				shootable.enabled = false;
		}

		// Destroy removes the controller's object and nulls m_pc, so each rebuild of a player
		// creates it again.
		if( isPlayer &&  m_pc == null )
		{
			var gobjPc = new GameObject( "PlayerController" );
			gobjPc.transform.SetParent( m_xfm, false );
			m_pc = gobjPc.AddComponent<PlayerController>();
		}

		return true;
	}
	
	/// <summary>
	/// Unions the world bounds of active, non-light sprite and skinned renderers. The union starts
	/// from a zero box at the root, so it always contains the root position.
	/// </summary>
	public void UpdateCollider()
	{
		if( m_gobjVisual == null )
			return;
		
		Vector3 pos = m_xfm.position;
		Bounds bounds = new Bounds( pos, Vector3.zero );
		var aryrenderer = m_gobjVisual.GetComponentsInChildren<SpriteRenderer>(true);
		foreach( var renderer in aryrenderer )
		{
			if( renderer.sprite == null )
				continue;

			if( !renderer.gameObject.activeInHierarchy )
				continue;
			
			if( Shaderer.FIsLightMaterial( renderer.sharedMaterial ) )
				continue;

			Bounds boundsRenderer = renderer.bounds;
			bounds.Encapsulate( boundsRenderer );
		}
		var arySkins = m_gobjVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
		foreach( var renderer in arySkins )
		{
			if( !renderer.gameObject.activeInHierarchy )
				continue;

			if( Shaderer.FIsLightMaterial( renderer.sharedMaterial ) )
				continue;

			Bounds boundsRenderer = renderer.bounds;
			bounds.Encapsulate( boundsRenderer );
		}
		
		Vector3 posMin; 
		Vector3 posMax; 
		if( bounds.size.sqrMagnitude < 0.0001f ) // no sprites - use data
		{
			// Data height is in z data units, hence ×1.5; the y span is m_dYShootable.
			float width = element.GetFloat( "width" );
			float height = element.GetFloat( "height" ) * 1.5f;
			posMin = pos;
			posMin.x -= width * 0.5f;
			posMax.x = posMin.x + width;
			posMax.y = posMin.y + m_dYShootable;
			posMax.z = posMin.z + height;
		}
		else
		{
			posMin = bounds.min;
			posMax = bounds.max;
		}
		
		// Stored relative to positionTransform for FGetImpulseBounds and the pitch step.
		m_boundsStatic.SetMinMax( posMin - positionTransform.position, posMax - positionTransform.position );

		extendForward = element.GetBool( "extendforward" );
		extendBack = element.GetBool( "extendback" );
		
		bool fHackForceFront = false;
		// Doors reaching within 5 of WALK_Z, or with extendback, run to WALK_Z+1. Doors starting
		// below z 10 gain 15 at the back and set fHackForceFront. Other doors end at the root z.
		// Front edges go to -1 or 15 further forward.
		if( isDoor )
		{
			if( extendBack || posMax.z >= WorldConstants.WALK_Z - 5 )
			{
				posMax.z = Mathf.Max(posMin.z, WorldConstants.WALK_Z) + 1;
			}
			else if (posMin.z < 10)
			{
				posMax.z += 15;
				fHackForceFront = true;
			}
			else
			{
				posMax.z = pos.z;
			}

			if( extendForward || posMin.z < 10 )
			{
				// extend along all the way to the applicable front
				posMin.z = -1;
			}
			else
			{
				posMin.z -= 15;
			}
		}
		else
		{
			// Other elements run to WALK_Z+1 or gain 5 at the back, and reach -1 or 10 further
			// forward.
			if( extendBack )
			{
				posMax.z = Mathf.Max(posMin.z, WorldConstants.WALK_Z) + 1;
			}
			else
			{
				posMax.z += 5;
			}

			if( extendForward )
			{
				// extend along all the way to the applicable front
				posMin.z = -1;
			}
			else
			{
				posMin.z -= 10;
			}
		}

		// Made relative to the root, not to positionTransform; the FGet methods add the offset
		// back.
		posMin -= pos;
		posMax -= pos;

		m_mmCollider = new PathMesh.Mm
		 {
			min = posMin.Xz(),
			max = posMax.Xz(),
		 };
		 
		float dExtendProximity = element.GetFloat("proximity", 0);
		// The x margin is 10 plus "proximity", and z gets 1.5 times that. For example, proximity 0
		// gives ±10 in x and ±15 in z.
		float dMarginX = 10 + dExtendProximity;
		float dMarginZ = dMarginX * 1.5f;
		Vector3 posTriggerMin = posMin;
		posTriggerMin.x -= dMarginX;
		Vector3 posTriggerMax = posMax;
		posTriggerMax.x += dMarginX;
		// With fHackForceFront the trigger grows only backward. Other doors grow only forward, and
		// non-doors grow both ways.
		if( !fHackForceFront )
			posTriggerMin.z -= dMarginZ;
		if( !isDoor || fHackForceFront )
			posTriggerMax.z += dMarginZ;
		m_mmTrigger = new PathMesh.Mm
		{
			min = posTriggerMin.Xz(),
			max = posTriggerMax.Xz(),
		};
	}
	

	/// <summary>
	/// Parses "shootable" as exactly four arguments, each evaluated as an expression in the order
	/// xMin, yMin, xMax, yMax. Empty or malformed input returns false with a zero rect.
	/// </summary>
	bool FGetShootableFromData( string strShootable, out Rect rectShootable )
	{
		rectShootable = new Rect();
		if( string.IsNullOrEmpty( strShootable ) )
			return false;
			
		speedstr[] arystrShootable;
		if( !Arguments.FTrySplitArgs( strShootable, out arystrShootable, ArgumentsStyle.Deluxe ) )
		{
			ArgumentsResult er = Arguments.lastResult;
			return false;
		}

		if( arystrShootable.Length != 4 )
			return false;

		rectShootable.xMin = arystrShootable.Length < 1 ? 0 : MExpression.Evaluate( arystrShootable[0] );
		rectShootable.yMin = arystrShootable.Length < 2 ? 0 :  MExpression.Evaluate( arystrShootable[1] );
		rectShootable.xMax = arystrShootable.Length < 3 ? 0 : MExpression.Evaluate( arystrShootable[2] );
		rectShootable.yMax = arystrShootable.Length < 4 ? 0 : MExpression.Evaluate( arystrShootable[3] );
		
		return true;
	}
	
	public void OnShoot( Vector3 pos )
	{
		Waa.instance.OnShootElement( this, pos );
	}
	
	public bool isFlipped { get { return m_fFlipped; } }
	
	/// <summary>
	/// Returns false when there is no change. Otherwise it negates the root's x scale and the x
	/// scale of every Puppet2D_GlobalControl, including inactive ones, and toggles each one's flip,
	/// so two calls restore the original.
	/// </summary>
	public bool SetFlipped( bool fFlipped )
	{
		if( fFlipped == m_fFlipped )
			return false;
		
		m_fFlipped = fFlipped;
		Vector3 scale;

		scale = m_xfm.localScale;
		scale.x = -scale.x;
		m_xfm.localScale = scale;

		var aryTracks = GetComponentsInChildren<Puppet2D_GlobalControl>(true);
		foreach( var track in aryTracks )
		{
			scale = track.transform.localScale;
			scale.x = -scale.x;
			track.transform.localScale = scale;
			track.flip = !track.flip;
		}
		return true;
	}
	
	public void StopSounds()
	{
		// Does nothing until a BodyBuilder exists.
		if( bodybuilder != null )
			bodybuilder.StopSounds();
	}
	
	public void ResetAnimationState( bool fIsQueued )
	{
		// Forwards to the BodyBuilder when one exists.
		if( bodybuilder != null )
			bodybuilder.ResetAnimationState( fIsQueued );
	}
}
