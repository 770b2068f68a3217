/*
 * ForceUpdateOneTime has an empty body, so calling it does nothing.
 */
using UnityEngine;

public class ShadowManager : MonoBehaviour
{
	public static void ForceUpdateOneTime()
	{
	}
}
