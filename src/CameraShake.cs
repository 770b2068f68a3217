/*
 * Produces a decaying, oscillating camera offset: Shake picks a direction and an end time, and
 * DposUpdateShake, called each frame, derives the offset from the world time still remaining.
 */
using UnityEngine;

public class CameraShake
{
   /// <summary>
   /// Set by every constructor, so it refers to the most recently created instance.
   /// </summary>
   static public CameraShake instance {get; private set;}

   public const float defaultShakeScale = 20.0f;
   public const float defaultShakeDuration = 0.5f;
   public const float defaultShakeFrequency = 8.0f;

   Vector2 m_vecShake = Vector2.zero;
   double m_tEndShake;
   float m_gScaleShakePerS;

   public CameraShake()
      {
      instance = this;
      }

   public void Shake(float gScale, float dT, ShakeStyle shakes)
      {
      // Durations under 0.03 s are ignored, which also keeps the division below away from zero.
      if (dT < 0.03f)
         {
         return;
         }
      switch (shakes)
         {
         case ShakeStyle.Anywhere:
            float rad = Random.Range(-Mathf.PI, Mathf.PI);
            m_vecShake = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            break;
         case ShakeStyle.Horizontal:
            m_vecShake = Vector2.right;
            break;
         case ShakeStyle.Vertical:
            m_vecShake = Vector2.up;
            break;
         }
      // Amplitude shrinks linearly with remaining time: gScale 20 over 0.5 s stores 40, so with
      // 0.25 s left the amplitude is 10.
      m_gScaleShakePerS = gScale / dT;
      m_tEndShake = Clock.World.T() + dT;
      }

   public Vector3 DposUpdateShake()
      {
      double t = Clock.World.T();
      if (t < m_tEndShake)
         {
         float dTimeRemain = (float)(m_tEndShake - t);
         float gScale = m_gScaleShakePerS * dTimeRemain;
         // Oscillates at defaultShakeFrequency cycles per second of remaining time.
         float rad = dTimeRemain * defaultShakeFrequency * Mathf.PI * 2f;
         return m_vecShake * gScale * Mathf.Sin(rad);
         }
      return Vector3.zero;
      }
}
