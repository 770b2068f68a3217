/*
 * Sound-test overlay. OnPush creates the sound_test prefab above all other UI, and the flags add
 * hidden world trays and Escape to close. OnPop tells the SoundTester component to close before
 * destroying the object.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;

public class SoundTestState : MenuOverlayState
{
   public SoundTestState() : base(NAME) {
      AddFlags(
         GameStateFlags.HideWorldTrays |
         GameStateFlags.NewControlLegendGroup |
         GameStateFlags.EscapeToClose
      );
   }

   public override void OnPush() {
      m_gobj = PrefabLoader.Create("prefabs/ui/sound_test");
      m_gobj.transform.SetParent(UI.aboveAllParent, false);
   }

   /// <summary>
   /// Gives the created object as the first focus target; returns null before OnPush.
   /// </summary>
   public override UnityEngine.Transform XfmGetFirstInteractable() {
      if (m_gobj == null) {
         return null;
      }
      return m_gobj.transform;
   }

   /// <summary>
   /// Always returns true with volume 0; strMusic keeps whatever value the caller passed in.
   /// </summary>
   public override bool FTryGetMusic(ref string strMusic, ref float gVolMusic) {
      // Keep music silent while testing sounds.
      gVolMusic = 0.0f;
      return true;
   }

   public override void OnPop() {
      m_gobj.GetComponent<SoundTester>().OnClose();
      UnityEngine.Object.Destroy(m_gobj);
   }

   public const string NAME = "soundtest";
   UnityEngine.GameObject m_gobj;
}
