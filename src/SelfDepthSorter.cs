/*
 * Keeps a renderer's sorting layer and order tied to another renderer, offset by orderOffset.
 * Every instance registers in a static list at Start, and UpdateAll walks that list under a new
 * pass number. Each sorter first updates the sorter on its parent renderer, if there is one, so a
 * chain resolves from the top down whatever the list order. The pass stamp makes each sorter do
 * its work at most once per pass, even when it is reached both from the list and through its
 * children.
 */
using System.Collections.Generic;
using UnityEngine;

public class SelfDepthSorter : MonoBehaviour
{
    public Renderer parent;
    public int orderOffset;

    Renderer m_rend;
    int m_nUpdate = -1;
    Renderer m_rendParentLast = null;
    SelfDepthSorter m_sdsParentLast = null;

    static List<SelfDepthSorter> s_arySds;
    static int s_nUpdate;

    void Start()
    {
        if (s_arySds == null)
            s_arySds = new List<SelfDepthSorter>();
        s_arySds.Add(this);

        m_rend = GetComponent<Renderer>();
    }

    void OnDestroy()
    {
        s_arySds.Remove(this);
    }

    public static void UpdateAll()
    {
        if (s_arySds == null)
            return;
        {
            int cRemaining = s_arySds.Count;
            if (cRemaining == 0)
                return;

            // Wraps at 1000. A new sorter starts at -1, so it never matches and always runs on its
            // first pass.
            s_nUpdate = (s_nUpdate + 1) % 1000;
            for (int iRemaining = cRemaining - 1; iRemaining >= 0; iRemaining--)
            {
                SelfDepthSorter sds = s_arySds[iRemaining];
                if (sds == null)
                {
                    s_arySds[iRemaining] = s_arySds[cRemaining - 1];
                    cRemaining--;
                }
                sds.OnUpdate();
            }

            if (cRemaining < s_arySds.Count)
                s_arySds.RemoveRange(cRemaining, s_arySds.Count - cRemaining);
        }
    }

    public void OnUpdate()
    {
        if (m_nUpdate == s_nUpdate)
            return;
        m_nUpdate = s_nUpdate;

        if (m_rend == null)
            return;

        if (parent == null)
        {
            m_rendParentLast = null;
            m_sdsParentLast = null;
            return;
        }

        // The parent's sorter is looked up again only when the parent renderer changes.
        if (m_rendParentLast != parent)
        {
            m_rendParentLast = parent;
            m_sdsParentLast = m_rendParentLast.GetComponent<SelfDepthSorter>();
        }
        if (m_sdsParentLast != null)
            m_sdsParentLast.OnUpdate();
        m_rend.sortingLayerID = m_rendParentLast.sortingLayerID;
        // A parent order of 5 with orderOffset 2 gives 7.
        m_rend.sortingOrder = m_rendParentLast.sortingOrder + orderOffset;
    }
}
