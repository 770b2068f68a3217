// Stand-in for UnityEngine's Mesh and its helpers (BoneWeight, CombineInstance, MeshTopology):
// vertex and index arrays kept as data; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum MeshTopology
	{
		Triangles = 0,
	}

	[Serializable]
	public struct BoneWeight
	{
		public float weight0 { get; set; }
		public float weight1 { get; set; }
		public float weight2 { get; set; }
		public float weight3 { get; set; }
		public int boneIndex0 { get; set; }
		public int boneIndex1 { get; set; }
		public int boneIndex2 { get; set; }
		public int boneIndex3 { get; set; }
	}

	public struct CombineInstance
	{
		public Mesh mesh { get; set; }
		public int subMeshIndex { get; set; }
		public Matrix4x4 transform { get; set; }
	}

	public sealed class Mesh : Object
	{
		Vector3[] m_rgPos = new Vector3[0];
		Vector2[] m_rgUv = new Vector2[0];
		BoneWeight[] m_rgBw = new BoneWeight[0];
		Matrix4x4[] m_rgMatBind = new Matrix4x4[0];
		// Each submesh's indices; only triangle lists are made.
		readonly List<int[]> m_rgSub = new List<int[]>();

		public Mesh()
		{
		}

		public Bounds bounds { get; set; }
		public int vertexCount { get { return m_rgPos.Length; } }
		public int subMeshCount { get { return Math.Max(1, m_rgSub.Count); } }

		// Getters hand out copies, as the engine does.
		public Vector3[] vertices
		{
			get { return (Vector3[])m_rgPos.Clone(); }
			set { m_rgPos = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])m_rgUv.Clone(); }
			set { m_rgUv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}

		public BoneWeight[] boneWeights
		{
			get { return (BoneWeight[])m_rgBw.Clone(); }
			set { m_rgBw = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
		}

		public Matrix4x4[] bindposes
		{
			get { return (Matrix4x4[])m_rgMatBind.Clone(); }
			set { m_rgMatBind = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
		}

		public void Clear()
		{
			m_rgPos = new Vector3[0];
			m_rgUv = new Vector2[0];
			m_rgBw = new BoneWeight[0];
			m_rgSub.Clear();
			bounds = new Bounds();
		}

		public void SetIndices(int[] indices, MeshTopology topology, int submesh)
		{
			// The topology argument is not kept, and GetTopology gives Triangles for every
			// submesh, where Unity returns the topology each submesh was set with.
			while (m_rgSub.Count <= submesh)
				m_rgSub.Add(new int[0]);
			// Unlike Unity, which by default recalculates the bounds after new indices and refuses
			// indices past the vertex count, this stub only stores a copy: bounds change only
			// through RecalculateBounds or CombineMeshes.
			m_rgSub[submesh] = (int[])indices.Clone();
		}

		public int[] GetIndices(int submesh)
		{
			return submesh < m_rgSub.Count ? (int[])m_rgSub[submesh].Clone() : new int[0];
		}

		public MeshTopology GetTopology(int submesh)
		{
			return MeshTopology.Triangles;
		}

		public void GetVertices(List<Vector3> vertices)
		{
			vertices.Clear();
			vertices.AddRange(m_rgPos);
		}

		public void GetUVs(int channel, List<Vector2> uvs)
		{
			uvs.Clear();
			if (channel == 0)
				uvs.AddRange(m_rgUv);
		}

		public void GetTriangles(List<int> triangles, int submesh)
		{
			triangles.Clear();
			if (submesh < m_rgSub.Count)
				triangles.AddRange(m_rgSub[submesh]);
		}

		public void RecalculateBounds()
		{
			if (m_rgPos.Length == 0)
			{
				bounds = new Bounds();
				return;
			}
			Vector3 posMin = m_rgPos[0], posMax = m_rgPos[0];
			foreach (Vector3 pos in m_rgPos)
			{
				posMin = Vector3.Min(posMin, pos);
				posMax = Vector3.Max(posMax, pos);
			}
			Bounds b = new Bounds();
			b.SetMinMax(posMin, posMax);
			bounds = b;
		}

		// Normals are not kept: nothing is lit.
		public void RecalculateNormals()
		{
		}

		// Appends the meshes' vertices (moved by their matrices when asked) and indices.
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			List<Vector3> rgPos = new List<Vector3>();
			List<Vector2> rgUv = new List<Vector2>();
			List<BoneWeight> rgBw = new List<BoneWeight>();
			List<int> rgiMerged = new List<int>();
			Clear();
			foreach (CombineInstance ci in combine)
			{
				if (ci.mesh == null)
					continue;
				int iBase = rgPos.Count;
				foreach (Vector3 pos in ci.mesh.m_rgPos)
					rgPos.Add(useMatrices ? ci.transform.MultiplyPoint3x4(pos) : pos);
				rgUv.AddRange(ci.mesh.m_rgUv);
				rgBw.AddRange(ci.mesh.m_rgBw);
				int[] rgi = ci.mesh.GetIndices(ci.subMeshIndex);
				for (int i = 0; i < rgi.Length; i++)
					rgi[i] += iBase;
				if (mergeSubMeshes)
					rgiMerged.AddRange(rgi);
				else
					SetIndices(rgi, MeshTopology.Triangles, m_rgSub.Count);
			}
			m_rgPos = rgPos.ToArray();
			m_rgUv = rgUv.ToArray();
			m_rgBw = rgBw.ToArray();
			if (mergeSubMeshes)
				SetIndices(rgiMerged.ToArray(), MeshTopology.Triangles, 0);
			RecalculateBounds();
		}

		internal void CopyFrom(Mesh mesh)
		{
			m_rgPos = mesh.m_rgPos;
			m_rgUv = mesh.m_rgUv;
			m_rgBw = mesh.m_rgBw;
			m_rgMatBind = mesh.m_rgMatBind;
			m_rgSub.Clear();
			m_rgSub.AddRange(mesh.m_rgSub);
			bounds = mesh.bounds;
		}
	}
}
