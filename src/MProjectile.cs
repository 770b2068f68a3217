/*
 * Exposes one projectile's settings as typed, read-only properties over the key/value dictionary
 * handed to the MData base. Each property reads its key through the base's GetInt, GetString,
 * GetBool or GetFloat helpers on every access.
 */
using System.Collections.Generic;

public class MProjectile : MData
{
	public MProjectile( string id, Dictionary<string, string> dict ) : base( Category.PROJECTILE, id, dict ) {}

	public int speed
	{
		get {
			// 400 is passed as the default; the other integer keys rely on the helper's own
			// default.
			return GetInt( "speed", 400 );
		}
	}

	public int arcHeight
	{
		get {
			return GetInt( "archeight" );
		}
	}

	public int tumbleRate
	{
		get {
			return GetInt( "tumble" );
		}
	}

	public string sprite
	{
		get {
			return GetString( "sprite" );
		}
	}

	public string flyPrefab
	{
		get {
			return GetString( "flyprefab" );
		}
	}

	public string hitPrefab
	{
		get {
			return GetString( "hitprefab" );
		}
	}

	public string shader
	{
		get {
			return GetString( "shader" );
		}
	}

	public float alpha
	{
		get {
			// alpha parses the raw string itself so that a missing, empty or unparsable value all
			// give 1; for example "0.5" gives 0.5 and "abc" gives 1, with parsing following the
			// current culture.
			string s = GetString( "alpha" );
			if( string.IsNullOrEmpty(s) ) {
				return 1;
			}
			float fResult;
			if( float.TryParse( s, out fResult ) ) {
				return fResult;
			}
			return 1;
		}
	}

	public bool aimAtTarget
	{
		get {
			return GetBool( "aimattarget" );
		}
	}

	public bool aimAtVelocity
	{
		get {
			return GetBool( "aimatvelocity" );
		}
	}

	public float angleOffset
	{
		get {
			return GetFloat( "angleoffset" );
		}
	}
}
