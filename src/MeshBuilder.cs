using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Collects vertices, normals and triangles for a mesh with several submeshes, one per
    /// material slot. Faces are given with a normal hint instead of a winding, so the generators
    /// never have to work out which way round their corners run: the builder turns each face
    /// to look along its hint.
    /// </summary>
    public class MeshBuilder
    {
        readonly List<Vector3> m_Vertices = new List<Vector3>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        // One index list per submesh slot, holding indices into the shared vertex list.
        readonly List<List<int>> m_Slots = new List<List<int>> { new List<int>() };
        int m_Submesh;

        /// <summary>
        /// The slot new triangles go to. Setting a slot makes it and every slot below it exist,
        /// so setting the highest slot once gives a mesh with a fixed submesh count even when
        /// some slots stay empty.
        /// </summary>
        public int Submesh
        {
            get => m_Submesh;
            set
            {
                m_Submesh = Mathf.Max(0, value);
                EnsureSlot(m_Submesh);
            }
        }

        /// <summary>Triangles across all slots.</summary>
        public int TriangleCount
        {
            get
            {
                var indices = 0;
                foreach (var slot in m_Slots)
                    indices += slot.Count;
                return indices / 3;
            }
        }

        /// <summary>Adds a vertex and returns its index, for AddTriangle and AddQuad.</summary>
        public int AddVertex(Vector3 position, Vector3 normal)
        {
            m_Vertices.Add(position);
            m_Normals.Add(normal);
            return m_Vertices.Count - 1;
        }

        /// <summary>The normal a vertex was added with.</summary>
        public Vector3 GetNormal(int index)
        {
            return m_Normals[index];
        }

        /// <summary>
        /// Adds a triangle to the current slot, wound so its front face looks along normalHint.
        /// </summary>
        public void AddTriangle(int a, int b, int c, Vector3 normalHint)
        {
            var triangles = m_Slots[m_Submesh];
            // Unity draws a triangle's front where its corners run clockwise, which is the side
            // Cross(b - a, c - a) points to; a face pointing away from the hint is turned over.
            var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
            if (Vector3.Dot(face, normalHint) < 0f)
            {
                var swap = b;
                b = c;
                c = swap;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        /// <summary>
        /// Adds the quad a, b, c, d (corners in order around it) to the current slot as two
        /// triangles, wound so its front face looks along normalHint.
        /// </summary>
        public void AddQuad(int a, int b, int c, int d, Vector3 normalHint)
        {
            var triangles = m_Slots[m_Submesh];
            // Both halves are judged together, so a slightly twisted quad still turns as one
            // and never shows one half front and the other back.
            var pa = m_Vertices[a];
            var face = Vector3.Cross(m_Vertices[b] - pa, m_Vertices[c] - pa)
                       + Vector3.Cross(m_Vertices[c] - pa, m_Vertices[d] - pa);
            if (Vector3.Dot(face, normalHint) < 0f)
            {
                var swap = b;
                b = d;
                d = swap;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
            triangles.Add(a);
            triangles.Add(c);
            triangles.Add(d);
        }

        /// <summary>
        /// Adds a flat-shaded quad with four vertices of its own, all with the given normal, wound
        /// to face along it. Used where edges must stay sharp instead of sharing smoothed vertices.
        /// </summary>
        public void AddFlatQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal)
        {
            var a = AddVertex(p0, normal);
            var b = AddVertex(p1, normal);
            var c = AddVertex(p2, normal);
            var d = AddVertex(p3, normal);
            AddQuad(a, b, c, d, normal);
        }

        /// <summary>
        /// Adds everything another builder holds, slot by slot, its indices shifted past this
        /// builder's vertices. The current slot is left as it was.
        /// </summary>
        public void Append(MeshBuilder other)
        {
            var offset = m_Vertices.Count;
            m_Vertices.AddRange(other.m_Vertices);
            m_Normals.AddRange(other.m_Normals);
            EnsureSlot(other.m_Slots.Count - 1);
            for (var s = 0; s < other.m_Slots.Count; s++)
            {
                var source = other.m_Slots[s];
                var target = m_Slots[s];
                foreach (var index in source)
                    target.Add(index + offset);
            }
        }

        /// <summary>Empties the builder back to a single slot, with slot 0 current.</summary>
        public void Clear()
        {
            m_Vertices.Clear();
            m_Normals.Clear();
            // The lists are kept for reuse, since chunks are cleared and refilled on every edit.
            m_Slots[0].Clear();
            m_Slots.RemoveRange(1, m_Slots.Count - 1);
            m_Submesh = 0;
        }

        /// <summary>
        /// Replaces the mesh's contents with the builder's: one submesh per slot, in slot order,
        /// empty slots included so the submeshes stay matched to the renderer's materials.
        /// </summary>
        public void WriteTo(Mesh mesh)
        {
            mesh.Clear();
            // 16-bit indices can't address past 65535 vertices; the format must be set before
            // the triangles that need it.
            mesh.indexFormat = m_Vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(m_Vertices);
            mesh.SetNormals(m_Normals);
            mesh.subMeshCount = m_Slots.Count;
            for (var s = 0; s < m_Slots.Count; s++)
                mesh.SetTriangles(m_Slots[s], s, false);
            // Bounds are computed once for all submeshes rather than per SetTriangles call.
            mesh.RecalculateBounds();
        }

        void EnsureSlot(int slot)
        {
            while (m_Slots.Count <= slot)
                m_Slots.Add(new List<int>());
        }
    }
}
