/*
 * Spins root about its local z axis while rotating is true; root is this object's transform if
 * left unset. The step is speed times Clock.Dialog.Dt(), and rotating starts at initiallyRotating.
 */
using UnityEngine;

public class Rotator : MonoBehaviour 
{
    public float speed = 90;

    public Transform root;
    public bool initiallyRotating = false;

    public bool rotating { get; set; }

    void Awake()
    {
        if (root == null) root = transform;
        rotating = initiallyRotating;
    }

    void Update()
    {
        if (root == null || !rotating) return;

        float dz = (float)Clock.Dialog.Dt() * speed;
        var v = root.localEulerAngles;
        v.z += dz;
        root.localEulerAngles = v;
    }
}
