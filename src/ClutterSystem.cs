/*
 * Scatters decorative sprites over the ground beyond the visible left and right edges, optionally
 * with PathMesh obstacle boxes. Repopulate does all the work. It destroys the previous children,
 * reseeds m_rando from seed and picks edges from the camera table or Waa. It then places up to
 * count sprites, rejecting any that overlap earlier ones or that Waa reports as intersecting.
 * Other code reads the boxes through FGetMm, and the final calls refresh depth sorting and
 * PathMesh.
 */
using UnityEngine;
using System.Collections.Generic;

public class ClutterSystem : MonoBehaviour
   {
   public struct CamInfo
      {
      public float tilt;
      public float depth;
      public float dX;
      }
   /// <summary>
   /// Lookup keyed by camera tilt and horizon depth; the matching dX widens the populated range
   /// beyond Waa's edges.
   /// </summary>
   static CamInfo[] s_aCami = new CamInfo[]
   	{
   	new CamInfo{tilt = 0.0f, depth = 192.0f, dX =  662.0056f},
   	new CamInfo{tilt = 0.0f, depth = 384.0f, dX =  554.2620f},
   	new CamInfo{tilt = 12.0f, depth = 015.0f, dX = 385.8955f},
   	new CamInfo{tilt = 12.0f, depth = 048.0f, dX = 404.8169f},
   	new CamInfo{tilt = 12.0f, depth = 096.0f, dX = 425.6345f},
   	new CamInfo{tilt = 12.0f, depth = 135.0f, dX = 442.5488f},
   	new CamInfo{tilt = 12.0f, depth = 150.0f, dX = 449.0543f},
   	new CamInfo{tilt = 12.0f, depth = 192.0f, dX = 462.6605f},
   	new CamInfo{tilt = 12.0f, depth = 288.0f, dX = 508.9050f},
   	new CamInfo{tilt = 12.0f, depth = 384.0f, dX = 550.5402f},
   	new CamInfo{tilt = 12.0f, depth = 450.0f, dX = 579.1644f},
   	new CamInfo{tilt = 12.0f, depth = 576.0f, dX = 633.8107f},
   	new CamInfo{tilt = 12.0f, depth = 768.0f, dX = 717.0811f},
   	new CamInfo{tilt = 12.0f, depth = 960.0f, dX = 800.3516f},
   	new CamInfo{tilt = 12.0f, depth = 1152.0f, dX = 883.6219f},
   	new CamInfo{tilt = 12.0f, depth = 1536.0f, dX = 1059.381f},
   	new CamInfo{tilt = 20.0f, depth = 384.0f, dX = 415.2451f},
   	new CamInfo{tilt = 42.00001f, depth = 384.0f, dX = 478.1906f},
   	new CamInfo{tilt = 42.00001f, depth = 576.0f, dX = 541.4551f},
   	new CamInfo{tilt = 356.0f, depth = 7500.0f, dX = 3704.415f}
   	};

   public string[] spriteNames;
   public int count;
   public uint seed;
   public bool hasColliders;
   public bool hasShadows;
   
   private const int MAX_PLACEMENT_ATTEMPTS = 3;
   private Rando m_rando = new Rando();
   /// <summary>
   /// Loaded on the first Repopulate only; later calls reuse this list.
   /// </summary>
   private List<Sprite> m_arySpr;
   /// <summary>
   /// One entry per placed clutter object when hasColliders is set; null otherwise.
   /// </summary>
   private List<PathMesh.Mm> m_aryMm;
   
   // =====================================

   void Start()
      {
      Repopulate();
      }
   
   // =====================================

   public bool FGetMm(int iMm, out PathMesh.Mm mm)
      {
      // Out of range, or no colliders: the out parameter is zeroed and false returned, since an
      // out value must be assigned on every path.
      if (m_aryMm == null || iMm < 0 || iMm >= m_aryMm.Count)
         {
         mm.min = Vector2.zero;
         mm.max = Vector2.zero;
         return false;
         }
      mm = m_aryMm[iMm];
      return true;
      }
   
   // =====================================

   List<Sprite> LoadSpriteArray(string[] aStr)
      {
      var ary = new List<Sprite>();
      if (aStr == null || aStr.Length == 0)
         {
         return ary;
         }
      for (int i = 0; i < aStr.Length; i++)
         {
         // Names that load no sprite are skipped, so indices here can differ from those in
         // spriteNames.
         Sprite sprite = SpriteLoader.SpriteCenterBottomForcedForName(aStr[i], -1f);
         if (sprite != null)
            {
            ary.Add(sprite);
            }
         }
      return ary;
      }

   // =====================================

   public void Repopulate()
      {
      Transform xfmParent = transform;
      
      // Clean out old clutter.
      while (xfmParent.childCount > 0)
         {
         Transform xfmChild = xfmParent.GetChild(0);
         // Destroy is deferred to the end of the frame, so detaching first is what lets childCount
         // drop and the loop end.
         xfmChild.SetParent(null);
         GameObject.Destroy(xfmChild.gameObject);
         }

      m_rando.Seed(seed);

      if (m_arySpr == null)
         {
         m_arySpr = LoadSpriteArray(spriteNames);
         }
      if (m_arySpr == null || m_arySpr.Count == 0)
         {
         // Without sprites the old clutter stays cleared and nothing new is placed; the collider
         // list and PathMesh are left as they were.
         return;
         }
      
      if (hasColliders)
         {
         if (m_aryMm == null)
            {
            m_aryMm = new List<PathMesh.Mm>();
            }
         else
            {
            m_aryMm.Clear();
            }
         }
      else
         {
         m_aryMm = null;
         }

      // Compute left / right edges.
      float xLeftEdge = 0;
      float xRightEdge = 1024;
      if (Waa.instance != null)
      {
          float dXCam = -1;
          FollowCamera cam = Waa.instance.followCamera;
          if (cam != null)
              {
              float tilt = cam.transform.eulerAngles.x;
              float depth = WorldConstants.HORIZON_Z;
              foreach (CamInfo camInfo in s_aCami)
                  {
                  // Both tilt and depth must match within 0.1; the first match wins.
                  if (Mathf.Abs(camInfo.tilt - tilt) < 0.1f && Mathf.Abs(camInfo.depth - depth) < 0.1f)
                      {
                      dXCam = camInfo.dX;
                      break;
                      }
                  }
              }
          if (dXCam > -1f)
             {
              // E.g. edges 0 and 2000 with dX 462.6605 give -462.66 and 2462.66, so xLow is -462
              // and xRange 2924 after truncation.
              xLeftEdge = Waa.instance.leftEdge - dXCam;
              xRightEdge = Waa.instance.rightEdge + dXCam;
              }
          else
             {
             // With no table match, the edges come from Waa at horizon depth.
             Waa.instance.GetLeftAndRight(new Vector3(0f, 0f, WorldConstants.HORIZON_Z), out xLeftEdge, out xRightEdge);
             }
      }
      int xLow = (int)xLeftEdge;
      int xRange = (int)xRightEdge - xLow;

      int yaLow = 0;
      int yaRange = (int)WorldConstants.HORIZON_Z;

      Vector3 rotCamera = new Vector3(WorldConstants.CAMERA_TILT, 0.0f, 0.0f);
      
      // Populate with new clutter.
      List<Rect> aRect = new List<Rect>();
      for (int clc = 0; clc < count; clc++)
         {
         // Each failed attempt leaves nothing behind, and after MAX_PLACEMENT_ATTEMPTS failures
         // the item is skipped, so fewer than count objects may be placed.
         for (int cAttempt = 0; cAttempt < MAX_PLACEMENT_ATTEMPTS; cAttempt++)
            {
            int iSprite = m_rando.NRand(m_arySpr.Count);
            Vector2 szSprite = m_arySpr[iSprite].bounds.size;
            float width = szSprite.x;
            // Footprint in x and z; colliders widen it by 1 and deepen it by 15 so obstacle
            // clutter keeps more spacing.
            float height = 1f;
            if (hasColliders)
               {
               width += 1.0f;
               height += 15.0f;
               }

            Vector3 pos;
            pos.x = xLow + m_rando.NRand(xRange);
            pos.y = WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
            pos.z = yaLow + m_rando.NRand(yaRange);

            // The rect starts at pos and extends toward +x and +z rather than being centred on it.
            Rect rectBounds = new Rect(new Vector2(pos.x, pos.z), new Vector2(width, height));
            bool fPlace = true;
            for (int iRect = 0; iRect < aRect.Count; iRect++)
               {
               Rect rect = aRect[iRect];
               if (rectBounds.FIsIntersecting(rect) == true)
                  {
                  fPlace = false;
                  break;
                  }
               }
            if (fPlace == true && Waa.instance != null)
               {
               if (Waa.instance.FIsIntersecting(pos, width * 0.5f, height * 0.5f) == true)
                  {
                  // An intersection with Waa uses up this attempt and tries again.
                  continue;
                  }
               }
            if (fPlace == true)
               {
                  aRect.Add(rectBounds);

               GameObject go  = new GameObject("clutter_" + clc, new System.Type[]{typeof(SpriteRenderer), typeof(DepthSortingElement)});
               Transform xfmClutter = go.transform;
 
               xfmClutter.SetParent(xfmParent, false);
               xfmClutter.position = pos;
               xfmClutter.eulerAngles = rotCamera;

               SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
               // Passing null keeps the default sprite shader; without hasShadows the NoShadow
               // variant is requested.
               Shaderer.SetSpriteShader(sr, (hasShadows) ? null : "NoShadow");
               sr.sprite = m_arySpr[iSprite];
               
               if (hasColliders == false)
                  {
                  break;
                  }
               
               // Add pathmesh collider
               {
               PathMesh.Mm mm;
               // The box spans half the sprite width on each side in x and runs from 10 below to 5
               // above in y around pos.Xz(); a 30-wide sprite gives a 30 by 15 box.
               mm.min = pos.Xz();
               mm.max = mm.min;
               mm.min.x -= szSprite.x * 0.5f;
               mm.min.y -= 10.0f;
               mm.max.x += szSprite.x * 0.5f;
               mm.max.y += 5.0f;

               m_aryMm.Add(mm);
               }
               break;
               }
            }
         }
      
      // Forces a depth sort once, after all new clutter exists.
      DepthSortingManager.ForceUpdateOneTime();
      
      if (hasColliders)
         {
         // Notifies PathMesh only when this system contributes obstacle boxes.
         PathMesh.OnObstacleMoved();
         }
      }
   }
