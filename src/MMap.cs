/*
 * Parses a map definition from a named bucket into a background setup, obstacles and a list of
 * nodes, then answers node lookups. Each line is "command: args". The commands background, rotate,
 * travelwaa, travelmusic, replace, icon_obstacles and obstacle set map-wide properties, and any
 * other command name becomes a node whose id is that name. Expression arguments are evaluated once
 * while parsing, except replacement conditions, which StrBackground evaluates on each call.
 */
using System.Collections.Generic;
using System;
using UnityEngine;


//////////////////////////////////////////////////////////////////////////
//
// Map
//
//////////////////////////////////////////////////////////////////////////
public class MMap
{
	public struct Node
	{
		public string	id;		// id of this node
		public int		x;		// position of this node on the map
		public int		y;		// position of this node on the map
		public string	waaid;	// waa id that should show here
		public string	icon;	// icon that should show here
		public string	text;	// text that should show here, either raw text or lookup id
		public string	region;	// global region that should light up
		public bool		isMovable; // true if this is loc/char with negative coords
		/// <summary>
		/// Returned by NodeForLocation when no node matches; its id is null, which tells it apart
		/// from a parsed node.
		/// </summary>
		public static Node Nil;

		static Node() {
			Nil.id = null;
			Nil.x = 0;
			Nil.y = 0;
			Nil.waaid = null;
			Nil.icon = null;
			Nil.text = null;
			Nil.region = null;
			Nil.isMovable = false;
		}
	}

	/// <summary>
	/// Returns null when no bucket has this id; otherwise each call parses the bucket into a new
	/// MMap.
	/// </summary>
	public static MMap MapFind(string strId)
	{
		MBucket bucket = ModelManager.GetBucket(strId);
		if ( bucket == null )
			return null;
		return new MMap(bucket);
	}

	private MMap(MBucket bucket)
	{
		this.id = bucket.id;
		this.nodes = new List<Node>();
		this.obstacles = new List<Obstacle>();
		this.makeIconObstacles = true;

		speedstr[] aryStrs0 = new speedstr[0];

		for ( int i = 0 ; i < bucket.lines.Count ; i++ )
		{
			// error checking
			speedstr s = bucket.lines[i];
			if ( string.IsNullOrEmpty(s) )
				continue;
			s = s.Trim();
			if ( string.IsNullOrEmpty(s) )
				continue;

			int colon = s.IndexOf(':');
			speedstr strCmd;
			speedstr[] aryArgs;
			// A line with no colon, or one starting with a colon, is a bare command with no
			// arguments. A line whose arguments fail to split is dropped.
			if (colon <= 0)
			{
				strCmd = s;
				aryArgs = aryStrs0;
			}
			else if (!Arguments.FTrySplitArgs(s.Substring(colon+1).Trim(), out aryArgs, ArgumentsStyle.Deluxe))
			{
				continue;
			}
			else
			{
				strCmd = s.Substring(0, colon).Trim();
			}

			if ( strCmd == "background" )
			{
				this.background = aryArgs[0].Trim();
				// One argument gives a fixed background of size 1x1. Three give a scrolling one
				// whose width and height are the evaluated second and third arguments. Any other
				// count falls back to fixed.
				if ( aryArgs.Length == 1 ) {
					this.isScrolling = false;
					this.width = 1;
					this.height = 1;
				}
				else if ( aryArgs.Length == 3 ) {
					this.isScrolling = true;
					width = MExpression.Evaluate(aryArgs[1]);
					height = MExpression.Evaluate(aryArgs[2]);
				}
				else {
					this.isScrolling = false;
					this.width = 1;
					this.height = 1;
				}
			} else if ( strCmd == "rotate" ) {
				float angleBackground;
				MData.FTryParseFloat(aryArgs[0], out angleBackground);
				this.backgroundAngle = angleBackground;
				// Example: "rotate: 90, 0, -10, 10, 7" gives angle 90, icons not rotated with the
				// background, icon angles from -10 to 10 and seed 7. With only three arguments the
				// range collapses to that single angle.
				this.rotateIconsWithBackground = aryArgs.Length > 1 ? MExpression.Evaluate(aryArgs[1]) != 0 : true;
				if (aryArgs.Length > 3) {
					float angleMin;
					MData.FTryParseFloat(aryArgs[2], out angleMin);
					float angleMax;
					MData.FTryParseFloat(aryArgs[3], out angleMax);
					this.iconAngleRange = new Vector2(angleMin, angleMax);
				}
				else if (aryArgs.Length > 2) {
					float angle;
					MData.FTryParseFloat(aryArgs[2], out angle);
					this.iconAngleRange = new Vector2(angle, angle);
				}
				if (aryArgs.Length > 4) {
					int seed;
					MData.FTryParseInt(aryArgs[4], out seed);
					this.iconAngleSeed = seed;
				}

			} else if ( strCmd == "travelwaa" ) {
				
				this.waaidTravel = aryArgs[0].Trim();

			} else if ( strCmd == "travelmusic" ) {

				this.musicTravel = aryArgs[0].Trim();
				if ( aryArgs.Length > 1 ) {
					int volume;
					MData.FTryParseInt(aryArgs[1], out volume);
					// Volume is a percentage, so "travelmusic: song, 50" gives 0.5. Without it,
					// volume is 1.
					this.musicVolume = volume * .01f;
				}
				else
					this.musicVolume = 1.0f;

			} else if (strCmd == "replace") {
				// Needs the original sprite, a condition expression and the replacement sprite.
				// Lines with fewer arguments are ignored.
				if (aryArgs.Length == 3 || aryArgs.Length >= 3) {
					BackgroundReplacement replacement;
					replacement.spriteOrig = aryArgs[0].Trim();
					replacement.expr = aryArgs[1];
					replacement.spriteReplace = aryArgs[2].Trim();
					m_aryBgrep.Add(replacement);
				}
			} else if ( strCmd == "icon_obstacles" ) {

				bool fEnable = true;
				if ( aryArgs.Length > 0 )
					fEnable = MExpression.Evaluate(aryArgs[0]) != 0;
				this.makeIconObstacles = fEnable;

			} else if ( strCmd == "obstacle" ) {
				if(aryArgs.Length == 4 || aryArgs.Length >= 4) {
					Obstacle thisObstacle;
					thisObstacle.xMin = MExpression.Evaluate(aryArgs[0]);
					thisObstacle.yMin = MExpression.Evaluate(aryArgs[1]);
					thisObstacle.xMax = MExpression.Evaluate(aryArgs[2]);
					thisObstacle.yMax = MExpression.Evaluate(aryArgs[3]);

					// Corners may be given in any order: "obstacle: 10, 5, 2, 8" is stored as x
					// 2..10, y 5..8.
					if ( thisObstacle.xMin > thisObstacle.xMax ) {
						int temp = thisObstacle.xMin;
						thisObstacle.xMin = thisObstacle.xMax;
						thisObstacle.xMax = temp;
					}

					if ( thisObstacle.yMin > thisObstacle.yMax ) {
						int temp = thisObstacle.yMin;
						thisObstacle.yMin = thisObstacle.yMax;
						thisObstacle.yMax = temp;
					}

					obstacles.Add(thisObstacle);
				}
			} else {
				// Missing coordinates default to 0 and missing strings to null. "inn: -1, -1"
				// gives a movable node, since both coordinates are negative.
				int cAryStr = aryArgs.Length;
				Node node;
				node.id = strCmd;
				node.x = (cAryStr > 0 ? MExpression.Evaluate(aryArgs[0]) : 0);
				node.y = (cAryStr > 1 ? MExpression.Evaluate(aryArgs[1]) : 0);
				node.waaid = (cAryStr > 2 ? (string)aryArgs[2] : null);
				node.icon = (cAryStr > 3 ? (string)aryArgs[3] : null);
				node.text = (cAryStr > 4 ? (string)aryArgs[4] : null);
				node.region = (cAryStr > 5 ? (string)aryArgs[5] : null);
				node.isMovable = node.x < 0 && node.y < 0;
				this.nodes.Add(node);
			}
		}
	}

	// Properties
	public string id { get; private set; }
	public string background { get; private set; }
	public bool makeIconObstacles { get; private set; }
	private List<BackgroundReplacement> m_aryBgrep = new List<BackgroundReplacement>();
	/// <summary>
	/// Sprite names are 1-based: index 0 of background "sky" gives "sky1". Every replacement for
	/// that name whose condition is nonzero at call time overrides it, and the last such entry in
	/// file order wins.
	/// </summary>
	public string StrBackground(int iStr)
	{
		string strIn = background + (1+iStr).ToString();
		string strOut = null;
		for ( int i = 0 ; i < m_aryBgrep.Count ; i++ )
			if ( m_aryBgrep[i].spriteOrig == strIn && MExpression.Evaluate(m_aryBgrep[i].expr) != 0 )
				strOut = m_aryBgrep[i].spriteReplace;
		return strOut != null ? strOut : strIn;
	}

	public float backgroundAngle { get; private set; }
	public bool rotateIconsWithBackground { get; private set; }
	public Vector2 iconAngleRange { get; private set; }
	public int iconAngleSeed { get; private set; }
	public List<Node> nodes { get; private set; }
	// Scrolling backgrounds
	public bool isScrolling { get; private set; }
	public int width { get; private set; }
	public int height { get; private set; }
	// Travel WAA
	public string waaidTravel { get; private set; }
	public string musicTravel { get; private set; }
	public float musicVolume { get; private set; }
	// Obstacles
	public List<Obstacle> obstacles { get; private set; }
	public struct Obstacle {
		public int xMin;
		public int yMin;
		public int xMax;
		public int yMax;
	}
	private struct BackgroundReplacement {
		public string spriteOrig;
		public string expr;
		public string spriteReplace;
	}

	// Utility methods
	public string NodeIdFromWaaid(string waaid)
	{
		// Returns the id of the first matching node in list order. A null waaid matches nodes
		// declared with fewer than three arguments.
		foreach (Node node in nodes)
		{
			if (node.waaid == waaid)
				return node.id;
		}
		return null;
	}

	public Node NodeForLocation( string strLocation )
	{
		foreach (Node node in nodes)
		{
			if (node.id == strLocation)
				return node;
		}
		return Node.Nil;
	}

}
