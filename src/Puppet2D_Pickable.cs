using UnityEngine;
using UnityEngine.Assertions;
/* Puppet2D_Pickable
 * A component for clickable UI and interaction with the Puppet2D
 */
public class Puppet2D_Pickable : MonoBehaviour
{
}
