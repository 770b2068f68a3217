// Stand-in for Rewired's ReInput: always ready, with one player and the one keyboard and mouse.
namespace Rewired
{
	public static class ReInput
	{
		public sealed class PlayerHelper
		{
			// Player 0 is the only player.
			public Player GetPlayer(int playerId)
			{
				return playerId == 0 ? s_player : null;
			}
		}

		public sealed class ControllerHelper
		{
			public Mouse Mouse
			{
				get { return s_mouse; }
			}
		}

		internal static readonly Keyboard s_keyboard = new Keyboard();
		internal static readonly Mouse s_mouse = new Mouse();
		static readonly Player s_player = new Player();
		static readonly PlayerHelper s_players = new PlayerHelper();
		static readonly ControllerHelper s_controllers = new ControllerHelper();

		public static bool isReady
		{
			get { return true; }
		}

		public static PlayerHelper players
		{
			get { return s_players; }
		}

		public static ControllerHelper controllers
		{
			get { return s_controllers; }
		}
	}
}
