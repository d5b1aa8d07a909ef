/*
 * Checks the wooden coaster's segment caps and ranges, and that MeshBuilder winds each face so its
 * normal points along the hint it is given. FaceNormals recomputes each triangle's normal from the
 * written mesh, so only the winding decides its sign.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>The segment rules the jobs rest on, and the winding MeshBuilder gives a face from its hint.</summary>
    public class SegmentRulesTests
    {
        [Fact]
        public void WoodenCapsPlainTrackAndHasNoLaunch()
        {
            var track = CoasterTypes.Rule(CoasterType.Wooden, SegmentType.Track);
            Assert.Equal((85f, 85f), (track.maxPitch, track.maxRoll));
            Assert.True(track.Constrained);
            // A cap looser than the segment's own limit leaves the tighter one.
            Assert.Equal(60f, CoasterTypes.Rule(CoasterType.Wooden, SegmentType.ChainLift).maxPitch);
            // The wooden brakes' force range is compared whole, as one SettingRange value.
            Assert.Equal(new SettingRange(1f, 10f, 4f, 0.5f), CoasterTypes.Rule(CoasterType.Wooden, SegmentType.Brakes).force);
            // Launch is absent from the wooden coaster's allowed segments, which is why the
            // palette refuses it.
            Assert.False(CoasterTypes.Get(CoasterType.Wooden).Allows(SegmentType.Launch));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFaceWindsTowardsItsHint(bool reversed)
        {
            // The points lie in the plane y = 0, so any correct face must have a normal with
            // positive y.
            var hint = new Vector3(0.2f, 1f, -0.1f);
            var builder = new MeshBuilder();
            var a = builder.AddVertex(new Vector3(0f, 0f, 0f), Vector3.up);
            var b = builder.AddVertex(new Vector3(1f, 0f, 0f), Vector3.up);
            var c = builder.AddVertex(new Vector3(1f, 0f, 1f), Vector3.up);
            var d = builder.AddVertex(new Vector3(0f, 0f, 1f), Vector3.up);
            // Wound a, b, c the cross product is (0, -1, 0), against the hint; a, c, b gives (0,
            // 1, 0), with it. Both orders must come out facing the hint.
            if (reversed)
                builder.AddTriangle(a, c, b, hint);
            else
                builder.AddTriangle(a, b, c, hint);
            // Setting Submesh to 1 sends the quad into a second submesh, so the triangle and the
            // quad are counted apart.
            builder.Submesh = 1;
            if (reversed)
                builder.AddQuad(a, d, c, b, hint);
            else
                builder.AddQuad(a, b, c, d, hint);

            var mesh = new Mesh();
            builder.WriteTo(mesh);
            Assert.Single(FaceNormals(mesh, 0));
            // The quad is written as two triangles.
            Assert.Equal(2, FaceNormals(mesh, 1).Count);
            foreach (var submesh in new[] { 0, 1 })
                foreach (var normal in FaceNormals(mesh, submesh))
                    Assert.True(Vector3.Dot(normal, hint) > 0f);
        }

        static List<Vector3> FaceNormals(Mesh mesh, int submesh)
        {
            var triangles = new List<int>();
            mesh.GetTriangles(triangles, submesh);
            var v = mesh.vertices;
            var normals = new List<Vector3>();
            for (var i = 0; i < triangles.Count; i += 3)
                normals.Add(Vector3.Cross(v[triangles[i + 1]] - v[triangles[i]], v[triangles[i + 2]] - v[triangles[i]]));
            return normals;
        }
    }
}
