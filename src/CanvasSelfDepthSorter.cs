/*
 * Keeps a Canvas drawing in step with a chosen Renderer by copying its sorting layer and its order
 * plus an offset. Instances join a shared static list on Start and leave it on OnDestroy.
 * UpdateAll walks that list and applies each entry's OnUpdate.
 */
using UnityEngine;
using System.Collections.Generic;

public class CanvasSelfDepthSorter : MonoBehaviour
{
   public Renderer parent;
   public int orderOffset;

   private Canvas m_canvas;
   private static List<CanvasSelfDepthSorter> s_aryCsds;

   // =====================================

   void Start()
      {
      if (s_aryCsds == null)
         {
         s_aryCsds = new List<CanvasSelfDepthSorter>();
         }
      s_aryCsds.Add(this);
      m_canvas = GetComponent<Canvas>();
      }

   // =====================================

   void OnDestroy()
      {
      if (s_aryCsds != null)
         {
         s_aryCsds.Remove(this);
         }
      }

   // =====================================

   public static void UpdateAll()
      {
      if (s_aryCsds == null)
         {
         return;
         }

      int cCanvasTotal = s_aryCsds.Count;
      if (cCanvasTotal == 0)
         {
         return;
         }

      // Walks backwards so a null entry can be overwritten by the last live entry, which was
      // already visited, and the tail trimmed once after the loop; Unity's null check also matches
      // destroyed components.
      for (int iCsd = cCanvasTotal - 1; iCsd >= 0; iCsd--)
         {
         CanvasSelfDepthSorter csd = s_aryCsds[iCsd];
         if (csd == null)
            {
            s_aryCsds[iCsd] = s_aryCsds[cCanvasTotal - 1];
            cCanvasTotal--;
            continue;
            }
         csd.OnUpdate();
         }
      if (cCanvasTotal < s_aryCsds.Count)
         {
         s_aryCsds.RemoveRange(cCanvasTotal, s_aryCsds.Count - cCanvasTotal);
         }
      }

   // =====================================

   public void OnUpdate()
      {
      if (m_canvas != null && parent != null)
         {
         // E.g. parent order 5 with orderOffset 2 gives 7.
         m_canvas.sortingOrder = parent.sortingOrder + orderOffset;
         m_canvas.sortingLayerID = parent.sortingLayerID;
         }
      }
}
