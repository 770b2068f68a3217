/*
 * Maps slot names to description text read from the "itemtypes" bucket. The table is rebuilt
 * whenever ModelManager.loadCount changes, and unknown slots return null.
 */
using System.Collections.Generic;

public class MSlotDescription
{
	private static Dictionary<string,string> s_mpSlotDesc;
	/// <summary>
	/// Starting at -1 makes the first call build the table unless loadCount is also -1.
	/// </summary>
	private static int s_cLoad = -1;

	public static string StrDescribeSlot( string strSlot )
	{
		Refresh();
		if( s_mpSlotDesc == null ) {
			return null;
		}
		string str;
		if( s_mpSlotDesc.TryGetValue( strSlot, out str ) ) {
			return str;
		}
		return null;
	}

	private static void Refresh()
	{
		if( ModelManager.loadCount == s_cLoad ) {
			return;
		}
		s_cLoad = ModelManager.loadCount;
		// The table is replaced before the bucket is checked, so with no bucket lookups return
		// null rather than old text.
		s_mpSlotDesc = new Dictionary<string, string>();

		MBucket bkt = ModelManager.GetBucket( "itemtypes" );
		if( bkt == null || bkt.lines == null || bkt.lines.Count == 0 ) {
			// No descriptions defined, so leave it for the caller to handle
			return;
		}

		int c = bkt.lines.Count;
		for( int i = 0 ; i < c ; i++ ) {
			string str = bkt.lines[i];
			// The line splits at its first comma, so "head,Worn on the head, usually" gives key
			// "head" and keeps the rest intact; lines with no comma, or ending in one, are
			// skipped.
			int ich = str.IndexOf(',');
			if( ich >= 0 && ich < str.Length-1 ) {
				s_mpSlotDesc[ str.Substring(0,ich) ] = str.Substring(ich+1);
			}
		}
	}
}
