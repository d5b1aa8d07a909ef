/*
 * Touches each debug panel button by name and checks both its effect in the scene and what the
 * Stats text reports. Test tracks are loaded twice to show that a reload replaces the track rather
 * than adding to it, then run until the train is back in the station. The other tests toggle
 * ground shadows, supports, the FPS counter, time scale, realtime shadows and render scale, and
 * return the player to the spawn point.
 */
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>Job 14: every button of the debug panel, touched in the scene.</summary>
    public class DebugPanelTests : SceneTests
    {
        /// <summary>
        /// Read anew on each access, so it always shows the current text.
        /// </summary>
        string Stats => scene.debugPanel.transform.Find("Stats").GetComponent<TMPro.TMP_Text>().text;

        [Theory]
        [InlineData("Steel test", CoasterType.Steel)]
        [InlineData("Wooden test", CoasterType.Wooden)]
        public void TestTracksLoadClosedAndTheTrainCompletesThem(string button, CoasterType type)
        {
            host.Press("add");
            host.Touch(button);
            var anchors = Builder.anchors.Count;
            var length = scene.connector.GetComponent<TrackFrames>().Length;
            Assert.True(Builder.closed);
            Assert.Equal(type, Builder.coasterType);
            Assert.True(anchors >= 10);
            Assert.Contains(anchors + " pieces", Stats);

            host.Touch(button);
            // Loading the same test track again gives the same length to 4 places.
            Assert.Equal(length, scene.connector.GetComponent<TrackFrames>().Length, 4);

            host.Press("run");
            // The cap is 72 × 60 = 4320 frames, a minute at the 72 fps the FPS test expects; the
            // loop stops as soon as the train is back.
            for (var frame = 0; frame < 72 * 60 && !scene.train.BackInStation; frame++)
                PlayerLoop.RunFrame();
            Assert.True(scene.train.BackInStation);
            // The train must travel over 95% of the track's length.
            Assert.True(scene.train.Traveled > length * 0.95f);
        }

        [Fact]
        public void ClearEmptiesTheTrack()
        {
            host.Touch("Steel test");
            host.Touch("Clear");
            Assert.Empty(Builder.anchors);
            Assert.False(Builder.closed);
            Assert.Contains("Track: 0 pieces", Stats);
        }

        [Fact]
        public void GroundShadowRedrawsOncePerRebuildAndNotWhenNothingChanged()
        {
            var renders = scene.groundShadow.Renders;
            host.Wait(1f);
            // A second with nothing changed adds no render.
            Assert.Equal(renders, scene.groundShadow.Renders);

            Builder.AddSegment();
            PlayerLoop.RunFrame();
            // One added segment and one frame give exactly one more render.
            Assert.Equal(renders + 1, scene.groundShadow.Renders);

            host.Touch("Ground shadows");
            Assert.False(scene.groundShadow.shadowReceiver.enabled);
            host.Touch("Ground shadows");
            Assert.True(scene.groundShadow.shadowReceiver.enabled);
            // Turning shadows off adds no render and turning them on adds one, so the count stands
            // at renders + 2.
            Assert.Equal(renders + 2, scene.groundShadow.Renders);
        }

        [Fact]
        public void SupportsOffHidesThemAndOnRebuildsThem()
        {
            host.Press("add");
            var version = scene.supports.Version;
            host.Touch("Supports");
            Assert.False(scene.supports.enabled);
            Assert.False(scene.supports.output.GetComponent<Renderer>().enabled);
            // With supports off, the stats report zero thousand triangles.
            Assert.Contains("supports 0.0k", Stats);

            host.Touch("Supports");
            Assert.True(scene.supports.enabled);
            Assert.True(scene.supports.output.GetComponent<Renderer>().enabled);
            Assert.True(scene.supports.Version > version);
        }

        [Fact]
        public void FpsCounterMeasuresAfterTheFirstHalfSecond()
        {
            // Before the counter is switched on, the stats only say they are measuring.
            Assert.Contains("measuring...", Stats);
            host.Touch("FPS counter");
            Assert.True(scene.fpsCounter.Visible);
            host.Wait(0.6f);
            Assert.Equal(72f, scene.fpsCounter.Fps, 0);
            // At 72 fps, 1000 / 72 ≈ 13.89 ms, shown as 13.9 ms; with even frames, the worst
            // equals the average.
            Assert.Contains("72 fps, 13.9 ms (worst 13.9 ms)", Stats);
        }

        [Fact]
        public void SlowMotionShadowsAndRenderScaleToggle()
        {
            host.Touch("Slow motion");
            Assert.Equal(0.25f, Time.timeScale);
            host.Touch("Realtime shadows");
            Assert.Equal(LightShadows.None, scene.sun.shadows);
            host.Touch("Realtime shadows");
            Assert.Equal(LightShadows.Soft, scene.sun.shadows);
            host.Touch("Render scale");
            Assert.Equal(1.2f, XRSettings.eyeTextureResolutionScale);
            // 1.2 is shown as 120%.
            Assert.Contains("time scale 0.25, render scale 120%", Stats);
        }

        [Fact]
        public void ReturnToSpawnPutsThePlayersFeetOnTheSpawnPoint()
        {
            // The origin is first moved and turned, so Spawn has to undo both.
            scene.origin.transform.position = new Vector3(3f, 0f, 2f);
            scene.origin.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            host.Touch("Spawn");
            var camera = scene.origin.Camera.transform;
            // The camera is expected to be 1.6 above the spawn point.
            Assert.True(Vector3.Distance(scene.spawnPoint.position + Vector3.up * 1.6f, camera.position) < 1e-4f);
            Assert.True(Vector3.Angle(scene.spawnPoint.forward, camera.forward) < 0.1f);
        }
    }
}
