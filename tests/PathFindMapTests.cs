/*
 * Checks PathFindMap's routing between two points on a plane. SetObstacles replaces a shared
 * obstacle list, so each test sets its own before calling AryposFindPath. Every leg of a route is
 * sampled at 19 inner points, none of which may fall inside the box.
 */
namespace GameTests
{
	using System.Collections.Generic;
	using UnityEngine;
	using Xunit;

	public class PathFindMapTests
	{
		[Fact]
		public void RouteGoesAroundAnObstacleAndStraightWhenNothingIsInTheWay()
		{
			PathFindMap.SetObstacles(new List<PathFindMap.Obstacle>());
			List<Vector2> aryPos = PathFindMap.AryposFindPath(new Vector2(0, 0), new Vector2(10, 0));
			// With nothing in the way, the route is just the start and the goal.
			Assert.Equal(2, aryPos.Count);
			Assert.Equal(new Vector2(10, 0), aryPos[aryPos.Count - 1]);

			var obs = new PathFindMap.Obstacle { min = new Vector2(4, -2), max = new Vector2(6, 2) };
			PathFindMap.SetObstacles(new List<PathFindMap.Obstacle> { obs });
			aryPos = PathFindMap.AryposFindPath(new Vector2(0, 0), new Vector2(10, 0));
			Assert.True(aryPos.Count > 2);
			Assert.Equal(new Vector2(10, 0), aryPos[aryPos.Count - 1]);
			for (int i = 1; i < aryPos.Count; i++)
			{
				// no leg of the route passes through the obstacle's inside
				for (int step = 1; step < 20; step++)
				{
					Vector2 pos = Vector2.Lerp(aryPos[i - 1], aryPos[i], step / 20f);
					// The 0.01 margins let a leg run along the box's edge, for example along x =
					// 4, without failing.
					Assert.False(pos.x > 4.01f && pos.x < 5.99f && pos.y > -1.99f && pos.y < 1.99f, "route crosses the obstacle at " + pos);
				}
			}
		}

		[Fact]
		public void RouteGoesAroundAnObstacleNarrowerThanOneUnit()
		{
			// This box is 0.6 wide, so a search on a one-unit grid could step over it.
			var obs = new PathFindMap.Obstacle { min = new Vector2(4.2f, -2), max = new Vector2(4.8f, 2) };
			PathFindMap.SetObstacles(new List<PathFindMap.Obstacle> { obs });
			List<Vector2> aryPos = PathFindMap.AryposFindPath(new Vector2(0, 0), new Vector2(10, 0));
			// A null here would mean no route was found around the thin box.
			Assert.NotNull(aryPos);
			Assert.Equal(new Vector2(10, 0), aryPos[aryPos.Count - 1]);
			for (int i = 1; i < aryPos.Count; i++)
			{
				for (int step = 1; step < 20; step++)
				{
					Vector2 pos = Vector2.Lerp(aryPos[i - 1], aryPos[i], step / 20f);
					Assert.False(pos.x > 4.21f && pos.x < 4.79f && pos.y > -1.99f && pos.y < 1.99f, "route crosses the obstacle at " + pos);
				}
			}
		}
	}
}
