// Stand-in for Puppet2D's ParentControl: a rig's parent control, which the game only lists in Puppet2D_GlobalControl.
using UnityEngine;

public class Puppet2D_ParentControl : MonoBehaviour
{
}
