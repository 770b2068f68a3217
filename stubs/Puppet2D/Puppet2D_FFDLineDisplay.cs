// Stand-in for Puppet2D's FFD line display: the component on a free-form-deformation bone,
// naming the skinned mesh the bone deforms. Nothing is drawn.
using UnityEngine;

public class Puppet2D_FFDLineDisplay : MonoBehaviour
{
	public SkinnedMeshRenderer outputSkinnedMesh;
}
