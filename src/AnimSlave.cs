using UnityEngine;

/// <summary>
/// Plays on this animator the state mapped from the master animator's current state
/// </summary>

public class AnimSlave : MonoBehaviour
{
    [System.Serializable]
    public struct AnimPair
    {
        public string name;
        public string anim;
    }

    public Animator master;
    public AnimPair[] animations;

    Animator m_atorSelf;

    /// <summary>
    /// Without an Animator here the component disables itself and never runs.
    /// </summary>
    void Awake()
    {
        m_atorSelf = GetComponent<Animator>();

        if (m_atorSelf == null)
        {
            enabled = false;
        }
    }

    void Update()
    {
        if (m_atorSelf == null)
        {
            // animator was prematurely destroyed
            enabled = false;
            return;
        }

        if (master == null)
        {
            return;
        }

        // scan for matching names
        AnimatorStateInfo stateInfo = master.GetCurrentAnimatorStateInfo(0);
        // The first pair whose name matches the master's layer 0 state wins; Play is called every
        // frame while it matches.
        for (int i = 0; i < animations.Length; i++)
        {
            if (stateInfo.shortNameHash == Animator.StringToHash(animations[i].name))
            {
                m_atorSelf.Play(animations[i].anim, 0);
                return;
            }
        }
    }
}
