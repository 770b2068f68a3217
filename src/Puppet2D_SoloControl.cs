/*
 * Four public flags with no behavior; a Puppet2D_Pickable is required alongside.
 */
using UnityEngine;

[RequireComponent(typeof(Puppet2D_Pickable))]
public class Puppet2D_SoloControl : MonoBehaviour
{
    public bool IsEnabled;
    public bool Point; 
    public bool Orient;
    public bool HideHandle;
}
