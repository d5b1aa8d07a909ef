/*
 * Drives selection, the type palette and the settings sliders through the host's pointing,
 * activating, touching and sliding, then reads the results back from the selector, the pieces'
 * segments, the builder's next segment and the station. The constructor's two adds give anchors 0
 * and 1, which Piece(1) and Piece(2) look up.
 */
using UnityEngine;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>Jobs 7 to 9: selecting by pointing, the type palette and the settings panel.</summary>
    public class PanelTests : SceneTests
    {
        public PanelTests()
        {
            host.Press("add");
            host.Press("add");
        }

        [Fact]
        public void PointingAndActivatingSelectsAPieceOrTheStationAndNothingClears()
        {
            host.Point("piece2");
            host.Activate();
            // Same requires the selector to hold the very component on the second anchor.
            Assert.Same(Piece(2), scene.selector.Selected);

            host.Point("station");
            host.Activate();
            Assert.True(scene.selector.StationSelected);
            Assert.Null(scene.selector.Selected);

            host.Point("nothing");
            host.Activate();
            Assert.False(scene.selector.StationSelected);
            Assert.Null(scene.selector.Selected);
        }

        [Fact]
        public void ActivatingTheSelectedPieceAgainDeselectsIt()
        {
            host.Point("piece1");
            host.Activate();
            // The second activation on the same piece toggles the selection off.
            host.Activate();
            Assert.Null(scene.selector.Selected);
        }

        [Fact]
        public void PaletteSetsTheNextTypeOrTheSelectedPiecesType()
        {
            host.Touch("Friction wheels");
            Assert.Equal(SegmentType.FrictionWheels, Builder.nextSegment.type);

            host.Point("piece1");
            host.Activate();
            // With a piece selected, the palette changes only that piece, which becomes a launch
            // with speed 20; the next type keeps friction wheels from the first touch.
            host.Touch("Launch");
            Assert.Equal(SegmentType.Launch, Piece(1).segment.type);
            Assert.Equal(20f, Piece(1).segment.speed);
            Assert.Equal(SegmentType.FrictionWheels, Builder.nextSegment.type);
        }

        [Fact]
        public void PaletteRefusesATypeTheCoasterLacks()
        {
            // Wooden has no launch, so the touch is refused and the next type stays Track.
            host.Touch("Wooden");
            host.Touch("Launch");
            Assert.Equal(SegmentType.Track, Builder.nextSegment.type);
        }

        [Fact]
        public void SlidersSetTheSelectedSegmentsSpeedAndForceInSteps()
        {
            host.Point("piece2");
            host.Activate();
            host.Touch("Brakes");

            // Slide returns the row's label, so the string checks that half of the row's travel
            // reads as speed 5.
            Assert.Equal("slid row 1: Speed 5.0 m/s", host.Slide(1, 0.5f));
            Assert.Equal(5f, Piece(2).segment.speed);
            // 0.26 of the force row falls between steps, and the assertion expects it snapped to
            // 3.5.
            host.Slide(2, 0.26f);
            Assert.Equal(3.5f, Piece(2).segment.force);
            Assert.Equal(SegmentType.Brakes, Piece(2).segment.type);
        }

        [Fact]
        public void ASliderDraggedPastItsEndStopsAtTheEnd()
        {
            host.Point("piece1");
            host.Activate();
            host.Touch("Chain lift");
            // Values past either end are clamped: 1.4 gives the chain lift's top speed 6 and -0.5
            // its bottom speed 1.
            host.Slide(1, 1.4f);
            Assert.Equal(6f, Piece(1).segment.speed);
            host.Slide(1, -0.5f);
            Assert.Equal(1f, Piece(1).segment.speed);
        }

        [Fact]
        public void PlainTrackHasNoSliders()
        {
            host.Point("piece1");
            host.Activate();
            Assert.Equal("no slider on row 1", host.Slide(1, 0.5f));
        }

        [Fact]
        public void StationSlidersSetItsSpeedsAndCarCount()
        {
            host.Point("station");
            host.Activate();
            // Row 1 at its end gives entry speed 10, row 2 at its start exit speed 0.5, and row 3
            // at its end eight cars.
            host.Slide(1, 1f);
            host.Slide(2, 0f);
            host.Slide(3, 1f);

            Assert.Equal(10f, scene.station.entrySpeed);
            Assert.Equal(0.5f, scene.station.exitSpeed);
            Assert.Equal(8, scene.station.carCount);
        }
    }
}
