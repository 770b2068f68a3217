/*
 * Resolves sprite names to SpriteInfo records carrying optional pivot and scale overrides read
 * from the data_sprites bucket. The table is rebuilt whenever ModelManager.loadCount changes. A
 * name with no entry returns a record holding only that name, with flags None. Callers check flags
 * to tell which of the pivot and scale fields were set.
 */
using System.Collections.Generic;

public static class MSprites
{
	[System.Flags] public enum SpriteInfoFlags
	{
		None		= 0,
		PivotX		= 0x0001,
		PivotY		= 0x0002,
		Scale		= 0x0004,
	}

	public struct SpriteInfo
	{
		public string strSprite;
		public SpriteInfoFlags flags;
		public int xPivot;
		public int yPivot;
		public float scale;
	}


	public const string SPRITE_INFO_BUCKET = "data_sprites";
	private static int s_loadcount = 0;

	private static Dictionary<string,SpriteInfo> s_mpStrSpinfo = new Dictionary<string,SpriteInfo>();

	public static SpriteInfo SpinfoGet( string strName )
	{
		if( s_loadcount != ModelManager.loadCount ) {
			s_loadcount = ModelManager.loadCount;
			Load();
		}
		SpriteInfo spinfo;
		if( s_mpStrSpinfo.TryGetValue( strName, out spinfo ) ) {
			return spinfo;
		}
		return new SpriteInfo() { strSprite=strName };
	}

	private static void Load()
	{
		s_mpStrSpinfo.Clear();

		MBucket bkt = ModelManager.GetBucket( SPRITE_INFO_BUCKET );
		if( bkt == null ) {
			return;
		}
		var aStrKeys = bkt.GetDataKeys();
		foreach( speedstr strKey in aStrKeys ) {
			string str = bkt.GetString( strKey );
			if( string.IsNullOrEmpty(str) ) {
				continue;
			}
			// The value splits on commas into sprite, x pivot, y pivot and scale; each field that
			// is present sets its flag, and the pivots are evaluated as expressions.
			string[] aStr = str.Split( new char[] { ',' } );
			if( aStr.Length == 0 ) {
				continue;
			}

			// The sprite field passes through Madlib.Str rather than being stored verbatim.
			SpriteInfo spinfo = new SpriteInfo() { strSprite=Madlib.Str(aStr[0]) };
			if( aStr.Length > 1 ) {
				spinfo.xPivot = MExpression.Evaluate( aStr[1] );
				spinfo.flags |= SpriteInfoFlags.PivotX;
			}
			if( aStr.Length > 2 ) {
				spinfo.yPivot = MExpression.Evaluate( aStr[2] );
				spinfo.flags |= SpriteInfoFlags.PivotY;
			}
			if( aStr.Length > 3 ) {
				// Scale is tried as a plain number first and falls back to expression evaluation
				// only when that parse fails.
				if( !float.TryParse( aStr[3], out spinfo.scale ) ) {
					spinfo.scale = MExpression.Evaluate( aStr[3] );
				}
				spinfo.flags |= SpriteInfoFlags.Scale;
			}

			// Entries are keyed by the bucket's data key, not by the sprite field.
			s_mpStrSpinfo[ strKey ] = spinfo;
		}
	}
}
