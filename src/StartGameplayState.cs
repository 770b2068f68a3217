/// <summary>
/// Calls SWOLE.instance.StartGameplay with the stored load string on every update; this class never
/// pops itself.
/// </summary>
public class StartGameplayState : GameState
{
   public StartGameplayState(string strLoad) : base(NAME, GameStateFlags.Default) {
      m_strGame = strLoad;
   }

   public override void OnUpdate() {
      SWOLE.instance.StartGameplay(m_strGame);
   }

   public const string NAME = "start_gameplay";
   string m_strGame;
}
