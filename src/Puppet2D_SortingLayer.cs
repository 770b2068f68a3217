using UnityEngine;

/// <summary>
/// Public fields stay serialized while hidden from the Inspector.
/// </summary>
public class Puppet2D_SortingLayer : MonoBehaviour
{

	[HideInInspector]
	public Vector2 offsetAmount; //The amount of offset in the UVs of the mesh, kept internally

	[HideInInspector]
	public Vector2[] uvsDefault; //The UV Vector2 array

	[HideInInspector]
	public bool initialized; //A bool for telling if the sorting layer has been initialized
}
