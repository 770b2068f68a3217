/*
 * Passes Unity's OnAnimatorMove callback to an assignable delegate.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

public class AnimatorMoveShim : MonoBehaviour {
    public Action onAnimatorMove;
    
    void OnAnimatorMove() {
        if (onAnimatorMove != null) {
            onAnimatorMove();
        }
    }
}
