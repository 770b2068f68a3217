/*
 * Wraps a particle emitter's data entry and exposes its string values as typed settings, parsed on
 * access with fallbacks. Every SetString bumps version, and the version setter clears the cached
 * burst count and time, so FEnsureBurst parses them again on next use. With madlibStrings set,
 * GetString runs non-empty values through Madlib.Str and turns empty or missing ones into the
 * default.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Text;

public class MParticleSystem : MData 
{
	// Properties
	public int version {
		get { return m_version; } 
		// Resetting the burst cache here keeps burstCount and burstTime in step with edited data.
		private set { 
			m_version = value; 
			m_cPartBurst = 0;
			m_dTBurst = 0;
		}
	}
	public bool madlibStrings { get; set; }

	public override void SetString(speedstr strKey, string strValue)
	{
		base.SetString(strKey, strValue);
		++version;
	}

	public override string GetString(speedstr key, string defval = "", bool warnIfNotFound = true)
	{
		if (!madlibStrings)
			return base.GetString(key, defval, warnIfNotFound);

		string ret = base.GetString(key, null, warnIfNotFound);
		if (string.IsNullOrEmpty(ret))
			return defval;
			
		ret = Madlib.Str(ret);
		return ret;
	}

	int m_version;
	int m_cPartBurst;
	float m_dTBurst;
	
	public MParticleSystem( string id, Dictionary<string, string> dict ) : base( MData.Category.PARTICLE_EMITTER, id, dict )
	{
	}

	public MParticleSystem( string id, Dictionary<speedstr, string> dict ) : base( MData.Category.PARTICLE_EMITTER, id, dict )
	{
	}

	public bool isBeam
	{
		get { return GetBool("beam", false, false); }
	}

	public Vector3 SpawnBoxMin( Vector3 def )
	{
		// The Vector3 default loses its z when passed as a Vector2, and the result comes back with
		// z set to 0.
		return GetVector2( "spawnBoxMin", def );
	}

	public Vector3 SpawnBoxMax( Vector3 def )
	{
		return GetVector2( "spawnBoxMax", def );
	}

	public Vector2 StartAngleRange( Vector2 def )
	{
		return GetVector2( "startAngleRange", def );
	}

	public Vector2 StartSpeedRange( Vector2 def )
	{
		return GetVector2( "startSpeedRange", def );
	}

	public Vector2 OrientationRange( Vector2 def )
	{
		return GetVector2( "orientationRange", def );
	}

	public Vector2 OrientationOffset( Vector2 def )
	{
		return GetVector2( "orientationOffset", def );
	}

	public Vector2 StartSpinRange( Vector2 def )
	{
		return GetVector2( "startSpinRange", def );
	}

	public Vector2 Acceleration( Vector2 def )
	{
		return GetVector2( "acceleration", def );
	}

	public float alpha
	{
		get
		{
			// Missing, empty or unparseable values give full opacity, 1.
			string strAlpha = GetString("alpha", null, false);
			if (string.IsNullOrEmpty(strAlpha))
				return 1.0f;
			float alpha;
			if (!float.TryParse(strAlpha, out alpha))
				return 1.0f;
			return alpha;
		}
	}

	public Vector2 GetVector2( string strName, Vector2 def )
	{
		string strValue = GetString( strName, null, false );
		if( string.IsNullOrEmpty( strValue ) )
			return def;

		string[] strings = strValue.Split( new char[] { ',' } );
		Vector2 vector;

		// A single number fills both components: "2" gives (2, 2).
		if ( strings.Length == 1 )
		{
			float value;
			if ( !float.TryParse( strings[0], out value ) )
				return def;
			vector = new Vector2( value, value );
		}
		else
		{
			// Each component is parsed on its own, and a failed parse yields 0. So "3,abc" gives
			// (3, 0), not the default. Parts past the second are ignored.
			vector = def;
			float.TryParse( strings[0], out vector.x );
			float.TryParse( strings[1], out vector.y );
		}

		return vector;
	}

	public bool isBurst
	{
		get { return FEnsureBurst(); }
	}

	bool FEnsureBurst()
	{
		// Parses only while the count is 0, so "20,0.5" is read once, as count 20 and time 0.5. A
		// missing time gives 0. A missing, zero or unparseable count leaves the count at 0, so it
		// is parsed again on every call.
		if ( m_cPartBurst == 0 )
		{
			string strSource = GetString( "burst", null, false );
			if ( strSource != null )
			{
				string[] aryStr = strSource.Split( new char[] { ','} );
				if ( int.TryParse( aryStr[0], out m_cPartBurst ) )
				{
					if ( aryStr.Length < 2 || !float.TryParse( aryStr[1], out m_dTBurst ) )
						m_dTBurst = 0;
				}
				else
				{
					m_cPartBurst = 0;
				}
			}
		}
		return m_cPartBurst > 0;
	}

	public int burstCount
	{
		get
		{
			FEnsureBurst();
			return m_cPartBurst;
		}
	}

	public float burstTime
	{
		get
		{
			FEnsureBurst();
			return m_dTBurst;
		}
	}
	public bool orientationFromVelocity { get { return GetBool( "orientationFromVelocity", false, false );} }

	public Vector2 spawnRadius
	{
		get
		{
			// Defaults to (-1, -1) when unset. "5" gives (5, 5) and "5,8" gives (5, 8). "5,x"
			// returns (5, -1), because it exits before setting y.
			Vector2 radius = new Vector2( -1.0f, -1.0f );
			string szRadius = GetString( "spawnRadius", null, false );
			if ( string.IsNullOrEmpty(szRadius) )
				return radius;

			string[] strRadius = szRadius.Split( new char[] {','} );
			float radiusX;
			if ( !float.TryParse( strRadius[0], out radiusX ) )
				return radius;

			radius.x = radiusX;
			if ( strRadius.Length > 1 && !float.TryParse( strRadius[1], out radiusX ) )
				return radius;
			radius.y = radiusX;
			return radius;
		}
	}
}
