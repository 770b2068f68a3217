/*
 * Loads and caches named ripple definitions, each a list of rings, from game-data buckets.
 * RippleFind serves results from a static cache keyed by name, and clears that cache whenever
 * ModelManager.loadCount differs from the count it last saw. On a cache miss it parses the
 * bucket's "key: value" lines. A "delay" line starts a new ring, while speed, width and lifetime
 * lines edit the most recent ring, creating a default ring first if none exists.
 */
using System.Collections.Generic;
using System;

public class MRipple
{
	private static int s_loadcount = 0;

	public struct Ring
	{
		public float delay;
		public float speed;
		public float width;
		public float lifetime;
	}

	public List<Ring> rings = new List<Ring>();

	private MRipple() {}

	private void AddRing()
	{
		// These defaults remain for any field that no line sets.
		Ring ring = new Ring() { delay=0, speed=100, width=20, lifetime=1 };
		rings.Add(ring);
	}

	private void SetDelay( float dT )
	{
		if( rings.Count == 0 ) {
			AddRing();
		}
		// Ring is a struct, so assigning a field through the list indexer would not change the
		// stored ring; the copy is changed and stored back.
		Ring ring = rings[rings.Count-1];
		ring.delay = dT;
		rings[rings.Count-1] = ring;
	}

	private void SetSpeed( float sv )
	{
		if( rings.Count == 0 ) {
			AddRing();
		}
		Ring ring = rings[rings.Count-1];
		ring.speed = sv;
		rings[rings.Count-1] = ring;
	}

	private void SetWidth( float s )
	{
		if( rings.Count == 0 ) {
			AddRing();
		}
		Ring ring = rings[rings.Count-1];
		ring.width = s;
		rings[rings.Count-1] = ring;
	}

	private void SetLifetime( float dT )
	{
		if( rings.Count == 0 ) {
			AddRing();
		}
		Ring ring = rings[rings.Count-1];
		ring.lifetime = dT;
		rings[rings.Count-1] = ring;
	}

	private static Dictionary<string,MRipple> s_mpStrRipple = new Dictionary<string,MRipple>();

	public static MRipple RippleFind( string strName )
	{
		// Dump loaded ripples after the game data has been reloaded
		if( s_loadcount != ModelManager.loadCount ) {
			s_loadcount = ModelManager.loadCount;
			s_mpStrRipple.Clear();
		}
		MRipple ripple;
		if( s_mpStrRipple.TryGetValue(strName,out ripple) ) {
			return ripple;
		}
		MBucket bkt = ModelManager.GetBucket( strName );
		if( bkt == null ) {
			// A missing bucket, or one with null lines, returns null without caching, so the
			// lookup is repeated on later calls.
			return null;
		}
		List<string> lines = bkt.lines;
		if( lines == null ) {
			return null;
		}

		ripple = new MRipple();
		// The ripple is cached before its lines are parsed.
		s_mpStrRipple[ strName ] = ripple;

		for( int i = 0; i < lines.Count; i++ ) {
			// A line that does not split into exactly two parts on ':' is ignored, including a
			// line with a second colon.
			string[] aStr = lines[i].Split( new char[] { ':' } );
			if( aStr.Length == 2 ) {
				string str = aStr[0].Trim().ToLower();
				switch( str ) {
				case "delay":
					{
						ripple.AddRing();
						float dT;
						// The parse result is not checked; TryParse yields 0 on failure, so an
						// unparsable delay still adds a ring with delay 0.
						float.TryParse( aStr[1], out dT );
						ripple.SetDelay( dT );
					}
					// Example: "speed: 50", "delay: 0.2", "width: 5" give two rings, (delay 0,
					// speed 50, width 20, lifetime 1) and (delay 0.2, speed 100, width 5, lifetime
					// 1).
					break;
				case "speed":
					{
						float sv;
						if( float.TryParse( aStr[1], out sv ) ) {
							ripple.SetSpeed( sv );
						}
					}
					break;
				case "width":
					{
						float s;
						if( float.TryParse( aStr[1], out s ) ) {
							ripple.SetWidth( s );
						}
					}
					break;
				case "lifetime":
					{
						float dT;
						if( float.TryParse( aStr[1], out dT ) ) {
							ripple.SetLifetime( dT );
						}
					}
					break;
				}

			}
		}
		return ripple;
	}
}
