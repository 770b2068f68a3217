/*
 * Empty component with no members, so only its presence on a GameObject can matter.
 */
using UnityEngine;

public class Puppet2D_Bone : MonoBehaviour
{
}
