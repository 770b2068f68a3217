/*
 * Supplies the status-icon table read from the ui_statusicons bucket, one
 * "property,icon,description" entry per line. The array is cached and rebuilt only when
 * ModelManager.loadCount changes.
 */
using System.Collections.Generic;
using System;

// Facade for game data
public class MStatusIcons
{
	public struct IconType
	{
		public string property;
		public string icon;
		public string description;
	}

	private static int s_loadcount = -1;
	private static IconType[] s_aType;

	public static IconType[] GetTypes()
	{
		if( s_aType == null || ModelManager.loadCount != s_loadcount ) {
			Load();
		}
		return s_aType;
	}

	private static void Load()
	{
		// The count is recorded first, so even a missing bucket is not retried until the next data
		// load.
		s_loadcount = ModelManager.loadCount;
		MBucket bkt = ModelManager.GetBucket("ui_statusicons");
		if( bkt == null || bkt.lines == null ) {
			// A missing bucket gives an empty array, never null.
			s_aType = new IconType[0];
			return;
		}
		List<IconType> types = new List<IconType>();
		foreach( string strLine in bkt.lines ) {
			if( string.IsNullOrEmpty(strLine) ) {
				continue;
			}
			string str = strLine.Trim();
			if( string.IsNullOrEmpty(str) ) {
				continue;
			}
			// Fields past the third are ignored and missing fields become null; only the whole
			// line is trimmed, so "poisoned, skull" yields icon " skull", and a description
			// containing a comma is cut at that comma.
			string[] aStr = str.Split( new char[] { ',' } );
			IconType it = new IconType();
			it.property = aStr[0];
			it.icon = aStr.Length > 1 ? aStr[1] : null;
			it.description = aStr.Length > 2 ? aStr[2] : null;
			types.Add(it);
		}
		s_aType = types.ToArray();
	}
}
