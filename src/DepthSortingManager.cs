/*
 * Lazily created singleton that runs every depth sorter once per frame, after regular updates, and
 * skips frames while the world clock is paused.
 */
using UnityEngine;

public class DepthSortingManager : MonoBehaviour {
    private static DepthSortingManager s_dsm;
    private static DepthSortingManager instance {
        get {
            if (s_dsm == null) {
                s_dsm = new GameObject("depth_sorting", typeof(DepthSortingManager)).GetComponent<DepthSortingManager>();
            }
            return s_dsm;
        }
    }

    private bool m_fForceUpdate = false;
    public static void ForceUpdateOneTime() {
        instance.m_fForceUpdate = true;
    }
    public static bool willUpdateOneTime {
        get { return instance.m_fForceUpdate; }
    }


    void LateUpdate() {
        // A forced update runs even while paused, then clears itself so it happens only once.
        if (m_fForceUpdate) {
            m_fForceUpdate = false;
        } else if (ClockState.IsPaused(Clock.World)) {
            return;
        }

        DepthSortingElement.UpdateAll();
        SelfDepthSorter.UpdateAll();
        CanvasSelfDepthSorter.UpdateAll();
        ManualDepthSorter.UpdateAll();
    }
}
