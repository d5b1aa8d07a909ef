// Stand-in for Unity's built-in primitive meshes: a unit quad facing -z, a unit cube and a sphere
// of diameter 1, all centred on the origin.
using System.Collections.Generic;

namespace UnityEngine
{
    static class Primitives
    {
        public static Mesh Create(PrimitiveType type)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    AddFace(vertices, normals, triangles, Vector3.back, 0f);
                    break;
                case PrimitiveType.Cube:
                    foreach (var normal in new[] { Vector3.back, Vector3.forward, Vector3.left, Vector3.right, Vector3.up, Vector3.down })
                        AddFace(vertices, normals, triangles, normal, 0.5f);
                    break;
                case PrimitiveType.Sphere:
                    // Sixteen slices by eight stacks is far coarser than Unity's built-in sphere.
                    AddSphere(vertices, normals, triangles, 16, 8);
                    break;
            }
            // Only positions, normals and one submesh are set; Unity's built-in primitives also
            // carry UVs and tangents.
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        // A unit square facing along the normal, that far from the origin.
        static void AddFace(List<Vector3> vertices, List<Vector3> normals, List<int> triangles, Vector3 normal, float distance)
        {
            var side = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal);
            var up = Vector3.Cross(normal, side);
            var centre = normal * distance;
            var first = vertices.Count;
            foreach (var corner in new[] { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) })
            {
                vertices.Add(centre + (side * corner.x + up * corner.y) * 0.5f);
                normals.Add(normal);
            }
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        static void AddSphere(List<Vector3> vertices, List<Vector3> normals, List<int> triangles, int slices, int stacks)
        {
            for (var stack = 0; stack <= stacks; stack++)
            {
                var polar = Mathf.PI * stack / stacks;
                for (var slice = 0; slice <= slices; slice++)
                {
                    var azimuth = 2f * Mathf.PI * slice / slices;
                    var normal = new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth));
                    vertices.Add(normal * 0.5f);
                    normals.Add(normal);
                }
            }
            for (var stack = 0; stack < stacks; stack++)
            {
                for (var slice = 0; slice < slices; slice++)
                {
                    var a = stack * (slices + 1) + slice;
                    var b = a + slices + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
        }
    }
}
