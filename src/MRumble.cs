/*
 * Builds two lookup tables from data buckets when the singleton instance is first created. One
 * table holds named rumble definitions, and the other maps sound names to rumbles. Lines split on
 * commas or colons into name, rumble and scale. Init runs only from the constructor, so the tables
 * are filled once, for the data loaded at that moment.
 */
using System.Collections.Generic;

public class MRumble
{
	public const string RUMBLE_BUCKET = "data_rumble_definitions";
	public const string RUMBLE_MAPPING_BUCKET = "data_rumble_assignments";

	public struct RumbleMapping
	{
		public string rumble;
		public float scale;

		/// <summary>
		/// No rumble, with a neutral scale of 1.
		/// </summary>
		public static RumbleMapping None = new RumbleMapping() { rumble=null, scale=1 };
	}

	private static MRumble s_rumble;

	public static MRumble instance
	{
		get {
			if( s_rumble == null ) {
				s_rumble = new MRumble();
			}
			return s_rumble;
		}
	}

	public static Dictionary<string,RumbleMapping> rumbleMap
	{
		get {
			return instance.m_mpStrRumble;
		}
	}

	public static Dictionary<string,RumbleMapping> soundMap
	{
		get {
			return instance.m_mpStrSoundRumble;
		}
	}

	private Dictionary<string,RumbleMapping> m_mpStrRumble = new Dictionary<string,RumbleMapping>();
	private Dictionary<string,RumbleMapping> m_mpStrSoundRumble = new Dictionary<string,RumbleMapping>();

	private MRumble()
	{
		Init();
	}

	private void Init()
	{
		MBucket bktRumble = ModelManager.GetBucket( RUMBLE_BUCKET );
		if( bktRumble == null ) {
			return;
		}
		MBucket bktMapping = ModelManager.GetBucket( RUMBLE_MAPPING_BUCKET );
		// If either bucket is missing, both tables stay empty.
		if( bktMapping == null ) {
			return;
		}
		m_mpStrRumble.Clear();
		m_mpStrSoundRumble.Clear();

		RumbleMapping rm = new RumbleMapping();
		foreach( string strLine in bktRumble.lines ) {
			string[] aStr = strLine.Split( new char[] { ',', ':' } );
			string strName = aStr[0].Trim();
			if( string.IsNullOrEmpty(strName) ) {
				continue;
			}
			// A line holding only a name maps to a rumble of the same name; "hit" gives rumble
			// "hit" at scale 1, and "hit, heavy, 0.5" gives rumble "heavy" at 0.5.
			rm.rumble = aStr.Length < 2 ? strName : aStr[1].Trim();
			if( string.IsNullOrEmpty(rm.rumble) ) {
				continue;
			}
			rm.scale = 1;
			if( aStr.Length >= 3 ) {
				// TryParse writes 0 on failure, so an unparsable third field yields scale 0 here.
				float.TryParse( aStr[2].Trim(), out rm.scale );
			}
			// A later line with the same name overwrites the earlier entry.
			m_mpStrRumble[ strName ] = rm;
		}

		foreach( string strLine in bktMapping.lines ) {
			string[] aStr = strLine.Split( new char[] { ',', ':' } );
			string strSound = aStr[0].Trim();
			if( string.IsNullOrEmpty(strSound) ) {
				continue;
			}
			string strRumble = aStr.Length > 1 ? aStr[1].Trim() : strSound;
			if( string.IsNullOrEmpty(strRumble) ) {
				continue;
			}
			RumbleMapping mapping;
			// An assignment naming an unknown rumble uses that name with scale 1; a known name
			// copies the definition's rumble and scale.
			if( !m_mpStrRumble.TryGetValue( strRumble, out mapping ) ) {
				mapping.rumble = strRumble;
				mapping.scale = 1;
			}
			float scale = 1;
			// A valid third field overrides the scale, and an unparsable one leaves it unchanged;
			// definition "hit, heavy, 0.5" with assignment "sword: hit, 2" gives sword mapped to
			// heavy at 2.
			if( aStr.Length > 2 && float.TryParse( aStr[2].Trim(), out scale ) ) {
				mapping.scale = scale;
			}
			m_mpStrSoundRumble[ strSound ] = mapping;
		}
	}
}
