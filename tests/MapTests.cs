namespace GameTests
{
	using System.Collections.Generic;
	using UnityEngine;
	using Xunit;

	// The world map (bucket map_world: start, field and town, an obstacle between start and
	// field), opened in a new game with the map key.
	public class MapTests
	{
		const int MAX_FRAMES = 1200;
		// the obstacle of map_world in the map's own space (y up)
		static readonly Rect s_rectObstacle = Rect.MinMaxRect(250, -180, 350, -20);

		static MapState OpenMap()
		{
			// the top bar takes keys once the area has faded in
			for (int n = 0; n < MAX_FRAMES && FadeState.isFading; n++)
				StandIn.Frame();
			GameRunner.Frames(2);
			GameRunner.Press(KeyCode.M);
			for (int n = 0; n < MAX_FRAMES && !GameStateMachine.IsState(MapState.NAME); n++)
				StandIn.Frame();
			GameRunner.Frames(2);
			return (MapState)GameStateMachine.GetState(MapState.NAME);
		}

		static MapIcon Icon(MapState state, string strId)
		{
			foreach (MapIcon micon in state.map.GetComponentsInChildren<MapIcon>())
			{
				if (micon.id == strId)
					return micon;
			}
			return null;
		}

		// Opens the map, clicks the place's icon with the generator seeded, and runs frames until
		// gameplay alone is left with the area loaded; gives where the marker was on each frame.
		static List<Vector2> Trip(string strId, int nSeed)
		{
			MapState state = OpenMap();
			Random.InitState(nSeed);
			UnityEngine.EventSystems.StandIn.Click(Icon(state, strId).gameObject);
			var rgpos = new List<Vector2>();
			for (int n = 0; n < MAX_FRAMES && (GameStateMachine.StrStack() != GameplayState.NAME || Waa.instance.isLoadingOrGoingToLoad); n++)
			{
				if (state.map != null)
					rgpos.Add(state.map.homeIndicator.localPosition);
				StandIn.Frame();
			}
			Assert.Equal(GameplayState.NAME, GameStateMachine.StrStack());
			return rgpos;
		}

		[Fact]
		public void MapKeyShowsThePlacesAndClosingReturnsToTheArea()
		{
			GameRunner.NewGame();
			MapState state = OpenMap();

			Assert.Equal("gameplay,map", GameStateMachine.StrStack());
			foreach (string strId in new[] { "start", "field", "town" })
				Assert.True(Icon(state, strId).gameObject.activeInHierarchy, strId);
			Assert.Equal(new Vector3(500, -100, 0), Icon(state, "field").transform.localPosition);

			GameRunner.Press(KeyCode.M);
			GameRunner.Frames(30);
			Assert.Equal(GameplayState.NAME, GameStateMachine.StrStack());
			Assert.Equal("aaa_start", Waa.instance.waaid);
			Assert.False(Waa.instance.isLoadingOrGoingToLoad);
		}

		[Fact]
		public void TravellingToAPlaceEndsInItsArea()
		{
			GameRunner.NewGame();
			List<Vector2> rgpos = Trip("field", 0);

			Assert.Equal("field", Waa.instance.waaid);
			Assert.Equal("field", MPlayer.instance.location);
			// the marker walked there over many frames
			Assert.True(rgpos.Count > 100);
			Assert.Equal(new Vector2(500, -100), rgpos[rgpos.Count - 1]);
		}

		[Fact]
		public void RouteGoesAroundTheObstacle()
		{
			GameRunner.NewGame();
			List<Vector2> rgpos = Trip("field", 0);

			Assert.Equal("field", Waa.instance.waaid);
			// start and field face each other across the obstacle; the marker passes it without
			// entering it
			Assert.True(rgpos[0].x < s_rectObstacle.xMin);
			Assert.True(rgpos[rgpos.Count - 1].x > s_rectObstacle.xMax);
			foreach (Vector2 pos in rgpos)
				Assert.False(s_rectObstacle.Contains(pos), "marker in the obstacle at " + pos);
		}

		[Fact]
		public void RandomEncounterStopsTheJourney()
		{
			GameRunner.NewGame();
			// world_randomencounter stops one trip in four; trips with other seeds reach the field
			// and come back
			for (int nSeed = 0; nSeed < 20; nSeed++)
			{
				List<Vector2> rgpos = Trip("field", nSeed);
				if (Waa.instance.waaid == "aaa_start")
				{
					// the marker turned back partway to the start icon, and the journey ended where
					// it began
					float xFar = 0;
					foreach (Vector2 pos in rgpos)
						xFar = Mathf.Max(xFar, pos.x);
					Assert.True(xFar < 500);
					Assert.Equal(new Vector2(100, -100), rgpos[rgpos.Count - 1]);
					Assert.Equal("aaa_start", MPlayer.instance.location);
					return;
				}
				Assert.Equal("field", Waa.instance.waaid);
				Trip("start", nSeed);
			}
			Assert.Fail("no encounter in 20 trips");
		}

		[Fact]
		public void BusStopKeyRunsTheBusStopScript()
		{
			GameRunner.NewGame();
			OpenMap();
			GameRunner.Press(KeyCode.B);
			for (int n = 0; n < MAX_FRAMES && (GameStateMachine.StrStack() != GameplayState.NAME || Waa.instance.isLoadingOrGoingToLoad); n++)
				StandIn.Frame();

			Assert.Equal(GameplayState.NAME, GameStateMachine.StrStack());
			Assert.Equal("town", Waa.instance.waaid);
		}
	}
}
