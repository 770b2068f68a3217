/*
 * Gives static access to two Fader components, one for the UI and one for the world, through the
 * single instance registered in Awake. Each static method forwards to the matching fader, so
 * callers need no reference to this component. The two status properties combine the isOff flags
 * of both faders.
 */
using UnityEngine;

public class FadeState : MonoBehaviour
{
	public Fader worldFader;
	public Fader uiFader;

	/// <summary>
	/// Holds the instance that ran Awake most recently, and OnDestroy on any instance sets it to
	/// null.
	/// </summary>
	static FadeState s_fs;
    public static FadeState instance
    {
        get
        {
            return s_fs;
        }
    }
	void Awake ()
    {
        s_fs = this;
    }
    void OnDestroy ()
    {
        s_fs = null;
    }

    /// <summary>
    /// Every static method dereferences instance, so calling one before Awake or after OnDestroy
    /// throws.
    /// </summary>
    public static void HideUIImmediately()
    {
        instance.uiFader.HideImmediately();
    }
    public static void ShowUIImmediately()
    {
        instance.uiFader.ShowImmediately();
    }
    public static void PushFadeUI()
    {
        instance.uiFader.Push();
    }
    public static void PopFadeUI()
    {
        instance.uiFader.Pop();
    }
    public static void FadeUIForTicks(int n)
    {
        instance.uiFader.FadeForTicks(n);
    }

    public static void HideWorldImmediately()
    {
        instance.worldFader.HideImmediately();
    }
    public static void ShowWorldImmediately()
    {
        instance.worldFader.ShowImmediately();
    }
    public static void PushFadeWorld()
    {
        instance.worldFader.Push();
    }
    public static void PopFadeWorld()
    {
        instance.worldFader.Pop();
    }
    public static void FadeWorldForTicks(int n)
    {
        instance.worldFader.FadeForTicks(n);
    }

    /// <summary>
    /// A null fader counts as off, so this is true only when no assigned fader is active.
    /// </summary>
    public static bool isWorldVisible
    {
        get
        {
            if(instance.uiFader != null && ! instance.uiFader.isOff)
            {
                return false;
            }

            if (instance.worldFader != null && !instance.worldFader.isOff)
            {
                return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Tests the same two conditions as isWorldVisible, so it always returns the opposite value.
    /// </summary>
    public static bool isFading
    {
        get
        {
            if(instance.worldFader != null && !instance.worldFader.isOff)
            {
                return true;
            }
            if (instance.uiFader != null && !instance.uiFader.isOff)
            {
                return true;
            }

            return false;
        }
    }
}
