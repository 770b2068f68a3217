/*
 * Draws each skinned vertex's position, rebuilt from the current poses of the bones that weight
 * it, as a gizmo during play. Start stores each weighted vertex's world position in the local
 * space of every bone with nonzero weight. OnDrawGizmos blends those stored offsets back through
 * the bones' current transforms. Start must run first, because the drawing loop reads one entry of
 * allBones per mesh vertex.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
[ExecuteInEditMode]

public class Puppet2D_SkinnedVertices : MonoBehaviour
{
	class Bone
	{
        public Transform bone;
        public float weight;
        public Vector3 delta;
	}
	/// <summary>
	/// One inner list per mesh vertex, in vertex order, holding zero to four bones.
	/// </summary>
	List<List<Bone>> allBones = new List<List<Bone>>();
	private Mesh mesh;

	void Start()
	{
		// access the mesh
        SkinnedMeshRenderer smr = GetComponent(typeof(SkinnedMeshRenderer)) as SkinnedMeshRenderer;
		mesh = smr.sharedMesh;
		// calc the bone weights
		for (int i = 0; i < mesh.vertexCount; i++)
		{
			Vector3 v = mesh.vertices[i];
			// World space, so that InverseTransformPoint below gives the offset from each bone.
			v = transform.TransformPoint(v);
            BoneWeight bw = mesh.boneWeights[i];
            int[] rgBone = new int[] { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
            float[] rgWeights = new float[] { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
			List<Bone> list = new List<Bone>();
			allBones.Add(list);
			for (int j = 0; j < 4; j++)
			{
                if (rgWeights[j] > 0)
                {
                    Bone bone = new Bone();
                    list.Add(bone);
                    bone.bone = smr.bones[rgBone[j]];
                    bone.weight = rgWeights[j];
                    // The vertex in this bone's local space, fixed at the pose at Start.
                    bone.delta = bone.bone.InverseTransformPoint(v);
                }
			}
		}
	}
	void OnDrawGizmos ()
	{
		if (Application.isPlaying && enabled )
		{
            for (int i = 0; i < mesh.vertexCount; i++)
            {
                List<Bone> list = allBones[i];
                Vector3 v = Vector3.zero;
                foreach (Bone bone in list)
                {
                    // With weights 0.5 and 0.5, the result is the midpoint of both bone-moved
                    // points.
                    v += bone.bone.TransformPoint(bone.delta) * bone.weight;
                }
                int nWeights = list.Count;
                Gizmos.color = nWeights == 4 ? Color.red : nWeights == 3 ? Color.blue : nWeights == 2 ? Color.green : Color.black;
                // For example, two weights give a green cube 0.1 wide.
                Gizmos.DrawWireCube(v, nWeights * 0.05f * Vector3.one);
            }
		 }
	}
}
