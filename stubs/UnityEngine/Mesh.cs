// Stand-in for UnityEngine.Mesh and MeshFilter: vertex, normal and submesh index data, kept and
// read back; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        class SubMesh
        {
            public int[] indices = new int[0];
            public int baseVertex;
        }

        readonly List<Vector3> m_Vertices = new List<Vector3>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        readonly List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        // Meshes made at run time keep their data on the CPU side, so they stay readable.
        public bool isReadable => true;

        public Vector3[] vertices => m_Vertices.ToArray();

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > value)
                    m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value)
                    m_SubMeshes.Add(new SubMesh());
            }
        }

        /// <summary>
        /// Does nothing here; in Unity it is only a hint that the mesh will change often and leaves
        /// the mesh data as it is.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            m_Vertices.Clear();
            m_Normals.Clear();
            subMeshCount = 1;
            m_SubMeshes[0] = new SubMesh();
            bounds = default;
        }

        public void SetVertices(List<Vector3> vertices)
        {
            m_Vertices.Clear();
            m_Vertices.AddRange(vertices);
        }

        public void SetNormals(List<Vector3> normals)
        {
            m_Normals.Clear();
            m_Normals.AddRange(normals);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // Indices are not checked against the vertex count here; Unity rejects triangles that
            // point past the vertices and logs an error.
            m_SubMeshes[submesh] = new SubMesh { indices = triangles.ToArray(), baseVertex = baseVertex };
            if (calculateBounds)
                RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(m_Normals);
        }

        // The submesh's indices with its base vertex added, as Unity returns them.
        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            var sub = m_SubMeshes[submesh];
            foreach (var index in sub.indices)
                triangles.Add(index + sub.baseVertex);
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indices.Length;

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0)
            {
                bounds = default;
                return;
            }
            var result = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var vertex in m_Vertices)
                result.Encapsulate(vertex);
            bounds = result;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
