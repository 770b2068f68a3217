/*
 * Lets a UISound play itself through the shared SoundPlayer.
 */
using UnityEngine;

public static class UISoundExtensions
{
	public static void Play (this UISound uisnd)
	{
		SoundPlayer.instance.PlayUISound(uisnd);
	}
}
