/*
 * Covers a load with a fade and optional tips. OnPush shows tips if asked, picks the UI or world
 * fader from FadeState and fades with the given pattern. OnUpdate keeps the state alive while Waa
 * is loading or about to load, or while tips are still active. OnPop fades back with the unfade
 * pattern, hides tips and releases any world pause this state took.
 */
using UnityEngine;

public class LoadingScreenState : GameState
{
   public LoadingScreenState(bool fFadeUI, bool fShowTip, string strFadePattern, string strUnfadePattern)
      : base(NAME, GameStateFlags.None)
   {
      m_fFadeUI = fFadeUI;
      m_fShowTip = fShowTip;
      m_strFadePattern = strFadePattern;
      m_strUnfadePattern = strUnfadePattern;
   }

   public override void OnPush() {
      if (m_fShowTip) {
         LoadingScreenTips.Show();
      }

      if (m_fFadeUI) {
         m_fader = FadeState.instance.uiFader;
      } else {
         m_fader = FadeState.instance.worldFader;
      }

      if (m_fader != null) {
         m_fader.PushWithPattern(m_strFadePattern);
      }
   }

   public override void OnUpdate() {
      // The world clock is paused at most once, only when tips are shown and the fade has fully
      // covered the screen; m_fPausedWorld lets OnPop release exactly that one pause.
      if (m_fShowTip && !m_fPausedWorld && isFaded) {
         m_fPausedWorld = true;
         Clock.World.PushPause();
      }

      // The state pops only when Waa is not loading and tips are no longer active, checked in that
      // order each update.
      if (Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad) {
         return;
      }

      if (LoadingScreenTips.isActive) {
         return;
      }

      PopSelf();
   }

   public override void OnPop() {
      if (!isFaded) {
         using (Lc.LcStack()) {
         }
      }

      if (m_fader != null) {
         m_fader.PopWithPattern(m_strUnfadePattern);
      }

      LoadingScreenTips.Hide();

      if (m_fPausedWorld) {
         Clock.World.PopPause();
      }
   }

   /// <summary>
   /// With no fader the screen counts as faded, so the tip-time world pause can still be taken.
   /// </summary>
   public bool isFaded {
      get {
         if (m_fader == null) {
            return true;
         }
         return m_fader.isOn;
      }
   }

   public const string NAME = "loading_screen";
   bool m_fFadeUI;
   bool m_fShowTip;
   string m_strFadePattern;
   string m_strUnfadePattern;

   Fader m_fader;
   bool m_fPausedWorld;
}
