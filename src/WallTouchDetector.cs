/*
 * Registers this shootable with GroundTouchDetector after base start-up, and unregisters it before
 * base teardown on destroy.
 */
using UnityEngine;

public class WallTouchDetector : Shootable
{
    #region unity methods
    protected override void Start() {
        base.Start();
        GroundTouchDetector.Register(this);
    }

    protected override void OnDestroy() {
        GroundTouchDetector.Unregister(this);
        base.OnDestroy();
    }
    #endregion
}
