/*
 * Offsets the camera from its start position by its own CameraShake's offset each LateUpdate,
 * holding still whenever the world clock has not advanced.
 */
using UnityEngine;


public class CameraCombat : MonoBehaviour
{
   private CameraShake m_camshake = new CameraShake();

   private Vector3 m_posBase;

   void Start()
      {
      m_posBase = transform.position;
      }

   // =====================================

   void LateUpdate()
      {
      if (ClockState.Dt(Clock.World) <= 0f)
         {
         return;
         }
      transform.position = m_posBase + m_camshake.DposUpdateShake();
      }
}
