/*
 * Passes named animation markers up to the nearest BodyBuilder in the parents.
 */
using UnityEngine;

public class AnimationMarkerHelper : MonoBehaviour
{
    public void AnimationMarker(string name)
    {
        var builder = GetComponentInParent<BodyBuilder>();
        if (builder != null)
        {            
            builder.OnAnimationMarker(name);
        }
    }
}
