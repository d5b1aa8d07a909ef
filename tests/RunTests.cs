/*
 * Exercises test runs, riding, coaster type changes and station resizing through the host on a
 * fresh scene per test. RunLap steps the frame loop directly and judges a lap by distance traveled
 * against the track's length. Tests that check motion either wait through the host or run frames
 * themselves while sampling the train's distance and velocity.
 */
using UnityEngine;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>Jobs 10 to 13: the coaster type, test runs, riding and the station's size.</summary>
    public class RunTests : SceneTests
    {
        // Runs frames until the train is parked back in the station or stopped, or a minute has
        // passed; true when it went all the way round.
        bool RunLap()
        {
            for (var frame = 0; frame < 72 * 60 && scene.train.IsRunning && !scene.train.BackInStation; frame++)
                PlayerLoop.RunFrame();
            // A lap counts only when traveled exceeds 95% of the TrackFrames length: on a track
            // 100 long, a train that stopped at 90 fails.
            return scene.train.Traveled > scene.connector.GetComponent<TrackFrames>().Length * 0.95f;
        }

        [Fact]
        public void TestRunLeavesGoesRoundParksAndWaits()
        {
            // Touching Steel test first gives the run a layout to go round.
            host.Touch("Steel test");
            host.Press("run");
            Assert.True(scene.train.IsRunning);
            // While running, the button reads STOP and the add button, the anchors and the palette
            // content are hidden, so nothing can be edited mid-run.
            Assert.Equal("STOP", scene.runButton.label.text);
            Assert.False(scene.builder.addButton.gameObject.activeSelf);
            Assert.False(scene.builder.anchors[0].gameObject.activeSelf);
            Assert.False(scene.palette.transform.Find("Content").gameObject.activeSelf);

            Assert.True(RunLap());
            Assert.True(scene.train.BackInStation);
            // Parked means back at StartDistance to three decimal places.
            Assert.Equal(scene.train.StartDistance, scene.train.Distance, 3);
            host.Wait(1f);
            Assert.Equal(0f, scene.train.Velocity);
            // After its wait the train sets off again on its own.
            host.Wait(scene.train.dwellTime);
            Assert.False(scene.train.BackInStation);
            Assert.True(scene.train.Velocity > 0f);

            // A second press stops the train and brings the label and anchors back.
            host.Press("run");
            Assert.False(scene.train.IsRunning);
            Assert.Equal("START", scene.runButton.label.text);
            Assert.True(scene.builder.anchors[0].gameObject.activeSelf);
        }

        [Fact]
        public void InSlowMotionTheTrainStillLeavesTheStation()
        {
            host.Touch("Slow motion");
            host.Touch("Steel test");
            host.Press("run");
            host.Wait(4f);
            // Even in slow motion, four seconds of waiting must carry the train more than 0.05
            // past its start.
            Assert.True(scene.train.Distance > scene.train.StartDistance + 0.05f);
        }

        [Fact]
        public void TheBrakeRunSlowsAFasterTrainTowardsItsSpeed()
        {
            host.Touch("Steel test");
            // The brake run ends at the last anchor; the spline's first curve is the station.
            var spline = scene.train.track.Spline;
            var brakes = Builder.anchors.Count;
            var start = 0f;
            // Summing curves 0 to brakes - 1 gives where the brake run starts: with three anchors,
            // curves 0 to 2 come first and curve 3 is the brake run.
            for (var i = 0; i < brakes; i++)
                start += spline.GetCurveLength(i);
            var end = start + spline.GetCurveLength(brakes);
            var speed = Piece(brakes).segment.speed / 16f;

            host.Press("run");
            var entering = 0f;
            // StartDistance plus Traveled is the train's place on the spline; frames run until it
            // passes the brake run's end.
            for (var frame = 0; frame < 72 * 60 && scene.train.StartDistance + scene.train.Traveled < end; frame++)
            {
                PlayerLoop.RunFrame();
                // The zero check records the velocity only once, on the first frame at or past the
                // brake run's start.
                if (entering == 0f && scene.train.StartDistance + scene.train.Traveled >= start)
                    entering = scene.train.Velocity;
            }
            // Far more than rolling resistance and drag take off, and never below the brakes' speed.
            Assert.True(entering > speed);
            // The upper bound requires the brakes to take off at least 0.05, and the lower bound
            // keeps them from going below their speed.
            Assert.InRange(scene.train.Velocity, speed, entering - 0.05f);
        }

        [Fact]
        public void WithEightCarsTheTestTrackEndsAheadOfTheEntryAndTheRunStillParks()
        {
            host.Point("station");
            host.Activate();
            host.Slide(3, 1f);
            host.Touch("Steel test");

            var last = Builder.anchors[Builder.anchors.Count - 1];
            // The last anchor's z in the entry's local space must be below -0.1.
            Assert.True(Builder.stationEntry.InverseTransformPoint(last.position).z < -0.1f);
            host.Press("run");
            Assert.True(RunLap());
            Assert.True(scene.train.BackInStation);
        }

        [Fact]
        public void RideSeatsThePlayerInTheFrontCarAndBringsThemBack()
        {
            host.Touch("Steel test");
            var camera = scene.origin.Camera.transform;
            // The camera's starting position is kept to check that the ride brings it back.
            var before = camera.position;

            host.Press("ride");
            Assert.True(scene.train.IsRunning);
            Assert.False(scene.rideButton.startShape.activeSelf);
            // Five checks, two seconds apart, require the camera to sit on the front car's first
            // seat within 1e-3 and face its way within one degree.
            for (var i = 0; i < 5; i++)
            {
                host.Wait(2f);
                var car = scene.train.cars[0];
                Assert.True(Vector3.Distance(car.TransformPoint(scene.train.Seats[0]), camera.position) < 1e-3f);
                Assert.True(Vector3.Angle(car.forward, camera.forward) < 1f);
            }
            // By now the front car is on the chain lift, nose up.
            Assert.True(scene.train.cars[0].forward.y > 0.4f);

            Assert.True(RunLap());
            // Once the lap ends the ride is over: the train is stopped, the camera is back within
            // 1e-4 and the start shape shows again.
            Assert.False(scene.train.IsRunning);
            Assert.True(Vector3.Distance(before, camera.position) < 1e-4f);
            Assert.True(scene.rideButton.startShape.activeSelf);
        }

        [Fact]
        public void WoodenSwitchesTrackStyleSupportsAndTrain()
        {
            // Both trains name their first car Car 1, so the material name is what tells the
            // wooden train apart.
            var steelCar = scene.train.cars[0].name;
            host.Touch("Wooden");

            Assert.Equal(CoasterType.Wooden, Builder.coasterType);
            Assert.Equal(TrackStyle.Wooden, scene.trackMesh.style);
            Assert.Equal(SupportStyle.WoodenBents, scene.supports.Style);
            Assert.Equal("Car 1", scene.train.cars[0].name);
            Assert.Contains("Wooden", scene.train.cars[0].GetChild(0).GetComponent<Renderer>().sharedMaterial.name);
            Assert.Equal("Car 1", steelCar);
        }

        [Fact]
        public void OtherCoasterTypesAreComingSoon()
        {
            host.Touch("Hanging");
            Assert.Equal(CoasterType.Steel, Builder.coasterType);
            // Touching Hanging leaves the type Steel, and SetCoasterType refuses it directly,
            // returning its reason in the out value.
            Assert.False(Builder.SetCoasterType(CoasterType.Hanging, out var reason, out _));
            Assert.Equal("Hanging coasters are coming soon.", reason);
        }

        [Fact]
        public void TheCoasterTypeCantChangeDuringARun()
        {
            host.Touch("Steel test");
            host.Press("run");
            // Touch returns the host's text, which must carry the refusal while the type stays
            // Steel.
            Assert.Contains("Stop the test run before changing the coaster type.", host.Touch("Wooden"));
            Assert.Equal(CoasterType.Steel, Builder.coasterType);
        }

        [Fact]
        public void StationIsBuiltFromItsKitToFitTheCars()
        {
            var mesh = scene.station.model.sharedMesh;
            var length = scene.station.Length;
            Assert.True(mesh.subMeshCount >= 3);
            // The built mesh has at least three submeshes and is as long in z as the station, to
            // two decimals.
            Assert.Equal(length, mesh.bounds.size.z, 2);

            host.Point("station");
            host.Activate();
            host.Slide(3, 1f);

            Assert.Equal(8, scene.train.cars.Count);
            // Going to eight cars lengthens the station by four car spacings, and the entry stays
            // one station length behind the exit.
            Assert.Equal(length + 4 * scene.train.carSpacing, scene.station.Length, 4);
            Assert.Equal(scene.station.Length, scene.station.model.sharedMesh.bounds.size.z, 2);
            Assert.Equal(scene.station.exit.localPosition.z - scene.station.Length, scene.station.entry.localPosition.z, 4);
        }
    }
}
