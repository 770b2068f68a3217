/*
 * Lets a mesh be reshaped by moving child objects, in the editor too. OnEnable makes one tagged
 * child handle per vertex at its world position, and Update copies the handles' local positions
 * back into the shared mesh and recomputes bounds and normals.
 */
using UnityEngine;

[ExecuteInEditMode]
public class Puppet2D_VertHandler : MonoBehaviour {
    Mesh mesh;
    Vector3[] verts;
    Vector3 vertPos;
    GameObject[] handles;
	
	// Use this for initialization
	void OnEnable () {
        mesh = GetComponent<MeshFilter>().sharedMesh;
        verts = mesh.vertices;
        handles = new GameObject[verts.Length];
        int n = 0;
        foreach(Vector3 vert in verts)
        {
            vertPos = transform.TransformPoint(vert);
            GameObject handle = new GameObject("handle");
            handle.transform.position = vertPos;
            handle.transform.parent = transform;
            handle.tag = "handle";
            handles[n++] = handle;
            print(vertPos);
        }


    }
	
	// Update is called once per frame
	void Update () {
        for (int i = 0; i < verts.Length; i++) {
            // Handle i was made for vertex i under this transform, so its local position starts
            // equal to that vertex.
            verts[i] = handles[i].transform.localPosition;
        }
        mesh.vertices = verts;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
    }
}
