/*
 * Steps an object through damage states, one per accepted hit, and plays destruction effects on
 * the final state. Start loads one sprite per name and shows the first state. It then subscribes
 * OnShoot to a child Shootable and records the child Animator's starting state. Every shot plays
 * the hit sound, but NextState runs only while the animator is back in that recorded state, so
 * hits during another animation do not skip states.
 */
using UnityEngine;

public class Breakable : MonoBehaviour
{
   public string[] stateSpriteNames;
   public Transform spritePositionTransform;
   public GameObject removeAfterLastState;
   public MeshParticle destroyedParticles;
   public string hitSound;
   public string destroyedSound;

   /// <summary>
   /// Parallel to stateSpriteNames; a null or empty name leaves its slot null, which clears the
   /// renderer's sprite when that state is reached.
   /// </summary>
   private Sprite[] m_aSpriteState = null;
   private Animator m_ator;
   private int m_hvStateRest;
   /// <summary>
   /// Starts at -1 so the NextState call in Start moves it to 0 and shows the first sprite.
   /// </summary>
   private int m_iSpriteState = -1;

   // =====================================

   void Start()
      {
      if (stateSpriteNames != null)
         {
         m_aSpriteState = new Sprite[stateSpriteNames.Length];
         for (int i = 0; i < stateSpriteNames.Length; i++)
            {
            string str = stateSpriteNames[i];
            if (!string.IsNullOrEmpty(str))
               {
               m_aSpriteState[i] = SpriteLoader.SpriteCenteredForName(str, -1f);
               }
            }
         NextState();
         }

      Shootable sht = GetComponentInChildren<Shootable>();
      if (sht != null)
         {
         sht.onShoot += OnShoot;
         }

      m_ator = GetComponentInChildren<Animator>();
      if (m_ator != null)
         {
         // Layer 0 state hash at startup, treated as the rest state that OnShoot compares against.
         m_hvStateRest = m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
         }
      }

   // =====================================

   private void NextState()
      {
      if (m_aSpriteState == null || m_iSpriteState >= m_aSpriteState.Length)
         {
         return;
         }
      m_iSpriteState++;

      // Reaching the last index hides removeAfterLastState and fires the destroyed sound and
      // particles; with three sprites, the second accepted hit moves to index 2 and triggers this
      // while still showing sprite 2.
      if (m_iSpriteState >= m_aSpriteState.Length - 1)
         {
         if (removeAfterLastState != null)
            {
            removeAfterLastState.SetActive(false);
            }
         SoundPlayer.instance.PlaySound(destroyedSound);
         if (destroyedParticles != null)
            {
            destroyedParticles.TriggerTimed(0.2f);
            }
         if (m_iSpriteState >= m_aSpriteState.Length)
            {
            return;
            }
         }

      SpriteRenderer spr = GetComponentInChildren<SpriteRenderer>();
      if (spr != null)
         {
         Sprite sprNew = m_aSpriteState[m_iSpriteState];
         spr.sprite = sprNew;
         if (sprNew != null)
            {
            Bounds bnd = sprNew.bounds;
            // Raises the sprite by half its bounds height in local units, e.g. a 40-unit tall
            // sprite is placed 20 units above this object's origin; it is recomputed per state
            // because sprite heights can differ.
            var vecOffset = new Vector3(0f, (bnd.size.y) * 0.5f, 0f);
            var vecTarget = transform.TransformPoint(vecOffset);

            if(spritePositionTransform != null)
            {
                spritePositionTransform.position = vecTarget;
            }
            else
            {
                spr.transform.position = vecTarget;
            }
         }
         }
      }

   // =====================================

   private void OnShoot(Vector3 pos)
      {
      SoundPlayer.instance.PlaySound(hitSound);
      if (m_ator != null)
         {
         int hvState = m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
         if (hvState != m_hvStateRest)
            {
            return;
            }
         }
      NextState();
      }
}
