/*
 * At Start, subscribes to onShoot of a Shootable on this object or its children; each shot then
 * sets the triggerName trigger on this object's Animator while active.
 */
using UnityEngine;

public class AnimateWhenShot : MonoBehaviour
{
    public string triggerName = "shot";

    void Start() {
        Shootable target = GetComponentInChildren<Shootable>();
        if (target != null) {
            target.onShoot += OnShoot;
        }
    }

    void OnShoot(Vector3 pos) {
        if (!this.gameObject.activeInHierarchy) {
            return;
        }

        Animator animator = GetComponent<Animator>();
        if (animator != null) {
            animator.SetTrigger(triggerName);
        }
    }
}
