/*
 * Builds track through the test host the way a player would: it touches named buttons, presses
 * add, remove and link, and grabs anchors by name with numbers passed as strings. Each test then
 * checks Builder's anchors and pieces, the connector's spline and track mesh, or the supports'
 * mesh. host.Wait and PlayerLoop.RunFrame let frames pass, so changes made outside the host, such
 * as to tangentScale or to the connector's position, are picked up before the checks.
 */
using UnityEngine;
using UnityEngine.Splines;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>Jobs 1 to 3, 5 and 6: adding, removing and linking pieces, and what is built for them.</summary>
    public class BuildingTests : SceneTests
    {
        [Fact]
        public void AddPlacesAnAnchorPastTheLastPieceWithTheNextSegment()
        {
            host.Touch("Chain lift");
            host.Press("add");

            var anchor = Assert.Single(Builder.anchors);
            var exit = Builder.stationExit;
            // Assert.Equal on Vector3 goes through its exact Equals, so the anchor must come out
            // as exactly this sum: one segment length straight ahead of the station exit.
            Assert.Equal(exit.position + exit.forward * Builder.segmentLength, anchor.position);
            // The type touched before add goes to the new piece, and 3 is the speed expected for a
            // chain lift.
            Assert.Equal(SegmentType.ChainLift, Piece(1).segment.type);
            Assert.Equal(3f, Piece(1).segment.speed);
        }

        [Fact]
        public void ANewAnchorAddedFromALowNoseDownEndStaysAtTheMinimumHeight()
        {
            host.Press("add");
            host.Grab(new[] { "anchor1", "0", "0.2", "1.2", "-40", "0", "0" });
            host.Press("add");

            // The second add starts from a low end, and its anchor's height is clamped to
            // Builder.minHeight, checked to 4 decimal places.
            Assert.Equal(Builder.minHeight, Builder.anchors[1].position.y, 4);
        }

        [Fact]
        public void RemoveTakesOffTheLastAnchor()
        {
            host.Press("add");
            host.Press("add");
            host.Press("remove");

            Assert.Single(Builder.anchors);
            Assert.Equal("Anchor 1", Builder.anchors[0].name);
            // After remove, Builder keeps one anchor while the connector still lists three
            // entries, so its array holds more than Builder.anchors.
            Assert.Equal(3, Builder.connector.anchors.Length);
        }

        [Fact]
        public void LinkClosesTheLoopWithinReachAndReopensIt()
        {
            host.Press("add");
            // Press reports a button that isn't shown as a message instead of failing, so refusals
            // can be asserted as text.
            Assert.Equal("the link button isn't showing", host.Press("link"));
            // Moves anchor1 back near the start so that the link button appears.
            host.Grab(new[] { "anchor1", "0.3", "0.3", "-0.6" });

            Assert.StartsWith("pressed link", host.Press("link"));
            Assert.True(Builder.closed);
            Assert.True(Builder.connector.closed);
            // Once the loop is closed, add is no longer offered.
            Assert.Equal("the add button isn't showing", host.Press("add"));

            host.Press("link");
            Assert.False(Builder.closed);
        }

        [Fact]
        public void TrackMeshHasHardwareInTheSlotsOfItsSegmentTypes()
        {
            host.Touch("Chain lift");
            host.Press("add");
            host.Touch("Brakes");
            host.Press("add");
            var mesh = Builder.connector.GetComponent<MeshFilter>().sharedMesh;

            Assert.Equal(7, mesh.subMeshCount);
            Assert.True(mesh.GetIndexCount(0) > 0);
            Assert.True(mesh.GetIndexCount(1) > 0);
            Assert.True(mesh.GetIndexCount(2) > 0);
            // GetIndexCount returns a uint, hence the 0u literal. Slot 6 isn't checked here.
            Assert.Equal(0u, mesh.GetIndexCount(3));
            Assert.Equal(0u, mesh.GetIndexCount(4));
            Assert.Equal(0u, mesh.GetIndexCount(5));
        }

        [Fact]
        public void TheSplineFollowsTheHandleScaleTheContainerAndAClearedSlot()
        {
            host.Press("add");
            host.Press("add");
            var connector = Builder.connector;
            var spline = connector.GetComponent<SplineContainer>().Spline;
            var handle = spline[2].TangentOut.z;

            connector.tangentScale *= 2f;
            host.Wait(0.1f);
            // Doubling tangentScale is expected to double the handle after a short wait, with no
            // explicit rebuild call.
            Assert.Equal(handle * 2f, spline[2].TangentOut.z, 4);

            connector.transform.position += Vector3.up;
            host.Wait(0.1f);
            // The container rose by 1, and knot 3 keeps the anchor's world height, so its local y
            // is that height minus 1.
            Assert.Equal(Builder.anchors[1].position.y - 1f, spline[3].Position.y, 4);

            connector.anchors[2] = null;
            host.Wait(0.1f);
            // Knot 3 existed before, so clearing a slot drops its knot and leaves 3.
            Assert.Equal(3, spline.Count);
        }

        [Fact]
        public void WoodenTrackIsBuiltInWoodAndStraps()
        {
            host.Press("add");
            host.Touch("Wooden");
            var mesh = Builder.connector.GetComponent<MeshFilter>().sharedMesh;

            Assert.True(mesh.GetIndexCount(5) > 0);
            Assert.True(mesh.GetIndexCount(6) > 0);
        }

        [Fact]
        public void SupportsStandUnderRaisedTrackInTheCoasterStyle()
        {
            host.Press("add");
            host.Grab(new[] { "anchor1", "0", "0.6", "1.4" });
            var steel = scene.supports.output.sharedMesh;
            Assert.True(scene.supports.TriangleCount > 0);
            Assert.True(steel.GetIndexCount(0) > 0);
            Assert.Equal(0u, steel.GetIndexCount(2));

            host.Touch("Wooden");
            host.Wait(0.2f);
            Assert.Equal(SupportStyle.WoodenBents, scene.supports.Style);
            Assert.True(scene.supports.output.sharedMesh.GetIndexCount(2) > 0);
        }
    }
}
