// Stand-in for Puppet2D's IKHandle: a rig's IK handle, which the game only lists in Puppet2D_GlobalControl.
using UnityEngine;

public class Puppet2D_IKHandle : MonoBehaviour
{
}
