/*
 * Builds a closed arrow solid centered on the origin. A seven-point outline in XZ is laid down
 * twice, at plus and minus half the thickness, as top and bottom caps. Each outline edge is then
 * joined between the caps by a side quad, and the MeshBuilder result is written into a new Mesh.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Builds a flat arrow lying in the XZ plane, pointing down +Z: a wide head and a narrower
    /// shaft, so the rider sees exactly where the track is headed.
    /// </summary>
    public static class ArrowMesh
    {
        public static Mesh Create(float length = 0.35f, float headLength = 0.15f,
            float shaftWidth = 0.09f, float headWidth = 0.24f, float thickness = 0.05f)
        {
            var zTail = -length * 0.5f;
            var zTip = length * 0.5f;
            // With the defaults the tail sits at z -0.175, the tip at +0.175 and the neck, where
            // the head meets the shaft, at +0.025.
            var zNeck = zTip - headLength;

            var outline = new[]
            {
                new Vector2(-shaftWidth * 0.5f, zTail),
                new Vector2(shaftWidth * 0.5f, zTail),
                new Vector2(shaftWidth * 0.5f, zNeck),
                new Vector2(headWidth * 0.5f, zNeck),
                new Vector2(0f, zTip),
                new Vector2(-headWidth * 0.5f, zNeck),
                new Vector2(-shaftWidth * 0.5f, zNeck),
            };
            var top = thickness * 0.5f;

            var builder = new MeshBuilder();
            for (var part = 0; part < 2; part++)
            {
                var y = part == 0 ? top : -top;
                var normal = part == 0 ? Vector3.up : Vector3.down;
                var ring = new int[outline.Length];
                for (var i = 0; i < outline.Length; i++)
                    ring[i] = builder.AddVertex(new Vector3(outline[i].x, y, outline[i].y), normal);

                // The outline is not convex at the neck, so each cap is filled in two pieces: the
                // shaft rectangle (points 0, 1, 2, 6) and the head triangle (points 3, 4, 5).
                builder.AddQuad(ring[0], ring[1], ring[2], ring[6], normal);
                builder.AddTriangle(ring[3], ring[4], ring[5], normal);
            }

            for (var i = 0; i < outline.Length; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Length];
                var edge = b - a;
                // Turning each edge a quarter turn gives an outward normal because the outline
                // runs counterclockwise seen from +Y. The tail edge runs along +X, so its normal
                // is -Z. The modulo on the next point closes the last edge back to point 0.
                var normal = new Vector3(edge.y, 0f, -edge.x).normalized;
                builder.AddFlatQuad(
                    new Vector3(a.x, top, a.y), new Vector3(b.x, top, b.y),
                    new Vector3(b.x, -top, b.y), new Vector3(a.x, -top, a.y), normal);
            }

            var mesh = new Mesh { name = "Arrow" };
            builder.WriteTo(mesh);
            return mesh;
        }
    }
}
