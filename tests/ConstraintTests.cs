/*
 * Checks the segment limits. Adding a constrained piece levels the anchor before it, and removing
 * the piece restores the old pose. A brake segment's free end settles onto its start's line, a
 * too-steep piece blocks the Wooden type, and a grabbed chain-lift top or station is held to its
 * allowed angles frame by frame. The grab tests place scene.rightHand exactly on the object's pose
 * before selecting it, then turn or move the hand one frame at a time and read the angles back
 * through SegmentConstraints.Decompose.
 */
using TMPro;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>Job 4 and the rules behind it: constrained segments settle, grabbing keeps to the limits, the station stays level.</summary>
    public class ConstraintTests : SceneTests
    {
        [Fact]
        public void AddingAChainLiftLevelsTheAnchorBeforeItAndRemovingItPutsItBack()
        {
            host.Press("add");
            host.Grab(new[] { "anchor1", "0.1", "0.7", "1.3", "75", "20", "30" });
            var anchor = Builder.anchors[0];
            // Saved before the chain lift is added, so the pose can be compared once the lift is
            // removed.
            var before = new Pose(anchor.position, anchor.rotation);

            host.Touch("Chain lift");
            host.Press("add");
            SegmentConstraints.Decompose(anchor.rotation, out var pitch, out var yaw, out var roll);
            Assert.Equal(0f, roll, 1);
            // The grab asked for 75, and the chain lift caps it at 60. The yaw of 20 is kept and
            // the roll of 30 goes to 0, all to one decimal place.
            Assert.Equal(60f, pitch, 1);
            Assert.Equal(20f, yaw, 1);
            // The new anchor is placed along the leveled heading, a segment length on.
            Assert.True(Vector3.Distance(anchor.position + anchor.forward * Builder.segmentLength, Builder.anchors[1].position) < 1e-3f);

            host.Press("remove");
            // Removing the lift puts the anchor back within 1e-4 in position and 0.1° in rotation.
            Assert.True(Vector3.Distance(before.position, anchor.position) < 1e-4f);
            Assert.True(Quaternion.Angle(before.rotation, anchor.rotation) < 0.1f);
        }

        [Fact]
        public void AFreeEndOfABrakeSegmentSettlesOntoTheLineWithinAFrame()
        {
            host.Press("add");
            host.Touch("Brakes");
            host.Press("add");
            var (start, end) = (Builder.anchors[0], Builder.anchors[1]);
            var fixedAt = start.position;
            // Moved directly, not through a grab, so one frame must settle it on its own.
            end.SetPositionAndRotation(end.position + new Vector3(0.3f, 0.2f, 0.1f), Quaternion.Euler(-30f, 40f, 25f));

            PlayerLoop.RunFrame();
            // The later end follows; the start keeps its place.
            Assert.True(Vector3.Distance(fixedAt, start.position) < 1e-5f);
            AssertOnLine(start, end);
        }

        [Fact]
        public void WoodenIsRefusedForATooSteepPieceWhichIsSelected()
        {
            host.Press("add");
            host.Press("add");
            host.Grab(new[] { "anchor2", "0", "1.2", "1.6", "88", "0", "0" });

            // The refusal comes back as false, together with a reason and the offending piece; 88°
            // is over the 85° limit.
            Assert.False(Builder.SetCoasterType(CoasterType.Wooden, out var reason, out var offender));
            Assert.StartsWith("Can't switch to Wooden: piece 2 is 88° steep, more than the 85° wooden limit.", reason);
            Assert.Same(Piece(2), offender);

            // Through the panel, the type stays Steel, the same reason is shown in the Message
            // text and the offender is selected.
            host.Touch("Wooden");
            Assert.Equal(CoasterType.Steel, Builder.coasterType);
            Assert.Equal(reason, scene.typePanel.transform.Find("Message").GetComponent<TMP_Text>().text);
            Assert.Same(Piece(2), scene.selector.Selected);
        }

        [Fact]
        public void TiltingTheTopOfAChainLiftKeepsItsAnglesAndTheFreeStartFollowsOntoItsLine()
        {
            host.Press("add");
            host.Touch("Chain lift");
            host.Press("add");
            var (start, top) = (Builder.anchors[0], Builder.anchors[1]);
            var hand = scene.rightHand.transform;
            // The hand starts on the top's exact pose, so the selection doesn't move it.
            hand.SetPositionAndRotation(top.position, top.rotation);
            Assert.True(scene.rightHand.Select(top.GetComponent<XRGrabInteractable>()));

            // Nose up 15° more each frame, banked too; the lift allows 60° and no bank.
            for (var i = 1; i <= 5; i++)
            {
                // For example, i = 5 asks for 75° nose up and a 30° bank; the expected pitch is
                // Min(75, 60) = 60 and the roll 0.
                hand.rotation = Quaternion.Euler(-15f * i, 0f, 6f * i);
                PlayerLoop.RunFrame();
                SegmentConstraints.Decompose(top.rotation, out var pitch, out _, out var roll);
                Assert.Equal(Mathf.Min(15f * i, 60f), pitch, 1);
                Assert.Equal(0f, roll, 1);
                AssertOnLine(start, top);
            }
            // Releases the grab by selecting nothing.
            scene.rightHand.Select(null);
        }

        [Fact]
        public void TheStationGrabbedAndTiltedComesOutLevel()
        {
            var station = Builder.station;
            // Reads the station after the grab has moved it and before the builder levels it again.
            var probe = station.gameObject.AddComponent<RotationProbe>();
            var hand = scene.rightHand.transform;
            hand.SetPositionAndRotation(station.position, station.rotation);
            Assert.True(scene.rightHand.Select(station.GetComponent<XRGrabInteractable>()));
            for (var i = 1; i <= 6; i++)
            {
                // For example, i = 6 gives Euler(-24, 30, 18); only the 30° yaw, 5·i, is expected
                // to survive, with pitch and roll at 0.
                hand.rotation = Quaternion.Euler(-4f * i, 5f * i, 3f * i);
                PlayerLoop.RunFrame();
                AssertLevel(probe.seen, 5f * i);
            }
            scene.rightHand.Select(null);
            host.Wait(0.1f);
            // After release, the station keeps the last heading, 5·6 = 30°.
            AssertLevel(station.rotation, 30f);
        }

        [Fact]
        public void AnAnchorsSphereFadesInWhenPointedAt()
        {
            host.Press("add");
            var sphere = Builder.anchors[0].GetComponentInChildren<Renderer>();
            // The resting opacity is 0.4, read as the alpha of _BaseColor in the renderer's
            // property block.
            Assert.Equal(0.4f, Opacity(sphere), 3);

            host.Point("anchor1");
            var fading = Opacity(sphere);
            // Just after pointing, the value must lie strictly between the resting 0.4 and the
            // target 0.85, so the fade takes time instead of jumping.
            Assert.InRange(fading, 0.41f, 0.84f);
            host.Wait(0.2f);
            Assert.Equal(0.85f, Opacity(sphere), 3);
        }

        [Fact]
        public void SupportsHideWhileAnAnchorIsHeldAndComeBackAfter()
        {
            host.Press("add");
            host.Grab(new[] { "anchor1", "0", "0.6", "1.4" });
            var built = scene.supports.TriangleCount;
            Assert.True(built > 0);

            var anchor = Builder.anchors[0];
            var hand = scene.rightHand.transform;
            hand.SetPositionAndRotation(anchor.position, anchor.rotation);
            scene.rightHand.Select(anchor.GetComponent<XRGrabInteractable>());
            // Six moves of 0.02 take the anchor 0.12 along x while it is held.
            for (var i = 0; i < 6; i++)
            {
                hand.position += new Vector3(0.02f, 0f, 0f);
                PlayerLoop.RunFrame();
            }
            Assert.True(scene.supports.Hold);
            var held = scene.supports.TriangleCount;
            // While held, the supports are expected to have fewer triangles than were built.
            Assert.True(held < built);

            scene.rightHand.Select(null);
            host.Wait(0.3f);
            Assert.False(scene.supports.Hold);
            // After release and 0.3 s, the supports are built again.
            Assert.True(scene.supports.TriangleCount > held);
        }

        /// <summary>
        /// Pitch and roll are checked to 2 decimal places, and the heading to 1.
        /// </summary>
        static void AssertLevel(Quaternion rotation, float heading)
        {
            SegmentConstraints.Decompose(rotation, out var pitch, out var yaw, out var roll);
            Assert.Equal(0f, pitch, 2);
            Assert.Equal(0f, roll, 2);
            Assert.Equal(heading, yaw, 1);
        }

        /// <summary>
        /// The block is filled by copying the renderer's block. With no block set, the stub clears
        /// it, so the alpha comes out 0.
        /// </summary>
        static float Opacity(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetColor("_BaseColor").a;
        }

        /// <summary>
        /// A cross product near zero means the offset is parallel to start.forward, and a positive
        /// dot product means the end is ahead rather than behind. Both ends must also face the same
        /// way within 0.1°.
        /// </summary>
        static void AssertOnLine(Transform start, Transform end)
        {
            var offset = end.position - start.position;
            Assert.True(Vector3.Cross(offset, start.forward).magnitude < 1e-4f);
            Assert.True(Vector3.Dot(offset, start.forward) > 0f);
            Assert.True(Quaternion.Angle(start.rotation, end.rotation) < 0.1f);
        }
    }

    /// <summary>
    /// Order 100 runs this Update after scripts with a lower order, so 'seen' is the rotation after
    /// they have run that frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    class RotationProbe : MonoBehaviour
    {
        public Quaternion seen;

        void Update() => seen = transform.rotation;
    }
}
