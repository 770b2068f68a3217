// Stand-in for Puppet2D's SplineControl: a rig's spline control, which the game only lists in Puppet2D_GlobalControl.
using UnityEngine;

public class Puppet2D_SplineControl : MonoBehaviour
{
}
